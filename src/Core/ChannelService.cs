/*
 * Reads and writes one weighing channel's registers over an IModbusLink, and every operation first
 * checks the channel index against the count fixed at construction. Reads fetch the 22-word
 * parameter block, the 4-word operation status or the 8-word diagnostics, then pass the words to
 * the matching Decode. Writes validate the target and encode it back to 22 words. They send those
 * words in one write, then read the same range and require an exact word match. A lost write reply
 * becomes an IOException instead of a retry, because the device may already hold the new values.
 * Every link call is tagged TransactionKind.Command.
 */
using LANSARIA.Protocol;

namespace LANSARIA.Core;

/// <summary>
/// 称重通道操作。操作只修改目标通道的参数，绝不影响其他通道。
/// 写操作全部做“读旧 → 校验范围 → 写 → 回读确认”。
/// </summary>
public sealed class ChannelService
{
    private readonly IModbusLink _link;
    private readonly int _channelCount;

    /// <summary>设备固件是否提供独立的滤波档位寄存器（默认 true）。</summary>
    public bool FilterV4Supported { get; set; } = true;

    public ChannelService(IModbusLink link, int channelCount)
    {
        ArgumentNullException.ThrowIfNull(link);
        // Only channel counts of 1, 2, 4, 6 or 8 are accepted, so 0 or 3 throws here and
        // CheckChannel can rely on a positive count.
        if (channelCount is not (1 or 2 or 4 or 6 or 8))
        {
            throw new ArgumentOutOfRangeException(nameof(channelCount), channelCount, "通道数必须是 1/2/4/6/8");
        }

        _link = link;
        _channelCount = channelCount;
    }

    /// <summary>设备实际通道数。</summary>
    public int ChannelCount => _channelCount;

    /// <summary>读取通道快照（22 字参数块 + 运行状态）。</summary>
    public ChannelSnapshot ReadSnapshot(int channel, CancellationToken cancellationToken)
    {
        CheckChannel(channel);
        var baseAddress = RegisterMap.ChannelParameterBase(channel);
        var words = _link.Read(baseAddress, RegisterMap.ChannelParameterBlockWords, cancellationToken, TransactionKind.Command);
        // The parameter block and the status come from two separate reads, so a snapshot is not
        // one atomic sample. rawWords keeps the undecoded 22 words alongside the decoded
        // parameters.
        return new ChannelSnapshot(
            Channel: channel,
            Parameters: ChannelParameters.Decode(words),
            Operation: ReadOperationStatus(channel, cancellationToken),
            RawWords: words);
    }

    /// <summary>单独读取通道参数（22 字整块）。</summary>
    public ChannelParameters ReadParameters(int channel, CancellationToken cancellationToken)
    {
        CheckChannel(channel);
        var words = _link.Read(RegisterMap.ChannelParameterBase(channel), RegisterMap.ChannelParameterBlockWords, cancellationToken, TransactionKind.Command);
        return ChannelParameters.Decode(words);
    }

    /// <summary>读取通道运行状态（4 字）。</summary>
    public ChannelOperationStatus ReadOperationStatus(int channel, CancellationToken cancellationToken)
    {
        CheckChannel(channel);
        var words = _link.Read(RegisterMap.OperationStatusAddress(channel), 4, cancellationToken, TransactionKind.Command);
        return ChannelOperationStatus.Decode(words);
    }

    /// <summary>
    /// 写入通道参数：读旧 → 校验范围 → 22 字一次性写入 → 强制重读确认。
    /// </summary>
    public ParameterWriteResult WriteParameters(int channel, ChannelParameters target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        CheckChannel(channel);
        // Range checks run before any link traffic, so an invalid target throws without reading or
        // writing the device.
        target.Validate();

        var baseAddress = RegisterMap.ChannelParameterBase(channel);
        var previous = ReadParameters(channel, cancellationToken);

        // Both sides are compared in encoded form, so fields that encode to the same words count
        // as unchanged.
        var beforeWords = previous.EncodeParameterBlock();
        var afterWords = target.EncodeParameterBlock();
        // When the device already holds the target block, nothing is sent and the result reports
        // Saved false with an empty change list.
        if (beforeWords.AsSpan().SequenceEqual(afterWords))
        {
            return new ParameterWriteResult(
                Previous: previous,
                Current: previous,
                ChangedFields: [],
                MainGroupWritten: false,
                AdvancedGroupWritten: false,
                RewroteUnchangedFields: false,
                Summary: "参数无变化，未发送任何写入");
        }

        WriteGroupAndVerify(baseAddress, afterWords, "通道参数（+0x10 起 22 字）", cancellationToken);

        // A second, decoded read is compared after WriteGroupAndVerify's raw read-back, so the
        // block must also survive a Decode/Encode round trip to count as confirmed.
        var current = ReadParameters(channel, cancellationToken);
        if (!current.EncodeParameterBlock().AsSpan().SequenceEqual(afterWords))
        {
            throw new IOException("通道参数最终回读与写入值不一致，未确认成功（未自动重发）");
        }

        // Changes are described against target rather than current; at this point the two are
        // equal word for word.
        var changes = previous.DescribeChanges(target);
        return new ParameterWriteResult(
            Previous: previous,
            Current: current,
            ChangedFields: changes,
            MainGroupWritten: true,
            AdvancedGroupWritten: false,
            RewroteUnchangedFields: false,
            Summary: "通道参数已按 22 字整块写入并回读一致");
    }

    /// <summary>跳过“无变化不写”的比较，把目标 22 字参数块原样写回并回读确认。</summary>
    public ParameterWriteResult ForceWriteParameters(int channel, ChannelParameters target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);

