namespace CanLink.Core.Exceptions;

/// <summary>
/// 设备连接失败
/// </summary>
public class CanConnectionException(string message) : Exception(message);
