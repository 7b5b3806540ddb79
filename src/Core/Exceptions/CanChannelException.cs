namespace CanLink.Core.Exceptions;

/// <summary>
/// 通道操作失败
/// </summary>
public class CanChannelException(uint channelIndex, string message) : Exception(message)
{
    /// <summary>出错的通道索引。</summary>
    public uint ChannelIndex { get; } = channelIndex;
}
