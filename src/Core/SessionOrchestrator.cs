/*
 * Defines the outcomes of applying communication settings, an injectable sleep, and session
 * connection states.
 */
namespace LANSARIA.Core;

public enum CommApplyOutcome
{
    Saved,
    Unconfirmed,
    Failed,
    Busy
}

public interface IDelay
{
    void Sleep(int milliseconds, CancellationToken cancellationToken);
}

public enum SessionConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting
}
