/*
 * Builds one checked register model from the embedded JSON resource and provides fixed address
 * arithmetic for the identity, communication and per-channel regions. Load runs once, through the
 * Default initializer. It checks the schema version, product identity, channel-block metadata and
 * supported channel counts, sorts the descriptors by address, and passes them to the constructor.
 * The constructor indexes the descriptors and matches anchor addresses against the offset
 * constants. The static address helpers use only the constants, so they agree with the loaded
 * descriptors only because that anchor check passed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace LANSARIA.Protocol
{
    public sealed class RegisterMap
    {
        public const string ResourceName = "LANSARIA.Protocol.registers.json";
        /// <summary>
        /// Load requires the resource's signature and protocol to equal these two values exactly,
        /// otherwise it throws.
        /// </summary>
        public const ushort ProductSignature = 0x5754;
        public const ushort ProductProtocol = 0x0301;

        public const ushort Model1Channel = 0x0101;
        public const ushort Model2Channels = 0x0201;
        public const ushort Model4Channels = 0x0401;
        public const ushort Model6Channels = 0x0601;
        public const ushort Model8Channels = 0x0801;
        public const ushort FirmwareVersionV2 = 0x0200;

        /// <summary>
        /// Identity words sit at 0x00–0x0B. IdentityWordCount equals CommSettingsStart, so the
        /// identity area fills 0x00–0x0F ahead of the communication block.
        /// </summary>
        public const ushort AddressProductSignature = 0x0000;
        public const ushort AddressModel = 0x0001;
        public const ushort AddressProtocol = 0x0002;
        public const ushort AddressChannelCount = 0x0003;
        public const ushort AddressFirmwareVersion = 0x0004;
        public const ushort AddressPhysicalMask = 0x0005;
        public const ushort AddressEnabledMask = 0x0006;
        public const ushort AddressUnsavedMask = 0x0007;
        public const ushort AddressTotalStatus = 0x0008;
        public const ushort AddressSamplingRate = 0x0009;
        public const ushort AddressSaveStatus = 0x000A;
        public const ushort AddressSaveError = 0x000B;
        public const ushort IdentityWordCount = 0x10;

        /// <summary>
        /// The three setting words occupy 0x10–0x12. The apply command follows at 0x13, its status
        /// and error at 0x14 and 0x15, and current settings start at 0x16; ValidateBlockLayout
        /// anchors each of these addresses.
        /// </summary>
        public const ushort CommSettingsStart = 0x10;
        public const ushort CommApplyCommand = 0x13;
        public const ushort CommApplyStatus = 0x14;
        public const ushort CommApplyError = 0x15;
        public const ushort CommCurrentStart = 0x16;
        public const ushort CommSettingWords = 0x3;

        /// <summary>
        /// Channel n's block starts at 0x64 + n × 0x40, but only its first FullBlockWords (0x30)
        /// are laid out. The offsets chain together: parameters at 0x10 + 0x12 end at preset tare
        /// 0x22, the 0x16-word parameter block ends at action 0x26, and diagnostics 0x28 + 0x08
        /// reach exactly 0x30.
        /// </summary>
        public const ushort ChannelBase0 = 0x0064;
        public const ushort ChannelBlockSize = 0x0040;
        public const ushort NetWeightOffset = 0x00;
        public const ushort ChannelStatusOffset = 0x02;
        public const ushort DataAgeOffset = 0x03;
        public const ushort GrossWeightOffset = 0x04;
        /// <summary>
        /// Net, gross, run tare and raw code leave a gap of one word after each, so each spans two
        /// registers. The anchors tie the low word to the lower address, matching WordCodec's
        /// argument order.
        /// </summary>
        public const ushort RunTareOffset = 0x06;
        public const ushort RawCodeOffset = 0x08;
        public const ushort OperationStatusOffset = 0x0A;
        public const ushort OperationErrorOffset = 0x0B;
        public const ushort LastActionOffset = 0x0C;
        public const ushort SequenceOffset = 0x0D;
        public const ushort RealtimeWords = 0x10;
        // 首屏通道行聚合快照。
        public const ushort AddressRealtimeSnapshot = 0x0019;
        /// <summary>
        /// Eight words for each of eight channels give 0x40, so the snapshot covers 0x19–0x58 and
        /// ends before channel 0's block at 0x64.
        /// </summary>
        public const ushort RealtimeSnapshotWordsPerChannel = 0x8;
        public const ushort RealtimeSnapshotWords = 0x40;
        public const ushort ChannelParameterOffset = 0x10;
        public const ushort ChannelParameterWords = 0x12;
        public const ushort ChannelParameterBlockWords = 0x16;
        public const ushort ChannelPresetTareOffset = 0x22;
        public const ushort ChannelCorrectionOffset = 0x24;
        public const ushort ChannelRateOffset = 0x25;
        public const ushort ChannelActionOffset = 0x26;
        public const ushort DiagnosticsOffset = 0x28;
        public const ushort DiagnosticsWords = 0x08;
        public const ushort FullBlockWords = 0x30;

        /// <summary>
        /// These offsets are relative to ChannelParameterBase, not to the channel block. Rated load
        /// and reference weight each leave a gap of one word, so each spans two registers.
        /// </summary>
        public const ushort ParameterUnitOffset = 0x0;
        public const ushort ParameterDecimalsOffset = 0x1;
        public const ushort ParameterDivisionOffset = 0x2;
        public const ushort ParameterRatedLoadOffset = 0x3;
        // 一等参数「参考重量」（单点按此校准）。
        public const ushort ParameterReferenceWeightOffset = 0x5;
        public const ushort ParameterSensitivityOffset = 0x7;
        public const ushort ParameterAverageOffset = 0x8;
        public const ushort ParameterTauOffset = 0x9;
        public const ushort ParameterStableRangeOffset = 0xA;
        public const ushort ParameterStableTimeOffset = 0xB;
        public const ushort ParameterTrackingEnabledOffset = 0xC;
        public const ushort ParameterTrackingRangeOffset = 0xD;
        public const ushort ParameterCreepEnabledOffset = 0xE;
        public const ushort ParameterCreepRangeOffset = 0xF;
        public const ushort ParameterCreepCountOffset = 0x10;
        // 一等参数「通道启用」。
        public const ushort ParameterEnabledOffset = 0x11;

        /// <summary>
        /// These offsets are relative to DiagnosticsBase. Sequence and update rate take two words
        /// each, with the low word first.
        /// </summary>
        public const ushort DiagnosticSequenceOffset = 0x0;
        public const ushort DiagnosticUpdateRateOffset = 0x2;
        public const ushort DiagnosticSamplingFaultOffset = 0x4;
        public const ushort DiagnosticCalibrationMethodOffset = 0x5;
        public const ushort DiagnosticTrackingOffsetOffset = 0x6;

        /// <summary>
        /// The correction register accepts 500–1500 and defaults to 1000.
        /// </summary>
        public const ushort CorrectionDefault = 1000;
        public const ushort CorrectionMin = 500;
        public const ushort CorrectionMax = 1500;
        public const ushort NotInstalledStatus = 0x9000;
        public const ushort MaintenanceVersion = 0x0100;
        public const ushort ServiceFrameErrors = 0x0620;
        /// <summary>
        /// Seven calibration words from 0x062A end at 0x0630, so the select register at 0x0631
        /// follows them directly.
        /// </summary>
        public const ushort ServiceCalibrationBase = 0x062A;
        public const ushort ServiceCalibrationWords = 0x0007;
        public const ushort ServiceCalibrationSelect = 0x0631;
        public const ushort ServiceStartupCount = 0x0643;
        public const ushort ServiceResetCause = 0x0644;

        /// <summary>
        /// Address index that the constructor builds once and never changes afterwards; Find,
        /// Contains, FindRange and the anchor checks all read it.
        /// </summary>
        private readonly Dictionary<int, RegisterDescriptor> _byAddress;

        /// <summary>
        /// Only Load calls this constructor, passing descriptors already sorted by address. The
        /// index must be filled before ValidateBlockLayout runs, because the anchor checks look
        /// descriptors up through Find.
        /// </summary>
        private RegisterMap(ushort signature, ushort protocol, IReadOnlyList<RegisterDescriptor> registers,
            int channelBlockBase, int channelBlockStride)
        {
            Signature = signature;
            Protocol = protocol;
            Registers = registers;
            ChannelBlockBase = channelBlockBase;
            ChannelBlockStride = channelBlockStride;
            _byAddress = new Dictionary<int, RegisterDescriptor>(registers.Count);
            foreach (RegisterDescriptor descriptor in registers)
            {
                // A repeated address stops construction instead of letting the later entry
                // silently replace the earlier one.
                if (!_byAddress.TryAdd(descriptor.Address, descriptor))
                {
                    throw new InvalidOperationException($"registers.json 地址重复：0x{descriptor.Address:X4}");
                }
            }

            ValidateBlockLayout();
        }

        public ushort Signature { get; }

        public ushort Protocol { get; }

        public IReadOnlyList<RegisterDescriptor> Registers { get; }

        public int Count => Registers.Count;

        public int ChannelBlockBase { get; }

        public int ChannelBlockStride { get; }

        /// <summary>
        /// Returns null for any address that has no descriptor, including addresses outside
        /// 0–0xFFFF.
        /// </summary>
        public RegisterDescriptor? Find(int address)
        {
            return _byAddress.GetValueOrDefault(address);
        }

        public bool Contains(int address)
        {
            return _byAddress.ContainsKey(address);
        }

        /// <summary>
        /// Walks every address in [start, start + count) and returns only the mapped ones in
        /// ascending order, so gaps are skipped and count = 0 yields an empty list. The sum is
        /// computed as long so that a large start cannot overflow past the 0x10000-word address
        /// space. Example: start 0x10, count 4 gives the descriptors at 0x10–0x13.
        /// </summary>
        public IReadOnlyList<RegisterDescriptor> FindRange(int start, int count)
        {
            if (count < 0 || (long)start + count > 0x10000)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            var result = new List<RegisterDescriptor>(count);
            for (int address = start; address < start + count; address++)
            {
                if (_byAddress.TryGetValue(address, out RegisterDescriptor? descriptor))
                {
                    result.Add(descriptor);
                }
            }

            return result;
        }

        /// <summary>
        /// Worked example: channel 2 gives 0x64 + 2 × 0x40 = 0xE4, and ChannelParameterBase(2) is
        /// 0xF4. The helpers below all go through this method, so they share its 0–7 channel check.
        /// </summary>
        public static ushort ChannelBase(int channel)
        {
            CheckChannel(channel);
            return (ushort)(ChannelBase0 + (channel * ChannelBlockSize));
        }

        public static ushort ChannelParameterBase(int channel)
        {
            return (ushort)(ChannelBase(channel) + ChannelParameterOffset);
        }

        public static ushort ChannelStatusAddress(int channel)
        {
            return (ushort)(ChannelBase(channel) + ChannelStatusOffset);
        }

        public static ushort OperationStatusAddress(int channel)
        {
            return (ushort)(ChannelBase(channel) + OperationStatusOffset);
        }

        public static ushort ActionAddress(int channel)
        {
            return (ushort)(ChannelBase(channel) + ChannelActionOffset);
        }

        public static ushort DiagnosticsBase(int channel)
        {
            return (ushort)(ChannelBase(channel) + DiagnosticsOffset);
        }

        /// <summary>
        /// This is the global sampling-rate word in the identity area; the per-channel rate sits at
        /// ChannelRateOffset inside each block.
        /// </summary>
        public static ushort SamplingRateAddress => AddressSamplingRate;

        /// <summary>
        /// Only 1, 2, 4, 6 and 8 channels map to a model; any other count throws.
        /// </summary>
        public static ushort ModelForChannels(int channels)
        {
            return channels switch
            {
                1 => Model1Channel,
                2 => Model2Channels,
                4 => Model4Channels,
                6 => Model6Channels,
                8 => Model8Channels,
                _ => throw new ArgumentOutOfRangeException(nameof(channels), channels, "通道数必须是 1/2/4/6/8"),
            };
        }

        /// <summary>
        /// Reverse of ModelForChannels, except that an unrecognised model returns 0 instead of
        /// throwing.
        /// </summary>
        public static int ChannelsForModel(ushort model)
        {
            return model switch
            {
                Model1Channel => 1,
                Model2Channels => 2,
                Model4Channels => 4,
                Model6Channels => 6,
                Model8Channels => 8,
                _ => 0,
            };
        }

        /// <summary>
        /// Sets the lowest n bits, for example 6 channels → 0x3F and 8 → 0xFF.
        /// </summary>
        public static ushort PhysicalMaskForChannels(int channels)
        {
            return channels switch
            {
                1 => 0x01,
                2 => 0x03,
                4 => 0x0F,
                6 => 0x3F,
                8 => 0xFF,
                _ => throw new ArgumentOutOfRangeException(nameof(channels), channels, "通道数必须是 1/2/4/6/8"),
            };
        }

        private static void CheckChannel(int channel)
        {
            // The range is always 0–7, whatever model is connected, so a single-channel device
            // still gets addresses for channels 1–7.
            if (channel is < 0 or > 7)
            {
                throw new ArgumentOutOfRangeException(nameof(channel), channel, "通道号必须是 0～7");
            }
        }

        private void ValidateBlockLayout()
        {
            // 块内偏移常量与数据源分立维护，须在此锁死一致，
            // 否则 registers.json 改布局会把参考重量一类一等参数静默写到错地址。
            if (ChannelBlockBase != ChannelBase0 || ChannelBlockStride != ChannelBlockSize)
            {
                throw new InvalidOperationException(
                    $"registers.json 通道块参数（base={ChannelBlockBase}, stride={ChannelBlockStride}）与代码常量不一致");
            }

            // ChannelBase0 is 100 (0x64), so these anchors check channel 0. For
            // example, the action command is expected at 100 + 0x26 = 138.
            Expect(ChannelBase0 + ChannelParameterOffset + ParameterUnitOffset, "0 单位");
            Expect(ChannelBase0 + ChannelParameterOffset + ParameterEnabledOffset, "0 通道启用");
            Expect(ChannelBase0 + ChannelPresetTareOffset, "0 预置皮重低字");
            Expect(ChannelBase0 + ChannelCorrectionOffset, "0 修正系数");
            Expect(ChannelBase0 + ChannelRateOffset, "0 采样速率");
            Expect(ChannelBase0 + ChannelActionOffset, "0 动作命令");
            Expect(ChannelBase0 + DiagnosticsOffset + DiagnosticSequenceOffset, "0 样本序号低字");
            Expect(ChannelBase0 + DiagnosticsOffset + DiagnosticUpdateRateOffset, "0 实际更新率低字");
            Expect(ChannelBase0 + OperationStatusOffset, "0 操作状态");
            Expect(ChannelBase0 + LastActionOffset, "0 最后动作");
            Expect(ChannelBase0 + SequenceOffset, "0 操作序号");
            // 100 + 0x10 − 1 = 115 is the last realtime word of channel 0.
            Expect(ChannelBase0 + RealtimeWords - 1, "0 保留");

            // 通信块（站号/波特率等）锁死：站号寄存器 = base+0、通信参数
            // 与状态字按三寄存器固定偏移排布。
            Expect(CommSettingsStart, "站号");
            Expect(CommApplyCommand, "应用通信参数");
            Expect(CommApplyStatus, "通信处理状态");
            Expect(CommApplyError, "通信错误码");
            Expect(CommCurrentStart, "当前站号");
            // 0x0253 = channel 7's base 0x224 + 0x2F, the final word of its 0x30-word block, so
            // this anchor checks the far end of the stride arithmetic.
            Expect(0x0253, "7 运行追零偏置高字");

            // The total register count is pinned as well, so adding or dropping entries without
            // changing the code fails at load time.
            if (Registers.Count != 612)
            {
                throw new InvalidOperationException($"registers.json 寄存器条数 {Registers.Count}，预期 612");
            }
        }

        /// <summary>
        /// Matches by ordinal name suffix only. A missing descriptor and a wrong name both throw,
        /// and the message reports the address in decimal and hex.
        /// </summary>
        private void Expect(int address, string suffix)
        {
            RegisterDescriptor? descriptor = Find(address);
            if (descriptor == null || !descriptor.Name.EndsWith(suffix, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"registers.json 锚点不符：地址 {address}（0x{address:X4}）应为“……{suffix}”，" +
                    $"实际“{descriptor?.Name ?? "<缺失>"}”；代码块内偏移常量与数据源不同步");
            }
        }

        /// <summary>
        /// Any failure here, whether a missing resource, a missing JSON property or a failed check,
        /// surfaces when Default is first initialised, wrapped in a TypeInitializationException.
        /// </summary>
        private static RegisterMap Load()
        {
            using Stream stream = typeof(RegisterMap).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException("缺少嵌入资源 " + ResourceName + "，无法加载寄存器模型");
            using JsonDocument document = JsonDocument.Parse(stream);
            JsonElement root = document.RootElement;

            JsonElement schemaVersionElement = root.GetProperty("schemaVersion");
            // Accepts the version as either a JSON string or a number. A null string falls back to
            // "0", which then fails the minimum-version check.
            decimal schemaVersion = schemaVersionElement.ValueKind == JsonValueKind.String
                ? decimal.Parse(schemaVersionElement.GetString() ?? "0", CultureInfo.InvariantCulture)
                : schemaVersionElement.GetDecimal();
            if (schemaVersion < 2)
            {
                throw new InvalidOperationException($"registers.json schemaVersion={schemaVersion}，V2.00 需要 >= 2");
            }

            // GetUInt16 throws if either value is not an integer in 0–65535.
            ushort signature = root.GetProperty("signature").GetUInt16();
            ushort protocol = root.GetProperty("protocol").GetUInt16();
            if (signature != ProductSignature || protocol != ProductProtocol)
            {
                throw new InvalidOperationException(
                    $"registers.json 产品身份异常：签名 0x{signature:X4}，协议 0x{protocol:X4}");
            }

            JsonElement layout = root.GetProperty("channelBlocks");
            int channelBlockBase = layout.GetProperty("base").GetInt32();
            int channelBlockStride = layout.GetProperty("stride").GetInt32();
            // The layout metadata must equal the code's offset constants. Base and stride are read
            // here, but they are only checked in ValidateBlockLayout.
            if (layout.GetProperty("realtime").GetInt32() != RealtimeWords
                || layout.GetProperty("fullBlock").GetInt32() != FullBlockWords
                || layout.GetProperty("paramStart").GetInt32() != ChannelParameterOffset
                || layout.GetProperty("paramWords").GetInt32() != ChannelParameterBlockWords
                || layout.GetProperty("actionOffset").GetInt32() != ChannelActionOffset
                || layout.GetProperty("diagOffset").GetInt32() != DiagnosticsOffset)
            {
                throw new InvalidOperationException("registers.json channelBlocks 元数据与代码块偏移常量不一致");
            }

            // 支持的路数只有 1/2/4/6/8。数据源的 channelCounts 必须一一对上，
            // 堵住数据源与运行时的静默漂移。
            JsonElement channelCounts = root.GetProperty("channelCounts");
            int[] supportedChannels = { 1, 2, 4, 6, 8 };
            var declaredChannels = new List<int>();
            foreach (JsonElement channelCount in channelCounts.EnumerateArray())
            {
                declaredChannels.Add(channelCount.GetInt32());
            }

            // The comparison is order-sensitive: [1,2,4,8,6] fails just like a missing or extra
            // count.
            bool channelSetMatches = declaredChannels.Count == supportedChannels.Length;
            for (int index = 0; channelSetMatches && index < supportedChannels.Length; index++)
            {
                channelSetMatches = declaredChannels[index] == supportedChannels[index];
            }

            if (!channelSetMatches)
            {
                throw new InvalidOperationException(
                    "registers.json channelCounts=[" + string.Join(",", declaredChannels)
                    + "] 与代码支持的路数 [1,2,4,6,8] 不一致");
            }

            var registers = new List<RegisterDescriptor>();
            foreach (JsonElement item in root.GetProperty("registers").EnumerateArray())
            {
                // JSON null for a text field becomes an empty string, except persistence, which
                // becomes "none".
                registers.Add(new RegisterDescriptor(
                    item.GetProperty("address").GetInt32(),
                    item.GetProperty("hex").GetString() ?? "",
                    item.GetProperty("name").GetString() ?? "",
                    item.GetProperty("type").GetString() ?? "",
                    item.GetProperty("access").GetString() ?? "",
                    item.GetProperty("default").GetString() ?? "",
                    item.GetProperty("persistence").GetString() ?? "none",
                    item.GetProperty("description").GetString() ?? ""));
            }

            // Sorting here keeps Registers in ascending address order whatever order the file
            // lists them in.
            registers.Sort((left, right) => left.Address.CompareTo(right.Address));
            return new RegisterMap(signature, protocol, registers, channelBlockBase, channelBlockStride);
        }

        /// <summary>
        /// Loaded once per process; every later access returns the same instance.
        /// </summary>
        public static RegisterMap Default { get; } = Load();
    }
}
