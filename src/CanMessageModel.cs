/*
 * Represents one CAN frame with its identifier, payload, length and extended-ID flag, and keeps a
 * hex text form of the payload in step with it; Create copies the payload before building the
 * instance.
 */
using System;
namespace CanLink
{
    public class CanMessageModel
    {
        private uint id;
        private byte[] data;
        private byte dataLen;
        private bool isExtended;
        private string dataMessage;
        public uint ID { get => id; set => id = value; }
        public byte[] Data { get => data; set 
            { 
                data = value;
                // Rebuilt on every assignment as uppercase hex with no separators, e.g. {0x01,
                // 0xAB} gives "01AB"; assigning null throws.
                dataMessage = BitConverter.ToString(data, 0, data.Length).Replace("-", "");
            } 
        }

        public byte DataLen { get => dataLen; set => dataLen = value; }
        public bool IsExtended { get => isExtended; set => isExtended = value; }
        public string DataMessage => dataMessage;

        public static CanMessageModel Create(uint id, byte[] data, byte dataLen, bool isExtended = false)
        {
            // Only the first dataLen bytes are copied, so later changes to the caller's buffer
            // leave the message untouched; a source shorter than dataLen throws.
            byte[] copiedData = new byte[dataLen];
            Array.Copy(data, copiedData, dataLen);
            return new CanMessageModel
            {
                ID = id,
                Data = copiedData,
                DataLen = dataLen,
                IsExtended = isExtended
            };
        }
    }
}
