/*
 * Returns the module to its factory state: each channel restores its defaults (action 5), the
 * communication settings are staged as 1/115200/8N1 and applied, and the sampling rate is set back
 * to code 2 (320 Hz) and read back. A failed channel does not stop the others; the result records
 * each step.
 */
using LANSARIA.Protocol;

namespace LANSARIA.Core;

public sealed class FactoryResetService(IModbusLink link)
{
    /// <summary>出厂通信参数：站号 1、115200（编码 4）、8N1（编码 0）。</summary>
    private static readonly ModbusCommSettings FactoryComm = new(1, 4, 0);

    /// <summary>出厂采样率档位：2 = 320 Hz。</summary>
    private const ushort FactorySamplingRateCode = 2;

    public FactoryResetResult Execute(int channelCount, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(link);
        var actions = new ActionService(link, channelCount);
        var channels = new List<FactoryResetChannelResult>();
        for (var channel = 0; channel < channelCount; channel++)
        {
            progress?.Report($"CH{channel} 恢复默认参数…");
            try
            {
                var result = actions.Execute(channel, ChannelAction.RestoreChannelDefaults, cancellationToken);
                channels.Add(new FactoryResetChannelResult(channel, true, result.ErrorCode, result.Message));
            }
            catch (ChannelActionException ex)
            {
                // The module refused the action (status 3), so its error code is read back.
                var errorCode = link.Read(RegisterMap.OperationStatusAddress(channel), 2, cancellationToken)[1];
                channels.Add(new FactoryResetChannelResult(channel, false, errorCode, ex.Message));
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or ModbusException or ModbusProtocolException)
            {
                channels.Add(new FactoryResetChannelResult(channel, false, 0, ex.Message));
            }
        }

        progress?.Report("通信参数恢复 1/115200/8N1…");
        var communication = ResetCommunication(cancellationToken);

        progress?.Report("整机采样率恢复 320 Hz…");
        link.WriteSingle(RegisterMap.AddressSamplingRate, FactorySamplingRateCode, cancellationToken);
        var readback = link.Read(RegisterMap.AddressSamplingRate, 1, cancellationToken)[0];
        var samplingWritten = readback == FactorySamplingRateCode;

        var failed = channels.Count(item => !item.Success);
        var summary = failed == 0 && communication.Confirmed && samplingWritten
            ? $"成功：{channelCount} 路已恢复默认，通信参数已保存（重启模块后生效），采样率 320 Hz"
            : $"失败：通道失败 {failed} 路，通信参数{(communication.Confirmed ? "已保存" : "未确认")}，采样率{(samplingWritten ? "已恢复" : $"回读 {readback}")}";
        return new FactoryResetResult(channelCount, channels, communication, samplingWritten, readback, summary);
    }

    /// <summary>
    /// Stages the three words with FC06 one by one; a module that refuses FC06 there gets them as
    /// one FC16 group. Then the apply command runs and its status is polled until 2 or 3.
    /// </summary>
    private FactoryResetCommunicationResult ResetCommunication(CancellationToken cancellationToken)
    {
        var words = FactoryComm.Encode();
        var usedGroupWrite = false;
        var service = new CommunicationService(link);
        // An earlier save still in progress: staging now would overwrite its words.
        var before = service.ReadProgress(cancellationToken);
        if (before.InProgress)
        {
            return new FactoryResetCommunicationResult(false, false, true, false, before.Status, before.ErrorCode, CommunicationService.BusyMessage);
        }
        try
        {
            for (var index = 0; index < words.Length; index++)
            {
                link.WriteSingle((ushort)(RegisterMap.CommSettingsStart + index), words[index], cancellationToken);
            }
        }
        catch (ModbusException ex) when (ex.Code is 1 or 2)
        {
            usedGroupWrite = true;
            link.Write(RegisterMap.CommSettingsStart, words, cancellationToken);
        }

        if (service.ReadStaged(cancellationToken) != FactoryComm)
        {
            return new FactoryResetCommunicationResult(true, false, false, usedGroupWrite, 0, 0, "通信参数回读不一致，未应用");
        }

        link.WriteSingle(RegisterMap.CommApplyCommand, 1, cancellationToken);
        var observedInProgress = false;
        var progress = new CommApplyProgress(0, 0);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        while (stopwatch.ElapsedMilliseconds < CommunicationService.DefaultResultTimeoutMs)
        {
            progress = service.ReadProgress(cancellationToken);
            if (progress.InProgress) observedInProgress = true;
            else if (observedInProgress && (progress.Succeeded || progress.Failed)) break;
            link.Delay(CommunicationService.DefaultPollIntervalMs, cancellationToken);
        }

        var confirmed = observedInProgress && progress.Succeeded && progress.ErrorCode == 0;
        var unconfirmed = !confirmed && !progress.Failed;
        var message = confirmed ? CommunicationService.AppliedMessage
            : progress.Failed ? $"保存失败：{progress.ErrorText}"
            : CommunicationService.UnconfirmedTimeoutMessage;
        return new FactoryResetCommunicationResult(true, confirmed, unconfirmed, usedGroupWrite, progress.Status, progress.ErrorCode, message);
    }
}
