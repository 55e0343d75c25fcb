/*
 * Builds a channel snapshot from a single word block. The parameters are decoded with
 * ChannelParameters.Decode, and a copy of the words is kept as RawWords.
 */
namespace LANSARIA.Core;

/// <summary>
/// 一个采集通道某一时刻的完整快照：OEM 参数块 + 操作状态。
/// 永远同时保留类型化视图和原始字序列。
/// </summary>
public sealed record ChannelSnapshot(
    int Channel,
    ChannelParameters Parameters,
    ChannelOperationStatus? Operation,
    IReadOnlyList<ushort> RawWords)
{
    public static ChannelSnapshot Decode(int channel, ReadOnlySpan<ushort> words) =>
        new(
            Channel: channel,
            Parameters: ChannelParameters.Decode(words),
            Operation: null,
            RawWords: words.ToArray());
}
