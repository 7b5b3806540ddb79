using System.Runtime.InteropServices;

using CanLink.Models;

namespace CanLink.Devices.GuangCheng;

/// <summary>
/// 光诚CAN卡接口状态返回值定义
/// </summary>
[Flags]
public enum GCanConnectStatus : UInt32
{
    /// <summary>
    /// 操作失败
    /// </summary>
    STATUS_ERR = 0,
    /// <summary>
    /// 操作成功
    /// </summary>
    STATUS_OK = 1,
}

/// <summary>
/// CAN错误信息结构
/// </summary>
public struct GCanErrInfo
{
    /// <summary>CAN控制器内部的错误码（详见手册）</summary>
    public UInt32 ErrCode;
    /// <summary>被动错误时CAN控制器内部错误寄存器的值。错误码为0x00000020时有效</summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public byte[] Passive_ErrData;
    /// <summary>仲裁丢失前CAN控制器内部仲裁丢失寄存器的值，错误码为0x00000080时有效</summary>
    public byte ArLost_ErrData;
};

/// <summary>
/// 设备信息结构体
/// </summary>
public struct GCanBoardInfo
{
    /// <summary> 硬件版本号(16进制,实际值放大1000倍，如硬件版本号"1.1"，该值为0x1100)</summary>
    public UInt16 HWVersion;
    /// <summary> 固件版本号(16进制,实际值放大1000倍，如固件版本号"2.18"，该值为0x2180)</summary>
    public UInt16 FWVersion;
    /// <summary> 驱动程序版本号(16进制,实际值放大1000倍)</summary>
    public UInt16 DRVersion;
    /// <summary> 接口库版本号(16进制,实际值放大1000倍)</summary>
    public UInt16 INVersion;
    /// <summary> 板载中断号 ,保留</summary>
    public UInt16 IRQNum;
    /// <summary> CAN通道数量 (2表示双通道)</summary>
    public byte CANNum;
    /// <summary> 设备序列号, ASCII字符串, 以'\0'结尾!</summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
    public byte[] StrSerialNum;  
    /// <summary>硬件类型,USB-CAN</summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
    public byte[] StrHWType;      
    /// <summary>保留，设置为0,合计32字节</summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public UInt16[] Reserved;     
};
