/*
 * Gives each channel a background loop that moves frames from the subclass's ReadFrames into an
 * in-memory queue, which ReceiveAsync drains. Bulk sends are cut into slices of at most
 * SendBatchSize, and each slice goes to SendFramesAsync, which by default sends one frame at a
 * time through SendFrameAsync. StartAsync creates the loop and its cancellation source, and
 * CloseAsync tears both down. Subclasses supply only the hardware calls.
 */
using System.Threading.Channels;

namespace CanLink.Core;

/// <summary>
/// CAN 通道基类：后台接收循环把读到的帧放入内存队列，发送按批拆分。
/// </summary>
public abstract class CanChannelBase : ICanChannel
{
    /// <summary>
    /// The queue is unbounded, so the loop's TryWrite never fails for lack of room. Queued frames
    /// survive CloseAsync and stay until they are read or cleared.
    /// </summary>
    private readonly Channel<CanFrame> _receiveQueue = Channel.CreateUnbounded<CanFrame>();
    /// <summary>
    /// This field and _receiveTask are both null while the channel is stopped and both set while it
    /// runs; _receiveTask serves as the running flag.
    /// </summary>
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveTask;

    protected CanChannelBase(CanChannelConfig config)
    {
        Config = config;
    }

    /// <inheritdoc/>
    public CanChannelConfig Config { get; }

    /// <summary>一次批量发送的最大帧数。</summary>
    protected int SendBatchSize => 100;

    /// <summary>一次读取的等待时间（毫秒）。</summary>
    protected int ReadWaitTimeMs => 100;

    /// <summary>
    /// 读取是否在底层阻塞至超时；为 false 时读不到帧后等待 ReadWaitTimeMs 再读。
    /// </summary>
    protected virtual bool SupportsBlockingRead => false;

    protected abstract ValueTask SendFrameAsync(CanFrame frame, CancellationToken cancellationToken = default);

    /// <summary>发送一批帧（不超过 SendBatchSize），默认逐帧发送。</summary>
    protected virtual async ValueTask SendFramesAsync(ReadOnlyMemory<CanFrame> frames, CancellationToken cancellationToken = default)
    {
        for (int i = 0; i < frames.Length; i++)
        {
            await SendFrameAsync(frames.Span[i], cancellationToken).ConfigureAwait(false);
        }
    }

    protected abstract ValueTask ClearHardwareBufferAsync(CancellationToken cancellationToken = default);

    /// <inheritdoc/>
    public abstract ValueTask UpdateBaudRateAsync(CanBaudRate baudRate, CancellationToken cancellationToken = default);

    /// <summary>读取已到达的帧到 buffer，返回读到的帧数。</summary>
    protected abstract int ReadFrames(Span<CanFrame> buffer, CancellationToken cancellationToken);

    /// <inheritdoc/>
    public ValueTask StartAsync(CancellationToken cancellationToken = default)
    {
        // 已启动时再次调用不做任何事。
        if (_receiveTask != null) return ValueTask.CompletedTask;

        _receiveCts = new CancellationTokenSource();
        var token = _receiveCts.Token;
        // LongRunning gives the blocking loop its own thread. The loop is stopped through its
        // token, so no token is passed to StartNew.
        _receiveTask = Task.Factory.StartNew(() => ReceiveLoop(token), CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
        return ValueTask.CompletedTask;
    }

    private void ReceiveLoop(CancellationToken cancellationToken)
    {
        // The buffer is reused on every pass, so one ReadFrames call can return at most 256
        // frames.
        var buffer = new CanFrame[256];
        while (!cancellationToken.IsCancellationRequested)
        {
            int count = ReadFrames(buffer, cancellationToken);
            for (int i = 0; i < count; i++)
            {
                _receiveQueue.Writer.TryWrite(buffer[i]);
            }

            // If nothing was read and the read does not block, the loop waits 100 ms so it does
            // not spin. A Cancel call wakes this wait early.
            if (count == 0 && !SupportsBlockingRead)
            {
                cancellationToken.WaitHandle.WaitOne(ReadWaitTimeMs);
            }
        }
    }

    /// <inheritdoc/>
    public async ValueTask CloseAsync(CancellationToken cancellationToken = default)
    {
        if (_receiveTask == null) return;

        // Cancel only signals the loop, which stops after its current ReadFrames call returns. The
        // await waits for that to happen.
        _receiveCts!.Cancel();
        try
        {
            await _receiveTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clearing both fields lets a later StartAsync launch a fresh loop.
            _receiveCts.Dispose();
            _receiveCts = null;
            _receiveTask = null;
        }
    }

    /// <inheritdoc/>
    public ValueTask SendAsync(CanFrame frame, CancellationToken cancellationToken = default)
    {
        return SendFrameAsync(frame, cancellationToken);
    }

    /// <inheritdoc/>
    public async ValueTask SendAsync(ReadOnlyMemory<CanFrame> frames, CancellationToken cancellationToken = default)
    {
        // For example, 150 frames are sent as slices [0,100) and [100,150). An empty input sends
        // nothing.
        for (int offset = 0; offset < frames.Length; offset += SendBatchSize)
        {
            var batch = frames.Slice(offset, Math.Min(SendBatchSize, frames.Length - offset));
            await SendFramesAsync(batch, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc/>
    public ValueTask<CanFrame> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        return _receiveQueue.Reader.ReadAsync(cancellationToken);
    }

    /// <inheritdoc/>
    public ValueTask ClearBufferAsync(CancellationToken cancellationToken = default)
    {
        // This drains only what is queued at this moment, then clears the hardware buffer.
        while (_receiveQueue.Reader.TryRead(out _))
        {
        }
        return ClearHardwareBufferAsync(cancellationToken);
    }
}
