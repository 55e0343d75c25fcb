/*
 * Records the result of a factory reset: one entry per channel, the outcome of the
 * communication-settings write, and the sampling-rate write with its readback.
 */
namespace LANSARIA.Core;

public sealed record FactoryResetChannelResult(
    int Channel,
    bool Success,
    ushort ErrorCode,
    string Message);

public sealed record FactoryResetCommunicationResult(
    bool Written,
    bool Confirmed,
    bool Unconfirmed,
    bool UsedGroupWrite,
    ushort Status,
    ushort ErrorCode,
    string Message);

public sealed record FactoryResetResult(
    int ChannelCount,
    IReadOnlyList<FactoryResetChannelResult> Channels,
    FactoryResetCommunicationResult Communication,
    bool SamplingRateWritten,
    ushort SamplingRateReadback,
    string Summary)
{
    /// <summary>
    /// Rebuilt on every access, so Success filters the channel list again each time it is read.
    /// </summary>
    public IReadOnlyList<int> FailedChannels
        => [.. Channels.Where(item => !item.Success).Select(item => item.Channel)];

    public int SuccessChannelCount
        => Channels.Count(item => item.Success);

    /// <summary>
    /// SamplingRateReadback plays no part here. An empty channel list has no failures, so success
    /// then rests on the other two flags.
    /// </summary>
    public bool Success
        => FailedChannels.Count == 0 &&
           Communication.Confirmed &&
           SamplingRateWritten;
}
