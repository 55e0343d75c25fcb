/*
 * The Modbus master on one serial line, the IModbusLink that ModbusClient.cs describes. Each call
 * is one transaction: bytes that arrived late for an earlier request are dropped first, the request
 * is sent once (there is no automatic resend), and the reply is read until it is complete or the
 * deadline passes. Every frame and fault is reported through FrameLogged as a TX/RX/TIMEOUT/CRC/
 * EXC/ERR line, followed by one 事务[...] summary line, and counted in TransportMetrics.
 */
using System.Diagnostics;
using LANSARIA.Protocol;
using LANSARIA.Transport;

namespace LANSARIA.Core;

public sealed class ModbusDevice : IModbusLink, IDisposable
{
    /// <summary>设备应答时限（不含帧传输时间）。</summary>
    private const int ResponseTimeoutMs = 300;

    private readonly Func<SerialPortSettings, IModbusTransport> _transportFactory;
    private readonly IDelay? _delay;
    private readonly object _busLock = new();
    private IModbusTransport? _transport;

    public ModbusDevice(SerialPortSettings settings, Func<SerialPortSettings, IModbusTransport> transportFactory, IDelay? delay = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(transportFactory);
        Settings = settings;
        _transportFactory = transportFactory;
        _delay = delay;
    }

    public SerialPortSettings Settings { get; private set; }

    /// <summary>每条帧事件（TX/RX/TIMEOUT/CRC/EXC/ERR 与事务摘要）。</summary>
    public event Action<string>? FrameLogged;

    /// <summary>诊断用的单事务超时（毫秒）；null 时按波特率计算。</summary>
    public int? TimeoutOverrideMs { get; set; }

    public void Open()
    {
        lock (_busLock)
        {
            if (_transport is { IsOpen: true }) return;
            var transport = _transportFactory(Settings);
            try
            {
                transport.Open();
            }
            catch
            {
                transport.Dispose();
                throw;
            }

            _transport = transport;
        }
    }

    public void Close()
    {
        lock (_busLock)
        {
            var transport = _transport;
            _transport = null;
            transport?.Dispose();
        }
    }

    public void Dispose() => Close();

