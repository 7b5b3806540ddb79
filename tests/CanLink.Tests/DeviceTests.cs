/*
 * Runs each device test once per vendor as an xUnit theory, and an assembly attribute makes all
 * tests run one at a time. The helpers build a device from given channel configs, connect it,
 * receive with a 5-second limit, or assert that nothing arrives within 400 ms. The tests cover
 * device info and disconnect, ordered delivery from channel 0 to channel 1, mismatched bit rates,
 * buffer clearing, failed connects and refused configurations.
 */
using CanLink.Core;
using CanLink.Core.Exceptions;
using CanLink.Devices.ChuangXin;
using CanLink.Devices.GuangCheng;

// The tests share the one simulated adapter of stubs/usbcan.c.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CanLink.Tests;

public class DeviceTests
{
    /// <summary>
    /// Each theory runs once per string here. Create maps any string other than "ChuangXin" to the
    /// GuangCheng device.
    /// </summary>
    public static TheoryData<string> Vendors => new() { "ChuangXin", "GuangCheng" };

    private static ICanDevice Create(string vendor, uint deviceIndex, params CanChannelConfig[] configs) =>
        vendor == "ChuangXin"
            ? new ChuangXinCanDevice(deviceIndex, configs)
            : new GuangChengCanDevice(deviceIndex, configs);

    private static async Task<ICanDevice> ConnectAsync(string vendor, params CanChannelConfig[] configs)
    {
        var device = Create(vendor, 0, configs);
        await device.ConnectAsync();
        return device;
    }

    /// <summary>
    /// Builds new configs on every call, because channels write Config.BaudRate and tests must not
    /// share that state.
    /// </summary>
    private static CanChannelConfig[] TwoChannels() => [new() { Index = 0 }, new() { Index = 1 }];

    private static async Task<CanFrame> ReceiveAsync(ICanChannel channel)
    {
        // The timeout makes a missing frame fail the test with OperationCanceledException instead
        // of waiting forever.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        return await channel.ReceiveAsync(timeout.Token);
    }

    private static async Task AssertNothingArrivesAsync(ICanChannel channel)
    {
        // Passes only if the 400 ms timeout cancels ReceiveAsync. ThrowsAnyAsync also accepts
        // TaskCanceledException, which is a subclass.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(400));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await channel.ReceiveAsync(timeout.Token));
    }

    [Theory, MemberData(nameof(Vendors))]
    public async Task Connect_GivesDeviceInfo_ThenDisconnects(string vendor)
    {
        await using var device = await ConnectAsync(vendor, TwoChannels());
        Assert.True(device.IsConnected);
        Assert.Equal(2, device.Channels.Count);

        var info = await device.GetDeviceInfoAsync();
        Assert.Equal(vendor == "ChuangXin" ? "ChuangXin-CAN-0" : "ZLG-CAN-0", info.DeviceName);
        Assert.Equal("SIM-USBCAN-0000", info.SerialNumber);
        Assert.Equal(2u, info.ChannelCount);

        await device.DisconnectAsync();
        Assert.False(device.IsConnected);
        // After disconnect the channel list is expected to be empty, not just to hold closed
        // channels.
        Assert.Empty(device.Channels);
    }

    [Theory, MemberData(nameof(Vendors))]
    public async Task FramesSentOnChannel0_ArriveOnChannel1InOrder(string vendor)
    {
        await using var device = await ConnectAsync(vendor, TwoChannels());
        var single = new CanFrame(0x123, new byte[] { 1, 2, 3 });
        // More frames than SendBatchSize (100), so the batch goes out in two slices.
        var batch = Enumerable.Range(0, 150)
            .Select(i => new CanFrame((uint)(0x18FF0000 + i), new byte[] { (byte)i, 0xAA }, isExtended: true))
            .ToArray();

        // The single frame goes first, then the 150. The loop below checks all 151 frames in that
        // order, which covers the point where the second slice starts, at batch index 100.
        await device.Channels[0].SendAsync(single);
        await device.Channels[0].SendAsync(batch);

        foreach (var sent in batch.Prepend(single))
        {
            var received = await ReceiveAsync(device.Channels[1]);
            Assert.Equal(sent.Id, received.Id);
            Assert.Equal(sent.Data.ToArray(), received.Data.ToArray());
            Assert.Equal(sent.IsExtended, received.IsExtended);
        }
    }

