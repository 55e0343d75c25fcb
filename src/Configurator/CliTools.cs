/*
 * Console service commands drive the weighing transmitter over Modbus: factory reset of the whole
 * device and one-off channel actions, plus shared helpers for option parsing, port handling and
 * parameter formatting. Each Run method follows the same order: parse the options, check them,
 * open the port, read the device identity, do the work, print PASS/FAIL lines, and always close
 * the port in finally. Exit code 2 means bad arguments, 1 means a device or runtime failure, and 0
 * means success. ParseOptions, TryOpen and TryClose are shared by both commands, and
 * ConsoleProgress passes service progress through to the console.
 */
namespace LANSARIA.Configurator;

using LANSARIA.Core;
using LANSARIA.Protocol;
using LANSARIA.Transport;
using System.Globalization;
using System.Text;

/// <summary>
/// 单通道参数下发与通道动作（FC06 写块内 +0x26）工具。
/// </summary>
internal static partial class CliTools
{
    // ---------- --factory-reset：一键恢复出厂 ----------

    public static int RunFactoryReset(string[] args)
    {
        // The messages are Chinese, so UTF-8 output is set before anything is printed.
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Dictionary<string, string> options;
        try
        {
            // Start index 1 skips the first argument, which the usage lines show is the mode
            // switch itself.
            options = ParseOptions(args, 1);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            Console.WriteLine("参数错误：" + ex.Message);
            PrintFactoryResetUsage();
            return 2;
        }

        // The channel output is discarded because the reset covers every channel the device
        // reports.
        if (!TryCommonOptions(options, out var settings, out _, out var error))
        {
            Console.WriteLine("[FAIL] " + error);
            PrintFactoryResetUsage();
            return 2;
        }

        using var device = new ModbusDevice(
            settings,
            s => new Win32SerialTransport(s));
        if (!TryOpen(device, out error))
        {
            Console.WriteLine("[FAIL] 打开串口失败：" + error);
            return 1;
        }

        try
        {
            // The identity is read first because the channel count it reports decides how many
            // channels the reset service walks.
            var identity = DeviceIdentity.Read(device, CancellationToken.None);
            Console.WriteLine(
                $"=== --factory-reset：{identity.ModelName}（{identity.Channels} 路）" +
                $" 固件 {identity.FirmwareText}（{settings}）===");
            Console.WriteLine(
                "将恢复所有通道默认参数与演示默认标定、清皮重/追零；" +
                "通信参数恢复 1/115200/8N1；整机采样率恢复 320 Hz。" +
                "不会清除激活证书/产品签名/型号/固件。");
            var progress = new ConsoleProgress();
            var result = new FactoryResetService(device).Execute(
                identity.Channels,
                progress,
                CancellationToken.None);
            Console.WriteLine("通道结果：");
            foreach (var row in result.Channels)
            {
                Console.WriteLine(
                    $"    [{(row.Success ? "PASS" : "FAIL")}] CH{row.Channel}：{row.Message}");
            }

            // There are three outcomes: Confirmed, then Unconfirmed, otherwise failure. The suffix
            // also says whether the single-word FC06 write was used or the whole-group FC16 write
            // took over.
            Console.WriteLine(
                $"通信参数：{(result.Communication.Confirmed ? "已保存（H0014=1→2）" : result.Communication.Unconfirmed ? "未确认" : "失败")}" +
                $"{(result.Communication.UsedGroupWrite ? "（FC06 单字写不被支持，已回退 FC16 整组写）" : "（FC06 单字写）")}；" +
                $"H0014={result.Communication.Status}，H0015={result.Communication.ErrorCode}；" +
                result.Communication.Message);
            Console.WriteLine(
                $"整机采样率：{(result.SamplingRateWritten ? "PASS" : "FAIL")} H0009={result.SamplingRateReadback}" +
                "（期望 2=320 Hz）");
            Console.WriteLine("结论：" + result.Summary);
            // The exit code follows the service's overall verdict, so one failed channel or
            // setting gives 1 even when the other rows passed.
            return result.Success ? 0 : 1;
        }
        catch (Exception ex)
        {
            // This catches any failure not handled inside the service, including the identity
            // read. The exception type is printed with the message.
            Console.WriteLine("[FAIL] --factory-reset 中断：" + ex.GetType().Name + "：" + ex.Message);
            return 1;
        }
        finally
        {
            // This runs on every path after a successful open, including the early returns, so the
            // port is always released.
            TryClose(device);
        }
    }

