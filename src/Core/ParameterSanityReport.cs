/*
 * Checks one channel's scale settings. It first derives the division count, counts per division
 * and stable-range counts, and turns an optional measured peak-to-peak value into a residual noise
 * estimate. Each failed check adds an issue, edits a copy of the parameters through
 * with-expressions and records a change note. The copy is returned as the recommendation only when
 * it differs from the input.
 */
namespace LANSARIA.Core;

/// <summary>
/// 天秤参数的估算判稳可行性报告：列出潜在风险项并给出可写入的建议参数。
/// </summary>
public sealed record ParameterSanityReport(
    int Channel,
    int Divisions,                   // 分度数 = 额定载荷 / 分度值（N）
    int DivisionsLimit,              // 建议上限
    bool DivisionsExceeded,          // Divisions > 上限
    bool RatedLoadConfigured,        // 额定载荷已配置
    bool SensitivityConfigured,      // 灵敏度已配置
    int? CodesPerDivision,           // 估计 1 个分度对应的工程值（counts/分度）
    int? StableRangeCodes,           // 稳定范围对应工程值（counts）
    int? EstimatedResidualNoiseCodes,// 由实测峰峰值换算的残余噪声估计值
    int? MarginCodes,                // StableRangeCodes − EstimatedResidualNoiseCodes ； 负则风险
    IReadOnlyList<ParameterSanityIssue> Issues,
    ChannelParameters? Recommendation,   // 有问题时给出建议的写入值；否则 null
    string RecommendationSummaryZh,
    string ConfigNoteZh)
{
    /// <summary>
    /// Upper limit on the division count; it is also reported as DivisionsLimit.
    /// </summary>
    public const int MaxDivisions = 20_000;

    /// <summary>根据通道参数与可选的实测峰峰值估算判稳风险并给出建议值。</summary>
    public static ParameterSanityReport Evaluate(int channel, ChannelParameters parameters, int? measuredPeakToPeak)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        bool ratedLoadConfigured = parameters.RatedLoad > 0;
        bool sensitivityConfigured = parameters.Sensitivity > 0;
        // A zero Division gives 0 divisions. For example, RatedLoad 100000 with Division 1 gives
        // 1:100000, which exceeds the limit.
        int divisions = parameters.Division > 0
            ? (int)Math.Round(parameters.RatedLoad / (double)parameters.Division) : 0;
        bool divisionsExceeded = divisions > MaxDivisions;

        // Counts are derived only when both rated load and sensitivity are set. The product is
        // taken in 64 bits before dividing, so Sensitivity 2000 gives 4,294,967.
        int ratedLoadCounts = ratedLoadConfigured && sensitivityConfigured
            ? (int)((long)(2_147_483_648UL * parameters.Sensitivity) / 1_000_000L) : 0;
        int? codesPerDivision = ratedLoadCounts > 0 && parameters.Division > 0
            ? (int)Math.Round(ratedLoadCounts * (double)parameters.Division / parameters.RatedLoad) : null;
        int? stableRangeCodes = codesPerDivision is { } cpd
            ? (int)Math.Round(cpd * parameters.StableRange / 10.0) : null;

        // A peak more than 100 times the stable-range codes is dropped, and the config note says
        // so. Without stable-range codes, the peak is never dropped.
        bool peakToPeakIgnored = measuredPeakToPeak is { } measured && stableRangeCodes is { } stableRange && measured > stableRange * 100;
        // The peak is scaled down by the square root of three times Average, with a floor of 3.
        // For example, peak 60 with Average 4 gives 60/√12 ≈ 17. A negative peak yields no
        // estimate.
        int? residualNoiseCodes = !peakToPeakIgnored && measuredPeakToPeak is { } peak && peak >= 0
            ? (int)Math.Round(peak / Math.Sqrt(Math.Max(3, parameters.Average * 3.0)))
            : null;
        int? margin = stableRangeCodes is { } stableCodes && residualNoiseCodes is { } noiseCodes
            ? stableCodes - noiseCodes
            : null;

        var issues = new List<ParameterSanityIssue>();
        var recommendation = parameters;
        var changes = new List<string>();

        if (divisionsExceeded)
        {
            // RatedLoad 100000 gives a suggested division of 10.
            int suggestedDivision = SuggestDivision(parameters.RatedLoad);
            // This alternative rated load keeps the current division at 10,000 divisions. With
            // Division 1 and Decimals 2, it prints as 100.00.
            long suggestedRatedLoad = Math.Max(1, (int)parameters.Division) * 10_000L;
            issues.Add(new ParameterSanityIssue(
                "RESOLUTION_TOO_FINE",
                $"分辨率过细（1:{divisions}），预计无法判稳：建议分度值改为 {suggestedDivision} 或额定载荷改为 {FormatWeight(suggestedRatedLoad, parameters.Decimals)}"));
            recommendation = recommendation with { Division = (ushort)Math.Clamp(suggestedDivision, 1, 10_000) };
            changes.Add($"分度值→{suggestedDivision}");
        }

        if (!ratedLoadConfigured || !sensitivityConfigured)
        {
            issues.Add(new ParameterSanityIssue(
                "NOT_CONFIGURED", "未配置额定载荷/灵敏度：判稳按理论值估算（请先填写额定载荷与灵敏度）"));
            // Rated load is raised to at least 100000, and a zero sensitivity becomes 2000.
            recommendation = recommendation with
            {
                RatedLoad = changes.Contains("额定载荷→1000.00") ? recommendation.RatedLoad : (int)Math.Max(recommendation.RatedLoad, 100_000L),
                Sensitivity = recommendation.Sensitivity > 0 ? recommendation.Sensitivity : (ushort)2000
            };
            changes.Add("额定载荷/灵敏度→默认");
        }

        if (residualNoiseCodes is { } residual && stableRangeCodes is { } baseline && residual > baseline)
        {
            int suggestedAverage = Math.Clamp(parameters.Average * 2, 10, 100);
            // The range gives residual noise 1.5 times headroom, in tenths of a division, and
            // never goes below the current value. For example, residual 60 with 43 codes per
            // division gives 20.9, rounded up to 21.
            int suggestedRange = codesPerDivision is { } divisionCodes && divisionCodes > 0
                ? Math.Clamp((int)Math.Ceiling(residual * 1.5 / divisionCodes * 10), parameters.StableRange, 1000)
                : parameters.StableRange;
            suggestedRange = Math.Max(suggestedRange, parameters.StableRange);
            issues.Add(new ParameterSanityIssue(
                "NOISE_TOO_HIGH",
                $"稳定范围过小或平均次数不足：预计残余噪声 {residual} 码 > 稳定范围对应 {baseline} 码；" +
                $"建议平均次数改为 {suggestedAverage}、稳定范围改为 {suggestedRange}（0.1 分度），" +
                "或延长稳定时间"));
            // Stable time is raised to at least 500, and a higher current value is kept.
            recommendation = recommendation with
            {
                Average = (ushort)suggestedAverage,
                StableRange = (ushort)suggestedRange,
                StableTime = (ushort)Math.Max((int)parameters.StableTime, 500)
            };
            changes.Add($"平均次数→{suggestedAverage}、稳定范围→{suggestedRange}");
        }

        // Record value equality decides whether a recommendation is returned. A suggested division
        // equal to the current one leaves it null even though the issue is listed.
        bool recommendationChanged = recommendation != parameters;
        string recommendationSummary = recommendationChanged
            ? "建议值：" + string.Join("；", changes)
            : "参数合理，无需调整";
        string note = ratedLoadConfigured && sensitivityConfigured
            ? (divisionsExceeded
                ? $"分度数 1:{divisions}（上限 1:{MaxDivisions}）"
                : $"分度数 1:{divisions}，配置完整")
            : "未配置，判稳按理论值估算";
        if (peakToPeakIgnored)
        {
            note += "；实测峰峰跨标定变更，已忽略本次残余噪声估算";
        }

        return new ParameterSanityReport(
            channel, divisions, MaxDivisions, divisionsExceeded,
            ratedLoadConfigured, sensitivityConfigured,
            codesPerDivision, stableRangeCodes, residualNoiseCodes, margin,
            issues, recommendationChanged ? recommendation : null,
            recommendationSummary, note);
    }

    /// <summary>
    /// A rated load of zero or less falls back to 10.
    /// </summary>
    public static int SuggestDivision(int ratedLoad)
        => ratedLoad > 0
            ? Math.Clamp((int)Math.Ceiling(ratedLoad / 10_000.0), 1, 10_000)
            : 10;

    public static string FormatWeight(long engineeringCounts, ushort decimals)
    {
        // Decimals are capped at 6. For example, 12345 counts with 2 decimals gives "123.45",
        // using the current culture's separator.
        int places = Math.Min((int)decimals, WeightFormatter.MaxDecimals);
        decimal value = engineeringCounts / (decimal)Math.Pow(10, places);
        return value.ToString("F" + places);
    }
}

/// <summary>一条合理性问题：代码与中文说明。</summary>
public sealed record ParameterSanityIssue(string Code, string MessageZh);
