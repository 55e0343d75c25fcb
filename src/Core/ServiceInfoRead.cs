/*
 * Holds one read of device service counters and calibration diagnostics, and turns the calibration
 * mode and reset-cause bits into Chinese display text. Unsupported builds a placeholder with all
 * counters zero and calibration values null, carrying only the message.
 */
using LANSARIA.Protocol;

namespace LANSARIA.Core;

public sealed record ServiceInfoRead(
    bool Supported,
    ushort FrameErrors,
    ushort StartupCount,
    ushort ResetCause,
    bool CalibrationViewSupported,
    int? ZeroCode,
    int? SpanCode,
    uint? SpanReference,
    int CalibrationMode,
    bool ZeroValid,
    bool SpanValid,
    string MessageZh)
{
    private static readonly string[] CalibrationModeNames = ["未标定", "有砝码标定", "无砝码标定"];

    public static ServiceInfoRead Unsupported(string messageZh) => new(
        false, 0, 0, 0, false, null, null, null, 0, false, false, messageZh);

    /// <summary>
    /// Modes 0 to 2 index the name table, and any other value, such as 5, shows as 未知(5).
    /// </summary>
    public string CalibrationModeText =>
        CalibrationMode < 0 || CalibrationMode >= CalibrationModeNames.Length
            ? $"未知({CalibrationMode})"
            : CalibrationModeNames[CalibrationMode];

    public string ResetCauseText
    {
        get
        {
            var parts = new List<string>();
            if ((ResetCause & 1) != 0) parts.Add("上电复位");
            if ((ResetCause & 2) != 0) parts.Add("看门狗复位");
            if ((ResetCause & 4) != 0) parts.Add("软件复位");
            if ((ResetCause & 8) != 0) parts.Add("外部复位");
            // Bits above the low four are reported together as one hex value. For example, 0x0012
            // yields watchdog reset plus unknown bits 0x0010, and the raw value is always
            // appended.
            var unknown = (ushort)(ResetCause & ~0xF);
            if (unknown != 0) parts.Add($"未知位 0x{unknown:X4}");
            if (parts.Count == 0) parts.Add($"未识别（0x{ResetCause:X4}）");
            return string.Join(" / ", parts) + $"（0x{ResetCause:X4}）";
        }
    }
}
