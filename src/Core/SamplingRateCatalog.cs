/*
 * Holds the table of sampling-rate codes and their nominal Hertz, keyed by code for lookups and
 * display. It also provides fixed bilingual texts for the rate hint and for a warning when the
 * measured rate differs from the configured one. A built-in Default table covers codes 0 to 3. A
 * separate exception type pairs a rate readback mismatch with a stable error code.
 */
using System.Diagnostics.CodeAnalysis;
using LANSARIA.Protocol;

namespace LANSARIA.Core;

public sealed record SamplingRateOption(ushort Code, int Hertz);

/// <summary>采样率档位表（V2.3.2）。档位号即线上 <see cref="RegisterMap.AddressSamplingRate"/>
/// 的值；Hz 为各档名义采样率。</summary>
public sealed class SamplingRateCatalog
{
    /// <summary>改固件（例如 DSP 频率）会失效，来源必须可追溯。</summary>
    public const string Source = "实板实测 2026-11-25（记录\\开发进度.txt）";

    /// <summary>
    /// DefaultOption looks up this code, so reading it from a catalog that has no code 2 throws
    /// KeyNotFoundException.
    /// </summary>
    public const ushort DefaultCode = 2;
    public const int DefaultHertz = 320;

    /// <summary>
    /// Lookups go through this dictionary keyed by Code, while Options keeps the caller's original
    /// order for display.
    /// </summary>
    private readonly Dictionary<ushort, SamplingRateOption> _byCode;

    public SamplingRateCatalog(IReadOnlyList<SamplingRateOption> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Count == 0)
            throw new ArgumentException("采样率档位表不能为空", nameof(options));
        // The first option with a non-positive Hz or a repeated code rejects the whole table, so a
        // built catalog always has unique codes and positive rates.
        var list = new List<SamplingRateOption>();
        _byCode = new Dictionary<ushort, SamplingRateOption>();
        foreach (var option in options)
        {
            if (option.Hertz <= 0)
                throw new ArgumentException($"采样率档位 {option.Code} 的 Hz 必须大于 0", nameof(options));
            if (!_byCode.TryAdd(option.Code, option))
                throw new ArgumentException($"采样率档位编码重复：{option.Code}", nameof(options));
            list.Add(option);
        }
        Options = list;
    }

    public IReadOnlyList<SamplingRateOption> Options { get; }

    public SamplingRateOption DefaultOption => _byCode[DefaultCode];

    /// <summary>
    /// On a miss, option is null even though its type is not nullable, so callers must check the
    /// return value before using it.
    /// </summary>
    public bool TryGet(ushort code, out SamplingRateOption option) => _byCode.TryGetValue(code, out option!);

    /// <summary>
    /// Unknown codes still produce text instead of throwing: code 7 gives "Unknown sampling-rate
    /// code 7", and code 2 in the default table gives "320 Hz (code 2)".
    /// </summary>
    public string Describe(ushort code, bool english)
    {
        if (!TryGet(code, out var option))
            return english ? $"Unknown sampling-rate code {code}" : $"未知采样率档位 {code}";
        return english ? $"{option.Hertz} Hz (code {option.Code})" : $"{option.Hertz} Hz（档位 {option.Code}）";
    }

    /// <summary>整组采样率与平均说明（V2.7.2，ICD §4.13「整组提示」）。</summary>
    public static string Hint(bool english) => english
        ? "Changing the sampling rate clears the averaging window. The averaging count N spans " +
          "N / rate seconds (N = 256: about 0.8 s at 320 Hz, about 25.6 s at 10 Hz, about 0.4 s at 640 Hz). " +
          "Measured rates are slightly below nominal (about -0.2% to -0.4% due to crystal and scheduling error). " +
          "A 640 Hz gear is also available. Lower-rate gears are more stable but respond slower; use 320 Hz or 640 Hz when fast response is required. " +
          "Save All is required to persist the setting."
        : "改变采样率会清空平均窗口；平均次数 N 的时间跨度为 N ÷ 采样率（N=256 在 320 Hz 约 0.8 s，在 10 Hz 约 25.6 s，在 640 Hz 约 0.4 s）。" +
          "另有 640 Hz 档可用。实测值会略低于标称（晶振与调度误差，约 -0.2%~-0.4%），档位核对容差按 5% 处理。" +
          "低速档更稳但响应慢；需要快速响应时使用 320 Hz 或 640 Hz 档。采样率需要执行“保存全部”才掉电保持。";

    /// <summary>应用 PANEL_RATE 且实测与配置的期望 Hz 偏离
    /// 超过 5% 时，提示配置可能未生效或未保存。</summary>
    public static string MismatchWarning(int configuredHertz, uint actualMilliHz, bool english)
        => english
            ? $"Configured {configuredHertz} Hz but the measured update rate is {actualMilliHz / 1000.0:F3} Hz; " +
              "the setting may not have taken effect or has not been saved."
            : $"配置 {configuredHertz} Hz，但实际更新率为 {actualMilliHz / 1000.0:F3} Hz；" +
              "配置可能未生效或尚未保存。";

    /// <summary>
    /// Built once as a static instance. Options lists the rates in this order, 10, 20, 320 and 640
    /// Hz, and that order also passes the constructor's checks.
    /// </summary>
    public static SamplingRateCatalog Default { get; } = new(new[]
    {
        new SamplingRateOption(0, 10),
        new SamplingRateOption(1, 20),
        new SamplingRateOption(DefaultCode, DefaultHertz),
        new SamplingRateOption(3, 640)
    });
}

/// <summary>回读被 DSP 静默钳位（额定速率约束 / 软件 640 Hz 特性门）。固件
/// 刷写预期不到此分支（实板已验 640 Hz 特性门行为），但刷写两步序列中可能
/// 被寄存器尚未换入的瞬间触发，故留此通道且文案仍带完整恢复路径。</summary>
public sealed class SamplingRateReadbackException : IOException
{
    /// <summary>
    /// A fixed, machine-readable code that travels with the localized message, so handlers can
    /// recognize this failure without parsing text.
    /// </summary>
    public const string ErrorCode = "SAMPLING_RATE_READBACK_MISMATCH";

    public SamplingRateReadbackException(string message) : base(message) { }
}
