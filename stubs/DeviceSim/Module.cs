/*
 * STAND-IN for the weighing module: a test double that the configurator can talk to on a virtual
 * serial line. It is not the product and holds none of its firmware. It keeps one register bank
 * laid out as src/Protocol/RegisterMap.cs and shared/DEVICE.md say, and every value it answers is
 * computed from that bank and from the simulated load cells: there are no canned replies.
 *
 * Only RegisterMap's constants are used: its static members load an embedded registers.json.
 *
 * Time is lazy: every request first calls Tick(), which finishes what has come due (channel
 * operations, the autosave, a communication apply) and takes a fresh sample of every channel.
 */
using System.Diagnostics;
using LANSARIA.Protocol;
using static LANSARIA.Protocol.RegisterMap;

namespace DeviceSim;

/// <summary>One load cell and its channel block.</summary>
sealed class Channel
{
    public ushort[] Params = (ushort[])Module.DefaultParams.Clone();
    public int SensorZero;          // raw code of the empty load cell
    public int Load;                // weight placed on it, in engineering counts
    public int ZeroCode, SpanCode, SpanRef;
    public ushort Method;           // 0 not calibrated, 1 with weight, 2 without weight
    public bool ZeroValid, SpanValid;
    public int RunTare, Tracking;
    public ushort OpStatus, OpError, LastAction, Sequence;
    public long OpDoneAt;
    public double Samples;          // sample sequence, advanced at the channel's rate
    // Live values of the current tick.
    public int Raw, Gross, Net, Tare;
    public ushort Status;

    public int P32(int i) => WordCodec.ToI32(Params[i], Params[i + 1]);
    public bool Enabled => Params[ParameterEnabledOffset] != 0;
    public bool Calibrated => ZeroValid && SpanValid;

    public void DemoCalibration()
    {
        // The simulated cell is 2 mV/V at 100000 counts, so this calibration reads it exactly.
        ZeroCode = SensorZero;
        SpanCode = SensorZero + Module.TheorySpan(2000);
        SpanRef = 100000;
        Method = 2;
        ZeroValid = SpanValid = true;
    }
}

sealed class Module
{
    public const int OperationMs = 300, SaveMs = 150, ApplyMs = 500;

    /// <summary>Default 22-word parameter block (g, 2 decimals, d=10, 1000.00 g rated, 500.00 g
    /// reference, 2.000 mV/V, N=50, τ 50 ms, stable 100/500 ms, tracking off 5, creep off 50/5,
    /// enabled, no preset tare, correction 1000, rate follows the module).</summary>
    public static readonly ushort[] DefaultParams =
        [1, 2, 10, 0x86A0, 0x0001, 0xC350, 0, 2000, 50, 50, 100, 500, 0, 5, 0, 50, 5, 1, 0, 0, 1000, 0];

    static readonly int[] GlobalHz = [10, 20, 320, 640];      // 0x09 codes 0..3
    static readonly int[] ChannelHz = [0, 10, 20, 320, 640];  // param word 21 codes 1..4

    readonly Channel[] _ch;
    readonly string? _stateFile;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly Random _noise = new();
    long _now, _lastTick;

    public byte Station => (byte)_current[0];
    public int FrameErrors;
    readonly ushort[] _current = [1, 4, 0], _staged = [1, 4, 0], _boot = [1, 4, 0];
    ushort _applyStatus, _applyError; long _applyDoneAt;
    ushort _rate = 2, _unsaved, _saveStatus, _saveError; long _saveDoneAt;
    ushort _startups, _selector;

    public Module(int channels, int[] loads, int? station, string? stateFile)
    {
        _ch = new Channel[channels];
        for (var c = 0; c < channels; c++)
        {
            _ch[c] = new Channel { SensorZero = 120000 + 1500 * c, Load = loads[Math.Min(c, loads.Length - 1)] };
            _ch[c].DemoCalibration();
        }
        _stateFile = stateFile;
        LoadState();
        if (station is { } s) _current[0] = _boot[0] = (ushort)s;
        _current.CopyTo(_staged, 0);
        _startups++;
        WriteState();
    }

    public int Channels => _ch.Length;
    public string CommText => $"station {_current[0]}, baud code {_current[1]}, format code {_current[2]}";

    public static int TheorySpan(ushort sensitivity) => (int)(2_147_483_648L * sensitivity / 1_000_000L);

