/*
 * Connects two vendor devices one after the other and prints each device's name, serial and
 * channel count. It then sends three frames on channel 0, reads them back on channel 1, sets
 * channel 1 to 500000 bit/s and prints the rate the channel now reports.
 */
using CanLink.Core;
using CanLink.Devices.ChuangXin;
using CanLink.Devices.GuangCheng;

// Runs on stubs/usbcan.c, the stand-in adapter whose channels 0 and 1 share one bus.
ICanDevice[] devices =
[
    new ChuangXinCanDevice(0, new CanChannelConfig { Index = 0 }, new CanChannelConfig { Index = 1 }),
    new GuangChengCanDevice(0, new CanChannelConfig { Index = 0 }, new CanChannelConfig { Index = 1 }),
];

foreach (var device in devices)
{
    // await using calls DisposeAsync at the end of each pass, even if a step throws, before the
    // next device connects.
    await using (device)
    {
        await device.ConnectAsync();
        var info = await device.GetDeviceInfoAsync();
        Console.WriteLine($"{info.DeviceName}: serial {info.SerialNumber}, {info.ChannelCount} channels");

        // The frames have IDs 0x101, 0x102 and 0x103, and their first data bytes are 1, 2 and 3.
        var frames = Enumerable.Range(1, 3)
            .Select(i => new CanFrame((uint)(0x100 + i), new byte[] { (byte)i, 0x55 }))
            .ToArray();
        await device.Channels[0].SendAsync(frames);

        // Makes one ReceiveAsync call per sent frame, with no token, so each call waits until a
        // frame is queued.
        foreach (var _ in frames)
        {
            var frame = await device.Channels[1].ReceiveAsync();
            Console.WriteLine($"  channel 1 received 0x{frame.Id:X3} [{Convert.ToHexString(frame.Data.Span)}]");
        }

        await device.Channels[1].UpdateBaudRateAsync(CanBaudRate.Baud500000);
        Console.WriteLine($"  channel 1 baud rate: {device.Channels[1].Config.BaudRate}");
    }
}
