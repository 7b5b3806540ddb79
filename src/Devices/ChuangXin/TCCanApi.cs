using System.Runtime.InteropServices;

using CanLink.Models;

namespace CanLink.Devices.ChuangXin;

/// <summary>
/// ControlCAN 设备 API 接口类
/// </summary>
public partial class TCCanApi
{
    // DLL 路径
    private const string DLL_PATH = "ControlCAN.dll";

    #region Device Management
    
    /// <summary>
    /// 打开设备
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern UInt32 VCI_OpenDevice(UInt32 DeviceType, UInt32 DeviceInd, UInt32 Reserved);

    /// <summary>
    /// 关闭设备
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern UInt32 VCI_CloseDevice(UInt32 DeviceType, UInt32 DeviceInd);

    /// <summary>
    /// 初始化CAN通道
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern UInt32 VCI_InitCAN(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, ref CanInitConfig pInitConfig);
    
    /// <summary>
    /// 读取设备信息
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern UInt32 VCI_ReadBoardInfo(
        UInt32 DeviceType,
        UInt32 DeviceInd,
        ref VCI_BOARD_INFO pInfo);
    
    /// <summary>
    /// 获取接收缓冲区中接收帧数量，不支持 CANFD
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern UInt32 VCI_GetReceiveNum(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);

    /// <summary>
    /// 清空指定CAN通道缓冲区
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern UInt32 VCI_ClearBuffer(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);

    /// <summary>
    /// 启动CAN通道
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern UInt32 VCI_StartCAN(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);

    /// <summary>
    /// 复位CAN通道
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern UInt32 VCI_ResetCAN(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);
    
    /// <summary>
    /// 发送CAN数据
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern UInt32 VCI_Transmit(
        UInt32 DeviceType,
        UInt32 DeviceInd,
        UInt32 CANInd,
        [In] TCCanMsg[] pSend,
        UInt32 Len);

    /// <summary>
    /// 接收CAN数据
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern UInt32 VCI_Receive(
        UInt32 DeviceType,
        UInt32 DeviceInd,
        UInt32 CANInd,
        [Out] TCCanMsg[] pReceive,
        UInt32 Len, 
        int WaitTime);

    /// <summary>
    /// 设备挂接连接
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern uint VCI_ConnectDevice(UInt32 DevType, UInt32 DevIndex);
    
    /// <summary>
    /// USB设备复位
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern uint VCI_UsbDeviceReset(UInt32 DevType, UInt32 DevIndex, UInt32 Reserved);

    /// <summary>
    /// 查找USB设备2
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern uint VCI_FindUsbDevice2(ref VCI_BOARD_INFO pInfo);
    
    #endregion
}
