namespace CanLink.Core;

/// <summary>
/// CAN 帧
/// </summary>
/// <param name="id">帧 ID</param>
/// <param name="data">帧数据</param>
/// <param name="isExtended">是否扩展帧</param>
/// <param name="isRemote">是否远程帧</param>
public readonly struct CanFrame(uint id, ReadOnlyMemory<byte> data, bool isExtended = false, bool isRemote = false)
{
    /// <summary>帧 ID。</summary>
    public uint Id { get; } = id;

    /// <summary>帧数据。</summary>
    public ReadOnlyMemory<byte> Data { get; } = data;

    /// <summary>是否扩展帧。</summary>
    public bool IsExtended { get; } = isExtended;

    /// <summary>是否远程帧。</summary>
    public bool IsRemote { get; } = isRemote;
}
