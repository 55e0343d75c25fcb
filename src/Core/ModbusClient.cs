/*
 * Declares the link through which Modbus register reads and writes, waits and port reopening pass,
 * with each transfer tagged as a command or a poll.
 */
using LANSARIA.Protocol;
using LANSARIA.Transport;

namespace LANSARIA.Core;

public enum TransactionKind
{
    Command,
    Poll
}

public interface IModbusLink
{
    SerialPortSettings Settings { get; }
    /// <summary>
    /// Transfers default to Command unless the caller passes Poll, and every call takes a
    /// cancellation token.
    /// </summary>
    ushort[] Read(ushort start, ushort count, CancellationToken cancellationToken,
        TransactionKind kind = TransactionKind.Command);
    void Write(ushort start, IReadOnlyList<ushort> values, CancellationToken cancellationToken,
        TransactionKind kind = TransactionKind.Command);
    void WriteSingle(ushort address, ushort value, CancellationToken cancellationToken,
        TransactionKind kind = TransactionKind.Command);
    void Delay(int milliseconds, CancellationToken cancellationToken);
    void Reopen(SerialPortSettings settings);
}
