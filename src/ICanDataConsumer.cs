/*
 * Receives batches of CAN messages, with one entry point for each of two channels.
 */
using System.Collections.Generic;
using CanLink.Models;

namespace CanLink
{
    public interface ICanDataConsumer
    {
        void ProcessCanDataChannel0(List<CanMessageModel> messages);
        void ProcessCanDataChannel1(List<CanMessageModel> messages);
    }
}
