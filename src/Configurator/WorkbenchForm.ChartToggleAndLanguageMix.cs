/*
 * Drives the embedded WebView2 page with scripted clicks and probe calls, then compares the JSON
 * the page reports against expected chart and language states. VerifyChartChannelToggleAsync opens
 * the monitor page on the demo device. It toggles buttons under #chartToggles and reads
 * monitorChartState after each step, using ReadIntArray and ButtonOffState to pull out the
 * visible, legend, history and button fields. VerifyLanguageMixAsync forces each page, size and
 * language, and reads languageAudit word lists for text in the wrong language. Both methods append
 * one line per check to the shared _languageAssertionLines, and failing lines also go to
 * _languageFailures. Each step relies on the channel set the previous step left behind, and fixed
 * delays give the page time to re-render.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    /// <summary>
    /// Runs one long sequence in which each stage starts from the state the previous stage leaves.
    /// Sub-check messages gather in problems and end in one summary chart-toggle line. The
    /// per-channel, all-on and all-off stages also write their own lines. A missing JSON property
    /// or a value of the wrong kind throws from GetProperty or GetDouble, and the catch turns that
    /// into a single FAIL line.
    /// </summary>
    private async Task VerifyChartChannelToggleAsync()
    {
        try
        {
            var problems = new List<string>();
            await EnsureWindowNormalAsync();
            // Fixes the window at the same 1480x920 size used first by the language check, so the
            // chart layout is the same on every run.
            ClientSize = new Size(1480, 920);
            await Task.Delay(400);
            await EnsureDemoConnectedAsync();
            await ApplyUiAsync("monitor");
            await Task.Delay(1200);

            // 初始可见通道：CH0/CH1
            await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorSetVisible([0,1])");
            await Task.Delay(350);

            var state = await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorChartState()");
            var visible = ReadIntArray(state, "visible");
            if (visible.Count != 2 || !visible.Contains(0) || !visible.Contains(1))
                problems.Add($"初始可见通道应为 CH0/CH1（实际 [{string.Join(",", visible)}]）");
            var range = state.GetProperty("range");
            // The initial bounds are only reported in the summary line. They are never compared
            // against anything.
            var initialLow = range.GetProperty("low").GetDouble();
            var initialHigh = range.GetProperty("high").GetDouble();
            if (!state.GetProperty("autoY").GetBoolean())
                problems.Add("初始应勾选自动量程");

            // 点 CH4 添加
            await ExecuteScriptTrackedAsync("document.querySelector('#chartToggles [data-toggle=\"4\"]').click();");
            await Task.Delay(600);
            var ch4State = await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorChartState()");
            var ch4Visible = ReadIntArray(ch4State, "visible");
            var ch4Legend = ReadIntArray(ch4State, "legend");
            var history4 = ReadIntArray(ch4State, "history");
            var count4 = ch4State.GetProperty("count").GetString() ?? "";
            var range4 = ch4State.GetProperty("range");
            var range4Low = range4.GetProperty("low").GetDouble();
            var range4High = range4.GetProperty("high").GetDouble();
            if(!ch4Visible.Contains(4))problems.Add("点 CH4 后 visible 不含 CH4");
            if(!ch4Legend.Contains(4))problems.Add("点 CH4 后图例不含 CH4");
            if(count4 != "3/8")problems.Add($"点 CH4 后计数不是 3/8（{count4}）");
            // A visible channel also needs history frames, otherwise the curve would have no data
            // to draw.
            if(!history4.Contains(4))problems.Add("曲线数据源不含 CH4（无历史帧）");
            await SaveScreenshotAsync("ui-monitor-ch4-visible.png");
            // 再点 CH4 移除
            await ExecuteScriptTrackedAsync("document.querySelector('#chartToggles [data-toggle=\"4\"]').click();");
            await Task.Delay(500);
            var ch4OffState = await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorChartState()");
            var visOff = ReadIntArray(ch4OffState, "visible");
            // A second click on CH4 should remove it again, so visible must lack 4 and the count
            // must return to 2/8.
            if(visOff.Contains(4) || ch4OffState.GetProperty("count").GetString() != "2/8")
                problems.Add($"再次点 CH4 后未恢复 2/8（visible=[{string.Join(",", visOff)}] 计数={ch4OffState.GetProperty("count")}）");

            // 再点 CH4，并隐藏前两通道以验证自动量程跟随
            await ExecuteScriptTrackedAsync("document.querySelector('#chartToggles [data-toggle=\"4\"]').click();");
            await Task.Delay(500);
            // After CH4 is re-added, clicking CH0 and CH1 hides them, which should leave exactly
            // [4].
            await ExecuteScriptTrackedAsync(
                "document.querySelector('#chartToggles [data-toggle=\"0\"]').click();"
                + "document.querySelector('#chartToggles [data-toggle=\"1\"]').click();");
            await Task.Delay(600);
            var autoState = await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorChartState()");
            var autoRange = autoState.GetProperty("range");
            var autoLow = autoRange.GetProperty("low").GetDouble();
            var autoHigh = autoRange.GetProperty("high").GetDouble();
            if(ReadIntArray(autoState, "visible").Count != 1 || !ReadIntArray(autoState, "visible").Contains(4))
                problems.Add("隐藏 CH0/CH1 后应只剩 CH4 可见");
            // Fails only when both bounds stayed within 0.5 of the three-channel range. For
            // example, 0~100 before and 0.2~100.3 after counts as not recalculated, while 0~100
            // before and 0~60 after passes.
            if(Math.Abs(autoLow - range4Low) < 0.5 && Math.Abs(autoHigh - range4High) < 0.5)
                problems.Add($"自动量程未按可见通道重算（CH0/CH1/CH4 {range4Low}~{range4High}，仅 CH4 {autoLow}~{autoHigh}）");
            await SaveScreenshotAsync("ui-monitor-auto-range.png");

            // 8 个按钮逐通道切换；先恢复 CH0/CH1，避免受上一步影响
            await ExecuteScriptTrackedAsync(
                "document.querySelector('#chartToggles [data-toggle=\"4\"]').click();"
                + "document.querySelector('#chartToggles [data-toggle=\"0\"]').click();"
                + "document.querySelector('#chartToggles [data-toggle=\"1\"]').click();");
            // The three clicks hide CH4 and bring back CH0/CH1. The monitorSetVisible call that
            // follows forces [0,1] anyway, so the per-channel loop always starts from the same
            // baseline.
            await Task.Delay(500);
            await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorSetVisible([0,1])");
            await Task.Delay(350);
            // Each iteration reads the current state before clicking, so expectations follow the
            // actual set. A click should flip the channel, and a second click should put it back,
            // so the set should still be [0,1] when the next channel is tested.
            for (var ch = 0; ch < 8; ch++)
            {
                var channelProblems = new List<string>();
                var before = ReadIntArray(await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorChartState()"), "visible");
                var wasVisible = before.Contains(ch);
                // With the baseline [0,1], clicking CH0 expects 2-1 = 1 (so "1/8"), and clicking
                // CH3 expects 2+1 = 3 (so "3/8").
                var expectedSize = before.Count + (wasVisible ? -1 : 1);
                await ExecuteScriptTrackedAsync($"document.querySelector('#chartToggles [data-toggle=\"{ch}\"]').click();");
                await Task.Delay(260);
                var clickedState = await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorChartState()");
                var afterVisible = ReadIntArray(clickedState, "visible");
                var afterLegend = ReadIntArray(clickedState, "legend");
                var afterHistory = ReadIntArray(clickedState, "history");
                var afterCount = clickedState.GetProperty("count").GetString() ?? "";
                // ButtonOffState returns true when a button is drawn as off. A channel expected to
                // be visible must therefore report false, and equality with expectVisible means
                // the button state is wrong.
                var buttonOff = ButtonOffState(clickedState, ch);
                var expectVisible = !wasVisible;
                if (afterVisible.Contains(ch) != expectVisible)
                    channelProblems.Add($"visible 期望 {(expectVisible ? "含" : "不含")} CH{ch}");
                // The legend must follow visibility in both directions, so there are separate
                // checks for the added case and the removed case.
                if (expectVisible && !afterLegend.Contains(ch))
                    channelProblems.Add("图例不含该通道");
                if (!expectVisible && afterLegend.Contains(ch))
                    channelProblems.Add("关闭后图例仍含该通道");
                if (afterCount != $"{expectedSize}/8")
                    channelProblems.Add($"计数 {afterCount} 期望 {expectedSize}/8");
                if (buttonOff == expectVisible)
                    channelProblems.Add($"按钮态错误（off={buttonOff}，期望 visible={expectVisible}）");
                if (expectVisible && !afterHistory.Contains(ch))
                    channelProblems.Add("曲线数据源无该通道历史");
                // 再点恢复
                await ExecuteScriptTrackedAsync($"document.querySelector('#chartToggles [data-toggle=\"{ch}\"]').click();");
                await Task.Delay(200);
                var reclickedState = await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorChartState()");
                if (ReadIntArray(reclickedState, "visible").Contains(ch) != wasVisible)
                    channelProblems.Add("再次点击未恢复到点击前状态");
                // Recomputes the same comparison as the check above, only so the log line can show
                // it.
                var restored = ReadIntArray(reclickedState, "visible").Contains(ch) == wasVisible;
                var channelLine = $"[{(channelProblems.Count == 0 ? "PASS" : "FAIL")}] chart-toggle-ch{ch} " +
                           $"点击后visible含={afterVisible.Contains(ch)}(期望={expectVisible}) " +
                           $"图例含={afterLegend.Contains(ch)} 计数={afterCount} " +
                           $"按钮off={buttonOff} 再点恢复={restored}";
                if (channelProblems.Count > 0)
                {
                    channelLine += " problem=" + string.Join("；", channelProblems);
                    // A failing channel produces its own FAIL line and also feeds problems, with
                    // each message prefixed by CH and the channel number, so the summary line
                    // fails too.
                    _languageFailures.Add(channelLine);
                    problems.AddRange(channelProblems.Select(item => $"CH{ch} {item}"));
                }
                _languageAssertionLines.Add(channelLine);
            }

            // 全开 8/8，随后全关：0/8 + 默认量程 + 提示
            await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorSetVisible([])");
            await Task.Delay(200);
            for (var ch = 0; ch < 8; ch++)
            {
                await ExecuteScriptTrackedAsync($"document.querySelector('#chartToggles [data-toggle=\"{ch}\"]').click();");
                await Task.Delay(140);
            }
            var allOn = await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorChartState()");
            var onVisible = ReadIntArray(allOn, "visible");
            var onCount = allOn.GetProperty("count").GetString() ?? "";
            var onLegendSize = ReadIntArray(allOn, "legend").Count;
            // Every button must report off=false. A probe with no buttons array makes
            // ButtonOffState return true, so this check fails in that case.
            var allOnButtonsOff = Enumerable.Range(0, 8).All(channel => !ButtonOffState(allOn, channel));
            var allOnLine = $"[{(onVisible.Count == 8 && onCount == "8/8" && allOnButtonsOff ? "PASS" : "FAIL")}] " +
                            $"chart-toggle-all-on 8/8 visible={string.Join(",", onVisible)} 图例={onLegendSize} 计数={onCount} 按钮全开={allOnButtonsOff}";
            // The failure decision comes from searching the built text for "[FAIL]", which only
            // appears when the PASS condition above was false.
            if (allOnLine.Contains("[FAIL]"))
            {
                _languageFailures.Add(allOnLine);
                problems.Add("8 个全开未达到 8/8");
            }
            _languageAssertionLines.Add(allOnLine);

            // Clicking each channel once more should hide all eight, which leads into the
            // all-hidden defaults check.
            for (var ch = 0; ch < 8; ch++)
            {
                await ExecuteScriptTrackedAsync($"document.querySelector('#chartToggles [data-toggle=\"{ch}\"]').click();");
                await Task.Delay(140);
            }
            var allOff = await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorChartState()");
            var offVisible = ReadIntArray(allOff, "visible");
            var offRange = allOff.GetProperty("range");
            var offCount = allOff.GetProperty("count").GetString() ?? "";
            var hint = allOff.GetProperty("allHiddenHint").GetString() ?? "";
            var allOffButtonsOff = Enumerable.Range(0, 8).All(channel => ButtonOffState(allOff, channel));
            var offLow = offRange.GetProperty("low").GetDouble();
            var offHigh = offRange.GetProperty("high").GetDouble();
            // With nothing visible the page must fall back to a 0~100 range, with each bound
            // allowed to differ by 0.5. It must also show 0/8, show every button as off and give a
            // non-blank hint.
            var allOffOk = offVisible.Count == 0 && offCount == "0/8" && allOffButtonsOff
                && Math.Abs(offLow) <= 0.5 && Math.Abs(offHigh - 100) <= 0.5
                && !string.IsNullOrWhiteSpace(hint);
            var allOffLine = $"[{(allOffOk ? "PASS" : "FAIL")}] chart-toggle-all-off 0/8 " +
                             $"visible={string.Join(",", offVisible)} 计数={offCount} 默认量程={offLow}~{offHigh} " +
                             $"按钮全关={allOffButtonsOff} 提示={(string.IsNullOrWhiteSpace(hint) ? "无" : "有")}";
            if (!allOffOk)
            {
                _languageFailures.Add(allOffLine);
                problems.Add("8 个全关未达到 0/8 + 默认量程 + 提示");
            }
            _languageAssertionLines.Add(allOffLine);

            // 全部隐藏及后续手动量程回归
            await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorSetVisible([0,1])");
            await Task.Delay(250);
            await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorSetVisible([])");
            await Task.Delay(500);
            var hiddenState = await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorChartState()");
            var hiddenRange = hiddenState.GetProperty("range");
            if (ReadIntArray(hiddenState, "visible").Count != 0)
                problems.Add("全部隐藏后 visible 非空");
            if (Math.Abs(hiddenRange.GetProperty("low").GetDouble()) > 0.5
                  || Math.Abs(hiddenRange.GetProperty("high").GetDouble() - 100) > 0.5)
                problems.Add($"全部隐藏未使用默认范围 0~100（{hiddenRange}）");
            if (string.IsNullOrWhiteSpace(hiddenState.GetProperty("allHiddenHint").GetString()))
                problems.Add("全部隐藏未给出提示");

            // 恢复两通道，取消自动量程后换通道量程不应被覆盖
            await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorSetVisible([0,1])");
            await Task.Delay(400);
            // Unchecks autoY only when it is checked, then sets the bounds to 10 and 20. The
            // change events are dispatched by hand because assigning value in script does not fire
            // them, and without them the page would not take up the new bounds.
            await ExecuteScriptTrackedAsync(
                "(()=>{const auto=document.getElementById('autoY'); if(auto&&auto.checked){auto.click();}"
                  + "const min=document.getElementById('yMin'); const max=document.getElementById('yMax');"
                  + "min.value='10'; max.value='20';"
                  + "min.dispatchEvent(new Event('change',{bubbles:true}));"
                  + "max.dispatchEvent(new Event('change',{bubbles:true}));"
                  + " return true;})()");
            await Task.Delay(450);
            var manualState = await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorChartState()");
            var manualRange = manualState.GetProperty("range");
            // autoY must now read false, otherwise the page would still compute the range itself.
            if (manualState.GetProperty("autoY").GetBoolean())
                problems.Add("取消勾选后 autoY 状态未生效");
            var manualLow = manualRange.GetProperty("low").GetDouble();
            var manualHigh = manualRange.GetProperty("high").GetDouble();
            // Adding CH5 while the range is manual must leave both bounds within 0.5 of the values
            // read just before.
            await ExecuteScriptTrackedAsync("document.querySelector('#chartToggles [data-toggle=\"5\"]').click();");
            await Task.Delay(450);
            var afterManualToggle = await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorChartState()");
            var afterManualRange = afterManualToggle.GetProperty("range");
            if (Math.Abs(afterManualRange.GetProperty("low").GetDouble() - manualLow) > 0.5
                || Math.Abs(afterManualRange.GetProperty("high").GetDouble() - manualHigh) > 0.5)
                problems.Add($"手动量程被切换通道覆盖（{manualLow}~{manualHigh} → {afterManualRange}）");

            // 回到默认基线：CH0/CH1、自动量程勾选（供后续检查）
            await ExecuteScriptTrackedAsync("document.querySelector('#chartToggles [data-toggle=\"5\"]').click();"
                + "const auto=document.getElementById('autoY'); if(auto&&!auto.checked){auto.click();}");
            // The preceding script hides CH5 and re-checks autoY if needed. The probe call then
            // restores [0,1], leaving the baseline that later checks expect.
            await Task.Delay(300);
            await RunJsonProbeAsync("window.__lansariaLayoutProbe.monitorSetVisible([0,1])");

            // The summary lists the CH4 stage values, the auto range before and after CH4, the
            // manual bounds and the all-hidden range, so a failure can be read without
            // screenshots.
            var line = $"[{(problems.Count == 0 ? "PASS" : "FAIL")}] chart-toggle " +
                       $"CH4={string.Join(",", ch4Visible)} 图例={string.Join(",", ch4Legend)} 计数={count4} " +
                       $"自动量程={initialLow}~{initialHigh}→{range4Low}~{range4High} " +
                       $"手动量程={manualLow}~{manualHigh} 全部隐藏默认={hiddenRange.GetProperty("low")}~{hiddenRange.GetProperty("high")}";
            if (problems.Count > 0)
            {
                line += " problem=" + string.Join("；", problems);
                _languageFailures.Add(line);
            }
            _languageAssertionLines.Add(line);
        }
        catch (Exception ex)
        {
            // Only the exception message is recorded here. The language check also adds the
            // exception type name.
            var line = $"[FAIL] chart-toggle 检查异常：{ex.Message}";
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }

    /// <summary>
    /// Scans the probe's buttons array for the entry whose channel matches and returns its off
    /// flag. A missing or non-array buttons field, or no matching entry, counts as off (true). An
    /// entry lacking channel or off throws from GetProperty.
    /// </summary>
    private static bool ButtonOffState(JsonElement probe, int channel)
    {
        if (!probe.TryGetProperty("buttons", out var buttons) || buttons.ValueKind != JsonValueKind.Array)
            return true;
        foreach (var item in buttons.EnumerateArray())
        {
            if (item.GetProperty("channel").GetInt32() == channel)
                return item.GetProperty("off").GetBoolean();
        }
        return true;
    }

    /// <summary>
    /// A missing or non-array field gives an empty list, so every count comparison then sees 0. A
    /// non-integer element throws from GetInt32 and ends the caller in its catch.
    /// </summary>
    private static List<int> ReadIntArray(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return new List<int>();
        return arr.EnumerateArray().Select(item => item.GetInt32()).ToList();
    }

    /// <summary>
    /// A failed demo connection is only recorded as a problem, and the audit continues. Two sizes ×
    /// seven pages × two languages make 28 audits. Chinese mode is checked for englishWords and
    /// English mode for chineseFragments, with at most five samples quoted per problem. The method
    /// then checks two Chinese-mode strings and four dialogs in each language, and finishes by
    /// returning the UI to Chinese.
    /// </summary>
    private async Task VerifyLanguageMixAsync()
    {
        try
        {
            var problems = new List<string>();
            await EnsureWindowNormalAsync();
            if (!await EnsureDemoConnectedAsync())
                problems.Add("语言混排检查前未能连接演示设备");
            // Resets the monitor splitter before any audit, so the panel layout does not depend on
            // earlier checks.
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.monitorResetSplitter()");
            await Task.Delay(250);

            var pages = new[] { "monitor", "parameters", "calibration", "communication", "maintenance", "diagnostics", "logs" };
            foreach (var (sizeName, width, height) in new[] { ("1480x920", 1480, 920), ("1280x800", 1280, 800) })
            {
                // Changing ClientSize resizes the WebView, and the 400 ms wait lets the layout
                // settle before the first page of that size.
                ClientSize = new Size(width, height);
                await Task.Delay(400);
                foreach (var page in pages)
                {
                    foreach (var lang in new[] { "zh", "en" })
                    {
                        // Page and language are passed through JsonSerializer so they become
                        // quoted JavaScript string literals. The theme is always 'dark'.
                        await ExecuteScriptTrackedAsync($"window.__lansariaForceUi({JsonSerializer.Serialize(page, JsonOptions)},'dark',{JsonSerializer.Serialize(lang, JsonOptions)});");
                        await Task.Delay(260);
                        // The script result goes through UnquoteScriptResult before parsing. The
                        // using declaration disposes each audit document at the end of its loop
                        // iteration.
                        using var audit = JsonDocument.Parse(UnquoteScriptResult(await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.languageAudit()")));
                        if (lang == "zh")
                        {
                            var en = ReadStringArray(audit.RootElement, "englishWords");
                            if (en.Count > 0)
                                problems.Add($"{sizeName} {page} 中文混排英文：{string.Join(" | ", en.Take(5))}");
                        }
                        else
                        {
                            var zh = ReadStringArray(audit.RootElement, "chineseFragments");
                            if (zh.Count > 0)
                                problems.Add($"{sizeName} {page} 英文混排中文：{string.Join(" | ", zh.Take(5))}");
                        }
                    }
                }
            }

            // 中文模式下的串口占位文案和折叠按钮属性
            await ExecuteScriptTrackedAsync("window.__lansariaForceUi('monitor','dark','zh');");
            await Task.Delay(400);
            // Each `||{}` fallback turns a missing element into an empty string, not a script
            // error. An empty string then fails the Contains checks below.
            using (var overlay = JsonDocument.Parse(UnquoteScriptResult(await ExecuteScriptTrackedAsync("JSON.stringify({port:(document.querySelector('#port option')||{}).textContent||'',cards:(document.getElementById('toggleCards')||{}).textContent||''})"))))
            {
                var port = overlay.RootElement.GetProperty("port").GetString() ?? "";
                var cards = overlay.RootElement.GetProperty("cards").GetString() ?? "";
                if (!port.Contains("请选择串口", StringComparison.Ordinal))
                    problems.Add($"中文模式串口占位不是“请选择串口”（{port}）");
                // Either the collapse wording or the expand wording is accepted, because the
                // button text depends on whether the cards are currently folded.
                if (!cards.Contains("折叠卡片", StringComparison.Ordinal) && !cards.Contains("展开卡片", StringComparison.Ordinal))
                    problems.Add($"中文模式折叠按钮不是中文（{cards}）");
            }
            await SaveScreenshotAsync("ui-zh-monitor.png");

            // 中英文设置弹窗：关于、预设去皮、理论标定、计算结果
            foreach (var lang in new[] { "zh", "en" })
            {
                await ExecuteScriptTrackedAsync("window.__lansariaForceUi('monitor','dark'," + JsonSerializer.Serialize(lang, JsonOptions) + ");");
                await Task.Delay(300);
                // Each pair holds an open script and a close script. The two calibration dialogs
                // have their summary or result body cleared before showModal, so only the static
                // labels, not leftover computed content, get audited.
                foreach (var (open, close) in new[]
                {
                    ("document.getElementById('about').click();", "document.getElementById('aboutDialog').close();"),
                    ("document.getElementById('presetTareOpen').click();", "document.getElementById('presetTareDialog').close();"),
                    ("(()=>{const s=document.getElementById('theoryCalSummary'); if(s){s.textContent='';}document.getElementById('theoreticalCalDialog').showModal();})()", "document.getElementById('theoreticalCalDialog').close();"),
                    ("(()=>{const b=document.getElementById('calResultBody'); if(b){b.textContent='';}document.getElementById('calResultDialog').showModal();})()", "document.getElementById('calResultDialog').close();"),
                })
                {
                    await ExecuteScriptTrackedAsync(open);
                    await Task.Delay(260);
                    // The audit covers the whole document, so the open dialog is checked together
                    // with the monitor page behind it.
                    var auditJson = UnquoteScriptResult(await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.languageAudit()"));
                    using (var dialogAudit = JsonDocument.Parse(auditJson))
                    {
                        if (lang == "zh")
                        {
                            var en = ReadStringArray(dialogAudit.RootElement, "englishWords");
                            if (en.Count > 0)
                                problems.Add("中文弹窗混排英文：" + string.Join(" | ", en.Take(5)));
                        }
                        else
                        {
                            var zh = ReadStringArray(dialogAudit.RootElement, "chineseFragments");
                            if (zh.Count > 0)
                                problems.Add("英文弹窗混排中文：" + string.Join(" | ", zh.Take(5)));
                        }
                        // Closes the dialog after its audit so the next dialog opens over the
                        // plain monitor page. An exception before this point skips the close and
                        // goes to the catch.
                        await ExecuteScriptTrackedAsync(close);
                        await Task.Delay(120);
                    }
                }
            }
            // Leaves the UI on the Chinese monitor page as a known state for whatever runs next.
            await ExecuteScriptTrackedAsync("window.__lansariaForceUi('monitor','dark','zh');");

            // The label text is fixed. It describes the full set of checks whether or not problems
            // were found.
            var line = $"[{(problems.Count == 0 ? "PASS" : "FAIL")}] language-mix 7 页×2 尺寸×中英 + 4 弹窗 + 串口占位/折叠按钮";
            if (problems.Count > 0)
            {
                line += " problem=" + string.Join("；", problems);
                _languageFailures.Add(line);
            }
            _languageAssertionLines.Add(line);
        }
        catch (Exception ex)
        {
            var line = $"[FAIL] language-mix 检查异常：{ex.GetType().Name}: {ex.Message}";
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }
}
