/*
 * Defines the state enums used by live monitoring: attachment, access level, channel actions,
 * display mode, disconnect causes, recording results and sampling-rate checks.
 */
namespace LANSARIA.Core;

public enum ActivationState
{
    Unknown,
    Attached
}

/// <summary>
/// IdentityOnly is 0 and Full is set explicitly to 2, so no member has the value 1.
/// </summary>
public enum BusinessAccess
{
    IdentityOnly,
    Full = 2
}

public enum ChannelAction : ushort
{
    /// <summary>
    /// Stored as ushort and numbered 1 through 6, then 8, so no member has the value 0 or 7.
    /// </summary>
    ZeroCalibration = 1,
    SpanCalibration,
    Tare,
    ClearTare,
    RestoreChannelDefaults,
    TheoreticalCalibration,
    ClearTrackingOffset = 8
}

public enum ChannelDisplayMode
{
    Normal,
    AuthorizationUnknown
}

public enum DisconnectKind
{
    Manual,
    NoResponse,
    Timeout,
    UsbRemoved,
    CommunicationError,
    Unexpected
}

public enum RecordAppendResult
{
    Appended,
    NotRecording,
    Full
}

public enum SamplingRateCheckState
{
    Ok,
    EffectiveUnsaved,
    NotEffective,
    NoValidSamples,
    Unavailable
}
