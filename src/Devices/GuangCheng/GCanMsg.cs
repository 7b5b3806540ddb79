using System.Runtime.InteropServices;

namespace CanLink.Devices.GuangCheng;

/// <summary>
/// CAN消息结构体
/// </summary>
public struct GCanMsg
{
    /// <summary>
    /// 报文帧 ID
    /// ID[28-0]:报文帧 ID
    /// ID[29]:启用时间标识（TimeFlag=1时有效，时间标识以 100us或10us为单位）
    /// ID[31]:帧类型（值为 1—扩展帧 IDE=1,值为 0—标准帧
    /// IDE=0）需要特别说明：ID 为帧 ID，不包含高位的标志位。
    /// </summary>
    public uint ID;

    /// <summary>
    /// 时间标识（设备接收时间）
    /// </summary>
    public uint TimeStamp;

    /// <summary>
    /// 是否使用时间标识（设备接收时间）
    /// 0—不使用
    /// 1—使用
    /// </summary>
    public byte TimeFlag;

    /// <summary>
    /// 发送类型
    /// </summary>
    public byte SendType;

    /// <summary>
    ///      0—数据帧
    ///      1—远程帧
    /// </summary>
    public byte RemoteFlag;

    /// <summary>
    ///      0—标准帧（TimeFlag=0）
    ///      1-标准超时帧（TimeFlag=1）
    ///      2-扩展帧（TimeFlag=0）
    ///      3-扩展超时帧（TimeFlag=1）
    /// </summary>
    public byte ExternFlag;

    /// <summary>
    /// CAN报文帧实际数据长度，范围为 0-8 字节
    /// </summary>
    public byte DataLen;

    /// <summary>
    /// 数据，至少 8 个字节。如果该帧为远程帧，则此字段无效。
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] Data;

    /// <summary>
    /// 保留字节
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public byte[] Reserved;

    /// <summary>
    /// Unlike TCanMsg.Create, this does not throw for short data or for dataLen above 8; only a
    /// null array is rejected. TimeFlag stays 0.
    /// </summary>
    public static GCanMsg Create(uint id, byte[] data, byte dataLen, bool isExternFlag = true)
    {
        ArgumentNullException.ThrowIfNull(data);

        var dataArray = new byte[8];
        // The copy length is the smallest of data.Length, dataLen and 8, while DataLen keeps
        // dataLen as passed. For example, 5 data bytes with dataLen 12 copy 5 bytes and store
        // DataLen 12.
        var length = Math.Min(Math.Min(data.Length, dataLen), dataArray.Length);
        Array.Copy(data, dataArray, length);

        return new GCanMsg
        {
            ID = id,
            Data = dataArray,
            DataLen = dataLen,
            ExternFlag = (byte)(isExternFlag ? 1 : 0),
            SendType = 0,
            RemoteFlag = 0
        };
    }
}
