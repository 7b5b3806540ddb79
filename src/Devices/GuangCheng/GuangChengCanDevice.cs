/*
 * Exposes a GuangCheng CAN adapter through the GCanConnectApi native calls as an ICanDevice whose
 * channels are objects of the nested channel class. ConnectAsync opens the device and reads the
 * serial number on a thread-pool task. It then builds and initializes one channel per config, and
 * afterwards starts the channels marked AutoStart. Any failure there runs RollbackConnectAsync and
 * rethrows. Channels look up a shared static baud table to get the two timing bytes, send one
 * frame per Transmit call and read batches with a blocking Receive. Channels exist only while
 * connected: DisconnectAsync and rollback close and clear them, and DisposeAsync marks the device
 * disposed before disconnecting.
 */
using CanLink.Core;
using CanLink.Core.Exceptions;
using CanLink.Models;

namespace CanLink.Devices.GuangCheng;

/// <summary>
/// 广成 CAN 设备实现。
/// 一个设备可包含多个 CAN 通道，按设备下标打开、按通道下标管理。
/// </summary>
public sealed class GuangChengCanDevice : ICanDevice, IAsyncDisposable
{
    /// <summary>
    /// Passed with _deviceType to every native call and to each channel; also forms DeviceName.
    /// </summary>
    private readonly uint _deviceIndex;
    private readonly uint _deviceType;
    /// <summary>
    /// Channels are rebuilt from these configs on each ConnectAsync, and their count is what
    /// GetDeviceInfoAsync reports even while disconnected.
    /// </summary>
    private readonly CanChannelConfig[] _channelConfigs;
    /// <summary>
    /// Filled only inside ConnectAsync and emptied by DisconnectAsync or rollback, so Channels is
    /// empty whenever the device is not connected.
    /// </summary>
    private readonly List<GuangChengCanChannel> _channels = new();

    /// <summary>
    /// Set once by DisposeAsync; ConnectAsync checks it only after its IsConnected early return.
    /// </summary>
    private bool _isDisposed;

    /// <summary>设备名称。</summary>
    public string DeviceName => $"ZLG-CAN-{_deviceIndex}";

    /// <summary>设备序列号。</summary>
    public string? SerialNumber { get; private set; }

    /// <summary>是否已连接。</summary>
    public bool IsConnected { get; private set; }

    /// <summary>所有 CAN 通道。</summary>
    public IReadOnlyList<ICanChannel> Channels => _channels;

    /// <summary>
    /// 初始化广成设备。
    /// </summary>
    /// <param name="deviceIndex">设备下标。</param>
    /// <param name="channelConfigs">通道配置数组。</param>
    public GuangChengCanDevice(uint deviceIndex, params CanChannelConfig[] channelConfigs)
        : this(AdapterType, deviceIndex, channelConfigs)
    {
    }

    /// <summary>
    /// Takes the device type code explicitly; the other constructor passes AdapterType.
    /// </summary>
    public GuangChengCanDevice(uint deviceType, uint deviceIndex, params CanChannelConfig[] channelConfigs)
    {
        // Null and empty arrays are both rejected, so a device always has at least one channel to
        // open.
        if (channelConfigs == null || channelConfigs.Length == 0)
        {
            throw new ArgumentException("至少需要一个通道配置", nameof(channelConfigs));
        }

        // Duplicate indices are rejected before any native call, since each channel is addressed
        // on the hardware only by Config.Index.
        CanChannelConfig.ValidateUniqueIndices(channelConfigs);

        _deviceType = deviceType;
        _deviceIndex = deviceIndex;
        _channelConfigs = channelConfigs;
    }

    /// <summary>
    /// 默认的设备类型码。
    /// </summary>
    private const uint AdapterType = 4;

    // 广成波特率与时序参数对应表
    private static readonly Dictionary<CanBaudRate, CanBaudRateTiming> BaudRateMap = new()
    {
        { CanBaudRate.Baud5000, new CanBaudRateTiming("5K", 0xBF, 0xFF) },
        { CanBaudRate.Baud10000, new CanBaudRateTiming("10K", 0x31, 0x1C) },
        { CanBaudRate.Baud20000, new CanBaudRateTiming("20K", 0x18, 0x1C) },
        { CanBaudRate.Baud40000, new CanBaudRateTiming("40K", 0x87, 0xFF) },
        { CanBaudRate.Baud50000, new CanBaudRateTiming("50K", 0x09, 0x1C) },
        { CanBaudRate.Baud80000, new CanBaudRateTiming("80K", 0x83, 0xFF) },
        { CanBaudRate.Baud100000, new CanBaudRateTiming("100K", 0x04, 0x1C) },
        { CanBaudRate.Baud125000, new CanBaudRateTiming("125K", 0x03, 0x1C) },
        { CanBaudRate.Baud200000, new CanBaudRateTiming("200K", 0x81, 0xFA) },
        { CanBaudRate.Baud250000, new CanBaudRateTiming("250K", 0x01, 0x1C) },
        { CanBaudRate.Baud400000, new CanBaudRateTiming("400K", 0x80, 0xFA) },
        { CanBaudRate.Baud500000, new CanBaudRateTiming("500K", 0x00, 0x1C) },
        { CanBaudRate.Baud666000, new CanBaudRateTiming("666K", 0x80, 0xB6) },
        { CanBaudRate.Baud800000, new CanBaudRateTiming("800K", 0x00, 0x16) },
        { CanBaudRate.Baud1000000, new CanBaudRateTiming("1000K", 0x00, 0x14) }
    };

