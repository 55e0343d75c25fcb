/*
 * Decides whether a calibration or tare command may be sent to one channel, using only that
 * channel's installed and enabled flags, status word and data age from the latest realtime block.
 * Evaluate always returns an ActionGate. A denial carries a reason prefixed by Deny with the
 * channel and its action-register base address. Callers can raise ActionPrecheckException with
 * that gate, so the reason becomes the exception message.
 */
using LANSARIA.Protocol;

namespace LANSARIA.Core;

/// <summary>动作门禁拒绝时抛出，携带门禁结论。</summary>
public sealed class ActionPrecheckException : IOException
{
    /// <summary>
    /// The gate's reason becomes the exception message, and the whole gate stays available for
    /// tracing through Trace.
    /// </summary>
    public ActionPrecheckException(ActionGate gate)
        : base(gate.ReasonZh)
    {
        Gate = gate;
    }

    public ActionGate Gate { get; }
}

/// <summary>
/// 单路动作门禁：以该路自身状态字与数据年龄判断，不受他路状态影响。
/// 失败时 ReasonZh 给出可读的中文原因与 CH 通道号。
/// </summary>
/// <remarks>
/// 状态字位：bit0=有新鲜采样、bit8=采样故障、bit9=超量程、bit12=已关闭。
/// </remarks>
public sealed record ActionGate(
    int Channel,
    ushort BaseAddress,
    ChannelAction Action,
    bool Allowed,
    string ReasonZh,
    ushort Status,
    ushort AgeMs,
    bool Installed,
    bool Enabled)
{
    /// <summary>运行排查快照：通道、动作寄存器基址、状态字、数据年龄、安装与启用标志。</summary>
    public string Trace =>
        $"action channel={Channel} base=0x{BaseAddress:X4} " +
        $"status=0x{Status:X4} age={AgeMs}ms " +
        $"installed={(Installed ? "true" : "false")} " +
        $"enabled={(Enabled ? "true" : "false")}";
}

public static class ActionPrecheck
{
    /// <summary>新鲜采样允许的最大数据年龄（毫秒）。</summary>
    public const ushort MaxDataAgeMs = 2000;

    /// <summary>仅“现场去皮”才要求读数稳定。</summary>
    public static bool RequiresStable(ChannelAction action) =>
        action is ChannelAction.Tare;

