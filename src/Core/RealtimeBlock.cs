/*
 * Builds a picture of all eight channel slots from Modbus holding registers. It first tries one
 * contiguous read that holds eight words for each installed channel. If the device rejects that
 * read or times out, it instead reads sixteen words per installed channel. Both paths also read
 * three header words, which become the enabled mask, the unsaved mask and the total status. Slots
 * that are not installed get zero weights, status 0x9000 and age 0xFFFF, so every block holds
 * SlotCount entries indexed by slot. ChannelRealtime then asks ChannelStatus whether each
 * channel's values are usable and how to describe its status.
 */
using System.Diagnostics.CodeAnalysis;
using LANSARIA.Protocol;

namespace LANSARIA.Core;

/// <summary>
/// One channel's decoded values: Channel is the zero-based slot index, and the weights, tare and
/// raw count are signed 32-bit values built from pairs of words.
/// </summary>
public sealed record ChannelRealtime(
    int Channel,
    bool Installed,
    bool Enabled,
    int NetWeight,
    int GrossWeight,
    int RunTare,
    int RawCode,
    ushort Status,
    ushort AgeMs)
{
    /// <summary>
    /// A weight is usable only when the channel is installed and enabled and ChannelStatus accepts
    /// its status and age; the raw check skips the enabled test, so an installed but disabled
    /// channel can still report a usable raw count.
    /// </summary>
    public bool WeightUsable => Installed && Enabled && ChannelStatus.WeightUsable(Status, AgeMs);
    public bool RawUsable => Installed && ChannelStatus.RawUsable(Status, AgeMs);
    public string StatusText => ChannelStatus.Describe(Status, AgeMs);
}

public sealed record RealtimeBlock(IReadOnlyList<ChannelRealtime> Channels, ushort EnabledMask, ushort UnsavedMask, ushort TotalStatus)
{
    public const int SlotCount = 8;

    /// <summary>
    /// The snapshot's failure reason goes to snapshotFallback before the slower per-channel read,
    /// so callers can log why that path ran; exceptions that TryReadSnapshot does not catch
    /// propagate from here with no fallback.
    /// </summary>
    public static RealtimeBlock Read(IModbusLink link, DeviceIdentity identity, CancellationToken cancellationToken,
        TransactionKind kind = TransactionKind.Command, Action<string>? snapshotFallback = null)
    {
        if (TryReadSnapshot(link, identity, cancellationToken, kind, out var snapshot, out var error))
            return snapshot;
        snapshotFallback?.Invoke(error);
        return ReadByChannel(link, identity, cancellationToken, kind);
    }

    public static bool TryReadSnapshot(IModbusLink link, DeviceIdentity identity, CancellationToken cancellationToken,
        TransactionKind kind, out RealtimeBlock block, out string error)
    {
        ArgumentNullException.ThrowIfNull(link);
        ArgumentNullException.ThrowIfNull(identity);
        block = null!;
        error = "";
        var channels = identity.Channels;
        // The snapshot length is channels × 8 words, so the count must lie in 1..8; otherwise no
        // read is sent and the caller falls back.
        if (channels is < 1 or > SlotCount)
        {
            error = $"通道数异常（{channels}），不尝试快照";
            return false;
        }
        ushort[] words;
        try
        {
            // For 4 channels this reads 32 words starting at register 25. Only timeouts, I/O
            // errors and Modbus exception code 2 count as an unsupported snapshot; cancellation
            // and every other exception propagate.
            words = link.Read(RegisterMap.AddressRealtimeSnapshot, (ushort)(channels * RegisterMap.RealtimeSnapshotWordsPerChannel), cancellationToken, kind);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && IsSnapshotUnsupported(ex))
        {
            error = ex is ModbusException me ? $"快照读返回异常 0x{me.Code:X2}（{ex.Message}）" : $"{ex.GetType().Name}：{ex.Message}";
            return false;
        }
        // The header is read only after the snapshot succeeds, and an exception here is not
        // caught, so it reaches the caller without a fallback.
        var header = link.Read(RegisterMap.AddressEnabledMask, 3, cancellationToken, kind);
        block = DecodeSnapshot(words, channels, header[0], header[1], header[2], identity.PhysicalMask);
        return true;
    }

    /// <summary>快照不可用的判据（V2.3.0）：异常码 0x02 或响应超时。超时时功能码
    /// 常常就是请求的 0x17（响应帧过不了校验），此时若仍当作协议异常会被重试 +
    /// 掉线宽限吃掉而拿不到回退；与“仅识别 0x17”判据等价，反而稳。</summary>
    private static bool IsSnapshotUnsupported(Exception exception)
        => exception is TimeoutException or IOException
           || exception is ModbusException { Code: 2 };

