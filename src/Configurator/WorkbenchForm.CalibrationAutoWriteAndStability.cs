/*
 * Runs self-checks of the configurator's embedded web UI against the demo device by injecting
 * script, waiting fixed delays and reading JSON snapshots from probe functions on the page. The
 * calibration check drives the reference-weight field through three phases: a successful
 * auto-write, a write forced before an action, and a forced write failure. Each phase compares
 * write and action counters against a baseline taken at its start. The two layout checks switch
 * panel states or text variants and require each container's height and top to keep the first
 * state's values. Every check adds one PASS or FAIL summary per case to _languageAssertionLines,
 * also adds failing lines to _languageFailures, and turns any exception into a FAIL line instead
 * of letting it escape.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    /// <summary>
    /// Each phase resets the device reference to 0, clicks calReadStatus so the page reloads it,
    /// then takes a baseline probe; later counters are judged against that baseline, so the phases
    /// depend on running in this order and on the delays being long enough for each page round
    /// trip.
    /// </summary>
    private async Task VerifyCalibrationAutoWriteAsync()
    {
        try
        {
            // Problems collect across all phases; a failed connection is recorded, but the
            // remaining checks still run and may add further problems.
            var problems = new List<string>();

            await EnsureWindowNormalAsync();
            if (!await EnsureDemoConnectedAsync())
            {
                problems.Add("标定自动写入检查前未能连接演示设备");
            }

            // 进入标定页，选通道 0，演示设备砝码参考置 0 并读回状态。
            await ApplyUiAsync("calibration");
            await Task.Delay(300);
            // Closes calResultDialog if it is still open, then selects channel 0 and fires change,
            // because assigning value from script does not by itself notify the page's listeners.
            await ExecuteScriptTrackedAsync("(()=>{const d=document.getElementById('calResultDialog'); if(d&&d.open){d.close();}const s=document.getElementById('calChannel'); s.value='0';s.dispatchEvent(new Event('change',{bubbles:true})); return true;})()");
            await Task.Delay(400);
            await ExecuteScriptTrackedAsync("window.LANSARIA.demo.setParams(0,{referenceWeight:0});document.getElementById('calReadStatus').click();");
            await Task.Delay(700);
            var baseline = await RunCalibrationProbeAsync();
            // demoWriteCount and actionRequestCount keep growing on the page; only the difference
            // from this baseline is checked.
            var writeCountBefore = baseline.GetProperty("demoWriteCount").GetInt32();
            var actionCountBefore = baseline.GetProperty("actionRequestCount").GetInt32();

            // 量程填 1000.00、砝码参考改为 500，只触发 input。
            await ExecuteScriptTrackedAsync("(()=>{const r=document.getElementById('calRatedLoad');const f=document.getElementById('calReferenceWeight'); r.value='1000.00'; f.value='500';f.dispatchEvent(new Event('input',{bubbles:true})); return true;})()");
            await Task.Delay(200);
            // Only input has fired so far, so the field must be marked dirty, the pending
            // indicator must be visible and its badge must contain 待写入, before any write happens.
            var dirty = await RunCalibrationProbeAsync();
            if (!(dirty.GetProperty("dirty").GetProperty("referenceWeight").GetBoolean()
                  && dirty.GetProperty("pendingVisible").GetBoolean()
                  && (dirty.GetProperty("badges").GetProperty("referenceWeight").GetString() ?? "").Contains("待写入", StringComparison.Ordinal)))
            {
                problems.Add("改动砝码参考后未显示“待写入”状态");
            }

            // JS 改值不触发 change；触发一次 change（与输入变更路径一致），随后自动写入。
            await ExecuteScriptTrackedAsync("document.getElementById('calReferenceWeight').dispatchEvent(new Event('change',{bubbles:true}));");
            // Waits 1200 ms for the auto-write and its read-back to finish before probing.
            await Task.Delay(1200);
            var autoWritten = await RunCalibrationProbeAsync();
            // TryGetDeviceReference reads the device-side reference value out of the probe result.
            if (!TryGetDeviceReference(autoWritten, out var deviceRef))
            {
                problems.Add("自动写入后读不到设备参数（deviceParams 为空）");
            }
            var writeCountAfter = autoWritten.GetProperty("demoWriteCount").GetInt32();
            // Exactly one params.write is expected: a baseline of 3 must become 4, while 3 means
            // no auto-write happened and 5 a duplicate write.
            if (writeCountAfter != writeCountBefore + 1)
            {
                problems.Add($"自动写入应为 1 次 params.write（实际 {writeCountAfter - writeCountBefore} 次）");
            }
            // The entered 500 must appear on the device as 50000, and the log must contain （50000）
            // with full-width parentheses.
            if (deviceRef != 50000)
            {
                problems.Add($"设备砝码参考未变为 50000（实际 {deviceRef}）");
            }
            // Joins all client log entries with " | " so each phrase is searched across the whole
            // log; null entries become empty strings.
            var autoLogs = string.Join(" | ", autoWritten.GetProperty("clientLogs").EnumerateArray().Select(item => item.GetString() ?? ""));
            if (!autoLogs.Contains("自动写入", StringComparison.Ordinal)
                || !autoLogs.Contains("（50000）", StringComparison.Ordinal)
                || !autoLogs.Contains("回读一致", StringComparison.Ordinal))
            {
                problems.Add("自动写入日志不完整：" + autoLogs);
            }
            if (!(autoWritten.GetProperty("status").GetString() ?? "").Contains("已写入并回读一致", StringComparison.Ordinal))
            {
                problems.Add("自动写入成功后状态未显示“已写入并回读一致”：" + autoWritten.GetProperty("status").GetString());
            }
            if (!autoWritten.GetProperty("ok").GetProperty("referenceWeight").GetBoolean())
            {
                problems.Add("自动写入成功后输入框未短暂变绿");
            }
            if (autoWritten.GetProperty("dirty").GetProperty("any").GetBoolean())
            {
                problems.Add("自动写入成功后仍显示待写入");
            }
            // The auto-write changes parameters only, so the action counter must stay at its
            // baseline.
            if (autoWritten.GetProperty("actionRequestCount").GetInt32() != actionCountBefore)
            {
                problems.Add("自动写入不应触发标定动作");
            }
            await SaveScreenshotAsync("ui-calibration-autowrite-success.png");

            // 切到通道参数页，确认看到的是同一份已写入参数（单一数据源）。
            await ExecuteScriptTrackedAsync("document.querySelector('.nav-item[data-view=\"parameters\"]').click();");
            await Task.Delay(500);
            // Reads the parameters page fields as a JSON string; the parsed document is disposed
            // when the method ends, through using.
            using var paramsPage = JsonDocument.Parse(UnquoteScriptResult(await ExecuteScriptTrackedAsync("JSON.stringify({rated:document.getElementById('pRatedLoad').value,ref:document.getElementById('pReferenceWeight').value})")));
            var paramsRef = paramsPage.RootElement.GetProperty("ref").GetString() ?? "";
            // StartsWith("500") accepts formatted forms such as 500 or 500.00.
            if (!paramsRef.StartsWith("500", StringComparison.Ordinal))
            {
                problems.Add("切到通道参数页未显示同一份砝码参考（" + paramsRef + "）");
            }

            // 回标定页：已写入值应直接显示。
            await ExecuteScriptTrackedAsync("document.querySelector('.nav-item[data-view=\"calibration\"]').click();");
            await Task.Delay(500);
            // Returning to calibration must show the written value without another read.
            var back = await RunCalibrationProbeAsync();
            if (!(back.GetProperty("referenceWeight").GetString() ?? "").StartsWith("500", StringComparison.Ordinal))
            {
                problems.Add("切回标定页砝码参考显示不一致：" + back.GetProperty("referenceWeight").GetString());
            }

            // 动作前兜底：设备砝码参考置 0，输入改为 500 后直接执行动作，应“先写入→再执行”。
            await ExecuteScriptTrackedAsync("window.LANSARIA.demo.setParams(0,{referenceWeight:0});document.getElementById('calReadStatus').click();");
            await Task.Delay(700);
            var baselineAction = await RunCalibrationProbeAsync();
            var writeBeforeAction = baselineAction.GetProperty("demoWriteCount").GetInt32();
            var actionBeforeAction = baselineAction.GetProperty("actionRequestCount").GetInt32();
            // Fires only input and no change, so no auto-write starts before the action button is
            // clicked.
            await ExecuteScriptTrackedAsync("(()=>{const f=document.getElementById('calReferenceWeight'); f.value='500';f.dispatchEvent(new Event('input',{bubbles:true})); return true;})()");
            await Task.Delay(120);
            // 直接点「砝码量标」动作按钮（回退兜底：即使 dirty 漏判，动作前也先写入）。
            await ExecuteScriptTrackedAsync("document.querySelector('[data-action=\"2\"]').click();");
            // 1600 ms covers the write-first step plus the action itself.
            await Task.Delay(1600);
            var afterAction = await RunCalibrationProbeAsync();
            var actionLogs = string.Join(" | ", afterAction.GetProperty("clientLogs").EnumerateArray().Select(item => item.GetString() ?? ""));
            if (!actionLogs.Contains("先写入", StringComparison.Ordinal) || !actionLogs.Contains("执行砝码量标", StringComparison.Ordinal))
            {
                problems.Add("动作前兜底未记录“先写入→执行动作”：" + actionLogs);
            }
            if (!TryGetDeviceReference(afterAction, out var deviceRefAfterAction) || deviceRefAfterAction != 50000)
            {
                problems.Add("动作前兜底写入后设备砝码参考不是 50000");
            }
            // Exactly one action and exactly one write are expected; the write made before the
            // action must not be followed by a second auto-write.
            if (afterAction.GetProperty("actionRequestCount").GetInt32() != actionBeforeAction + 1)
            {
                problems.Add("动作前兜底后动作执行次数不对");
            }
            if (afterAction.GetProperty("demoWriteCount").GetInt32() != writeBeforeAction + 1)
            {
                problems.Add($"动作前兜底应只写 1 次（实际 {afterAction.GetProperty("demoWriteCount").GetInt32() - writeBeforeAction} 次）");
            }

            // 写入失败：关闭已开的"砝码量标"结果引导框，避免其遮罩拦截标定页交互，再注入一次写入失败。
            await ExecuteScriptTrackedAsync("(()=>{const d=document.getElementById('calResultDialog'); if(d&&d.open){d.close();} return true;})()");
            // Sets the device reference to 0, arms the demo device with failNextParamsWrite(6),
            // and reloads status; the baseline is taken after this, so the counts cover the
            // failure phase alone.
            await ExecuteScriptTrackedAsync("window.LANSARIA.demo.setParams(0,{referenceWeight:0});window.LANSARIA.demo.failNextParamsWrite(6);document.getElementById('calReadStatus').click();");
            await Task.Delay(700);
            var baselineFailure = await RunCalibrationProbeAsync();
            var writeBeforeFailure = baselineFailure.GetProperty("demoWriteCount").GetInt32();
            var actionBeforeFailure = baselineFailure.GetProperty("actionRequestCount").GetInt32();
            // Fires input and change together, which starts the auto-write that is armed to fail.
            await ExecuteScriptTrackedAsync("(()=>{const f=document.getElementById('calReferenceWeight'); f.value='500';f.dispatchEvent(new Event('input',{bubbles:true}));f.dispatchEvent(new Event('change',{bubbles:true})); return true;})()");
            await Task.Delay(1300);
            var failure = await RunCalibrationProbeAsync();
            var failureInput = failure.GetProperty("referenceWeight").GetString() ?? "";
            var failureDevice = failure.GetProperty("deviceCurrent").GetString() ?? "";
            var failureStatus = failure.GetProperty("status").GetString() ?? "";
            // After the failure, the input must still hold 500, the field must carry an error
            // flag, and the device panel must show reference 0.00 with the reason text.
            if (!failureInput.StartsWith("500", StringComparison.Ordinal))
            {
                problems.Add("自动写入失败后输入未保留（实际 " + failureInput + "）");
            }
            if (!failure.GetProperty("error").GetProperty("referenceWeight").GetBoolean())
            {
                problems.Add("自动写入失败后输入框未变红框");
            }
            if (!failureDevice.Contains("砝码参考 0.00", StringComparison.Ordinal)
                || !failureDevice.Contains("砝码参考为 0，请先填写并写入", StringComparison.Ordinal))
            {
                problems.Add("自动写入失败后未显示设备当前值/原因：" + failureDevice);
            }
            if (!failureStatus.Contains("参数写入失败，已中止动作", StringComparison.Ordinal))
            {
                problems.Add("自动写入失败状态文案不对：" + failureStatus);
            }
            // demoWriteCount must stay at the baseline; the failed write is not counted.
            if (failure.GetProperty("demoWriteCount").GetInt32() != writeBeforeFailure)
            {
                problems.Add("写入失败不应累计成功写入次数");
            }
            if (failure.GetProperty("actionRequestCount").GetInt32() != actionBeforeFailure)
            {
                problems.Add("自动写入失败后仍执行了标定动作");
            }
            await SaveScreenshotAsync("ui-calibration-autowrite-failure.png");

            // The summary always reports the success-phase write count and the final flags; on
            // failure the problem list is appended and the line also goes to _languageFailures.
            var summary = $"[{(problems.Count == 0 ? "PASS" : "FAIL")}] calibration-autowrite "
                          + $"自动写入={writeCountAfter - writeCountBefore}次 500→50000回读 绿框={autoWritten.GetProperty("ok").GetProperty("referenceWeight").GetBoolean()} "
                          + $"参数页一致={paramsRef} 动作前兜底=先写入→执行动作 "
                          + $"失败保留输入={failureInput} 红框={failure.GetProperty("error").GetProperty("referenceWeight").GetBoolean()} "
                          + $"设备当前值={failureDevice}";
            if (problems.Count > 0)
            {
                summary += " problem=" + string.Join("；", problems);
                _languageFailures.Add(summary);
            }
            _languageAssertionLines.Add(summary);
        }
        catch (Exception ex)
        {
            // A missing or wrongly typed probe property makes GetProperty or GetInt32 throw and
            // lands here, so one bad snapshot ends the whole check with a single FAIL line.
            var line = "[FAIL] calibration-autowrite 检查异常：" + ex.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }

    // 标定页「读数流 / 实时判定」面板：状态切换时该区域高度、参数输入行 y 都不得变化，
    // 且 normal / out-of-range 状态下判据行一律是“固件判稳：稳定”。
    private async Task VerifyCalibrationBandFixedHeightAsync()
    {
        try
        {
            if (!await EnsureDemoConnectedAsync())
            {
                // Without the demo device, a FAIL line with an empty problem list goes to
                // AddLayoutResult and the method returns before trying any viewport.
                AddLayoutResult("[FAIL] calibration-band-fixed 检查前未能连接演示设备", new List<string>());
                return;
            }

            string[] states = { "normal", "high-raw-swing", "uncalibrated" };
            // Runs the whole sequence once per viewport size; the problems, baselines and summary
            // are fresh for each size.
            foreach ((var viewport, var width, var height) in new[] { ("1480x920", 1480, 920), ("1280x800", 1280, 800) })
            {
                var problems = new List<string>();
                await EnsureWindowNormalAsync();
                // Sets the form's client area, then waits 450 ms so the page can reflow before the
                // view is switched.
                ClientSize = new Size(width, height);
                await Task.Delay(450);
                await ApplyUiAsync("calibration");
                await Task.Delay(350);

                var baselineDisplayBand = 0;
                var baselineActionsTop = 0;
                var stateSummary = new List<string>();
                // Five switches cycle through three states: attempts 0 to 4 give normal,
                // high-raw-swing, uncalibrated, normal, high-raw-swing, so the first two states
                // are each measured twice.
                for (var attempt = 0; attempt < 5; attempt++)
                {
                    var state = states[attempt % states.Length];
                    await ExecuteScriptTrackedAsync(
                        $"window.__lansariaProtocolProbe.setCalibrationBandState('{state}')");
                    await Task.Delay(500);
                    var display = await RunJsonProbeAsync(
                        "window.__lansariaProtocolProbe.calibrationBandLayoutSnapshot()");
                    // Band height is rounded to whole pixels before an exact comparison, so 312.4
                    // and 311.6 both give 312; toolbarTop is compared as returned.
                    var displayBand = (int)Math.Round(ProbeDouble(display, "bandHeight"));
                    var actionsTop = ProbeInt(display, "toolbarTop");
                    var bandScrollHeight = ProbeInt(display, "bandScrollHeight");
                    var bandClientHeight = ProbeInt(display, "bandClientHeight");
                    // Attempt 0 is always the normal state and sets the baseline that every later
                    // state must match.
                    if (attempt == 0)
                    {
                        baselineDisplayBand = displayBand;
                        baselineActionsTop = actionsTop;
                    }
                    else
                    {
                        if (displayBand != baselineDisplayBand)
                        {
                            problems.Add(
                                $"{viewport} 第 {attempt + 1} 次切换（{state}）读数带高度变化：{baselineDisplayBand}→{displayBand}px");
                        }
                        if (actionsTop != baselineActionsTop)
                        {
                            problems.Add(
                                $"{viewport} 第 {attempt + 1} 次切换（{state}）参数输入行 y 变化：{baselineActionsTop}→{actionsTop}");
                        }
                    }

                    // One pixel of slack lets scrollHeight exceed clientHeight by 1; anything more
                    // counts as overflow.
                    if (bandScrollHeight > bandClientHeight + 1)
                    {
                        problems.Add($"{viewport} {state} 读数带内容溢出：scrollHeight={bandScrollHeight} > clientHeight={bandClientHeight}");
                    }
                    // Every state must render exactly 2 judge lines and 3 fixed lines.
                    if (ProbeInt(display, "judgeLineCount") != 2 || ProbeInt(display, "fixedLineCount") != 3)
                    {
                        problems.Add(
                            $"{viewport} {state} 固定行缺失（判定行={ProbeInt(display, "judgeLineCount")}，"
                            + $"固定行={ProbeInt(display, "fixedLineCount")}）");
                    }
                    var judgeText = ProbeString(display, "judgeText");
                    var guideText = ProbeString(display, "guideText");
                    var estimateText = ProbeString(display, "estimateText");
                    if (!estimateText.Contains("残余噪声", StringComparison.Ordinal)
                        || !estimateText.Contains("余量", StringComparison.Ordinal))
                    {
                        problems.Add($"{viewport} {state} 估算行缺少残余噪声/余量：{estimateText}");
                    }
                    if (state == "normal" && !judgeText.Contains("固件判稳：稳定", StringComparison.Ordinal))
                    {
                        problems.Add($"{viewport} normal 判定不是“固件判稳：稳定”：" + judgeText);
                    }
                    // high-raw-swing is reported as out-of-range and must still show the same
                    // stable judgement as normal.
                    if (state == "high-raw-swing" && !judgeText.Contains("固件判稳：稳定", StringComparison.Ordinal))
                    {
                        problems.Add($"{viewport} out-of-range 判定不是“固件判稳：稳定”：" + judgeText);
                    }
                    if (state == "uncalibrated" && !guideText.Contains("零点标定", StringComparison.Ordinal))
                    {
                        problems.Add($"{viewport} uncalibrated 缺“先完成零点标定”提示：" + guideText);
                    }
                    // Screenshots are taken only for the larger viewport and the first three
                    // attempts, which cover each distinct state once.
                    if (viewport == "1480x920" && attempt < 3)
                    {
                        await SaveScreenshotAsync($"ui-calibration-band-fixed-{state}.png");
                    }
                    stateSummary.Add($"{state}=高度{displayBand}px/输入行y={actionsTop}");
                }

                var summary = $"[{(problems.Count == 0 ? "PASS" : "FAIL")}] calibration-band-fixed {viewport} "
                              + $"读数带高度={baselineDisplayBand}px 参数输入行y={baselineActionsTop} 5 次切换恒定 "
                              + $"状态=[{string.Join("；", stateSummary)}]";
                if (problems.Count > 0)
                {
                    summary += " problem=" + string.Join("；", problems);
                    _languageFailures.Add(summary);
                }
                _languageAssertionLines.Add(summary);
            }

            // Sets the page flag __lansariaFreezeRealtime to false after both viewports are done.
            await ExecuteScriptTrackedAsync("window.__lansariaFreezeRealtime = false;");
            await Task.Delay(400);
        }
        catch (Exception ex)
        {
            // Includes the exception type name alongside the message.
            var line = "[FAIL] calibration-band-fixed 检查异常：" + ex.GetType().Name + ": " + ex.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }

    /// <summary>
    /// Returns (-1, -1) when the named entry is missing or is not an object, and -1 for any height
    /// or top that is missing or not a number, so callers test for a negative height.
    /// </summary>
    private static (double Height, double Top) ProbeRect(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Object)
        {
            return (-1, -1);
        }
        var height = el.TryGetProperty("height", out var h) && h.ValueKind == JsonValueKind.Number
            ? h.GetDouble()
            : -1;
        var top = el.TryGetProperty("top", out var t) && t.ValueKind == JsonValueKind.Number
            ? t.GetDouble()
            : -1;
        return (height, top);
    }

    // 每组用例逐态切换文案长度，目标容器的高度/top 必须恒定；
    // variants 的首态即基线，后续每态都必须相对基线不变（误差 ≤1px）。
    private async Task VerifyLayoutStabilityAsync()
    {
        try
        {
            var problems = new List<string>();

            await EnsureWindowNormalAsync();
            // Uses a fixed 1480x920 size for all cases; a failed connection is recorded, but the
            // cases still run.
            ClientSize = new Size(1480, 920);
            await Task.Delay(350);
            if (!await EnsureDemoConnectedAsync())
            {
                problems.Add("布局稳定性检查前未能连接演示设备");
            }

            (string Section, string Kind, string Label, string[] Variants, string[] Targets, bool Screenshots)[] cases =
            {
                // 监控页：信息条与首通道卡片的重量/标志/明细
                ("monitor", "monitor", "monitor 信息条+通道卡片",
                 new[] { "short", "medium", "long" },
                 new[] { "infoBar", "card0", "card0Weight", "card0Flags", "card0Detail" },
                 true),
                // 参数页：自检条、当前操作、采样率提示
                ("parameters", "parameters", "parameters 自检/保存/采样率提示",
                 new[] { "short", "medium", "long" },
                 new[] { "paramSanity", "paramOperation", "samplingStatus" },
                 true),
                // 通信页：写入/读回提示文案态变化
                ("communication", "communication", "communication 写入/读回提示",
                 new[] { "short", "medium", "long" },
                 new[] { "commStatus", "commCurrent" },
                 false),
                // 诊断页：读数/清单态
                ("diagnostics", "diagnostics", "diagnostics 读数/清单行",
                 new[] { "short", "medium", "long" },
                 new[] { "diagCard0" },
                 false),
                // 日志页：日志追加只增内容、日志面板不得动
                ("logs", "logs", "logs 日志追加不顶动上方",
                 new[] { "few", "medium", "many" },
                 new[] { "logPanel" },
                 false),
                // topbar：保存状态文案变化不得改变保存状态与 topbar 的高度/top
                ("monitor", "save", "topbar 保存状态",
                 new[] { "short", "medium", "long" },
                 new[] { "saveStatus", "topbar" },
                 false)
            };

            // Each case opens its section, applies each variant in turn through setLayoutVariant,
            // and compares every target's rectangle with its value under the first variant.
            foreach (var (section, kind, label, variants, targets, shots) in cases)
            {
                var caseProblems = new List<string>();
                await ApplyUiAsync(section);
                await Task.Delay(400);
                // The baseline is kept per case; a target missing under the first variant has no
                // baseline, so later variants only report it if it is missing again and otherwise
                // skip it.
                var baseline = new Dictionary<string, (double Height, double Top)>();
                for (var attempt = 0; attempt < variants.Length; attempt++)
                {
                    await ExecuteScriptTrackedAsync(
                        $"window.__lansariaProtocolProbe.setLayoutVariant('{kind}','{variants[attempt]}')");
                    await Task.Delay(320);
                    var snap = await RunJsonProbeAsync("window.__lansariaProtocolProbe.layoutStabilitySnapshot()");
                    foreach (var target in targets)
                    {
                        var (h, t) = ProbeRect(snap, target);
                        if (h < 0)
                        {
                            caseProblems.Add(label + " 缺少容器 " + target);
                            continue;
                        }
                        if (attempt == 0)
                        {
                            baseline[target] = (h, t);
                            continue;
                        }
                        if (!baseline.TryGetValue(target, out var b))
                        {
                            continue;
                        }
                        // The tolerance is 1px either way: a height going from 40 to 41 passes,
                        // while 40 to 41.5 fails.
                        if (Math.Abs(h - b.Height) > 1 || Math.Abs(t - b.Top) > 1)
                        {
                            caseProblems.Add(
                                $"{label} {target} 第 {attempt + 1} 次变化后高度/top 改变：" +
                                $"{b.Height}/{b.Top} → {h}/{t}");
                        }
                    }
                    // Screenshots are taken only for cases flagged true, and only for the first
                    // and last variant.
                    if (shots && (attempt == 0 || attempt == variants.Length - 1))
                    {
                        await SaveScreenshotAsync($"ui-stability-{kind}-{variants[attempt]}.png");
                    }
                }

                // Reports each baseline rectangle, or 缺失 for targets that were never measured
                // under the first variant.
                var detail = string.Join("；", targets.Select(target =>
                    baseline.TryGetValue(target, out var b)
                        ? $"{target}={b.Height}px@{b.Top}px"
                        : $"{target}=缺失"));
                var summary =
                    $"[{(caseProblems.Count == 0 ? "PASS" : "FAIL")}] layout-stability {label} "
                    + $"{variants.Length} 态切换高度/top 恒定（≤1px） [{detail}]";
                if (caseProblems.Count > 0)
                {
                    summary += " problem=" + string.Join("；", caseProblems);
                    _languageFailures.Add(summary);
                }
                _languageAssertionLines.Add(summary);
                // layoutStabilityReset runs after every case, so one case's variant does not carry
                // into the next section.
                await ExecuteScriptTrackedAsync("window.__lansariaProtocolProbe.layoutStabilityReset()");
                await Task.Delay(300);
            }

            // The connection problem is reported after all cases as its own FAIL line, separate
            // from the per-case summaries.
            if (problems.Count > 0)
            {
                var line = "[FAIL] layout-stability 前置检查：" + string.Join("；", problems);
                _languageFailures.Add(line);
                _languageAssertionLines.Add(line);
            }
        }
        catch (Exception ex)
        {
            var line = "[FAIL] layout-stability 检查异常：" + ex.GetType().Name + ": " + ex.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }
}
