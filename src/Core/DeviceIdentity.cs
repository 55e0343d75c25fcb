/*
 * Reads the device identity block (registers 0x0000 to 0x000F) in one 16-word read and writes
 * nothing. It checks, in this order, the signature, the protocol number, the firmware major
 * version, the channel count, the model-to-channel mapping and the physical channel mask. The
 * first failed check throws DeviceMismatchException, which derives from IOException, so handlers
 * for IO errors also catch identity mismatches. Only a fully checked block becomes a
 * DeviceIdentity record, whose derived properties supply the access level and the display text.
 */
using LANSARIA.Protocol;

namespace LANSARIA.Core;

// 只读读取结构化设备身份（H0000～H000F，16 字一次读），不写任何寄存器。
// 校验：H0000=产品签名、H0002=协议号 0x0301、H0004 主版本号=2、
// H0003 路数与 H0001 型号及 H0005 物理通道掩码一致，否则连接失败。
public sealed record DeviceIdentity(
    ushort Signature,       // H0000 产品签名
    ushort Model,           // H0001 型号
    ushort Protocol,        // H0002 协议号 0x0301
    int Channels,           // H0003 路数 1/2/4/6/8
    ushort FirmwareVersion, // H0004 固件版本（高字节为主版本号，要求 2）
    ushort PhysicalMask,    // H0005 设备物理通道位掩码
    ushort EnabledMask,     // H0006 已启用通道位图
    ushort UnsavedMask,     // H0007 通道未保存位图
    ushort TotalStatus,     // H0008 总通信状态
    ushort SamplingRatePreset, // H0009 全局共用采样频率索引
    ushort SaveStatus,      // H000A 保存状态：0 空闲/1 保存中/2 成功/3 保存失败
    ushort SaveError,       // H000B 错误码
    string Note             // 维护备注
)
{
    /// <summary>
    /// Argument {0} is the device protocol and {1} is the expected one, each shown as four hex
    /// digits.
    /// </summary>
    public const string ProtocolWarningFormat = "设备协议号为 0x{0:X4}，与本软件预期 0x{1:X4}不同，请升级至支持协议 0x0301 的 2.x 固件。";

    /// <summary>
    /// This uses the same channel set that Read enforces, so a record built by Read is always
    /// provisioned; only a record constructed directly can fail this test.
    /// </summary>
    public bool IsProvisioned =>
        Channels is 1 or 2 or 4 or 6 or 8;

    public bool ProtocolCompatible => Protocol == 0x0301;

    public string ProtocolWarning =>
        ProtocolCompatible
            ? ""
            : string.Format(ProtocolWarningFormat, Protocol, (ushort)0x0301);

    /// <summary>
    /// Every provisioned identity gets Full access, so the three capability flags below are always
    /// equal.
    /// </summary>
    public BusinessAccess Access =>
        !IsProvisioned
            ? BusinessAccess.IdentityOnly
            : BusinessAccess.Full;

    public bool CanWriteBusiness => Access == BusinessAccess.Full;
    public bool CanPollRealtime => CanWriteBusiness;
    public bool CanUseBusiness => CanWriteBusiness;
    public ActivationState Activation =>
        !IsProvisioned
            ? ActivationState.Unknown
            : ActivationState.Attached;

    // --- UI 展示文本 ---
    public string AccessText =>
        !IsProvisioned ? "身份不可识别"
        : "业务可读写";

    public string ModelName => Channels switch
    {
        1 => "MS-1WT",
        2 => "MS-2WT",
        4 => "MS-4WT",
        6 => "MS-6WT",
        8 => "MS-8WT",
        _ => "未定型",
    };
    // 高字节为主版本号，低字节为次版本号
    public string FirmwareText => $"{FirmwareVersion >> 8}.{FirmwareVersion & 0xFF:D2}";
    /// <summary>
    /// This text is the same as AccessText and depends only on IsProvisioned.
    /// </summary>
    public string ActivationText =>
        !IsProvisioned ? "身份不可识别"
        : "业务可读写";
    /// <summary>
    /// These three values are fixed and are not read from the device.
    /// </summary>
    public string UidDisplay => "—";
    public ushort HardwareVersion => 0;
    public uint KeyId => 0;
    public string MaintenanceNote => Note;
    /// <summary>
    /// An index missing from the default catalog is shown as its raw number instead of a frequency.
    /// </summary>
    public string SamplingRateText =>
        SamplingRateCatalog.Default.TryGet(SamplingRatePreset, out var option)
            ? $"{option.Hertz} Hz"
            : $"未知档位 {SamplingRatePreset}";
    /// <summary>
    /// Status values above 3 are shown as unknown together with their raw value.
    /// </summary>
    public string SaveStatusText => SaveStatus switch
    {
        0 => "空闲",
        1 => "保存中",
        2 => "保存成功",
        3 => $"保存失败（错误码 {SaveError}）",
        _ => $"未知({SaveStatus})",
    };

    /// <summary>设备只读身份核对：仅核对系列特征字段，不能证明整机量产验收。</summary>
    public static DeviceIdentity Read(IModbusLink link, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(link);

        // H0000～H000F 一次读 16 字
        var w = link.Read(0x0000, (ushort)16, cancellationToken, TransactionKind.Command);
        // A short or long reply is rejected before the fixed indexes 0 to 11 below are used.
        if (w.Length != 16)
        {
            throw new ModbusProtocolException(
                $"产品身份读取长度异常：期望 16 个字，实际 {w.Length} 个");
        }

        // Only the exact signature value 0x5754 is accepted, and no other register is checked
        // before it.
        if (w[0] != 0x5754)
        {
            throw new DeviceMismatchException(
                $"设备产品签名 0x{w[0]:X4} 不是 LANSARIA 标准系列" +
                $"（应为 H5754/22356），已停止操作");
        }

        var protocol = w[2];
        if (protocol != 0x0301)
        {
            // Protocols 0x0200 and 0x0201 get the older-protocol hint, and every other mismatch
            // gets the generic one.
            string hint = protocol is 0x0200 or 0x0201
                ? "设备为 V1.x 旧协议（402 表），本软件需要支持协议 0x0301 的 2.x 固件，请升级固件"
                : "未知协议号，本软件需要支持协议 0x0301 的 2.x 固件";
            throw new DeviceMismatchException(
                $"固件版本不匹配：设备协议号 0x{protocol:X4}；{hint}");
        }

        // 主版本号：H0004 高字节须为 2
        var fw = w[4];
        // The high byte is the major version; for example, 0x0203 gives 2 and passes, while 0x0301
        // gives 3 and fails.
        if (fw >> 8 != 2)
        {
            throw new DeviceMismatchException(
                $"固件版本不匹配：H0004=0x{fw:X4}，本软件需要 2.x 固件");
        }

        int channels = w[3];
        var model = w[1];
        if (channels is not (1 or 2 or 4 or 6 or 8))
        {
            throw new DeviceMismatchException(
                $"设备实际路数 {channels} 非法（应为 1/2/4/6/8），已停止操作");
        }

        // The model must map through RegisterMap to the same channel count that H0003 reports.
        if (RegisterMap.ChannelsForModel(model) != channels)
        {
            throw new DeviceMismatchException(
                $"设备型号 0x{model:X4} 与实际路数 {channels} 不一致，已停止操作");
        }

        var physicalMask = w[5];
        // The mask must equal exactly the one RegisterMap derives for that channel count, with no
        // extra or missing bits.
        if (physicalMask != RegisterMap.PhysicalMaskForChannels(channels))
        {
            throw new DeviceMismatchException(
                $"设备物理通道掩码 0x{physicalMask:X4} 与实际路数 {channels} 不一致，已停止操作");
        }

        // Words 12 to 15 are read but not stored, and Note is always empty for an identity read
        // from the device.
        return new DeviceIdentity(
            Signature: w[0],
            Model: model,
            Protocol: protocol,
            Channels: channels,
            FirmwareVersion: fw,
            PhysicalMask: physicalMask,
            EnabledMask: w[6],
            UnsavedMask: w[7],
            TotalStatus: w[8],
            SamplingRatePreset: w[9],
            SaveStatus: w[10],
            SaveError: w[11],
            Note: "");
    }
}

/// <summary>当前连接设备的身份/协议不符合本系列要求。</summary>
public sealed class DeviceMismatchException : System.IO.IOException
{
    /// <summary>
    /// A mismatch carries only a message and no inner exception.
    /// </summary>
    public DeviceMismatchException(string message) : base(message)
    {
    }
}
