/*
 * Demo-mode UI self-checks that drive the embedded web page through injected scripts, read back
 * JSON snapshots from page-side probe functions, and assert on the layout, text and state they
 * report. Each Verify method follows the same pattern: bring the UI to a view, wait a fixed time,
 * run a probe script, unquote and parse its result, and collect failure messages in a local
 * problems list while taking screenshots along the way. The first three methods report one
 * PASS/FAIL line through AddLayoutResult. The calibration and service checks instead append their
 * line to _languageAssertionLines, and also to _languageFailures when anything failed. Any
 * exception is caught per method and turned into a single FAIL line, so one broken check never
 * stops the others.
 */
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using LANSARIA.Protocol;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    /// <summary>
    /// Checks that sampling-rate and factory-reset controls live only on the maintenance view, and
    /// that the navigation order and sampling card styling match what is expected. Everything is
    /// read in one script call, so all the flags describe the same DOM state.
    /// </summary>
    private async Task VerifyMaintenancePageAsync()
    {
        try
        {
            // Every check below appends a message here instead of returning early, so one run
            // reports all mismatches together. An empty list is the only PASS condition.
            var problems = new List<string>();
            await EnsureDemoConnectedAsync();
            await ApplyUiAsync("maintenance");
            // The DOM is read after a fixed 400 ms wait with no readiness test, so the probe sees
            // whatever state exists at that moment.
            await Task.Delay(400);
            // The script serializes a single object. Missing panels give false, empty strings or
            // 0, never an error, so absent elements show up as failed checks rather than
            // exceptions. samplingRowSameLine needs all four controls present and their vertical
            // centers within 1.5 px of each other. For example, centers at 20.0 and 21.4 pass, and
            // 20.0 and 21.6 fail. samplingIcons counts only tip icons that have client rects, so
            // hidden icons are not counted. Paddings are joined as top/right/bottom/left.
            const string script = """
            (()=>{const nav=[...document.querySelectorAll('.nav-item')].map(b=>b.dataset.view);const mp=document.querySelector('[data-view-panel="maintenance"]');const pp=document.querySelector('[data-view-panel="parameters"]');const cp=document.querySelector('[data-view-panel="communication"]');return JSON.stringify({nav,maintenanceHasSampling: !!(mp && mp.querySelector('#samplingRate') && mp.querySelector('#samplingWrite')),maintenanceHasFactory: !!(mp && mp.querySelector('#factoryResetOpen') && mp.querySelector('#maintenancePanel')),maintenanceText: mp ? mp.textContent : '',parametersHasSampling: !!(pp && pp.querySelector('#samplingRate')),parametersHasChannelToolbar: !!(pp && pp.querySelector('#paramToolbar')),communicationHasFactory: !!(cp && cp.querySelector('#factoryResetOpen')),communicationHasMaintenance: !!(cp && cp.querySelector('#maintenancePanel')),navMaintenanceText: (()=>{const b=document.querySelector('.nav-item[data-view="maintenance"]');return b?b.textContent.trim():'';})(),samplingIcons: (()=>{const panel=mp&&mp.querySelector('.lansaria-sampling-panel');if(!panel)return 0;return [...panel.querySelectorAll('.lansaria-tip-icon')].filter(e=>e.getClientRects().length>0).length;})(),samplingStatusText: (()=>{const e=mp&&mp.querySelector('#samplingStatus');return e?e.textContent.trim():'';})(),samplingStatusClass: (()=>{const e=mp&&mp.querySelector('#samplingStatus');return e?e.className:'';})(),samplingStatusBorder: (()=>{const e=mp&&mp.querySelector('#samplingStatus');return e?getComputedStyle(e).borderTopWidth:'';})(),samplingStatusBackground: (()=>{const e=mp&&mp.querySelector('#samplingStatus');return e?getComputedStyle(e).backgroundColor:'';})(),samplingRowSameLine: (()=>{const panel=mp&&mp.querySelector('.lansaria-sampling-panel');if(!panel)return false;const els=['#samplingRate','#samplingRead','#samplingWrite','#samplingStatus'].map(id=>panel.querySelector(id)).filter(Boolean).map(e=>e.getBoundingClientRect());if(els.length<4)return false;const centers=els.map(r=>r.top+r.height/2);return Math.max(...centers)-Math.min(...centers)<=1.5;})(),samplingRowCentered: (()=>{const panel=mp&&mp.querySelector('.lansaria-sampling-panel');if(!panel)return false;const select=panel.querySelector('#samplingRate');const status=panel.querySelector('#samplingStatus');if(!select||!status)return false;const a=select.getBoundingClientRect();const b=status.getBoundingClientRect();return Math.abs((a.top+a.height/2)-(b.top+b.height/2))<=1.5;})(),samplingPadding: (()=>{const panel=mp&&mp.querySelector('.lansaria-sampling-panel');if(!panel)return '';const c=getComputedStyle(panel);return c.paddingTop+'/'+c.paddingRight+'/'+c.paddingBottom+'/'+c.paddingLeft;})(),maintenancePadding: (()=>{const e=mp&&mp.querySelector('#maintenancePanel');if(!e)return '';const c=getComputedStyle(e);return c.paddingTop+'/'+c.paddingRight+'/'+c.paddingBottom+'/'+c.paddingLeft;})(),samplingSummary: (()=>{const e=mp&&mp.querySelector('#samplingSummary');return e?e.textContent.trim():'';})()});})()
            """;
            // The script returns a JSON string, which is unquoted and then parsed. A missing
            // property would make GetProperty throw, and the catch turns that into a FAIL line.
            var raw = UnquoteScriptResult(await ExecuteScriptTrackedAsync(script));
            using var document = JsonDocument.Parse(raw);
            var data = document.RootElement;
            // The comparison is exact and ordered through SequenceEqual: seven views, where a
            // reordering, an extra entry or a missing entry all fail.
            var expectedNav = new[] { "monitor", "parameters", "calibration", "communication", "maintenance", "diagnostics", "logs" };
            var nav = data.GetProperty("nav").EnumerateArray().Select(item => item.GetString() ?? "").ToArray();
            if (!nav.SequenceEqual(expectedNav))
            {
                problems.Add("导航顺序/项不符：" + string.Join(" / ", nav));
            }
            if (!data.GetProperty("maintenanceHasSampling").GetBoolean())
            {
                problems.Add("维护页缺少整机采样率卡片/写入按钮");
            }
            if (!data.GetProperty("maintenanceHasFactory").GetBoolean())
            {
                problems.Add("维护页缺少一键恢复出厂入口");
            }
            var maintenanceText = data.GetProperty("maintenanceText").GetString() ?? "";
            // Both phrases must appear in the maintenance panel's full textContent. The match is
            // ordinal, so it is case- and culture-exact.
            if (!maintenanceText.Contains("整机级维护", StringComparison.Ordinal) || !maintenanceText.Contains("影响全部通道", StringComparison.Ordinal))
            {
                problems.Add("维护页缺少整机级说明文案");
            }
            // This flag is inverted relative to the maintenance checks: the sampling card being
            // present on the parameters view is the failure.
            if (data.GetProperty("parametersHasSampling").GetBoolean())
            {
                problems.Add("通道参数页仍含整机采样率卡片");
            }
            if (!data.GetProperty("parametersHasChannelToolbar").GetBoolean())
            {
                problems.Add("通道参数页单通道参数区缺失");
            }
            if (data.GetProperty("communicationHasFactory").GetBoolean() || data.GetProperty("communicationHasMaintenance").GetBoolean())
            {
                problems.Add("通信参数页仍含维护/一键恢复出厂区块");
            }
            var icons = data.GetProperty("samplingIcons").GetInt32();
            // Exactly one visible info icon is allowed in the sampling card. Both zero and two are
            // failures.
            if (icons != 1) problems.Add($"维护页采样率卡片应只有 1 个 ⓘ，实际 {icons}");
            var statusText = data.GetProperty("samplingStatusText").GetString() ?? "";
            var statusClass = data.GetProperty("samplingStatusClass").GetString() ?? "";
            if (!statusText.StartsWith("采样率：", StringComparison.Ordinal)) problems.Add("采样率状态应为纯文本“采样率：…”，实际 " + statusText);
            if (statusClass.Contains("operation-status", StringComparison.Ordinal)) problems.Add("采样率状态仍带 operation-status 方框样式：" + statusClass);
            var border = data.GetProperty("samplingStatusBorder").GetString() ?? "";
            var background = data.GetProperty("samplingStatusBackground").GetString() ?? "";
            // Computed styles must show no border and no background for the status to count as
            // plain text. The background may be reported as either "rgba(0, 0, 0, 0)" or
            // "transparent", so both strings are accepted.
            if (border != "0px" || (background != "rgba(0, 0, 0, 0)" && background != "transparent")) problems.Add($"采样率状态不是纯文本（border={border} background={background}）");
            if (!data.GetProperty("samplingRowSameLine").GetBoolean() || !data.GetProperty("samplingRowCentered").GetBoolean())
                problems.Add("采样率下拉/按钮/状态未同一行垂直居中（中心线）");
            var samplingPad = data.GetProperty("samplingPadding").GetString() ?? "";
            var maintPad = data.GetProperty("maintenancePadding").GetString() ?? "";
            // The padding strings are compared as whole strings. "12px/16px/12px/16px" against
            // "12px/16px/12px/18px" fails even though only the left value differs.
            if (!string.Equals(samplingPad, maintPad, StringComparison.Ordinal)) problems.Add($"采样率卡片内边距 {samplingPad} 与恢复出厂卡片 {maintPad} 不一致");
            var summary = data.GetProperty("samplingSummary").GetString() ?? "";
            if (summary.Contains("未连接", StringComparison.Ordinal)) problems.Add("采样率摘要不应再显示“未连接”：" + summary);
            // The screenshots are taken after all assertions, so they record the state that was
            // checked. The extra view switches only produce images and add no problems.
            await SaveScreenshotAsync("ui-maintenance-sampling.png");
            await ApplyUiAsync("parameters");
            await Task.Delay(250);
            await SaveScreenshotAsync("ui-parameters-without-sampling.png");
            await ApplyUiAsync("maintenance");
            await Task.Delay(250);
            await SaveScreenshotAsync("ui-maintenance-factory-reset.png");
            // The problems list is passed along with the summary line, so the details are reported
            // next to the PASS/FAIL verdict.
            AddLayoutResult($"[{(problems.Count == 0 ? "PASS" : "FAIL")}] maintenance-page 导航7页/采样率单ⓘ同行纯文本状态/恢复出厂/参数页无采样率/通信页无维护", problems);
        }
        catch (Exception exception)
        {
            // Any problems collected before the exception are dropped. Only the exception message
            // is reported, with an empty list.
            AddLayoutResult("[FAIL] maintenance-page 检查异常：" + exception.Message, new List<string>());
        }
    }

    /// <summary>
    /// Opens the factory-reset confirmation, checks its text and buttons, confirms it, and then
    /// checks the completion summary and styling. The page probe is read twice, once before and
    /// once after confirming, and the result panel is reset at the end.
    /// </summary>
    private async Task VerifyFactoryResetUiAsync()
    {
        try
        {
            var problems = new List<string>();
            await ApplyUiAsync("maintenance");
            await Task.Delay(400);
            // Clicking through script relies on the element existing. If it is missing, the
            // page-side error surfaces from the script call and is handled by the catch.
            await ExecuteScriptTrackedAsync("document.getElementById('factoryResetOpen').click();");
            await Task.Delay(350);
            // When the probe function is absent the script yields '{}', and the first GetProperty
            // then throws KeyNotFoundException, which turns into a FAIL line.
            var dialogRaw = UnquoteScriptResult(await ExecuteScriptTrackedAsync("window.__lansariaFactoryResetProbe ? window.__lansariaFactoryResetProbe() : '{}'"));
            using (var dialogDocument = JsonDocument.Parse(dialogRaw))
            {
                var dialog = dialogDocument.RootElement;
                var text = dialog.GetProperty("dialogText").GetString() ?? "";
                if (!dialog.GetProperty("dialogOpen").GetBoolean())
                {
                    problems.Add("一键恢复出厂确认框未打开");
                }
                // Every required phrase is checked separately, so each missing one adds its own
                // message that includes the full dialog text.
                foreach (var expected in new[] { "站号1/115200/8N1", "320Hz", "激活证书", "断电重启" })
                {
                    if (!text.Contains(expected, StringComparison.Ordinal)) problems.Add("确认框缺少关键文案“" + expected + "”：" + text);
                }
                // The button labels must match exactly, not just contain the text.
                if (!string.Equals(dialog.GetProperty("confirmText").GetString(), "确定继续", StringComparison.Ordinal)
                    || !string.Equals(dialog.GetProperty("cancelText").GetString(), "取消", StringComparison.Ordinal))
                {
                    problems.Add("确认框缺少“取消/确定继续”按钮");
                }
                await SaveScreenshotAsync("ui-factory-reset-dialog.png");

                // After confirming, the check waits a fixed 2200 ms before reading the result. A
                // reset that takes longer in demo mode would be reported as incomplete.
                await ExecuteScriptTrackedAsync("document.getElementById('factoryResetConfirm').click();");
                await Task.Delay(2200);
                var resultRaw = UnquoteScriptResult(await ExecuteScriptTrackedAsync("window.__lansariaFactoryResetProbe ? window.__lansariaFactoryResetProbe() : '{}'"));
                using (var resultDocument = JsonDocument.Parse(resultRaw))
                {
                    var result = resultDocument.RootElement;
                    var summary = result.GetProperty("resultText").GetString() ?? "";
                    if (result.GetProperty("resultHidden").GetBoolean())
                    {
                        problems.Add("一键恢复出厂完成后没有结果汇总");
                    }
                    // The summary must contain both the restart phrase and the serial setting
                    // text. Either one missing fails.
                    if (!summary.Contains("请断电重启", StringComparison.Ordinal) || !summary.Contains("1/115200/8N1", StringComparison.Ordinal))
                    {
                        problems.Add("结果汇总缺少“请断电重启/1/115200/8N1”：" + summary);
                    }
                    if (!result.GetProperty("resultClass").GetString()!.Contains("success", StringComparison.Ordinal))
                    {
                        problems.Add($"演示恢复出厂成功但结果样式不是成功：{result.GetProperty("resultClass")}");
                    }
                    // This is inverted: progressHidden must be true once the reset has finished.
                    if (!result.GetProperty("progressHidden").GetBoolean())
                    {
                        problems.Add("一键恢复出厂完成后进度区未隐藏");
                    }
                    await SaveScreenshotAsync("ui-factory-reset-done.png");
                    // The result element is hidden, emptied and given back the operation-status
                    // class, so later views and checks do not see the summary from this run.
                    await ExecuteScriptTrackedAsync("(()=>{const r=document.getElementById('factoryResetResult');if(r){r.hidden=true;r.textContent='';r.className='operation-status';}return 'ok';})()");
                    AddLayoutResult($"[{(problems.Count == 0 ? "PASS" : "FAIL")}] factory-reset 确认框文案/按钮/进度/汇总", problems);
                }
            }
        }
        catch (Exception exception)
        {
            AddLayoutResult("[FAIL] factory-reset 检查异常：" + exception.Message, new List<string>());
        }
    }

    /// <summary>
    /// Forces channel 0 of the demo into two states and reads the monitor card each time. In the
    /// first state the weight is valid but the channel is uncalibrated. In the second state the
    /// weight is invalid. Overrides are cleared only when the method reaches its end normally.
    /// </summary>
    private async Task VerifyUncalibratedReferenceWeightAsync()
    {
        try
        {
            var problems = new List<string>();
            await EnsureDemoConnectedAsync();
            // The && guard makes this a no-op when __lansariaForceUi is not defined on the page.
            await ExecuteScriptTrackedAsync("window.__lansariaForceUi && window.__lansariaForceUi('monitor','dark','zh')");
            await Task.Delay(500);

            // The net value of 12345 is expected to appear as 123.45 on the card. The status word
            // 0x0407 has bit1 set, matching valid:true.
            await ExecuteScriptTrackedAsync("window.LANSARIA.demo.setChannelOverride(0,{status:0x0407,valid:true,stable:true,calibrated:false,uncalibrated:true,fault:false,overload:false,net:12345,gross:12345,raw:146316,age:5,statusText:'稳定 / 未标定'})");
            await Task.Delay(900);
            var uncalibrated = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.monitorCard(0) : '{}'");
            var weight = ProbeString(uncalibrated, "weight");
            var badge = ProbeString(uncalibrated, "badge");
            var flags = ProbeString(uncalibrated, "flags");
            // The weight is matched by substring, so units or extra text around "123.45" are
            // allowed.
            if (!weight.Contains("123.45", StringComparison.Ordinal))
            {
                problems.Add("未标定但重量有效时应显示参考重量 123.45，实际 " + weight);
            }
            if (!badge.Contains("未标定", StringComparison.Ordinal))
            {
                problems.Add("未标定通道徽章应为“未标定”，实际 " + badge);
            }
            if (flags.Contains("重量无效", StringComparison.Ordinal))
            {
                problems.Add("未标定但重量有效时不应显示“重量无效”：" + flags);
            }
            if (!flags.Contains("未标定", StringComparison.Ordinal))
            {
                problems.Add("未标定通道缺少“未标定”标签：" + flags);
            }
            await SaveScreenshotAsync("ui-monitor-uncalibrated-reference.png");

            // 0x0405 differs from 0x0407 only in bit1, so this override clears bit1 and sets
            // valid:false while keeping the same net, gross and raw values.
            await ExecuteScriptTrackedAsync("window.LANSARIA.demo.setChannelOverride(0,{status:0x0405,valid:false,stable:true,calibrated:false,uncalibrated:true,fault:false,overload:false,net:12345,gross:12345,raw:146316,age:5,statusText:'未稳定 / 未标定'})");
            await Task.Delay(900);
            var notValid = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.monitorCard(0) : '{}'");
            var dimWeight = ProbeString(notValid, "weight");
            var dimBadge = ProbeString(notValid, "badge");
            var dimFlags = ProbeString(notValid, "flags");
            // The placeholder rule is that no digit may appear and at least one '.' must. A value
            // like "123.45" fails because it has digits, and "—" fails because it has no '.'.
            if (dimWeight.Any(char.IsDigit) || !dimWeight.Contains('.'))
            {
                problems.Add("bit1=0 时净重应为占位符，实际 " + dimWeight);
            }
            if (!dimBadge.Contains("重量无效", StringComparison.Ordinal))
            {
                problems.Add("bit1=0 时徽章应为“重量无效”，实际 " + dimBadge);
            }
            if (!dimFlags.Contains("重量无效", StringComparison.Ordinal))
            {
                problems.Add("bit1=0 时缺少“重量无效”标签：" + dimFlags);
            }
            await SaveScreenshotAsync("ui-monitor-weight-invalid-bit1.png");
            // Removing the overrides returns channel 0 to normal demo data before the next check
            // runs.
            await ExecuteScriptTrackedAsync("window.LANSARIA.demo.clearChannelOverrides()");
            await Task.Delay(300);

            AddLayoutResult($"[{(problems.Count == 0 ? "PASS" : "FAIL")}] uncalibrated-weight 未标定显示参考重量+未标定标签，bit1=0 显示重量无效", problems);
        }
        catch (Exception exception)
        {
            AddLayoutResult("[FAIL] uncalibrated-weight 检查异常：" + exception.Message, new List<string>());
        }
    }

    /// <summary>
    /// Feeds four simulated calibration.live payloads and checks the gross value shown in the band
    /// for each. The cases are a valid gross, an invalid flag, a fallback to channel state, and a
    /// gross missing from both places. The outcome goes to the language assertion lists rather than
    /// through AddLayoutResult.
    /// </summary>
    private async Task VerifyCalibrationLiveGrossAsync()
    {
        try
        {
            var problems = new List<string>();
            await EnsureWindowNormalAsync();
            // A fixed client size is set so the screenshot and layout are taken at the same
            // dimensions on every run.
            ClientSize = new Size(1480, 920);
            await Task.Delay(350);
            // A failed demo connection is recorded, but the checks still run, so any later
            // mismatches are reported alongside it.
            if (!await EnsureDemoConnectedAsync())
            {
                problems.Add("毛重显示检查前未能连接演示设备");
            }
            await ApplyUiAsync("calibration");
            await Task.Delay(400);

            // gross 50000 with decimals 2 gives 50000 / 10² = 500.00, the string expected below.
            var live = await RunJsonProbeAsync(
                "window.__lansariaProtocolProbe.simulateCalibrationLive({raw:500000,status:0x400F,age:5,valid:true,stable:true,gross:50000,decimals:2})");
            var grossValid = ProbeString(live, "bandGross");
            if (grossValid != "500.00")
            {
                problems.Add("calibration.live gross=50000/decimals=2/valid=true 时毛重显示 " + grossValid + "，期望 500.00");
            }
            if (!string.Equals(ProbeString(live, "bandGross"), "500.00", StringComparison.Ordinal))
            {
                problems.Add("毛重 500.00 未按小数位显示");
            }
            await SaveScreenshotAsync("ui-calibration-gross-500.png");

            var invalid = await RunJsonProbeAsync(
                "window.__lansariaProtocolProbe.simulateCalibrationLive({raw:500000,status:0x400F,age:5,valid:false,stable:false,gross:50000,decimals:2})");
            var grossInvalid = ProbeString(invalid, "bandGross");
            // The expected text is the single dash character, compared exactly with !=.
            if (grossInvalid != "—")
            {
                problems.Add("valid=false 时毛重应显示 —，实际 " + grossInvalid);
            }

            // The payload has no gross field, so the shown value must come from channelsFallback:
            // 49999 with 2 decimals gives 499.99.
            var fallback = await RunJsonProbeAsync(
                "window.__lansariaProtocolProbe.simulateCalibrationLive({raw:500000,status:0x400F,age:5,valid:true,stable:true,decimals:2,channelsFallback:{gross:49999,net:49999,tare:0,decimals:2}})");
            var grossFallback = ProbeString(fallback, "bandGross");
            if (grossFallback != "499.99")
            {
                problems.Add("payload 无 gross 时应从 state.channels 兜底显示 499.99，实际 " + grossFallback);
            }

            // With no gross and a null fallback, the band must show the dash. A formatted zero
            // such as "0.00" fails the check.
            var missing = await RunJsonProbeAsync(
                "window.__lansariaProtocolProbe.simulateCalibrationLive({raw:500000,status:0x400F,age:5,valid:true,stable:true,decimals:2,channelsFallback:null})");
            var grossMissing = ProbeString(missing, "bandGross");
            if (grossMissing != "—" || grossMissing == "0.00")
            {
                problems.Add("gross 两处都缺失时应显示 —，实际 " + grossMissing + "（不得恒 0.00）");
            }

            // The simulated live data is cleared after all four cases. An exception before this
            // point skips the clearing.
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.clearCalibrationLive()");
            await Task.Delay(300);

            // The summary line records every observed value, so a FAIL line shows exactly which
            // case went wrong.
            var line =
                $"[{(problems.Count == 0 ? "PASS" : "FAIL")}] calibration-live-gross "
                + $"gross=50000/decimals=2→{grossValid} valid=false→{grossInvalid} "
                + $"无gross兜底→{grossFallback} 两处缺失→{grossMissing}";
            if (problems.Count > 0)
            {
                line += " problem=" + string.Join("；", problems);
                // Failures are added to both lists. A passing line goes only to
                // _languageAssertionLines.
                _languageFailures.Add(line);
            }
            _languageAssertionLines.Add(line);
        }
        catch (Exception exception)
        {
            // The exception type name is included here, unlike the layout checks, which report
            // only the message.
            var line = "[FAIL] calibration-live-gross 检查异常：" + exception.GetType().Name + ": " + exception.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }

    /// <summary>
    /// Exercises the service-info view in demo mode. It reads new-firmware values for CH0, switches
    /// to CH3 and checks both the values and the H0631 write frame, confirms that polling does not
    /// re-read the data, and then forces the old-firmware path. The old-firmware path must show a
    /// notice while keeping the connection and raising no error UI.
    /// </summary>
    private async Task VerifyServiceInfoAsync()
    {
        try
        {
            var problems = new List<string>();
            await EnsureWindowNormalAsync();
            ClientSize = new Size(1480, 920);
            await Task.Delay(350);
            if (!await EnsureDemoConnectedAsync())
            {
                problems.Add("服务信息检查前未能连接演示设备");
            }
            await ApplyUiAsync("diagnostics");
            await Task.Delay(400);

            // forceServiceInfo('new') selects the new-firmware demo values. The 900 ms wait comes
            // before the snapshot is taken.
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.forceServiceInfo('new')");
            await Task.Delay(900);
            var service = await RunJsonProbeAsync("window.__lansariaProtocolProbe.serviceInfoSnapshot()");
            // Either flag being true fails, because new firmware must neither be marked
            // unsupported nor show the notice.
            if (ProbeBool(service, "unsupported") || ProbeBool(service, "noticeVisible"))
            {
                problems.Add("新生产固件不应显示“无最小诊断集”");
            }
            // The expected values below are the fixed demo values for CH0, compared as strings.
            // For example, frameErrors must be exactly "17".
            if (ProbeString(service, "frameErrors") != "17")
            {
                problems.Add("H0620 帧错误应显示 17，实际 " + ProbeString(service, "frameErrors"));
            }
            if (ProbeString(service, "startupCount") != "3")
            {
                problems.Add("H0643 启动计数应显示 3，实际 " + ProbeString(service, "startupCount"));
            }
            var resetText = ProbeString(service, "resetCauseText");
            // The reset-cause text must contain both the readable label and the raw code 0x0004.
            if (!resetText.Contains("软件复位", StringComparison.Ordinal) || !resetText.Contains("0x0004", StringComparison.Ordinal))
            {
                problems.Add("H0644=0x0004 复位原因显示不正确：" + resetText);
            }
            if (ProbeString(service, "zeroCode") != "-1234"
                || ProbeString(service, "spanCode") != "10000"
                || ProbeString(service, "spanRef") != "50000")
            {
                problems.Add(
                    "CH0 标定值视图显示不正确："
                    + $"零点码={ProbeString(service, "zeroCode")} 跨度码={ProbeString(service, "spanCode")} "
                    + "参考值=" + ProbeString(service, "spanRef"));
            }
            if (!ProbeString(service, "calMode").Contains("砝码", StringComparison.Ordinal))
            {
                problems.Add("标定方式显示不正确：" + ProbeString(service, "calMode"));
            }
            if (!ProbeString(service, "calFlags").Contains("有效", StringComparison.Ordinal))
            {
                problems.Add("零点/跨度有效标志显示不正确：" + ProbeString(service, "calFlags"));
            }
            // This guards against the read having disconnected the device, opened any dialog, or
            // shown an error-styled toast.
            if (!ProbeBool(service, "connected") || ProbeInt(service, "dialogOpenCount") != 0
                || ProbeString(service, "toastClass").Contains("error", StringComparison.Ordinal))
            {
                problems.Add("服务信息读取后连接状态/弹窗异常");
            }
            // The first read must have written channel 0 to H0631.
            await CheckServiceSelectAsync(service, 0, problems, "新固件首次读取");
            await SaveScreenshotAsync("ui-service-info.png");

            // 切通道后再读一次：应写 H0631=3，
            // 并刷新为 CH3 的标定值。
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.setServiceChannel(3)");
            await Task.Delay(700);
            var channel3 = await RunJsonProbeAsync("window.__lansariaProtocolProbe.serviceInfoSnapshot()");
            // The CH3 expectations are the CH0 values shifted by 3: zero code -1234 becomes -1237,
            // and the span reference 50000 becomes 50003.
            if (ProbeInt(channel3, "channel") != 3 || ProbeString(channel3, "zeroCode") != "-1237"
                || ProbeString(channel3, "spanRef") != "50003")
            {
                problems.Add(
                    "切到 CH3 后标定值视图未跟随："
                    + $"channel={ProbeInt(channel3, "channel")} 零点码={ProbeString(channel3, "zeroCode")} "
                    + $"参考值={ProbeString(channel3, "spanRef")}");
            }
            await CheckServiceSelectAsync(channel3, 3, problems, "切 CH3");

            // 服务信息不该在轮询里反复刷新：下次轮询后读取次数应保持不变。
            var readsAfterChannel = ProbeInt(channel3, "readCount");
            await ApplyUiAsync("monitor");
            await Task.Delay(1200);
            var afterPoll = await RunJsonProbeAsync("window.__lansariaProtocolProbe.serviceInfoSnapshot()");
            if (ProbeInt(afterPoll, "readCount") != readsAfterChannel)
            {
                problems.Add($"服务信息不应随轮询反复读取（{readsAfterChannel}→{ProbeInt(afterPoll, "readCount")}）");
            }

            // 模拟旧生产固件：
            // 应提示“该固件无最小诊断集”，且不断开/不弹错误框。
            await ApplyUiAsync("diagnostics");
            await Task.Delay(400);
            // forceServiceInfo('old') selects the old-firmware path. The notice flags, which were
            // required to be false above, must now both be true.
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.forceServiceInfo('old')");
            await Task.Delay(900);
            var unsupported = await RunJsonProbeAsync("window.__lansariaProtocolProbe.serviceInfoSnapshot()");
            var notice = ProbeString(unsupported, "noticeText");
            if (!ProbeBool(unsupported, "unsupported") || !ProbeBool(unsupported, "noticeVisible"))
            {
                problems.Add("老生产固件 H02 时应显示“该固件无最小诊断集”");
            }
            if (!notice.Contains("无最小诊断集", StringComparison.Ordinal))
            {
                problems.Add("老生产固件提示文案不正确：" + notice);
            }
            if (!ProbeBool(unsupported, "connected"))
            {
                problems.Add("服务信息 H02 后连接被断开");
            }
            if (ProbeInt(unsupported, "dialogOpenCount") != 0
                || ProbeString(unsupported, "toastClass").Contains("error", StringComparison.Ordinal))
            {
                problems.Add("服务信息 H02 弹出了错误提示/对话框");
            }
            await SaveScreenshotAsync("ui-service-info-unsupported.png");

            // Clears the forced service-info state so that later checks start without it.
            await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.clearServiceInfo()");
            await Task.Delay(500);

            // The summary mixes values from three snapshots: the counters from the first read, the
            // channel values from the CH3 read, and the notice and connection state from the
            // old-firmware read.
            var line = $"[{(problems.Count == 0 ? "PASS" : "FAIL")}] service-info "
                + $"H0620={ProbeString(service, "frameErrors")} H0643={ProbeString(service, "startupCount")} "
                + $"复位原因={resetText} H0631=FC16/数量1→CH{ProbeInt(channel3, "channel")} "
                + $"零点码={ProbeString(channel3, "zeroCode")} 跨度码={ProbeString(channel3, "spanCode")} "
                + $"参考值={ProbeString(channel3, "spanRef")} 老固件提示={notice} 连接保持={ProbeBool(unsupported, "connected")} "
                + "截图=ui-service-info/ui-service-info-unsupported";
            if (problems.Count > 0)
            {
                line += " problem=" + string.Join("；", problems);
                _languageFailures.Add(line);
            }
            _languageAssertionLines.Add(line);
        }
        catch (Exception exception)
        {
            var line = "[FAIL] service-info 检查异常：" + exception.GetType().Name + ": " + exception.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }

    // 校验最近一次 H0631 写帧：起始 0x0631、数量 1（FC16）、写入通道号。
    private static Task<bool> CheckServiceSelectAsync(
        JsonElement snapshot, int expectedChannel, List<string> problems, string what)
    {
        // A missing or non-object lastSelect adds one problem and returns false immediately, so
        // none of the field checks run.
        if (!snapshot.TryGetProperty("lastSelect", out var select) || select.ValueKind != JsonValueKind.Object)
        {
            problems.Add(what + "未记录 H0631 写帧");
            return Task.FromResult(false);
        }
        // Any missing or non-numeric field becomes -1, which always fails its check. For example,
        // a missing start is printed as 0xFFFFFFFF, since X4 on -1 gives eight hex digits.
        var start = select.TryGetProperty("start", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : -1;
        var count = select.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : -1;
        var value = select.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : -1;
        if (start != RegisterMap.ServiceCalibrationSelect)
        {
            problems.Add($"{what} H0631 写帧地址错误：0x{start:X4}");
        }
        if (count != 1)
        {
            problems.Add($"{what} H0631 写帧数量应为 1（FC16），实际 {count}");
        }
        if (value != expectedChannel)
        {
            problems.Add($"{what} H0631 写帧通道应为 {expectedChannel}，实际 {value}");
        }
        // The work is synchronous and wrapped with Task.FromResult. The result is true only when
        // all three fields match, and the callers in this class use only the messages added to
        // problems.
        return Task.FromResult(start == RegisterMap.ServiceCalibrationSelect && count == 1 && value == expectedChannel);
    }
}
