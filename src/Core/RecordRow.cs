/*
 * Describes one exported weight reading and renders it as a header and field strings in the
 * invariant culture, so numbers and times don't follow the PC's locale. The header order matches
 * the field order.
 */
using System.Globalization;

namespace LANSARIA.Core;

/// <summary>导出行 = 读取序号 + 采集遥测字段（设计 §97）。</summary>
public sealed record RecordRow(
    long ReadSequence,
    DateTimeOffset Timestamp,
    byte Station,
    int Channel,
    string Unit,
    string GrossWeight,
    string NetWeight,
    string TareWeight,
    int RawCode,
    bool Valid,
    ushort AgeMs,
    ushort StatusWord)
{
    public static readonly string[] Header =
    [
        "读取序号", "时间(带时区)", "站号", "通道", "单位",
        "毛重", "净重", "皮重", "原始码", "是否有效", "数据年龄(ms)", "状态字",
    ];

    /// <summary>
    /// The timestamp keeps milliseconds and the UTC offset, and the channel is prefixed with CH.
    /// The status word becomes four uppercase hex digits after H, so 26 gives H001A. The fields are
    /// returned unescaped.
    /// </summary>
    public IReadOnlyList<string> ToFields() =>
    [
        ReadSequence.ToString(CultureInfo.InvariantCulture),
        Timestamp.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture),
        Station.ToString(CultureInfo.InvariantCulture),
        "CH" + Channel.ToString(CultureInfo.InvariantCulture),
        Unit, GrossWeight, NetWeight, TareWeight,
        RawCode.ToString(CultureInfo.InvariantCulture),
        Valid ? "是" : "否",
        AgeMs.ToString(CultureInfo.InvariantCulture),
        "H" + StatusWord.ToString("X4", CultureInfo.InvariantCulture),
    ];
}
