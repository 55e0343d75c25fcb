/*
 * Turns command-line arguments for unattended device checks into an immutable options record.
 * Parse starts from defaults, walks the arguments, and lets each flag that needs a value take the
 * next argument through a local helper. It then checks all ranges together and builds the record.
 * An unknown flag, a missing value or an out-of-range value throws ArgumentException.
 */
namespace LANSARIA.Configurator;

/// <summary>无界面硬件检测命令行参数。</summary>
public sealed record DeviceCheckOptions(
    string Port,
    int BaudRate,
    int FormatCode,
    int Station,
    int HoldSeconds,
    DeviceCheckStep Step,
    string? ReportPath,
    int CommandCount = 200,
    int WriteCommandCount = 20,
    int CalibrationChannel = 7,
    int? TestDisplay = null,
    bool NoActivate = true,
    int SwitchCount = 200,
    string Phase = "before")
{
    /// <summary>解析命令行。</summary>
    public static DeviceCheckOptions Parse(string[] args)
    {
        // These defaults match the record's optional parameter defaults; when a flag is repeated,
        // the last value wins.
        string port = "COM3";
        int baud = 115200;
        int format = 0;
        int station = 1;
        int hold = 120;
        DeviceCheckStep step = DeviceCheckStep.HoldAndDisconnect;
        string? report = null;
        int commandCount = 200;
        int writeCount = 20;
        int channel = 7;
        int? testDisplay = null;
        bool noActivate = true;
        int switchCount = 200;
        string phase = "before";
        // Scanning starts at 1, so args[0] is never treated as an option.
        for (int index = 1; index < args.Length; index++)
        {
            string argument = args[index];
            // Advances the shared index, so "--port COM5" consumes both arguments and COM5 is not
            // read again as a flag; it throws when a flag is the last argument.
            string NextValue()
            {
                if (index + 1 >= args.Length) throw new ArgumentException("参数 " + argument + " 缺少取值");
                return args[++index];
            }
            switch (argument)
            {
                case "--port": port = NextValue(); break;
                // A value that is not a number, or is too large for an int, makes int.Parse throw
                // FormatException or OverflowException rather than ArgumentException.
                case "--baud": baud = int.Parse(NextValue()); break;
                case "--format": format = int.Parse(NextValue()); break;
                case "--station": station = int.Parse(NextValue()); break;
                case "--hold":
                case "--hold-seconds": hold = int.Parse(NextValue()); break;
                case "--step":
                    // Step names are compared after lowercasing, so "Hold" maps to
                    // HoldAndDisconnect.
                    step = NextValue().ToLowerInvariant() switch
                    {
                        "hold" => DeviceCheckStep.HoldAndDisconnect,
                        "reconnect" => DeviceCheckStep.ReconnectRead,
                        "calibration" => DeviceCheckStep.Calibration,
                        "bus-benchmark" => DeviceCheckStep.BusBenchmark,
                        "timeout-injection" => DeviceCheckStep.TimeoutInjection,
                        "stress-pages" => DeviceCheckStep.StressPages,
                        "power-cycle" => DeviceCheckStep.PowerCycle,
                        _ => throw new ArgumentException("--step 只能是 hold/reconnect/calibration/bus-benchmark/timeout-injection/stress-pages/power-cycle"),
                    };
                    break;
                case "--report": report = NextValue(); break;
                case "--commands": commandCount = int.Parse(NextValue()); break;
                case "--writes": writeCount = int.Parse(NextValue()); break;
                case "--channel": channel = int.Parse(NextValue()); break;
                case "--switches": switchCount = int.Parse(NextValue()); break;
                case "--phase": phase = NextValue().ToLowerInvariant(); break;
                case "--test-display": testDisplay = int.Parse(NextValue()); break;
                // noActivate already defaults to true, so this flag only undoes an earlier
                // --activate.
                case "--no-activate": noActivate = true; break;
                case "--activate": noActivate = false; break;
                default: throw new ArgumentException("未知参数：" + argument);
            }
        }
        if (string.IsNullOrWhiteSpace(port)) throw new ArgumentException("--port 不能为空");
        // Station must be 1 to 247 and format 0 to 3; for example, --station 0 is rejected here.
        if (baud <= 0 || station is < 1 or > 247 || format is < 0 or > 3) throw new ArgumentException("串口参数超出范围");
        // Writes may be zero, but hold and commands must be positive, and the channel must be 0 to
        // 7.
        if (hold <= 0 || commandCount <= 0 || writeCount < 0 || channel is < 0 or > 7) throw new ArgumentException("--hold/--commands/--writes/--channel 超出范围");
        // A null value passes because the relational pattern never matches null, so leaving out
        // --test-display is allowed while 4 is rejected.
        if (testDisplay is < 1 or > 3) throw new ArgumentException("--test-display 只能是 1/2/3");
        if (switchCount <= 0) throw new ArgumentException("--switches 必须大于 0");
        // The phase was already lowercased, so "AFTER" is accepted as "after".
        if (phase is not ("before" or "after")) throw new ArgumentException("--phase 只能是 before/after");
        return new DeviceCheckOptions(port, baud, format, station, hold, step, report, commandCount, writeCount, channel, testDisplay, noActivate, switchCount, phase);
    }
}
