/*
 * Tells whether a serial port can be opened before a connection is made, and lists the ports the
 * system offers.
 */
using System.IO.Ports;

namespace LANSARIA.Transport;

public sealed record PortProbeResult(string PortName, PortAvailability Status, string Message);

public static class SerialPortProbe
{
    public static PortProbeResult Probe(string portName)
    {
        if (string.IsNullOrWhiteSpace(portName))
        {
            return new PortProbeResult(portName ?? "", PortAvailability.Missing, "未指定串口");
        }

        if (!Exists(portName))
        {
            return new PortProbeResult(portName, PortAvailability.Missing, $"串口 {portName} 不存在或已拔出（Win32 错误 2）");
        }

        using var port = new SerialPort(portName);
        try
        {
            port.Open();
            return new PortProbeResult(portName, PortAvailability.Available, $"串口 {portName} 可用");
        }
        catch (UnauthorizedAccessException)
        {
            return new PortProbeResult(portName, PortAvailability.Occupied, $"串口 {portName} 已被其它程序占用");
        }
        catch (Exception ex)
        {
            return new PortProbeResult(portName, PortAvailability.Error, $"串口 {portName} 无法打开：{ex.Message}");
        }
    }

    /// <summary>A Windows COM name is listed by the system; any other name is a device path.</summary>
    internal static bool Exists(string portName) =>
        SerialPortEnumerator.GetPortNames().Contains(portName, StringComparer.OrdinalIgnoreCase)
        || (!portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && File.Exists(portName));
}

public static class SerialPortEnumerator
{
    public static IReadOnlyList<string> GetPortNames() =>
        SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
}
