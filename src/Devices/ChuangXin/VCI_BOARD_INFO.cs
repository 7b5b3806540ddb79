namespace CanLink.Devices.ChuangXin;

/// <summary>
/// VCI_BOARD_INFO 设备信息结构体定义
/// </summary>
public unsafe struct VCI_BOARD_INFO
{
    /// <summary>硬件版本号</summary>
    public ushort hw_Version;
    /// <summary>固件版本号</summary>
    public ushort fw_Version;
    /// <summary>驱动程序版本号</summary>
    public ushort dr_Version;
    /// <summary>接口库版本号</summary>
    public ushort in_Version;
    /// <summary>板载中断号</summary>
    public ushort irq_Num;
    /// <summary>CAN 通道数量</summary>
    public byte can_Num;
    /// <summary>设备序列号，以 '\0' 结尾</summary>
    public fixed byte str_Serial_Num[20];
    /// <summary>硬件类型</summary>
    public fixed byte str_hw_Type[40];
    /// <summary>保留</summary>
    public fixed ushort Reserved[4];
}
