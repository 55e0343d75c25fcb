/*
 * Projects a realtime block and per-channel parameters into exactly eight display rows, one per
 * slot index. Each slot goes through ordered checks: disconnection, unknown authorization, missing
 * block, missing channel entry, uninstalled slot and missing parameters. Only after these are
 * weights formatted with the slot's decimals and unit. Every earlier case yields em-dash
 * placeholders with a status text.
 */
using System.Globalization;

namespace LANSARIA.Core;

/// <summary>单个驱动通道在前端卡片上的一行显示值。所有字符串都已最终格式化，禁止再做解析。</summary>
public sealed record ChannelDisplayRow(int Channel, string NetWeight, string Unit, string GrossWeight,
    string Tare, string RawCode, string Age, string Status, bool Installed, bool Enabled, bool Usable, bool Stable);

/// <summary>把驱动 RealtimeBlock + ChannelParameters 投影为 8 行卡片显示值。</summary>
public static class ChannelDisplay
{
    public const string EmptyText = "—";
    public const string DisconnectedText = "未连接";
    public const string AgeTimeoutText = "超时";
    // 已连接却拿不到授权/重量数据时，不能把通道显示为“正常 0 kg”。
    public const string AuthorizationUnknownText = "授权状态无法确认";
    public const string WaitingText = "等待数据";

    /// <summary>
    /// Build always returns this many rows, however many channels or parameters are supplied.
    /// </summary>
    public const int SlotCount = 8;

    /// <summary>connected=false 或 block=null 时不显示任何量产字段（断连陈旧值不得当真）。</summary>
    public static IReadOnlyList<ChannelDisplayRow> Build(
        bool connected,
        RealtimeBlock? block,
        IReadOnlyList<ChannelParameters>? parameters,
        ChannelDisplayMode mode = ChannelDisplayMode.Normal)
    {
        var rows = new List<ChannelDisplayRow>(SlotCount);
        for (var i = 0; i < SlotCount; i++)
        {
            // A disconnected link wins over every other state, so stale block data is never shown.
            if (!connected)
            {
                rows.Add(PlaceholderRow(i, DisconnectedText));
                continue;
            }

            if (mode == ChannelDisplayMode.AuthorizationUnknown)
            {
                rows.Add(PlaceholderRow(i, AuthorizationUnknownText));
                continue;
            }

            if (block is null)
            {
                rows.Add(PlaceholderRow(i, WaitingText));
                continue;
            }

            // A block with fewer than eight channels marks the missing slots as authorization
            // unknown; six channels leave slots 6 and 7 with that text.
            if (block.Channels.Count <= i)
            {
                rows.Add(PlaceholderRow(i, AuthorizationUnknownText));
                continue;
            }

            var realtime = block.Channels[i];
            var parameter = parameters is not null && i < parameters.Count ? parameters[i] : null;

            // 未安装的 slot：整行 —
            if (!realtime.Installed)
            {
                rows.Add(new ChannelDisplayRow(i, EmptyText, EmptyText, EmptyText, EmptyText, EmptyText,
                    EmptyText, "未安装", false, false, false, false));
                continue;
            }

            // Installed but without parameters, the row still shows age and driver status. Weights
            // stay blank because decimals and unit are unknown.
            if (parameter is null)
            {
                rows.Add(new ChannelDisplayRow(i, EmptyText, EmptyText, EmptyText, EmptyText, EmptyText,
                    FormatAge(realtime.AgeMs), realtime.StatusText, true, realtime.Enabled, false, false));
                continue;
            }

            var usable = realtime.WeightUsable;
            // Usable being false forces stable to false, whatever the status bit with value 4
            // says.
            var stable = usable && (realtime.Status & ChannelStatus.StableBit) != 0;
            var unit = WeightFormatter.UnitName(parameter.Unit);

            // Net, gross and tare share the parameter's decimals and unit. Raw code appears only
            // when RawUsable is set.
            rows.Add(new ChannelDisplayRow(
                i,
                WeightFormatter.Format(realtime.NetWeight, parameter.Decimals, parameter.Unit),
                unit,
                WeightFormatter.Format(realtime.GrossWeight, parameter.Decimals, parameter.Unit),
                WeightFormatter.Format(realtime.RunTare, parameter.Decimals, parameter.Unit),
                realtime.RawUsable ? realtime.RawCode.ToString(CultureInfo.InvariantCulture) : EmptyText,
                FormatAge(realtime.AgeMs),
                realtime.StatusText,
                true,
                realtime.Enabled,
                usable,
                stable));
        }

        return rows;
    }

    /// <summary>
    /// Placeholders report Installed, Enabled, Usable and Stable all false.
    /// </summary>
    private static ChannelDisplayRow PlaceholderRow(int channel, string status) =>
        new(channel, EmptyText, EmptyText, EmptyText, EmptyText, EmptyText, EmptyText, status, false, false, false, false);

    // 65535 为超时标记，不得按数值显示。
    private static string FormatAge(ushort age) => age == 65535
        ? AgeTimeoutText
        : age.ToString(CultureInfo.InvariantCulture);
}
