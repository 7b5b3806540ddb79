/*
 * Holds a channel's index, bit rate and auto-start flag, and checks a set of configs for repeated
 * indices.
 */
namespace CanLink.Core;

/// <summary>
/// CAN 通道配置
/// </summary>
public class CanChannelConfig
{
    /// <summary>通道索引（0开始）。</summary>
    public uint Index { get; init; }

    /// <summary>波特率，修改波特率成功后由通道更新。</summary>
    public CanBaudRate BaudRate { get; set; } = CanBaudRate.Baud250000;

    /// <summary>连接设备时是否自动启动接收。</summary>
    public bool AutoStart { get; init; } = true;

    /// <summary>
    /// 检查通道索引不重复，两个配置使用同一索引时抛出 ArgumentException。
    /// </summary>
    public static void ValidateUniqueIndices(IEnumerable<CanChannelConfig> configs, string? paramName = null)
    {
        // Add returns false on the second occurrence, so configs with indices [1,1] throw at the
        // second config. An empty sequence passes.
        var indices = new HashSet<uint>();
        foreach (var config in configs)
        {
            if (!indices.Add(config.Index))
                throw new ArgumentException($"通道索引重复: {config.Index}", paramName);
        }
    }
}
