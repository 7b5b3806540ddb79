namespace CanLink.Devices.Toomoss;

/// <summary>
/// TCanStatus CAN 状态结构体定义
/// </summary>
public struct TCanStatus
{
    /// <summary>发送状态寄存器</summary>
    public uint TSR;
    /// <summary>错误状态寄存器</summary>
    public uint ESR;
    /// <summary>接收错误计数</summary>
    public byte RECounter;
    /// <summary>发送错误计数</summary>
    public byte TECounter;
    /// <summary>最后错误代码</summary>
    public byte LECode;
}
