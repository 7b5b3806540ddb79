namespace CanLink.Core;

/// <summary>
/// CAN 设备信息
/// </summary>
public sealed class CanDeviceInfo
{
    /// <summary>设备名称。</summary>
    public string DeviceName { get; init; } = string.Empty;

    /// <summary>设备序列号，未读到时为 null。</summary>
    public string? SerialNumber { get; init; }

    /// <summary>配置的通道数量。</summary>
    public uint ChannelCount { get; init; }
}