    /// <summary>按单路状态字与数据年龄判定该路动作是否可用。</summary>
    /// <param name="channel">通道号，用于选择该路基址与实时数据。</param>
    /// <param name="block">最近一次读到的实时块；不得为空。</param>
    /// <param name="action">拟执行的动作；现场去皮额外要求读数稳定。</param>
    /// <returns>
    /// 可用时 Allowed 为 true、ReasonZh 为空；不可用时 ReasonZh 为可读中文原因。永不返回 null。
    /// </returns>
    public static ActionGate Evaluate(int channel, RealtimeBlock block, ChannelAction action)
    {
        // A null block throws here, before any register or channel lookup.
        ArgumentNullException.ThrowIfNull(block);
        var baseAddress = RegisterMap.ChannelBase(channel);
        // The channel number indexes block.Channels directly. The same number also selects the
        // base address.
        var channelData = block.Channels[channel];
        var status = channelData.Status;
        var age = channelData.AgeMs;
        var installed = channelData.Installed;
        var enabled = channelData.Enabled;
        var label = ChannelActionText.Describe(action);

        // The checks run in a fixed order, and the first one that fails decides the reason. The
        // installed mask flag comes before the status word's own not-installed test, so each
        // source gets its own message.
        if (!installed)
        {
            return Deny($"该通道未安装（物理掩码未包含第 {channel} 路），无法{label}",
                channel, baseAddress, action, status, age, installed, enabled);
        }
        if (ChannelStatus.IsNotInstalled(status))
        {
            return Deny($"该通道未安装（状态字 0x{status:X4}），无法{label}",
                channel, baseAddress, action, status, age, installed, enabled);
        }
        if (!enabled)
        {
            return Deny($"该通道已禁用（启用掩码未置位第 {channel} 路），无法{label}",
                channel, baseAddress, action, status, age, installed, enabled);
        }
        // The status bits are tested in priority order: closed (bit12), fault (bit8), then
        // over-range (bit9). Status 0x0301 is reported as a sampling fault, not over-range.
        if ((status & ChannelStatus.ClosedBit) != 0)
        {
            return Deny($"该通道已关闭（状态字 0x{status:X4}，年龄 {age}ms），无法{label}",
                channel, baseAddress, action, status, age, installed, enabled);
        }
        if ((status & ChannelStatus.SamplingFaultBit) != 0)
        {
            return Deny($"该通道存在采样故障（状态字 0x{status:X4} 第 8 位，年龄 {age}ms），无法{label}",
                channel, baseAddress, action, status, age, installed, enabled);
        }
        if ((status & ChannelStatus.OverloadBit) != 0)
        {
            return Deny($"该通道超量程（状态字 0x{status:X4}，年龄 {age}ms），无法{label}",
                channel, baseAddress, action, status, age, installed, enabled);
        }
        // A sample is fresh only if bit0 is set and the age is at most MaxDataAgeMs. Age 2000
        // passes, while 2001 is denied even with bit0 set.
        if ((status & ChannelStatus.SamplingValidBit) == 0 || age > MaxDataAgeMs)
        {
            return Deny($"该通道无新鲜采样（状态字 0x{status:X4}，数据年龄 {age}ms），无法{label}",
                channel, baseAddress, action, status, age, installed, enabled);
        }
        // Stability is checked last and only for Tare, so any earlier denial takes precedence over
        // it.
        if (RequiresStable(action) && !ChannelStatus.IsStable(status, age))
        {
            return Deny(
                $"当前通道未稳定，无法{label}（状态 0x{status:X4}，年龄 {age}ms）",
                channel, baseAddress, action, status, age, installed, enabled);
        }

        // An allowed gate has an empty reason, and its snapshot fields are the same ones a denial
        // would carry.
        return new ActionGate(
            channel, baseAddress, action, true, string.Empty,
            status, age, installed, enabled);
    }

    private static ActionGate Deny(
        string reason,
        int channel,
        ushort baseAddress,
        ChannelAction action,
        ushort status,
        ushort age,
        bool installed,
        bool enabled)
    {
        // The reason is wrapped as "CH{channel}（动作寄存器基址 0x{base}）：{reason}，未发送动作命令", so every
        // denial names the channel, the base address in four hex digits, and the fact that no
        // command was sent.
        var fullReason =
            $"CH{channel}（动作寄存器基址 0x{baseAddress:X4}）：{reason}，未发送动作命令";
        return new ActionGate(
            channel, baseAddress, action, false, fullReason, status, age,
            installed, enabled);
    }
}

/// <summary>
/// Describe supplies the action label used in every denial reason. Unmapped values fall back to
/// their numeric code, so a reason is never blank.
/// </summary>
public static class ChannelActionText
{
    /// <summary>ChannelAction → UI / 提示文案映射。</summary>
    public static string Describe(ChannelAction action) => action switch
    {
        ChannelAction.ZeroCalibration => "零点标定",
        ChannelAction.SpanCalibration => "砝码量标",
        ChannelAction.Tare => "现场去皮",
        ChannelAction.ClearTare => "清皮",
        ChannelAction.RestoreChannelDefaults => "恢复本路默认",
        ChannelAction.TheoreticalCalibration => "无砝码量标",
        ChannelAction.ClearTrackingOffset => "清除追零偏置",
        _ => $"未知动作({(ushort)action})"
    };

    /// <summary>是否为支持的动作编码。</summary>
    public static bool IsSupported(ushort value) =>
        value is >= 1 and <= 6 or 8;
}

/// <summary>
/// Carries only a message and adds no gate data, unlike ActionPrecheckException.
/// </summary>
public sealed class ChannelActionException : IOException
{
    public ChannelActionException(string message)
        : base(message)
    {
    }
}