    [Theory, MemberData(nameof(Vendors))]
    public async Task ChannelAtAnotherBaudRate_HearsNothingUntilRatesMatch(string vendor)
    {
        await using var device = await ConnectAsync(vendor, TwoChannels());
        var (sender, receiver) = (device.Channels[0], device.Channels[1]);

        // The receiver moves to 500000 while the sender stays at the default 250000, so the first
        // frame must not arrive.
        await receiver.UpdateBaudRateAsync(CanBaudRate.Baud500000);
        Assert.Equal(CanBaudRate.Baud500000, receiver.Config.BaudRate);
        await sender.SendAsync(new CanFrame(1, new byte[] { 1 }));
        await AssertNothingArrivesAsync(receiver);

        await sender.UpdateBaudRateAsync(CanBaudRate.Baud500000);
        await sender.SendAsync(new CanFrame(2, new byte[] { 2 }));
        // Frame 2 must be the first frame received, so frame 1 was not queued ahead of it.
        Assert.Equal(2u, (await ReceiveAsync(receiver)).Id);
    }

    [Theory, MemberData(nameof(Vendors))]
    public async Task ClearBuffer_DropsWaitingFrames(string vendor)
    {
        // AutoStart = false leaves channel 1's receive loop off, so frame 1 stays in the adapter,
        // where only the hardware clear can remove it.
        await using var device = await ConnectAsync(vendor, new() { Index = 0 }, new() { Index = 1, AutoStart = false });
        var (sender, receiver) = (device.Channels[0], device.Channels[1]);

        // Waiting in the adapter, before the receive loop starts.
        await sender.SendAsync(new CanFrame(1, new byte[] { 1 }));
        await receiver.ClearBufferAsync();
        await sender.SendAsync(new CanFrame(2, new byte[] { 2 }));
        await receiver.StartAsync();
        Assert.Equal(2u, (await ReceiveAsync(receiver)).Id);

        // Waiting in the channel's receive queue, once the loop has read it.
        await sender.SendAsync(new CanFrame(3, new byte[] { 3 }));
        // The 400 ms delay gives the loop time to move frame 3 into the queue, since it may sleep
        // 100 ms after an empty read.
        await Task.Delay(400);
        await receiver.ClearBufferAsync();
        await sender.SendAsync(new CanFrame(4, new byte[] { 4 }));
        Assert.Equal(4u, (await ReceiveAsync(receiver)).Id);
    }

    [Theory, MemberData(nameof(Vendors))]
    public async Task ConnectWithoutAdapter_ThrowsAndStaysDisconnected(string vendor)
    {
        // Device index 1 is expected to fail to open, unlike index 0 used in the other tests.
        await using var device = Create(vendor, 1, new CanChannelConfig { Index = 0 });

        await Assert.ThrowsAsync<CanConnectionException>(async () => await device.ConnectAsync());
        Assert.False(device.IsConnected);
    }

    [Theory, MemberData(nameof(Vendors))]
    public async Task UnsupportedBaudRate_ThrowsAndKeepsConfig(string vendor)
    {
        await using (var device = await ConnectAsync(vendor, TwoChannels()))
        {
            var channel = device.Channels[0];
            // 12345 is not a defined CanBaudRate member. The failed update must leave Config at
            // the default 250000.
            await Assert.ThrowsAsync<CanChannelException>(async () => await channel.UpdateBaudRateAsync((CanBaudRate)12345));
            Assert.Equal(CanBaudRate.Baud250000, channel.Config.BaudRate);
        }

        // At connect, the channel that fails rolls the whole connect back.
        await using var rolledBack = Create(vendor, 0, new() { Index = 0 }, new() { Index = 1, BaudRate = (CanBaudRate)12345 });
        // Channel 0 opens, but channel 1's undefined rate fails. The device must end up not
        // connected and with no channels.
        await Assert.ThrowsAsync<CanChannelException>(async () => await rolledBack.ConnectAsync());
        Assert.False(rolledBack.IsConnected);
        Assert.Empty(rolledBack.Channels);
    }

    [Theory, MemberData(nameof(Vendors))]
    public async Task InvalidChannelConfigsOrDisposedDevice_AreRefused(string vendor)
    {
        // Both an empty config list and two configs with index 1 are refused by the constructor,
        // before any connect.
        Assert.Throws<ArgumentException>(() => Create(vendor, 0));
        Assert.Throws<ArgumentException>(() => Create(vendor, 0, new() { Index = 1 }, new() { Index = 1 }));

        var device = Create(vendor, 0, new CanChannelConfig { Index = 0 });
        await device.DisposeAsync();
        // Connecting after DisposeAsync must throw rather than reopen the device.
        await Assert.ThrowsAsync<ObjectDisposedException>(async () => await device.ConnectAsync());
    }
}
