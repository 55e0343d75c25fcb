namespace LANSARIA.Core;

/// <summary>
/// Collects device timing limits in milliseconds. Poll counts come from dividing a timeout by the
/// poll interval, so 12000 ms at 100 ms gives 120 polls.
/// </summary>
public static class DeviceTiming
{
    public const int ResultTimeoutMs = 12000;
    public const int PollIntervalMs = 100;
    public const int MaxResultPolls = ResultTimeoutMs / PollIntervalMs;
    public const int SaveTimeoutMs = 12000;
    public const int MaxSavePolls = SaveTimeoutMs / PollIntervalMs;
    public const int CommReopenDelayMs = 300;
    public const int CommSwitchWaitMs = 1000;
}
