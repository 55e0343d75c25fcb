/*
 * Confirms that the device has written settings to flash by polling the save status register H000A
 * and the error code register H000B over the Modbus link. A status of 2 counts as success only
 * after the unsaved-channel mask H0007 is checked. Every poll goes through ReadStatus, which reads
 * both registers in a single transaction. WaitForAutoSave follows one channel for about a second
 * after an action, and SaveAll waits on the whole device. Begin and ReadProgress each take a
 * single snapshot for explicit retries.
 */
using System.Diagnostics;

namespace LANSARIA.Core;

/// <summary>动作后自动保存确认与全通道保存结果等待（设计 §89）：读 H000A（保存状态）、H000B（错误码）与 H0007（未保存通道掩码）。</summary>
public sealed class SaveService(IModbusLink link)
{
    private readonly IModbusLink _link = link ?? throw new ArgumentNullException(nameof(link));

    /// <summary>读 H000A+H000B，返回状态。</summary>
    public SaveProgress Begin(CancellationToken cancellationToken)
    {
        // Begin and ReadProgress do the same single read, and both always set the first field of
        // the result to true.
        var (status, errorCode) = ReadStatus(cancellationToken);
        return new SaveProgress(true, status, errorCode);
    }

    /// <summary>只读两寄存器快照，供超时后以及慢保存窗口显式重试读取状态。</summary>
    public SaveProgress ReadProgress(CancellationToken cancellationToken)
    {
        var (status, errorCode) = ReadStatus(cancellationToken);
        return new SaveProgress(true, status, errorCode);
    }

    private (ushort Status, ushort ErrorCode) ReadStatus(CancellationToken cancellationToken)
    {
        // Reads two consecutive words from 0x000A, so words[0] is the status and words[1] is the
        // error code. Any other reply length throws instead of being indexed.
        var words = _link.Read(Protocol.RegisterMap.AddressSaveStatus, 2, cancellationToken, TransactionKind.Command);
        if (words.Length != 2)
        {
            throw new Protocol.ModbusProtocolException(
                $"保存状态长度异常：期望 2 字，实际 {words.Length} 字");
        }

        return (words[0], words[1]);
    }

    /// <summary>等待动作后的自动保存：最长 1 秒轮询 H000A/H000B，H000A=2 且 H0007 中本通道位已清零才算成功；
    /// H000A=3 即保存失败。</summary>
    public SaveResult WaitForAutoSave(int channel, CancellationToken cancellationToken)
    {
        if (channel is < 0 or > 7) throw new ArgumentOutOfRangeException(nameof(channel), channel, "通道号必须是 0～7");
        // Channel n maps to bit n of H0007; for example, channel 3 gives 0x0008.
        var bit = (ushort)(1 << channel);
        var sw = Stopwatch.StartNew();
        // Becomes true once status 1 (saving) is seen, which separates a new save from a status 2
        // left over from an earlier one.
        var observedWindow = false;
        while (sw.Elapsed < TimeSpan.FromSeconds(1))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (status, errorCode) = ReadStatus(cancellationToken);
            if (status == 3)
            {
                throw new ChannelActionException(
                    $"保存失败：{Protocol.DeviceErrorText.Describe(errorCode)}（H000B={errorCode}）");
            }

            if (status == 1) observedWindow = true; // 正在保存
            if (status == 2)
            {
                var persisted = _link.Read(Protocol.RegisterMap.AddressUnsavedMask, 1, cancellationToken, TransactionKind.Command);
                // A short reply is treated as every bit set, so it can never pass as persisted.
                var mask = persisted.Length == 1 ? persisted[0] : (ushort)0xFFFF;
                if ((mask & bit) == 0) return new SaveResult(true, status, errorCode, mask);
                // 掩码仍含本通道且未观测到保存进行中：视为旧结果残留，超过 300 ms 即停止等待
                if (!observedWindow && sw.Elapsed > TimeSpan.FromMilliseconds(300)) break;
            }

            // With a 50 ms pause, the one-second window allows roughly twenty status polls, plus
            // any mask reads.
            _link.Delay(50, cancellationToken);
        }

        // 已观测到成功状态并确认掩码为 0 才会在循环内返回；走到这里只有两种情形，均附带一次最终核对
        var last = _link.Read(Protocol.RegisterMap.AddressUnsavedMask, 1, cancellationToken, TransactionKind.Command);
        // The loop ends either on the one-second timeout or on the 300 ms stale-result break. If
        // this channel's bit is still set, the error reports an unconfirmed flash write. If the
        // bit is clear, the plain timeout is thrown, because the loop never saw status 2 together
        // with a cleared bit.
        var finalMask = last.Length == 1 ? last[0] : (ushort)0xFFFF;
        if ((finalMask & bit) != 0)
        {
            throw new IOException($"标定已生效但尚未确认写入 Flash（H0007=0x{finalMask:X4} 该通位未清零），请点重试保存");
        }

        throw new TimeoutException("动作后自动保存等待超时（1 秒，未观测到 H000A=1→2 且 H0007 清位），请点重试保存");
    }

    /// <summary>全通道保存结果等待（设计 §75、§85）：轮询 H000A/H000B；H000A=2 时还须 H0007 未保存掩码为 0 才算成功，
    /// 等于 3 时按 H000B 报保存失败，0/1 继续等待，其他值视为协议异常。</summary>
    public SaveResult SaveAll(CancellationToken cancellationToken)
    {
        // 120 polls at 100 ms apart bound the wait to about 12 seconds of delay, plus the time
        // spent reading.
        for (var i = 0; i < DeviceTiming.MaxSavePolls; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (status, errorCode) = ReadStatus(cancellationToken);
            if (status == 3)
                throw new ChannelActionException("保存失败：" + Protocol.DeviceErrorText.Describe(errorCode));
            if (status == 2)
            {
                // 成功状态还须核对 H0007 未保存掩码为 0
                var remaining = _link.Read(Protocol.RegisterMap.AddressUnsavedMask, 1, cancellationToken, TransactionKind.Command);
                // Unlike WaitForAutoSave, this requires the whole mask, covering every channel, to
                // be zero, and a short reply also fails.
                if (remaining.Length != 1 || remaining[0] != 0)
                {
                    throw new IOException($"保存状态为成功，但未保存掩码 H0007=0x{(remaining.Length == 1 ? remaining[0] : 0):X4} 不为 0，不能确认保存成功");
                }
                return new SaveResult(true, status, errorCode, remaining[0]);
            }

            // H000A 超出 0..3：设备异常，不得视为成功
            if (status > 1)
                throw new Protocol.ModbusProtocolException($"保存状态值 {status} 非法（应为 0/1/2/3）");
            // Only statuses 0 and 1 reach this pause, since 2 and 3 return or throw above and
            // larger values throw as illegal.
            _link.Delay(DeviceTiming.PollIntervalMs, cancellationToken);
        }

        throw new TimeoutException("保存结果等待超时（1 秒）；请读取 H000A/H000B 核对");
    }
}
