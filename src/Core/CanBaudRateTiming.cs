namespace CanLink.Core;

/// <summary>
/// 波特率对应的 CAN 控制器时序参数
/// </summary>
/// <param name="Name">波特率名称，如 "250K"</param>
/// <param name="Timing0">定时器0（BTR0）</param>
/// <param name="Timing1">定时器1（BTR1）</param>
public readonly record struct CanBaudRateTiming(string Name, byte Timing0, byte Timing1);
