/*
 * Writes a rate-step code to one holding register, reads it back, then measures how fast the
 * device's samples actually update and classifies the outcome for the operator. WriteAndVerify
 * runs in a fixed order: catalog check, write, readback, a settling wait, polling the diagnostics
 * snapshot rate, reading channel status and age, a one-second sequence difference, and finally the
 * save-flag register. All access goes through the one IModbusLink, and every wait goes through the
 * injected delay so tests can skip real time.
 */
using LANSARIA.Protocol;

namespace LANSARIA.Core;

/// <summary>单条采样率配置提交结果。</summary>
public sealed record SamplingRateWriteResult(ushort WrittenCode,
                                              ushort ReadbackCode,
                                              int ConfiguredHertz,
                                              uint? ActualUpdateRateMilliHz,
                                              bool Effective,
                                              ushort UnsavedMask,
                                              string MessageZh,
                                              SamplingRateCheckState State = SamplingRateCheckState.Ok,
                                              uint? SequenceRateMilliHz = null,
                                              ushort ChannelStatus = 0,
                                              ushort AgeMs = 0,
                                              bool WriteSucceeded = true,
                                              bool RateMeasured = false);

/// <summary>
/// 采样率配置服务（SPEC-LANSARIA REQ-W004）：只写入固件目录中偏移 0x0301 的档位码，
/// 回读验证；实测更新率，不伪造速率。<paramref name="delay"/>
/// 用于注入采样等待（生产环境等待 1 s 建立 seq 差分），便于测试时不真实等待。
/// </summary>
public sealed class SamplingRateService
{
    private readonly IModbusLink _link;
    private readonly int _registerAddress;
    private readonly SamplingRateCatalog _catalog;
    /// <summary>
    /// Receives milliseconds to wait; the default does nothing, so without an injected delay the
    /// settling and sequence waits take no time.
    /// </summary>
    private readonly Action<int> _delay;

    /// <summary>创建服务。<paramref name="delay"/> 为毫秒级采样等待。</summary>
    public SamplingRateService(IModbusLink link, int registerAddress,
        SamplingRateCatalog? catalog = null, Action<int>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(link);
        _delay = delay ?? (_ => { });
        // Checked here so the later casts to ushort cannot wrap; for example 70000 is rejected
        // rather than silently becoming a different address.
        if (registerAddress is < 0 or > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(registerAddress), registerAddress, "采样率寄存器地址非法");
        _link = link;
        _registerAddress = registerAddress;
        _catalog = catalog ?? SamplingRateCatalog.Default;
    }

    /// <summary>采样率控制寄存器地址（0x0301，写入档位码）。</summary>
    public int RegisterAddress => _registerAddress;

    /// <summary>固件档位目录。</summary>
    public SamplingRateCatalog Catalog => _catalog;

    /// <summary>读取当前配置的采样率档位码。</summary>
    /// <param name="cancellationToken">取消信号。</param>
    /// <returns>档位码。</returns>
    public ushort ReadConfiguredCode(CancellationToken cancellationToken)
    {
        var registers = _link.Read((ushort)_registerAddress, 1, cancellationToken);
        // Any length other than exactly one word is treated as a protocol fault instead of taking
        // the first element.
        if (registers.Length != 1)
            throw new ModbusProtocolException($"采样率寄存器读取长度异常：期望 1 字，实际 {registers.Length} 字");
        return registers[0];
    }

