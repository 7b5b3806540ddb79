namespace CanLink.Devices.ChuangXin;

/// <summary>
/// VCI_CAN_OBJ 结构体定义（24 字节）
/// </summary>
public unsafe struct TCCanMsg
{
    /// <summary>帧 ID</summary>
    public uint ID;
    /// <summary>时间标识（设备接收时间）</summary>
    public uint TimeStamp;
    /// <summary>是否使用时间标识</summary>
    public byte TimeFlag;
    /// <summary>发送类型，0—正常发送</summary>
    public byte SendType;
    /// <summary>0—数据帧，1—远程帧</summary>
    public byte RemoteFlag;
    /// <summary>0—标准帧，1—扩展帧</summary>
    public byte ExternFlag;
    /// <summary>数据长度，0-8 字节</summary>
    public byte DataLen;
    /// <summary>数据</summary>
    public fixed byte Data[8];
    /// <summary>保留字节</summary>
    public fixed byte Reserved[3];
}
