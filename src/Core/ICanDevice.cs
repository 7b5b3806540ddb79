namespace CanLink.Core;

/// <summary>
/// CAN 设备接口
/// </summary>
public interface ICanDevice : IAsyncDisposable
{
    /// <summary>设备名称。</summary>
    string DeviceName { get; }

    /// <summary>设备序列号。</summary>
    string? SerialNumber { get; }

    /// <summary>是否已连接。</summary>
    bool IsConnected { get; }

    /// <summary>已打开的 CAN 通道。</summary>
    IReadOnlyList<ICanChannel> Channels { get; }

    /// <summary>打开设备并初始化所有配置的通道。</summary>
    ValueTask ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>关闭所有通道并关闭设备。</summary>
    ValueTask DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>获取设备信息。</summary>
    ValueTask<CanDeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken = default);
}
