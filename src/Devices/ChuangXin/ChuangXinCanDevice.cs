/*
 * Puts a native USB-CAN library behind ICanDevice. The constructor only stores the device type,
 * the device index and the channel configs, and ConnectAsync does the first hardware work.
 * ConnectAsync opens the device on a worker thread, reads the serial number, then creates and
 * initialises one nested channel per config. After that it starts the channels flagged AutoStart,
 * and any failure on the way rolls everything back and rethrows. DisconnectAsync and DisposeAsync
 * close the channels before the device. Each channel turns frames into TCCanMsg arrays for
 * VCI_Transmit and VCI_Receive and gets its timing bytes from the shared BaudRateMap.
 */
using System.Runtime.ExceptionServices;
using CanLink.Core;
using CanLink.Core.Exceptions;
using CanLink.Models;

namespace CanLink.Devices.ChuangXin;

/// <summary>
/// 创芯科技USB-CAN支持库实现
/// </summary>
public sealed partial class ChuangXinCanDevice : ICanDevice
{
    private readonly uint _deviceIndex;
    private readonly uint _deviceType;
    private readonly CanChannelConfig[] _channelConfigs;
    /// <summary>
    /// Filled only inside ConnectAsync and emptied on rollback or disconnect, so Channels is empty
    /// whenever the device is not connected.
    /// </summary>
    private readonly List<ChuangXinCanChannel> _channels = [];
    private bool _isDisposed;
    
    /// <summary>
    /// 波特率时序映射表
    /// </summary>
    private static readonly Dictionary<CanBaudRate, CanBaudRateTiming> BaudRateMap = new()
    {
        [CanBaudRate.Baud5000] = new("5K", 0xBF, 0xFF),
        [CanBaudRate.Baud10000] = new("10K", 0x31, 0x1C),
        [CanBaudRate.Baud20000] = new("20K", 0x18, 0x1C),
        [CanBaudRate.Baud40000] = new("40K", 0x87, 0xFF),
        [CanBaudRate.Baud50000] = new("50K", 0x09, 0x1C),
        [CanBaudRate.Baud80000] = new("80K", 0x83, 0xFF),
        [CanBaudRate.Baud100000] = new("100K", 0x04, 0x1C),
        [CanBaudRate.Baud125000] = new("125K", 0x03, 0x1C),
        [CanBaudRate.Baud200000] = new("200K", 0x81, 0xFA),
        [CanBaudRate.Baud250000] = new("250K", 0x01, 0x1C),
        [CanBaudRate.Baud400000] = new("400K", 0x80, 0xFA),
        [CanBaudRate.Baud500000] = new("500K", 0x00, 0x1C),
        [CanBaudRate.Baud666000] = new("666K", 0x80, 0xB6),
        [CanBaudRate.Baud800000] = new("800K", 0x00, 0x16),
        [CanBaudRate.Baud1000000] = new("1000K", 0x00, 0x14),
    };

    #region 公共属性

    /// <inheritdoc/>
    public string DeviceName => $"ChuangXin-CAN-{_deviceIndex}";

    /// <inheritdoc/>
    public string? SerialNumber { get; private set; }

    /// <inheritdoc/>
    public bool IsConnected { get; private set; }

    /// <inheritdoc/>
    public IReadOnlyList<ICanChannel> Channels => _channels;

    #endregion


    /// <summary>
    /// 创芯科技USB-CAN设备
    /// </summary>
    /// <param name="deviceIndex">设备索引（0开始）</param>
    /// <param name="channelConfigs">CAN通道配置，至少需要一个通道配置</param>
    public ChuangXinCanDevice(uint deviceIndex, params CanChannelConfig[] channelConfigs)
        : this(deviceType: 4, deviceIndex, channelConfigs)
    {
    }

    /// <summary>
    /// 创芯科技USB-CAN设备
    /// </summary>
    /// <param name="deviceType">设备类型（4=USBCAN, 12=USBCANFD等）</param>
    /// <param name="deviceIndex">设备索引（0开始）</param>
    /// <param name="channelConfigs">CAN通道配置，至少需要一个通道配置</param>
    public ChuangXinCanDevice(uint deviceType, uint deviceIndex, params CanChannelConfig[] channelConfigs)
    {
        // These checks run before any field is set, so a rejected config never yields a half-built
        // device; index uniqueness is left to CanChannelConfig.ValidateUniqueIndices.
        if (channelConfigs == null || channelConfigs.Length == 0)
            throw new ArgumentException("至少需要一个通道配置", nameof(channelConfigs));
        CanChannelConfig.ValidateUniqueIndices(channelConfigs, nameof(channelConfigs));

        _deviceType = deviceType;
        _deviceIndex = deviceIndex;
        _channelConfigs = channelConfigs;
    }