    // ---------------- time ----------------

    public void Tick()
    {
        _now = _clock.ElapsedMilliseconds;
        foreach (var ch in _ch)
        {
            ch.Samples += (_now - _lastTick) * Hz(ch) * 0.997 / 1000.0;   // a real clock runs a bit slow
            if (ch.OpStatus == 1 && _now >= ch.OpDoneAt) Finish(ch);
        }
        _lastTick = _now;
        if (_saveStatus == 1 && _now >= _saveDoneAt)
        {
            _saveStatus = 2;
            _unsaved = 0;
            WriteState();
        }
        if (_applyStatus == 1 && _now >= _applyDoneAt)
        {
            _staged.CopyTo(_boot, 0);       // current only after the next start
            WriteState();
            _applyStatus = 2;
        }
        for (var c = 0; c < _ch.Length; c++) Sample(c);
    }

    int Hz(Channel ch) => ch.Params[ChannelRateOffset - ChannelParameterOffset] is var code and >= 1 and <= 4
        ? ChannelHz[code] : GlobalHz[_rate];

    void Sample(int c)
    {
        var ch = _ch[c];
        var p = ch.Params;
        double exact = ch.SensorZero + ch.Load * (TheorySpan(2000) / 100000.0);
        ch.Raw = (int)Math.Round(exact) + _noise.Next(-6, 7);
        var weight = ch.SpanCode != ch.ZeroCode
            ? (ch.Raw - ch.ZeroCode) * (double)ch.SpanRef / (ch.SpanCode - ch.ZeroCode) * p[20] / 1000.0
            : 0.0;
        var division = Math.Max((int)p[2], 1);
        // Zero tracking: a stable reading within TrackingRange tenths of a division is taken up.
        if (p[12] != 0 && Math.Abs(weight - ch.Tracking) <= p[13] * division / 10.0) ch.Tracking = (int)Math.Round(weight);
        ch.Gross = (int)Math.Round((weight - ch.Tracking) / division) * division;
        var preset = ch.P32(18);
        ch.Tare = ch.RunTare != 0 ? ch.RunTare : preset;
        ch.Net = ch.Gross - ch.Tare;
        var rated = ch.P32(3);
        var over = rated > 0 && ch.Gross > rated + rated / 10;
        ushort s = 0x0001 | 0x0004;                                  // sample valid, stable
        if (ch.Enabled && ch.Calibrated && !over) s |= 0x0002;       // weight valid
        if (ch.Gross == 0) s |= 0x0010;
        if (p[12] != 0 && ch.Tracking != 0) s |= 0x0020;
        if (ch.Tare != 0) s |= 0x0040;
        if (ch.OpStatus == 1) s |= 0x0080;
        if (over) s |= 0x0200;
        if (!ch.Calibrated) s |= 0x0400;
        if (!ch.Enabled) s |= 0x1000;
        if ((_unsaved & (1 << c)) != 0) s |= 0x2000;
        if (ch.ZeroValid) s |= 0x4000;
        ch.Status = s;
    }

    // ---------------- requests ----------------

    public byte[] Serve(ModbusRequest r)
    {
        Tick();
        if (r.Function == ModbusFrames.FunctionReadHoldingRegisters)
        {
            var words = new ushort[r.Count];
            for (var i = 0; i < r.Count; i++)
            {
                var v = Read(r.Start + i);
                if (v < 0) return ModbusFrames.BuildExceptionResponse(r.Station, r.Function, 2);
                words[i] = (ushort)v;
            }
            return ModbusFrames.BuildReadResponse(r.Station, words);
        }
        var code = Write(r.Start, [.. r.Values]);
        if (code != 0) return ModbusFrames.BuildExceptionResponse(r.Station, r.Function, code);
        return r.Function == ModbusFrames.FunctionWriteSingleRegister
            ? ModbusFrames.BuildWriteSingleResponse(r.Station, r.Start, r.Values[0])
            : ModbusFrames.BuildWriteResponse(r.Station, r.Start, r.Count);
    }

