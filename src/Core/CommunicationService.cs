/*
 * Writes new communication settings (station, baud code, format code) through staged registers and
 * confirms them without ever resending a write. Apply first validates the target and snapshots the
 * current settings. It then writes the three staged words at 0x0010 and requires an exact
 * read-back. Next it writes 1 to 0x0013 and polls the status pair at 0x0014/0x0015 until it sees
 * success, failure, an unconfirmed state or the time budget running out. Exception code 6 at any
 * step becomes a Busy result instead of an error. All reads go through ReadWords, which checks the
 * word count and turns timeouts into IOException.
 */
using LANSARIA.Protocol;

namespace LANSARIA.Core;

/// <summary>
/// 通信参数（H0010～H0013）安全写流程：暂存预检（设备端 ModBusComm 规则）→ 写 H0010～H0012
/// → 回读校验（逐字精确）→ 单字写 H0013=1 应用 → 限时轮询 H0014（总线中断绝不重写）。
/// 成功判据为"先观察到保存中，随后 H0014=2 且 H0015=0"；
/// 宽限期内未观察到保存中、或超时仍未完成时，结果未确认（不推测旧 H0015）。
/// </summary>
public sealed class CommunicationService
{
    public const int DefaultPollIntervalMs = 25;
    public const int DefaultResultTimeoutMs = 4000;
    public const string AppliedMessage = "参数已保存，请手动重启模块（断电或按重置）后新通信参数生效；重启前仍用旧参数";
    public const string UnconfirmedStaleMessage = "未观察到保存中状态，无法确认本次保存已执行（可能是上一次的结果）。请重启模块后核对当前参数（H0016~H0018）。";
    public const string UnconfirmedTimeoutMessage = "保存结果未确认（超时）：未在等待时限内确认本次保存完成。请重启模块后核对当前参数（H0016~H0018）。";
    public const string BusyMessage = "设备正忙（保存中），请稍后重试（Modbus 异常 06）";

    /// <summary>空闲宽限期（毫秒）：开始轮询后超过本期仍未观察到保存中，即判"未确认"。</summary>
    public const int UnconfirmedGraceMs = 100;

    private readonly IModbusLink _link;
    private readonly int _pollIntervalMs;
    private readonly int _resultTimeoutMs;
    private readonly int _unconfirmedGraceMs;

    public CommunicationService(IModbusLink link, int pollIntervalMs = DefaultPollIntervalMs,
        int resultTimeoutMs = DefaultResultTimeoutMs, int unconfirmedGraceMs = UnconfirmedGraceMs)
    {
        ArgumentNullException.ThrowIfNull(link);
        _link = link;
        // Each interval is clamped to at least 1 ms, and the grace period is also capped at the
        // result timeout; for example, a grace of 500 with a timeout of 200 becomes 200.
        _pollIntervalMs = Math.Max(1, pollIntervalMs);
        _resultTimeoutMs = Math.Max(1, resultTimeoutMs);
        _unconfirmedGraceMs = Math.Max(1, Math.Min(unconfirmedGraceMs, _resultTimeoutMs));
    }

    /// <summary>读 H0010～H0012 暂存通信参数。</summary>
    public ModbusCommSettings ReadStaged(CancellationToken cancellationToken)
    {
        // The three words map in order to station, baud code and format code, the same order that
        // Encode writes.
        var words = ReadWords(RegisterMap.CommSettingsStart, RegisterMap.CommSettingWords, "暂存通信参数", cancellationToken);
        return new ModbusCommSettings(words[0], words[1], words[2]);
    }

    /// <summary>读 H0016～H0018 当前生效通信参数。</summary>
    public ModbusCommSettings ReadCurrent(CancellationToken cancellationToken)
    {
        var words = ReadWords(RegisterMap.CommCurrentStart, RegisterMap.CommSettingWords, "当前通信参数", cancellationToken);
        return new ModbusCommSettings(words[0], words[1], words[2]);
    }

    /// <summary>读 H0014/H0015 通信处理状态。</summary>
    public CommApplyProgress ReadProgress(CancellationToken cancellationToken)
    {
        // Word 0 is the status (0 idle, 1 saving, 2 done, 3 failed) and word 1 is the error code.
        var words = ReadWords(RegisterMap.CommApplyStatus, 2, "通信处理状态", cancellationToken);
        return new CommApplyProgress(words[0], words[1]);
    }

