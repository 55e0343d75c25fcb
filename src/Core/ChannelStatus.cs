/*
 * Turns 16-bit channel and device status words into booleans and short display text. The usability
 * checks combine required bits, blocking fault bits and an age limit of 2000. Describe then
 * appends labels for flags that are reported independently of one another.
 */
namespace LANSARIA.Core;

/// <summary>
/// 通道运行状态的 bit 解码。
/// 空挂通道（bit15）为诊断状态，不进入测量与统计。
/// </summary>
public static class ChannelStatus
{
    /// <summary>bit0：采样有有效值（raw/净值可用）。</summary>
    public const ushort SamplingValidBit = 0x0001;

    /// <summary>bit1：重量有效（净值可用）。</summary>
    public const ushort WeightValidBit = 0x0002;

    /// <summary>bit2：稳定。</summary>
    public const ushort StableBit = 0x0004;

    /// <summary>bit8：采样故障。</summary>
    public const ushort SamplingFaultBit = 0x0100;

    /// <summary>bit9：超量程。</summary>
    public const ushort OverloadBit = 0x0200;

    /// <summary>bit10：未标定。</summary>
    public const ushort UncalibratedBit = 0x0400;

    /// <summary>bit12：本通道已关闭。</summary>
    public const ushort ClosedBit = 0x1000;

    /// <summary>bit14：零点有效。</summary>
    public const ushort ZeroValidBit = 0x4000;

    /// <summary>bit15：空挂通道，未安装，诊断状态。</summary>
    public const ushort HardwareNotConfigured = 0x8000;

    /// <summary>空挂通道回传的未安装状态值（bit15|bit12）。</summary>
    public const ushort NotInstalledStatus = 0x9000;

    /// <summary>
    /// Only bit15 is tested, so a not-installed status is recognised whether or not bit12 is also
    /// set.
    /// </summary>
    public static bool IsNotInstalled(ushort status) => (status & HardwareNotConfigured) != 0;

    /// <summary>
    /// Stability needs only a usable raw sample, not a usable weight, so an overloaded channel with
    /// bit2 set can still count as stable.
    /// </summary>
    public static bool IsStable(ushort status, ushort age) =>
        (status & StableBit) != 0 && RawUsable(status, age);

    /// <summary>重量可用 = bit0|bit1 且 bit8/bit9/bit15 清零 且 age≤2000ms。</summary>
    public static bool WeightUsable(ushort status, ushort age) =>
        (status & (WeightValidBit | SamplingValidBit)) == (WeightValidBit | SamplingValidBit) &&
        (status & (SamplingFaultBit | OverloadBit | HardwareNotConfigured)) == 0 &&
        age <= ActionPrecheck.MaxDataAgeMs;

    /// <summary>raw 可用 = bit0 且 bit8/bit15 清零 且 age≤2000ms（未标定也可用）。</summary>
    public static bool RawUsable(ushort status, ushort age) =>
        (status & SamplingValidBit) != 0 &&
        (status & (SamplingFaultBit | HardwareNotConfigured)) == 0 &&
        age <= ActionPrecheck.MaxDataAgeMs;

    /// <summary>一行可读描述（用于表格与扫描结果）。</summary>
    public static string Describe(ushort status, ushort age)
    {
        // A not-installed channel returns at once, so none of its other bits are described.
        if (IsNotInstalled(status))
        {
            return "未安装";
        }

        var parts = new List<string>();
        // A closed channel skips the sampling, overload and weight parts, but the flags from the
        // uncalibrated check onward are still appended.
        if ((status & ClosedBit) != 0)
        {
            parts.Add("已关闭");
        }
        else
        {
            if ((status & SamplingFaultBit) != 0)
            {
                parts.Add("采样故障");
            }
            else if (age > ActionPrecheck.MaxDataAgeMs || (status & SamplingValidBit) == 0)
            {
                parts.Add("无新鲜采样");
            }

            if ((status & OverloadBit) != 0)
            {
                parts.Add("超量程");
            }

            // Example: status 0x0003 with age 2001 gives 无新鲜采样 / 重量无效, because an age over 2000
            // fails both the freshness test and WeightUsable.
            parts.Add(WeightUsable(status, age)
                ? ((status & StableBit) != 0 ? "稳定" : "未稳定")
                : "重量无效");
        }

        if ((status & UncalibratedBit) != 0)
        {
            // With bit10 set, bit14 chooses between the two labels: a valid zero means only the
            // span step remains.
            parts.Add((status & ZeroValidBit) != 0 ? "待量程标定" : "未标定");
        }

        if ((status & 0x0080) != 0)
        {
            parts.Add("操作中");
        }

        if ((status & 0x0040) != 0)
        {
            parts.Add("已去皮");
        }

        if ((status & 0x0020) != 0)
        {
            parts.Add("追零补偿");
        }

        if ((status & 0x0010) != 0)
        {
            parts.Add("在零点");
        }

        if ((status & 0x0800) != 0)
        {
            parts.Add("参数存储故障");
        }

        if ((status & 0x2000) != 0)
        {
            parts.Add("未保存");
        }

        return parts.Count == 0 ? "正常" : string.Join(" / ", parts);
    }

    /// <summary>设备总状态的 bit 描述。</summary>
    public static string DescribeTotal(ushort totalStatus)
    {
        // Each of the low five bits adds its own label in a fixed order. A value of 0 yields 正常,
        // and higher bits are ignored.
        var parts = new List<string>();
        if ((totalStatus & 0x0001) != 0)
        {
            parts.Add("初始化中");
        }

        if ((totalStatus & 0x0002) != 0)
        {
            parts.Add("存在故障");
        }

        if ((totalStatus & 0x0004) != 0)
        {
            parts.Add("存在未标定通道");
        }

        if ((totalStatus & 0x0008) != 0)
        {
            parts.Add("保存失败");
        }

        if ((totalStatus & 0x0010) != 0)
        {
            parts.Add("保存中");
        }

        return parts.Count == 0 ? "正常" : string.Join(" / ", parts);
    }
}