    public void Reopen(SerialPortSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_busLock)
        {
            Close();
            Settings = settings;
            Open();
        }
    }

    /// <summary>丢弃接收缓冲中的残留字节（断开前调用）。</summary>
    public void DrainReceiveBuffer()
    {
        lock (_busLock)
        {
            if (_transport is { IsOpen: true } transport) DiscardLate(transport);
        }
    }

    public ushort[] Read(ushort start, ushort count, CancellationToken cancellationToken, TransactionKind kind = TransactionKind.Command)
    {
        var request = ModbusFrames.BuildReadRequest(Settings.Station, start, count);
        ushort[] words = [];
        Transact(request, kind, $"读 0x{start:X4}×{count}", cancellationToken, reply => words = ModbusFrames.ParseReadResponse(request, reply));
        return words;
    }

    public void Write(ushort start, IReadOnlyList<ushort> values, CancellationToken cancellationToken, TransactionKind kind = TransactionKind.Command)
    {
        ArgumentNullException.ThrowIfNull(values);
        var request = ModbusFrames.BuildWriteMultipleRequest(Settings.Station, start, values.ToArray());
        Transact(request, kind, $"写 0x{start:X4}×{values.Count}", cancellationToken, reply => ModbusFrames.ParseWriteResponse(request, reply));
    }

    public void WriteSingle(ushort address, ushort value, CancellationToken cancellationToken, TransactionKind kind = TransactionKind.Command)
    {
        var request = ModbusFrames.BuildWriteSingleRequest(Settings.Station, address, value);
        Transact(request, kind, $"单写 0x{address:X4}=0x{value:X4}", cancellationToken, reply => ModbusFrames.ParseWriteSingleResponse(request, reply));
    }

    public void Delay(int milliseconds, CancellationToken cancellationToken)
    {
        if (milliseconds <= 0) return;
        if (_delay is not null)
        {
            _delay.Sleep(milliseconds, cancellationToken);
            return;
        }

        if (cancellationToken.WaitHandle.WaitOne(milliseconds)) cancellationToken.ThrowIfCancellationRequested();
    }

    private void Transact(byte[] request, TransactionKind kind, string operation, CancellationToken cancellationToken, Action<byte[]> parse)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_busLock)
        {
            var transport = _transport is { IsOpen: true } open ? open : throw new IOException("串口未打开");
            DiscardLate(transport);
            if (request[1] == ModbusFrames.FunctionReadHoldingRegisters) TransportMetrics.OnReadRequest();
            else TransportMetrics.OnWriteRequest();

            var timeoutMs = TimeoutOverrideMs ?? ResponseTimeoutMs + FrameTimeMs(request.Length) + FrameTimeMs(MaxReplyLength);
            var stopwatch = Stopwatch.StartNew();
            var timedOut = false;
            var outcome = "OK";
            try
            {
                Log("TX " + Hex(request, request.Length));
                transport.Write(request);
                var reply = ReceiveReply(transport, request, timeoutMs, stopwatch);
                if (reply is null)
                {
                    timedOut = true;
                    outcome = "超时";
                    throw new ModbusTimeoutException($"{operation}：{timeoutMs}ms 内无完整应答（站号 {Settings.Station}，未重发）");
                }

                Log("RX " + Hex(reply, reply.Length));
                parse(reply);
            }
            catch (ModbusException ex)
            {
                outcome = $"异常 0x{ex.Code:X2}";
                Log($"EXC 0x{ex.Code:X2} {ex.Message}");
                throw;
            }
            catch (ModbusProtocolException ex)
            {
                // Also a reply that belongs to another request (ReceiveReply), so the summary line
                // never reports such a transaction as OK.
                outcome = "坏帧";
                Log((ex.Message.Contains("CRC") ? "CRC " : "ERR ") + ex.Message);
                throw;
            }
            catch (IOException ex)
            {
                outcome = "I/O 错误";
                Log("ERR " + ex.Message);
                throw;
            }
            finally
            {
                var elapsed = (int)stopwatch.ElapsedMilliseconds;
                TransportMetrics.OnTransaction(kind, elapsed, timedOut);
                Log($"事务[{(kind == TransactionKind.Poll ? "轮询" : "命令")}] {operation} {elapsed}ms {outcome}");
            }
        }
    }

    /// <summary>
    /// Reads station and function first, then as many bytes as that reply must have. Returns null
    /// when the reply is not complete by the deadline.
    /// </summary>
    private byte[]? ReceiveReply(IModbusTransport transport, byte[] request, int timeoutMs, Stopwatch stopwatch)
    {
        var buffer = new byte[MaxReplyLength];
        var received = 0;
        var expected = 3;
        while (received < expected)
        {
            var remaining = timeoutMs - (int)stopwatch.ElapsedMilliseconds;
            if (remaining <= 0)
            {
                Log(received == 0 ? $"TIMEOUT {timeoutMs}ms 无应答" : $"TIMEOUT {timeoutMs}ms 应答不完整：{Hex(buffer, received)}");
                return null;
            }

            received += transport.Read(buffer, received, expected - received, remaining);
            if (received < 3) continue;
            if (buffer[0] != request[0] || (buffer[1] & 0x7F) != request[1])
            {
                Log("RX " + Hex(buffer, received));
                throw new ModbusResponseMisalignedException(buffer[0], request[1], buffer[1], Hex(request, request.Length));
            }

            expected = (buffer[1] & ModbusFrames.ExceptionFlag) != 0 ? 5
                : buffer[1] == ModbusFrames.FunctionReadHoldingRegisters ? buffer[2] + 5
                : 8;
        }

        return buffer.AsSpan(0, received).ToArray();
    }

    private const int MaxReplyLength = 256;

    private void DiscardLate(IModbusTransport transport)
    {
        var dropped = transport.DiscardInput();
        if (dropped <= 0) return;
        TransportMetrics.OnLateDiscard(dropped);
        Log($"ERR 丢弃迟到字节 {dropped} 个");
    }

    /// <summary>One character is 11 bits on the wire (start, 8 data, parity or second stop, stop).</summary>
    private int FrameTimeMs(int bytes) => (int)Math.Ceiling(bytes * 11 * 1000.0 / Math.Max(1, Settings.BaudRate));

    private void Log(string line) => FrameLogged?.Invoke(line);

    private static string Hex(byte[] data, int length) => BitConverter.ToString(data, 0, length).Replace('-', ' ');
}