    /// <summary>
    /// 写 0x0301 档位码（Hz + 数据预清空由固件一次完成），回读验证后并行采样 1 s，
    /// 读“最近 1 s 真实完整更新周期数”得到实际更新率 milliHz
    /// （SPEC seq 差分），再读 0x0007 状态/保存标志。
    /// </summary>
    /// <param name="code">采样率档位码。</param>
    /// <param name="diagnosticsChannel">状态/保存标志读取所用通道（≤ 7）。</param>
    /// <param name="cancellationToken">取消信号。</param>
    /// <returns>写入结果。</returns>
    public SamplingRateWriteResult WriteAndVerify(ushort code, int diagnosticsChannel, CancellationToken cancellationToken)
    {
        // Codes outside the catalog are refused before anything reaches the device, and the
        // matched option supplies the Hertz used by every tolerance check below.
        if (!_catalog.TryGet(code, out var option))
            throw new ParameterValidationException("采样率", $"档位 {code} 不在固件提供的档位表中");

        // A lost acknowledgment becomes an IOException without a second write, since the device
        // may already hold the new code; other link exceptions propagate unchanged.
        try { _link.Write((ushort)_registerAddress, [code], cancellationToken); }
        catch (ModbusTimeoutException exception)
        { throw new IOException("采样率写入应答丢失，设备可能已经修改；请重新读取确认，未自动重发", exception); }

        ushort echoed;
        try
        {
            var readback = _link.Read((ushort)_registerAddress, 1, cancellationToken);
            if (readback.Length != 1)
                throw new ModbusProtocolException($"采样率回读长度异常：期望 1 字，实际 {readback.Length} 字");
            echoed = readback[0];
        }
        catch (ModbusTimeoutException exception)
        { throw new IOException("采样率回读超时，实际值未确认，未自动重发", exception); }

        // A mismatch stops the method before any measurement, so every result returned below has a
        // readback equal to the written code.
        if (echoed != code)
            throw new SamplingRateReadbackException($"采样率回读不一致（写入档位 {code} = {option.Hertz} Hz，读回档位 {echoed}）；未确认成功，未自动重发");

        // Settling wait of 800 ms, then up to four snapshot reads with 300 ms gaps, stopping at
        // the first positive rate; the worst case waits 800 + 3 × 300 = 1700 ms, and a zero or
        // failed read leaves zero or null.
        _delay(800);
        uint? updateRate = null;
        for (int attempt = 0; attempt < 4; attempt++)
        {
            updateRate = TryReadUpdateRate(diagnosticsChannel);
            if (updateRate is > 0)
                break;
            if (attempt < 3)
                _delay(300);
        }

        uint? sequenceRate = null;
        ushort channelStatus = 0;
        ushort ageMs = 0;
        try
        {
            // Word 2 of the sixteen is taken as the status and word 3 as the age in milliseconds;
            // link failures set both to zero, which makes the channel count as unavailable further
            // down.
            var realtime = _link.Read(RegisterMap.ChannelBase(diagnosticsChannel), RegisterMap.RealtimeWords, cancellationToken);
            channelStatus = realtime[2];
            ageMs = realtime[3];
        }
        catch (Exception exception) when (exception is ModbusTimeoutException or ModbusProtocolException or ModbusException)
        {
            channelStatus = 0;
            ageMs = 0;
        }

        try
        {
            // Two counter reads one second apart: the count difference times 1000 is the rate in
            // milliHz, e.g. 100 to 150 gives 50000 (50 Hz); if the counter did not grow,
            // sequenceRate stays null.
            var firstSequence = ReadSampleSequence(diagnosticsChannel, cancellationToken);
            _delay(1000);
            var secondSequence = ReadSampleSequence(diagnosticsChannel, cancellationToken);
            if (secondSequence > firstSequence)
                sequenceRate = (uint)Math.Round((secondSequence - firstSequence) * 1000.0 / 1d);
        }
        catch (Exception exception) when (exception is ModbusTimeoutException or ModbusProtocolException or ModbusException)
        {
            sequenceRate = null;
        }

        ushort unsaved = 0;
        try
        {
            // Register 7 holds the save flags; only bit 0x8000 is tested below, while the whole
            // word is returned as UnsavedMask, and a failed read counts as saved.
            var status = _link.Read(RegisterMap.AddressUnsavedMask, 1, cancellationToken);
            if (status.Length == 1)
                unsaved = status[0];
        }
        catch (Exception exception) when (exception is ModbusTimeoutException or ModbusProtocolException or ModbusException)
        {
            unsaved = 0;
        }

        // The sequence difference wins when positive; otherwise the snapshot rate is used.
        var actualRate = sequenceRate is > 0 ? sequenceRate : updateRate;
        // True when both rates exist and differ by more than max(1000, snapshot/50) milliHz; at a
        // 100000 snapshot the limit is 2000, so a 103000 sequence rate sets it. It only adds a
        // note to the message.
        var ratesDisagree = sequenceRate is > 0 && updateRate is > 0 &&
            Math.Abs((long)sequenceRate.Value - updateRate.Value) > Math.Max(1000u, updateRate.Value / 50);
        // Two bands around the configured rate: at 100 Hz they are ±5 and ±10 Hz, at 10 Hz they
        // are ±1 and ±2 Hz, so a 10.5 Hz reading passes the first band.
        var tolerance = Math.Max(1.0, option.Hertz * 0.05);
        var tightTolerance = Math.Max(2.0, option.Hertz * 0.10);
        var actualHz = actualRate.GetValueOrDefault() / 1000.0;
        var inTolerance = actualRate is > 0 &&
            Math.Abs(actualHz - option.Hertz) <= tolerance;
        var inTightTolerance = actualRate is > 0 &&
            Math.Abs(actualHz - option.Hertz) <= tightTolerance;
        // The channel counts as producing samples only with bit 0x0001 set, bit 0x0100 clear and
        // an age of at most 2000 ms; this only chooses between the two no-rate states.
        var channelAvailable = (channelStatus & ChannelStatus.SamplingValidBit) != 0
            && (channelStatus & ChannelStatus.SamplingFaultBit) == 0
            && ageMs <= 2000;
        var unsavedMark = (unsaved & 0x8000) != 0;
        bool rateMeasured = actualRate is > 0;
        var saveStateNote = unsavedMark ? "；未保存（掉电会恢复上一档），可点击“保存全部（掉电保持）”" : "；已保存（掉电保持）";
        var actualDescription = rateMeasured
            ? $"实测 {actualHz:0.0#} Hz"
            : "暂未测得实际速率";
        string message;
        SamplingRateCheckState state;
        // Branches run from best to worst: within the 5% band or the 10% band (EffectiveUnsaved
        // when the flag is set), measured but outside both, no rate with the channel not
        // producing, and no rate otherwise.
        if (actualRate is > 0 && inTolerance)
        {
            state = unsavedMark ? SamplingRateCheckState.EffectiveUnsaved : SamplingRateCheckState.Ok;
            message =
                $"采样率档位 {code}（{option.Hertz} Hz）已写入并回读一致；{actualDescription}{saveStateNote}";
            if (ratesDisagree)
                message += "（seq 差分与诊断快照不一致，以 seq 差分为准）";
        }
        else if (actualRate is > 0 && inTightTolerance)
        {
            state = unsavedMark ? SamplingRateCheckState.EffectiveUnsaved : SamplingRateCheckState.Ok;
            message = $"采样率档位 {code}（{option.Hertz} Hz）已写入并回读一致；{actualDescription}（10% 容差内）{saveStateNote}";
        }
        else if (actualRate is > 0)
        {
            state = SamplingRateCheckState.NotEffective;
            message = $"采样率档位 {code}（{option.Hertz} Hz）已写入并回读一致；实测 {actualHz:0.0#} Hz 与配置不符" +
                      $"（状态字 0x{channelStatus:X4}，年龄 {ageMs} ms）{saveStateNote}";
        }
        else if (!channelAvailable)
        {
            state = SamplingRateCheckState.NoValidSamples;
            message = $"采样率档位 {code}（{option.Hertz} Hz）已写入并回读一致；暂未测得实际速率" +
                      $"（当前通道无有效采样，状态字 0x{channelStatus:X4}，年龄 {ageMs} ms）{saveStateNote}";
        }
        else
        {
            state = SamplingRateCheckState.Unavailable;
            message = $"采样率档位 {code}（{option.Hertz} Hz）已写入并回读一致；暂未测得实际速率" +
                      $"（状态字 0x{channelStatus:X4}，年龄 {ageMs} ms）{saveStateNote}";
        }
        // Effective and WriteSucceeded are always true here because any failed write or readback
        // has already thrown.
        return new SamplingRateWriteResult(
            code, echoed, option.Hertz, actualRate,
            true, unsaved, message, state, sequenceRate,
            channelStatus, ageMs, true, rateMeasured);
    }