    // ---------- --action：通道动作 ----------

    public static int RunAction(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Dictionary<string, string> options;
        try
        {
            options = ParseOptions(args, 1);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            Console.WriteLine("参数错误：" + ex.Message);
            PrintActionUsage();
            return 2;
        }

        if (!TryCommonOptions(options, out var settings, out var channel, out var error))
        {
            Console.WriteLine("[FAIL] " + error);
            PrintActionUsage();
            return 2;
        }

        // The command is required here but not in TryCommonOptions, which is shared with the
        // factory reset.
        if (!options.TryGetValue("--command", out var commandText))
        {
            Console.WriteLine("[FAIL] 缺少 --command（1 零标 / 2 砝码量标 / 3 去皮 / 4 清皮 / 5 恢复默认 / 6 无砝码 / 8 清追零）");
            return 2;
        }

        // Both a non-numeric or out-of-range value and a number the device does not support exit
        // with 2. For example, "--command 4" parses to 4 (clear tare), while 7 parses but is
        // rejected.
        if (!ushort.TryParse(commandText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var action)
            || !ChannelActionText.IsSupported(action))
        {
            Console.WriteLine(
                $"[FAIL] 动作命令 {commandText} 非法（只允许 1/2/3/4/5/6/8）");
            return 2;
        }

        using var device = new ModbusDevice(
            settings,
            s => new Win32SerialTransport(s));
        if (!TryOpen(device, out error))
        {
            Console.WriteLine("[FAIL] 打开串口失败：" + error);
            return 1;
        }

        try
        {
            var identity = DeviceIdentity.Read(device, CancellationToken.None);
            // The range is checked against the channel count the device reports, not a fixed
            // limit. With 4 channels, only 0 to 3 are accepted.
            if (channel < 0 || channel >= identity.Channels)
            {
                Console.WriteLine(
                    $"[FAIL] --channel {channel} 超出设备实际路数 {identity.Channels}");
                return 2;
            }

            var service = new ChannelService(device, identity.Channels);
            // The status is read before the action so the printed before/after pair shows the
            // sequence number and last action changing.
            var before = service.ReadOperationStatus(channel, CancellationToken.None);
            Console.WriteLine(
                $"=== --action：{identity.ModelName} 固件 {identity.FirmwareText} CH{channel} " +
                $"动作 {action}（{ChannelActionText.Describe((ChannelAction)action)}）（{settings}）===");
            Console.WriteLine(
                $"动作前：状态 {before.Status}（{before.StatusText}），错误码 {before.ErrorCode}，" +
                $"最后动作 {before.LastAction}，序号 {before.Sequence}");

            try
            {
                var result = new ActionService(device, identity.Channels)
                    .Execute(channel, (ChannelAction)action, CancellationToken.None);
                var after = service.ReadOperationStatus(channel, CancellationToken.None);
                Console.WriteLine(
                    $"    [{(result.Acknowledged ? "PASS" : "WARN")}] FC06 写块内 +0x26" +
                    $"（H{RegisterMap.ActionAddress(channel):X4}）" +
                    $" 动作 {action}，应答{(result.Acknowledged ? "已确认" : "丢失（经查询确认完成）")}");
                Console.WriteLine(
                    $"    [PASS] 动作结果：操作状态 {after.Status}（{after.StatusText}），" +
                    $"操作错误码 {after.ErrorCode}，最后动作 {after.LastAction}（{ActionText(after.LastAction)}），" +
                    $"序号 {after.Sequence}");
                // Success needs operation status 2 and error code 0 together. The acknowledgement
                // flag does not affect the verdict.
                var ok = after is { Status: 2, ErrorCode: 0 };
                Console.WriteLine("结论：" + (ok ? "成功" : "失败"));
                return ok ? 0 : 1;
            }
            catch (ChannelActionException ex)
            {
                // The device status is read again after a rejected action so its error code can be
                // shown next to the exception text.
                var after = service.ReadOperationStatus(channel, CancellationToken.None);
                Console.WriteLine("[FAIL] 动作失败：" + ex.Message);
                Console.WriteLine(
                    $"    操作状态 {after.Status}（{after.StatusText}），错误码 {after.ErrorCode}，" +
                    $"最后动作 {after.LastAction}，序号 {after.Sequence}");
                return 1;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException)
            {
                Console.WriteLine("[FAIL] 动作等待失败：" + ex.Message);
                return 1;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[FAIL] --action 中断：" + ex.GetType().Name + "：" + ex.Message);
            return 1;
        }
        finally
        {
            TryClose(device);
        }
    }

    // ---------- --set-params：单通道参数下发 ----------

    public static int RunSetParams(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Dictionary<string, string> options;
        try
        {
            options = ParseOptions(args, 1);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            Console.WriteLine("参数错误：" + ex.Message);
            PrintSetParamsUsage();
            return 2;
        }

        if (!TryCommonOptions(options, out var settings, out var channel, out var error))
        {
            Console.WriteLine("[FAIL] " + error);
            PrintSetParamsUsage();
            return 2;
        }

        var parameterOptions = options.Where(option => !CommonOptionNames.Contains(option.Key)).ToList();
        if (parameterOptions.Count == 0)
        {
            Console.WriteLine("[FAIL] 未给出任何参数");
            PrintSetParamsUsage();
            return 2;
        }

        using var device = new ModbusDevice(
            settings,
            s => new Win32SerialTransport(s));
        if (!TryOpen(device, out error))
        {
            Console.WriteLine("[FAIL] 打开串口失败：" + error);
            return 1;
        }

        try
        {
            var identity = DeviceIdentity.Read(device, CancellationToken.None);
            if (channel < 0 || channel >= identity.Channels)
            {
                Console.WriteLine(
                    $"[FAIL] --channel {channel} 超出设备实际路数 {identity.Channels}");
                return 2;
            }

            var service = new ChannelService(device, identity.Channels);
            var current = service.ReadParameters(channel, CancellationToken.None);
            ChannelParameters target;
            try
            {
                // Options are folded over the device's current values, so the others keep them.
                target = parameterOptions.Aggregate(current, (next, option) => ApplyOption(next, option.Key, option.Value));
                target.Validate();
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException or ParameterValidationException)
            {
                Console.WriteLine("[FAIL] 参数非法，未写入：" + ex.Message);
                return 2;
            }

            Console.WriteLine(
                $"=== --set-params：{identity.ModelName} 固件 {identity.FirmwareText} CH{channel}（{settings}）===");
            var result = service.WriteParameters(channel, target, CancellationToken.None);
            Console.WriteLine("    " + result.Summary +
                (result.ChangedFields.Count > 0 ? "：" + string.Join("，", result.ChangedFields) : ""));

            // The 22 words are read back once more and compared one by one with the target.
            var expected = target.EncodeParameterBlock();
            var readback = device.Read(RegisterMap.ChannelParameterBase(channel), RegisterMap.ChannelParameterBlockWords, CancellationToken.None, TransactionKind.Command);
            var allMatch = true;
            foreach (var (offset, name) in ParameterWordNames)
            {
                var match = readback[offset] == expected[offset];
                allMatch &= match;
                Console.WriteLine(
                    $"    [{(match ? "PASS" : "FAIL")}] +0x{RegisterMap.ChannelParameterOffset + offset:X2} {name}：回读 {readback[offset]}，期望 {expected[offset]}");
            }

            Console.WriteLine("回读：" + DescribeParameters(ChannelParameters.Decode(readback), target));
            // Nothing written means no save was started, so H000A would only show an old result.
            ushort status = 0;
            if (result.MainGroupWritten)
            {
                (status, var saveError, var unsaved) = WaitSaveStatus(device, channel);
                Console.WriteLine(
                    $"保存状态：{SaveStatusText(status)}（H000A={status}，H000B={saveError}），未保存掩码 H0007=0x{unsaved:X4}");
            }

            var ok = allMatch && status != 3;
            Console.WriteLine("结论：" + (ok ? "成功" : "失败"));
            return ok ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[FAIL] --set-params 中断：" + ex.GetType().Name + "：" + ex.Message);
            return 1;
        }
        finally
        {
            TryClose(device);
        }
    }

    private static readonly HashSet<string> CommonOptionNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "--port", "--station", "--baud", "--channel",
    };

