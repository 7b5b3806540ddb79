/*
 * Moves batches of messages, each tagged with a channel index, from producer threads to registered
 * consumers on one background thread. TryEnqueue waits at most the given timeout and counts the
 * messages of a rejected batch as dropped. The worker takes batches in arrival order, copies the
 * consumer list under a lock and calls each consumer's channel-0 or channel-1 method, in parallel
 * when there are several, swallowing their exceptions. Dispose stops intake, waits briefly for the
 * worker, then disposes the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CanLink.Models;

namespace CanLink.Services
{
    public class CanDataDispatcher : IDisposable
    {
        /// <summary>
        /// Bounded by batch count; each tuple holds the caller's list itself, not a copy.
        /// </summary>
        private readonly BlockingCollection<(List<CanMessageModel> messages, int channelIndex)> _dataQueue;
        private readonly List<ICanDataConsumer> _consumers = new List<ICanDataConsumer>();
        private readonly Thread _processingThread;
        private volatile bool _isRunning;
        private readonly object _consumersLock = new object();
        /// <summary>
        /// Both counters count messages, not batches, and change only through Interlocked: a
        /// rejected batch of 5 adds 5 to the dropped count.
        /// </summary>
        private long _processedMessages;
        private long _droppedMessages;

        public int QueueCount => _dataQueue?.Count ?? 0;
        public bool IsRunning => _isRunning;
        public long ProcessedMessages => _processedMessages;
        public long DroppedMessages => _droppedMessages;
        
        public CanDataDispatcher(int capacity = 1000, string threadName = "CanDataDispatcher")
        {
            _dataQueue = new BlockingCollection<(List<CanMessageModel>, int)>(capacity);
            _isRunning = true;
            _processingThread = new Thread(ProcessData)
            {
                Name = threadName,
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal
            };
            _processingThread.Start();
        }

        /// <summary>
        /// A consumer already in the list is ignored; changes apply from the next batch the worker
        /// takes.
        /// </summary>
        public void AddConsumer(ICanDataConsumer consumer)
        {
            lock (_consumersLock)
            {
                if (!_consumers.Contains(consumer))
                {
                    _consumers.Add(consumer);
                }
            }
        }

        public void RemoveConsumer(ICanDataConsumer consumer)
        {
            lock (_consumersLock)
            {
                _consumers.Remove(consumer);
            }
        }

        /// <summary>
        /// Null or empty input returns false without counting anything; with timeoutMs at zero or
        /// below, a full queue rejects the batch at once.
        /// </summary>
        public bool TryEnqueue(List<CanMessageModel> messages, int channelIndex, int timeoutMs = 0)
        {
            if (!_isRunning || messages == null || messages.Count == 0)
            {
                if (messages != null && messages.Count > 0)
                {
                    Interlocked.Add(ref _droppedMessages, messages.Count);
                }
                return false;
            }

            try
            {
                bool success = timeoutMs <= 0 
                    ? _dataQueue.TryAdd((messages, channelIndex))
                    : _dataQueue.TryAdd((messages, channelIndex), timeoutMs);
                
                if (!success && messages.Count > 0)
                {
                    Interlocked.Add(ref _droppedMessages, messages.Count);
                }
                
                return success;
            }
            catch (InvalidOperationException)
            {
                // Reached when Dispose completes the queue between the running check and the add.
                if (messages.Count > 0)
                {
                    Interlocked.Add(ref _droppedMessages, messages.Count);
                }
                return false;
            }
        }

        private void ProcessData()
        {
            try
            {
                foreach (var (messages, channelIndex) in _dataQueue.GetConsumingEnumerable())
                {
                    // Batches still queued when Dispose clears the flag are left undelivered and
                    // counted neither as processed nor as dropped.
                    if (!_isRunning) break;

                    // Counted before delivery, even with no consumers or a failing consumer.
                    Interlocked.Add(ref _processedMessages, messages.Count);

                    List<ICanDataConsumer> consumers;
                    lock (_consumersLock)
                    {
                        consumers = new List<ICanDataConsumer>(_consumers);
                    }

                    // Every consumer gets the same list at once, and the next batch waits until
                    // all calls have finished.
                    if (consumers.Count > 1)
                    {
                        Parallel.ForEach(consumers, consumer =>
                        {
                            try
                            {
                                // A channel index other than 0 or 1 reaches no consumer.
                                if (channelIndex == 0)
                                    consumer.ProcessCanDataChannel0(messages);
                                else if (channelIndex == 1)
                                    consumer.ProcessCanDataChannel1(messages);
                            }
                            catch (Exception) {}
                        });
                    }
                    else if (consumers.Count == 1)
                    {
                        try
                        {
                            if (channelIndex == 0)
                                consumers[0].ProcessCanDataChannel0(messages);
                            else if (channelIndex == 1)
                                consumers[0].ProcessCanDataChannel1(messages);
                        }
                        catch (Exception) {}
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Clearing the flag makes TryEnqueue refuse new batches; CompleteAdding wakes a worker
        /// waiting on an empty queue.
        /// </summary>
        public void Dispose()
        {
            _isRunning = false;
            _dataQueue?.CompleteAdding();
            
            if (_processingThread?.IsAlive == true)
            {
                if (!_processingThread.Join(TimeSpan.FromMilliseconds(1000)))
                {
                    _processingThread.Interrupt();
                }
            }

            // A worker still inside a consumer call pulls from the queue once it returns, so the
            // queue is disposed only after the worker has ended.
            if (_processingThread?.IsAlive != true) _dataQueue?.Dispose();
        }
    }
}
