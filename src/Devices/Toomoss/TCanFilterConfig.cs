/*
 * Describes one CAN acceptance filter as a plain struct: four byte fields followed by six uint ID
 * and mask fields, with no logic of its own.
 */
namespace CanLink.Devices.Toomoss;

/// <summary>
/// TCanFilterConfig CAN 过滤器结构体定义
/// </summary>
public struct TCanFilterConfig
{
    /// <summary>是否启用该过滤器</summary>
    public byte Enable;
    /// <summary>过滤器编号</summary>
    public byte FilterIndex;
    /// <summary>过滤器模式</summary>
    public byte FilterMode;
    /// <summary>是否过滤扩展帧</summary>
    public byte ExtFrame;
    public uint ID_Std_Ext;
    public uint ID_IDE;
    public uint ID_RTR;
    public uint MASK_Std_Ext;
    public uint MASK_IDE;
    public uint MASK_RTR;
}
