/*
 * Keeps one CanDataDispatcher per channel index, each with its own bounded queue and worker
 * thread, created on first use by enqueueing, adding a consumer or lookup. One lock guards the
 * dictionary, and after Dispose, creating or fetching a dispatcher throws ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using CanLink.Models;

namespace CanLink.Services
{
    public class MultiChannelCanDataDispatcher : IDisposable
    {
        private readonly Dictionary<int, CanDataDispatcher> _channelDispatchers = new Dictionary<int, CanDataDispatcher>();
        private readonly object _dispatchersLock = new object();
        private volatile bool _isDisposed;

        /// <summary>
        /// Capacity applies only when the dispatcher is created; later calls with another value get
        /// the existing one.
        /// </summary>
        public CanDataDispatcher GetOrCreateChannelDispatcher(int channelIndex, int capacity = 1000)
        {
            lock (_dispatchersLock)
            {
                if (_isDisposed) throw new ObjectDisposedException(nameof(MultiChannelCanDataDispatcher));
                if (!_channelDispatchers.TryGetValue(channelIndex, out var dispatcher))
                {
                    // For channel 3 the worker thread is named "Channel3".
                    dispatcher = new CanDataDispatcher(capacity, $"Channel{channelIndex}");
                    _channelDispatchers[channelIndex] = dispatcher;
                }
                return dispatcher;
            }
        }
        
        public void AddConsumer(int channelIndex, ICanDataConsumer consumer)
        {
            var dispatcher = GetOrCreateChannelDispatcher(channelIndex);
            dispatcher.AddConsumer(consumer);
        }
        
        /// <summary>
        /// Unlike AddConsumer, an unknown channel is skipped rather than created.
        /// </summary>
        public void RemoveConsumer(int channelIndex, ICanDataConsumer consumer)
        {
            lock (_dispatchersLock)
            {
                if (_channelDispatchers.TryGetValue(channelIndex, out var dispatcher))
                {
                    dispatcher.RemoveConsumer(consumer);
                }
            }
        }
        
        /// <summary>
        /// The channel index is passed on as is, so a batch for channel 2 gets its own dispatcher
        /// but reaches no consumer.
        /// </summary>
        public bool TryEnqueue(List<CanMessageModel> messages, int channelIndex, int timeoutMs = 0)
        {
            var dispatcher = GetOrCreateChannelDispatcher(channelIndex);
            return dispatcher.TryEnqueue(messages, channelIndex, timeoutMs);
        }
        
        public void Dispose()
        {
            // The flag is set before taking the lock; a caller already inside the lock adds its
            // dispatcher before the loop runs, and later callers see the flag there.
            if (_isDisposed) return;
            _isDisposed = true;
            
            lock (_dispatchersLock)
            {
                foreach (var dispatcher in _channelDispatchers.Values)
                {
                    // Each dispatcher may wait up to a second for its worker while this lock is
                    // held.
                    dispatcher?.Dispose();
                }
                _channelDispatchers.Clear();
            }
        }
    }
}
