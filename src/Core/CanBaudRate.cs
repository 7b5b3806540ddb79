/*
 * Lists the CAN bit rates a caller can request, from 5000 to 1000000. Each member's value is the
 * rate in bits per second.
 */
namespace CanLink.Core;

/// <summary>
/// CAN 波特率，枚举值即每秒位数
/// </summary>
public enum CanBaudRate
{
    Baud5000 = 5000,
    Baud10000 = 10000,
    Baud20000 = 20000,
    Baud40000 = 40000,
    Baud50000 = 50000,
    Baud80000 = 80000,
    Baud100000 = 100000,
    Baud125000 = 125000,
    Baud200000 = 200000,
    Baud250000 = 250000,
    Baud400000 = 400000,
    Baud500000 = 500000,
    Baud666000 = 666000,
    Baud800000 = 800000,
    Baud1000000 = 1000000,
}