    private CommunicationApplyResult BusyResult(
        ModbusCommSettings previous, ModbusCommSettings target, string detail)
    {
        // A Busy result always reports writeIssued false and status/error 0, and it falls back to
        // previous if the current settings cannot be read.
        ModbusCommSettings current = TryReadCurrent(previous);
        return new CommunicationApplyResult(previous, target, current,
            false, 0, 0, CommApplyOutcome.Busy,
            BusyMessage + "（" + detail + "）");
    }

    /// <summary>
    /// 读当前参数用于结果对比；读取失败时回退为 fallback，不影响结果判定。
    /// </summary>
    private ModbusCommSettings TryReadCurrent(ModbusCommSettings fallback)
    {
        try
        {
            // This read uses CancellationToken.None, so the caller's cancellation does not stop
            // it, and any failure is swallowed by the catch below.
            return ReadCurrent(CancellationToken.None);
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    /// <summary>
    /// 读取指定字数并校验读得字数与预期一致。
    /// 读超时转为带"实际值未确认"语义的 IOException；其余协议异常原样传播。
    /// </summary>
    private ushort[] ReadWords(ushort address, ushort count, string what, CancellationToken cancellationToken)
    {
        ushort[] data;
        try
        {
            // Only the timeout is translated here; ModbusException, including code 6, reaches the
            // caller unchanged so Apply can map it to Busy.
            data = _link.Read(address, count, cancellationToken, TransactionKind.Command);
        }
        catch (LANSARIA.Protocol.ModbusTimeoutException ex)
        {
            throw new System.IO.IOException(what + "读取超时，实际值未确认", ex);
        }
        // A reply of the wrong length is rejected before any caller indexes words[0..count-1].
        if (data.Length != count)
        {
            throw new ModbusProtocolException(
                $"{what}长度异常：期望 {count} 字，实际 {data.Length} 字");
        }
        return data;
    }

    public CommunicationApplyResult Apply(ModbusCommSettings target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        target.Validate();                                   // 设备端 ModBusComm 预检先于任何写入

        // The fallback is the target itself, so if this read fails, previous equals target in the
        // result.
        ModbusCommSettings previous = TryReadCurrent(target);

        CommApplyProgress before;
        try
        {
            before = ReadProgress(cancellationToken);        // 预检：读忙标志作主要忙信号
        }
        catch (LANSARIA.Protocol.ModbusException ex) when (ex.Code == 6)
        {
            return BusyResult(previous, target, "读取 H0014");
        }
        // An earlier save still in progress is busy too: staging now would overwrite its words.
        if (before.InProgress)
        {
            return BusyResult(previous, target, "H0014=1 保存中");
        }
        // Encode yields the three staged words, which are sent together in one multi-register
        // write starting at 0x0010.
        ushort[] stagedWords = target.Encode();

        try
        {
            // A lost reply here throws instead of retrying, because the device may already hold
            // the new staged values.
            _link.Write(RegisterMap.CommSettingsStart, stagedWords, cancellationToken, TransactionKind.Command);
        }
        catch (LANSARIA.Protocol.ModbusException ex) when (ex.Code == 6)
        {
            return BusyResult(previous, target, "写 H0010～H0012");
        }
        catch (LANSARIA.Protocol.ModbusTimeoutException ex)
        {
            throw new System.IO.IOException("通信参数写入应答丢失；设备可能已保存，请重新读取确认，未自动重发", ex);
        }

        ModbusCommSettings stagedReadBack;
        try
        {
            stagedReadBack = ReadStaged(cancellationToken);
        }
        catch (LANSARIA.Protocol.ModbusException ex) when (ex.Code == 6)
        {
            return BusyResult(previous, target, "回读 H0010～H0012");
        }
        // Any difference from the target stops the flow before the apply command is sent, and the
        // exception message shows both triples.
        if (stagedReadBack != target)
        {
            throw new System.IO.IOException(
                $"通信参数回读不一致（H0010～H0012={stagedReadBack.Station}/{stagedReadBack.BaudCode}/{stagedReadBack.FormatCode}，" +
                $"期望 {target.Station}/{target.BaudCode}/{target.FormatCode}），未确认成功");
        }

        // This flag becomes false only when the reply to the apply command times out; polling
        // still continues, so a lost reply can still end as Saved.
        bool writeIssued = true;
        try
        {
            _link.WriteSingle(RegisterMap.CommApplyCommand, 1, cancellationToken, TransactionKind.Command);
        }
        catch (LANSARIA.Protocol.ModbusException ex) when (ex.Code == 6)
        {
            return BusyResult(previous, target, "写 H0013 应用命令");
        }
        catch (LANSARIA.Protocol.ModbusTimeoutException)
        {
            // 应用命令应答丢失：不重发，继续限时轮询确认保存结果
            writeIssued = false;
        }

        // Success requires status 1 to be seen first, because a 2 found before that may be left
        // over from an earlier save.
        bool observedInProgress = false;
        bool transientBusy = false;
        // latest starts from the pre-write status, so a timeout in which every poll hit code 6
        // reports that earlier status.
        CommApplyProgress latest = before;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The budget runs from the moment after the apply write and includes every delay.
        while (sw.ElapsedMilliseconds < _resultTimeoutMs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                latest = ReadProgress(cancellationToken);
                transientBusy = false;
            }
            catch (LANSARIA.Protocol.ModbusException ex) when (ex.Code == 6)
            {
                // 短暂 -06：状态未知，按轮询间隔重试，总预算不变。
                transientBusy = true;
                // Skipping the checks below means a code-6 reply never triggers the grace-period
                // verdict.
                _link.Delay(_pollIntervalMs, cancellationToken);
                continue;
            }

            // Status 1 only marks progress; the loop keeps polling until a terminal status
            // appears.
            if (latest.Status == 1)
            {
                // 观察到保存中：结果未知，继续等待完成状态。
                observedInProgress = true;
            }
            else if (latest.Status >= 4)
            {
                // Status values of 4 and above abort the whole Apply with a protocol exception.
                throw new ModbusProtocolException($"通信处理状态 {latest.Status} 非法（应为 0/1/2/3）");
            }
            else if (observedInProgress)
            {
                // 观察到保存中后：2+H0015=0 为成功，2+非0 与 3 均为失败；0 继续等待。
                ModbusCommSettings current = TryReadCurrent(previous);
                // Status 2 with error 0 is the only Saved outcome, and it is reachable only after
                // status 1 was seen.
                if (latest.Status == 2 && latest.ErrorCode == 0)
                {
                    return new CommunicationApplyResult(previous, target, current, writeIssued,
                        latest.Status, 0,
                        CommApplyOutcome.Saved, AppliedMessage);
                }

                // Status 2 with a nonzero error, or status 3, is a failure; status 0 after saving
                // falls through and keeps polling.
                if (latest.Status is 2 or 3)
                {
                    return new CommunicationApplyResult(previous, target, current, writeIssued,
                        latest.Status, latest.ErrorCode, CommApplyOutcome.Failed,
                        $"通信参数保存失败：{latest.ErrorText}（H0015={latest.ErrorCode}）");
                }
            }
            else if (sw.ElapsedMilliseconds >= _unconfirmedGraceMs)
            {
                // 空闲宽限期满仍未观察到保存中：H0014 可能是上一次的残留结果，
                // 不推测旧有 H0015，刷新当前值后报告未确认。
                ModbusCommSettings current = TryReadCurrent(previous);
                // This is reached only while status 1 has never been seen and the grace period has
                // passed; with a 25 ms interval and a 100 ms grace, about five polls happen first.
                return new CommunicationApplyResult(previous, target, current, writeIssued,
                    latest.Status, latest.ErrorCode, CommApplyOutcome.Unconfirmed,
                    UnconfirmedStaleMessage);
            }

            _link.Delay(_pollIntervalMs, cancellationToken);
        }

        ModbusCommSettings finalCurrent = TryReadCurrent(previous);
        // transientBusy is true only if the last poll before the budget ran out got code 6, so
        // Busy is reported instead of a timeout.
        if (transientBusy)
        {
            // 最后一次轮询仍为 -06：不报"超时"，归为 Busy。
            return BusyResult(previous, target, "轮询 H0014");
        }
        // The Unconfirmed result carries the last status that was read successfully, not a guessed
        // outcome.
        return new CommunicationApplyResult(previous, target, finalCurrent, writeIssued,
            latest.Status, latest.ErrorCode, CommApplyOutcome.Unconfirmed,
            UnconfirmedTimeoutMessage);
    }
}
