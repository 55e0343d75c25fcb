/*
 * The program's serial port, on System.IO.Ports.SerialPort. I/O failures surface as IOException
 * whose message carries "Win32 错误 N" when the system gave a number, which DisconnectRecord reads
 * to tell a removed USB adapter.
 */
using System.IO.Ports;

namespace LANSARIA.Transport;

public sealed class Win32SerialTransport : IModbusTransport
{
    /// <summary>
    /// Holds the settings passed at construction; Open builds each new port from them.
    /// </summary>
    private readonly SerialPortSettings _settings;
    /// <summary>
    /// Stays null until a port has opened successfully, and is null again after Close.
    /// </summary>
    private SerialPort? _port;

    public Win32SerialTransport(SerialPortSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
    }

    public bool IsOpen => _port?.IsOpen == true;

    public void Open()
    {
        // Calling Open on a port that is already open does nothing.
        if (IsOpen) return;
        // Checking first means a missing port fails with the same "Win32 错误 2" text that
        // SerialPortProbe gives, before SerialPort is even created.
        if (!SerialPortProbe.Exists(_settings.PortName))
        {
            throw new IOException($"串口 {_settings.PortName} 不存在或已拔出（Win32 错误 2）");
        }

        // 8E1 maps to even parity, 8O1 to odd parity, and both 8N1 and 8N2 to no parity; only 8N2
        // uses two stop bits.
        var port = new SerialPort(_settings.PortName, _settings.BaudRate)
        {
            DataBits = 8,
            Parity = _settings.Format switch
            {
                SerialFormat.EightEvenOne => Parity.Even,
                SerialFormat.EightOddOne => Parity.Odd,
                _ => Parity.None,
            },
            StopBits = _settings.Format == SerialFormat.EightNoneTwo ? StopBits.Two : StopBits.One,
            Handshake = Handshake.None,
            ReadTimeout = 1000,
            WriteTimeout = 1000,
        };
        try
        {
            port.Open();
        }
        catch (UnauthorizedAccessException ex)
        {
            // The half-made port is disposed before rethrowing, and _port keeps its old value.
            port.Dispose();
            throw new IOException($"串口 {_settings.PortName} 被占用或拒绝访问（Win32 错误 5）", ex);
        }
        catch (IOException ex)
        {
            port.Dispose();
            throw Wrap(ex);
        }

        // The port is stored only after Open succeeds, so IsOpen and RequirePort never see a port
        // that failed to open.
        _port = port;
    }

    public void Close()
    {
        // The field is cleared before closing, so the transport counts as closed even if
        // port.Close throws, and a second Close returns at once.
        var port = _port;
        _port = null;
        if (port is null) return;
        try
        {
            port.Close();
        }
        finally
        {
            port.Dispose();
        }
    }

    public void Write(byte[] frame)
    {
        var port = RequirePort();
        try
        {
            port.Write(frame, 0, frame.Length);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            throw Wrap(ex);
        }
    }

    public int Read(byte[] buffer, int offset, int count, int timeoutMs)
    {
        var port = RequirePort();
        // The timeout is set on every call; a zero or negative timeoutMs becomes 1 ms.
        port.ReadTimeout = Math.Max(1, timeoutMs);
        try
        {
            return port.Read(buffer, offset, count);
        }
        catch (TimeoutException)
        {
            return 0;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            throw Wrap(ex);
        }
    }

    public int DiscardInput()
    {
        var port = RequirePort();
        try
        {
            // BytesToRead is read before discarding, because afterwards the count is gone.
            var pending = port.BytesToRead;
            port.DiscardInBuffer();
            return pending;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            throw Wrap(ex);
        }
    }

    public void Dispose() => Close();

    /// <summary>
    /// Both a never-opened port and one that closed underneath give an IOException, the same type
    /// that Wrap produces.
    /// </summary>
    private SerialPort RequirePort() =>
        _port is { IsOpen: true } port ? port : throw new IOException($"串口 {_settings.PortName} 未打开");

    private IOException Wrap(Exception ex)
    {
        // HResult carries the system error in its low word for Win32 I/O failures.
        var code = ex.HResult & 0xFFFF;
        // The number is added only when the high word is 0x8007. For example, HResult 0x80070005
        // gives code 5 and "（Win32 错误 5）"; any other HResult adds nothing.
        var number = (ex.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) ? $"（Win32 错误 {code}）" : "";
        return new IOException($"串口 {_settings.PortName} 读写失败：{ex.Message}{number}", ex);
    }
}
