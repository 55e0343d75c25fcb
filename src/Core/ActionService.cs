/*
 * Runs single-word channel actions on the transmitter and confirms each one by polling that
 * channel's operation status. A batch first checks its input and snapshots every selected
 * channel's status. It then writes all action words and polls until each channel's sequence has
 * advanced by one with the matching last action. A lost write reply is never resent; the status
 * registers alone decide the outcome, so a dropped reply can still end in success.
 */
using LANSARIA.Protocol;

namespace LANSARIA.Core;

public sealed class ActionService
{
    private readonly IModbusLink _link;
    private readonly int _channelCount;

    public ActionService(IModbusLink link, int channelCount)
    {
        ArgumentNullException.ThrowIfNull(link);
        if (channelCount is not (1 or 2 or 4 or 6 or 8))
            throw new ArgumentOutOfRangeException(nameof(channelCount), channelCount, "通道数必须是 1/2/4/6/8");
        _link = link;
        _channelCount = channelCount;
    }

    public ActionResult Execute(int channel, ChannelAction action, CancellationToken cancellationToken)
    {
        CheckChannel(channel);
        // The batch gets an array as wide as the device with only this slot set, so every other
        // channel is skipped; an action of 0 makes the batch throw because nothing is selected.
        var actions = new ChannelAction?[_channelCount];
        actions[channel] = action;
        return ExecuteBatch(actions, cancellationToken).First(result => result.Channel == channel);
    }

    public IReadOnlyList<ActionResult> ExecuteBatch(IReadOnlyList<ChannelAction?> actions, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actions);
        if (actions.Count is > 8 or 0) throw new ParameterValidationException("动作命令", "通道数必须在 1～8 之间");
        if (actions.Count > _channelCount)
            throw new ParameterValidationException("动作命令", $"动作通道数 {actions.Count} 超过设备实际路数 {_channelCount}");

        var selected = new List<(int Channel, ushort Action)>();
        for (int channel = 0; channel < actions.Count; channel++)
        {
            var action = actions[channel];
            // Null and 0 both mean skip this channel.
            if (action is null || (ushort)action.Value == 0) continue;
            CheckChannel(channel);
            if (!ChannelActionText.IsSupported((ushort)action.Value))
                throw new ParameterValidationException("动作命令", $"CH{channel} 动作值 {(ushort)action.Value} 非法（只允许 1/2/3/4/5/6/8，0=跳过）");
            selected.Add((channel, (ushort)action.Value));
        }
        if (selected.Count == 0) throw new ParameterValidationException("动作命令", "未选择任何通道动作，未发送");

        var before = new Dictionary<int, ChannelOperationStatus>();
        var expectedSequence = new Dictionary<int, ushort>();
        foreach (var item in selected)
        {
            var status = ReadStatus(item.Channel, cancellationToken);
            // Status 1 means the channel is still busy, and starting now would make the sequence
            // snapshot useless for matching.
            if (status.Status == 1) throw new IOException($"CH{item.Channel} 正在执行操作，请等待完成后再试");
            before[item.Channel] = status;
            // The expected sequence wraps around: a snapshot of 65535 expects 0.
            expectedSequence[item.Channel] = unchecked((ushort)(status.Sequence + 1));
        }

        var acknowledged = new Dictionary<int, bool>();
        foreach (var item in selected)
        {
            try
            {
                _link.WriteSingle(RegisterMap.ActionAddress(item.Channel), item.Action, cancellationToken, TransactionKind.Command);
                acknowledged[item.Channel] = true;
            }
            catch (ModbusTimeoutException)
            {
                // A timed-out write may still have reached the device, so it is only marked
                // unacknowledged and polling decides the result; any other write exception aborts
                // the batch.
                acknowledged[item.Channel] = false;
            }
        }

        var completed = new Dictionary<int, ActionResult>();
        // At most 120 rounds with a 100 ms delay between incomplete rounds, about 12 s plus read
        // time.
        for (int attempts = 0; attempts < DeviceTiming.MaxResultPolls && completed.Count < selected.Count; attempts++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var item in selected)
            {
                if (completed.ContainsKey(item.Channel)) continue;
                var status = ReadStatus(item.Channel, cancellationToken);
                // On a match, status 2 completes the channel and status 3 aborts the whole batch,
                // even if other channels already completed; any other status keeps waiting.
                if (status.Sequence == expectedSequence[item.Channel] && status.LastAction == item.Action)
                {
                    if (status.Status == 2)
                    {
                        completed[item.Channel] = new ActionResult(item.Channel, (ChannelAction)item.Action, acknowledged[item.Channel], status.Sequence, status.ErrorCode);
                    }
                    else if (status.Status == 3)
                    {
                        throw new ChannelActionException($"{ChannelActionText.Describe((ChannelAction)item.Action)}失败（CH{item.Channel}）：{DeviceErrorText.Describe(status.ErrorCode)}");
                    }
                }
                else if (status.Sequence != before[item.Channel].Sequence)
                {
                    // Reached when the sequence moved but not to the expected value, or moved to
                    // it with a different last action; an unchanged sequence just keeps waiting.
                    throw new IOException($"CH{item.Channel} 操作序号发生其他变化（{before[item.Channel].Sequence} → {status.Sequence}，" +
                        $"最后动作 {status.LastAction}），本次结果未确认，未自动重发");
                }
            }
            if (completed.Count < selected.Count) _link.Delay(DeviceTiming.PollIntervalMs, cancellationToken);
        }
        if (completed.Count < selected.Count)
        {
            var missing = string.Join("、", selected.Select(item => item.Channel).Where(channel => !completed.ContainsKey(channel)).Select(channel => $"CH{channel}"));
            // Any unacknowledged write in the batch, not only among the missing channels, turns
            // the timeout into a lost-reply error.
            if (acknowledged.Values.Any(value => !value))
                throw new ModbusTimeoutException($"动作命令应答丢失且未确认执行结果（{missing}）；未自动重发，请读取操作状态核对");
            throw new TimeoutException($"动作结果等待超时（{missing}）；未自动重发，请读取操作状态核对");
        }
        // Results come back in ascending channel order, the order in which channels were selected.
        return selected.Select(item => completed[item.Channel]).ToList();
    }

    /// <summary>
    /// Reads four registers from the channel's status block and decodes them.
    /// </summary>
    private ChannelOperationStatus ReadStatus(int channel, CancellationToken cancellationToken) =>
        ChannelOperationStatus.Decode(_link.Read(RegisterMap.OperationStatusAddress(channel), 4, cancellationToken, TransactionKind.Command));

    private void CheckChannel(int channel)
    {
        if (channel < 0 || channel >= _channelCount)
            throw new ArgumentOutOfRangeException(nameof(channel), channel, $"通道号必须是 0～{_channelCount - 1}（设备实际路数 {_channelCount}）");
    }
}
