/*
 * Decodes an eight-word diagnostics block into a sample counter, an update rate, a fault code and
 * a calibration code, and turns each of these into readable text.
 */
using LANSARIA.Protocol;

namespace LANSARIA.Core;

/// <summary>
/// 04 通道诊断块（v2.0 新增）。对应逻辑地址起始=04 的偏移 8..15，共 8 字。
/// 存储 uint 字段的原始全位模式，展示层禁止对其做数值换算。
/// 速率以 mHz 保存（如 10000 → 10.000 Hz）；采样故障码见文档附录二（1..3）。
/// </summary>
public sealed record ChannelDiagnostics(
    uint SampleSequence,
    uint UpdateRateMilliHz,
    ushort SamplingFault,
    ushort CalibrationMethod,
    int TrackingOffset)
{
    /// <summary>
    /// Codes outside the known set fall back to 未知 followed by the raw number instead of throwing;
    /// CalibrationMethodText works the same way.
    /// </summary>
    public string SamplingFaultText => SamplingFault switch
    {
        0 => "无",
        1 => "超过2000ms无有效样本",
        2 => "ADC错误",
        3 => "饱和",
        _ => $"未知({SamplingFault})"
    };

    public string CalibrationMethodText => CalibrationMethod switch
    {
        0 => "未完整标定",
        1 => "有砝码",
        2 => "无砝码",
        _ => $"未知({CalibrationMethod})"
    };

    /// <summary>速率的显示文本；保存的 uint 始终保持原样。</summary>
    public string UpdateRateText => $"{UpdateRateMilliHz / 1000m:F3} Hz（{UpdateRateMilliHz} mHz）";

    public static ChannelDiagnostics Decode(ReadOnlySpan<ushort> words)
    {
        // Fewer than eight words throw ModbusProtocolException, and words after the eighth are
        // ignored.
        if (words.Length < RegisterMap.DiagnosticsWords)
            throw new ModbusProtocolException(
                $"诊断块长度异常：期望 8 字，实际 {words.Length} 字");

        // Words 0–1, 2–3 and 6–7 are each joined into a single value by WordCodec, while words 4
        // and 5 are taken as they are.
        return new ChannelDiagnostics(
            SampleSequence: WordCodec.ToU32(words[0], words[1]),
            UpdateRateMilliHz: WordCodec.ToU32(words[2], words[3]),
            SamplingFault: words[4],
            CalibrationMethod: words[5],
            TrackingOffset: WordCodec.ToI32(words[6], words[7]));
    }
}
