using System;
using System.Runtime.InteropServices;

namespace CanLink.Devices.GuangCheng;

/// <summary>
/// Fields are laid out in declaration order. Reordering or inserting one shifts every later offset
/// the native side reads.
/// </summary>
public struct GCanBoardInfo
{
    public ushort HWVersion;
    public ushort FWVersion;
    public ushort DRVersion;
    public ushort INVersion;
    public ushort IRQNum;
    public byte CANNum;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
    public byte[] StrSerialNum;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
    public byte[] StrHWType;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public ushort[] Reserved;
}

[Flags]
public enum GCanConnectStatus : uint
{
    /// <summary>
    /// Under [Flags], HasFlag(STATUS_ERR) is true for any value because this member is zero.
    /// </summary>
    STATUS_ERR = 0,
    STATUS_OK = 1
}

public struct GCanErrInfo
{
    public uint ErrCode;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public byte[] Passive_ErrData;
    public byte ArLost_ErrData;
}
