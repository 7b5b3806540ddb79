/*
 * Declares P/Invoke overloads of the native transmit and receive calls that take a single TCCanMsg
 * by reference.
 */
using System.Runtime.InteropServices;

namespace CanLink.Devices.ChuangXin;

public partial class TCCanApi
{
    [DllImport(DLL_PATH)]
    public static extern uint VCI_Transmit(uint DeviceType, uint DeviceInd, uint CANInd, ref TCCanMsg pSend, uint Len);

    [DllImport(DLL_PATH)]
    public static extern uint VCI_Receive(uint DeviceType, uint DeviceInd, uint CANInd, ref TCCanMsg pReceive, uint Len, int WaitTime);
}
