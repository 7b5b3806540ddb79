namespace CanLink.Core.Exceptions;

/// <summary>
/// 帧发送失败
/// </summary>
public class CanSendException(uint channelIndex, string message) : Exception(message)
{
    /// <summary>出错的通道索引。</summary>
    public uint ChannelIndex { get; } = channelIndex;
}
