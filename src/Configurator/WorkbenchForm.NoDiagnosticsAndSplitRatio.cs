/*
 * Runs two automated self-checks against the embedded web page through WebView2 script calls and
 * records each outcome as a text line. Both checks follow the same pattern: set the form size,
 * switch the page view, call a probe function on the page, wait a fixed delay, then read back a
 * JSON snapshot and compare its fields with thresholds. Failed checks add messages to a local
 * problem list. At the end each check appends one summary line to _languageAssertionLines, and
 * also to _languageFailures when any problem was found or an exception escaped. RunJsonProbeAsync
 * is the common path that turns a script result into a detached JsonElement, and ProbeDouble reads
 * numbers from it.
 */
using System.Drawing;
using System.Reflection;
using System.Text.Json;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    /// <summary>
    /// Forces the page into its no-per-channel-diagnostics state and checks the notice, the hidden
    /// cards, the greyed read buttons and that the connection stays up. It then checks that a
    /// repeated read adds no second notice and that the monitor, parameters and logs views keep
    /// working. Last, it checks that clearing the state hides the notice. Any exception becomes a
    /// single FAIL line instead of propagating.
    /// </summary>
    private async Task VerifyProductionFirmwareNoDiagnosticsAsync()
    {
        try
        {
            // problems collects one message per failed check; an empty list at the end means PASS.
            var problems = new List<string>();
            await EnsureWindowNormalAsync();
            // A fixed client size keeps the layout and screenshot the same from run to run.
            ClientSize = new Size(1480, 920);
            await Task.Delay(350);

            // A failed connection is recorded but does not stop the run, so the later checks still
            // execute.
            if (!await EnsureDemoConnectedAsync())
                problems.Add("生产固件无诊断检查前未能连接演示设备");

            await ApplyUiAsync("diagnostics");
            await Task.Delay(400);

            var snapshot = await RunJsonProbeAsync("window.__lansariaProtocolProbe.productionDiagnosticsSnapshot()");
            // Frame count taken before the forced state; the monitor check later requires
            // totalFrames to exceed this value, showing live frames continue after diagnostics
            // become unavailable.
            var framesBefore = ProbeInt(snapshot, "totalFrames");

            // Puts the page into the production-firmware state; the 1000 ms wait after it gives
            // the page time to react before the next snapshot is read.
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.forceProductionDiagnostics()");
            await Task.Delay(1000);

            snapshot = await RunJsonProbeAsync("window.__lansariaProtocolProbe.productionDiagnosticsSnapshot()");
            var notice = ProbeString(snapshot, "noticeText");

            if (!ProbeBool(snapshot, "unsupported"))
                problems.Add("H02 后未进入“生产固件无逐路诊断”状态");
            if (!ProbeBool(snapshot, "noticeVisible"))
                problems.Add("诊断页未显示生产固件无逐路诊断提示");
            // Both phrases must appear, compared ordinally; a notice containing only one of them
            // still fails.
            if (!notice.Contains("生产固件", StringComparison.Ordinal) ||
                !notice.Contains("无逐路诊断", StringComparison.Ordinal))
                problems.Add("生产固件提示文案不完整：" + notice);
            // The notice must also keep the maintenance-information wording and "UID", so that
            // text stays on screen when per-channel diagnostics are absent.
            if (!notice.Contains("维护信息", StringComparison.Ordinal) ||
                !notice.Contains("UID", StringComparison.Ordinal))
                problems.Add("无逐路诊断时未保留维护信息（H0600 身份/激活/UID）：" + notice);
            if (!ProbeBool(snapshot, "cardsHidden"))
                problems.Add("生产固件无诊断时诊断卡片未隐藏");
            if (!ProbeBool(snapshot, "readDisabled") || !ProbeBool(snapshot, "readAllDisabled"))
                problems.Add("生产固件无诊断时诊断读取按钮未置灰");
            if (!ProbeBool(snapshot, "connected"))
                problems.Add("诊断返回 H02 后连接被断开");
            // Any toast whose class contains "error" counts as a failure; the toast text is only
            // copied into the message.
            if (ProbeString(snapshot, "toastClass").Contains("error", StringComparison.Ordinal))
                problems.Add("诊断返回 H02 弹出了错误提示：" + ProbeString(snapshot, "toastText"));
            if (ProbeInt(snapshot, "dialogOpenCount") != 0)
                problems.Add("诊断返回 H02 弹出了对话框");
            if (ProbeInt(snapshot, "pending") != 0)
                problems.Add("诊断 H02 后桥请求未归零（pending=" + ProbeInt(snapshot, "pending") + "）");
            // Exactly one notice is expected after the single forced read; 0 means it was never
            // recorded and 2 or more means it repeated.
            if (ProbeInt(snapshot, "notices") != 1)
                problems.Add("友好提示应只记录一次（实际 " + ProbeInt(snapshot, "notices") + " 次）");

            await SaveScreenshotAsync("ui-prod-no-diagnostics.png");

            // 再次读取诊断不应重复刷提示也不应报错。
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.repeatDiagnosticsRead()");
            await Task.Delay(800);
            var repeated = await RunJsonProbeAsync("window.__lansariaProtocolProbe.productionDiagnosticsSnapshot()");
            // Must still be 1 after the repeat read, so the count must not grow with every
            // diagnostics poll.
            if (ProbeInt(repeated, "notices") != 1)
                problems.Add("重复读取后提示次数变为 " + ProbeInt(repeated, "notices") + "，不应每轮刷");
            if (ProbeString(repeated, "toastClass").Contains("error", StringComparison.Ordinal))
                problems.Add("重复诊断读取弹出了错误提示");
            if (!ProbeBool(repeated, "connected"))
                problems.Add("重复诊断读取后连接断开");

            // 实时监控/参数/记录页面在无诊断时也应正常工作。
            await ApplyUiAsync("monitor");
            await Task.Delay(900);
            var monitor = await RunJsonProbeAsync("window.__lansariaProtocolProbe.productionDiagnosticsSnapshot()");
            // The monitor must still report exactly 8 channels; any other count, including 0,
            // fails.
            if (ProbeInt(monitor, "channels") != 8)
                problems.Add("诊断缺失后实时监控通道数异常：" + ProbeInt(monitor, "channels"));
            if (ProbeInt(monitor, "totalFrames") <= framesBefore)
                problems.Add("诊断缺失后实时帧不再刷新");

            await ApplyUiAsync("parameters");
            await Task.Delay(800);
            // The fallback '{}' keeps the JSON parse from failing when the layout probe is absent;
            // that empty object carries no ratedLoad field.
            var parameters = await RunJsonProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.parameterDefaults() : '{}'");
            if (ProbeInt(parameters, "ratedLoad") <= 0)
                problems.Add("诊断缺失时参数页读取异常（额定载荷为空）");

            await ApplyUiAsync("logs");
            await Task.Delay(500);
            // Two snapshots 1200 ms apart on the logs view; totalFrames must rise between them,
            // showing polling continues while this view is open.
            var logsBefore = await RunJsonProbeAsync("window.__lansariaProtocolProbe.productionDiagnosticsSnapshot()");
            await Task.Delay(1200);
            var logsAfter = await RunJsonProbeAsync("window.__lansariaProtocolProbe.productionDiagnosticsSnapshot()");
            if (ProbeInt(logsAfter, "totalFrames") <= ProbeInt(logsBefore, "totalFrames"))
                problems.Add("记录与日志页因诊断缺失停止轮询");
            if (ProbeString(logsAfter, "toastClass").Contains("error", StringComparison.Ordinal))
                problems.Add("记录与日志页出现错误提示");

            // 恢复支持诊断的桥接，确认提示立即消失。
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.clearProductionDiagnostics()");
            await Task.Delay(500);
            var recovered = await RunJsonProbeAsync("window.__lansariaProtocolProbe.productionDiagnosticsSnapshot()");
            // Only notice visibility is asserted after recovery; the other fields of this snapshot
            // are not checked.
            if (ProbeBool(recovered, "noticeVisible"))
                problems.Add("恢复诊断支持后生产固件提示仍显示");

            // Values come from the first forced snapshot, not the repeated or recovered ones, plus
            // the monitor channel count and the two logs frame counts.
            var line = $"[{(problems.Count == 0 ? "PASS" : "FAIL")}] prod-no-diagnostics " +
                       $"H02提示可见={ProbeBool(snapshot, "noticeVisible")} 卡片隐藏={ProbeBool(snapshot, "cardsHidden")} " +
                       $"读取置灰={ProbeBool(snapshot, "readDisabled") && ProbeBool(snapshot, "readAllDisabled")} " +
                       $"连接保持={ProbeBool(snapshot, "connected")} 提示次数={ProbeInt(snapshot, "notices")} " +
                       $"实时通道={ProbeInt(monitor, "channels")} 日志轮询帧={ProbeInt(logsBefore, "totalFrames")}→{ProbeInt(logsAfter, "totalFrames")} " +
                       "截图=ui-prod-no-diagnostics.png";
            // Failing lines go to both lists, so _languageFailures only ever holds lines that also
            // appear in _languageAssertionLines.
            if (problems.Count > 0)
            {
                line += " problem=" + string.Join("；", problems);
                _languageFailures.Add(line);
            }

            _languageAssertionLines.Add(line);
        }
        catch (Exception ex)
        {
            // Includes the exception type name and message; problems gathered before the exception
            // are not reported.
            var line = "[FAIL] prod-no-diagnostics 检查异常：" + ex.GetType().Name + ": " + ex.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }

    /// <summary>
    /// Checks the monitor splitter through six stages: the default is near 50:50, and dragging up
    /// grows the chart and persists the ratio. A double-click returns to 50:50, and the default
    /// holds at three window sizes. A dragged ratio survives a resize, and collapsing then
    /// expanding the cards restores the prior ratio.
    /// </summary>
    private async Task VerifyMonitorSplitRatioAsync()
    {
        try
        {
            var problems = new List<string>();
            await EnsureWindowNormalAsync();
            ClientSize = new Size(1480, 920);
            await Task.Delay(400);

            await ApplyUiAsync("monitor");
            await Task.Delay(300);

            // ---------------- 1) 默认 5:5 ----------------
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.monitorResetSplitter()");
            await Task.Delay(300);
            var snapshot = await RunSplitProbeAsync();
            var defaultCard = ProbeInt(snapshot, "cardHeight");
            var defaultChart = ProbeInt(snapshot, "chartHeight");
            var defaultRatio = ProbeDouble(snapshot, "ratio");
            // Heights may differ by at most 4 px: card 300 with chart 304 passes, chart 305 fails.
            // The lower limits of 120 px for the card and 200 px for the chart are checked in
            // every stage.
            if (Math.Abs(defaultCard - defaultChart) > 4)
                problems.Add("默认不是 50:50（卡片 " + defaultCard + "px / 曲线 " + defaultChart + "px，差 " + Math.Abs(defaultCard - defaultChart) + "px）");
            if (defaultCard < 120 || defaultChart < 200)
                problems.Add("默认尺寸低于下限（卡片 " + defaultCard + "px / 曲线 " + defaultChart + "px）");
            // ProbeDouble returns 0 for a missing or non-numeric ratio, so such a snapshot fails
            // here with |0 − 0.5| = 0.5.
            if (Math.Abs(defaultRatio - 0.5) > 0.03)
                problems.Add("默认比例不是 0.5（" + defaultRatio + "）");

            await SaveScreenshotAsync("ui-monitor-split-default.png");

            // ---------------- 2) 向上拖动 ----------------
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.monitorDragSplitter(-100)");
            await Task.Delay(400);
            snapshot = await RunSplitProbeAsync();
            var dragCard = ProbeInt(snapshot, "cardHeight");
            var dragChart = ProbeInt(snapshot, "chartHeight");
            var dragRatio = ProbeDouble(snapshot, "ratio");
            var dragPersisted = ProbeDouble(snapshot, "persisted");
            if (dragChart <= defaultChart || dragCard >= defaultCard)
                problems.Add("拖动后未实现“曲线变大、卡片变小”（" + dragCard + "/" + dragChart + "）");
            // The persisted ratio must match the live ratio within 0.02, for example live 0.42
            // with persisted 0.43 passes while 0.45 fails.
            if (Math.Abs(dragPersisted - dragRatio) > 0.02)
                problems.Add("拖动比例未按拖动记忆（持久化 " + dragPersisted + "，实际 " + dragRatio + "）");
            if (dragCard < 120 || dragChart < 200)
                problems.Add("拖动后低于下限（卡片 " + dragCard + "px / 曲线 " + dragChart + "px）");

            await SaveScreenshotAsync("ui-monitor-split-dragged.png");

            // ---------------- 3) 再双击恢复 5:5 ----------------
            await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorDoubleClickSplitter()");
            await Task.Delay(350);
            snapshot = await RunSplitProbeAsync();
            var restoredCard = ProbeInt(snapshot, "cardHeight");
            var restoredChart = ProbeInt(snapshot, "chartHeight");
            if (Math.Abs(restoredCard - restoredChart) > 4)
                problems.Add("双击未恢复 50:50（" + restoredCard + "/" + restoredChart + "）");

            await SaveScreenshotAsync("ui-monitor-split-restored.png");

            // ---------------- 4) 1480 / 1280 / 1024 各档比例复核 ----------------
            var bounds = new (string Name, int W, int H)[]
            {
                ("1480x920", 1480, 920),
                ("1280x800", 1280, 800),
                ("1024x640", 1024, 640),
            };

            foreach (var (name, w, h) in bounds)
            {
                ClientSize = new Size(w, h);
                await Task.Delay(450);
                await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.monitorResetSplitter()");
                await Task.Delay(350);

                var sizeSnapshot = await RunSplitProbeAsync();
                var card = ProbeInt(sizeSnapshot, "cardHeight");
                var chart = ProbeInt(sizeSnapshot, "chartHeight");
                var ratio = ProbeDouble(sizeSnapshot, "ratio");
                if (card < 120 || chart < 200)
                    problems.Add(name + " 低于下限（卡片 " + card + "px / 曲线 " + chart + "px）");
                if (Math.Abs(card - chart) > 4)
                    problems.Add(name + " 默认不是 50:50（卡片 " + card + "px / 曲线 " + chart + "px，差 " + Math.Abs(card - chart) + "px）");
                if (Math.Abs(ratio - 0.5) > 0.05)
                    problems.Add(name + " 默认比例不是 50:50（" + ratio + "）");

                // Written as an information line for every size, whether or not that size passed.
                _languageAssertionLines.Add("[信息] 50:50 " + name + "：卡片 " + card + "px / 曲线 " + chart + "px，比例 " + ratio);
            }

            // Reset and then drag by -80 to get a non-default ratio; the resize below runs without
            // a reset, so that ratio must carry over within 0.03.
            ClientSize = new Size(1480, 920);
            await Task.Delay(450);
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.monitorResetSplitter()");
            await Task.Delay(300);
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.monitorDragSplitter(-80)");
            await Task.Delay(350);
            var dragged = await RunSplitProbeAsync();
            var keptRatio = ProbeDouble(dragged, "ratio");

            // 缩窄窗口：比例应保持已拖出的比例而不是重置回 50%。
            ClientSize = new Size(1280, 800);
            await Task.Delay(500);
            var resized = await RunSplitProbeAsync();
            var resizedRatio = ProbeDouble(resized, "ratio");
            var resizedCard = ProbeInt(resized, "cardHeight");
            var resizedChart = ProbeInt(resized, "chartHeight");
            if (Math.Abs(resizedRatio - keptRatio) > 0.03)
                problems.Add("窗口缩放未保持比例（" + keptRatio + " → " + resizedRatio + "）");
            if (resizedCard < 120 || resizedChart < 200)
                problems.Add("缩放后低于下限（" + resizedCard + "/" + resizedChart + "）");

            // ---------------- 5) 折叠卡片与展开卡片后比例记忆 ----------------
            ClientSize = new Size(1480, 920);
            await Task.Delay(450);
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.monitorResetSplitter()");
            await Task.Delay(300);
            // The positive offset drags downward, opposite to the earlier drags, so the collapse
            // test starts from a ratio on the other side of 0.5.
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.monitorDragSplitter(60)");
            await Task.Delay(350);
            var beforeCollapse = await RunSplitProbeAsync();
            var collapseRatio = ProbeDouble(beforeCollapse, "ratio");

            await ExecuteScriptTrackedAsync("document.getElementById('toggleCards').click();");
            await Task.Delay(350);
            var collapsed = await RunSplitProbeAsync();
            var collapsedChart = ProbeInt(collapsed, "chartHeight");
            // GetProperty throws when collapsed is missing; that exception ends the method through
            // the catch block as a single FAIL line.
            if (!collapsed.GetProperty("collapsed").GetBoolean() || collapsedChart < 200)
                problems.Add("折叠后曲线未占满（折叠=" + collapsed.GetProperty("collapsed") + " 曲线=" + collapsedChart + "px）");

            await ExecuteScriptTrackedAsync("document.getElementById('toggleCards').click();");
            await Task.Delay(350);
            var expanded = await RunSplitProbeAsync();
            var expandedRatio = ProbeDouble(expanded, "ratio");
            // After expanding, the ratio must return within 0.03 of the value measured before
            // collapsing.
            if (Math.Abs(expandedRatio - collapseRatio) > 0.03)
                problems.Add("展开未回到上次比例（" + collapseRatio + " → " + expandedRatio + "）");
            if (ProbeInt(expanded, "cardHeight") < 120 || ProbeInt(expanded, "chartHeight") < 200)
                problems.Add("展开后低于下限");

            // 恢复默认比例，避免影响后续检查。
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.monitorResetSplitter()");
            ClientSize = new Size(1480, 920);
            await Task.Delay(300);

            // Keeps the measured values from each stage, so a FAIL line still shows what the
            // splitter produced.
            var line = $"[{(problems.Count == 0 ? "PASS" : "FAIL")}] monitor-split " +
                       "默认=" + defaultCard + "px/" + defaultChart + "px(差" + Math.Abs(defaultCard - defaultChart) + "px, 比例" + defaultRatio + ") " +
                       "拖动=" + dragCard + "px/" + dragChart + "px(记忆" + dragPersisted + ") 双击=" + restoredCard + "px/" + restoredChart + "px " +
                       "缩放保持=" + keptRatio + "→" + resizedRatio + " 折叠/展开=" + collapseRatio + "→" + expandedRatio;

            if (problems.Count > 0)
            {
                line += " problem=" + string.Join("；", problems);
                _languageFailures.Add(line);
            }

            _languageAssertionLines.Add(line);
        }
        catch (Exception ex)
        {
            // Only the message is recorded; problems collected before the exception are lost.
            var line = "[FAIL] monitor-split 检查异常：" + ex.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }

    /// <summary>
    /// Snapshot used by every stage of the split check, read for cardHeight, chartHeight, ratio,
    /// persisted and collapsed.
    /// </summary>
    private async Task<JsonElement> RunSplitProbeAsync()
        => await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorSplitter()");

    /// <summary>
    /// Runs the script, unquotes its string result and parses it as JSON; a result that is not
    /// valid JSON throws into the caller's catch block.
    /// </summary>
    private async Task<JsonElement> RunJsonProbeAsync(string script)
    {
        using var document = JsonDocument.Parse(UnquoteScriptResult(await ExecuteScriptTrackedAsync(script)));
        // Clone is needed because the JsonDocument is disposed when this method returns; the
        // cloned element stays readable afterwards.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Returns the value only when the property exists and is a JSON number; a missing property,
    /// null or a string such as "0.5" all yield 0.
    /// </summary>
    private static double ProbeDouble(JsonElement root, string name)
        => root.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.Number
            ? prop.GetDouble()
            : 0d;
}
