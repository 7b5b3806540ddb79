/*
 * Declares P/Invoke bindings to the native USB2XXX library for CAN traffic, scheduled sending and
 * a CAN bootloader, and a TCanMsg struct laid out to be marshalled to that library. The init and
 * filter structures are passed by reference so the native side can fill or read them, while
 * message arrays and raw buffers carry frames in and out. TCanMsg.Create builds outgoing frames
 * with a fixed 8-byte data buffer that matches the struct's marshalling size.
 */
using System.Runtime.InteropServices;
namespace CanLink.Devices.Toomoss;

/// <summary>
/// Holds only constants and static extern imports, so it keeps no state; each call carries its own
/// device handle and channel index.
/// </summary>
public class TCanDevice
{
    public const uint CAN_BL_BOOT = 0x55555555;
    public const uint CAN_BL_APP = 0xAAAAAAAA;

    /// <summary>
    /// CAN_SUCCESS is zero and every failure code is negative; the bootloader codes are grouped
    /// apart, from -20 to -23.
    /// </summary>
    public const int CAN_SUCCESS = 0;
    public const int CAN_ERR_NOT_SUPPORT = -1;
    public const int CAN_ERR_USB_WRITE_FAIL = -2;
    public const int CAN_ERR_USB_READ_FAIL = -3;
    public const int CAN_ERR_CMD_FAIL = -4;
    public const int CAN_BL_ERR_CONFIG = -20;
    public const int CAN_BL_ERR_SEND = -21;
    public const int CAN_BL_ERR_TIME_OUT = -22;
    public const int CAN_BL_ERR_CMD = -23;

    // 标准库路径
    public const string DLL_PATH = "USB2XXX.dll";

    /// <summary>
    /// DLL_PATH is a bare file name, so the runtime finds the library through the normal native
    /// search paths, such as the application directory.
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern int CAN_GetCANSpeedArg(int DevHandle, ref TCanInitInfo pCanConfig, uint SpeedBps);
    [DllImport(DLL_PATH)]
    public static extern int CAN_Init(int DevHandle, byte CANIndex, ref TCanInitInfo pCanConfig);
    [DllImport(DLL_PATH)]
    public static extern int CAN_Filter_Init(int DevHandle, byte CANIndex, ref TCanFilterConfig pFilterConfig);
    [DllImport(DLL_PATH)]
    public static extern int CAN_StartGetMsg(int DevHandle, byte CANIndex);
    [DllImport(DLL_PATH)]
    public static extern int CAN_StopGetMsg(int DevHandle, byte CANIndex);
    /// <summary>
    /// SizeParamIndex = 3 points at SendMsgNum, the fourth parameter counting from zero, so the
    /// marshaller sizes the array from that count.
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern int CAN_SendMsg(int DevHandle, byte CANIndex, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] TCanMsg[] pCanSendMsg, uint SendMsgNum);
    /// <summary>
    /// Takes a raw pointer, so the caller owns the unmanaged buffer and reads frames out of it with
    /// Marshal; the WithSize variant also passes the buffer size.
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern int CAN_GetMsg(int DevHandle, byte CANIndex, IntPtr pCanGetMsg);
    [DllImport(DLL_PATH)]
    public static extern int CAN_GetMsgWithSize(int DevHandle, byte CANIndex, IntPtr pCanGetMsg, int BufferSize);
    [DllImport(DLL_PATH)]
    public static extern int CAN_ClearMsg(int DevHandle, byte CANIndex);
    [DllImport(DLL_PATH)]
    public static extern int CAN_GetStatus(int DevHandle, byte CANIndex, ref TCanStatus pCANStatus);
    [DllImport(DLL_PATH)]
    public static extern int CAN_SetSchedule(int DevHandle, byte CANIndex, TCanMsg[] pCanMsgTab, byte[] pMsgNum, ushort[] pSendTimes, byte MsgTabNum);
    [DllImport(DLL_PATH)]
    public static extern int CAN_StartSchedule(int DevHandle, byte CANIndex, byte MsgTabIndex, byte TimePrecMs, byte OrderSend);
    [DllImport(DLL_PATH)]
    public static extern int CAN_StopSchedule(int DevHandle, byte CANIndex);
    [DllImport(DLL_PATH)]
    public static extern int CAN_SetRelay(int DevHandle, byte RelayState);
    /// <summary>
    /// The bootloader imports take the channel index as int, while the plain CAN imports take a
    /// byte.
    /// </summary>
    [DllImport(DLL_PATH)]
    public static extern int CAN_BL_Init(int DevHandle, int CANIndex, ref TCanInitInfo pInitConfig, ref TCanBootloaderCmd pCmdList);
    [DllImport(DLL_PATH)]
    public static extern int CAN_BL_NodeCheck(int DevHandle, int CANIndex, ushort NodeAddr, uint[] pVersion, uint[] pType, uint TimeOut);
    [DllImport(DLL_PATH)]
    public static extern int CAN_BL_Erase(int DevHandle, int CANIndex, ushort NodeAddr, uint FlashSize, uint TimeOut);
    [DllImport(DLL_PATH)]
    public static extern int CAN_BL_Write(int DevHandle, int CANIndex, ushort NodeAddr, uint AddrOffset, byte[] pData, uint DataNum, uint TimeOut);
    [DllImport(DLL_PATH)]
    public static extern int CAN_BL_Excute(int DevHandle, int CANIndex, ushort NodeAddr, uint Type);
    [DllImport(DLL_PATH)]
    public static extern int CAN_BL_SetNewBaudRate(int DevHandle, int CANIndex, ushort NodeAddr, ref TCanInitInfo pInitConfig, uint NewBaudRate, uint TimeOut);
}

/// <summary>
/// CAN消息结构体
/// </summary>
public struct TCanMsg
{
    /// <summary>
    /// 报文帧 ID
    /// ID[28-0]:报文帧 ID
    /// ID[29]:启用时间标识（TimeFlag=1时有效，时间标识以 1ms 为单位）
    /// ID[31]:帧类型（值为 1—扩展帧 IDE=1,值为 0—标准帧
    /// IDE=0）需要特别说明：ID 为帧 ID，不包含高位的标志位。
    /// </summary>
    public uint ID;

    /// <summary>
    /// 时间标识（设备接收时间）
    /// </summary>
    public uint TimeStamp;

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
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.I1)]
    public byte[] Data;

    /// <summary>
    /// 帧数据接收时间，当TimeFlag值为1时数据帧的TimeStamp有效，
    /// TimeStamp（无符号长整型）32 位与TimeStampHigh 8位，共40位,以 us为单位,
    /// 记录从接收到第一个 CAN 数据时刻到接收当前帧的时间
    /// </summary>
    public byte TimeStampHigh;

    /// <summary>
    /// Sets ExternFlag to 1 for an extended frame or 0 for a standard one; RemoteFlag, TimeStamp
    /// and TimeStampHigh stay 0, so this always builds a data frame.
    /// </summary>
    public static TCanMsg Create(uint id, byte[] data, byte dataLen, bool isExternFlag = true)
    {
        var msg = new TCanMsg
        {
            ID = id,
            Data = new byte[8],
            DataLen = dataLen,
            ExternFlag = (byte)(isExternFlag ? 1 : 0)
        };

        // dataLen must not exceed 8 or data.Length, or Array.Copy throws; for example data {1,2,3}
        // with dataLen 3 gives Data {1,2,3,0,0,0,0,0}.
        Array.Copy(data, msg.Data, dataLen);
        return msg;
    }
}
