namespace CanLink.Core;

/// <summary>
/// CAN 通道接口
/// </summary>
public interface ICanChannel
{
    /// <summary>通道配置。</summary>
    CanChannelConfig Config { get; }

    /// <summary>启动后台接收。</summary>
    ValueTask StartAsync(CancellationToken cancellationToken = default);

    /// <summary>停止后台接收。</summary>
    ValueTask CloseAsync(CancellationToken cancellationToken = default);

    /// <summary>发送一帧。</summary>
    ValueTask SendAsync(CanFrame frame, CancellationToken cancellationToken = default);

    /// <summary>批量发送。</summary>
    ValueTask SendAsync(ReadOnlyMemory<CanFrame> frames, CancellationToken cancellationToken = default);

    /// <summary>取出下一帧接收到的数据，没有时等待。</summary>
    ValueTask<CanFrame> ReceiveAsync(CancellationToken cancellationToken = default);

    /// <summary>清空接收队列与硬件缓冲区。</summary>
    ValueTask ClearBufferAsync(CancellationToken cancellationToken = default);

    /// <summary>修改通道波特率。</summary>
    ValueTask UpdateBaudRateAsync(CanBaudRate baudRate, CancellationToken cancellationToken = default);
}
