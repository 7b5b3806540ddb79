/*
 * Runs all CAN sends for one channel on one dedicated background thread, so callers can await
 * results without doing the send themselves. SendAsync wraps each request with a
 * TaskCompletionSource and adds it to a bounded queue. The thread takes requests in order, calls
 * the supplied send function and completes each task with the response, or with an error response
 * built from any exception. Stop marks the dispatcher as stopped and closes the queue, and the
 * thread then answers requests still queued with an error. Dispose calls Stop, waits for the
 * thread, and disposes the queue once the thread has ended.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using CanLink.Models;

namespace CanLink.Services
{
    /// <summary>
    /// 通道发送请求分发器 - 每个通道维护独立的发送队列和发送线程
    /// </summary>
    public class ChannelSendDispatcher : IDisposable
    {
        /// <summary>
        /// Bounded at the constructor's capacity, 1000 by default; when it is full, Add in
        /// SendAsync blocks the caller until the thread takes an item.
        /// </summary>
        private readonly BlockingCollection<CanSendRequest> _sendQueue;
        private readonly Thread _sendingThread;
        private readonly uint _channelIndex;
        private readonly Func<CanSendRequest, CanSendResponse> _sendFunction;
        /// <summary>
        /// volatile, so the send thread's loop check sees the false written by Stop without taking
        /// the lock.
        /// </summary>
        private volatile bool _isRunning;
        /// <summary>
        /// Makes the check and change of _isRunning in Stop one step, so CompleteAdding runs once
        /// even if Stop is called from several threads.
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// 通道索引
        /// </summary>
        public uint ChannelIndex => _channelIndex;

        /// <summary>
        /// 是否正在运行
        /// </summary>
        public bool IsRunning => _isRunning;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="channelIndex">通道索引</param>
        /// <param name="sendFunction">实际发送函数</param>
        /// <param name="capacity">队列容量</param>
        public ChannelSendDispatcher(uint channelIndex, Func<CanSendRequest, CanSendResponse> sendFunction, int capacity = 1000)
        {
            _channelIndex = channelIndex;
            _sendFunction = sendFunction ?? throw new ArgumentNullException(nameof(sendFunction));
            _sendQueue = new BlockingCollection<CanSendRequest>(capacity);
            // Set before the thread starts, otherwise the loop in ProcessSendQueue would exit on
            // its first check.
            _isRunning = true;

            // 启动发送线程
            _sendingThread = new Thread(ProcessSendQueue)
            {
                Name = $"CanSend-Ch{channelIndex}",
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal
            };
            _sendingThread.Start();
        }

        /// <summary>
        /// 内部类：包装发送请求和TaskCompletionSource
        /// </summary>
        private class WrappedSendRequest : CanSendRequest
        {
            /// <summary>
            /// The queue holds CanSendRequest, so the wrapper derives from it to pass through the
            /// queue while carrying the caller's original request and its completion source.
            /// </summary>
            public CanSendRequest Request { get; }
            public TaskCompletionSource<CanSendResponse> TaskCompletionSource { get; }

            public WrappedSendRequest(CanSendRequest request, TaskCompletionSource<CanSendResponse> tcs)
                : base(request.CanMessage, request.ChannelIndex)
            {
                Request = request;
                TaskCompletionSource = tcs;
            }
        }

        /// <summary>
        /// 异步发送CAN消息
        /// </summary>
        /// <param name="request">发送请求</param>
        /// <returns>发送响应任务</returns>
        public async Task<CanSendResponse> SendAsync(CanSendRequest request)
        {
            if (!_isRunning)
            {
                return CanSendResponse.Error(
                    request.ChannelIndex,
                    new InvalidOperationException("发送分发器未运行"),
                    "发送分发器未运行");
            }

            var tcs = new TaskCompletionSource<CanSendResponse>();
            var wrappedRequest = new WrappedSendRequest(request, tcs);

            try
            {
                // Add throws InvalidOperationException once CompleteAdding has been called,
                // including when Stop runs between the _isRunning check above and this call; the
                // catch below turns that into an error response.
                _sendQueue.Add(wrappedRequest);
                // Completed on the send thread, either by ProcessWrappedRequest or by the drain in
                // ProcessSendQueue's finally block.
                return await tcs.Task;
            }
            catch (InvalidOperationException)
            {
                return CanSendResponse.Error(
                    request.ChannelIndex,
                    new InvalidOperationException("发送队列已关闭"),
                    "发送队列已关闭");
            }
        }

        /// <summary>
        /// 处理发送队列的线程方法
        /// </summary>
        private void ProcessSendQueue()
        {
            try
            {
                // Each TryTake waits at most 100 ms, so the loop notices within about that time
                // that Stop has cleared _isRunning, even when no requests arrive.
                while (_isRunning)
                {
                    try
                    {
                        // 阻塞等待发送请求，超时时间为100ms
                        if (_sendQueue.TryTake(out CanSendRequest request, 100))
                        {
                            // Only SendAsync adds to the queue, and it adds WrappedSendRequest
                            // objects.
                            var wrappedRequest = request as WrappedSendRequest;
                            if (wrappedRequest != null)
                            {
                                ProcessWrappedRequest(wrappedRequest);
                            }
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // 队列已关闭，退出循环
                        break;
                    }
                    catch (Exception)
                    {
                        // 忽略其他异常，继续处理
                    }
                }
            }
            finally
            {
                // 处理剩余的请求
                while (_sendQueue.TryTake(out CanSendRequest remainingRequest))
                {
                    var remainingWrapped = remainingRequest as WrappedSendRequest;
                    if (remainingWrapped != null)
                    {
                        // Requests left in the queue after the loop are not sent; each waiting
                        // caller gets this error response instead of waiting without end.
                        remainingWrapped.TaskCompletionSource.SetResult(
                            CanSendResponse.Error(
                                remainingWrapped.Request.ChannelIndex,
                                new InvalidOperationException("发送分发器已停止"),
                                "发送分发器已停止"));
                    }
                }
            }
        }

        /// <summary>
        /// 处理包装后的发送请求
        /// </summary>
        /// <param name="wrappedRequest">包装的请求</param>
        private void ProcessWrappedRequest(WrappedSendRequest wrappedRequest)
        {
            try
            {
                // Calls the send function synchronously on this thread, so sends on one channel
                // happen one after another in queue order.
                var response = _sendFunction(wrappedRequest.Request);
                wrappedRequest.TaskCompletionSource.SetResult(response);
            }
            catch (Exception ex)
            {
                // An exception from the send function becomes an error response, so the awaiting
                // task gets a result rather than an exception and the loop goes on to the next
                // request.
                var errorResponse = CanSendResponse.Error(
                    wrappedRequest.Request.ChannelIndex,
                    ex,
                    $"发送异常: {ex.Message}");
                wrappedRequest.TaskCompletionSource.SetResult(errorResponse);
            }
        }

        /// <summary>
        /// 停止发送分发器
        /// </summary>
        public void Stop()
        {
            lock (_lockObject)
            {
                // Any later call returns here, so the queue is marked complete only once.
                if (!_isRunning)
                    return;

                _isRunning = false;
                _sendQueue.CompleteAdding(); // 标记添加完成，唤醒正在等待的线程
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            Stop();

            // 等待线程结束
            if (_sendingThread?.IsAlive == true)
            {
                // Gives the thread one second to finish its current send and drain the queue
                // before ending it by force; any exception from that is ignored.
                if (!_sendingThread.Join(1000))
                {
                    try
                    {
                        _sendingThread.Abort();
                    }
                    catch { }
                }
            }

            // Disposed only after the thread has ended, because the thread uses the queue until
            // then and answers the remaining requests from it.
            if (_sendingThread?.IsAlive != true) _sendQueue?.Dispose();
        }
    }
}
