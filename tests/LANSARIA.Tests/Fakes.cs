/*
 * Test doubles for the two seams the jobs use: a serial transport whose replies a test computes
 * from each request, and an IModbusLink over a plain register array whose writes a test can
 * hook.
 */
using LANSARIA.Core;
using LANSARIA.Transport;

namespace LANSARIA.Tests;

internal sealed class ScriptedTransport(Func<byte[], byte[]?> reply) : IModbusTransport
{
    private readonly Queue<byte> _pending = new();

    public bool IsOpen { get; private set; }

    public void Open() => IsOpen = true;

    public void Close() => IsOpen = false;

    public void Dispose() => Close();

    public void Write(byte[] frame)
    {
        foreach (var value in reply(frame) ?? []) _pending.Enqueue(value);
    }

    public int Read(byte[] buffer, int offset, int count, int timeoutMs)
    {
        if (_pending.Count == 0)
        {
            Thread.Sleep(Math.Min(timeoutMs, 20));
            return 0;
        }

        var read = 0;
        while (read < count && _pending.Count > 0) buffer[offset + read++] = _pending.Dequeue();
        return read;
    }

    public int DiscardInput()
    {
        var dropped = _pending.Count;
        _pending.Clear();
        return dropped;
    }
}

internal sealed class RegisterLink : IModbusLink
{
    public readonly ushort[] Registers = new ushort[0x400];

    /// <summary>Called after each write with its start address and values.</summary>
    public Action<ushort, IReadOnlyList<ushort>>? AfterWrite;

    public SerialPortSettings Settings { get; } = new("TEST", 115200, SerialFormat.EightNoneOne, 1);

    public ushort[] Read(ushort start, ushort count, CancellationToken cancellationToken, TransactionKind kind = TransactionKind.Command)
    {
        return Registers.AsSpan(start, count).ToArray();
    }

    public void Write(ushort start, IReadOnlyList<ushort> values, CancellationToken cancellationToken, TransactionKind kind = TransactionKind.Command)
    {
        for (var index = 0; index < values.Count; index++) Registers[start + index] = values[index];
        AfterWrite?.Invoke(start, values);
    }

    public void WriteSingle(ushort address, ushort value, CancellationToken cancellationToken, TransactionKind kind = TransactionKind.Command) =>
        Write(address, [value], cancellationToken, kind);

    public void Delay(int milliseconds, CancellationToken cancellationToken)
    {
    }

    public void Reopen(SerialPortSettings settings)
    {
    }
}
