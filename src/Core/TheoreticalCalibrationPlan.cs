/*
 * Decides whether a channel can be calibrated from theory without test weights. Evaluate reads the
 * channel's status bits, data age and raw code from a RealtimeBlock, and its rated load and
 * sensitivity from ChannelParameters. It collects each unmet condition into Missing, and from the
 * zero code and the theoretical span it works out the expected full-scale code. The result is
 * allowed only when Missing is empty.
 */
namespace LANSARIA.Core;

/// <summary>
/// 无砝码「量标」定标的可行性判断与<b>理论值</b>方案。
///
/// 可行性条件：
/// - 当前通道已安装、已启用且未关闭；
/// - 已完成<b>零点标定</b>；
/// - 额定载荷与灵敏度有效，理论跨度在硬件支持范围内；
/// - 零点输出稳定（无「采样故障/超量程/无新鲜采样」）。
///
/// 理论值：
/// <code>
/// theorySpan  = (0x80000000 * sensitivity) / 1000000
/// expectedFs  = zeroCode + theorySpan（须在 24 位有符号范围内）
/// </code>
/// </summary>
public sealed record TheoreticalCalibrationPlan(
	int Channel,
	ushort Status,
	ushort AgeMs,
	int RatedLoad,
	ushort Sensitivity,
	bool ZeroCalibrated,
	bool Stable,
	int? CurrentZeroCode,
	int? TheorySpanCodes,
	int? ExpectedFullScaleCode,
	bool Allowed,
	string ReasonZh,
	IReadOnlyList<string> Missing)
{
	/// <summary>
	/// For any nonzero sensitivity the span is at least 2147 codes, so in practice only the upper
	/// bound can reject it.
	/// </summary>
	public const int MinTheorySpanCodes = 256;
	public const int MaxTheorySpanCodes = 8_388_607;

	/// <summary>
	/// 由灵敏度计算理论跨度码值。
	/// </summary>
	public static int TheorySpan(ushort sensitivity)
	{
		// The multiplication is done in ulong, so it cannot overflow for any ushort value. For
		// example, sensitivity 2000 gives 4,294,967,296,000 / 1,000,000 = 4,294,967 (truncated).
		// Sensitivity 3907 gives 8,390,218, which is above the maximum.
		return (int)((long)(2_147_483_648ul * sensitivity) / 1_000_000L);
	}

	/// <summary>
	/// 量标可行性判断。任一条件未满足返回 <c>Allowed=false</c> 并在 Missing 中写明原因。
	/// </summary>
	/// <param name="channel">当前通道号 0..3。</param>
	/// <param name="block">实时观测数据块。</param>
	/// <param name="parameters">当前通道参数（额定载荷、灵敏度）。</param>
	/// <returns>可行性判断与理论值。</returns>
	public static TheoreticalCalibrationPlan Evaluate(int channel, RealtimeBlock block, ChannelParameters? parameters)
	{
		ArgumentNullException.ThrowIfNull(block);
		// The channel value is used as an index directly, with no range check in this method.
		var selectedChannel = block.Channels[channel];
		var status = selectedChannel.Status;
		var age = selectedChannel.AgeMs;
		// Missing parameters become 0, so they show up below as a missing rated load and
		// sensitivity rather than as an exception.
		var ratedLoad = parameters?.RatedLoad ?? 0;
		var sensitivity = parameters?.Sensitivity ?? (ushort)0;

		var zeroCalibrated = (status & ChannelStatus.ZeroValidBit) != 0;
		// The value is stored in the plan for information only. What actually gates the plan is
		// outputStable, computed below.
		var stable = ChannelStatus.IsStable(status, age);

		var hasFreshInput = (status & ChannelStatus.SamplingValidBit) != 0;
		var conversionOk = (status & ChannelStatus.SamplingFaultBit) == 0;
		var overRange = (status & ChannelStatus.OverloadBit) != 0;
		// The limit of 2000 ms here matches the data-age check that adds an entry to Missing
		// further down.
		var outputStable = hasFreshInput && conversionOk && !overRange && age <= ActionPrecheck.MaxDataAgeMs;

		// 零点候选：已零点标定 + 输出稳定时取当前码值；否则置空并阻断
		var canUseZeroCode = zeroCalibrated && outputStable;
		int? currentZeroCode = canUseZeroCode ? selectedChannel.RawCode : null;

		var missing = new List<string>();

		// This is an else-if chain, so only the first channel-state problem is reported.
		if (!selectedChannel.Installed)
		{
			missing.Add("通道未安装");
		}
		else if (!selectedChannel.Enabled)
		{
			missing.Add("通道未启用");
		}
		else if ((status & ChannelStatus.ClosedBit) != 0)
		{
			missing.Add("通道已关闭");
		}

		if (!zeroCalibrated)
		{
			missing.Add("尚未完成零点标定");
		}

		if (ratedLoad <= 0)
		{
			missing.Add("额定载荷为 0");
		}

		if (sensitivity == 0)
		{
			missing.Add("灵敏度为 0");
		}

		// 理论跨度
		var theorySpan = TheorySpan(sensitivity);
		var theorySpanValid =
			sensitivity != 0 && theorySpan is >= MinTheorySpanCodes and <= MaxTheorySpanCodes;
		if (sensitivity != 0 && !theorySpanValid)
		{
			missing.Add($"理论跨度 {theorySpan} 码超出 {MinTheorySpanCodes}..{MaxTheorySpanCodes}（硬件范围不支持）");
		}

		// 当前通道采样稳定性
		if (!hasFreshInput)
		{
			// Also an else-if chain, so only the first sampling problem is listed, in the same
			// order as outputStable is built.
			missing.Add("无新鲜采样（采样无效）");
		}
		else if (!conversionOk)
		{
			missing.Add("存在采样故障");
		}
		else if (overRange)
		{
			missing.Add("超量程");
		}
		else if (age > ActionPrecheck.MaxDataAgeMs)
		{
			missing.Add("无新鲜采样（数据年龄超时）");
		}

		// Covers a channel that passes the zero-calibration and stability checks but still gives
		// no zero code.
		if (currentZeroCode is null && zeroCalibrated && outputStable)
		{
			missing.Add("无法取得当前零点码");
		}

		int? expectedFullScaleCode = (currentZeroCode is { } zero && theorySpanValid)
			// 零点 + 理论跨度
			? zero + theorySpan
			: null;

		// 24 位有符号范围；越界时按 missing 阻断而非改成 ±极值
		if (expectedFullScaleCode is { } fs && (fs > MaxTheorySpanCodes || fs < -8_388_608))
		{
			// The upper limit reuses MaxTheorySpanCodes, which is the 24-bit signed maximum. An
			// out-of-range value is dropped and the plan is blocked rather than clamped.
			missing.Add($"预计满量程码 {fs} 超出 24 位有符号范围");
			expectedFullScaleCode = null;
		}

		var allowed = missing.Count == 0;
		var reason = allowed
			? ""
			: $"CH{channel} 无法执行无砝码量标：缺少/不满足 {string.Join("、", missing)}（状态 0x{status:X4}，年龄 {age}ms）";

		// The span is reported only when it is valid, but Missing is returned even when it is
		// empty.
		return new TheoreticalCalibrationPlan(
			channel,
			status,
			age,
			ratedLoad,
			sensitivity,
			zeroCalibrated,
			stable,
			currentZeroCode,
			theorySpanValid ? theorySpan : null,
			expectedFullScaleCode,
			allowed,
			reason,
			missing);
	}
}
