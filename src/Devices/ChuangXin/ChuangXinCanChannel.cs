/*
 * Copies a CanFrame into the fixed-layout TCCanMsg used for sending. It sets the normal send type
 * and writes the extended and remote flags as 1 or 0.
 */
using CanLink.Core;

namespace CanLink.Devices.ChuangXin;

public sealed partial class ChuangXinCanDevice
{
    private sealed partial class ChuangXinCanChannel
    {
        /// <summary>
        /// 将 CanFrame 填入发送结构体，数据最多 8 字节。
        /// </summary>
        private static unsafe void FillMessage(CanFrame frame, out TCCanMsg msg)
        {
            msg = default;
            var data = frame.Data.Span;
            // Bytes past the eighth are dropped. A 10-byte frame sends its first 8 bytes with
            // DataLen set to 8.
            var dataLen = Math.Min(data.Length, 8);

            msg.ID = frame.Id;
            msg.SendType = 0;
            msg.ExternFlag = frame.IsExtended ? (byte)1 : (byte)0;
            msg.RemoteFlag = frame.IsRemote ? (byte)1 : (byte)0;
            msg.DataLen = (byte)dataLen;
            for (int i = 0; i < dataLen; i++)
            {
                msg.Data[i] = data[i];
            }
        }
    }
}
