/*
 * Turns sampling values read from a device into display text. Missing values show as a dash, and
 * Describe joins all four fields into one line.
 */
using System.Globalization;

namespace LANSARIA.Core;

/// <summary>
/// 设备采样信息解读：实际路数、实际更新率、平均次数与采样故障。
/// </summary>
public sealed record ProductionInfo(
    int Channels,
    uint? UpdateRateMilliHz,
    int? Average,
    ushort? SamplingFault)
{
    /// <summary>
    /// Millihertz are shown as hertz with three decimals, so 12500 becomes "12.500 Hz（12500 mHz）".
    /// </summary>
    public string UpdateRateText => UpdateRateMilliHz is not { } rate
        ? "—"
        : $"{rate / 1000m:F3} Hz（{rate} mHz）";

    public string AverageText => Average is not { } avg ? "—" : avg.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Codes above 3 show their raw number.
    /// </summary>
    public string SamplingFaultText => SamplingFault switch
    {
        null => "—",
        0 => "无",
        1 => "超过2000ms无有效样本",
        2 => "ADC错误",
        3 => "饱和",
        _ => $"未知({SamplingFault})"
    };

    public string Describe()
        => $"实际路数：{Channels}    " +
           $"实际更新率：{UpdateRateText}    " +
           $"平均次数：{AverageText}    " +
           $"采样故障：{SamplingFaultText}";
}
