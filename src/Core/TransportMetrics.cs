/*
 * Process-wide counters for bus traffic. Callers report each read or write request, each finished
 * poll or command transaction with its duration and timeout flag, and each batch of late bytes
 * that is discarded. Readers get single values through the properties or all values at once
 * through Snapshot. Every field is changed only through Interlocked or Volatile, so threads can
 * report and read at the same time without torn 64-bit values. Reset sets everything back to zero,
 * and a zero timestamp reads back as null.
 */
using System;
using System.Threading;
using LANSARIA.Rs485;

namespace LANSARIA.Core;

/// <summary>传输层诊断计数。</summary>
public static class TransportMetrics
{
    private static long _readRequestTotal;
    private static long _writeRequestTotal;
    private static long _pollTransactions;
    private static long _commandTransactions;
    private static long _timeoutTransactions;
    private static long _lateDiscardedBytes;
    private static long _lateDiscardEvents;
    /// <summary>
    /// Times are stored as Unix milliseconds in a long so they can be swapped atomically; 0 means
    /// "not yet", and FromUnixMs turns it into null.
    /// </summary>
    private static long _lastReadAtUnixMs;
    private static long _lastWriteAtUnixMs;
    /// <summary>
    /// Holds only the most recent transaction's duration, not a total or an average.
    /// </summary>
    private static int _lastTransactionDurationMs;

    public static long ReadRequestTotal => Interlocked.Read(ref _readRequestTotal);
    public static long WriteRequestTotal => Interlocked.Read(ref _writeRequestTotal);
    public static long PollTransactionTotal => Interlocked.Read(ref _pollTransactions);
    public static long CommandTransactionTotal => Interlocked.Read(ref _commandTransactions);
    public static long TimeoutTransactionTotal => Interlocked.Read(ref _timeoutTransactions);
    public static long LateDiscardedBytes => Interlocked.Read(ref _lateDiscardedBytes);
    public static long LateDiscardEventTotal => Interlocked.Read(ref _lateDiscardEvents);
    public static int LastTransactionDurationMs => Volatile.Read(ref _lastTransactionDurationMs);

    public static DateTimeOffset? LastReadAt => FromUnixMs(Interlocked.Read(ref _lastReadAtUnixMs));
    public static DateTimeOffset? LastWriteAt => FromUnixMs(Interlocked.Read(ref _lastWriteAtUnixMs));

    public static void OnReadRequest()
    {
        Interlocked.Increment(ref _readRequestTotal);
        // Uses the local clock, and Exchange keeps the 64-bit store atomic even on 32-bit
        // processes.
        Interlocked.Exchange(ref _lastReadAtUnixMs, DateTimeOffset.Now.ToUnixTimeMilliseconds());
    }

    public static void OnWriteRequest()
    {
        Interlocked.Increment(ref _writeRequestTotal);
        Interlocked.Exchange(ref _lastWriteAtUnixMs, DateTimeOffset.Now.ToUnixTimeMilliseconds());
    }

    public static void OnTransaction(TransactionKind kind, int durationMs, bool timedOut)
    {
        // Any kind other than Poll is counted as a command, so a new TransactionKind value is
        // added to the command total.
        if (kind == TransactionKind.Poll) Interlocked.Increment(ref _pollTransactions);
        else Interlocked.Increment(ref _commandTransactions);
        // A timed-out transaction is also counted by kind above, so the timeouts are a subset of
        // the poll and command totals.
        if (timedOut) Interlocked.Increment(ref _timeoutTransactions);
        Volatile.Write(ref _lastTransactionDurationMs, durationMs);
    }

    /// <summary>统计晚于事务截止时限到达并被丢弃的字节。</summary>
    public static void OnLateDiscard(int bytes)
    {
        // Zero or negative sizes are ignored, so they never reduce the byte total or add an event.
        if (bytes <= 0) return;
        Interlocked.Add(ref _lateDiscardedBytes, bytes);
        Interlocked.Increment(ref _lateDiscardEvents);
    }

    /// <summary>
    /// Each counter is read separately, so a report that lands during the snapshot can leave totals
    /// that differ by one.
    /// </summary>
    public static BusMetrics Snapshot()
        => new(
            Interlocked.Read(ref _readRequestTotal),
            Interlocked.Read(ref _writeRequestTotal),
            Interlocked.Read(ref _pollTransactions),
            Interlocked.Read(ref _commandTransactions),
            Interlocked.Read(ref _timeoutTransactions),
            Interlocked.Read(ref _lateDiscardedBytes),
            Interlocked.Read(ref _lateDiscardEvents),
            LastReadAt,
            LastWriteAt,
            LastTransactionDurationMs);

    /// <summary>
    /// Fields are cleared one by one, so a report that arrives in the middle of a reset can survive
    /// in some counters.
    /// </summary>
    public static void Reset()
    {
        Interlocked.Exchange(ref _readRequestTotal, 0);
        Interlocked.Exchange(ref _writeRequestTotal, 0);
        Interlocked.Exchange(ref _pollTransactions, 0);
        Interlocked.Exchange(ref _commandTransactions, 0);
        Interlocked.Exchange(ref _timeoutTransactions, 0);
        Interlocked.Exchange(ref _lateDiscardedBytes, 0);
        Interlocked.Exchange(ref _lateDiscardEvents, 0);
        Interlocked.Exchange(ref _lastReadAtUnixMs, 0);
        Interlocked.Exchange(ref _lastWriteAtUnixMs, 0);
        Volatile.Write(ref _lastTransactionDurationMs, 0);
    }

    private static DateTimeOffset? FromUnixMs(long value)
        => value == 0 ? null : DateTimeOffset.FromUnixTimeMilliseconds(value);
}
