/*
 * Pairs a handler with the list of messages meant for it, so both travel together as one value.
 */
using System;
using System.Collections.Generic;

namespace CanLink.Services
{
    // 事件数据结构体
    internal struct EventData
    {
        public Action<List<CanMessageModel>> Handler;
        public List<CanMessageModel> Messages;

        public EventData(Action<List<CanMessageModel>> handler, List<CanMessageModel> messages)
        {
            Handler = handler;
            Messages = messages;
        }
    }
}
