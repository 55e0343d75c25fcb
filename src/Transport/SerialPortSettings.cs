/*
 * The settings of one serial connection: port name, baud rate, frame format and the module's
 * station address, with the codes the module stores for baud rate (0–4) and format (0–3).
 */
namespace LANSARIA.Transport;

public sealed class SerialPortSettings
{
    private static readonly int[] BaudRates = [9600, 19200, 38400, 57600, 115200];

    public SerialPortSettings(string portName, int baudRate, SerialFormat format, byte station)
    {
        PortName = portName;
        BaudRate = baudRate;
        Format = format;
        Station = station;
    }

    public string PortName { get; }

    public int BaudRate { get; }

    public SerialFormat Format { get; }

    public byte Station { get; }

    /// <summary>波特率编码：9600/19200/38400/57600/115200 = 0～4；不在表内为 -1。</summary>
    public int BaudCode => Array.IndexOf(BaudRates, BaudRate);

    /// <summary>格式编码：8N1/8E1/8O1/8N2 = 0～3（SerialFormat 的顺序）。</summary>
    public ushort FormatCode => (ushort)Format;

    public string FormatText => FormatName(Format);

    public static int BaudRateFromCode(ushort code) =>
        code < BaudRates.Length ? BaudRates[code] : throw new ArgumentOutOfRangeException(nameof(code), code, "波特率编码必须是 0～4");

    public static SerialFormat FormatFromCode(ushort code) =>
        code <= 3 ? (SerialFormat)code : throw new ArgumentOutOfRangeException(nameof(code), code, "格式编码必须是 0～3");

    public static string FormatName(SerialFormat format) => format switch
    {
        SerialFormat.EightNoneOne => "8N1",
        SerialFormat.EightEvenOne => "8E1",
        SerialFormat.EightOddOne => "8O1",
        SerialFormat.EightNoneTwo => "8N2",
        _ => format.ToString(),
    };

    public override string ToString() => $"{PortName}，站号 {Station}，{BaudRate} bps，{FormatText}";
}
