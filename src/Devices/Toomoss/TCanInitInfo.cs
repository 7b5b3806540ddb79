namespace CanLink.Devices.Toomoss;

/// <summary>
/// TCanInitInfo CAN 初始化结构体定义
/// </summary>
public struct TCanInitInfo
{
    /// <summary>波特率分频系数</summary>
    public uint CAN_BRP_CFG3;
    /// <summary>同步跳转宽度</summary>
    public byte CAN_SJW;
    /// <summary>时间段1</summary>
    public byte CAN_BS1_CFG1;
    /// <summary>时间段2</summary>
    public byte CAN_BS2_CFG2;
    /// <summary>工作模式</summary>
    public byte CAN_Mode;
    /// <summary>自动离线管理</summary>
    public byte CAN_ABOM;
    /// <summary>禁止自动重传</summary>
    public byte CAN_NART;
    /// <summary>接收FIFO锁定模式</summary>
    public byte CAN_RFLM;
    /// <summary>发送优先级</summary>
    public byte CAN_TXFP;
}