    /// <summary>The word at an address, or -1 where the module holds none (exception 02).</summary>
    int Read(int a)
    {
        if (a < IdentityWordCount)
        {
            return a switch
            {
                AddressProductSignature => ProductSignature,
                AddressModel => _ch.Length << 8 | 1,                   // 0x0101 .. 0x0801
                AddressProtocol => ProductProtocol,
                AddressChannelCount => _ch.Length,
                AddressFirmwareVersion => FirmwareVersionV2,
                AddressPhysicalMask => (1 << _ch.Length) - 1,
                AddressEnabledMask => Mask(ch => ch.Enabled),
                AddressUnsavedMask => _unsaved,
                AddressTotalStatus => (Mask(ch => !ch.Calibrated) != 0 ? 0x0004 : 0) | (_saveStatus == 1 ? 0x0010 : 0),
                AddressSamplingRate => _rate,
                AddressSaveStatus => _saveStatus,
                AddressSaveError => _saveError,
                _ => 0,
            };
        }
        if (a < CommApplyCommand) return _staged[a - CommSettingsStart];
        if (a == CommApplyCommand) return 0;
        if (a == CommApplyStatus) return _applyStatus;
        if (a == CommApplyError) return _applyError;
        if (a < AddressRealtimeSnapshot) return _current[a - CommCurrentStart];
        if (a < AddressRealtimeSnapshot + RealtimeSnapshotWords)
        {
            var c = (a - AddressRealtimeSnapshot) / RealtimeSnapshotWordsPerChannel;
            int[] map = [0, 1, 2, 3, 4, 5, 8, 9];   // net, status, age, gross, raw
            return ChannelWord(c, map[(a - AddressRealtimeSnapshot) % RealtimeSnapshotWordsPerChannel]);
        }
        if (a >= ChannelBase0 && a < ChannelBase0 + 8 * ChannelBlockSize)
        {
            var offset = (a - ChannelBase0) % ChannelBlockSize;
            return offset < FullBlockWords ? ChannelWord((a - ChannelBase0) / ChannelBlockSize, offset) : -1;
        }
        if (a == ServiceFrameErrors) return FrameErrors & 0xFFFF;
        if (a == ServiceStartupCount) return _startups;
        if (a == ServiceResetCause) return 1;                       // power-on reset
        if (a == ServiceCalibrationSelect) return _selector;
        if (a >= ServiceCalibrationBase && a < ServiceCalibrationBase + ServiceCalibrationWords)
        {
            var ch = _ch[_selector];
            var flags = ch.Method | (ch.ZeroValid ? 0x100 : 0) | (ch.SpanValid ? 0x200 : 0);
            int[] view = [.. WordCodec.SplitI32(ch.ZeroCode), .. WordCodec.SplitI32(ch.SpanCode), .. WordCodec.SplitI32(ch.SpanRef), flags];
            return view[a - ServiceCalibrationBase];
        }
        return -1;
    }

    int ChannelWord(int c, int offset)
    {
        if (c >= _ch.Length) return offset == ChannelStatusOffset ? NotInstalledStatus : offset == DataAgeOffset ? 0xFFFF : 0;
        var ch = _ch[c];
        var period = 1000 / Hz(ch);
        ushort Lo(int v) => (ushort)(v & 0xFFFF);
        ushort Hi(int v) => (ushort)((uint)v >> 16);
        var samples = (uint)ch.Samples;
        var milliHz = (int)(Hz(ch) * 997);
        return offset switch
        {
            NetWeightOffset => Lo(ch.Net), NetWeightOffset + 1 => Hi(ch.Net),
            ChannelStatusOffset => ch.Status,
            DataAgeOffset => (int)(_now % Math.Max(period, 1)),
            GrossWeightOffset => Lo(ch.Gross), GrossWeightOffset + 1 => Hi(ch.Gross),
            RunTareOffset => Lo(ch.Tare), RunTareOffset + 1 => Hi(ch.Tare),
            RawCodeOffset => Lo(ch.Raw), RawCodeOffset + 1 => Hi(ch.Raw),
            OperationStatusOffset => ch.OpStatus,
            OperationErrorOffset => ch.OpError,
            LastActionOffset => ch.LastAction,
            SequenceOffset => ch.Sequence,
            >= ChannelParameterOffset and < ChannelActionOffset => ch.Params[offset - ChannelParameterOffset],
            DiagnosticsOffset => (int)(samples & 0xFFFF), DiagnosticsOffset + 1 => (int)(samples >> 16),
            DiagnosticsOffset + 2 => Lo(milliHz), DiagnosticsOffset + 3 => Hi(milliHz),
            DiagnosticsOffset + 4 => 0,                                  // no sampling fault
            DiagnosticsOffset + 5 => ch.Method,
            DiagnosticsOffset + 6 => Lo(ch.Tracking), DiagnosticsOffset + 7 => Hi(ch.Tracking),
            _ => 0,                                                      // reserved words, action register
        };
    }