    public static RealtimeBlock ReadByChannel(IModbusLink link, DeviceIdentity identity, CancellationToken cancellationToken,
        TransactionKind kind = TransactionKind.Command)
    {
        ArgumentNullException.ThrowIfNull(link);
        ArgumentNullException.ThrowIfNull(identity);
        var header = link.Read(RegisterMap.AddressEnabledMask, 3, cancellationToken, kind);
        var enabledMask = header[0];
        var channels = new List<ChannelRealtime>(SlotCount);
        for (var channel = 0; channel < SlotCount; channel++)
        {
            // A slot counts as installed only if its physical-mask bit is set and its index is
            // below identity.Channels; slots that are not installed get placeholder values and
            // cause no bus traffic.
            var installed = (identity.PhysicalMask & (1 << channel)) != 0 && channel < identity.Channels;
            var enabled = installed && (enabledMask & (1 << channel)) != 0;
            if (!installed)
            {
                channels.Add(new ChannelRealtime(channel, false, false, 0, 0, 0, 0,
                    ChannelStatus.NotInstalledStatus, 0xFFFF));
                continue;
            }
            // Each installed channel costs one 16-word read at its RegisterMap base, so a
            // four-channel device makes five reads in total, counting the header.
            var words = link.Read(RegisterMap.ChannelBase(channel), RegisterMap.RealtimeWords, cancellationToken, kind);
            channels.Add(DecodeChannel(channel, words, installed, enabled));
        }
        return new RealtimeBlock(channels, header[0], header[1], header[2]);
    }

    public static RealtimeBlock DecodeSnapshot(ReadOnlySpan<ushort> words, int channelsRead, ushort enabledMask,
        ushort unsavedMask, ushort totalStatus, ushort physicalMask)
    {
        // Exactly eight words per channel read are required, so channelsRead 3 needs 24 words; any
        // other length throws instead of being decoded partially.
        if (channelsRead is < 1 or > SlotCount)
            throw new ModbusProtocolException($"快照通道数异常：{channelsRead}");
        var expected = channelsRead * RegisterMap.RealtimeSnapshotWordsPerChannel;
        if (words.Length != expected)
            throw new ModbusProtocolException($"快照长度异常：期望 {expected} 字，实际 {words.Length} 字");

        var channels = new List<ChannelRealtime>(SlotCount);
        for (var channel = 0; channel < SlotCount; channel++)
        {
            var installed = channel < channelsRead && (physicalMask & (1 << channel)) != 0;
            var enabled = installed && (enabledMask & (1 << channel)) != 0;
            if (!installed)
            {
                channels.Add(new ChannelRealtime(channel, false, false, 0, 0, 0, 0,
                    ChannelStatus.NotInstalledStatus, 0xFFFF));
                continue;
            }
            // Each snapshot record holds net (2 words), status, age, gross (2 words) and raw (2
            // words). Run tare is not sent, so it is computed as gross minus net: gross 1500 and
            // net 1200 give 300.
            var i = channel * RegisterMap.RealtimeSnapshotWordsPerChannel;
            var net = WordCodec.ToI32(words[i], words[i + 1]);
            var status = words[i + 2];
            var age = words[i + 3];
            var gross = WordCodec.ToI32(words[i + 4], words[i + 5]);
            var raw = WordCodec.ToI32(words[i + 6], words[i + 7]);
            channels.Add(new ChannelRealtime(channel, true, enabled, net, gross, gross - net, raw, status, age));
        }
        return new RealtimeBlock(channels, enabledMask, unsavedMask, totalStatus);
    }

    /// <summary>
    /// The 16-word per-channel layout differs from the snapshot: net is in words 0–1, status in 2,
    /// age in 3, gross in 4–5, run tare in 6–7 and raw in 8–9. Words 10–15 are not used.
    /// </summary>
    public static ChannelRealtime DecodeChannel(int channel, ReadOnlySpan<ushort> words, bool installed, bool enabled)
    {
        if (words.Length < RegisterMap.RealtimeWords)
            throw new ModbusProtocolException($"通道实时块长度异常：期望 {RegisterMap.RealtimeWords} 字，实际 {words.Length} 字");
        return new ChannelRealtime(
            channel, installed, enabled,
            WordCodec.ToI32(words[0], words[1]),
            WordCodec.ToI32(words[4], words[5]),
            WordCodec.ToI32(words[6], words[7]),
            WordCodec.ToI32(words[8], words[9]),
            words[2], words[3]);
    }

    /// <summary>
    /// Decodes a contiguous 128-word block, 16 words per slot, for all eight slots. Here installed
    /// comes from the physical mask alone, enabled does not depend on installed, and every slot is
    /// decoded rather than given placeholders.
    /// </summary>
    public static RealtimeBlock Decode(ReadOnlySpan<ushort> words, ushort enabledMask, ushort unsavedMask, ushort totalStatus, ushort physicalMask)
    {
        if (words.Length != 128)
            throw new ModbusProtocolException($"连续实时块长度异常：期望 128 字，实际 {words.Length} 字");
        var channels = new List<ChannelRealtime>(SlotCount);
        for (var channel = 0; channel < SlotCount; channel++)
        {
            var installed = (physicalMask & (1 << channel)) != 0;
            var enabled = (enabledMask & (1 << channel)) != 0;
            channels.Add(DecodeChannel(channel, words.Slice(channel * 16), installed, enabled));
        }
        return new RealtimeBlock(channels, enabledMask, unsavedMask, totalStatus);
    }

    /// <summary>
    /// Indexes by slot number; every decode path here yields SlotCount entries, so indexes 0..7 are
    /// valid.
    /// </summary>
    public ChannelRealtime this[int channel] => Channels[channel];
}