    /// <summary>广成通道实现。</summary>
    private sealed class GuangChengCanChannel : CanChannelBase
    {
        private readonly uint _deviceType;
        private readonly uint _deviceIndex;

        /// <summary>
        /// Each channel keeps its own copy of the device type and index so it can call the native
        /// API without the outer device.
        /// </summary>
        public GuangChengCanChannel(uint deviceType, uint deviceIndex, CanChannelConfig config) : base(config)
        {
            _deviceType = deviceType;
            _deviceIndex = deviceIndex;
        }

        /// <summary>初始化通道。</summary>
        public void InitNativeChannel()
        {
            // An unsupported baud rate throws here, before InitCAN is ever called.
            CanBaudRateTiming timing = GetBaudRateTiming(Config.BaudRate);
            // Same settings as UpdateBaudRateAsync; only the two timing bytes change with the baud
            // rate.
            CanInitConfig initConfig = new()
            {
                AccCode = 0,
                AccMask = 0xFFFFFFFF,
                Filter = 0,
                Timing0 = timing.Timing0,
                Timing1 = timing.Timing1,
                Mode = 0
            };

            // InitCAN must succeed before StartCAN; a failure of either throws, and ConnectAsync
            // adds the channel to _channels only after this method returns.
            GCanConnectStatus result = GCanConnectApi.InitCAN(_deviceType, _deviceIndex, Config.Index, ref initConfig);
            if (result != GCanConnectStatus.STATUS_OK)
            {
                throw new CanChannelException(Config.Index, $"初始化失败: {result}");
            }

            result = GCanConnectApi.StartCAN(_deviceType, _deviceIndex, Config.Index);
            if (result != GCanConnectStatus.STATUS_OK)
            {
                throw new CanChannelException(Config.Index, $"启动通道失败: {result}");
            }
        }

        #region 硬件操作实现

        /// <summary>
        /// 接收调用在底层阻塞至超时，接收循环无需轮询。
        /// </summary>
        protected override bool SupportsBlockingRead => true;

