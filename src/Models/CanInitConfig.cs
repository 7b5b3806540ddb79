/*
 * A plain data struct with three uint fields followed by four byte fields, two of them timing
 * bytes.
 */
namespace CanLink.Models;

/// <summary>
/// CanInitConfig 结构体定义
/// </summary>
public struct CanInitConfig
{
    public uint AccCode;
    public uint AccMask;
    public uint Reserved;
    public byte Filter;
    public byte Timing0;
    public byte Timing1;
    public byte Mode;
}