    /// <summary>Writes words from start; returns 0 or a Modbus exception code.</summary>
    byte Write(int start, ushort[] v)
    {
        var end = start + v.Length - 1;
        if (start == AddressSamplingRate && end == start)
        {
            if (v[0] >= GlobalHz.Length) return 3;
            if (v[0] != _rate) { _rate = v[0]; MarkUnsaved(0x8000); }
            return 0;
        }
        if (start >= CommSettingsStart && end <= CommApplyCommand)
        {
            if (_applyStatus == 1) return 6;                         // busy saving the last apply
            if (start == CommApplyCommand)
            {
                if (v[0] != 1) return 3;
                _applyStatus = 1;
                _applyError = 0;
                _applyDoneAt = _now + ApplyMs;
                return 0;
            }
            if (end == CommApplyCommand) return 2;
            var staged = (ushort[])_staged.Clone();
            Array.Copy(v, 0, staged, start - CommSettingsStart, v.Length);
            if (staged[0] is < 1 or > 247 || staged[1] > 4 || staged[2] > 3) return 3;
            staged.CopyTo(_staged, 0);
            return 0;
        }
        if (start >= ChannelBase0 && start < ChannelBase0 + _ch.Length * ChannelBlockSize)
        {
            var c = (start - ChannelBase0) / ChannelBlockSize;
            var offset = (start - ChannelBase0) % ChannelBlockSize;
            var ch = _ch[c];
            if (offset >= ChannelParameterOffset && offset + v.Length <= ChannelActionOffset)
            {
                var p = (ushort[])ch.Params.Clone();
                Array.Copy(v, 0, p, offset - ChannelParameterOffset, v.Length);
                if (!ValidParameters(p)) return 3;
                if (!p.SequenceEqual(ch.Params)) { ch.Params = p; MarkUnsaved((ushort)(1 << c)); }
                return 0;
            }
            if (offset == ChannelActionOffset && v.Length == 1) return StartAction(ch, v[0]);
            return 2;
        }
        if (start == ServiceCalibrationSelect && end == start)
        {
            if (v[0] >= _ch.Length) return 3;
            _selector = v[0];
            return 0;
        }
        return 2;
    }

    /// <summary>The module's own range checks on a 22-word parameter block.</summary>
    static bool ValidParameters(ushort[] p)
    {
        int rated = WordCodec.ToI32(p[3], p[4]), reference = WordCodec.ToI32(p[5], p[6]), tare = WordCodec.ToI32(p[18], p[19]);
        return p[0] <= 2 && p[1] <= 3 && p[2] is >= 1 and <= 10000
            && rated >= 0 && reference >= 0 && (rated == 0 || reference <= rated)
            && p[7] is >= 1 and <= 10000 && p[8] is >= 1 and <= 100 && p[9] is >= 1 and <= 1000
            && p[10] is >= 1 and <= 1000 && p[11] is >= 100 and <= 30000
            && p[12] <= 1 && p[13] is >= 1 and <= 1000 && p[14] <= 1 && p[15] <= 1000 && p[16] <= 50
            && (p[14] == 0 || (p[15] >= 1 && p[16] >= 1)) && p[17] <= 1
            && tare >= 0 && (rated == 0 || tare <= rated)
            && p[20] is >= CorrectionMin and <= CorrectionMax && p[21] <= 4;
    }

    // ---------------- actions and saving ----------------

    byte StartAction(Channel ch, ushort action)
    {
        if (action == 0) return 0;
        if (ch.OpStatus == 1) return 6;
        ch.Sequence++;
        ch.LastAction = action;
        ch.OpStatus = 1;
        ch.OpError = 0;
        ch.OpDoneAt = _now + OperationMs;
        return 0;
    }

