/*
 * Holds one channel's live calibration reading; its flags come from Status bits, and stability
 * also depends on AgeMs.
 */
namespace LANSARIA.Core;

/// <summary>标定面板的单通道实时快照。</summary>
public sealed record CalibrationLiveRead(int Channel, int RawCode, ushort Status, ushort AgeMs,
    int GrossWeight = 0, int NetWeight = 0, int RunTare = 0)
{
    public bool SamplingValid => (Status & ChannelStatus.SamplingValidBit) != 0;

    public bool Stable => ChannelStatus.IsStable(Status, AgeMs);

    public bool ZeroCalibrated => (Status & ChannelStatus.ZeroValidBit) != 0;
}