    /// <summary>
    /// --port and --station are required; --baud defaults to 115200 and --channel to 0. The frame
    /// format is always 8N1.
    /// </summary>
    private static bool TryCommonOptions(
        Dictionary<string, string> options,
        out SerialPortSettings settings,
        out int channel,
        out string error)
    {
        settings = null!;
        channel = 0;
        if (!options.TryGetValue("--port", out var port) || string.IsNullOrWhiteSpace(port))
        {
            error = "缺少 --port";
            return false;
        }

        if (!options.TryGetValue("--station", out var stationText)
            || !byte.TryParse(stationText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var station)
            || station is < 1 or > 247)
        {
            error = "--station 必须是 1～247";
            return false;
        }

        var baud = 115200;
        if (options.TryGetValue("--baud", out var baudText)
            && (!int.TryParse(baudText, NumberStyles.Integer, CultureInfo.InvariantCulture, out baud)
                || new SerialPortSettings(port, baud, SerialFormat.EightNoneOne, station).BaudCode < 0))
        {
            error = $"--baud {baudText} 非法（9600/19200/38400/57600/115200）";
            return false;
        }

        if (options.TryGetValue("--channel", out var channelText)
            && (!int.TryParse(channelText, NumberStyles.Integer, CultureInfo.InvariantCulture, out channel)
                || channel is < 0 or > 7))
        {
            error = $"--channel {channelText} 非法（0～7）";
            return false;
        }

        settings = new SerialPortSettings(port, baud, SerialFormat.EightNoneOne, station);
        error = "";
        return true;
    }