    void Finish(Channel ch)
    {
        var raw = (int)Math.Round(ch.SensorZero + ch.Load * (TheorySpan(2000) / 100000.0));   // settled reading
        var sensitivity = ch.Params[ParameterSensitivityOffset];
        ushort error = 0;
        switch (ch.LastAction)
        {
            case 1 or 2 or 3 or 6 when !ch.Enabled:
                error = 2;                                              // channel closed
                break;
            case 1:                                                     // zero calibration
                ch.SpanCode += raw - ch.ZeroCode;                       // keep the gain
                ch.ZeroCode = raw;
                ch.ZeroValid = true;
                ch.Tracking = 0;
                break;
            case 2:                                                     // span with the reference weight
                var reference = ch.P32(ParameterReferenceWeightOffset);
                if (!ch.ZeroValid || reference <= 0 || raw - ch.ZeroCode < TheorySpan(sensitivity) / 100) { error = 7; break; }
                (ch.SpanCode, ch.SpanRef, ch.Method, ch.SpanValid) = (raw, reference, (ushort)1, true);
                break;
            case 6:                                                     // span from rated load and sensitivity
                var rated = ch.P32(ParameterRatedLoadOffset);
                long span = TheorySpan(sensitivity);
                if (!ch.ZeroValid || rated <= 0 || span > 8_388_607 || ch.ZeroCode + span > 8_388_607) { error = 7; break; }
                (ch.SpanCode, ch.SpanRef, ch.Method, ch.SpanValid) = (ch.ZeroCode + (int)span, rated, (ushort)2, true);
                break;
            case 3:                                                     // tare takes the gross
                if ((ch.Status & 0x0207) != 0x0007) { error = 2; break; }
                ch.RunTare = ch.Gross;
                break;
            case 4:
                ch.RunTare = 0;
                break;
            case 5:                                                     // restore this channel's defaults
                ch.Params = (ushort[])DefaultParams.Clone();
                ch.DemoCalibration();
                ch.RunTare = ch.Tracking = 0;
                break;
            case 8:
                ch.Tracking = 0;
                break;
            default:
                error = 1;                                              // unsupported action
                break;
        }
        ch.OpStatus = (ushort)(error == 0 ? 2 : 3);
        ch.OpError = error;
        if (error == 0) MarkUnsaved((ushort)(1 << Array.IndexOf(_ch, ch)));
    }

    void MarkUnsaved(ushort bits)
    {
        _unsaved |= bits;
        _saveStatus = 1;
        _saveError = 0;
        _saveDoneAt = _now + SaveMs;
    }

    ushort Mask(Func<Channel, bool> test)
    {
        var mask = 0;
        for (var c = 0; c < _ch.Length; c++) if (test(_ch[c])) mask |= 1 << c;
        return (ushort)mask;
    }

    // ---------------- state file (the module's flash) ----------------

    void LoadState()
    {
        if (_stateFile is null || !File.Exists(_stateFile)) return;
        foreach (var line in File.ReadAllLines(_stateFile))
        {
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0 || f[0].StartsWith("#")) continue;
            var n = f.Skip(1).Select(int.Parse).ToArray();
            switch (f[0])
            {
                case "startups": _startups = (ushort)n[0]; break;
                case "rate": _rate = (ushort)n[0]; break;
                case "comm": for (var i = 0; i < 3; i++) _current[i] = _boot[i] = (ushort)n[i]; break;
                case "ch" when n[0] < _ch.Length && n.Length == 29:
                    var ch = _ch[n[0]];
                    ch.Params = n.Skip(1).Take(22).Select(x => (ushort)x).ToArray();
                    (ch.ZeroCode, ch.SpanCode, ch.SpanRef, ch.Method) = (n[23], n[24], n[25], (ushort)n[26]);
                    (ch.ZeroValid, ch.SpanValid) = (n[27] != 0, n[28] != 0);
                    break;
            }
        }
    }

    void WriteState()
    {
        if (_stateFile is null) return;
        var lines = new List<string>
        {
            "# stand-in weighing module state (its flash); comm becomes current at the next start",
            $"startups {_startups}", $"rate {_rate}", $"comm {string.Join(" ", _boot)}",
        };
        for (var c = 0; c < _ch.Length; c++)
        {
            var ch = _ch[c];
            lines.Add($"ch {c} {string.Join(" ", ch.Params)} {ch.ZeroCode} {ch.SpanCode} {ch.SpanRef} {ch.Method} " +
                      $"{(ch.ZeroValid ? 1 : 0)} {(ch.SpanValid ? 1 : 0)}");
        }
        File.WriteAllLines(_stateFile, lines);
    }
}
