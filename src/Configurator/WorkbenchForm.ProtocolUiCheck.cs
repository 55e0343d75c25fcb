/*
 * Runs a scripted self-check of the configurator's web interface: it drives page hooks through
 * script calls and reads JSON snapshots back after each step. One async method walks the stages in
 * a fixed order. First comes a forced protocol mismatch on the parameters page (warning banner,
 * device info, English translation), then the monitor page's eight channel badges under forced
 * flags, then parameter save progress and timeout, and finally the calibration page's batch
 * results and the unconfirmed-save retry. A failed expectation is added to a local list and does
 * not stop the run, and each stage restores what it forced before the next one starts. The outcome
 * is one PASS or FAIL line in the shared assertion lists, with screenshots saved along the way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using LANSARIA.Protocol;
namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    /// <summary>
    /// Never throws to its caller: any exception from a script call or JSON read is caught and
    /// recorded as a single FAIL line, which then takes the place of the summary line.
    /// </summary>
    private async Task VerifyProtocolUiAsync()
    {
        try
        {
            // Collects every mismatch across all stages; an empty list at the end is the only
            // condition for PASS.
            var failures = new List<string>();
            await EnsureWindowNormalAsync();
            // Fixes the client area at 1480×920 once the window is normalized, so the screenshots
            // below are all taken at that size.
            ClientSize = new Size(1480, 920);
            await Task.Delay(350);
            // A failed demo connection is recorded, but the run goes on so the remaining checks
            // are still reported.
            if (!await EnsureDemoConnectedAsync())
            {
                failures.Add("V2.0 检查前未能连接演示设备");
            }
            // Clears any save status left over before the save-related stages read it.
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.resetSaveStatus();");
            await ApplyUiAsync("parameters");
            // Forces the mismatch state, then waits 500 ms so the page can re-render before the
            // snapshot is taken.
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.forceProtocolMismatch(true)");
            await Task.Delay(500);
            var mismatchSnapshot = await RunJsonProbeAsync("window.__lansariaProtocolProbe.protocolSnapshot()");

            // 协议号不一致：只黄色警告，保持连接，所有按钮可用
            string warningText = ProbeString(mismatchSnapshot, "warningText");
            string warningTitle = ProbeString(mismatchSnapshot, "warningTitle");
            string deviceIdentityText = ProbeString(mismatchSnapshot, "deviceIdentityText");
            string deviceIdentityTitle = ProbeString(mismatchSnapshot, "deviceIdentityTitle");
            string permissionReason = ProbeString(mismatchSnapshot, "permissionReason");
            int disabledWriteCount = ProbeInt(mismatchSnapshot, "disabledWriteCount");
            // Uses the nested identity object only when it is a JSON object; otherwise a default
            // JsonElement, whose ValueKind is Undefined, is passed to the readers below.
            var identity = mismatchSnapshot.TryGetProperty("identity", out var identityElement)
                           && identityElement.ValueKind == JsonValueKind.Object
                ? identityElement : default;
            string identityNote = ProbeString(identity, "note");
            string accessText = ProbeString(identity, "accessText");
            string modelName = ProbeString(identity, "modelName");
            string firmware = ProbeString(identity, "firmware");
            int protocol = ProbeInt(identity, "protocol");
            int signature = ProbeInt(identity, "signature");

            // In the mismatch state the banner must be visible, the connection kept and the
            // mismatch flag set, and no write, calibration or batch button may be disabled: a
            // mismatch warns but never blocks operation.
            if (ProbeBool(mismatchSnapshot, "warningHidden"))
            {
                failures.Add("协议号不一致时黄色警告条未显示");
            }
            // The banner text must carry both protocol numbers and both guidance phrases, and any
            // wording for disabled or read-only must be absent.
            if (!(warningText.Contains("0x0200", StringComparison.Ordinal)
                  && warningText.Contains("0x0301", StringComparison.Ordinal)
                  && warningText.Contains("未做版本绑定", StringComparison.Ordinal)
                  && warningText.Contains("核对说明书", StringComparison.Ordinal)))
            {
                failures.Add("警告条文案不完整：" + warningText);
            }
            if (warningText.Contains("禁用", StringComparison.Ordinal)
                || warningText.Contains("只读", StringComparison.Ordinal))
            {
                failures.Add("警告条仍含“禁用/只读”等阻塞文案：" + warningText);
            }
            if (!warningTitle.Contains("保持连接", StringComparison.Ordinal))
            {
                failures.Add("警告条 title 未说明连接保持/未限制操作：" + warningTitle);
            }
            if (!ProbeBool(mismatchSnapshot, "connected"))
            {
                failures.Add("协议号不一致时连接被断开（要求保持连接）");
            }
            if (!ProbeBool(mismatchSnapshot, "protocolMismatch"))
            {
                failures.Add("协议号不一致状态未置位");
            }
            if (disabledWriteCount != 0)
            {
                failures.Add($"协议号不一致时仍有 {disabledWriteCount} 个写入/标定按钮被禁用（要求全部可用）");
            }
            if (ProbeBool(mismatchSnapshot, "paramWriteDisabled"))
            {
                failures.Add("协议号不一致时参数写入按钮被禁用");
            }
            if (ProbeBool(mismatchSnapshot, "actionDisabled"))
            {
                failures.Add("协议号不一致时标定动作按钮被禁用");
            }
            if (ProbeBool(mismatchSnapshot, "batchActionDisabled"))
            {
                failures.Add("协议号不一致时批量动作按钮被禁用");
            }
            // Any non-empty permission reason fails, because a mismatch must not produce a
            // permission refusal.
            if (permissionReason.Length != 0)
            {
                failures.Add("协议号不一致不得产生权限拒绝原因：" + permissionReason);
            }
            // Identity values are compared as numbers and printed as four hex digits on failure,
            // e.g. a protocol read as 512 prints as 0x0200.
            if (protocol != 0x0200 || signature != RegisterMap.ProductSignature)
            {
                failures.Add($"协议号不一致时身份读取不对：签名=0x{signature:X4} 协议=0x{protocol:X4}");
            }
            // The model name must match exactly under ordinal comparison, while the firmware only
            // has to be non-empty.
            if (!string.Equals(modelName, "MS-8WT", StringComparison.Ordinal) || firmware.Length == 0)
            {
                failures.Add("身份型号/固件显示不完整：model=" + modelName + " firmware=" + firmware);
            }
            // The device info text must show the signature and protocol labels with their hex
            // values, and its title must also name the model and firmware.
            if (!(deviceIdentityText.Contains("签名", StringComparison.Ordinal)
                  && deviceIdentityText.Contains("0x5754", StringComparison.Ordinal)
                  && deviceIdentityText.Contains("协议", StringComparison.Ordinal)
                  && deviceIdentityText.Contains("0x0200", StringComparison.Ordinal)))
            {
                failures.Add("设备信息区未显示签名/协议号：" + deviceIdentityText);
            }
            if (!(deviceIdentityTitle.Contains("MS-8WT", StringComparison.Ordinal)
                  && deviceIdentityTitle.Contains("固件", StringComparison.Ordinal)
                  && deviceIdentityTitle.Contains("签名", StringComparison.Ordinal)
                  && deviceIdentityTitle.Contains("协议", StringComparison.Ordinal)))
            {
                failures.Add("设备信息区 title 未含型号/固件/签名/协议：" + deviceIdentityTitle);
            }
            // The note must be non-empty and must mention both the protocol and the missing
            // version binding.
            if (identityNote.Length == 0
                || !identityNote.Contains("协议", StringComparison.Ordinal)
                || !identityNote.Contains("未做版本绑定", StringComparison.Ordinal))
            {
                failures.Add("协议号不一致时 identity.note 未写入警告：" + identityNote);
            }
            // The access text fails if it reads as inactive or disabled, or if it does not mention
            // the protocol.
            if (accessText.Contains("未激活", StringComparison.Ordinal)
                || accessText.Contains("禁用", StringComparison.Ordinal)
                || !accessText.Contains("协议", StringComparison.Ordinal))
            {
                failures.Add("协议号不一致时 accessText 文案错误：" + accessText);
            }

            // 英文界面：警告与设备信息区必须无中文
            await ExecuteScriptTrackedAsync("window.__lansariaForceUi('parameters','dark','en');");
            await Task.Delay(400);
            var englishSnapshot = await RunJsonProbeAsync("window.__lansariaProtocolProbe.protocolSnapshot()");
            string enWarningText = ProbeString(englishSnapshot, "warningText");
            string enDeviceIdentity = ProbeString(englishSnapshot, "deviceIdentityText");
            // The pattern matches any character in U+4E00–U+9FFF, the main CJK Unified Ideographs
            // block, so a single leftover Chinese character fails the English check; the warning
            // must still show 0x0200.
            if (!enWarningText.Contains("0x0200", StringComparison.Ordinal)
                || Regex.IsMatch(enWarningText, @"[\u4e00-\u9fff]"))
            {
                failures.Add("协议警告英文界面未翻译（含中文或缺协议号）：" + enWarningText);
            }
            if (Regex.IsMatch(enDeviceIdentity, @"[\u4e00-\u9fff]"))
            {
                failures.Add("设备信息英文界面仍含中文：" + enDeviceIdentity);
            }
            // Switches back to Chinese and waits before the screenshot, so the saved warning image
            // shows the Chinese interface.
            await ExecuteScriptTrackedAsync("window.__lansariaForceUi('parameters','dark','zh');");
            await Task.Delay(500);
            await SaveScreenshotAsync("ui-protocol-warning.png");
            // Clears the forced mismatch; the next snapshot must show the banner hidden and no
            // disabled buttons, which proves the warning state can be undone.
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.forceProtocolMismatch(false)");
            await Task.Delay(500);

            var matchedSnapshot = await RunJsonProbeAsync("window.__lansariaProtocolProbe.protocolSnapshot()");
            if (!ProbeBool(matchedSnapshot, "warningHidden"))
            {
                failures.Add("协议号一致后黄色警告条仍显示");
            }
            if (ProbeInt(matchedSnapshot, "disabledWriteCount") != 0)
            {
                failures.Add("协议号一致后写入/标定按钮仍被禁用");
            }

            // --- 监视页：8 路批量 flags 徽章判定 ---
            await ApplyUiAsync("monitor");
            // Resets the splitter, then drags it by 220, with a short wait after each step, so the
            // badge screenshot is taken at a known layout.
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.monitorResetSplitter();");
            await Task.Delay(350);
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.monitorDragSplitter(220);");
            await Task.Delay(350);
            // Forces one flag byte per channel, CH0 to CH7 in order; the badge texts and tones
            // expected below are the ones these eight bytes must produce.
            await ExecuteScriptTrackedAsync(
                "window.__lansariaProtocolProbe.forceBatchFlags([0x9F,0xDF,0xDD,0xFB,0x83,0x20,0x10,0x08])");
            await Task.Delay(500);
            var monitorBadges = await RunJsonProbeAsync("window.__lansariaProtocolProbe.badgeSnapshot()");

            // 8 路批量 flags 下发/回读 + 图表 8 通道徽章
            List<int> batchFlags = ReadIntArray(monitorBadges, "batchFlags");
            // The count check comes first and short-circuits, so positions 5 and 7 are never
            // indexed on a shorter list; those two entries spot-check that the forced bytes came
            // back in order.
            if (batchFlags.Count != 8 || batchFlags[5] != 0x20 || batchFlags[7] != 0x08)
            {
                failures.Add("批量标志未按预期下发/回读："
                    + "[" + string.Join(",", batchFlags.Select(value => value.ToString("X2"))) + "]");
            }
            // Indexed by channel number: e.g. CH4 (flag 0x83) must show the over-range text with a
            // class containing "bad", while CH0 and CH7 both expect the normal text with "ok".
            string[] badgeTexts = ["正常", "未稳定", "未标定", "未保存", "超量程",
                                   "采样故障", "重量无效", "正常"];
            string[] badgeTones = ["ok", "warn", "warn", "warn", "bad", "bad", "bad", "ok"];
            int badgeCount = 0;
            if (monitorBadges.TryGetProperty("badges", out var badgesElement))
            {
                foreach (JsonElement badge in badgesElement.EnumerateArray())
                {
                    int channel = ProbeInt(badge, "channel");
                    string text = ProbeString(badge, "text");
                    string className = ProbeString(badge, "className");
                    string title = ProbeString(badge, "title");
                    // Channels outside 0–7 are skipped before they index the expected arrays and
                    // are not counted, so stray badges show up as a wrong count rather than an
                    // exception.
                    if (channel < 0 || channel > 7)
                    {
                        continue;
                    }
                    badgeCount += 1;
                    if (!string.Equals(text, badgeTexts[channel], StringComparison.Ordinal))
                    {
                        failures.Add($"CH{channel} 徽章文案={text}，期望 {badgeTexts[channel]}（掩码决定）");
                    }
                    if (!className.Contains(badgeTones[channel], StringComparison.Ordinal))
                    {
                        failures.Add($"CH{channel} 徽章颜色类={className}，期望含 {badgeTones[channel]}");
                    }
                    // Every badge tooltip, whatever its state, must list the +0x02 mask bits.
                    if (!title.Contains("+0x02", StringComparison.Ordinal))
                    {
                        failures.Add($"CH{channel} 徽章 title 未列出 块内状态字 +0x02 掩码位");
                    }
                }
            }
            // Missing badges, or a snapshot with no badges property, leave the count below 8 and
            // fail here.
            if (badgeCount != 8)
            {
                failures.Add($"批量徽章数量={badgeCount}，期望 8");
            }
            await SaveScreenshotAsync("ui-batch-flags-8ch.png");
            // Restores the real flags and the splitter so the later stages start from the normal
            // monitor state.
            await ExecuteScriptTrackedAsync(
                "window.__lansariaProtocolProbe.restoreBatchFlags(); window.__lansariaLayoutProbe.monitorResetSplitter();");
            await Task.Delay(300);

            // --- 参数写入「保存中」等待条 + H000A 确认/超时 ---
            await ApplyUiAsync("parameters");
            // Holds the save so the write's answer comes back without a save confirmation; this
            // leaves the top bar and the parameter status line in the saving state for the 600 ms
            // snapshot.
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.holdSave(true)");
            await Task.Delay(200);
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.triggerParamWrite()");
            await Task.Delay(600);
            var savingElement = await RunJsonProbeAsync("window.__lansariaProtocolProbe.saveSnapshot()");
            string savingText = ProbeString(savingElement, "saveText");
            string paramOperation = ProbeString(savingElement, "paramOperation");
            if (ProbeBool(savingElement, "saveHidden"))
            {
                failures.Add("保存等待时顶栏保存状态未显示");
            }
            if (!savingText.Contains("保存中", StringComparison.Ordinal))
            {
                failures.Add("保存等待时顶栏未显示“保存中…”：" + savingText);
            }
            if (!paramOperation.Contains("保存中", StringComparison.Ordinal))
            {
                failures.Add("参数写入应答已回后状态行未显示“保存中…”：" + paramOperation);
            }
            await SaveScreenshotAsync("ui-save-waiting.png");
            // Releases the held save with value 2; after 700 ms both the top bar and the status
            // line must read saved, which the failure text ties to H000A=2.
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.releaseSave(2)");
            await Task.Delay(700);
            var savedElement = await RunJsonProbeAsync("window.__lansariaProtocolProbe.saveSnapshot()");
            string savedText = ProbeString(savedElement, "saveText");
            string savedParamOperation = ProbeString(savedElement, "paramOperation");
            if (!savedText.Contains("已保存", StringComparison.Ordinal))
            {
                failures.Add("H000A=2 后顶栏未显示“已保存”：" + savedText);
            }
            if (!savedParamOperation.Contains("已保存", StringComparison.Ordinal))
            {
                failures.Add("H000A=2 后参数状态行未显示“已保存”：" + savedParamOperation);
            }

            // Second pass, with the hold on and no release: after 1500 ms the top bar must show
            // the timeout text naming H000A/H000B.
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.holdSave(true)");
            await Task.Delay(150);
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.triggerParamWrite()");
            await Task.Delay(1500);
            var timeoutSnapshot = await RunJsonProbeAsync("window.__lansariaProtocolProbe.saveSnapshot()");
            string timeoutText = ProbeString(timeoutSnapshot, "saveText");
            if (!timeoutText.Contains("保存超时", StringComparison.Ordinal)
                || !timeoutText.Contains("H000A/H000B", StringComparison.Ordinal))
            {
                failures.Add("保存超时未提示检查 H000A/H000B：" + timeoutText);
            }
            // Lifts the hold, confirms the pending save and resets the status, so the calibration
            // stages do not inherit a timed-out save.
            await ExecuteScriptTrackedAsync(
                "window.__lansariaProtocolProbe.holdSave(false); window.__lansariaProtocolProbe.releaseSave(2);" +
                "window.__lansariaProtocolProbe.resetSaveStatus();");
            await Task.Delay(400);

            // --- 批量动作：发送帧 + 结果弹窗逐路状态 ID 与错误码 ---
            await ApplyUiAsync("calibration");
            // Opens the batch dialog with channels 1, 3 and 5 selected and action 2.
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.openBatchDialog([1,3,5], 2)");
            await Task.Delay(400);
            var openBatchSnapshot = await RunJsonProbeAsync("window.__lansariaProtocolProbe.batchSnapshot()");
            if (!ProbeBool(openBatchSnapshot, "open"))
            {
                failures.Add("批量动作弹窗未打开");
            }
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.runBatch()");
            await Task.Delay(1000);
            var batchResultSnapshot = await RunJsonProbeAsync("window.__lansariaProtocolProbe.batchSnapshot()");
            var batchActions = ReadIntArray(batchResultSnapshot, "actions");
            // Channels 1, 3 and 5 get action 2 and every unselected channel gets 0, giving
            // [0,2,0,2,0,2,0,0]; SequenceEqual also rejects a frame with more or fewer than eight
            // entries.
            int[] expectedBatchActions = [0, 2, 0, 2, 0, 2, 0, 0];
            if (!batchActions.SequenceEqual(expectedBatchActions))
            {
                failures.Add($"批量动作发送帧=[{string.Join(",", batchActions)}]，期望 [{string.Join(",", expectedBatchActions)}]（未勾选写 0）");
            }
            // Checks the same frame again as the bridge recorded it, so a frame shown correctly
            // but sent differently still fails; a missing or non-object record is itself a
            // failure.
            if (batchResultSnapshot.TryGetProperty("lastBatchRequest", out var lastBatchRequest)
                && lastBatchRequest.ValueKind == JsonValueKind.Object)
            {
                var bridgeActions = ReadIntArray(lastBatchRequest, "actions");
                if (!bridgeActions.SequenceEqual(expectedBatchActions))
                {
                    failures.Add($"桥实际收到的批量动作帧=[{string.Join(",", bridgeActions)}]，期望 [{string.Join(",", expectedBatchActions)}]");
                }
            }
            else
            {
                failures.Add("批量动作桥请求未被记录（lastBatchRequest 缺失）");
            }
            var batchStatuses = ReadIntArray(batchResultSnapshot, "channelStatus");
            var batchErrors = ReadIntArray(batchResultSnapshot, "channelErrors");
            // Of the three selected channels, 1 and 3 are expected at status 2 and channel 5 at
            // status 3 with error 7; unselected channels must stay at 0/0.
            int[] expectedBatchStatuses = [0, 2, 0, 2, 0, 3, 0, 0];
            int[] expectedBatchErrors = [0, 0, 0, 0, 0, 7, 0, 0];
            if (!batchStatuses.SequenceEqual(expectedBatchStatuses)
                || !batchErrors.SequenceEqual(expectedBatchErrors))
            {
                failures.Add($"批量动作逐通道状态/错误码=[{string.Join(",", batchStatuses)}]/[{string.Join(",", batchErrors)}]，"
                             + $"期望 [{string.Join(",", expectedBatchStatuses)}]/[{string.Join(",", expectedBatchErrors)}]");
            }
            // 结果弹窗逐通道展示状态 ID（+0x0A）与错误码（+0x0B）
            int resultRows = 0;
            if (batchResultSnapshot.TryGetProperty("rows", out var resultRowsElement))
            {
                foreach (JsonElement row in resultRowsElement.EnumerateArray())
                {
                    resultRows += 1;
                    int channel = ProbeInt(row, "channel");
                    int rowStatus = ProbeInt(row, "status");
                    int rowError = ProbeInt(row, "error");
                    string rowText = ProbeString(row, "text");
                    // Each row is compared with the expected status and error for its own channel;
                    // CH5's row must also explain its failure by showing the failure word and the
                    // code 7.
                    if (rowStatus != expectedBatchStatuses[channel]
                        || rowError != expectedBatchErrors[channel])
                    {
                        failures.Add($"CH{channel} 结果行状态/错误码={rowStatus}/{rowError}，期望 {expectedBatchStatuses[channel]}/{expectedBatchErrors[channel]}");
                    }
                    if (channel == 5 && (!rowText.Contains("失败", StringComparison.Ordinal)
                                         || !rowText.Contains("7", StringComparison.Ordinal)))
                    {
                        failures.Add("CH5 失败原因未逐通道展示：" + rowText);
                    }
                }
            }
            // Every row is counted, matched or not, so eight rows are required even though
            // unselected channels only show zeros.
            if (resultRows != 8)
            {
                failures.Add($"批量动作结果行数={resultRows}，期望 8（逐通道展示 +0x0A / +0x0B）");
            }
            string batchResultHint = ProbeString(batchResultSnapshot, "hint");
            // The summary must report the two channels expected at status 2 as succeeded and
            // channel 5 as failed.
            if (!batchResultHint.Contains("成功 2 路", StringComparison.Ordinal)
                || !batchResultHint.Contains("失败 1 路", StringComparison.Ordinal))
            {
                failures.Add("批量动作结果摘要不对：" + batchResultHint);
            }
            await SaveScreenshotAsync("ui-batch-action-result.png");
            // Closes the dialog and restores the forced flags before the retry stage reopens the
            // calibration page.
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.closeBatchDialog()");
            await Task.Delay(300);
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.restoreBatchFlags()");
            await Task.Delay(300);

            // --- 动作后自动保存未确认 → 重试保存提示（确认写入 Flash） ---
            await ApplyUiAsync("calibration");
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.resetSaveStatus();");
            // Primes the demo so the save after an action is reported as unconfirmed and the next
            // retry returns status 2, error code 0 and unsaved mask 0; the retry checks below look
            // for H000A=2 and H0007=0x0000 in the text.
            await ExecuteScriptTrackedAsync(
                "window.LANSARIA.demo.setActionSaveUnconfirmed(true);" +
                "window.LANSARIA.demo.setRetryAutoResult({status:2,errorCode:0,unsavedMask:0});");
            // Clicks the first element that carries data-action="1"; the 1200 ms wait lets the
            // action and its unconfirmed save finish before the snapshot.
            await ExecuteScriptTrackedAsync("document.querySelector('[data-action=\"1\"]').click();");
            await Task.Delay(1200);
            var unconfirmedElement = await RunJsonProbeAsync("window.__lansariaProtocolProbe.actionSaveSnapshot()");
            string unconfirmedBody = ProbeString(unconfirmedElement, "body");
            string unconfirmedCalStatus = ProbeString(unconfirmedElement, "calStatus");
            string unconfirmedSaveText = ProbeString(unconfirmedElement, "saveText");
            string unconfirmedSaveClass = ProbeString(unconfirmedElement, "saveClass");
            if (!ProbeBool(unconfirmedElement, "dialogOpen"))
            {
                failures.Add("动作后自动保存未确认时结果弹窗未打开");
            }
            if (!unconfirmedBody.Contains("尚未确认写入 Flash", StringComparison.Ordinal)
                || !unconfirmedBody.Contains("H0007", StringComparison.Ordinal)
                || !unconfirmedBody.Contains("重试保存", StringComparison.Ordinal))
            {
                failures.Add("“未确认写入 Flash”弹窗文案不完整：" + unconfirmedBody);
            }
            // While the save is unconfirmed, the retry button must be both visible and enabled.
            if (!ProbeBool(unconfirmedElement, "retryVisible")
                || ProbeBool(unconfirmedElement, "retryDisabled"))
            {
                failures.Add("未确认时“重试保存”按钮不可用");
            }
            if (!unconfirmedCalStatus.Contains("尚未确认写入 Flash", StringComparison.Ordinal))
            {
                failures.Add("状态行未显示“未确认写入 Flash”：" + unconfirmedCalStatus);
            }
            // The top bar must show the unconfirmed text with a class containing "bad".
            if (!unconfirmedSaveText.Contains("未确认", StringComparison.Ordinal)
                || !unconfirmedSaveClass.Contains("bad", StringComparison.Ordinal))
            {
                failures.Add("顶栏保存状态未显示未确认：" + unconfirmedSaveText + " / " + unconfirmedSaveClass);
            }
            await SaveScreenshotAsync("ui-action-save-unconfirmed.png");
            // Clicking retry uses the primed result; afterwards the dialog must be in the success
            // state only with the retry button hidden, and both the status line and the top bar
            // must read saved, the top bar with an "ok" class.
            await ExecuteScriptTrackedAsync("document.getElementById('calResultRetrySave').click();");
            await Task.Delay(1000);
            var retryOkElement = await RunJsonProbeAsync("window.__lansariaProtocolProbe.actionSaveSnapshot()");
            string retryBody = ProbeString(retryOkElement, "body");
            string retryCalStatus = ProbeString(retryOkElement, "calStatus");
            string retrySaveText = ProbeString(retryOkElement, "saveText");
            string retrySaveClass = ProbeString(retryOkElement, "saveClass");
            if (!ProbeBool(retryOkElement, "success") || ProbeBool(retryOkElement, "failure"))
            {
                failures.Add("重试保存成功后弹窗未变绿色成功态");
            }
            if (!retryBody.Contains("已保存", StringComparison.Ordinal)
                || !retryBody.Contains("H000A=2", StringComparison.Ordinal)
                || !retryBody.Contains("H0007=0x0000", StringComparison.Ordinal))
            {
                failures.Add("重试保存成功后弹窗文案不完整：" + retryBody);
            }
            if (ProbeBool(retryOkElement, "retryVisible"))
            {
                failures.Add("重试保存成功后“重试保存”按钮未隐藏");
            }
            if (!retryCalStatus.Contains("已保存", StringComparison.Ordinal)
                || !retryCalStatus.Contains("H000A=2", StringComparison.Ordinal))
            {
                failures.Add("重试保存成功后状态行未显示已保存（H000A=2）：" + retryCalStatus);
            }
            if (!retrySaveText.Contains("已保存", StringComparison.Ordinal)
                || !retrySaveClass.Contains("ok", StringComparison.Ordinal))
            {
                failures.Add("重试保存成功后顶栏保存状态不是“已保存”："
                             + retrySaveText + " / " + retrySaveClass);
            }
            await SaveScreenshotAsync("ui-action-save-retry-ok.png");
            // 关闭结果弹窗，避免残留
            await ExecuteScriptTrackedAsync(
                "(()=>{const d=document.getElementById('calResultDialog'); if(d&&d.open){d.close();} return true;})()");
            await Task.Delay(200);

            // Builds one summary line whose PASS or FAIL prefix depends only on the failure list;
            // its other fields repeat values read during the run, such as the batch frame and the
            // count of result rows.
            string detail = $"[{(failures.Count == 0 ? "PASS" : "FAIL")}] protocol-ui " +
                $"协议警告={(!ProbeBool(mismatchSnapshot, "warningHidden") ? "可见" : "缺失")} 禁用按钮={disabledWriteCount} " +
                $"连接保持={ProbeBool(mismatchSnapshot, "connected")} 设备信息={deviceIdentityText} " +
                $"批量徽章=8路掩码一致 保存等待=保存中→已保存/超时提示 " +
                $"批量动作帧=[{string.Join(",", batchActions)}] 逐通道结果={resultRows}行 " +
                $"动作保存=未确认→重试→已保存 " +
                $"截图=ui-protocol-warning/ui-batch-flags-8ch/ui-save-waiting/ui-batch-action-result" +
                $"/ui-action-save-unconfirmed/ui-action-save-retry-ok";
            // On failure the joined problems, separated by a full-width semicolon, are appended
            // and the line also goes to the failure list; the line itself always goes to the
            // assertion list.
            if (failures.Count > 0)
            {
                detail += " problem=" + string.Join("；", failures);
                _languageFailures.Add(detail);
            }
            _languageAssertionLines.Add(detail);
        }
        catch (Exception ex)
        {
            // Records only the exception's type name and message, and writes it to both lists,
            // since a run that stopped partway counts as a failure.
            string message = "[FAIL] protocol-ui 检查异常：" + ex.GetType().Name + ": " + ex.Message;
            _languageAssertionLines.Add(message);
            _languageFailures.Add(message);
        }
    }

}
