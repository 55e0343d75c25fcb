/*
 * Holds an immutable snapshot of RS-485 bus counters and of the timing of the last transaction.
 */
namespace LANSARIA.Rs485;

/// <summary>
/// 一次总线快照：累计请求/事务/超时，以及最近一次事务的耗时。
/// </summary>
/// <param name="ReadRequests">发出的读请求次数。</param>
/// <param name="WriteRequests">发出的写请求次数。</param>
/// <param name="PollTransactions">询问事务数。</param>
/// <param name="CommandTransactions">控制命令事务数。</param>
/// <param name="TimeoutTransactions">因无响应而超时的事务数。</param>
/// <param name="LateDiscardedBytes">丢弃的迟到字节数。</param>
/// <param name="LateDiscardEvents">迟到字节丢弃的次数。</param>
/// <param name="LastReadAt">最近一次读请求的发出时间，从未读过为 <see langword="null"/>。</param>
/// <param name="LastWriteAt">最近一次写请求的发出时间。</param>
/// <param name="LastTransactionDurationMs">最近一次事务耗时（毫秒）。</param>
public sealed record BusMetrics(
    long ReadRequests,
    long WriteRequests,
    long PollTransactions,
    long CommandTransactions,
    long TimeoutTransactions,
    long LateDiscardedBytes,
    long LateDiscardEvents,
    DateTimeOffset? LastReadAt,
    DateTimeOffset? LastWriteAt,
    int LastTransactionDurationMs)
{
    /// <summary>
    /// Worked out on each read rather than stored, so it always equals poll plus command
    /// transactions. Timeouts are counted separately and are not added in.
    /// </summary>
    public long TotalTransactions => PollTransactions + CommandTransactions;
}