        CheckChannel(channel);
        target.Validate();

        var baseAddress = RegisterMap.ChannelParameterBase(channel);
        // previous is read only to report it and its differences. Unlike WriteParameters, the
        // block is written even when it already matches.
        var previous = ReadParameters(channel, cancellationToken);
        var afterWords = target.EncodeParameterBlock();

        WriteGroupAndVerify(baseAddress, afterWords, "通道参数（+0x10 起 22 字，强制回写）", cancellationToken);

        var current = ReadParameters(channel, cancellationToken);
        if (!current.EncodeParameterBlock().AsSpan().SequenceEqual(afterWords))
        {
            throw new IOException("强制回写后通道参数回读不一致，未确认成功");
        }

        return new ParameterWriteResult(
            Previous: previous,
            Current: current,
            ChangedFields: previous.DescribeChanges(target),
            MainGroupWritten: true,
            AdvancedGroupWritten: false,
            RewroteUnchangedFields: true,
            Summary: "已强制回写 22 字参数块并回读一致");
    }

    /// <summary>
    /// 设置预置皮重：范围校验 → 整块写入 → 强制重读确认。
    /// </summary>
    public int SetPresetTare(int channel, int tareRaw, CancellationToken cancellationToken)
    {
        CheckChannel(channel);

        var current = ReadParameters(channel, cancellationToken);
        // The tare is checked against the values the device holds now: the channel must be enabled
        // and the tare must lie in 0..RatedLoad. For example, with RatedLoad 5000, a tare of 5000
        // is accepted while 5001 or -1 is rejected.
        if (!current.Enabled)
        {
            throw new ParameterValidationException("预置皮重", "本通道已关闭，不能设置预置皮重");
        }

        if (tareRaw < 0)
        {
            throw new ParameterValidationException("预置皮重", "不能为负");
        }

        if (current.RatedLoad <= 0)
        {
            throw new ParameterValidationException("预置皮重", "额定载荷未设置，请先设置额定载荷");
        }

        if (tareRaw > current.RatedLoad)
        {
            throw new ParameterValidationException("预置皮重", "不能大于额定载荷");
        }

        // Every other field keeps the value just read, so the whole 22-word block is rewritten
        // with the device's current settings plus the new tare.
        var target = current with { PresetTare = tareRaw };
        target.Validate();

        var baseAddress = RegisterMap.ChannelParameterBase(channel);
        var afterWords = target.EncodeParameterBlock();

        try
        {
            _link.Write(baseAddress, afterWords, cancellationToken, TransactionKind.Command);
        }
        catch (ModbusTimeoutException ex)
        {
            throw new IOException("预置皮重写入应答丢失，设备可能已经修改；请重新读取确认，未自动重发", ex);
        }

        // Unlike WriteParameters, there is no second decoded read here. The raw read-back must
        // match the block exactly, and the requested tareRaw is what gets returned.
        var readBack = ReadOrThrow(baseAddress, RegisterMap.ChannelParameterBlockWords, "预置皮重回读", cancellationToken);
        if (readBack.AsSpan().SequenceEqual(afterWords))
        {
            return tareRaw;
        }

        throw new IOException("预置皮重回读不一致；未确认成功，未自动重发");
    }

    /// <summary>读取通道诊断（8 字）。</summary>
    public ChannelDiagnostics ReadDiagnostics(int channel, CancellationToken cancellationToken)
    {
        CheckChannel(channel);
        var words = _link.Read(RegisterMap.DiagnosticsBase(channel), RegisterMap.DiagnosticsWords, cancellationToken, TransactionKind.Command);
        return ChannelDiagnostics.Decode(words);
    }

    /// <summary>
    /// Shared by both parameter writers, this does one multi-word write followed by a read of the
    /// same length from the same address. what prefixes every error text so the caller can tell
    /// which block failed.
    /// </summary>
    private void WriteGroupAndVerify(ushort address, ushort[] words, string what, CancellationToken cancellationToken)
    {
        try
        {
            _link.Write(address, words, cancellationToken, TransactionKind.Command);
        }
        catch (ModbusTimeoutException ex)
        {
            throw new IOException(what + "写入应答丢失，设备可能已经修改；请重新读取确认，未自动重发", ex);
        }

        var confirm = ReadOrThrow(address, (ushort)words.Length, what + "回读", cancellationToken);
        if (!confirm.AsSpan().SequenceEqual(words))
        {
            // The address is shown as four hex digits after H, for example H0010.
            throw new IOException($"{what}回读不一致（地址 H{address:X4}），未确认成功，未自动重发");
        }
    }

    /// <summary>
    /// Only ModbusTimeoutException is turned into an IOException; any other failure from the link
    /// propagates unchanged.
    /// </summary>
    private ushort[] ReadOrThrow(ushort address, ushort count, string what, CancellationToken cancellationToken)
    {
        try
        {
            return _link.Read(address, count, cancellationToken, TransactionKind.Command);
        }
        catch (ModbusTimeoutException ex)
        {
            throw new IOException(what + "超时，实际值未确认，未自动重发", ex);
        }
    }

    private void CheckChannel(int channel)
    {
        // Valid channels run from 0 to count-1, so with 4 channels the value 4 throws even though
        // it equals the channel count.
        if (channel < 0 || channel >= _channelCount)
        {
            throw new ArgumentOutOfRangeException(nameof(channel), channel, $"通道号必须是 0～{_channelCount - 1}（设备实际路数 {_channelCount}）");
        }
    }
}
