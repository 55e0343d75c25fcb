/*
 * Payload builders and readers for the bridge. OkPayload wraps a result as {code:"OK", messageZh,
 * data}; the Build* methods turn session records into dictionaries with camelCase keys the page
 * shows as they are; GetInt, GetString, GetParameters and BuildSerialSettings read request fields
 * and throw ArgumentException (INVALID_ARGUMENT) or ParameterValidationException (PARAM_INVALID)
 * for a missing or unusable field.
 */
using System.Reflection;
using System.Text.Json;
using LANSARIA.Core;
using LANSARIA.Transport;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    /// <summary>
    /// The data object is stored as given, so a null argument still produces a "data" key whose
    /// value is null. BuildProductionNoDiagnosticsPayload uses this wrapper to report a firmware
    /// limitation as an ordinary success.
    /// </summary>
    private static Dictionary<string, object?> OkPayload(object? data, string message) => new()
    {
        ["code"] = BridgeCodes.Ok,
        ["messageZh"] = message,
        ["data"] = data,
    };

    /// <summary>
    /// Only a JSON number that fits in Int32 is accepted. A quoted "5", a fractional 2.5, or a
    /// value above int.MaxValue each fall through to the throw.
    /// </summary>
    private static int GetInt(JsonElement payload, string name)
    {
        if (payload.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value))
            return value;
        throw new ArgumentException($"请求字段 {name} 缺失或不是整数");
    }

    /// <summary>
    /// A JSON null is treated as missing and throws, while an empty string "" is accepted and
    /// returned as it is.
    /// </summary>
    private static string GetString(JsonElement payload, string name)
    {
        if (payload.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String)
            return element.GetString() ?? "";
        throw new ArgumentException($"请求字段 {name} 缺失或不是文本");
    }

    /// <summary>连接参数：port、baudRate、format（格式编码 0～3）、station。</summary>
    private static SerialPortSettings BuildSerialSettings(JsonElement payload)
    {
        // Station is read and checked first, so a request missing every field reports station, not
        // port.
        var station = GetInt(payload, "station");
        // A present but out-of-range value, such as 0 or 248, gives the parameter error rather
        // than the missing-field ArgumentException.
        if (station is < 1 or > 247)
            throw new ParameterValidationException("站号", "必须在 1～247 之间");
        var format = GetInt(payload, "format");
        // The range is checked before the cast to ushort, so a negative format such as -1 is
        // rejected instead of wrapping to 65535.
        if (format is < 0 or > 3)
            throw new ParameterValidationException("格式", "编码必须是 0～3（8N1/8E1/8O1/8N2）");
        // Port and baud rate are read only after both checks pass, and baud rate gets no range
        // check here. The station cast to byte cannot lose bits once it is known to be at most
        // 247.
        return new SerialPortSettings(GetString(payload, "port"), GetInt(payload, "baudRate"),
            SerialPortSettings.FormatFromCode((ushort)format), (byte)station);
    }

    /// <summary>
    /// 按 ChannelParameters 的字段名（camelCase）读取；缺省字段取 current，
    /// 尚无当前参数时缺省字段按参数错误拒绝。取值范围由写入前的 Validate 检查。
    /// </summary>
    private static ChannelParameters GetParameters(JsonElement payload, ChannelParameters? current)
    {
        // Resolves one numeric field in three ways: an absent or null field falls back to now, a
        // present field must be an integer in [min, max], and an absent field with no current
        // value throws.
        int Number(string name, int? now, int min, int max)
        {
            if (!payload.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
                return now ?? throw new ParameterValidationException(name, "缺少取值（尚未读取当前参数）");
            // With the int.MinValue–int.MaxValue bounds used for ratedLoad and similar fields,
            // only the type and Int32 fit can fail. For Word fields a value like 70000 fails the
            // upper bound of 65535.
            if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out var value) || value < min || value > max)
                throw new ParameterValidationException(name, $"必须是 {min}～{max} 的整数");
            return value;
        }

        // The cast is lossless because Number has already limited the value to 0–65535, and the
        // ushort? current value widens to int? for the fallback.
        ushort Word(string name, ushort? now) => (ushort)Number(name, now, 0, ushort.MaxValue);
        // Accepts a JSON boolean directly. Otherwise it delegates to Number with range 0–1, so 1
        // means true, 0 means false, and 2 or "yes" is rejected.
        bool Flag(string name, bool? now)
        {
            if (payload.TryGetProperty(name, out var element) && element.ValueKind is JsonValueKind.True or JsonValueKind.False)
                return element.GetBoolean();
            // A missing flag falls back to the current boolean mapped to 1 or 0. With no current
            // parameters it throws like any other missing field.
            return Number(name, now is null ? null : now.Value ? 1 : 0, 0, 1) != 0;
        }

        // Arguments and then initializer members are evaluated left to right, so when several
        // fields are bad, the error names the first failing field in this order.
        return new ChannelParameters(
            Word("unit", current?.Unit),
            Word("decimals", current?.Decimals),
            Word("division", current?.Division),
            Number("ratedLoad", current?.RatedLoad, int.MinValue, int.MaxValue),
            Number("referenceWeight", current?.ReferenceWeight, int.MinValue, int.MaxValue),
            Word("average", current?.Average),
            Word("stableRange", current?.StableRange),
            Word("stableTime", current?.StableTime),
            Number("presetTare", current?.PresetTare, int.MinValue, int.MaxValue),
            Word("sensitivity", current?.Sensitivity),
            Flag("trackingEnabled", current?.TrackingEnabled),
            Word("trackingRange", current?.TrackingRange),
            Flag("enabled", current?.Enabled))
        {
            SecondOrderTauMs = Word("secondOrderTauMs", current?.SecondOrderTauMs),
            CreepTracking = Flag("creepTracking", current?.CreepTracking),
            CreepRange = Word("creepRange", current?.CreepRange),
            CreepCount = Word("creepCount", current?.CreepCount),
            CorrectionCoefficient = Word("correctionCoefficient", current?.CorrectionCoefficient),
            ChannelRate = Word("channelRate", current?.ChannelRate),
        };
    }

    /// <summary>
    /// Assembles the connection snapshot from session state on each call. When Settings is null,
    /// port, baudRate, format and station come out null while connected, state and access are still
    /// reported.
    /// </summary>
    private Dictionary<string, object?> BuildStatePayload()
    {
        var identity = _session.Identity;
        var settings = _session.Settings;
        // Nested sections reuse the shared builders, so identity has the same shape as
        // BuildIdentityPayload and recording has the same shape as BuildRecording.
        return new Dictionary<string, object?>
        {
            ["connected"] = _session.IsConnected,
            ["state"] = _session.ConnectionState.ToString(),
            ["port"] = settings?.PortName,
            ["baudRate"] = settings?.BaudRate,
            ["format"] = settings?.FormatText,
            ["station"] = settings?.Station,
            ["access"] = _session.Access.ToString(),
            ["identity"] = identity is null ? null : BuildIdentityPayload(identity),
            ["monitoringPaused"] = _session.IsMonitoringPaused,
            ["pollTaskAlive"] = _session.PollTaskAlive,
            ["samplingRateCode"] = _session.SamplingRateCode,
            ["recording"] = BuildRecording(),
            ["lastDisconnect"] = _session.LastDisconnect?.ToUiText(),
        };
    }

    /// <summary>
    /// Signature, model and protocol are formatted as 0x plus at least four uppercase hex digits;
    /// for example, a protocol value of 769 becomes "0x0301". The remaining fields pass through
    /// unformatted.
    /// </summary>
    private static Dictionary<string, object?> BuildIdentityPayload(DeviceIdentity identity) => new()
    {
        ["signature"] = $"0x{identity.Signature:X4}",
        ["model"] = $"0x{identity.Model:X4}",
        ["modelName"] = identity.ModelName,
        ["protocol"] = $"0x{identity.Protocol:X4}",
        ["protocolCompatible"] = identity.ProtocolCompatible,
        ["protocolWarning"] = identity.ProtocolWarning,
        ["channels"] = identity.Channels,
        ["firmware"] = identity.FirmwareText,
        ["physicalMask"] = identity.PhysicalMask,
        ["enabledMask"] = identity.EnabledMask,
        ["unsavedMask"] = identity.UnsavedMask,
        ["totalStatus"] = identity.TotalStatus,
        ["samplingRate"] = identity.SamplingRateText,
        ["saveStatus"] = identity.SaveStatusText,
        ["access"] = identity.AccessText,
        ["note"] = identity.MaintenanceNote,
    };

    /// <summary>
    /// expectedProtocol is a fixed literal, not a value read from the device. Version is null when
    /// the assembly name carries no version.
    /// </summary>
    private static Dictionary<string, object?> BuildAppInfoPayload()
    {
        // Returns the assembly that contains this code, so name and version describe the
        // configurator itself, not its caller.
        var assembly = Assembly.GetExecutingAssembly();
        return new Dictionary<string, object?>
        {
            ["name"] = assembly.GetName().Name,
            ["version"] = assembly.GetName().Version?.ToString(),
            ["runtime"] = Environment.Version.ToString(),
            ["os"] = Environment.OSVersion.ToString(),
            ["expectedProtocol"] = "0x0301",
            ["baseDirectory"] = AppContext.BaseDirectory,
        };
    }

    /// <summary>参数字段名与 ChannelParameters 一致（camelCase），页面写回时原样使用。</summary>
    private static Dictionary<string, object?> BuildParametersOnly(ChannelParameters parameters) => new()
    {
        ["unit"] = parameters.Unit,
        ["unitName"] = parameters.UnitName,
        ["decimals"] = parameters.Decimals,
        ["division"] = parameters.Division,
        ["ratedLoad"] = parameters.RatedLoad,
        ["referenceWeight"] = parameters.ReferenceWeight,
        ["average"] = parameters.Average,
        ["stableRange"] = parameters.StableRange,
        ["stableTime"] = parameters.StableTime,
        ["presetTare"] = parameters.PresetTare,
        ["sensitivity"] = parameters.Sensitivity,
        ["trackingEnabled"] = parameters.TrackingEnabled,
        ["trackingRange"] = parameters.TrackingRange,
        ["enabled"] = parameters.Enabled,
        ["secondOrderTauMs"] = parameters.SecondOrderTauMs,
        ["creepTracking"] = parameters.CreepTracking,
        ["creepRange"] = parameters.CreepRange,
        ["creepCount"] = parameters.CreepCount,
        ["correctionCoefficient"] = parameters.CorrectionCoefficient,
        ["channelRate"] = parameters.ChannelRate,
        ["channelRateText"] = parameters.ChannelRateText,
    };

    /// <summary>
    /// Nests parameters in the BuildParametersOnly shape. Its keys are the names GetParameters
    /// reads, except unitName and channelRateText, which GetParameters ignores. A null Operation
    /// becomes a null "operation" entry, not an empty object.
    /// </summary>
    private static Dictionary<string, object?> BuildParameterPayload(ChannelSnapshot snapshot) => new()
    {
        ["channel"] = snapshot.Channel,
        ["parameters"] = BuildParametersOnly(snapshot.Parameters),
        ["operation"] = snapshot.Operation is null ? null : new Dictionary<string, object?>
        {
            ["status"] = snapshot.Operation.Status,
            ["statusText"] = snapshot.Operation.StatusText,
            ["errorCode"] = snapshot.Operation.ErrorCode,
            ["lastAction"] = snapshot.Operation.LastAction,
            ["sequence"] = snapshot.Operation.Sequence,
        },
        ["rawWords"] = snapshot.RawWords,
    };

    /// <summary>
    /// Passes the save progress flags and codes through unchanged; no status interpretation happens
    /// here.
    /// </summary>
    private static Dictionary<string, object?> BuildSaveProgressPayload(SaveProgress progress) => new()
    {
        ["acknowledged"] = progress.Acknowledged,
        ["status"] = progress.Status,
        ["errorCode"] = progress.ErrorCode,
        ["inProgress"] = progress.InProgress,
        ["succeeded"] = progress.Succeeded,
        ["failed"] = progress.Failed,
    };

    /// <summary>
    /// The raw codes are always included. The readable values are added only for known codes, so
    /// BaudCode 5 reports baudCode 5 with a null baudRate, and FormatCode 4 reports a null format.
    /// </summary>
    private static Dictionary<string, object?> BuildComm(ModbusCommSettings settings) => new()
    {
        ["station"] = settings.Station,
        ["baudCode"] = settings.BaudCode,
        ["formatCode"] = settings.FormatCode,
        ["baudRate"] = settings.BaudCode <= 4 ? settings.BaudRate : null,
        ["format"] = settings.FormatCode <= 3 ? settings.FormatText : null,
    };

    /// <summary>
    /// The channel number comes from the caller's argument, not from the diagnostics object. The
    /// numeric codes are sent next to their text forms.
    /// </summary>
    private static Dictionary<string, object?> BuildDiagnostics(int channel, ChannelDiagnostics diagnostics) => new()
    {
        ["channel"] = channel,
        ["sampleSequence"] = diagnostics.SampleSequence,
        ["updateRateMilliHz"] = diagnostics.UpdateRateMilliHz,
        ["updateRateText"] = diagnostics.UpdateRateText,
        ["samplingFault"] = diagnostics.SamplingFault,
        ["samplingFaultText"] = diagnostics.SamplingFaultText,
        ["calibrationMethod"] = diagnostics.CalibrationMethod,
        ["calibrationMethodText"] = diagnostics.CalibrationMethodText,
        ["trackingOffset"] = diagnostics.TrackingOffset,
    };

    /// <summary>固件无逐路诊断（异常码 02）：按成功回复，标明不支持，不弹错误。</summary>
    private static Dictionary<string, object?> BuildProductionNoDiagnosticsPayload() =>
        OkPayload(new Dictionary<string, object?>
        {
            ["supported"] = false,
            ["items"] = Array.Empty<object>(),
        }, "生产固件无逐路诊断（H02）；维护信息（H0600 身份/激活/UID）仍可查看");

    /// <summary>
    /// Reads the catalog and current code from the session on each call. Options are listed even
    /// when no code is known.
    /// </summary>
    private Dictionary<string, object?> BuildSamplingRatePayload()
    {
        var catalog = _session.SamplingRateCatalog;
        var code = _session.SamplingRateCode;
        // A null code gives null hertz and text. A code missing from the catalog still gets text
        // from Describe, but hertz stays null.
        return new Dictionary<string, object?>
        {
            ["code"] = code,
            ["hertz"] = code is not null && catalog.TryGet(code.Value, out var option) ? option.Hertz : null,
            ["text"] = code is null ? null : catalog.Describe(code.Value, english: false),
            ["address"] = _session.SamplingRateAddress,
            ["options"] = catalog.Options.Select(item => new Dictionary<string, object?> { ["code"] = item.Code, ["hertz"] = item.Hertz }).ToList(),
            ["hint"] = SamplingRateCatalog.Hint(english: false),
        };
    }

    private Dictionary<string, object?> BuildRealtimePayload(WorkbenchRealtime realtime)
    {
        // The display rows format each weight with its channel's cached decimals and unit, as the
        // native grid does.
        var rows = ChannelDisplay.Build(true, realtime.Block, Enumerable.Range(0, ChannelDisplay.SlotCount).Select(_session.GetParameters).ToArray()!);
        // Row index and channel index are the same, so the channel at position index takes its
        // formatted strings from rows[index]. The unformatted net, gross and tare values are sent
        // alongside them.
        return new()
        {
            ["sequence"] = realtime.Sequence,
            ["timestamp"] = realtime.Timestamp.ToString("O"),
            ["enabledMask"] = realtime.Block.EnabledMask,
            ["unsavedMask"] = realtime.Block.UnsavedMask,
            ["totalStatus"] = realtime.Block.TotalStatus,
            ["channels"] = realtime.Block.Channels.Select((channel, index) => new Dictionary<string, object?>
            {
                ["channel"] = channel.Channel,
                ["installed"] = channel.Installed,
                ["enabled"] = channel.Enabled,
                ["net"] = channel.NetWeight,
                ["gross"] = channel.GrossWeight,
                ["tare"] = channel.RunTare,
                ["netDisplay"] = rows[index].NetWeight,
                ["grossDisplay"] = rows[index].GrossWeight,
                ["tareDisplay"] = rows[index].Tare,
                ["raw"] = channel.RawCode,
                ["status"] = $"0x{channel.Status:X4}",
                ["statusText"] = channel.StatusText,
                ["ageMs"] = channel.AgeMs,
                ["weightUsable"] = channel.WeightUsable,
            }).ToList(),
        };
    }

    /// <summary>
    /// Combines the plan's checks with the channel parameters; parameters is nested in the same
    /// shape the page sends back through GetParameters.
    /// </summary>
    private static Dictionary<string, object?> BuildTheoreticalCalibrationPayload(TheoreticalCalibrationPlan plan, ChannelParameters parameters) => new()
    {
        ["channel"] = plan.Channel,
        ["allowed"] = plan.Allowed,
        ["reasonZh"] = plan.ReasonZh,
        ["missing"] = plan.Missing,
        ["status"] = plan.Status,
        ["ageMs"] = plan.AgeMs,
        ["ratedLoad"] = plan.RatedLoad,
        ["sensitivity"] = plan.Sensitivity,
        ["zeroCalibrated"] = plan.ZeroCalibrated,
        ["stable"] = plan.Stable,
        ["currentZeroCode"] = plan.CurrentZeroCode,
        ["theorySpanCodes"] = plan.TheorySpanCodes,
        ["expectedFullScaleCode"] = plan.ExpectedFullScaleCode,
        ["parameters"] = BuildParametersOnly(parameters),
    };

    /// <summary>
    /// Merges transport counters from Metrics with the session's poll and queue counters. Times use
    /// the round-trip "O" format, or null when no read or write has happened.
    /// </summary>
    private Dictionary<string, object?> BuildBusMetricsPayload()
    {
        var metrics = _session.Metrics;
        return new Dictionary<string, object?>
        {
            ["readRequests"] = metrics.ReadRequests,
            ["writeRequests"] = metrics.WriteRequests,
            ["pollTransactions"] = metrics.PollTransactions,
            ["commandTransactions"] = metrics.CommandTransactions,
            ["totalTransactions"] = metrics.TotalTransactions,
            ["timeoutTransactions"] = metrics.TimeoutTransactions,
            ["lateDiscardedBytes"] = metrics.LateDiscardedBytes,
            ["lateDiscardEvents"] = metrics.LateDiscardEvents,
            ["lastReadAt"] = metrics.LastReadAt?.ToString("O"),
            ["lastWriteAt"] = metrics.LastWriteAt?.ToString("O"),
            ["lastTransactionDurationMs"] = metrics.LastTransactionDurationMs,
            ["pollSuccesses"] = _session.TotalPollSuccesses,
            ["pollFailures"] = _session.TotalPollFailures,
            ["consecutiveFaults"] = _session.ConsecutiveFaults,
            ["commandQueueDepth"] = _session.CommandQueueDepth,
            ["activePollLoops"] = _session.ActivePollLoops,
            ["monitoringPaused"] = _session.IsMonitoringPaused,
            ["timeoutOverrideMs"] = _session.TransactionTimeoutOverrideMs,
        };
    }

    /// <summary>
    /// Snapshots the recorder's state on each call; BuildStatePayload embeds this same dictionary
    /// under "recording".
    /// </summary>
    private Dictionary<string, object?> BuildRecording()
    {
        var recorder = _session.Recorder;
        return new Dictionary<string, object?>
        {
            ["recording"] = recorder.IsRecording,
            ["rows"] = recorder.RowCount,
            ["maxRows"] = recorder.MaxRows,
            ["full"] = recorder.IsFull,
            ["exporting"] = recorder.IsExporting,
            ["unexported"] = recorder.HasUnexportedData,
            ["statusText"] = recorder.StatusText,
        };
    }
}