    // ---------- 参数装配与格式化 ----------

    private static ChannelParameters ApplyOption(
        ChannelParameters target,
        string option,
        string value)
    {
        // Out-of-range numbers such as 70000 throw OverflowException, and non-numeric text throws
        // FormatException. Both reach the caller uninspected.
        ushort ParseWord() => ushort.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        ushort ParseChannelRate()
        {
            var code = ParseWord();
            if (!ChannelParameters.IsValidChannelRate(code))
            {
                throw new ArgumentException(
                    $"采样速率 {value} 非法（编码 0~4 或旧写法 10/20/320/640）");
            }

            // The value is checked before it is normalised, so the legacy Hz forms are allowed
            // through. By the usage text, "--rate 320" is stored as code 3.
            return ChannelParameters.NormalizeChannelRate(code);
        }
        int ParseInt() => int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        // Matching is case-sensitive, and any text outside the listed set, including "0", reads as
        // false without an error.
        bool ParseBool() => value switch
        {
            "1" or "true" or "on" or "enable" or "enabled" => true,
            _ => false
        };

        // Each call changes one field of a copied record using with. Callers fold the options one
        // after another over the device's current values, so options that are not given keep those
        // values.
        return option switch
        {
            "--unit" => target with { Unit = ParseUnit(value) },
            "--decimals" => target with { Decimals = ParseWord() },
            "--division" => target with { Division = ParseWord() },
            "--rated" or "--rated-load" => target with { RatedLoad = ParseInt() },
            "--ref" or "--reference" or "--reference-weight" => target with { ReferenceWeight = ParseInt() },
            "--sensitivity" => target with { Sensitivity = ParseWord() },
            "--average" => target with { Average = ParseWord() },
            "--tau" => target with { SecondOrderTauMs = ParseWord() },
            "--stable-range" => target with { StableRange = ParseWord() },
            "--stable-time" => target with { StableTime = ParseWord() },
            "--track" => target with { TrackingEnabled = ParseBool() },
            "--track-range" => target with { TrackingRange = ParseWord() },
            "--creep" => target with { CreepTracking = ParseBool() },
            "--creep-range" => target with { CreepRange = ParseWord() },
            "--creep-count" => target with { CreepCount = ParseWord() },
            "--enabled" or "--enable" => target with { Enabled = ParseBool() },
            "--coefficient" => target with { CorrectionCoefficient = ParseWord() },
            "--rate" => target with { ChannelRate = ParseChannelRate() },
            _ => throw new ArgumentException("未知参数：" + option)
        };
    }

