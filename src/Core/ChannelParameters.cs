/*
 * Holds one weighing channel's settings as an immutable record and maps them to and from a 22-word
 * register block. Decode reads the block by fixed word index, and EncodePersist, EncodePresetTare
 * and EncodeParameterBlock write the same layout back: words 0–17 are the persisted settings,
 * 18–19 the preset tare, 20 the correction coefficient and 21 the channel rate. Validate checks
 * ranges and cross-field limits before values are written. DescribeChanges lists which settings
 * differ between two instances. Channel rate passes through NormalizeChannelRate in decoding,
 * encoding, validation, display and comparison, so legacy Hz values and their 0–4 codes behave the
 * same.
 */
namespace LANSARIA.Core;

/// <summary>称重通道参数（22 字通道块）。</summary>
public sealed record ChannelParameters(
    ushort Unit,
    ushort Decimals,
    ushort Division,        // 分度值（显示单位工程计数）
    int RatedLoad,          // 额定载荷
    int ReferenceWeight,    // 砝码参考重量
    ushort Average,
    ushort StableRange,
    ushort StableTime,
    int PresetTare,         // 预置皮重
    ushort Sensitivity,
    bool TrackingEnabled,
    ushort TrackingRange,
    bool Enabled,
    ushort SecondOrderTauMs = 50,          // 二阶时间常数 τ（ms）
    bool CreepTracking = false,            // 蠕变跟踪启停
    ushort CreepRange = 50,                // 蠕变跟踪范围（分度倍数）
    ushort CreepCount = 5,                 // 蠕变跟踪次数
    bool FilterV4Supported = true,
    ushort CorrectionCoefficient = 1000,   // 修正系数（500～1500；1000=×1.000）
    ushort ChannelRate = 0)                // 单通道采样速率（0=跟随整机、1=10Hz、2=20Hz、3=320Hz、4=640Hz）
{
    /// <summary>解码 22 字通道参数块。</summary>
    public static ChannelParameters Decode(ReadOnlySpan<ushort> words)
    {
        // Only a short block is rejected; words past index 21 are ignored.
        if (words.Length < Protocol.RegisterMap.ChannelParameterBlockWords)
        {
            throw new Protocol.ModbusProtocolException(
                $"通道参数长度异常：期望 22 字，实际 {words.Length} 字");
        }
        // The positional arguments do not follow word order. Sensitivity comes from word 7 but is
        // passed after the preset tare from words 18–19, so any change to the layout must update
        // both this call and EncodePersist. FilterV4Supported is not stored in the block and is
        // always set true here.
        return new ChannelParameters(
            words[0], words[1], words[2],
            Protocol.WordCodec.ToI32(words[3], words[4]),
            Protocol.WordCodec.ToI32(words[5], words[6]),
            words[8], words[10], words[11],
            Protocol.WordCodec.ToI32(words[18], words[19]),
            words[7], words[12] != 0, words[13], words[17] != 0)
        {
            SecondOrderTauMs = words[9],
            CreepTracking = words[14] != 0,
            CreepRange = words[15],
            CreepCount = words[16],
            FilterV4Supported = true,
            CorrectionCoefficient = words[20],
            ChannelRate = NormalizeChannelRate(words[21])
        };
    }

    /// <summary>
    /// These values are raw integer counts, converted for display by WeightFormatter using the
    /// channel's Decimals.
    /// </summary>
    public decimal RatedLoadWeight => WeightFormatter.ToWeight(RatedLoad, Decimals);
    public decimal ReferenceWeightValue => WeightFormatter.ToWeight(ReferenceWeight, Decimals);
    public decimal PresetTareWeight => WeightFormatter.ToWeight(PresetTare, Decimals);
    public string UnitName => WeightFormatter.UnitName(Unit);

    /// <summary>
    /// The fallback branch is reached only when the normalized rate is above 4.
    /// NormalizeChannelRate leaves such values unchanged, so a stored 7 is shown as "7 Hz".
    /// </summary>
    public string ChannelRateText => NormalizeChannelRate(ChannelRate) switch
    {
        0 => "跟随整机",
        1 => "10 Hz",
        2 => "20 Hz",
        3 => "320 Hz",
        4 => "640 Hz",
        _ => $"{ChannelRate} Hz"
    };

    /// <summary>
    /// Every value here passes Validate. For example, ReferenceWeight 50000 and PresetTare 0 are
    /// both within RatedLoad 100000. The instance is shared, so callers derive variants with a
    /// with-expression.
    /// </summary>
    public static ChannelParameters Default { get; } = new(
        Unit: 1, Decimals: 2, Division: 10, RatedLoad: 100000, ReferenceWeight: 50000,
        Average: 50, StableRange: 100, StableTime: 500, PresetTare: 0,
        Sensitivity: 2000, TrackingEnabled: false, TrackingRange: 5, Enabled: true)
    {
        SecondOrderTauMs = 50,
        CreepTracking = false,
        CreepRange = 50,
        CreepCount = 5,
        FilterV4Supported = true,
        CorrectionCoefficient = 1000,
        ChannelRate = 0
    };

    /// <summary>通道参数前 18 字（不含预置皮重、修正系数与采样速率）。</summary>
    public ushort[] EncodePersist()
    {
        // The 32-bit fields each occupy two consecutive words. Their word order is set by
        // WordCodec, and it must match what ToI32 expects in Decode.
        var rated = Protocol.WordCodec.SplitI32(RatedLoad);
        var reference = Protocol.WordCodec.SplitI32(ReferenceWeight);
        return
        [
            Unit,
            Decimals,
            Division,
            rated[0],
            rated[1],
            reference[0],
            reference[1],
            Sensitivity,
            Average,
            SecondOrderTauMs,
            StableRange,
            StableTime,
            (ushort)(TrackingEnabled ? 1 : 0),
            TrackingRange,
            (ushort)(CreepTracking ? 1 : 0),
            CreepRange,
            CreepCount,
            (ushort)(Enabled ? 1 : 0)
        ];
    }

    /// <summary>
    /// Produces the two words that Decode reads from indices 18–19.
    /// </summary>
    public ushort[] EncodePresetTare() => Protocol.WordCodec.SplitI32(PresetTare);

    /// <summary>整通道 22 字，含预置皮重、修正系数与单通道采样速率。</summary>
    public ushort[] EncodeParameterBlock()
    {
        var basePart = EncodePersist();
        var tare = EncodePresetTare();
        // The result is always exactly 22 words: 18 from EncodePersist, then 2 tare words at
        // offset 18, then the coefficient and the rate.
        var block = new ushort[Protocol.RegisterMap.ChannelParameterBlockWords];
        basePart.CopyTo(block, 0);
        tare.CopyTo(block, Protocol.RegisterMap.ChannelParameterWords);
        block[20] = CorrectionCoefficient;
        // A legacy value such as 320 is written as code 3. After a round trip through the device,
        // Decode therefore returns 3 rather than 320.
        block[21] = NormalizeChannelRate(ChannelRate);
        return block;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure throws, so only one problem is reported
    /// per call. Nothing is clamped or corrected.
    /// </summary>
    public void Validate()
    {
        if (Unit > 2)
        {
            throw new ParameterValidationException("单位", "只能是 0(kg)/1(g)/2(t)");
        }
        if (Decimals > 3)
        {
            throw new ParameterValidationException("小数位", "必须在 0～3 之间");
        }
        if (Division is < 1 or > 10000)
        {
            throw new ParameterValidationException("分度值", "必须在 1～10000 工程计数之间");
        }
        if (RatedLoad < 0)
        {
            throw new ParameterValidationException("额定载荷", "不能为负（0 表示未设置）");
        }
        if (ReferenceWeight < 0)
        {
            throw new ParameterValidationException("砝码参考重量", "不能为负（0 表示未设置）");
        }
        // A RatedLoad of 0 means unset and skips this upper bound. With RatedLoad 100000, a
        // ReferenceWeight of 100001 fails, while 100000 passes.
        if (RatedLoad > 0 && ReferenceWeight > RatedLoad)
        {
            throw new ParameterValidationException("砝码参考重量", "不能大于额定载荷");
        }
        if (Average is < 1 or > 100)
        {
            throw new ParameterValidationException("平均次数", "必须在 1～100 之间");
        }
        if (StableRange is < 1 or > 1000)
        {
            throw new ParameterValidationException("稳定范围", "必须在 1～1000（分度倍数）之间");
        }
        if (StableTime is < 100 or > 30000)
        {
            throw new ParameterValidationException("稳定时间", "必须在 100～30000 ms 之间");
        }
        if (SecondOrderTauMs is < 1 or > 1000)
        {
            throw new ParameterValidationException("二阶时间常数 τ", "必须在 1～1000 ms 之间");
        }
        // CreepRange and CreepCount may be 0 here. The rule at the next check requires them to be
        // at least 1 only when creep tracking is on.
        if (CreepRange is > 1000)
        {
            throw new ParameterValidationException("蠕变范围", "必须在 0～1000（分度倍数）之间");
        }
        if (CreepCount is > 50)
        {
            throw new ParameterValidationException("蠕变次数", "必须在 0～50 之间");
        }
        // With CreepTracking true, CreepRange 50 and CreepCount 0, this check throws even though
        // both individual range checks passed.
        if (CreepTracking && (CreepRange < 1 || CreepCount < 1))
        {
            throw new ParameterValidationException("蠕变跟踪", "启用时范围与次数必须大于 0");
        }
        if (PresetTare < 0)
        {
            throw new ParameterValidationException("预置皮重", "不能为负");
        }
        // As with the reference weight, this limit applies only when a rated load is set.
        if (RatedLoad > 0 && PresetTare > RatedLoad)
        {
            throw new ParameterValidationException("预置皮重", "不能大于额定载荷");
        }
        if (Sensitivity is < 1 or > 10000)
        {
            throw new ParameterValidationException("灵敏度", "必须在 1～10000（mV/V×1000）之间");
        }
        if (TrackingRange is < 1 or > 1000)
        {
            throw new ParameterValidationException("追零范围", "必须在 1～1000（分度倍数）之间");
        }
        if (CorrectionCoefficient is < 500 or > 1500)
        {
            throw new ParameterValidationException("修正系数",
                "必须在 500～1500 之间（1000=×1.000）");
        }
        // Accepts 0–4 and the legacy values 10, 20, 320 and 640. A value such as 5 or 100 fails.
        if (!IsValidChannelRate(ChannelRate))
        {
            throw new ParameterValidationException("采样速率", "只能是 0~4（0=跟随整机、1=10Hz、2=20Hz、3=320Hz、4=640Hz），兼容旧写法 10/20/320/640");
        }
    }

    /// <summary>
    /// Normalization maps the four legacy values into 0–4. Every other value passes through
    /// unchanged, so only the 0–4 result is accepted.
    /// </summary>
    public static bool IsValidChannelRate(ushort rate)
    {
        var normalized = NormalizeChannelRate(rate);
        return normalized <= 4;
    }

    /// <summary>兼容旧编码：0=跟随整机，1=10Hz，2=20Hz，3=320Hz，4=640Hz；旧写法 10/20/320/640 会归一。</summary>
    public static ushort NormalizeChannelRate(ushort rate) => rate switch
    {
        10 => 1,
        20 => 2,
        320 => 3,
        640 => 4,
        _ => rate
    };

    /// <summary>
    /// Returns the labels of the fields that differ, in declaration order, or an empty list when
    /// none differ. FilterV4Supported is not compared. Record equality compares every field,
    /// including the raw ChannelRate, so it can report a difference where this method reports none.
    /// </summary>
    public IReadOnlyList<string> DescribeChanges(ChannelParameters other)
    {
        ArgumentNullException.ThrowIfNull(other);
        var changes = new List<string>();
        if (Unit != other.Unit) { changes.Add("单位"); }
        if (Decimals != other.Decimals) { changes.Add("小数位"); }
        if (Division != other.Division) { changes.Add("分度值"); }
        if (RatedLoad != other.RatedLoad) { changes.Add("额定载荷"); }
        if (ReferenceWeight != other.ReferenceWeight) { changes.Add("砝码参考重量"); }
        if (Average != other.Average) { changes.Add("平均次数"); }
        if (StableRange != other.StableRange) { changes.Add("稳定范围"); }
        if (StableTime != other.StableTime) { changes.Add("稳定时间"); }
        if (Sensitivity != other.Sensitivity) { changes.Add("灵敏度"); }
        if (TrackingEnabled != other.TrackingEnabled) { changes.Add("追零开关"); }
        if (TrackingRange != other.TrackingRange) { changes.Add("追零范围"); }
        if (Enabled != other.Enabled) { changes.Add("通道启用"); }
        if (SecondOrderTauMs != other.SecondOrderTauMs) { changes.Add("二阶时间常数 τ"); }
        if (CreepTracking != other.CreepTracking) { changes.Add("蠕变跟踪开关"); }
        if (CreepRange != other.CreepRange) { changes.Add("蠕变跟踪范围"); }
        if (CreepCount != other.CreepCount) { changes.Add("蠕变跟踪次数"); }
        if (PresetTare != other.PresetTare) { changes.Add("预置皮重"); }
        if (CorrectionCoefficient != other.CorrectionCoefficient) { changes.Add("修正系数"); }
        // Both sides are normalized before comparing, so 10 on one side and 1 on the other is not
        // counted as a change.
        if (NormalizeChannelRate(ChannelRate) != NormalizeChannelRate(other.ChannelRate))
        {
            changes.Add("采样速率");
        }
        return changes;
    }
}
