/*
 * Runs in-window checks of the embedded web UI. Each Verify method puts the page into a view,
 * either through ApplyUiAsync or a forced-UI script. It then calls probe functions on
 * window.__lansariaLayoutProbe, or a card-layout checker, through script execution, reads the JSON
 * they return and compares its fields with fixed expectations. Mismatches collect in a per-check
 * failures list and are reported through AddLayoutResult under a PASS or FAIL header, while
 * informational lines go to _languageAssertionLines and screenshots record key states. Checks that
 * change page state undo it before returning, so later checks start from defaults, and any
 * exception becomes a FAIL line plus an entry in _languageFailures instead of propagating.
 */
using System;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LANSARIA.Configurator
{
    public sealed partial class WorkbenchForm : Form
    {
        /// <summary>
        /// Runs three monitor sub-checks (info bar, splitter drag, chart gap segmentation) in one
        /// pass and reports them as a single combined result, so a failure in any part marks the
        /// whole entry FAIL.
        /// </summary>
        private async Task VerifyMonitorExtrasAsync()
        {
            try
            {
                // Shared by all three sub-checks. The result is PASS only when no sub-check adds a
                // message.
                var failures = new List<string>();
                WriteDiagnostic("    ApplyUi monitor 开始");
                await ApplyUiAsync("monitor");
                WriteDiagnostic("    ApplyUi monitor 完成");
                // The probes read rendered DOM state, so a fixed pause after switching views gives
                // the page time to lay out before the first probe runs.
                await Task.Delay(300);
                // 信息条：不再常驻 0.000 Hz；7/8 故障显式统计
                var info = ProbeString(await RunLayoutProbeAsync(
                    "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.monitorInfoScenario() : '{}'"), "text");
                _languageAssertionLines.Add("[信息] 信息条口径（1 有效 + 7 故障）：" + info);
                // The scenario has one valid channel and seven faulted ones. The bar must report
                // the valid channel's actual rate, 638.5 Hz from CH7, rather than an aggregate.
                if (!info.Contains("638.5", StringComparison.Ordinal)
                    || !info.Contains("有效通道 CH7", StringComparison.Ordinal))
                {
                    failures.Add("信息条未显示有效通道实际更新率（期望 638.5 Hz CH7）");
                }
                if (info.Contains("0.000 Hz", StringComparison.Ordinal))
                {
                    failures.Add("信息条仍显示 0.000 Hz");
                }
                // Either fault count is accepted, so this adds a failure only when neither "7/8"
                // nor "6/8" appears in the text.
                if (!info.Contains("7/8", StringComparison.Ordinal)
                    && !info.Contains("6/8", StringComparison.Ordinal))
                {
                    failures.Add("采样故障未按 6/8 或 7/8 统计");
                }
                // 上/下分隔条：拖动后再归位
                var defaults = await RunLayoutProbeAsync(
                    "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.monitorSplitter() : '{}'");
                // The default card height only feeds the informational line below and is not
                // asserted against anything.
                var cardDefault = ProbeInt(defaults, "cardHeight");
                // The drag offsets are relative, so +80 followed by -160 leaves the splitter 80 px
                // on the other side of where it started. Each drag is followed by a pause and a
                // fresh probe.
                await ExecuteScriptTrackedAsync(
                    "window.__lansariaLayoutProbe.monitorDragSplitter(80)");
                await Task.Delay(300);
                var big = await RunLayoutProbeAsync(
                    "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.monitorSplitter() : '{}'");
                await SaveScreenshotAsync("ui-monitor-split-big.png");
                await ExecuteScriptTrackedAsync(
                    "window.__lansariaLayoutProbe.monitorDragSplitter(-160)");
                await Task.Delay(300);
                var small = await RunLayoutProbeAsync(
                    "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.monitorSplitter() : '{}'");
                await SaveScreenshotAsync("ui-monitor-split-small.png");
                _languageAssertionLines.Add(
                    $"[信息] 分隔条：默认卡片={cardDefault}px；+80→{ProbeInt(big, "cardHeight")}px/" +
                    $"曲线 {ProbeInt(big, "chartHeight")}px；-160→{ProbeInt(small, "cardHeight")}px/" +
                    $"曲线 {ProbeInt(small, "chartHeight")}px；持久化比例={small.GetProperty("persisted")}");
                // Minimum sizes are asserted only for the final, shrunk state. The enlarged state
                // is logged and captured as a screenshot but not checked.
                if (ProbeInt(small, "cardHeight") < 120 || ProbeInt(small, "chartHeight") < 200)
                {
                    failures.Add("拖动后卡片<120px 或曲线<200px");
                }
                // Resets the splitter so later checks see the default split. The probe's return
                // value is discarded.
                await RunLayoutProbeAsync(
                    "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.monitorResetSplitter() : '{}'");
                // 曲线数据空档规则 + 渲染断开验证
                var normal = await RunLayoutProbeAsync(
                    "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.chartGapScenario('normal') : '{}'");
                // The three gap scenarios are queried one after another, and each returns its own
                // gap count, segment count and label.
                var gap = await RunLayoutProbeAsync(
                    "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.chartGapScenario('gap') : '{}'");
                var paused = await RunLayoutProbeAsync(
                    "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.chartGapScenario('paused') : '{}'");
                _languageAssertionLines.Add(
                    $"[信息] 曲线空档：正常60s 空档={ProbeInt(normal, "recentGapCount")} 子路径={ProbeInt(normal, "segments")}；" +
                    $"丢帧5s 空档={ProbeInt(gap, "recentGapCount")} 子路径={ProbeInt(gap, "segments")} 标注={ProbeString(gap, "renderLabel")}；" +
                    $"暂停5s 标注={ProbeString(paused, "renderLabel")}");
                // A normal 60 s run must draw one unbroken path with no recent gaps. For example,
                // counts of 0/1 pass and 1/2 fail.
                if (ProbeInt(normal, "recentGapCount") != 0 || ProbeInt(normal, "segments") != 1)
                {
                    failures.Add($"正常 60s 应空档0/子路径1，实际 {ProbeInt(normal, "recentGapCount")}/{ProbeInt(normal, "segments")}");
                }
                // A 5 s dropout must yield exactly one gap and a polyline split into at least two
                // segments. The gap label must equal the no-data text exactly.
                if (ProbeInt(gap, "recentGapCount") != 1 || ProbeInt(gap, "segments") < 2
                    || ProbeString(gap, "renderLabel") != "无数据")
                {
                    failures.Add("5s 丢帧场景应 1 个无数据空档且折线断开为 ≥2 段");
                }
                // A paused monitor must label its gap differently from a dropout, so this compares
                // the paused scenario's label with its own fixed text.
                if (ProbeString(paused, "renderLabel") != "监控已暂停")
                {
                    failures.Add("暂停场景空档标注应为“监控已暂停”");
                }
                await SaveScreenshotAsync("ui-chart-gap.png");
                var passed = failures.Count == 0;
                AddLayoutResult(
                    $"[{(passed ? "PASS" : "FAIL")}] monitor-extras 信息条/分隔条/空档分段",
                    failures);
            }
            catch (Exception exception)
            {
                // The exception message becomes the FAIL header with an empty detail list, and it
                // is also recorded in _languageFailures so the overall run fails.
                AddLayoutResult($"[FAIL] monitor-extras 检查异常：{exception.Message}", new List<string>());
                _languageFailures.Add("monitor-extras 检查异常：" + exception.Message);
            }
        }

        /// <summary>
        /// Forces an invalid-weight frame and then a valid one on channel card 7. It checks that an
        /// invalid frame never shows a stale weight and that a valid frame displays its weight at
        /// once.
        /// </summary>
        private async Task VerifyInvalidWeightDisplayAsync()
        {
            try
            {
                WriteDiagnostic("    ApplyUi monitor 开始");
                await ApplyUiAsync("monitor");
                WriteDiagnostic("    ApplyUi monitor 完成");
                await Task.Delay(300);
                var failures = new List<string>();
                // 模拟“重量无效帧”：不得显示上一次有效重量
                await ExecuteScriptTrackedAsync(
                    "window.__lansariaLayoutProbe.monitorForceFrame(false)");
                await Task.Delay(300);
                var invalid = await RunLayoutProbeAsync(
                    "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.monitorCard(7) : '{}'");
                var weight = ProbeString(invalid, "weight");
                var gross = ProbeString(invalid, "gross");
                var tare = ProbeString(invalid, "tare");
                var badge = ProbeString(invalid, "badge");
                var flags = ProbeString(invalid, "flags");
                await SaveScreenshotAsync("ui-monitor-invalid-weight.png");
                _languageAssertionLines.Add(
                    $"[信息] 重量无效卡片：weight={weight} gross={gross} tare={tare} raw={ProbeString(invalid, "raw")} " +
                    $"age={ProbeString(invalid, "age")} badge={badge} flags={flags}");
                // The main value must be a placeholder that contains a '.' and no digit. For
                // example, "-.--" passes, "0.00" fails because it has digits, and "--" fails
                // because it has no dot.
                if (!weight.Contains('.') || weight.Any(char.IsDigit))
                {
                    failures.Add("重量无效时主数值应为占位符且不含数字，实际 " + weight);
                }
                // Gross and tare must both be exactly "--". Any other text, including an empty
                // string, counts as a failure.
                if (gross != "--" || tare != "--")
                {
                    failures.Add("重量无效时毛重/皮重应为 --，实际 gross=" + gross + " tare=" + tare);
                }
                if (!badge.Contains("重量无效", StringComparison.Ordinal))
                {
                    failures.Add("重量无效徽章文案错误：" + badge);
                }
                // The raw code is checked separately: during an invalid-weight frame it must still
                // carry a value, so empty, whitespace or "--" fails.
                if (string.IsNullOrWhiteSpace(ProbeString(invalid, "raw")) || ProbeString(invalid, "raw") == "--")
                {
                    failures.Add("重量无效时原始码仍应显示真实值");
                }
                // 恢复有效帧后立即显示真实重量
                await ExecuteScriptTrackedAsync(
                    "window.__lansariaLayoutProbe.monitorForceFrame(true)");
                await Task.Delay(300);
                var valid = await RunLayoutProbeAsync(
                    "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.monitorCard(7) : '{}'");
                var validWeight = ProbeString(valid, "weight");
                var validGross = ProbeString(valid, "gross");
                await SaveScreenshotAsync("ui-monitor-valid-weight.png");
                // 验证后解开场景冻结，避免干扰后续用例
                await ExecuteScriptTrackedAsync("window.__lansariaFreezeRealtime = false;");
                _languageAssertionLines.Add(
                    $"[信息] 有效恢复卡片：weight={validWeight} gross={validGross} unit={ProbeString(valid, "unit")}");
                // The recovered weight must contain a '5' and must not contain "-.", the start of
                // the placeholder. For example, "500.33" passes and "-.--" fails.
                if (!validWeight.Contains('5') || validWeight.Contains("-.", StringComparison.Ordinal))
                {
                    failures.Add("有效帧恢复后应立即显示真实值，实际 " + validWeight);
                }
                // The gross value is matched as the substring "500.33", so surrounding text or a
                // unit does not affect the result.
                if (!validGross.Contains("500.33", StringComparison.Ordinal))
                {
                    failures.Add("有效帧毛重应为 500.33，实际 " + validGross);
                }
                var passedInvalid = failures.Count == 0;
                AddLayoutResult(
                    $"[{(passedInvalid ? "PASS" : "FAIL")}] invalid-weight 无效→{weight}/--、有效→{validWeight}",
                    failures);
            }
            catch (Exception exception)
            {
                AddLayoutResult($"[FAIL] invalid-weight 检查异常：{exception.Message}", new List<string>());
                _languageFailures.Add("invalid-weight 检查异常：" + exception.Message);
            }
        }

        /// <summary>
        /// Resizes the form to the given client size and audits the monitor view at that size. The
        /// viewport string is only a label used in log lines and screenshot names.
        /// </summary>
        private async Task VerifyMonitorSizeAsync(string viewport, int width, int height)
        {
            try
            {
                // Setting ClientSize makes the embedded web view reflow. The 900 ms and 700 ms
                // waits let the resize and then the view switch finish before probing.
                ClientSize = new Size(width, height);
                await Task.Delay(900);
                WriteDiagnostic("    ApplyUi monitor 开始");
                await ApplyUiAsync("monitor");
                WriteDiagnostic("    ApplyUi monitor 完成");
                await Task.Delay(700);
                var failures = new List<string>();
                var topbar = await RunLayoutProbeAsync(
                    "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.topbarAudit() : '{}'");
                var topbarCount = ProbeInt(topbar, "count");
                // Overlaps and clipped items come back as string arrays. Null entries become empty
                // strings but are still counted, so any array element triggers a failure.
                var topbarOverlaps = topbar.GetProperty("overlaps").EnumerateArray()
                    .Select(item => item.GetString() ?? "").ToList();
                var topbarClipped = topbar.GetProperty("clipped").EnumerateArray()
                    .Select(item => item.GetString() ?? "").ToList();
                var topbarCenterDelta = topbar.GetProperty("centerDelta").GetDouble();
                if (topbarOverlaps.Count > 0)
                {
                    failures.Add("顶栏控件重叠：" + string.Join(" | ", topbarOverlaps));
                }
                if (topbarClipped.Count > 0)
                {
                    failures.Add("顶栏控件文字被裁切：" + string.Join(",", topbarClipped));
                }
                // The top bar fails if it scrolls horizontally, even when no individual control
                // overlaps or clips.
                if (ProbeBool(topbar, "overflow"))
                {
                    failures.Add("顶栏横向溢出");
                }
                // Logs which responsive breakpoints are active and each top bar item's left and
                // right edge, which helps tell a spacing fault from a breakpoint that did not
                // apply.
                _languageAssertionLines.Add(
                    $"[信息] topbar {viewport} media1360={ProbeBool(topbar, "media1360")} " +
                    $"media1100={ProbeBool(topbar, "media1100")} 元素 {topbarCount} 个：" +
                    string.Join("；", topbar.GetProperty("items").EnumerateArray()
                        .Select(item => $"{item.GetProperty("id").GetString()}({item.GetProperty("left").GetInt32()},{item.GetProperty("right").GetInt32()})")));
                var layout = await RunLayoutProbeAsync(
                    "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.monitorLayout() : '{}'");
                var chartHeight = ProbeInt(layout, "chartHeight");
                var bitmapMatches = ProbeBool(layout, "bitmapMatches");
                var clipping = layout.GetProperty("clipping").EnumerateArray()
                    .Select(item => item.GetString() ?? "").ToList();
                // The viewport array is joined with "x", so a two-element array such as [1280,
                // 800] prints as 1280x800.
                _languageAssertionLines.Add(
                    $"[信息] monitor {viewport} 视口=" +
                    $"{string.Join("x", layout.GetProperty("viewport").EnumerateArray().Select(item => item.GetInt32()))} " +
                    $"曲线高={chartHeight}px canvas={ProbeInt(layout, "canvasWidth")}x{ProbeInt(layout, "canvasHeight")} " +
                    $"dpr={layout.GetProperty("dpr").GetDouble():F2} " +
                    $"位图匹配={bitmapMatches} 侧栏列={ProbeInt(layout, "sidebarColumns")} " +
                    $"非空采样={ProbeInt(layout, "nonBlankSamples")}");
                // The chart area must be at least 180 px tall at every tested size. For example,
                // 179 px fails and 180 px passes.
                if (chartHeight < 180)
                {
                    failures.Add($"曲线区域高度 {chartHeight}px < 180px");
                }
                // A canvas bitmap that does not match its CSS size times the device pixel ratio
                // would be stretched and look blurry. The probe makes that comparison and returns
                // only the boolean.
                if (!bitmapMatches)
                {
                    failures.Add("canvas 位图尺寸与 clientWidth×dpr 不匹配（拉伸风险）");
                }
                if (ProbeBool(layout, "horizontalOverflow"))
                {
                    failures.Add("监控页横向溢出");
                }
                if (ProbeBool(layout, "windowSelectClipped"))
                {
                    failures.Add("“显示时长”下拉被裁切");
                }
                if (clipping.Count > 0)
                {
                    failures.Add("监控页控件被裁切：" + string.Join(",", clipping));
                }
                // 曲线须实际重绘
                if (ProbeInt(layout, "nonBlankSamples") <= 0)
                {
                    failures.Add("曲线 canvas 为空白（未重绘）");
                }
                await SaveScreenshotAsync($"ui-monitor-{viewport}.png");
                var passed = failures.Count == 0;
                AddLayoutResult(
                    $"[{(passed ? "PASS" : "FAIL")}] window-size {viewport} 曲线高={chartHeight}px " +
                    $"位图匹配={bitmapMatches} 顶栏元素={topbarCount} 重叠={topbarOverlaps.Count} 裁切={topbarClipped.Count}",
                    failures);
            }
            catch (Exception exception)
            {
                AddLayoutResult($"[FAIL] window-size {viewport} 检查异常：{exception.Message}", new List<string>());
                _languageFailures.Add("window-size " + viewport + " 检查异常：" + exception.Message);
            }
        }

        /// <summary>
        /// Switches the sampling level on the maintenance view and checks that the summary text
        /// shows the matching averaging window and stays on one line.
        /// </summary>
        private async Task VerifySamplingSummaryAsync()
        {
            try
            {
                WriteDiagnostic("    ApplyUi maintenance 开始");
                await ApplyUiAsync("maintenance");
                WriteDiagnostic("    ApplyUi maintenance 完成");
                var failures = new List<string>();
                // Keeps the 320 Hz summary text so a FAIL header can include it as an example.
                string? summary320 = null;
                // 同一 UI 会话内切换档位，验证摘要随平均次数刷新（320 Hz→156 ms、10 Hz→5000 ms）
                foreach (var (code, expectedWindow) in new[] { (2, "156 ms"), (0, "5000 ms") })
                {
                    var resultJson = await ExecuteScriptTrackedAsync(
                        $"window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.samplingSet({code}) : '{{}}'");
                    // The script result arrives JSON-encoded, and the probe itself returns a JSON
                    // string, so it is decoded to a string first and then parsed as a document.
                    var resultText = JsonSerializer.Deserialize<string>(resultJson) ?? "{}";
                    using var doc = JsonDocument.Parse(resultText);
                    var item = doc.RootElement;
                    var text = item.GetProperty("text").GetString() ?? "";
                    var height = item.GetProperty("height").GetDouble();
                    if (code == 2)
                    {
                        summary320 = text;
                    }
                    if (!text.Contains(expectedWindow, StringComparison.Ordinal))
                    {
                        failures.Add($"档位 {code} 摘要缺少“平均窗口 {expectedWindow}”：{text}");
                    }
                    // 摘要须单行：≤22px
                    if (height > 22.01)
                    {
                        failures.Add($"档位 {code} 摘要高度={height:F1}px，期望 ≤22px");
                    }
                    await SaveScreenshotAsync(code == 2 ? "ui-sampling-320.png" : "ui-sampling-10.png");
                }
                var audit = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.sampling() : '{}'");
                // Extra problems found by the page's own sampling audit are merged into the same
                // failures list.
                failures.AddRange(audit.GetProperty("problems").EnumerateArray().Select(item => item.GetString() ?? ""));
                // 测试后恢复默认显示，避免影响后续用例
                await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.samplingSet(2)");
                await Task.Delay(150);
                var passed = failures.Count == 0;
                var label = $"[{(passed ? "PASS" : "FAIL")}] sampling 摘要在 320/10 Hz 下分别显示平均窗口 156/5000 ms（N=50），单行高≤22px";
                // A failing header also carries the captured 320 Hz summary text, which may be
                // null if the loop threw before setting it.
                AddLayoutResult(passed ? label : label + "；示例：" + summary320, failures);
            }
            catch (Exception exception)
            {
                AddLayoutResult($"[FAIL] sampling 摘要检查异常：{exception.Message}", new List<string>());
                _languageFailures.Add("sampling 摘要检查异常：" + exception.Message);
            }
        }

        /// <summary>
        /// Checks the parameter view's defaults and its sanity warnings: a too-fine resolution
        /// warning, its apply-suggestion button, and an estimate notice when values are
        /// unconfigured. Screenshots are saved per viewport.
        /// </summary>
        private async Task VerifyParameterSanityAsync(string viewport)
        {
            try
            {
                WriteDiagnostic("    ApplyUi parameters 开始");
                await ApplyUiAsync("parameters");
                WriteDiagnostic("    ApplyUi parameters 完成");
                var failures = new List<string>();
                var defaults = await RunLayoutProbeAsync(
                    "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.parameterDefaults() : '{}'");
                // 默认值：
                // 额定载荷 100000、分度 10、灵敏度 2000、平均 50、稳定 100/500 ms、τ=50 ms、蠕变 50/5/跟踪关，小数位 2
                ExpectParameterValue(failures, "单位", 1, ProbeInt(defaults, "unitCode"));
                ExpectParameterValue(failures, "额定载荷", 100000, ProbeInt(defaults, "ratedLoad"));
                ExpectParameterValue(failures, "砝码参考", 50000, ProbeInt(defaults, "referenceWeight"));
                ExpectParameterValue(failures, "分度值", 10, ProbeInt(defaults, "division"));
                ExpectParameterValue(failures, "小数位", 2, ProbeInt(defaults, "decimals"));
                ExpectParameterValue(failures, "平均次数", 50, ProbeInt(defaults, "average"));
                ExpectParameterValue(failures, "稳定范围", 100, ProbeInt(defaults, "stableRange"));
                ExpectParameterValue(failures, "稳定时间", 500, ProbeInt(defaults, "stableTime"));
                ExpectParameterValue(failures, "灵敏度", 2000, ProbeInt(defaults, "sensitivity"));
                ExpectParameterValue(failures, "二阶 τ", 50, ProbeInt(defaults, "secondOrderTauMs"));
                ExpectParameterValue(failures, "蠕变范围", 50, ProbeInt(defaults, "creepRange"));
                ExpectParameterValue(failures, "蠕变次数", 5, ProbeInt(defaults, "creepCount"));
                if (ProbeBool(defaults, "creepTracking"))
                {
                    failures.Add("蠕变跟踪默认应为关闭");
                }
                // Only checks that the delay hint next to the average count contains "ms"; the
                // number itself is not checked.
                if (!ProbeString(defaults, "averageDelay").Contains("ms", StringComparison.Ordinal))
                {
                    failures.Add("平均次数旁未显示预计延迟");
                }

                // 滤波与蠕变双组截图
                await ExecuteScriptTrackedAsync(
                    "document.querySelector('.param-group-grid[data-group=\\'filter\\']')?.scrollIntoView({block:'center'});");
                await Task.Delay(250);
                await SaveScreenshotAsync($"ui-parameter-filter-group-{viewport}.png");
                await ExecuteScriptTrackedAsync(
                    "document.querySelector('.param-group-grid[data-group=\\'stability\\']')?.scrollIntoView({block:'center'});");
                await Task.Delay(250);
                await SaveScreenshotAsync($"ui-parameter-creep-group-{viewport}.png");
                // Scrolls the parameters panel back to the top so the warning screenshots start
                // from a known position.
                await ExecuteScriptTrackedAsync(
                    "const view=document.querySelector('[data-view-panel=\\'parameters\\']'); if(view){view.scrollTop=0;}");
                await Task.Delay(200);

                // 额定载荷 500000、分度值 10（1:50000）、灵敏度 2000 → 警告且给建议
                await ExecuteScriptTrackedAsync(
                    "window.__lansariaLayoutProbe.forceParameterValues({ratedLoad:500000,division:10,sensitivity:2000})");
                await Task.Delay(700);
                var sanity = await RunLayoutProbeAsync(
                    "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.parameterSanity() : '{}'");
                var warningText = ProbeString(sanity, "text");
                // Newlines in the warning are replaced with a separator so the whole message stays
                // on one log line.
                DiagnosticLog("[信息] 参数自检警告（" + viewport + "）：" + warningText.Replace('\n', '；'));
                if (!warningText.Contains("分辨率过细", StringComparison.Ordinal)
                    || !warningText.Contains("1:50000", StringComparison.Ordinal))
                {
                    failures.Add("分度数 1:50000 必须警告，实际：" + warningText);
                }
                if (!ProbeBool(sanity, "hasApplyButton"))
                {
                    failures.Add("分辨率过细警告缺少“一键采用建议值”按钮");
                }
                // 参数自检框与状态条的左缘、文字起点须一致
                var footer = await RunLayoutProbeAsync(
                    "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.parameterFooter() : '{}'");
                // Footer alignment is checked only while the sanity box is visible. Left edges and
                // text starts may differ by at most 1 px, so 12.0 vs 12.8 passes and 12.0 vs 13.5
                // fails.
                if (footer.GetProperty("sanityVisible").GetBoolean())
                {
                    var sanityLeft = footer.GetProperty("sanityLeft").GetDouble();
                    var statusLeft = footer.GetProperty("statusLeft").GetDouble();
                    var sanityTextLeft = footer.GetProperty("sanityTextLeft").GetDouble();
                    var statusTextLeft = footer.GetProperty("statusTextLeft").GetDouble();
                    if (Math.Abs(sanityLeft - statusLeft) > 1.0)
                    {
                        failures.Add($"参数自检框与状态条左边缘不一致：{sanityLeft} vs {statusLeft}");
                    }
                    if (Math.Abs(sanityTextLeft - statusTextLeft) > 1.0)
                    {
                        failures.Add($"参数自检框与状态条文字起点不一致：{sanityTextLeft} vs {statusTextLeft}");
                    }
                }
                await SaveScreenshotAsync($"ui-parameter-sanity-warning-{viewport}.png");

                // 一键采用建议值后警告消失
                await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.clickSanityApply()");
                await Task.Delay(900);
                var applied = await RunLayoutProbeAsync(
                    "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.parameterSanity() : '{}'");
                var appliedText = ProbeString(applied, "text");
                // After the suggestion is applied, the too-fine warning must be gone. Other
                // warning text may remain without failing the check.
                if (appliedText.Contains("分辨率过细", StringComparison.Ordinal))
                {
                    failures.Add("一键采用建议值后仍提示分辨率过细：" + appliedText);
                }
                DiagnosticLog("[信息] 一键采用建议值后（" + viewport + "）：" + appliedText.Replace('\n', '；'));
                await SaveScreenshotAsync($"ui-parameter-sanity-applied-{viewport}.png");

                // 额定/灵敏度未配置 → 标注“理论值估算”
                await ExecuteScriptTrackedAsync(
                    "window.__lansariaLayoutProbe.forceParameterValues({ratedLoad:0,sensitivity:0})");
                await Task.Delay(700);
                var missing = await RunLayoutProbeAsync(
                    "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.parameterSanity() : '{}'");
                var missingText = ProbeString(missing, "text");
                if (!missingText.Contains("未配置", StringComparison.Ordinal)
                    || !missingText.Contains("理论值", StringComparison.Ordinal))
                {
                    failures.Add("未配置额定载荷/灵敏度时必须标注理论值估算，实际：" + missingText);
                }
                DiagnosticLog("[信息] 缺配置标注（" + viewport + "）：" + missingText.Replace('\n', '；'));
                await SaveScreenshotAsync($"ui-parameter-sanity-missing-{viewport}.png");
                // 恢复默认配置
                await ExecuteScriptTrackedAsync(
                    "window.__lansariaLayoutProbe.forceParameterValues({ratedLoad:100000,division:10,decimals:2,unit:1,referenceWeight:50000,average:50,stableRange:100,stableTime:500,sensitivity:2000,secondOrderTauMs:50,creepTracking:false,creepRange:50,creepCount:5,enabled:true})");
                await Task.Delay(400);
                var passed = failures.Count == 0;
                var label = $"[{(passed ? "PASS" : "FAIL")}] parameter-sanity {viewport}："
                    + "V2.08 默认值/1:50000 警告/一键采用/缺配置标注";
                AddLayoutResult(label, failures);
            }
            catch (Exception exception)
            {
                AddLayoutResult($"[FAIL] parameter-sanity {viewport} 检查异常：{exception.Message}", new List<string>());
                _languageFailures.Add("parameter-sanity " + viewport + " 检查异常：" + exception.Message);
            }
        }

        /// <summary>
        /// Checks the monitor card grid: card count, column count, gap and minimum computed font
        /// sizes per element. Unlike the other checks, it writes its result line directly to
        /// _languageAssertionLines rather than through AddLayoutResult.
        /// </summary>
        private async Task VerifyCardLayoutAsync(string viewport)
        {
            try
            {
                // Forces the monitor view with dark theme and zh language in a single call. The &&
                // guard makes the script a no-op if the hook is absent.
                await ExecuteScriptTrackedAsync("window.__lansariaForceUi && window.__lansariaForceUi('monitor','dark','zh')");
                await Task.Delay(260);
                var resultJson = await ExecuteScriptTrackedAsync(
                    "window.__lansariaCheckCardLayout ? window.__lansariaCheckCardLayout() : '{}'");
                // Same double decoding as the sampling check. If the checker is missing, the
                // script yields "{}", so the GetProperty calls below throw and the catch block
                // reports a FAIL.
                var resultText = JsonSerializer.Deserialize<string>(resultJson) ?? "{}";
                using var document = JsonDocument.Parse(resultText);
                var root = document.RootElement;
                var cards = root.GetProperty("cards").GetInt32();
                var columns = root.GetProperty("columns").GetInt32();
                var gap = root.GetProperty("columnGap").GetDouble();
                var cardHeight = root.GetProperty("cardHeight").GetInt32();
                var minFonts = root.GetProperty("minFonts");
                var problems = root.GetProperty("problems").EnumerateArray()
                    .Select(element => element.GetString() ?? "").ToList();
                var mins = new List<string>();
                // Each tuple holds a display label, a minimum font size in px and the key to read
                // under minFonts. For example, weight text must be at least 34 px.
                foreach (var (label, threshold, key) in new[]
                {
                    ("CH标签", 15.0, "head"), ("重量", 34.0, "weight"), ("单位", 16.0, "unit"),
                    ("徽章", 14.0, "badge"), ("字段名", 13.0, "detailLabel"),
                    ("次级数值", 15.0, "detailValue"), ("状态旗标", 14.0, "flag")
                })
                {
                    var node = minFonts.GetProperty(key);
                    // A non-numeric entry, such as null when no element was found, is shown as a
                    // dash and is not treated as a problem.
                    if (node.ValueKind != JsonValueKind.Number)
                    {
                        mins.Add(label + "=—");
                        continue;
                    }
                    var value = node.GetDouble();
                    mins.Add($"{label}={value:F0}");
                    // The 0.01 margin tolerates rounding. For example, 13.995 against 14 passes,
                    // while 13.98 fails.
                    if (value + 0.01 < threshold)
                    {
                        problems.Add($"{label} computed font-size {value}px < {threshold}px");
                    }
                }
                if (cards != 8)
                {
                    problems.Add($"卡片数={cards}，期望 8");
                }
                // Column and gap checks run only when at least one card exists, so an empty grid
                // reports only the card-count problem.
                if (cards > 0 && columns != 4)
                {
                    problems.Add($"列数={columns}，期望 4 列");
                }
                // The gap may differ from 12 px by at most 0.6. For example, 11.5 fails and 12.5
                // passes.
                if (cards > 0 && Math.Abs(gap - 12.0) > 0.6)
                {
                    problems.Add($"卡片间距={gap}px，期望 12px");
                }
                var passed = problems.Count == 0;
                var resultLine = $"[{(passed ? "PASS" : "FAIL")}] cards {viewport} cards={cards} columns={columns} " +
                    $"gap={gap:F0}px height={cardHeight}px {string.Join(" ", mins)}";
                // The line goes to _languageFailures only when problems exist, but it always goes
                // to _languageAssertionLines, which records passes as well.
                if (problems.Count > 0)
                {
                    resultLine += " problem=" + string.Join("；", problems);
                    _languageFailures.Add(resultLine);
                }
                _languageAssertionLines.Add(resultLine);
            }
            catch (Exception exception)
            {
                // The same FAIL line is recorded in both lists, matching how a failing grid is
                // reported above.
                var resultLine = $"[FAIL] cards {viewport} 检查异常：{exception.Message}";
                _languageAssertionLines.Add(resultLine);
                _languageFailures.Add(resultLine);
            }
        }

    }
}
