namespace LANSARIA.Core;

/// <summary>
/// 一次通道参数写入的审计结果。
/// 主参数块用多字写，gapless 区用单字写，绝不混合使用 FC16 与 FC06。
/// </summary>
public sealed record ParameterWriteResult(
    ChannelParameters Previous,
    ChannelParameters Current,
    IReadOnlyList<string> ChangedFields,
    bool MainGroupWritten,
    bool AdvancedGroupWritten,
    bool RewroteUnchangedFields,
    string Summary,
    bool FilterGroupWritten = false);