        /// <summary>
        /// Transmits synchronously and returns an already completed ValueTask.
        /// </summary>
        protected override ValueTask SendFrameAsync(CanFrame frame, CancellationToken cancellationToken)
        {
            // CAN 经典帧数据长度上限 8 字节。
            ReadOnlyMemory<byte> payload = frame.Data;
            // Longer payloads are cut to 8 bytes; a 12-byte payload sends DataLen 8 with its first
            // 8 bytes.
            byte dataLength = (byte)Math.Min(payload.Length, 8);

            // 数据缓冲区绑在线程本地，避免每次发送都分配。
            byte[] dataBuffer = _sendDataBuffer ??= new byte[8];

            GCanMsg srcMsg = new()
            {
                ID = frame.Id,
                DataLen = dataLength,
                ExternFlag = frame.IsExtended ? (byte)1 : (byte)0,
                RemoteFlag = frame.IsRemote ? (byte)1 : (byte)0,
                SendType = 0,
                Data = dataBuffer,
            };

            payload.Span.Slice(0, dataLength).CopyTo(dataBuffer);

            // One message per Transmit call; any status other than STATUS_OK becomes a
            // CanSendException carrying the channel index.
            GCanConnectStatus ret = GCanConnectApi.Transmit(_deviceType, _deviceIndex, Config.Index, ref srcMsg, 1);
            if (ret != GCanConnectStatus.STATUS_OK)
            {
                throw new CanSendException(Config.Index, $"发送失败: {ret}");
            }

            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// ThreadStatic, so each sending thread lazily gets its own 8-byte buffer and concurrent
        /// sends on different threads do not share one.
        /// </summary>
        [ThreadStatic] private static byte[]? _sendDataBuffer;

        /// <summary>
        /// 接收缓冲区，首次读取时分配，之后复用。
        /// </summary>
        private GCanMsg[]? _receiveBuffer;

        /// <summary>
        /// Fills the span with as many frames as one blocking Receive returns, waiting up to
        /// ReadWaitTimeMs, and returns the number written.
        /// </summary>
        protected override int ReadFrames(Span<CanFrame> buffer, CancellationToken cancellationToken)
        {
            // An empty span returns before the cancellation check and before any native call.
            if (buffer.IsEmpty) return 0;

            cancellationToken.ThrowIfCancellationRequested();

            int count = 0;

            // The 100-slot native array is allocated on the first read and reused by every later
            // read on this channel.
            GCanMsg[] receiveMsgs = _receiveBuffer ??= new GCanMsg[100];

            // A 256-slot span asks for 100 frames; a 10-slot span asks for 10.
            var frameCount = (uint)Math.Min(buffer.Length, receiveMsgs.Length);

            uint received = GCanConnectApi.Receive(_deviceType, _deviceIndex, Config.Index, receiveMsgs, frameCount, (uint)ReadWaitTimeMs);

            // Both zero and uint.MaxValue are treated as no frames and return 0 rather than
            // throwing.
            if (received == 0 || received == uint.MaxValue)
            {
                return 0;
            }
            // A count above what was requested cannot be mapped onto the span, so it is raised as
            // a channel error.
            if (received > frameCount)
            {
                throw new CanChannelException(Config.Index, $"接收返回值非法: {received}（本次请求上限 {frameCount} 帧）");
            }

            for (int i = 0; i < received; i++)
            {
                GCanMsg msg = receiveMsgs[i];
                // 按实际长度（最多 8 字节）拷贝数据。
                byte dataLength = Math.Min(msg.DataLen, (byte)8);
                // Each frame gets a new array, so returned frames do not share receiveMsgs, which
                // the next call overwrites.
                var dataBuffer = new byte[dataLength];
                // A null Data field leaves a zero-filled array of dataLength bytes.
                if (dataLength > 0 && msg.Data != null)
                {
                    Buffer.BlockCopy(msg.Data, 0, dataBuffer, 0, dataLength);
                }

                // The extended and remote flags are true only when the native byte is exactly 1.
                buffer[count++] = new CanFrame(
                    id: msg.ID,
                    data: dataBuffer,
                    isExtended: msg.ExternFlag == 1,
                    isRemote: msg.RemoteFlag == 1
                );
            }

            return count;
        }

        #endregion

        #region 运行时配置

        /// <summary>修改通道波特率。</summary>
        public override ValueTask UpdateBaudRateAsync(CanBaudRate baudRate, CancellationToken cancellationToken = default)
        {
            // The same rate returns at once without resetting the channel.
            if (baudRate == Config.BaudRate)
            {
                return ValueTask.CompletedTask;
            }

            CanBaudRateTiming timing = GetBaudRateTiming(baudRate);
            CanInitConfig initConfig = new()
            {
                AccCode = 0,
                AccMask = 0xFFFFFFFF,
                Filter = 0,
                Timing0 = timing.Timing0,
                Timing1 = timing.Timing1,
                Mode = 0
            };

            // The ResetCAN status is not checked; only InitCAN and StartCAN can raise errors here.
            GCanConnectApi.ResetCAN(_deviceType, _deviceIndex, Config.Index);

            GCanConnectStatus result = GCanConnectApi.InitCAN(_deviceType, _deviceIndex, Config.Index, ref initConfig);
            if (result != GCanConnectStatus.STATUS_OK)
            {
                throw new CanChannelException(Config.Index, $"修改波特率失败: {result}");
            }

            result = GCanConnectApi.StartCAN(_deviceType, _deviceIndex, Config.Index);
            if (result != GCanConnectStatus.STATUS_OK)
            {
                throw new CanChannelException(Config.Index, $"重新启动通道失败: {result}");
            }

            // Updated only after both native calls succeed, so after a failure Config still holds
            // the old rate.
            Config.BaudRate = baudRate;
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// The ClearBuffer status is ignored, so this never throws on a native failure.
        /// </summary>
        protected override ValueTask ClearHardwareBufferAsync(CancellationToken cancellationToken = default)
        {
            GCanConnectApi.ClearBuffer(_deviceType, _deviceIndex, Config.Index);
            return ValueTask.CompletedTask;
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// Shared by InitNativeChannel and UpdateBaudRateAsync; a rate missing from BaudRateMap
        /// raises CanChannelException with this channel's index.
        /// </summary>
        private CanBaudRateTiming GetBaudRateTiming(CanBaudRate baudRate)
        {
            if (BaudRateMap.TryGetValue(baudRate, out CanBaudRateTiming timing))
            {
                return timing;
            }

            throw new CanChannelException(Config.Index, $"不支持的波特率: {baudRate}");
        }

        #endregion
    }

    #region 设备管理

    /// <summary>连接广成设备并打开所有配置的通道。</summary>
    public async ValueTask ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Calling again while connected does nothing; this check comes before the disposal check.
        if (IsConnected)
        {
            return;
        }

        ObjectDisposedException.ThrowIf(_isDisposed, this);

        try
        {
            // The native open and init run on the thread pool; the token stops the task from
            // starting if it is already cancelled, and it is checked once at its start.
            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                // 打开设备
                GCanConnectStatus result = GCanConnectApi.OpenDevice(_deviceType, _deviceIndex, 0);
                if (result != GCanConnectStatus.STATUS_OK)
                {
                    throw new CanConnectionException($"广成设备 {_deviceIndex} 打开失败: {result}");
                }

                // 读取设备信息
                try
                {
                    // A non-OK status or an exception leaves SerialNumber unchanged, which is null
                    // on first connect.
                    if (GCanConnectApi.ReadBoardInfo(_deviceType, _deviceIndex, out GCanBoardInfo boardInfo) == GCanConnectStatus.STATUS_OK)
                    {
                        // The bytes are decoded as UTF-8 and trailing NUL characters are trimmed.
                        SerialNumber = System.Text.Encoding.UTF8.GetString(boardInfo.StrSerialNum).TrimEnd('\0');
                    }
                }
                catch
                {
                    // 忽略读取设备信息失败
                }

                // 初始化所有通道
                foreach (CanChannelConfig config in _channelConfigs)
                {
                    // Channels are initialized in config order; the first failure throws, and
                    // rollback closes the channels already added.
                    GuangChengCanChannel channel = new(_deviceType, _deviceIndex, config);
                    channel.InitNativeChannel();
                    _channels.Add(channel);
                }

                // Set before auto-start, so if a StartAsync fails, rollback resets it to false.
                IsConnected = true;
            }, cancellationToken).ConfigureAwait(false);

            // 启动之前标记为自动启动的通道
            foreach (GuangChengCanChannel channel in _channels)
            {
                if (channel.Config.AutoStart)
                {
                    // Auto-start runs after the pool task, one channel at a time in config order.
                    await channel.StartAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch
        {
            // Any exception, including cancellation, closes whatever was opened before it is
            // rethrown.
            await RollbackConnectAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>连接失败时关闭已成功打开的通道与设备，避免半开状态残留。</summary>
    private async ValueTask RollbackConnectAsync()
    {
        // Each close failure is swallowed so the remaining channels and the device still get
        // closed.
        foreach (GuangChengCanChannel channel in _channels)
        {
            try
            {
                await channel.CloseAsync().ConfigureAwait(false);
            }
            catch
            {
                // 回滚场景尽力而为
            }
        }
        _channels.Clear();

        try
        {
            // Also runs when OpenDevice itself failed, since rollback covers every failure inside
            // ConnectAsync.
            GCanConnectApi.CloseDevice(_deviceType, _deviceIndex);
        }
        catch
        {
            // 回滚场景尽力而为
        }

        IsConnected = false;
    }

    /// <summary>断开广成设备。</summary>
    public async ValueTask DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Does nothing when not connected, including after a failed connect has rolled back.
        if (!IsConnected)
        {
            return;
        }

        // Channels are closed before the device, and a failure on one does not stop the others.
        foreach (GuangChengCanChannel channel in _channels)
        {
            try
            {
                await channel.CloseAsync().ConfigureAwait(false);
            }
            catch
            {
                // 断开时忽略部分失败
            }
        }
        _channels.Clear();

        // Runs only after every channel has been closed and _channels cleared.
        GCanConnectApi.CloseDevice(_deviceType, _deviceIndex);
        IsConnected = false;
    }

    /// <summary>获取设备信息。</summary>
    public ValueTask<CanDeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken = default)
    {
        // ChannelCount comes from the configs, not the open channels, so it is the same before and
        // after connecting.
        var info = new CanDeviceInfo
        {
            DeviceName = DeviceName,
            SerialNumber = SerialNumber,
            ChannelCount = (uint)_channelConfigs.Length
        };

        return ValueTask.FromResult(info);
    }

    #endregion

    #region 资源管理

    /// <summary>释放广成设备资源。</summary>
    public async ValueTask DisposeAsync()
    {
        if (_isDisposed)
        {
            return;
        }

        // Set before disconnecting, so a repeated call returns early even if DisconnectAsync
        // throws.
        _isDisposed = true;
        await DisconnectAsync().ConfigureAwait(false);
    }

    #endregion
}
