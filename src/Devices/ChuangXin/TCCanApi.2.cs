using System.Runtime.InteropServices;
using CanLink.Core.Models;

namespace CanLink.Devices.ChuangXin;

public class TCCanApi
{
    /// <summary>
    /// The bare file name is resolved through the normal DLL search on the first call. If the file
    /// is missing, DllNotFoundException is thrown then, not when the class loads.
    /// </summary>
    private const string DLL_PATH = "ControlCAN.dll";

    [DllImport(DLL_PATH)]
    public static extern uint VCI_OpenDevice(uint DeviceType, uint DeviceInd, uint Reserved);

    [DllImport(DLL_PATH)]
    public static extern uint VCI_CloseDevice(uint DeviceType, uint DeviceInd);

    [DllImport(DLL_PATH)]
    public static extern uint VCI_InitCAN(uint DeviceType, uint DeviceInd, uint CANInd, ref CanInitConfig pInitConfig);

    [DllImport(DLL_PATH)]
    public static extern uint VCI_ReadBoardInfo(uint DeviceType, uint DeviceInd, ref VCI_BOARD_INFO pInfo);

    [DllImport(DLL_PATH)]
    public static extern uint VCI_GetReceiveNum(uint DeviceType, uint DeviceInd, uint CANInd);

    [DllImport(DLL_PATH)]
    public static extern uint VCI_ClearBuffer(uint DeviceType, uint DeviceInd, uint CANInd);

    [DllImport(DLL_PATH)]
    public static extern uint VCI_StartCAN(uint DeviceType, uint DeviceInd, uint CANInd);

    [DllImport(DLL_PATH)]
    public static extern uint VCI_ResetCAN(uint DeviceType, uint DeviceInd, uint CANInd);

    /// <summary>
    /// Len counts the frames read starting at pSend. Because ref passes a single struct, only a Len
    /// of 1 stays within memory the caller owns.
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern uint VCI_Transmit(uint DeviceType, uint DeviceInd, uint CANInd, ref TCCanMsg pSend, uint Len);

    [DllImport(DLL_PATH)]
    public static extern uint VCI_Receive(uint DeviceType, uint DeviceInd, uint CANInd, ref TCCanMsg pReceive, uint Len, int WaitTime);

    // Advanced functions
    [DllImport(DLL_PATH)]
    public static extern uint VCI_ConnectDevice(uint DevType, uint DevIndex);
    
    [DllImport(DLL_PATH)]
    public static extern uint VCI_UsbDeviceReset(uint DevType, uint DevIndex, uint Reserved);

    [DllImport(DLL_PATH)]
    public static extern uint VCI_FindUsbDevice2(ref VCI_BOARD_INFO pInfo);
}