    #region 公共方法

    /// <inheritdoc/>
    public async ValueTask ConnectAsync(CancellationToken cancellationToken = default)
    {
        // A repeat call while connected returns at once, before the disposed check runs.
        if (IsConnected) return;
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        
        // One try covers both the native setup and the AutoStart loop, so a failure in either one
        // triggers the same rollback.
        try
        {
            // 打开设备
            await Task.Run(() =>
            {
                // Cancellation is only checked before the device opens; once VCI_OpenDevice has
                // run, the block runs to its end.
                cancellationToken.ThrowIfCancellationRequested();
                
                // A return of 0 from VCI_OpenDevice counts as failure; the third argument is the
                // reserved parameter and is passed as 0.
                if (TCCanApi.VCI_OpenDevice(_deviceType, _deviceIndex, 0) == 0)
                    throw new CanConnectionException($"创芯设备 {_deviceIndex} 打开失败");

                // 获取设备信息
                try {
                    // Any exception while reading board info is swallowed, so a missing serial
                    // number never stops the connection; a return other than 1 leaves SerialNumber
                    // as it was.
                    VCI_BOARD_INFO boardInfo = new VCI_BOARD_INFO();
                    if (TCCanApi.VCI_ReadBoardInfo(_deviceType, _deviceIndex, ref boardInfo) == 1)
                    {
                        // 将fixed字节数组转换为字符串
                        byte[] serialBytes = new byte[20];
                        unsafe
                        {
                            fixed (byte* pSerial = serialBytes)
                            {
                                // Copies the 20-byte fixed buffer into a managed array so it can
                                // be decoded as a string.
                                Buffer.MemoryCopy(
                                    boardInfo.str_Serial_Num,
                                    pSerial, 
                                    20, 20);
                            }
                        }
                        // Trailing NUL padding is trimmed, e.g. 12 serial characters followed by 8
                        // zero bytes become a 12-character string.
                        SerialNumber = System.Text.Encoding.UTF8.GetString(serialBytes).TrimEnd('\0');
                    }
                }
                catch { }

                // 初始化配置的所有通道
                foreach (var channelConfig in _channelConfigs)
                {
                    var channel = new ChuangXinCanChannel(_deviceType, _deviceIndex, channelConfig);
                    // InitNativeChannel both initialises and starts the native channel, and the
                    // channel joins _channels only after that succeeds, so rollback closes only
                    // channels that were fully added.
                    channel.InitNativeChannel();
                    _channels.Add(channel);
                }
                
                // Set before the AutoStart loop runs; if a start then fails, rollback sets it back
                // to false.
                IsConnected = true;
            }, cancellationToken).ConfigureAwait(false);

            // 启动配置中标记为自动启动的通道
            foreach (var channel in _channels)
            {
                if (channel.Config.AutoStart)
                {
                    // Channels start in config order, and the first failing start ends the loop;
                    // the catch then closes every channel, including those already started.
                    await channel.StartAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            // Rolling back before the rethrow leaves the device disconnected, so ConnectAsync can
            // be called again.
            await RollbackConnectAsync().ConfigureAwait(false);
            // Rethrows the original exception with its original stack trace rather than starting a
            // new throw site.
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
    }

    /// <summary>
    /// Best-effort teardown: each close error is swallowed so that a failing channel or device
    /// close cannot hide the exception that caused the rollback.
    /// </summary>
    private async ValueTask RollbackConnectAsync()
    {
        foreach (var channel in _channels)
        {
            try
            {
                await channel.CloseAsync().ConfigureAwait(false);
            }
            catch
            {
            }
        }

        _channels.Clear();

        try
        {
            TCCanApi.VCI_CloseDevice(_deviceType, _deviceIndex);
        }
        catch
        {
        }

        IsConnected = false;
    }

    /// <inheritdoc/>
    public async ValueTask DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Does nothing when not connected, which also makes a DisposeAsync after a disconnect
        // harmless.
        if (!IsConnected) return;
        
        // 关闭所有通道
        foreach (var channel in _channels)
        {
            try
            {
                // Errors are swallowed per channel so that the remaining channels and the device
                // still get closed.
                await channel.CloseAsync().ConfigureAwait(false);
            }
            catch { }
        }
        _channels.Clear();
        
        // 关闭设备
        TCCanApi.VCI_CloseDevice(_deviceType, _deviceIndex);
        IsConnected = false;
    }

    /// <inheritdoc/>
    public ValueTask<CanDeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken = default)
    {
        // Built from stored state with no native call; ChannelCount is the number of configured
        // channels, so it is known even before connecting.
        return ValueTask.FromResult(new CanDeviceInfo
        {
            DeviceName = DeviceName,
            SerialNumber = SerialNumber,
            ChannelCount = (uint)_channelConfigs.Length
        });
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync()
    {
        if (_isDisposed) return;
        // The flag is set before disconnecting, so repeat DisposeAsync calls return early and any
        // later ConnectAsync throws ObjectDisposedException.
        _isDisposed = true;
        await DisconnectAsync().ConfigureAwait(false);
    }

    #endregion

    /// <summary>
    /// 创芯科技USB-CAN通道实现
    /// </summary>
    private sealed partial class ChuangXinCanChannel(
        uint deviceType,
        uint deviceIndex,
        CanChannelConfig config)
        : CanChannelBase(config)
    {
        // 静态线程局部存储：发送批量缓冲区
        [ThreadStatic]
        private static TCCanMsg[]? _sendMsgBatch;
        /// <summary>
        /// Per-channel receive array, allocated with 100 entries on the first read and reused by
        /// every read after that.
        /// </summary>
        private TCCanMsg[]? _receiveBuffer;

        public void InitNativeChannel()
        {
            var timing = GetBaudRateTiming(Config.BaudRate);
            // The same init config as in UpdateBaudRateAsync; only the two timing bytes change
            // with the baud rate.
            var initConfig = new CanInitConfig
            {
                AccCode = 0x0,
                AccMask = 0xFFFFFFFF,
                Filter = 1,
                Timing0 = timing.Timing0,
                Timing1 = timing.Timing1,
                Mode = 0
            };

            uint status = TCCanApi.VCI_InitCAN(deviceType, deviceIndex, Config.Index, ref initConfig);
            if (status != 1)
                throw new CanChannelException(Config.Index, $"初始化失败: {status}");

            // Because the channel is started right after init, it leaves this method already
            // running.
            status = TCCanApi.VCI_StartCAN(deviceType, deviceIndex, Config.Index);
            if (status != 1)
                throw new CanChannelException(Config.Index, $"启动通道失败: {status}");
        }

        protected override ValueTask SendFrameAsync(CanFrame frame, CancellationToken cancellationToken = default)
        {
            // The per-thread array is reused to avoid an allocation on each send; a single frame
            // fills only element 0 and passes count 1.
            var batch = _sendMsgBatch ??= new TCCanMsg[this.SendBatchSize];
            FillMessage(frame, out batch[0]);
            
            uint sent = TCCanApi.VCI_Transmit(deviceType, deviceIndex, Config.Index, batch, 1);
            if (sent != 1)
                throw new CanSendException(Config.Index, $"发送失败: {sent}");
                
            return ValueTask.CompletedTask;
        }

        protected override ValueTask SendFramesAsync(ReadOnlyMemory<CanFrame> frames, CancellationToken cancellationToken = default)
        {
            var batchSize = frames.Length;
            var batch = _sendMsgBatch ??= new TCCanMsg[this.SendBatchSize];

            var span = frames.Span;
            for (int i = 0; i < batchSize; i++)
            {
                FillMessage(span[i], out batch[i]);
            }

            // All frames go out in one native call, and any count other than frames.Length throws;
            // for example, 10 requested and 7 sent throws even though those 7 went out.
            uint sent = TCCanApi.VCI_Transmit(deviceType, deviceIndex, Config.Index, batch, (uint)batchSize);
            if (sent != batchSize)
                throw new CanSendException(Config.Index, $"批量发送失败，期望 {batchSize} 帧，实际 {sent} 帧");
                
            return ValueTask.CompletedTask;
        }

        protected override ValueTask ClearHardwareBufferAsync(CancellationToken cancellationToken = default)
        {
            TCCanApi.VCI_ClearBuffer(deviceType, deviceIndex, Config.Index);
            return ValueTask.CompletedTask;
        }

        public override ValueTask UpdateBaudRateAsync(CanBaudRate baudRate, CancellationToken cancellationToken = default)
        {
            // A request for the current rate returns without touching the hardware.
            if (baudRate == Config.BaudRate) return ValueTask.CompletedTask;

            var timing = GetBaudRateTiming(baudRate);
            var initConfig = new CanInitConfig
            {
                AccCode = 0x0,
                AccMask = 0xFFFFFFFF,
                Filter = 1,
                Timing0 = timing.Timing0,
                Timing1 = timing.Timing1,
                Mode = 0
            };

            // The reset result is not checked. Config.BaudRate changes only after init and start
            // both succeed, so on failure Config still holds the old rate even though the channel
            // was reset.
            TCCanApi.VCI_ResetCAN(deviceType, deviceIndex, Config.Index);
            uint status = TCCanApi.VCI_InitCAN(deviceType, deviceIndex, Config.Index, ref initConfig);
            
            if (status != 1)
                throw new CanChannelException(Config.Index, $"修改波特率失败: {status}");

            status = TCCanApi.VCI_StartCAN(deviceType, deviceIndex, Config.Index);
            if (status != 1)
                throw new CanChannelException(Config.Index, $"重新启动通道失败: {status}");

            Config.BaudRate = baudRate;
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Tells the base class that ReadFrames blocks inside the native call for up to
        /// ReadWaitTimeMs.
        /// </summary>
        protected override bool SupportsBlockingRead => true;

        protected override int ReadFrames(Span<CanFrame> buffer, CancellationToken cancellationToken)
        {
            if (buffer.IsEmpty) return 0;

            cancellationToken.ThrowIfCancellationRequested();

            int framesReceived = 0;
            var messages = _receiveBuffer ??= new TCCanMsg[100];
            // The request is capped by both the caller's span and the 100-entry array; for
            // example, a 250-frame buffer gets at most 100 frames per call.
            uint frameCount = (uint)Math.Min(buffer.Length, messages.Length);
            uint received = TCCanApi.VCI_Receive(deviceType, deviceIndex, Config.Index, messages, frameCount, ReadWaitTimeMs);
            
            // Both 0 and uint.MaxValue are treated as nothing received and return no frames,
            // without throwing.
            if (received == 0 || received == uint.MaxValue)
                return 0;

            // A count above the request would index past what was asked for, so it is rejected
            // before the copy loop.
            if (received > frameCount)
                throw new CanChannelException(
                    Config.Index,
                    $"接收返回值非法: {received}（本次请求上限 {frameCount} 帧）");

            for (int i = 0; i < received; i++)
            {
                var msg = messages[i];
                // The length is clamped so at most 8 bytes are copied; for example, a DataLen of
                // 12 yields an 8-byte frame.
                var dataLen = Math.Min(msg.DataLen, (byte)8);
                // Each frame gets its own array, so returned frames never share storage with the
                // reused receive buffer.
                byte[] data = new byte[dataLen];
                if (dataLen > 0)
                {
                    unsafe
                    {
                        fixed (byte* pData = data)
                        {
                            Buffer.MemoryCopy(msg.Data, pData, dataLen, dataLen);
                        }
                    }
                }

                // Each flag counts as set only when it equals exactly 1.
                buffer[framesReceived++] = new CanFrame(
                    id: msg.ID,
                    data: data,
                    isExtended: (msg.ExternFlag == 1),
                    isRemote: (msg.RemoteFlag == 1)
                );
            }

            return framesReceived;
        }

        private CanBaudRateTiming GetBaudRateTiming(CanBaudRate baudRate)
        {
            // Shared by channel init and the baud-rate change; a rate missing from BaudRateMap
            // throws with this channel's index.
            if (BaudRateMap.TryGetValue(baudRate, out var timing))
                return timing;
            throw new CanChannelException(Config.Index, $"不支持的波特率: {baudRate}");
        }
    }
}
