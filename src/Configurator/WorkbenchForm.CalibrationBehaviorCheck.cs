/*
 * Runs a scripted check of the calibration page in the embedded web view by forcing channel 7
 * through a series of states, reading each back as JSON snapshots from a page-side layout probe
 * and comparing texts, disabled flags and action counters with expected values. A mismatch is
 * added to one failure list instead of stopping the run, so one pass reports every problem. A
 * screenshot is saved at each stage, named with the viewport. The verdict goes to AddLayoutResult,
 * and an exception becomes a FAIL entry plus a language failure.
 */
using System.Text.Json;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    /// <summary>
    /// The viewport is used only to name the screenshots and label the result text.
    /// </summary>
    private async Task VerifyCalibrationBehaviorAsync(string viewport)
    {
        try
        {
            WriteDiagnostic("    ApplyUi calibration 开始");
            await ApplyUiAsync("calibration");
            WriteDiagnostic("    ApplyUi calibration 完成");
            List<string> failures = new List<string>();
            // Sets a page flag before any state is forced. It is cleared again as the last step of
            // the try block, or in the catch.
            await ExecuteScriptTrackedAsync("window.__lansariaFreezeRealtime = true;");
            await Task.Delay(120);
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.calibrationForceUnstable(7)");
            await Task.Delay(200);
            // The script result comes back as a JSON-encoded string, so it is deserialized once to
            // get the inner JSON text and then parsed. A null result becomes "{}", and GetProperty
            // then throws, which lands in the catch block.
            using (JsonDocument selectChannel = JsonDocument.Parse(JsonSerializer.Deserialize<string>(await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.calibrationSelect(7)")) ?? "{}"))
            {
                JsonElement channelRoot = selectChannel.RootElement;
                string statusText = (channelRoot.GetProperty("statusText").GetString() ?? "");
                if (!statusText.Contains("CH7", StringComparison.Ordinal)) failures.Add("选 CH7 后状态文案未跟随：" + statusText);
                if (!statusText.Contains("未标定", StringComparison.Ordinal)) failures.Add("状态 0x0401 应显示未标定：" + statusText);
            }
            await Task.Delay(200);
            // The snapshot is taken after the forced unstable state has been reselected. The
            // button must be disabled, and its tooltip must give the missing zero calibration as
            // the reason.
            JsonElement uninitialized = await RunLayoutProbeAsync("window.__lansariaLayoutProbe.calibrationSnapshot()");
            bool theoreticalDisabled = ProbeBool(uninitialized, "theoreticalDisabled");
            string theoreticalTitle = ProbeString(uninitialized, "theoreticalTitle");
            if (!theoreticalDisabled) failures.Add("未稳定时无砝码量标按钮未禁用");
            if (!theoreticalTitle.Contains("尚未完成零点标定", StringComparison.Ordinal)) failures.Add("未零标时按钮悬停原因应为“尚未完成零点标定”：" + theoreticalTitle);
            // The ternary returns an empty object literal when the probe object does not exist on
            // the page.
            JsonElement uninitializedBand = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.calibrationBandSnapshot() : '{}'");
            if (!ProbeString(uninitializedBand, "guide").Contains("零点标定", StringComparison.Ordinal)) failures.Add("未标定状态的读数带未给出“先完成零点标定”引导");
            await SaveScreenshotAsync("ui-calibration-precheck-disabled-" + viewport + ".png");
            // Next scenario: zero done but not stable. This must not block anything. The
            // theoretical button stays enabled, and the hint must mention the ten-second wait.
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.calibrationForceZeroUnstable(7)");
            await Task.Delay(200);
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.calibrationSelect(7)");
            await Task.Delay(250);
            JsonElement zeroUnstable = await RunLayoutProbeAsync("window.__lansariaLayoutProbe.calibrationSnapshot()");
            if (ProbeBool(zeroUnstable, "theoreticalDisabled")) failures.Add("已零标但未稳定时无砝码量标按钮被禁用（不应阻断）");
            string theoreticalHint = ProbeString(zeroUnstable, "theoreticalHint");
            if (!theoreticalHint.Contains("当前未稳定", StringComparison.Ordinal) || !theoreticalHint.Contains("10 秒", StringComparison.Ordinal)) failures.Add("未稳定时提示区未显示“当前未稳定…设备会在 10 秒内等待稳定”：" + theoreticalHint);
            // If the snapshot has no actionButtons array, this check is skipped and records
            // nothing. Only actions 1 and 2 are checked.
            if (zeroUnstable.TryGetProperty("actionButtons", out var unstableActionButtons))
            {
                foreach (JsonElement button in unstableActionButtons.EnumerateArray())
                {
                    int action = button.GetProperty("action").GetInt32();
                    if ((action == 1 || action == 2) && button.GetProperty("disabled").GetBoolean()) failures.Add($"未稳定时动作 {action} 按钮被禁用（不应阻断）");
                }
            }
            await SaveScreenshotAsync("ui-calibration-zero-unstable-" + viewport + ".png");
            // This state is the baseline for the band, dialog and action checks below. Its
            // snapshot is kept as ready.
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.calibrationForceDemoState(7)");
            await Task.Delay(200);
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.calibrationSelect(7)");
            await Task.Delay(200);
            JsonElement ready = await RunLayoutProbeAsync("window.__lansariaLayoutProbe.calibrationSnapshot()");
            string readyStatus = ProbeString(ready, "statusText");
            if (!readyStatus.Contains("CH7", StringComparison.Ordinal)) failures.Add("可执行状态下状态文案不是 CH7：" + readyStatus);
            await SaveScreenshotAsync("ui-calibration-ch7-" + viewport + ".png");
            // Thirty identical samples of 100000 give a peak-to-peak of 0, so the firmware
            // judgement must read stable.
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.calibrationSetBandHistory(7, Array.from({length:30},()=>100000))");
            await Task.Delay(150);
            string stableJudge = ProbeString(await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.calibrationBandSnapshot() : '{}'"), "judge");
            if (!stableJudge.Contains("固件判稳：稳定", StringComparison.Ordinal)) failures.Add("稳定样本判定错误：" + stableJudge);
            await SaveScreenshotAsync("ui-calibration-band-in-range-" + viewport + ".png");
            // Even indices give 100000 and odd indices give 103000, so the peak-to-peak is 103000
            // − 100000 = 3000. The judgement must still read stable, which shows that the raw-code
            // spread is reported separately from the stability verdict.
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.calibrationSetBandHistory(7, Array.from({length:30},(_,i)=>100000+(i%2?3000:0)))");
            await Task.Delay(150);
            JsonElement jitterBand = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.calibrationBandSnapshot() : '{}'");
            string jitterJudge = ProbeString(jitterBand, "judge");
            int peakToPeak = ProbeInt(jitterBand, "peakToPeak");
            if (!jitterJudge.Contains("固件判稳：稳定", StringComparison.Ordinal)) failures.Add("原始码波动影响了固件判稳显示：" + jitterJudge);
            if (peakToPeak != 3000) failures.Add($"原始码峰峰值应独立显示 3000：{peakToPeak}");
            await SaveScreenshotAsync("ui-calibration-band-out-of-range-" + viewport + ".png");
            // The sanity text must contain the residual-noise wording and must not contain the
            // stability-margin wording.
            string sanityText = ProbeString(await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.bandSanity() : '{}'"), "text");
            if (!sanityText.Contains("残余噪声", StringComparison.Ordinal) || sanityText.Contains("稳定判据余量", StringComparison.Ordinal)) failures.Add("标定页读数带残余噪声显示与判稳提示未分离：" + sanityText);
            // The baseline count comes from the ready snapshot, taken before the band-history
            // scripts ran. Any action sent since then would show up as a mismatch below.
            int actionBefore = ProbeInt(ready, "actionRequestCount");
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.calibrationClickTheoretical()");
            // The long wait gives the dialog time to open before the snapshot is taken.
            await Task.Delay(700);
            JsonElement dialog = await RunLayoutProbeAsync("window.__lansariaLayoutProbe.calibrationSnapshot()");
            bool dialogOpen = ProbeBool(dialog, "dialogOpen");
            string dialogSummary = ProbeString(dialog, "dialogSummary");
            if (!dialogOpen) failures.Add("无砝码量标确认框未打开");
            if (!dialogSummary.Contains("预计满量程码", StringComparison.Ordinal) || !dialogSummary.Contains("灵敏度", StringComparison.Ordinal) || !dialogSummary.Contains("额定载荷", StringComparison.Ordinal)) failures.Add("确认框未列全额定载荷/灵敏度/预计满量程码");
            // Only opening the confirmation dialog must leave the action counter unchanged.
            if (ProbeInt(dialog, "actionRequestCount") != actionBefore) failures.Add("仅打开确认框就下发了动作（不应发送）");
            await SaveScreenshotAsync("ui-calibration-theory-dialog-" + viewport + ".png");
            // Cancelling must also leave the counter at the baseline.
            await ExecuteScriptTrackedAsync("document.getElementById('theoreticalCalCancel').click();");
            await Task.Delay(250);
            if (ProbeInt(await RunLayoutProbeAsync("window.__lansariaLayoutProbe.calibrationSnapshot()"), "actionRequestCount") != actionBefore) failures.Add("取消确认框后仍下发了动作");
            // Whatever argument is passed, the check then requires that the channel recorded for
            // the last action is the selected channel 7.
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.calibrationClickAction(8)");
            await Task.Delay(500);
            JsonElement afterAction = await RunLayoutProbeAsync("window.__lansariaLayoutProbe.calibrationSnapshot()");
            if (ProbeInt(afterAction, "lastActionChannel") != 7) failures.Add($"动作实际通道={ProbeInt(afterAction, "lastActionChannel")}，期望 7");
            await Task.Delay(600);
            // Closes the result dialog that the action may have opened, so it cannot cover the
            // next scenario. The script returns true so it always has a value.
            await ExecuteScriptTrackedAsync("(()=>{const d=document.getElementById('calResultDialog'); if(d&&d.open){d.close();} return true;})()");
            await Task.Delay(300);
            // Zero done but span not done: the theoretical button and actions 1 and 2 must be
            // usable, and the tooltip must no longer ask for zero calibration.
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.calibrationForceZeroNotSpan(7)");
            await Task.Delay(200);
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.calibrationSelect(7)");
            await Task.Delay(250);
            JsonElement zeroNotSpan = await RunLayoutProbeAsync("window.__lansariaLayoutProbe.calibrationSnapshot()");
            if (ProbeBool(zeroNotSpan, "theoreticalDisabled")) failures.Add("已零标未量标（0x4405）时无砝码量标按钮被错误禁用");
            if (ProbeString(zeroNotSpan, "theoreticalTitle").Contains("尚未完成零点标定", StringComparison.Ordinal)) failures.Add("已零标未量标时仍提示“尚未完成零点标定”");
            if (zeroNotSpan.TryGetProperty("actionButtons", out var zeroActionButtons))
            {
                foreach (JsonElement button in zeroActionButtons.EnumerateArray())
                {
                    int action = button.GetProperty("action").GetInt32();
                    if ((action == 1 || action == 2) && button.GetProperty("disabled").GetBoolean()) failures.Add($"已零标未量标时动作 {action} 按钮被禁用");
                }
            }
            await SaveScreenshotAsync("ui-calibration-zero-done-not-span-" + viewport + ".png");
            await ExecuteScriptTrackedAsync("(()=>{const d=document.getElementById('calResultDialog'); if(d&&d.open){d.close();} return true;})()");
            await Task.Delay(200);
            // Sets a reference weight on channel 7 through the page's demo helper and then clicks
            // the status read. The 800 ms wait lets the read finish before the baseline count is
            // taken.
            await ExecuteScriptTrackedAsync("window.LANSARIA.demo.setParams(7,{referenceWeight:50000});document.getElementById(\"calReadStatus\").click();");
            await Task.Delay(800);
            JsonElement beforeSpan = await RunLayoutProbeAsync("window.__lansariaLayoutProbe.calibrationSnapshot()");
            int actionBeforeSpan = ProbeInt(beforeSpan, "actionRequestCount");
            // Arms a failure for the next action on channel 7, then clicks the first element whose
            // data-action is 2. The 2500 ms wait covers the round trip and the result dialog.
            await ExecuteScriptTrackedAsync("window.LANSARIA.demo.failNextAction(7)");
            await ExecuteScriptTrackedAsync("document.querySelector('[data-action=\"2\"]').click();");
            await Task.Delay(2500);
            JsonElement afterSpan = await RunLayoutProbeAsync("window.__lansariaLayoutProbe.calibrationSnapshot()");
            int actionAfterSpan = ProbeInt(afterSpan, "actionRequestCount");
            // An unchanged counter means the action was never sent. In that case the
            // failure-dialog checks below test nothing meaningful, so calStatus is added to the
            // message.
            if (actionAfterSpan == actionBeforeSpan) failures.Add($"错误码 7 测试未能触发动作（动作计数 {actionBeforeSpan}→{actionAfterSpan}，" + $"calStatus={ProbeString(afterSpan, "calStatus")}）");
            string resultBody = ProbeString(afterSpan, "calResultBody");
            string resultTitle = ProbeString(afterSpan, "calResultTitle");
            if (!(ProbeBool(afterSpan, "calResultOpen") && ProbeBool(afterSpan, "calResultFailure"))) failures.Add("砝码量标失败（错误码 7）未打开失败态结果弹窗");
            if (!resultTitle.Contains("砝码量标", StringComparison.Ordinal)) failures.Add("失败弹窗标题缺少动作名：" + resultTitle);
            if (!resultBody.Contains("①", StringComparison.Ordinal) || !resultBody.Contains("砝码参考量", StringComparison.Ordinal) || !resultBody.Contains("零点标定", StringComparison.Ordinal)) failures.Add("错误码 7 失败弹窗未追加可操作自查清单：" + resultBody);
            // Counts the ① markers as the number of split parts minus one. For example, "a①b①c"
            // gives 3 parts, so 2 markers, which fails. A body with no marker gives 0 and fails
            // here as well as in the check above.
            if (resultBody.Split('①').Length - 1 != 1) failures.Add("错误码 7 自查清单重复出现：" + resultBody);
            await SaveScreenshotAsync("ui-calibration-span-fail-" + viewport + ".png");
            await ExecuteScriptTrackedAsync("document.getElementById('calResultClose') && document.getElementById('calResultClose').click();");
            await Task.Delay(200);
            // PASS only when the list is empty. The fixed text names every scenario that was
            // covered.
            string line = $"[{((failures.Count == 0) ? "PASS" : "FAIL")}] calibration 行为 {viewport}："
                + "选CH7状态跟随/未零标禁用/零标未稳定可点+提示/确认框数据/取消不发帧/动作通道=7/零标后无码可用/错误码7弹窗清单";
            AddLayoutResult(line, failures);
            await ExecuteScriptTrackedAsync("window.__lansariaFreezeRealtime = false;");
        }
        catch (Exception exception)
        {
            // The failures list belongs to the try block, so anything collected before the
            // exception is dropped, and only the exception message is reported.
            AddLayoutResult("[FAIL] calibration 行为 " + viewport + " 检查异常：" + exception.Message, new List<string>());
            // The same message is also added to the language failures, so the run as a whole
            // counts it.
            _languageFailures.Add("calibration 行为 " + viewport + " 检查异常：" + exception.Message);
            await ExecuteScriptTrackedAsync("window.__lansariaFreezeRealtime = false;");
        }
    }
}
