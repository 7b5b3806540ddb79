/*
 * Defines PCAN interop types: 16-bit baud-rate codes, a one-byte device type, and a
 * channel-information struct that native code fills, with the device type and name laid out
 * inline.
 */
using System.Runtime.InteropServices;

namespace CanLink.Devices.PCan;

/// <summary>
/// The ushort backing type fixes each code at 16 bits when passed natively.
/// </summary>
public enum TPCANBaudRate : ushort
{
    PCAN_BAUD_1M = 0x0014,   // 1 MBit/s
    PCAN_BAUD_800K = 0x0016,   // 800 kBit/s
    PCAN_BAUD_500K = 0x001C,   // 500 kBit/s
    PCAN_BAUD_250K = 0x011C,   // 250 kBit/s
    PCAN_BAUD_125K = 0x031C,   // 125 kBit/s
    PCAN_BAUD_100K = 0x432F,   // 100 kBit/s
    PCAN_BAUD_95K = 0xC34E,
    PCAN_BAUD_83K = 0x852B,
    PCAN_BAUD_50K = 0x472F,   // 50 kBit/s
    PCAN_BAUD_47K = 0x1414,   // 47 kBit/s
    PCAN_BAUD_33K = 0x8B2F,   // 33 kBit/s
    PCAN_BAUD_20K = 0x532F,   // 20 kBit/s
    PCAN_BAUD_10K = 0x672F,   // 10 kBit/s
    PCAN_BAUD_5K = 0x7F7F,   // 5 kBit/s
}

public struct TPCANChannelInformation
{
    [MarshalAs(UnmanagedType.U2)]
    public ushort channel_handle;
    /// <summary>
    /// Marshalled as one unsigned byte, matching TPCANDevice's byte backing type.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    public TPCANDevice device_type;
    public byte controller_number;
    public uint device_features;
    /// <summary>
    /// Marshalled as an inline 33-character buffer; longer managed strings are truncated.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
    public string device_name;
    public uint device_id;
    public uint channel_condition;
}

public enum TPCANDevice : byte
{
    PCAN_NONE = 0,      // 未定义
    PCAN_PEAKCAN = 1,
    PCAN_ISA = 2,
    PCAN_DNG = 3,
    PCAN_PCI = 4,
    PCAN_USB = 5,
    PCAN_PCC = 6,
    PCAN_VIRTUAL = 7,   // 虚拟设备
    PCAN_LAN = 8,
}
