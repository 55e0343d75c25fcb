/*
 * Runs live-board checks through the workbench session: a page-switch stress test of the poll
 * task, a power-cycle evidence capture written to JSON, a command benchmark run with polling on
 * and then paused, and a timeout-injection test on separately opened Modbus devices. Each step
 * connects through ConnectForDeviceCheckAsync, and each verdict goes to the check callback as a
 * condition plus label, so a failed condition is reported rather than thrown. Counters from
 * _session and TransportMetrics are snapshotted before and after the work, and only the
 * differences are judged. Every step disconnects the session and then checks that the port handle
 * and poll task are released.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using LANSARIA.Core;
using LANSARIA.Protocol;
using LANSARIA.Transport;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    /// <summary>
    /// Switches the web page SwitchCount times across four pages while sampling poll state and
    /// sending identity reads, then checks that poll starts grew by exactly the expected amount and
    /// one poll loop remains.
    /// </summary>
    private async Task RunDeviceStressPagesStepAsync(
        DeviceCheckOptions options,
        Action<string> line,
        Action<bool, string> check)
    {
        await ConnectForDeviceCheckAsync(options, line);
        check(_session.IsConnected, "压测连接成功");
        // Waits up to five seconds for two successful polls so the stress starts with monitoring
        // running; a timeout here only fails the check below and the step continues.
        var frameDeadline = DateTimeOffset.Now.AddSeconds(5);
        while (DateTimeOffset.Now < frameDeadline && _session.TotalPollSuccesses < 2)
        {
            await Task.Delay(100);
        }

        check(_session.TotalPollSuccesses >= 2, "压测开始前实时监控已读到帧");
        var switches = options.SwitchCount;
        string[] pages = ["monitor", "calibration", "parameters", "diagnostics"];
        // Baselines for counters that live for the whole session; later figures are reported as
        // deltas, so earlier steps in the same session do not affect the verdicts.
        var startsBefore = _session.PollTaskStarts;
        var duplicateStartsBefore = _session.DuplicatePollStarts;
        var duplicateLoopsBefore = _session.DuplicatePollLoopsDetected;
        var busBefore = TransportMetrics.Snapshot();
        var commands = 0;
        var commandFailures = 0;
        var pollViolations = 0;
        var pageTransitionErrors = 0;
        for (var index = 0; index < switches; index++)
        {
            // index % 4 cycles monitor, calibration, parameters, diagnostics, so indices 0, 4, 8
            // and so on land on the monitor page.
            var page = pages[index % pages.Length];
            try
            {
                await ExecuteScriptTrackedAsync($"window.__lansariaForceUi && window.__lansariaForceUi('{page}','dark','zh')");
            }
            catch (Exception)
            {
                // A script failure is counted instead of aborting, so all switches still run.
                pageTransitionErrors++;
            }

            // The 80 ms pause lets the page change take effect before poll state is sampled.
            await Task.Delay(80);
            // Samples every 20 switches; because 20 is a multiple of 4, each sample is taken on
            // the monitor page, where the rule is one live poll loop and monitoring not paused.
            if (index % 20 == 0)
            {
                var shouldPoll = page == "monitor";
                var alive = _session.PollTaskAlive;
                var loops = _session.ActivePollLoops;
                var paused = _session.IsMonitoringPaused;
                if (alive != shouldPoll || loops != (shouldPoll ? 1 : 0) || paused == shouldPoll)
                {
                    pollViolations++;
                }
            }

            // Indices 9, 19, 29 and so on: one identity read per ten switches, with failures
            // logged using the 1-based switch number.
            if (index % 10 == 9)
            {
                commands++;
                try
                {
                    _session.ReadIdentityOnce(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    commandFailures++;
                    line($"[信息] 压测命令失败（第 {index + 1} 次切换）：{ex.Message}");
                }
            }
        }

        // Settles, forces the monitor page once more, then waits 1.2 s so polling can restart
        // before the final counters are read.
        await Task.Delay(600);
        await ExecuteScriptTrackedAsync("window.__lansariaForceUi && window.__lansariaForceUi('monitor','dark','zh')");
        await Task.Delay(1200);
        var busAfter = TransportMetrics.Snapshot();
        var deltaStarts = _session.PollTaskStarts - startsBefore;
        // Counts monitor visits in the loop: with 10 switches, monitor is hit at 0, 4 and 8, and
        // (10 - 1) / 4 + 1 = 3; with 0 switches, integer division truncates -1 / 4 to 0, giving 1.
        var expectedStarts = (switches - 1) / 4 + 1;
        var deltaDuplicateStarts = _session.DuplicatePollStarts - duplicateStartsBefore;
        var deltaDuplicateLoops = _session.DuplicatePollLoopsDetected - duplicateLoopsBefore;
        var deltaTimeouts = busAfter.TimeoutTransactions - busBefore.TimeoutTransactions;
        line($"[统计] 页面切换={switches} 次（监控↔标定↔参数↔诊断）；页面通知错误={pageTransitionErrors}");
        line($"[统计] 轮询任务启动：{startsBefore} → {_session.PollTaskStarts}（+{deltaStarts}，期望 +{expectedStarts}）；" +
             $"重复启动请求={deltaDuplicateStarts}；检测到的重复轮询循环={deltaDuplicateLoops}");
        line($"[统计] 命令：{commands} 条，失败 {commandFailures}；总线超时 Δ={deltaTimeouts}；" +
             $"迟到丢弃事件 Δ={busAfter.LateDiscardEvents - busBefore.LateDiscardEvents}；" +
             $"当前活动轮询循环={_session.ActivePollLoops}；最终轮询任务存活={_session.PollTaskAlive}");
        check(pageTransitionErrors == 0, $"压测期间页面切换无脚本错误（错误 {pageTransitionErrors}）");
        check(pollViolations == 0, $"压测期间轮询状态始终正确（违规采样 {pollViolations} 次）");
        check(deltaStarts == expectedStarts, $"恢复后轮询任务启动次数严格 +{expectedStarts}（实际 +{deltaStarts}；+2 即两个轮询任务并存，直接 FAIL）");
        check(deltaDuplicateStarts == 0, $"无重复轮询启动请求（实际 {deltaDuplicateStarts}）");
        check(deltaDuplicateLoops == 0, $"未检测到两个轮询任务并存（实际 {deltaDuplicateLoops}）");
        check(_session.PollTaskAlive && _session.ActivePollLoops == 1, $"压测结束时只有一个轮询任务在运行（存活={_session.PollTaskAlive}，活动循环={_session.ActivePollLoops}）");
        check(commandFailures == 0, $"压测期间命令零失败（{commands} 条，失败 {commandFailures}）");
        check(deltaTimeouts == 0, $"压测期间命令零超时（超时 Δ={deltaTimeouts}）");
        // Checked before disconnecting, while the handle and monitoring should still be active;
        // the check after disconnect expects both released.
        check(_session.HasDeviceHandle && !_session.IsMonitoringPaused, "压测结束串口句柄仍唯一持有、监控未暂停");
        await _session.DisconnectAsync("压测结束").ConfigureAwait(false);
        check(!_session.HasDeviceHandle && !_session.PollTaskAlive, "压测结束串口与轮询均已释放");
        DumpTransactionLog(line, 24);
    }
    /// <summary>
    /// Captures header, channel parameters, realtime status and the unsaved mask, and writes them
    /// to a JSON file named after options.Phase; a second run with the same phase overwrites the
    /// earlier file.
    /// </summary>
    private async Task RunDevicePowerCycleStepAsync(
        DeviceCheckOptions options,
        Action<string> line,
        Action<bool, string> check)
    {
        var channel = options.CalibrationChannel;
        await ConnectForDeviceCheckAsync(options, line);
        check(_session.IsConnected, "断电保持取证连接成功");
        // Ten words from address 0; the signature and protocol checks at the end read index 0 and
        // index 2 of this array.
        var header = _session.ReadRawWords(0, 10, CancellationToken.None);
        var snapshot = _session.ReadSnapshot(channel, CancellationToken.None);
        // 28 words from the channel base, matching the H00 to H1B range printed below (0x1B = 27,
        // so 28 words).
        var channelWords = _session.ReadRawWords(RegisterMap.ChannelBase(channel), 28, CancellationToken.None);
        var realtime = _session.ReadRealtimeOnce(CancellationToken.None);
        var unsaved = _session.ReadUnsavedMask(CancellationToken.None);
        var live = realtime.Block.Channels[channel];
        line("[信息] 断电保持取证（phase=" + options.Phase + "）：H0000~H0009 = " + string.Join(" ", header.Select(word => word.ToString("X4"))));
        line($"[信息] CH{channel} 参数 H00~H1B = " + string.Join(" ", channelWords.Select(word => word.ToString("X4"))));
        line($"[信息] CH{channel} 状态=0x{live.Status:X4}（{live.StatusText}） " +
             $"原始码={live.RawCode} 年龄={live.AgeMs}ms 未保存掩码=0x{unsaved:X4}");
        // zeroValid is true when ZeroValidBit is set, while calibrated is true when
        // UncalibratedBit is clear.
        var powerCycleRecord = new Dictionary<string, object?>
        {
            ["phase"] = options.Phase,
            ["time"] = DateTimeOffset.Now.ToString("O"),
            ["port"] = options.Port,
            ["header"] = header,
            ["channel"] = channel,
            ["channelWords"] = channelWords,
            ["channelParameters"] = BuildParametersOnly(snapshot.Parameters),
            ["status"] = live.Status,
            ["statusText"] = live.StatusText,
            ["rawCode"] = live.RawCode,
            ["ageMs"] = live.AgeMs,
            ["grossWeight"] = live.GrossWeight,
            ["netWeight"] = live.NetWeight,
            ["zeroValid"] = (live.Status & ChannelStatus.ZeroValidBit) != 0,
            ["calibrated"] = (live.Status & ChannelStatus.UncalibratedBit) == 0,
            ["unsavedMask"] = unsaved
        };
        // Uses the report's directory when a report path is given, and falls back to the
        // application base directory when none is given or GetDirectoryName returns null, as it
        // does for a root path.
        var directory = options.ReportPath == null
            ? AppContext.BaseDirectory
            : Path.GetDirectoryName(Path.GetFullPath(options.ReportPath)) ?? AppContext.BaseDirectory;
        var snapshotPath = Path.Combine(directory, "断电保持-" + options.Phase + ".json");
        await File.WriteAllTextAsync(snapshotPath, JsonSerializer.Serialize(powerCycleRecord, new JsonSerializerOptions { WriteIndented = true }));
        line("[快照] " + snapshotPath);
        // The length guards keep the index inside the array before the comparison is made.
        check(header.Length >= 4 && header[0] == RegisterMap.ProductSignature, "H0000 产品签名 5754 正确");
        check(header.Length >= 3 && header[2] == RegisterMap.ProductProtocol, $"H0002 协议号 {RegisterMap.ProductProtocol:X4} 正确");
        await _session.DisconnectAsync("断电保持取证结束").ConfigureAwait(false);
        check(!_session.HasDeviceHandle && !_session.PollTaskAlive, "取证结束串口与轮询均已释放");
    }
    /// <summary>
    /// Sends count commands whose kind is chosen by index % 10 and times each one. Writes are
    /// capped at min(WriteCommandCount, count) and alternate StableRange between original and
    /// original + 1. The original parameters are written back at the end.
    /// </summary>
    private async Task<CommandBenchmarkResult> RunCommandBenchmarkAsync(DeviceCheckOptions options, string groupLabel, Action<string> line)
    {
        var count = options.CommandCount;
        var writes = Math.Min(options.WriteCommandCount, count);
        var channel = options.CalibrationChannel;
        // Throws before any command is sent if the session has no parameters for the channel.
        var original = _session.GetParameters(channel)
            ?? throw new IOException($"无法取得 CH{channel} 参数");
        var durations = new List<double>(count);
        var failures = 0;
        var lastError = "";
        var writeUsed = 0;
        var current = original;
        var benchmark = Stopwatch.StartNew();
        for (var index = 0; index < count; index++)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // In each block of ten, kind 0 writes while the write budget lasts, kinds 1, 4, 6
                // and 9 read a snapshot, kinds 2, 5 and 7 read diagnostics, and kinds 3 and 8 read
                // identity. Kind 0 also falls through to an identity read once the budget is
                // spent.
                var kind = index % 10;
                if (kind == 0 && writeUsed < writes)
                {
                    // The first write sets original + 1 and the next one sets it back. If
                    // WriteParameters throws, current and writeUsed stay unchanged, so the same
                    // value is tried again at the next kind-0 slot.
                    var newRange = (ushort)(current.StableRange == original.StableRange ? original.StableRange + 1 : original.StableRange);
                    var changed = current with { StableRange = newRange };
                    _session.WriteParameters(channel, changed, CancellationToken.None);
                    current = changed;
                    writeUsed++;
                }
                else if (kind is 1 or 4 or 6 or 9)
                {
                    // Rotates channels: index 1 gives channel 0, index 4 gives 1, index 6 gives 2
                    // and index 9 gives 3.
                    _session.ReadSnapshot((index / 3) % 8, CancellationToken.None);
                }
                else if (kind is 2 or 5 or 7)
                {
                    // Index 2 gives channel 1, index 5 gives 2 and index 7 gives 3.
                    _session.ReadDiagnostics((index / 2) % 8, CancellationToken.None);
                }
                else
                {
                    _session.ReadIdentityOnce(CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                failures++;
                lastError = ex.GetType().Name + "：" + ex.Message;
            }

            // Failed commands are timed too, so their durations enter the statistics.
            sw.Stop();
            durations.Add(sw.Elapsed.TotalMilliseconds);
            // Pauses 260 ms after every 20 commands. The pause adds to the total elapsed time but
            // not to per-command durations, because sw has already stopped.
            if (index % 20 == 19)
            {
                await Task.Delay(260);
            }
        }

        benchmark.Stop();
        // Runs outside the loop's try block, so a failed restore throws out of the method.
        _session.WriteParameters(channel, original, CancellationToken.None);
        durations.Sort();
        // Takes the upper middle element for even counts: with 200 durations, this is index 100.
        var median = durations.Count == 0 ? 0 : durations[durations.Count / 2];
        // Nearest-rank P99: 50 durations give ceil(49.5) - 1 = 49, the last element, and 1
        // duration gives index 0; Math.Min keeps the index in range.
        var p99 = durations.Count == 0 ? 0 : durations[Math.Min(durations.Count - 1, (int)Math.Ceiling(0.99 * durations.Count) - 1)];
        var max = durations.Count == 0 ? 0 : durations[^1];
        var average = durations.Count == 0 ? 0 : durations.Average();
        line($"[基准] {groupLabel}：{count} 条命令（含 {writes} 次写参数并回读），失败 {failures}，" +
             $"总耗时 {benchmark.Elapsed.TotalSeconds:F1}s，中位 {median:F1}ms，P99 {p99:F1}ms，" +
             $"最大 {max:F1}ms，平均 {average:F1}ms" + (failures > 0 ? "；最后错误：" + lastError : ""));
        return new CommandBenchmarkResult(count, failures, lastError, median, p99, max, average);
    }
    /// <summary>
    /// Runs the command benchmark twice, first with polling on (group A) and then with polling
    /// paused but the connection kept (group B). It compares failures, latency and transaction
    /// counters between the two groups, then resumes polling.
    /// </summary>
    private async Task RunDeviceBusBenchmarkStepAsync(
        DeviceCheckOptions options,
        Action<string> line,
        Action<bool, string> check)
    {
        await ConnectForDeviceCheckAsync(options, line);
        check(_session.IsConnected, "实板连接成功");
        // The 1.2 s wait lets polling record at least two successes before group A starts.
        await Task.Delay(1200);
        check(_session.TotalPollSuccesses >= 2, "A 组开始前实时监控轮询已运行");
        var busA0 = TransportMetrics.Snapshot();
        var groupA = await RunCommandBenchmarkAsync(options, "A 组：实时监控开启（轮询运行）", line);
        var busA1 = TransportMetrics.Snapshot();
        line($"[基准] A 组事务统计：轮询事务 +{busA1.PollTransactions - busA0.PollTransactions}，" +
             $"命令事务 +{busA1.CommandTransactions - busA0.CommandTransactions}，" +
             $"超时 +{busA1.TimeoutTransactions - busA0.TimeoutTransactions}，" +
             $"迟到丢弃事件 +{busA1.LateDiscardEvents - busA0.LateDiscardEvents}");
        // Pause reports success as a bool; the 400 ms settle lets any in-flight poll finish before
        // group B's baseline snapshot.
        var paused = await _session.PauseMonitoringAsync(WorkbenchSession.PollStopTimeoutMs);
        await Task.Delay(400);
        check(paused && !_session.PollTaskAlive, "B 组开始前实时监控轮询已暂停（连接保持）");
        var busB0 = TransportMetrics.Snapshot();
        var groupB = await RunCommandBenchmarkAsync(options, "B 组：实时监控关闭（轮询暂停）", line);
        var busB1 = TransportMetrics.Snapshot();
        line($"[基准] B 组事务统计：轮询事务 +{busB1.PollTransactions - busB0.PollTransactions}，" +
             $"命令事务 +{busB1.CommandTransactions - busB0.CommandTransactions}，" +
             $"超时 +{busB1.TimeoutTransactions - busB0.TimeoutTransactions}，" +
             $"迟到丢弃事件 +{busB1.LateDiscardEvents - busB0.LateDiscardEvents}");
        // Monitoring is resumed before the verdicts, so the session is polling again when it
        // disconnects.
        _session.ResumeMonitoring();
        await Task.Delay(400);
        check(groupA.Failures == 0, $"A 组（监控开启）200 条命令失败 0 条（实际 {groupA.Failures}）");
        check(groupB.Failures == 0, $"B 组（监控关闭）200 条命令失败 0 条（实际 {groupB.Failures}）");
        check(busA1.PollTransactions - busA0.PollTransactions > 0, "A 组期间实时监控轮询确实在运行（轮询事务计数增长）");
        check(busB1.PollTransactions - busB0.PollTransactions == 0, "B 组期间轮询已暂停（轮询事务计数不增长）");
        // Tolerance is the larger of 10 ms and 35% of B's median: a B median of 20 ms gives 10 ms,
        // so A may reach 30 ms; a B median of 60 ms gives 21 ms, so A may reach 81 ms.
        var tolerance = Math.Max(10, groupB.MedianMs * 0.35);
        check(groupA.MedianMs <= groupB.MedianMs + tolerance,
            $"监控开启未让命令明显变慢：A 中位 {groupA.MedianMs:F1}ms vs B 中位 {groupB.MedianMs:F1}ms" +
            $"（容差 {tolerance:F1}ms）");
        check(groupA.P99Ms <= 3000 && groupB.P99Ms <= 3000, $"P99 均在 3000ms 内（A {groupA.P99Ms:F1}ms，B {groupB.P99Ms:F1}ms）");
        check(groupA.MaxMs <= 5000 && groupB.MaxMs <= 5000, $"最大单命令耗时在 5000ms 内（A {groupA.MaxMs:F1}ms，B {groupB.MaxMs:F1}ms）");
        check(busA1.TimeoutTransactions - busA0.TimeoutTransactions == 0 && busB1.TimeoutTransactions - busB0.TimeoutTransactions == 0,
            "两组基准均无事务超时（命令与轮询未互相打断）");
        DumpTransactionLog(line, 12);
        await _session.DisconnectAsync("总线基准结束").ConfigureAwait(false);
        check(!_session.HasDeviceHandle && !_session.PollTaskAlive, "基准结束后串口与轮询均已释放");
    }
    /// <summary>
    /// Frees the session's port, then opens standalone devices on it. Part (a) writes the current
    /// sampling-rate code back with a 2 ms timeout and probes recovery. Part (b) reads from station
    /// 9, which is expected to time out.
    /// </summary>
    private async Task RunDeviceTimeoutInjectionStepAsync(
        DeviceCheckOptions options,
        Action<string> line,
        Action<bool, string> check)
    {
        await ConnectForDeviceCheckAsync(options, line);
        check(_session.IsConnected, "实板连接成功");
        await Task.Delay(800);
        check(_session.TotalPollSuccesses >= 1, "超时注入前实时监控轮询正常");
        // The session stays disconnected for the rest of the step so the standalone devices below
        // can open the port; the final check confirms it remained released.
        await _session.DisconnectAsync("超时注入前释放串口").ConfigureAwait(false);
        check(!_session.HasDeviceHandle, "会话串口已释放，交给注入测试独立打开");

        var injected = new SerialPortSettings(options.Port, options.BaudRate, (SerialFormat)options.FormatCode, (byte)options.Station);
        var before = TransportMetrics.Snapshot();
        line($"[信息] 注入前事务统计：轮询={before.PollTransactions}，命令={before.CommandTransactions}，" +
             $"超时={before.TimeoutTransactions}，迟到丢弃事件={before.LateDiscardEvents}");

        var timedOut = false;
        var recovered = false;
        long lateEvents = 0;
        long timeoutsDelta = 0;
        using (var device = new ModbusDevice(injected, transportSettings => new Win32SerialTransport(transportSettings)))
        {
            device.Open();
            // Copies only transaction and RX entries into the shared log under the same lock that
            // DumpTransactionLog takes. Oldest entries are dropped once the log passes 400.
            // Entries raised during Open come before this subscription and are not captured.
            device.FrameLogged += entry =>
            {
                if (entry.StartsWith("事务[", StringComparison.Ordinal) || entry.StartsWith("RX ", StringComparison.Ordinal))
                {
                    lock (_transactionLog)
                    {
                        _transactionLog.Add($"{DateTimeOffset.Now:HH:mm:ss.fff} {entry}");
                        if (_transactionLog.Count > 400)
                        {
                            _transactionLog.RemoveAt(0);
                        }
                    }
                }
            };

            // (a) 故意注入 2ms 超时写命令（写入当前采样率码相同值，不改变设备配置）。
            var original = device.Read(RegisterMap.AddressSamplingRate, 1, CancellationToken.None, TransactionKind.Command)[0];
            line($"[信息] 读取当前采样率码=0x{original:X4}（用于写回同值制造写应答超时）");
            // Reset in finally so the probe read below uses the normal timeout whether the write
            // succeeded, timed out or threw something else.
            device.TimeoutOverrideMs = 2;
            try
            {
                device.Write(RegisterMap.AddressSamplingRate, [original], CancellationToken.None, TransactionKind.Command);
                line("[信息] 注入 2ms 写超时未能触发（设备应答过快）");
            }
            catch (ModbusTimeoutException ex)
            {
                timedOut = true;
                line("[信息] 注入 2ms 超时后写请求如预期超时（未重发）：" + ex.Message);
            }
            finally
            {
                device.TimeoutOverrideMs = null;
            }

            // 等待超时事务的迟到应答到达，再验证接收缓冲已清理。
            await Task.Delay(250);
            try
            {
                var probe = device.Read(0, 8, CancellationToken.None, TransactionKind.Command);
                // Counts as recovered only when all eight words arrive and word 0 equals the
                // product signature.
                recovered = probe.Length == 8 && probe[0] == RegisterMap.ProductSignature;
                line($"[信息] 超时后下一条命令恢复正常：签名=0x{probe[0]:X4}，型号=0x{probe[1]:X4}");
            }
            catch (Exception ex)
            {
                line("[信息] 超时后命令仍失败：" + ex.Message);
            }

            // Deltas cover every transaction since the snapshot before this device was created,
            // including the reads above.
            var after = TransportMetrics.Snapshot();
            timeoutsDelta = after.TimeoutTransactions - before.TimeoutTransactions;
            lateEvents = after.LateDiscardEvents - before.LateDiscardEvents;
            var lateBytesDelta = after.LateDiscardedBytes - before.LateDiscardedBytes;
            line($"[信息] 注入后事务统计：超时 +{timeoutsDelta}，迟到丢弃事件 +{lateEvents}，迟到丢弃字节 +{lateBytesDelta}");
        }

        // timedOut stays false when the board answers within 2 ms, which fails this check without
        // stopping the step.
        check(timedOut, "注入 2ms 单事务超时后写请求按预期超时（未自动重发）");
        check(recovered, "超时后下一条命令仍正常（接收缓冲已清理，迟到应答未污染后续事务）");
        check(timeoutsDelta >= 1, "超时事务计数增加（可观测）");
        check(lateEvents >= 1, "迟到应答被识别并从接收缓冲丢弃（迟到丢弃事件计数增加）");

        // (b) 无设备站号（9）应答时，读请求应在超时上限内失败而非无限等待。
        var noDeviceObserved = false;
        // Same port settings, but addressed to station 9. A reply from that station leaves
        // noDeviceObserved false, and exceptions other than ModbusTimeoutException propagate out
        // of the step.
        using (var device = new ModbusDevice(new SerialPortSettings(options.Port, options.BaudRate, (SerialFormat)options.FormatCode, 9), transportSettings => new Win32SerialTransport(transportSettings)))
        {
            device.Open();
            try
            {
                device.Read(0, 8, CancellationToken.None, TransactionKind.Command);
            }
            catch (ModbusTimeoutException)
            {
                noDeviceObserved = true;
            }
        }

        check(noDeviceObserved, "站号 9（无设备）读请求在超时上限内报超时（不无限等待）");
        DumpTransactionLog(line, 24);
        // Rechecks the session after both standalone devices are disposed, confirming that neither
        // reopened it.
        check(!_session.HasDeviceHandle && !_session.PollTaskAlive, "验证结束后工作台会话串口与轮询均已释放");
    }
}