    /// <summary>
    /// Lower-casing first lets "KG" and "kg" both map to 0. The digit forms are accepted as they
    /// are.
    /// </summary>
    private static ushort ParseUnit(string value)
    {
        return value.ToLowerInvariant() switch
        {
            "kg" or "0" => 0,
            "g" or "1" => 1,
            "t" or "2" => 2,
            _ => throw new ArgumentException($"单位 {value} 非法（kg/g/t 或 0/1/2）")
        };
    }

    private static string DescribeParameters(ChannelParameters actual, ChannelParameters target)
    {
        // Only the read-back values are formatted, one name=value pair per field. Preset tare is
        // printed even though ApplyOption cannot set it.
        return $"单位={actual.Unit}({actual.UnitName}) 小数位={actual.Decimals} 分度={actual.Division} " +
            $"额定={actual.RatedLoad} 参考={actual.ReferenceWeight} 灵敏度={actual.Sensitivity} " +
            $"N={actual.Average} τ={actual.SecondOrderTauMs} 稳定范围={actual.StableRange} " +
            $"稳定时间={actual.StableTime} 追零={actual.TrackingEnabled}/{actual.TrackingRange} " +
            $"蠕变={actual.CreepTracking}/{actual.CreepRange}/{actual.CreepCount} 启用={actual.Enabled} " +
            $"皮重={actual.PresetTare} 修正={actual.CorrectionCoefficient} 采样速率={actual.ChannelRate}";
    }

    /// <summary>
    /// There are 22 word offsets, 0 to 21, matching the 22-word readback in the usage text. Each
    /// 32-bit quantity takes two offsets, low word first.
    /// </summary>
    private static readonly (int Offset, string Name)[] ParameterWordNames =
    {
        (0, "单位"),
        (1, "小数位"),
        (2, "分度值"),
        (3, "额定载荷低"),
        (4, "额定载荷高"),
        (5, "砝码参考低"),
        (6, "砝码参考高"),
        (7, "灵敏度"),
        (8, "平均次数 N"),
        (9, "二阶时间常数 τ"),
        (10, "稳定范围"),
        (11, "稳定时间"),
        (12, "追零开关"),
        (13, "追零范围"),
        (14, "蠕变跟踪开关"),
        (15, "蠕变范围"),
        (16, "蠕变次数"),
        (17, "通道启用"),
        (18, "预置皮重低"),
        (19, "预置皮重高"),
        (20, "修正系数"),
        (21, "采样速率"),
    };

    // ---------- 保存状态读取 ----------

    private static (ushort Status, ushort SaveError, ushort UnsavedMask) WaitSaveStatus(
        ModbusDevice device,
        int channel)
    {
        ushort status = 0;
        ushort saveError = 0;
        // Polling goes on only while the status reads 1 (saving), for up to 20 tries 100 ms apart,
        // about 2 seconds. Afterwards the last status read is returned, even if it is still 1.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            var saveWords = device.Read(RegisterMap.AddressSaveStatus, 2, CancellationToken.None, TransactionKind.Command);
            status = saveWords[0];
            saveError = saveWords[1];
            if (status != 1)
            {
                break;
            }

            Thread.Sleep(100);
        }

