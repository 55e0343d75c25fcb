/*
 * Pure helpers that format polling failure, recovery and disconnect log lines. Each line starts
 * with a bracketed millisecond timestamp, and the caller supplies the failure counts.
 */
namespace LANSARIA.Core;

/// <summary>轮询连续失败的现场归因语句（纯函数，便于测试）。</summary>
public static class PollFailureLog
{
    // 每条都带时间戳。
    public static string Failure(DateTime timestamp, int consecutiveFailures, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Both the exception's type name and its message are included.
        return $"[{timestamp:yyyy-MM-dd HH:mm:ss.fff}] 轮询失败（连续 {consecutiveFailures} 次）"
            + $"原因：{exception.GetType().Name}：{exception.Message}";
    }

    public static string Recovered(DateTime timestamp, int previousFailures)
        => $"[{timestamp:yyyy-MM-dd HH:mm:ss.fff}] 轮询恢复（此前连续失败 {previousFailures} 次）";

    public static string Disconnected(DateTime timestamp, int consecutiveFailures, string reason)
        => $"[{timestamp:yyyy-MM-dd HH:mm:ss.fff}] 通信中断：连续失败 {consecutiveFailures} 次，"
            + $"已清空全部显示。原因：{reason}";
}