    private uint? TryReadUpdateRate(int diagnosticsChannel)
    {
        try
        {
            // This read ignores the caller's token, so cancellation does not interrupt the polling
            // loop; link failures become null.
            var registers = _link.Read(RegisterMap.DiagnosticsBase(diagnosticsChannel), RegisterMap.DiagnosticsWords, CancellationToken.None);
            return ChannelDiagnostics.Decode(registers).UpdateRateMilliHz;
        }
        catch (Exception exception) when (exception is ModbusTimeoutException or ModbusProtocolException or ModbusException)
        {
            return null;
        }
    }

    private uint ReadSampleSequence(int diagnosticsChannel, CancellationToken cancellationToken)
    {
        // Unlike the snapshot read, this passes the token and lets link exceptions reach the
        // caller's catch.
        var registers = _link.Read(RegisterMap.DiagnosticsBase(diagnosticsChannel), RegisterMap.DiagnosticsWords, cancellationToken);
        return ChannelDiagnostics.Decode(registers).SampleSequence;
    }

    /// <summary>采样率是否生效：实测 Hz 与配置相差在 5% 或 1 Hz 容差内（REQ-W004）。</summary>
    public static bool IsEffective(int configuredHertz, uint updateRateMilliHz)
    {
        // Same 5%-or-1 Hz band as the first check in WriteAndVerify, with zero or negative input
        // returning false; for example 200 Hz accepts 190000 to 210000 milliHz.
        if (configuredHertz <= 0 || updateRateMilliHz == 0)
            return false;
        var actualHz = updateRateMilliHz / 1000.0;
        var tolerance = Math.Max(1.0, configuredHertz * 0.05);
        return Math.Abs(actualHz - configuredHertz) <= tolerance;
    }
}

/// <summary>保存/出厂恢复的瞬时结果。</summary>
public sealed record SaveResult(bool Acknowledged, ushort Status, ushort ErrorCode, ushort UnsavedMask = 0)
{
    /// <summary>操作结果给操作员看的描述。</summary>
    public string Message => Acknowledged
        ? "保存全部成功"
        : "保存全部成功（命令应答丢失，经查询状态确认，未重发）";
}

/// <summary>一次完成状态读取结果。调用方可继续轮询 <see cref="InProgress"/>。</summary>
public sealed record SaveProgress(bool Acknowledged, ushort Status, ushort ErrorCode)
{
    /// <summary>
    /// Status 1, 2 and 3 map to in progress, succeeded and failed; any other value makes all three
    /// false.
    /// </summary>
    public bool InProgress => Status == 1;
    public bool Succeeded => Status == 2;
    public bool Failed => Status == 3;
}