        // 0xFFFF is returned as the unsaved mask when the read gives back anything other than
        // exactly one word.
        var unsaved = device.Read(RegisterMap.AddressUnsavedMask, 1, CancellationToken.None, TransactionKind.Command);
        return (status, saveError, unsaved.Length == 1 ? unsaved[0] : (ushort)0xFFFF);
    }

    private static string SaveStatusText(ushort status) => status switch
    {
        0 => "空闲",
        1 => "保存中",
        2 => "保存成功",
        3 => "保存失败",
        _ => "未知",
    };

    private static string ActionText(ushort action) => action switch
    {
        0 => "无动作",
        1 => "零点标定",
        2 => "砝码量标",
        3 => "现场去皮",
        4 => "清皮",
        5 => "恢复本路默认",
        6 => "无砝码量标",
        8 => "清除追零偏置",
        _ => "未知动作",
    };

    // ---------- 通用 ----------

    private static Dictionary<string, string> ParseOptions(string[] args, int start)
    {
        // Option names are matched without regard to case, and a repeated option keeps its last
        // value.
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = start; i < args.Length; i++)
        {
            var name = args[i];
            if (!name.StartsWith("--", StringComparison.Ordinal))
            {
                throw new ArgumentException("未知参数：" + name);
            }

            // A following token that starts with "--" is treated as a missing value, not a value.
            // A single-dash value such as "-5" still passes.
            if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                throw new ArgumentException("参数 " + name + " 缺少取值");
            }

            // The pre-increment uses up the value token, so the loop moves on to the next name.
            options[name] = args[++i];
        }

        return options;
    }

    private static bool TryOpen(ModbusDevice device, out string error)
    {
        // Only IOException is retried, up to three tries with a one-second pause between them. On
        // the third try the filter fails, so that exception's message is returned through the
        // general catch.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                device.Open();
                error = "";
                return true;
            }
            catch (IOException ex) when (attempt < 3)
            {
                Console.WriteLine($"    串口打开失败（第 {attempt} 次）：{ex.Message}；1 秒后重试");
                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        error = "重试后仍无法打开串口";
        return false;
    }

    private static void TryClose(ModbusDevice device)
    {
        try
        {
            // Close errors are swallowed so that calling this from finally never replaces the
            // command's exit code or its printed result.
            device.Close();
        }
        catch
        {
        }
    }

    private static void PrintFactoryResetUsage()
    {
        Console.WriteLine("用法：--factory-reset --port COM3 --station 1 [--baud 115200]");
    }

    private static void PrintSetParamsUsage()
    {
        Console.WriteLine("用法：--set-params --port COM3 --station 1 --channel 0 [参数...]");
        Console.WriteLine("  可选：--unit kg|g|t  --decimals N  --division N  --rated N  --ref N");
        Console.WriteLine("        --sensitivity N  --average N  --tau N  --stable-range N  --stable-time N");
        Console.WriteLine("        --track 0|1  --track-range N  --creep 0|1  --creep-range N  --creep-count N");
        Console.WriteLine("        --enable 0|1  --coefficient 500~1500  --rate 0~4|10|20|320|640（0=跟随整机、1=10Hz、2=20Hz、3=320Hz、4=640Hz；旧 Hz 写法自动归一化为编码）");
        // The usage text states that only the given parameters are written and the rest keep the
        // device's current values.
        Console.WriteLine("  只写给出的参数，其余沿用设备当前值；写完回读 22 字并逐字 PASS/FAIL。");
    }

    private static void PrintActionUsage()
    {
        Console.WriteLine("用法：--action --port COM3 --station 1 --channel 0 --command 4");
        Console.WriteLine("  动作：1 零点标定 / 2 砝码量标 / 3 现场去皮 / 4 清皮 / 5 恢复默认 / 6 无砝码量标 / 8 清追零偏置");
    }

    private sealed class ConsoleProgress : IProgress<string>
    {
        /// <summary>
        /// The four-space indent lines progress messages up with the per-channel result rows.
        /// </summary>
        public void Report(string value)
        {
            Console.WriteLine("    " + value);
        }
    }
}
