/*
 * Describes the device's three serial-communication words and the progress and result of applying
 * them. ModbusCommSettings validates and encodes the station, baud code and format code, and
 * converts them to and from SerialPortSettings. CommApplyProgress maps status and error codes to
 * flags and text. CommunicationApplyResult bundles the previous, target and read-back settings
 * with the outcome.
 */
using LANSARIA.Transport;

namespace LANSARIA.Core;

/// <summary>串口通信参数三字：站号、波特率编码、格式编码。</summary>
public sealed record ModbusCommSettings(ushort Station, ushort BaudCode, ushort FormatCode)
{
    public void Validate()
    {
        // Station 0 and anything above 247 are rejected, so for validated settings the byte cast
        // in ToSerialPortSettings keeps the value intact.
        if (Station is < 1 or > 247)
        {
            throw new ParameterValidationException("站号", "必须在 1～247 之间");
        }

        if (BaudCode > 4)
        {
            throw new ParameterValidationException("波特率", "编码必须是 0～4（9600/19200/38400/57600/115200）");
        }

        if (FormatCode > 3)
        {
            throw new ParameterValidationException("格式", "编码必须是 0～3（8N1/8E1/8O1/8N2）");
        }
    }

    /// <summary>
    /// The word order matches the record's parameter order: station, then baud code, then format
    /// code.
    /// </summary>
    public ushort[] Encode() => [Station, BaudCode, FormatCode];

    /// <summary>设备串口波特率（bps）。</summary>
    public int BaudRate => SerialPortSettings.BaudRateFromCode(BaudCode);

    /// <summary>设备串口数据格式。</summary>
    public SerialFormat Format => SerialPortSettings.FormatFromCode(FormatCode);

    /// <summary>数据格式显示名。</summary>
    public string FormatText => SerialPortSettings.FormatName(Format);

    /// <summary>组合成一次连接要用的串口参数。</summary>
    public SerialPortSettings ToSerialPortSettings(string portName) =>
        new(portName, BaudRate, Format, (byte)Station);

    public static ModbusCommSettings FromSerialPortSettings(SerialPortSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return new ModbusCommSettings(settings.Station, (ushort)settings.BaudCode, settings.FormatCode);
    }

    public override string ToString() => $"站号 {Station}，{BaudRate} bps，{FormatText}";
}

/// <summary>通信参数应用进度与错误码。</summary>
public sealed record CommApplyProgress(ushort Status, ushort ErrorCode)
{
    /// <summary>0:空闲，1:保存中，2:保存成功，3:保存失败。</summary>
    public bool InProgress => Status == 1;
    /// <summary>
    /// Status values outside 0..3 leave all three flags false and show as 未知 followed by the
    /// number.
    /// </summary>
    public bool Succeeded => Status == 2;
    public bool Failed => Status == 3;

    public string StatusText => Status switch
    {
        0 => "空闲",
        1 => "保存中",
        2 => "保存成功",
        3 => "保存失败",
        _ => $"未知({Status})",
    };

    /// <summary>0:无错误，11:参数存储错误（Flash 写入失败）。</summary>
    public string ErrorText => ErrorCode switch
    {
        0 => "无错误",
        11 => "参数存储错误（Flash 写入失败）",
        _ => $"未知错误码 {ErrorCode}",
    };
}

/// <summary>串口通信参数应用结果。</summary>
public sealed record CommunicationApplyResult(
    ModbusCommSettings Previous,
    ModbusCommSettings Target,
    ModbusCommSettings Current,
    bool Acknowledged,
    ushort Status,
    ushort ErrorCode,
    CommApplyOutcome Outcome,
    string Message);
