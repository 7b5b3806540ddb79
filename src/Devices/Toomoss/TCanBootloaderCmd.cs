/*
 * Holds one byte per bootloader command, from erase and write through execute, plus the success
 * and failure codes.
 */
using CanLink.Models;

namespace CanLink.Devices.Toomoss;

/// <summary>
/// TCanBootloaderCmd 结构体定义
/// </summary>
public struct TCanBootloaderCmd
{
    public byte Erase;
    public byte WriteInfo;
    public byte Write;
    public byte Check;
    public byte SetBaudRate;
    public byte Excute;
    public byte CmdSuccess;
    public byte CmdFaild;
}
