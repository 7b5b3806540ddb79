using System.Runtime.InteropServices;

using CanLink.Models;

namespace CanLink.Devices.GuangCheng;

/// <summary>
/// 光诚USB-CAN 库接口类
/// </summary>
public static class GCanConnectApi
{
    // DLL 路径
    private const string DLL_PATH = "ECANVCI.dll";

    #region Device Management
    /// <summary>
    /// 打开设备
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern GCanConnectStatus OpenDevice(UInt32 DeviceType, UInt32 DeviceInd, UInt32 Reserved);

    /// <summary>
    /// 关闭设备
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern GCanConnectStatus CloseDevice(UInt32 DeviceType, UInt32 DeviceInd);

    /// <summary>
    /// 初始化CAN通道
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern GCanConnectStatus InitCAN(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd,
        ref CanInitConfig InitConfig);

    /// <summary>
    /// 启动CAN通道
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern GCanConnectStatus StartCAN(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);
    
    /// <summary>
    /// 复位CAN通道
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern GCanConnectStatus ResetCAN(
        UInt32 DeviceType, 
        UInt32 DeviceInd, 
        UInt32 CANInd);

    /// <summary>
    /// 清空指定CAN通道缓冲区
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern UInt32 ClearBuffer(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);

    /// <summary>
    /// 单次发送CAN数据
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern GCanConnectStatus Transmit(
        UInt32 DeviceType,
        UInt32 DeviceInd,
        UInt32 CANInd,
        ref GCanMsg Send,
        UInt16 length);

    /// <summary>
    /// 接收CAN数据（批量）
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern UInt32 Receive(
        UInt32 DeviceType,
        UInt32 DeviceInd,
        UInt32 CANInd,
        [Out] GCanMsg[] Receive,
        UInt32 length,
        UInt32 WaitTime);

    /// <summary>
    /// 读取CAN通道错误信息
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern GCanConnectStatus ReadErrInfo(
        UInt32 DeviceType,
        UInt32 DeviceInd,
        UInt32 CANInd,
        out GCanErrInfo ReadErrInfo);

    /// <summary>
    /// 读取设备信息
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern GCanConnectStatus ReadBoardInfo(
        UInt32 DeviceType,
        UInt32 DeviceInd,
        out GCanBoardInfo BoardInfo);
    #endregion
}
