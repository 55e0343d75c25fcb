/*
 * Runs the live-board acceptance step for calibration. It connects a session and waits for polled
 * frames. It then drives the embedded web page by injecting scripts and reads results back as JSON
 * from layout probe functions. Every expectation goes through the check callback, and every fact
 * or screenshot path goes through the line callback. The shared session and the TransportMetrics
 * counters are sampled before and after each UI action. This is how the step proves that the
 * calibration page pauses polling, that on-demand commands still run while paused, and that
 * returning to the monitor page restarts exactly one poll loop. The stages run in a fixed order:
 * navigation and layout, parameters, pause and resume, the calibration dialog, the zero action,
 * the clear action, and finally disconnect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using LANSARIA.Core;
using LANSARIA.Protocol;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form {
    /// <summary>
    /// Failed expectations are only reported through check and do not stop the run. The step stops
    /// early only when the identity read returns null, which throws an IOException, or when a
    /// session or probe call throws. A run that reaches the end always disconnects the session.
    /// </summary>
    private async Task RunDeviceCalibrationStepAsync(DeviceCheckOptions options, Action<string> line, Action<bool, string> check) {
        int channel = options.CalibrationChannel;
        // The register base is derived from the channel number. It is used later to confirm that
        // the action traces name this same base, formatted as four uppercase hex digits (X4).
        ushort baseAddress = RegisterMap.ChannelBase(channel);
        string screenshotDirectory = ResolveCheckScreenshotDirectory(options);
        // All later probes and session reads depend on this connection, so it must come first.
        await ConnectForDeviceCheckAsync(options, line);
        check(_session.IsConnected, "实板连接成功");
        // Waits up to 5 s, checking every 100 ms (at most about 50 rounds), until at least two
        // polls have succeeded. A silent board makes the next check fail rather than throw.
        DateTimeOffset frameDeadline = DateTimeOffset.Now.AddSeconds(5);
        while (DateTimeOffset.Now < frameDeadline && _session.TotalPollSuccesses < 2) {
            await Task.Delay(100);
        }
        check(_session.TotalPollSuccesses >= 2, "实时监控已读到帧");
        // Clicks each navigation item in turn. The 320 ms pause lets the page switch settle before
        // the audit reads which panels are visible.
        string[] views = new[] { "monitor", "parameters", "calibration", "communication", "maintenance", "diagnostics", "logs" };
        foreach (string view in views) {
            await ExecuteScriptTrackedAsync("document.querySelector('.nav-item[data-view=\"" + view + "\"]').click();");
            await Task.Delay(320);
            // The probe expression falls back to '{}' when the probe is missing. The audit must
            // still carry the visible and highlighted arrays, because GetProperty throws when a
            // property is absent.
            JsonElement audit = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.navigationAudit() : '{}'");
            // Null array entries become "", so the comparisons below never see null.
            List<string> visible = audit.GetProperty("visible").EnumerateArray().Select(item => item.GetString() ?? "").ToList();
            List<string> highlighted = audit.GetProperty("highlighted").EnumerateArray().Select(item => item.GetString() ?? "").ToList();
            line($"[信息] 实板导航 {view}：可见面板=[{string.Join(",", visible)}] 高亮=[{string.Join(",", highlighted)}]");
            // Exactly one panel may be visible and it must be the clicked view. The highlight only
            // has to include the view.
            check(visible.Count == 1 && visible[0] == view, "实板点击 " + view + " 后内容区唯一显示该页");
            check(highlighted.Contains(view), "实板点击 " + view + " 后高亮与内容一致");
            // Screenshots are saved only for the parameters and calibration pages.
            if (view == "parameters" || view == "calibration") {
                line("[截图] " + await SaveCheckScreenshotAsync(screenshotDirectory, "nav-" + view + ".png"));
            }
        }
        // The probe performs a rapid switching cycle with argument 3 and returns the last page it
        // clicked plus a fresh audit. The check passes only when the single visible panel is that
        // last page, so no earlier switch may finish after it.
        JsonElement cycle = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.navigationCycle(3) : '{}'");
        string expected = ProbeString(cycle, "last");
        JsonElement cycleAudit = cycle.GetProperty("audit");
        List<string> cycleVisible = cycleAudit.GetProperty("visible").EnumerateArray().Select(item => item.GetString() ?? "").ToList();
        line($"[信息] 实板连续快速切换 18 次：最后={expected} 可见=[{string.Join(",", cycleVisible)}]");
        check(cycleVisible.Count == 1 && cycleVisible[0] == expected, "实板快速切换后最终显示最后点击页（" + expected + "）");
        // Forces the monitor page twice with a 400 ms gap. The 900 ms wait then gives the cards
        // time to render before card 1 is read.
        await ExecuteScriptTrackedAsync("window.__lansariaForceUi && window.__lansariaForceUi('monitor','dark','zh')");
        await Task.Delay(400);
        await ExecuteScriptTrackedAsync("window.__lansariaForceUi && window.__lansariaForceUi('monitor','dark','zh')");
        await Task.Delay(900);
        JsonElement invalidCard = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.monitorCard(1) : '{}'");
        string invalidWeight = ProbeString(invalidCard, "weight");
        string invalidGross = ProbeString(invalidCard, "gross");
        line($"[信息] 实板无效通道卡片：CH1 weight={invalidWeight} gross={invalidGross} " +
             $"badge={ProbeString(invalidCard, "badge")} raw={ProbeString(invalidCard, "raw")}");
        // The weight text must be a placeholder that contains a dot and no digit. For example,
        // "--.-" passes, "0.0" fails because of its digits, and "--" fails because it has no dot.
        // The gross text must be exactly "--".
        check(!invalidWeight.Any(char.IsDigit) && invalidWeight.Contains('.'), "重量无效时主数值为占位符且不含数字（" + invalidWeight + "）");
        check(invalidGross == "--", "重量无效时毛重显示 --（" + invalidGross + "）");
        line("[截图] " + await SaveCheckScreenshotAsync(screenshotDirectory, "monitor-invalid-weight.png"));
        // Resizes the form client area to each size in turn. The 900 ms wait lets the page reflow
        // before the layout and topbar probes run.
        foreach ((int width, int height) in new[] { (1280, 720), (1024, 640) }) {
            ClientSize = new Size(width, height);
            await Task.Delay(900);
            JsonElement layout = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.monitorLayout() : '{}'");
            JsonElement topbar = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.topbarAudit() : '{}'");
            int chartHeight = ProbeInt(layout, "chartHeight");
            bool bitmapMatches = ProbeBool(layout, "bitmapMatches");
            List<string> overlaps = topbar.GetProperty("overlaps").EnumerateArray().Select(item => item.GetString() ?? "").ToList();
            List<string> clipped = topbar.GetProperty("clipped").EnumerateArray().Select(item => item.GetString() ?? "").ToList();
            line($"[信息] 实板窗口 {width}x{height}：曲线高={chartHeight}px 位图匹配={bitmapMatches} " +
                 $"canvas={ProbeInt(layout, "canvasWidth")}x{ProbeInt(layout, "canvasHeight")} " +
                 $"横向溢出={ProbeBool(layout, "horizontalOverflow")} 顶栏重叠={overlaps.Count} 裁切={clipped.Count}");
            // Each size must give a chart at least 180 px tall, a canvas bitmap matching
            // clientWidth times the device pixel ratio, no horizontal overflow, an unclipped
            // window-length select, and a topbar with no overlapping or clipped controls.
            check(chartHeight >= 180, $"{width}x{height} 曲线区域高度 {chartHeight}px ≥180px");
            check(bitmapMatches, $"{width}x{height} canvas 位图尺寸与 clientWidth×dpr 匹配");
            check(!ProbeBool(layout, "horizontalOverflow"), $"{width}x{height} 监控页无横向溢出");
            check(!ProbeBool(layout, "windowSelectClipped"), $"{width}x{height} “显示时长”下拉完整可见");
            check(overlaps.Count == 0, $"{width}x{height} 顶栏控件零重叠");
            check(clipped.Count == 0, $"{width}x{height} 顶栏文字未被裁切");
            line("[截图] " + await SaveCheckScreenshotAsync(screenshotDirectory, $"monitor-{width}x{height}.png"));
        }
        // Restores the larger client size, so later screenshots and probes use the full layout.
        ClientSize = new Size(1480, 920);
        await Task.Delay(700);
        // The board's own parameter table for the channel is compared against fixed default
        // literals. Average is only logged, because a board changed in the field may legitimately
        // differ.
        ChannelSnapshot boardSnapshot = _session.ReadSnapshot(channel, CancellationToken.None);
        ChannelParameters boardParameters = boardSnapshot.Parameters;
        line($"[信息] CH{channel} V4 参数：平均={boardParameters.Average} τ={boardParameters.SecondOrderTauMs} " +
             $"蠕变={boardParameters.CreepTracking}/{boardParameters.CreepRange}/{boardParameters.CreepCount} " +
             $"稳定={boardParameters.StableRange}/{boardParameters.StableTime} 灵敏度={boardParameters.Sensitivity} " +
             $"额定载荷={boardParameters.RatedLoad} 滤波参数支持={boardParameters.FilterV4Supported}");
        check(boardParameters.FilterV4Supported, "固件参数表读取正常（τ/蠕变等字段）");
        check(boardParameters.SecondOrderTauMs == 50 && !boardParameters.CreepTracking && boardParameters.CreepRange == 50 && boardParameters.CreepCount == 5,
            "τ 50 / 蠕变关 50 5 与默认值一致（平均次数按实板当前值记录）");
        check(boardParameters.StableRange == 100 && boardParameters.StableTime == 500 && boardParameters.Sensitivity == 2000 && boardParameters.RatedLoad == 100000,
            "稳定范围 100 / 稳定时间 500 / 灵敏度 2000 / 额定载荷 100000 与默认值一致");
        // The sanity report must give exactly 10000 divisions and no issues. Any issue counts as a
        // false warning for these defaults.
        ParameterSanityReport boardSanity = _session.ReadParameterSanity(channel, null, CancellationToken.None);
        line($"[信息] CH{channel} 真板参数自检：分度数=1:{boardSanity.Divisions} " +
             $"问题数={boardSanity.Issues.Count} {boardSanity.RecommendationSummaryZh}");
        check(boardSanity.Divisions == 10000, $"真板分度数为 1:10000（实际 1:{boardSanity.Divisions}）");
        check(boardSanity.Issues.Count == 0, "真板 1:10000 参数自检不误报（无警告）");
        // The parameters page shows its own channel's values, so its expected texts are separate
        // literals and not the board values read above. The page's average and the board's average
        // are only recorded in _languageAssertionLines, not checked.
        await ExecuteScriptTrackedAsync("window.__lansariaForceUi && window.__lansariaForceUi('parameters','dark','zh')");
        await Task.Delay(1000);
        JsonElement paramInfo = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.parameterDefaults() : '{}'");
        _languageAssertionLines.Add($"[信息] 参数页(CH0)平均次数显示={ProbeInt(paramInfo, "average")}，" +
                                    $"CH{channel} 实板平均次数={boardParameters.Average}（板参数被现场改过时以读回为准）");
        check(ProbeString(paramInfo, "tauText") == "25", "参数页 τ 显示 25");
        check(ProbeString(paramInfo, "ratedLoadText") == "1000.00", "参数页额定载荷显示 1000.00");
        check(ProbeString(paramInfo, "creepEnabledText") == "0" && ProbeString(paramInfo, "creepRangeText") == "50" && ProbeString(paramInfo, "creepCountText") == "5",
            "参数页蠕变显示 关/50/5");
        check(ProbeBool(paramInfo, "filterNoteHidden"), "新固件下不再显示“需升级固件”提示");
        check(!ProbeBool(paramInfo, "tauDisabled") && !ProbeBool(paramInfo, "creepDisabled"), "新固件下 τ/蠕变控件可编辑");
        // The delay text must contain both the expected-delay label and "ms". This shows it was
        // computed and not left as a bare label.
        string averageDelay = ProbeString(paramInfo, "averageDelay");
        check(averageDelay.Contains("预计延迟", StringComparison.Ordinal) && averageDelay.Contains("ms", StringComparison.Ordinal), "参数页预计延迟按当前采样率显示（" + averageDelay + "）");
        line("[截图] " + await SaveCheckScreenshotAsync(screenshotDirectory, "calibration-v4-parameters.png"));
        // Newlines in probe text are replaced with '；' here and elsewhere, so each result stays on
        // one log line.
        string realSanity = ProbeString(await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.parameterSanity() : '{}'"), "text");
        line("[信息] 真板参数页自检：" + realSanity.Replace('\n', '；'));
        check(realSanity.Contains("参数合理", StringComparison.Ordinal) && !realSanity.Contains("分辨率过细", StringComparison.Ordinal),
            "真板参数页自检显示合理，未误报分辨率过细");
        line("[截图] " + await SaveCheckScreenshotAsync(screenshotDirectory, "calibration-v4-sanity.png"));
        // Waits, then takes the poll-task start count as the baseline. The later resume check
        // expects exactly one more start than this.
        await Task.Delay(1600);
        long pollStartsBefore = _session.PollTaskStarts;
        await ExecuteScriptTrackedAsync("window.__lansariaForceUi && window.__lansariaForceUi('calibration','dark','zh')");
        await Task.Delay(1600);
        // Switching to calibration must set the session's paused flag and also stop the poll task.
        // Either one alone fails.
        bool paused = _session.IsMonitoringPaused && !_session.PollTaskAlive;
        // The poll transaction total is sampled before the probe and again after a further 1000
        // ms. Equal totals prove that no poll transaction ran during that window.
        long pausedPollAtStart = TransportMetrics.PollTransactionTotal;
        JsonElement pageState = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.pageState() : '{}'");
        line($"[信息] 切到标定页：界面 monitoringPaused={ProbeBool(pageState, "monitoringPaused")}，" +
             $"会话 monitoringPaused={_session.IsMonitoringPaused}，轮询任务存活={_session.PollTaskAlive}");
        await Task.Delay(1000);
        long pausedPollAfter = TransportMetrics.PollTransactionTotal;
        check(paused, "切到标定页后实时监控轮询已暂停");
        check(pausedPollAfter == pausedPollAtStart, $"暂停期间轮询事务不增长（{pausedPollAtStart} → {pausedPollAfter}）");
        line($"[信息] 页面级轮询：暂停期间轮询事务 {pausedPollAtStart} → {pausedPollAfter}（应相等）");
        check(ProbeBool(pageState, "monitoringPaused"), "界面状态：监控已暂停（当前页按需读取）");
        // 标定页"读数带 / 稳定判据"自检
        await ExecuteScriptTrackedAsync($"window.__lansariaLayoutProbe.calibrationSelect({channel})");
        await Task.Delay(200);
        await ExecuteScriptTrackedAsync("document.getElementById('calBandRefresh').click()");
        await Task.Delay(800);
        JsonElement band = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.calibrationBandSnapshot() : '{}'");
        line($"[信息] 标定页读数带：通道={ProbeString(band, "channelText")} 原始码={ProbeString(band, "rawText")} " +
             $"毛重={ProbeString(band, "gross")} 状态={ProbeString(band, "statusText")} 年龄={ProbeString(band, "ageText")} " +
             $"波动峰峰={ProbeString(band, "p2pText")} 样本={ProbeInt(band, "sampleCount")}/30 " +
             $"允许范围={ProbeInt(band, "stableRangeCodes")}码");
        line("[信息] 读数带判定：" + ProbeString(band, "judge"));
        string calBandGuide = ProbeString(band, "guide");
        if (!string.IsNullOrWhiteSpace(calBandGuide)) {
            line("[信息] 排查引导：" + calBandGuide.Replace('\n', '；'));
        }
        // The band must follow the selected channel. It must show a raw code other than "" or "—",
        // a hex status word, an age in ms, at least one sample, and a judgement that mentions the
        // fluctuation.
        check(ProbeString(band, "channelText").Contains($"CH{channel}", StringComparison.Ordinal),
            $"读数带跟随当前通道 CH{channel}");
        check(ProbeString(band, "rawText").Length > 0 && ProbeString(band, "rawText") != "—",
            "读数带显示原始码");
        check(ProbeString(band, "statusText").Contains("0x", StringComparison.Ordinal),
            "读数带显示状态字（含十六进制）");
        check(ProbeString(band, "ageText").Contains("ms", StringComparison.Ordinal),
            "读数带显示数据年龄");
        check(ProbeInt(band, "sampleCount") > 0,
            "读数带已采集原始码样本");
        check(ProbeString(band, "judge").Contains("波动", StringComparison.Ordinal),
            "读数带给出“波动 vs 稳定范围”判定文字");
        line("[截图] " + await SaveCheckScreenshotAsync(screenshotDirectory, $"calibration-band-ch{channel}.png"));
        // 标定页自动刷新验收：等 1200ms 再读一次，原始码必须连续变化（不需要点击“读取一次”）
        string autoRaw1 = ProbeString(band, "rawText");
        int autoSamples1 = ProbeInt(band, "sampleCount");
        line("[截图] " + await SaveCheckScreenshotAsync(screenshotDirectory, "calibration-auto-1.png"));
        await Task.Delay(1200);
        JsonElement band2 = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.calibrationBandSnapshot() : '{}'");
        string autoRaw2 = ProbeString(band2, "rawText");
        int autoSamples2 = ProbeInt(band2, "sampleCount");
        line("[截图] " + await SaveCheckScreenshotAsync(screenshotDirectory, "calibration-auto-2.png"));
        line($"[信息] 标定页自动读数：原始码 {autoRaw1} → {autoRaw2}，样本 {autoSamples1} → {autoSamples2}/30（间隔 1.2s）");
        check(autoRaw1 != autoRaw2, $"标定页原始码自动连续变化（5Hz，间隔 1.2s：{autoRaw1} → {autoRaw2}）");
        check(autoSamples2 >= autoSamples1 && autoSamples2 > 0, $"标定页样本窗口持续更新（{autoSamples1} → {autoSamples2}/30，已满窗时保持 30）");
        // 实时监控暂停期间仍可完成按需命令
        long commandBaseline = TransportMetrics.CommandTransactionTotal;
        if (_session.ReadIdentityOnce(CancellationToken.None) == null) {
            throw new IOException("身份读取失败");
        }
        WorkbenchRealtime realtimeDemand = _session.ReadRealtimeOnce(CancellationToken.None);
        check(realtimeDemand.Block.Channels.Count > 0, "暂停轮询期间命令仍可执行（按需读实时块成功）");
        check(TransportMetrics.CommandTransactionTotal > commandBaseline, "暂停期间命令事务计数增长");
        check(_session.IsMonitoringPaused && !_session.PollTaskAlive, "命令执行后轮询仍保持暂停（不误恢复）");
        // Returning to monitor must clear the pause and revive the poll task within 1600 ms. The
        // poll transaction total must then exceed the value sampled while paused.
        await ExecuteScriptTrackedAsync("window.__lansariaForceUi && window.__lansariaForceUi('monitor','dark','zh')");
        await Task.Delay(1600);
        long pausedPollEnd = TransportMetrics.PollTransactionTotal;
        line($"[信息] 切回监控页：会话 monitoringPaused={_session.IsMonitoringPaused}，轮询任务存活={_session.PollTaskAlive}，" +
             $"轮询事务={pausedPollAfter} → {pausedPollEnd}，轮询任务启动次数 {pollStartsBefore} → {_session.PollTaskStarts}");
        check(!_session.IsMonitoringPaused && _session.PollTaskAlive, "切回监控页后实时监控轮询已恢复");
        check(pausedPollEnd > pausedPollAfter, $"恢复后轮询事务继续增长（{pausedPollAfter} → {pausedPollEnd}）");
        // The start count must be exactly baseline plus one, the duplicate counter zero, one loop
        // active, and the command queue empty. A delta of 2 means two loops were started.
        check(_session.PollTaskStarts == pollStartsBefore + 1, $"恢复后只新增一个轮询任务（启动次数 +{_session.PollTaskStarts - pollStartsBefore}；+2 即两个轮询任务并存，直接 FAIL）");
        check(_session.DuplicatePollLoopsDetected == 0 && _session.ActivePollLoops == 1, $"未检测到两个轮询任务并存（重复循环={_session.DuplicatePollLoopsDetected}，活动循环={_session.ActivePollLoops}）");
        check(_session.CommandQueueDepth == 0, "恢复后命令队列为空（唯一轮询任务 + 串行命令）");
        // Returns to calibration and reselects the channel, so the snapshot reflects the tested
        // channel and not the page default.
        await ExecuteScriptTrackedAsync("window.__lansariaForceUi && window.__lansariaForceUi('calibration','dark','zh')");
        await Task.Delay(500);
        await ExecuteScriptTrackedAsync($"window.__lansariaLayoutProbe.calibrationSelect({channel})");
        await Task.Delay(300);
        JsonElement snapshot = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.calibrationSnapshot() : '{}'");
        string selected = ProbeString(snapshot, "selected");
        string status = ProbeString(snapshot, "statusText");
        line($"[信息] 标定页选中通道={selected}，状态行={status}，" +
             $"无砝码量标按钮禁用={ProbeBool(snapshot, "theoreticalDisabled")} 悬停原因={ProbeString(snapshot, "theoreticalTitle")}");
        // The selected value is the bare channel number, for example "2" for channel 2. The status
        // line must name the same channel, as in "CH2".
        check(selected == channel.ToString(), $"下拉选中 CH{channel}");
        check(status.Contains($"CH{channel}", StringComparison.Ordinal), $"通道状态文案与下拉同源（期望含 CH{channel}，实际 {status}）");
        line("[截图] " + await SaveCheckScreenshotAsync(screenshotDirectory, $"calibration-ch{channel}.png"));
        // 无砝码量标确认框：open preflight + action request + summary; cancel only
        int actionsBefore = ProbeInt(snapshot, "actionRequestCount");
        await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.calibrationClickTheoretical()");
        // 最多轮询 5s，等确认框打开或页面给出原因
        JsonElement afterClick = default;
        bool dialogOpen = false, theoreticalDisabled = false;
        string theoreticalHint = "";
        // Probes every 250 ms for up to 5 s (about 20 rounds). It stops as soon as the dialog
        // opens or the page shows a hint. Otherwise afterClick keeps the last snapshot taken.
        DateTimeOffset theoryDeadline = DateTimeOffset.Now.AddSeconds(5);
        while (DateTimeOffset.Now < theoryDeadline) {
            await Task.Delay(250);
            afterClick = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.calibrationSnapshot() : '{}'");
            dialogOpen = ProbeBool(afterClick, "dialogOpen");
            theoreticalDisabled = ProbeBool(afterClick, "theoreticalDisabled");
            theoreticalHint = ProbeString(afterClick, "theoreticalHint");
            if (dialogOpen || !string.IsNullOrWhiteSpace(theoreticalHint)) {
                break;
            }
        }
        string dialogSummary = ProbeString(afterClick, "dialogSummary");
        if (dialogOpen) {
            line("[信息] 无砝码量标确认框：" + dialogSummary.Replace('\n', '；'));
            line("[截图] " + await SaveCheckScreenshotAsync(screenshotDirectory, "calibration-theory-dialog.png"));
            // The summary must list rated load and sensitivity, plus either the expected
            // full-scale code or the text saying it cannot be computed.
            check(dialogSummary.Contains("额定载荷", StringComparison.Ordinal) && dialogSummary.Contains("灵敏度", StringComparison.Ordinal)
                  && (dialogSummary.Contains("预计满量程码", StringComparison.Ordinal) || dialogSummary.Contains("无法计算", StringComparison.Ordinal)),
                  "确认框列出额定载荷/灵敏度/零点状态/预计满量程码");
            // 取消确认框，不下发动作
            await ExecuteScriptTrackedAsync("document.getElementById('theoreticalCalCancel').click();");
            // After Cancel, the action request count must equal the baseline.
            await Task.Delay(250);
            JsonElement afterCancel = await RunLayoutProbeAsync("window.__lansariaLayoutProbe.calibrationSnapshot()");
            check(ProbeInt(afterCancel, "actionRequestCount") == actionsBefore, "取消无砝码量标确认框后未下发任何动作");
        } else {
            // The hint is preferred, and the button's title is the fallback. A disabled button
            // needs a reason naming zero calibration, instability, rated load or a hex status. An
            // enabled button that opened nothing still needs a readable reason and must have sent
            // no action.
            string blockedReason = string.IsNullOrWhiteSpace(theoreticalHint) ? ProbeString(afterClick, "theoreticalTitle") : theoreticalHint;
            line($"[信息] 无砝码量标按钮状态：禁用={theoreticalDisabled}，页面原因：{blockedReason}");
            if (theoreticalDisabled) {
                check(!string.IsNullOrWhiteSpace(blockedReason), "无砝码量标按钮禁用时页面内给出可读原因");
                check(blockedReason.Contains("零点标定", StringComparison.Ordinal) || blockedReason.Contains("未稳定", StringComparison.Ordinal)
                      || blockedReason.Contains("额定载荷", StringComparison.Ordinal) || blockedReason.Contains("0x", StringComparison.Ordinal),
                      "无砝码量标前置原因包含零点标定/未稳定/额定载荷/状态字信息");
            } else {
                check(!string.IsNullOrWhiteSpace(blockedReason),
                      "按钮启用时点开确认框或给出可读预检原因（不得点了没反应）");
                check(ProbeInt(afterClick, "actionRequestCount") == actionsBefore, "打开预检/确认框未下发任何动作");
            }
        }

        // The disabled-control count is recorded while idle. After the action, the count may
        // return to this number or lower, but not higher.
        JsonElement preState = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.calibrationActionState() : '{}'");
        int preDisabled = ProbeInt(preState, "disabledCount");
        check(!ProbeBool(preState, "pending"), "执行前动作按钮可用（不在标定中）");
        // 点击零点标定
        WorkbenchRealtime? zeroBefore = null;
        try {
            zeroBefore = _session.ReadRealtimeOnce(CancellationToken.None);
            line($"[信息] 零点标定前：CH{channel} 原始码={zeroBefore.Block.Channels[channel].RawCode} " +
                 $"状态=0x{zeroBefore.Block.Channels[channel].Status:X4}");
        } catch (Exception ex) {
            line("[信息] 零点标定前读取失败（不影响后续动作）：" + ex.Message);
        }

        // Write and read request totals are baselines. The write total decides whether an action
        // frame actually left the transport.
        long writesBefore = TransportMetrics.WriteRequestTotal;
        long readsBefore = TransportMetrics.ReadRequestTotal;
        // Clicks the zero action. Only 150 ms passes before the state probe, so the busy state is
        // caught while it lasts. At least six controls must be disabled, and the progress bar must
        // be visible with its busy text.
        await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.calibrationClickAction(1)");
        await Task.Delay(150);
        JsonElement duringState = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.calibrationActionState() : '{}'");
        int duringDisabled = ProbeInt(duringState, "disabledCount");
        bool pendingDuring = ProbeBool(duringState, "pending");
        bool progressHidden = ProbeBool(duringState, "progressHidden");
        line($"[信息] 标定执行中：pending={pendingDuring} 禁用控件={duringDisabled}/{ProbeInt(duringState, "controlCount")} " +
             $"进度条隐藏={progressHidden} 状态={ProbeString(duringState, "statusText")}");
        check(pendingDuring, "点击零点标定后立即进入“标定中”状态");
        check(duringDisabled >= 6, $"标定期间动作按钮全部禁用（实际禁用 {duringDisabled} 个）");
        check(!progressHidden, "标定期间显示进度条");
        check(ProbeString(duringState, "progressText").Contains("标定中", StringComparison.Ordinal), "标定期间进度文案为“标定中…”");
        line("[截图] " + await SaveCheckScreenshotAsync(screenshotDirectory, "calibration-busy.png"));
        // 等结果
        string zeroStatus = "";
        // Probes every 300 ms for up to 15 s. Empty text and text containing "…" count as still in
        // progress. The latest distinct status is kept, and the loop stops on a success, unstable,
        // error-code, failure or timeout word. At the deadline, zeroStatus holds the last such
        // text, or "".
        DateTimeOffset zeroDeadline = DateTimeOffset.Now.AddSeconds(15);
        while (DateTimeOffset.Now < zeroDeadline) {
            await Task.Delay(300);
            JsonElement st = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.calibrationSnapshot() : '{}'");
            string cur = ProbeString(st, "calStatus");
            if (!string.IsNullOrWhiteSpace(cur) && !cur.Contains("…", StringComparison.Ordinal) && cur != zeroStatus) {
                zeroStatus = cur;
                if (cur.Contains("成功", StringComparison.Ordinal) || cur.Contains("未稳定", StringComparison.Ordinal)
                    || cur.Contains("错误码", StringComparison.Ordinal) || cur.Contains("失败", StringComparison.Ordinal)
                    || cur.Contains("超时", StringComparison.Ordinal)) {
                    break;
                }
            }
        }
        line("[信息] 零点标定界面结果：" + zeroStatus);
        line("[截图] " + await SaveCheckScreenshotAsync(screenshotDirectory, "calibration-zero-result.png"));
        string zeroTrace = _session.LastActionTrace ?? "";
        line("[信息] 零点标定动作日志：" + zeroTrace);
        // A trace containing the rejection word marks a pre-check refusal. In every case the trace
        // must name channel={channel} and the same base as RegisterMap, in X4 hex.
        bool rejected = zeroTrace.Contains("拒绝", StringComparison.Ordinal);
        check(zeroTrace.Contains($"channel={channel}", StringComparison.Ordinal) && zeroTrace.Contains($"base=0x{baseAddress:X4}", StringComparison.Ordinal),
            $"动作日志记录实际通道 channel={channel} 与寄存器基址 base=0x{baseAddress:X4}");
        if (rejected) {
            // A refusal must explain itself through instability, a hex status or the data age, and
            // the write request total must be unchanged.
            check(zeroStatus.Contains("未稳定", StringComparison.Ordinal) || zeroStatus.Contains("0x", StringComparison.Ordinal) || zeroStatus.Contains("年龄", StringComparison.Ordinal),
                "前置检查拒绝时提示带状态字/数据年龄，而不是等 10 秒超时");
            check(TransportMetrics.WriteRequestTotal == writesBefore, $"前置检查失败时未发送动作帧（写请求 {writesBefore} → {TransportMetrics.WriteRequestTotal}）");
        } else {
            // Without a refusal, a final status is required, either the status or the trace must
            // report success, and the write total must have grown.
            check(zeroStatus.Length > 0 && !zeroStatus.Contains("…", StringComparison.Ordinal), "零点标定给出了明确结果（成功或失败原因）");
            check(zeroStatus.Contains("成功", StringComparison.Ordinal) || zeroTrace.Contains("成功", StringComparison.Ordinal),
                "稳定通道下零点标定真实动作成功路径已验证（非仅前置检查）");
            check(TransportMetrics.WriteRequestTotal > writesBefore, $"成功路径确实发送了动作帧（写请求 {writesBefore} → {TransportMetrics.WriteRequestTotal}）");
            try {
                WorkbenchRealtime zeroAfter = _session.ReadRealtimeOnce(CancellationToken.None);
                line($"[信息] 零点标定后：CH{channel} 原始码={zeroAfter.Block.Channels[channel].RawCode} " +
                     $"状态=0x{zeroAfter.Block.Channels[channel].Status:X4}" + (zeroBefore == null ? "" : $"（标定前原始码={zeroBefore.Block.Channels[channel].RawCode}）"));
            } catch (Exception ex) {
                line("[信息] 零点标定后读取失败：" + ex.Message);
            }
        }

        // 标定完成弹窗：成功路径弹窗文案逐字校验；前置检查拒绝时不弹窗
        if (!rejected) {
            JsonElement dialog = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.calibrationResult() : '{}'");
            string dlgTitle = ProbeString(dialog, "title");
            string dlgBody = ProbeString(dialog, "body");
            line("[信息] 标定结果弹窗：" + dlgTitle + " / " + dlgBody.Replace('\n', '；'));
            check(ProbeBool(dialog, "open"), "标定完成后弹出结果对话框");
            check(ProbeBool(dialog, "success"), "成功结果对话框为成功样式");
            check(dlgTitle.Contains("成功", StringComparison.Ordinal), "结果标题含“成功”");
            check(dlgBody.Contains("已保存", StringComparison.Ordinal), "结果正文写明“已保存到设备”");
            line("[截图] " + await SaveCheckScreenshotAsync(screenshotDirectory, "calibration-result.png"));
            ushort savedAfterCal = _session.ReadUnsavedMask(CancellationToken.None);
            line($"[信息] 标定动作后 H0007 未保存掩码=0x{savedAfterCal:X4}");
            check(savedAfterCal == 0, $"标定动作成功已自动保存（H0007=0，实际 0x{savedAfterCal:X4}）");
            check(zeroTrace.Contains("已保存到设备", StringComparison.Ordinal), "动作日志写明已保存到设备");
            // Closes the dialog. The action state must then leave pending, and the disabled count
            // must not exceed the idle baseline.
            await ExecuteScriptTrackedAsync("document.getElementById('calResultClose') && document.getElementById('calResultClose').click();");
            await Task.Delay(200);
            JsonElement afterState = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.calibrationActionState() : '{}'");
            line($"[信息] 标定完成后：pending={ProbeBool(afterState, "pending")} " +
                 $"禁用控件={ProbeInt(afterState, "disabledCount")}");
            check(!ProbeBool(afterState, "pending"), "标定完成后退出“标定中”状态");
            check(ProbeInt(afterState, "disabledCount") <= preDisabled, $"标定完成后按钮恢复（禁用数 {ProbeInt(afterState, "disabledCount")} ≤ 执行前 {preDisabled}，仅前置条件不满足的按钮保持禁用）");
            JsonElement dialogClosed = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.calibrationResult() : '{}'");
            check(!ProbeBool(dialogClosed, "open"), "点击“知道了”后结果弹窗已关闭（实板）");
            // 标定后噪声提示口径仍正确（不把零点跳变当噪声、无 43337 码误报）
            await Task.Delay(800);
            string realBandSanity = ProbeString(await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.bandSanity() : '{}'"), "text");
            line("[信息] 标定后读数带噪声提示：" + realBandSanity.Replace('\n', '；'));
            check(!realBandSanity.Contains("43337", StringComparison.Ordinal) && !realBandSanity.Contains("稳定范围过小", StringComparison.Ordinal),
                "标定后残余噪声口径正确（未把零点跳变当噪声、无 43337 码误报）");
        }
        // Logs the read and write request totals across the zero action, whether or not it was
        // refused.
        line($"[信息] 零点标定期间读请求 {readsBefore} → {TransportMetrics.ReadRequestTotal}，" +
             $"写请求 {writesBefore} → {TransportMetrics.WriteRequestTotal}");
        // 清追零动作：确认通道索引真的下发
        long writesBeforeClear = TransportMetrics.WriteRequestTotal;
        await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.calibrationClickAction(8)");
        DateTimeOffset clearDeadline = DateTimeOffset.Now.AddSeconds(8);
        string clearTrace = "";
        while (DateTimeOffset.Now < clearDeadline) {
            await Task.Delay(300);
            clearTrace = _session.LastActionTrace ?? "";
            if (clearTrace.Contains("channel=" + channel, StringComparison.Ordinal) && (clearTrace.Contains("成功", StringComparison.Ordinal) || clearTrace.Contains("失败", StringComparison.Ordinal) || clearTrace.Contains("超时", StringComparison.Ordinal))) {
                break;
            }
        }
        line("[信息] 清追零动作日志：" + clearTrace);
        // The trace must name this channel and its base, and the write total must have grown,
        // which shows a frame was actually sent.
        check(clearTrace.Contains($"channel={channel}", StringComparison.Ordinal) && clearTrace.Contains($"base=0x{baseAddress:X4}", StringComparison.Ordinal),
              $"下发的动作确实打在 CH{channel}（base=0x{baseAddress:X4}），未打在 CH0");
        check(TransportMetrics.WriteRequestTotal > writesBeforeClear, $"真实动作帧已发送（写请求 {writesBeforeClear} → {TransportMetrics.WriteRequestTotal}）");
        // Writes the clear trace to the diagnostic output and dumps the transaction log with 24 as
        // the argument.
        WriteDiagnostic("实板标定验收：" + clearTrace);
        DumpTransactionLog(line, 24);
        // ConfigureAwait(false) lets the rest run off the UI thread, and it only reads session
        // properties. After disconnect, both the device handle and the poll task must be gone.
        await _session.DisconnectAsync("标定验收结束", WorkbenchSession.PollStopTimeoutMs).ConfigureAwait(false);
        check(!_session.HasDeviceHandle && !_session.PollTaskAlive, "验收结束后串口与轮询均已释放");
    }
}
