/*
 * Runs self-test checks against the embedded web page in `_webView` by executing probe scripts,
 * parsing their JSON answers and turning them into PASS/FAIL lines. Each check drives the page
 * through `window.__lansariaForceUi` or button clicks, waits a fixed delay for rendering, then calls a
 * `window.__lansariaLayoutProbe` function. It compares the returned luminance, contrast, height and
 * grid figures against fixed thresholds. Every check appends one summary line to
 * `_languageAssertionLines`, and failing lines also go to `_languageFailures`; both lists are
 * shared by all checks. PNG screenshots go to `_selfTestDirectory`, and the window's `ClientSize`
 * is changed and later restored, so these checks are meant to run one after another, never
 * concurrently.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    /// <summary>
    /// Loops over two window sizes, seven pages and both themes, then over dialogs and a theme
    /// round trip, collecting every finding in one `problems` list so the whole theme check
    /// produces a single summary line.
    /// </summary>
    private async Task VerifyThemeConsistencyAsync()
    {
        try
        {
            var problems = new List<string>();
            await EnsureWindowNormalAsync();
            // Every page in this list is audited in both themes at both window sizes, giving 2 × 7
            // × 2 = 28 `themeAudit` calls before the dialog checks start.
            var pages = new[] { "monitor", "parameters", "calibration", "communication", "maintenance", "diagnostics", "logs" };
            // 两档窗口：1480 大屏，1280 为工控机/13 寸笔记本分辨率（不是物理屏幕尺寸）
            foreach (var (tag, pageWidth, pageHeight) in new[] { ("1480x920", 1480, 920), ("1280x800", 1280, 800) })
            {
                // Resizing the form changes the page's layout width; the 420 ms pause lets the
                // page reflow before the first audit at this size.
                ClientSize = new Size(pageWidth, pageHeight);
                await Task.Delay(420);
            // The whole page × theme sweep repeats for each window size, so a problem found at
            // both sizes is reported twice, once per size.
            foreach (var page in pages)
            {
                foreach (var theme in new[] { "light", "dark" })
                {
                    // Page and theme are JSON-serialized so they reach the script as quoted
                    // JavaScript string literals; the language is always fixed to 'zh'.
                    await ExecuteScriptTrackedAsync($"window.__lansariaForceUi({JsonSerializer.Serialize(page, JsonOptions)},{JsonSerializer.Serialize(theme, JsonOptions)},'zh');");
                    await Task.Delay(280);
                    // `UnquoteScriptResult` turns the script's answer into JSON text, and the
                    // parsed document is disposed at the end of each theme iteration.
                    using var audit = JsonDocument.Parse(UnquoteScriptResult(await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.themeAudit()")));
                    if (audit.RootElement.TryGetProperty("error", out var probeError))
                    {
                        problems.Add("themeAudit 探针异常：" + probeError.GetString());
                        // A probe error skips the remaining checks for this page and theme only;
                        // the loop moves on to the next theme.
                        continue;
                    }
                    // 顶部 0~200px 任何大区块亮度异常
                    if (audit.RootElement.TryGetProperty("topBlocks", out var topBlocks) && topBlocks.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var tb in topBlocks.EnumerateArray())
                        {
                            // A non-numeric luminance becomes -1, which fails the `>= 0` test in
                            // the light branch and the `> 0.5` test in the dark branch, so such
                            // blocks are never reported.
                            var lumT = tb.GetProperty("backgroundLuminance").ValueKind == JsonValueKind.Number
                                ? tb.GetProperty("backgroundLuminance").GetDouble() : -1.0;
                            // Top blocks use 0.5 as the boundary in both themes: in light, lum
                            // 0.42 is reported as a dark block; in dark, lum 0.63 is reported as a
                            // bright block.
                            if (theme == "light" && lumT >= 0 && lumT < 0.5)
                            {
                                problems.Add($"{page} 浅色顶部 200px 出现深色大块：{tb.GetProperty("tag").GetString()}#{tb.GetProperty("id").GetString()}.{tb.GetProperty("className").GetString()} lum={lumT:F2} top={tb.GetProperty("top").GetInt32()} h={tb.GetProperty("height").GetInt32()}");
                            }

                            if (theme == "dark" && lumT > 0.5)
                            {
                                problems.Add($"{page} 深色顶部 200px 出现亮色大块：{tb.GetProperty("tag").GetString()}#{tb.GetProperty("id").GetString()}.{tb.GetProperty("className").GetString()} lum={lumT:F2}");
                            }
                        }
                    }

                    // `entries` is read with `GetProperty`, so a missing array throws, and the
                    // outer catch turns that into a single FAIL line for the whole theme check.
                    foreach (var entryEl in audit.RootElement.GetProperty("entries").EnumerateArray())
                    {
                        var area = entryEl.GetProperty("area").GetInt32();
                        // Here a non-numeric luminance becomes null rather than -1; the null case
                        // skips only the background test, not the contrast test below.
                        var lum = entryEl.GetProperty("backgroundLuminance").ValueKind == JsonValueKind.Number
                            ? entryEl.GetProperty("backgroundLuminance").GetDouble() : (double?)null;
                        var selector = entryEl.GetProperty("selector").GetString() ?? "";
                        var elText = entryEl.GetProperty("text").GetString() ?? "";
                        // Only elements of at least 15000 px² are judged, with looser limits than
                        // the top blocks: light fails below 0.2 and dark fails above 0.9.
                        if (area >= 15000 && lum != null)
                        {
                            if (theme == "light" && lum.Value < 0.2) problems.Add($"{page} 浅色下大面积背景偏暗：{selector} lum={lum.Value:F2} area={area}");
                            if (theme == "dark" && lum.Value > 0.9) problems.Add($"{page} 深色下大面积背景偏亮：{selector} lum={lum.Value:F2} area={area}");
                        }

                        if (!string.IsNullOrWhiteSpace(elText) && entryEl.GetProperty("contrast").ValueKind == JsonValueKind.Number)
                        {
                            var contrast = entryEl.GetProperty("contrast").GetDouble();
                            // Selectors ending in " h1", " h2" or " p" need a contrast of 4.5, and
                            // all others need 3.0. For example, "main h2" at 4.0 is reported,
                            // while "button span" at 4.0 passes.
                            var min = selector.EndsWith(" h1", StringComparison.Ordinal) || selector.EndsWith(" h2", StringComparison.Ordinal) || selector.EndsWith(" p", StringComparison.Ordinal) ? 4.5 : 3.0;
                            if (contrast < min)
                            {
                                problems.Add($"{page} {theme} 对比度不足：{selector} id={entryEl.GetProperty("id").GetString()} cls={entryEl.GetProperty("className").GetString()} text={entryEl.GetProperty("text").GetString()} {contrast:F1}<{min}");
                            }
                        }
                    }
                }

                if (pageWidth == 1480) // 仅 1280 档只回归布局，截图以大屏档为基准
                {
                    // The light theme is forced again because the theme loop last left the page
                    // dark; screenshots are taken only at 1480 px wide.
                    await ExecuteScriptTrackedAsync("window.__lansariaForceUi(" + JsonSerializer.Serialize(page, JsonOptions) + ",'light','zh');");
                    await Task.Delay(220);
                    await SaveScreenshotAsync("ui-light-" + page + ".png");
                }
            }
            } // viewport width foreach
            ClientSize = new Size(1480, 920);
            // 先打开弹窗再探测其背景亮度
            foreach (var dialogTheme in new[] { "light", "dark" })
            {
                // Dialogs are audited on the monitor page in each theme; each pair is an open
                // script and its matching close script.
                await ExecuteScriptTrackedAsync("window.__lansariaForceUi('monitor'," + JsonSerializer.Serialize(dialogTheme, JsonOptions) + ",'zh');");
                await Task.Delay(300);
                foreach (var (openScript, closeScript) in new[]
                {
                    ("document.getElementById('about').click();", "document.getElementById('aboutDialog').close();"),
                    ("document.getElementById('presetTareOpen').click();", "document.getElementById('presetTareDialog').close();")
                })
                {
                    await ExecuteScriptTrackedAsync(openScript);
                    await Task.Delay(260);
                    // The audit runs while the dialog is open, so its `dialog[open]` entry
                    // reflects the dialog's rendered background.
                    var dialogAuditRaw = UnquoteScriptResult(await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.themeAudit()"));
                    using (var dialogAudit = JsonDocument.Parse(dialogAuditRaw))
                    {
                        // If the probe reports an error, the dialog is not judged, but the close
                        // script below still runs.
                        if (!dialogAudit.RootElement.TryGetProperty("error", out _))
                        {
                            foreach (var entryEl in dialogAudit.RootElement.GetProperty("entries").EnumerateArray())
                            {
                                // Every entry except the open dialog itself is ignored here, and
                                // the same -1 sentinel and 0.5 boundary as the top blocks apply.
                                if ((entryEl.GetProperty("selector").GetString() ?? "") != "dialog[open]") continue;
                                var lumD = entryEl.GetProperty("backgroundLuminance").ValueKind == JsonValueKind.Number
                                    ? entryEl.GetProperty("backgroundLuminance").GetDouble() : -1.0;
                                if (dialogTheme == "light" && lumD >= 0 && lumD < 0.5)
                                    problems.Add($"浅色弹窗背景偏暗：{entryEl.GetProperty("id").GetString()} lum={lumD:F2}");
                                if (dialogTheme == "dark" && lumD > 0.5)
                                    problems.Add($"深色弹窗背景偏亮：{entryEl.GetProperty("id").GetString()} lum={lumD:F2}");
                            }
                        }

                        // Closing each dialog before opening the next keeps only one
                        // `dialog[open]` in the page, so the next audit sees just that dialog.
                        await ExecuteScriptTrackedAsync(closeScript);
                        await Task.Delay(120);
                    }
                }
            }

            // 深 → 浅 → 深 往返：切浅色再切回深色后，颜色须与直接打开深色一致（不残留浅色）
            foreach (var roundTripPage in new[] { "monitor", "parameters" })
            {
                await ExecuteScriptTrackedAsync("window.__lansariaForceUi(" + JsonSerializer.Serialize(roundTripPage, JsonOptions) + ",'dark','zh');");
                await Task.Delay(300);
                // `themeSnapshot` is taken on a freshly forced dark page and again after a dark →
                // light → dark switch; the two strings must match exactly.
                var colorsFresh = await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.themeSnapshot()");
                var snapshotFresh = UnquoteScriptResult(colorsFresh);
                await ExecuteScriptTrackedAsync("window.__lansariaForceUi(" + JsonSerializer.Serialize(roundTripPage, JsonOptions) + ",'light','zh');");
                await Task.Delay(280);
                await ExecuteScriptTrackedAsync("window.__lansariaForceUi(" + JsonSerializer.Serialize(roundTripPage, JsonOptions) + ",'dark','zh');");
                await Task.Delay(300);
                var colorsRoundTrip = await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.themeSnapshot()");
                var snapshotRoundTrip = UnquoteScriptResult(colorsRoundTrip);
                // The comparison is ordinal over the whole snapshot text, so any difference at
                // all, including a change in property order, counts as leftover theme state.
                if (!string.Equals(snapshotFresh, snapshotRoundTrip, StringComparison.Ordinal))
                    problems.Add(roundTripPage + " 深→浅→深往返后颜色与首次深色不一致（有主题残留）");
            }

            // The run ends on the dark monitor page, which is the state captured in the dark
            // screenshot.
            await ExecuteScriptTrackedAsync("window.__lansariaForceUi('monitor','dark','zh');");
            await Task.Delay(350);
            await SaveScreenshotAsync("ui-dark-monitor.png");
            // The PASS or FAIL tag depends only on whether any problem was collected across all
            // sizes, pages, dialogs and round trips.
            var line = "[" + (problems.Count == 0 ? "PASS" : "FAIL") + "] theme 7 页×深浅 + 顶部0~200px亮度(两档) + 弹窗 + 对比度 + 深→浅→深往返";
            if (problems.Count > 0)
            {
                // At most the first 8 problems are appended, joined with a full-width semicolon;
                // the rest are dropped from the line.
                line += " problem=" + string.Join("；", problems.Take(8));
                _languageFailures.Add(line);
            }

            // The summary line is always recorded, whether it passed or failed; failing lines were
            // also copied to `_languageFailures` above.
            _languageAssertionLines.Add(line);
        }
        catch (Exception error)
        {
            // Any exception ends the whole theme check with one FAIL line that carries the
            // exception type name and message; problems collected before the exception are lost.
            var line = "[FAIL] theme 检查异常：" + error.GetType().Name + "：" + error.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }
    /// <summary>
    /// For each window size, collapses and expands the monitor cards, checking heights, button
    /// state, the persisted flag and that frames keep arriving, then repeats the toggle three
    /// times.
    /// </summary>
    private async Task VerifyMonitorCollapseAsync()
    {
        try
        {
            var problems = new List<string>();
            await EnsureWindowNormalAsync();
            // The demo connection is set up before measuring, because the `totalFrames` check
            // below expects the frame count to grow while the cards are collapsed.
            await EnsureDemoConnectedAsync();
            foreach (var (tag, pageWidth, pageHeight) in new[] { ("1480x920", 1480, 920), ("1280x800", 1280, 800) })
            {
                ClientSize = new Size(pageWidth, pageHeight);
                await Task.Delay(450);
                await ApplyUiAsync("monitor");
                await Task.Delay(500);
                // Resetting the splitter gives a known starting layout, so `expandedCard` and
                // `expandedChart` serve as the baseline for every later comparison at this size.
                await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.monitorResetSplitter()");
                await Task.Delay(450);
                var expanded = await RunSplitProbeAsync();
                var expandedCard = ProbeInt(expanded, "cardHeight");
                var expandedChart = ProbeInt(expanded, "chartHeight");
                await ExecuteScriptTrackedAsync("document.getElementById('toggleCards').click();");
                await Task.Delay(700);
                var collapsed = await RunSplitProbeAsync();
                var collapsedCard = ProbeInt(collapsed, "cardHeight");
                var collapsedChart = ProbeInt(collapsed, "chartHeight");
                var collapseButton = collapsed.GetProperty("buttonText").GetString() ?? "";
                var collapseButtonVisible = collapsed.GetProperty("buttonVisible").GetBoolean();
                var collapseButtonDisabled = collapsed.GetProperty("buttonDisabled").GetBoolean();
                var labelVisible = collapsed.GetProperty("labelVisible").GetBoolean();
                var collapsedPersisted = collapsed.GetProperty("collapsedPersisted").GetString() ?? "";
                if (!collapsed.GetProperty("collapsed").GetBoolean()) problems.Add(tag + " 折叠后 collapsed 状态未生效");
                // A collapsed card area must measure under 60 px; for example, 48 px passes and 60
                // px fails.
                if (collapsedCard >= 60) problems.Add($"{tag} 折叠后卡片区高度 {collapsedCard}px 未 <60px");
                if (!collapseButton.Contains("展开卡片", StringComparison.Ordinal)) problems.Add(tag + " 折叠后按钮文案不是“展开卡片”（" + collapseButton + "）");
                if (!collapseButtonVisible || collapseButtonDisabled) problems.Add(tag + " 折叠后“展开卡片”按钮不可见或不可点");
                if (!labelVisible) problems.Add(tag + " 折叠后“（已折叠）”标识未显示");
                // The chart must gain more than 50 px: with `expandedChart` at 300, a collapsed
                // chart of 350 is reported and 351 passes.
                if (collapsedChart <= expandedChart + 50) problems.Add($"{tag} 折叠后趋势区未显著变大（{expandedChart}→{collapsedChart}）");
                // `collapsedPersisted` is compared as the string "true", so any other value,
                // including an empty string, fails.
                if (collapsedPersisted != "true") problems.Add($"{tag} 折叠状态未写入 localStorage（{collapsedPersisted}）");
                // 折叠后通道数据仍在刷新
                var framesBefore = collapsed.GetProperty("totalFrames").GetInt32();
                await Task.Delay(1000);
                var afterIdle = await RunSplitProbeAsync();
                var framesAfter = afterIdle.GetProperty("totalFrames").GetInt32();
                // The frame count must strictly increase over the one-second wait; equal counts
                // mean no new frames arrived while collapsed.
                if (framesAfter <= framesBefore) problems.Add($"{tag} 折叠后通道数据停止刷新（帧 {framesBefore}→{framesAfter}）");
                if (tag == "1480x920") await SaveScreenshotAsync("ui-monitor-cards-collapsed.png");
                // 展开恢复
                await ExecuteScriptTrackedAsync("document.getElementById('toggleCards').click();");
                await Task.Delay(700);
                var restored = await RunSplitProbeAsync();
                var restoredCard = ProbeInt(restored, "cardHeight");
                var expandedButton = restored.GetProperty("buttonText").GetString() ?? "";
                if (restored.GetProperty("collapsed").GetBoolean()) problems.Add(tag + " 展开后 collapsed 状态未清除");
                // A restored height within 4 px of the baseline is accepted: 212 → 215 passes, 212
                // → 217 fails.
                if (Math.Abs(restoredCard - expandedCard) > 4) problems.Add($"{tag} 展开后高度未恢复（{expandedCard}→{restoredCard}px）");
                if (!expandedButton.Contains("折叠卡片", StringComparison.Ordinal)) problems.Add(tag + " 展开后按钮文案不是“折叠卡片”（" + expandedButton + "）");
                if (restored.GetProperty("collapsedPersisted").GetString() != "false") problems.Add(tag + " 展开后 localStorage 未更新为 false");
                if (tag == "1480x920") await SaveScreenshotAsync("ui-monitor-cards-expanded.png");
                // 反复点击多次不卡死、无重复渲染
                var cycleOk = true;
                // Each cycle starts from the expanded state left by the restore step and ends
                // expanded again, so the card state after the loop matches the baseline.
                for (var cycle = 0; cycle < 3; cycle++)
                {
                    await ExecuteScriptTrackedAsync("document.getElementById('toggleCards').click();");
                    await Task.Delay(420);
                    var c = await RunSplitProbeAsync();
                    // A collapse counts as good only when the state is collapsed, the card height
                    // is under 60 px and the button is visible, all three together.
                    if (!(c.GetProperty("collapsed").GetBoolean() && ProbeInt(c, "cardHeight") < 60 && c.GetProperty("buttonVisible").GetBoolean()))
                    {
                        cycleOk = false;
                        problems.Add($"{tag} 第 {cycle + 1} 次折叠异常");
                    }

                    await ExecuteScriptTrackedAsync("document.getElementById('toggleCards').click();");
                    await Task.Delay(420);
                    var e = await RunSplitProbeAsync();
                    if (e.GetProperty("collapsed").GetBoolean() || Math.Abs(ProbeInt(e, "cardHeight") - expandedCard) > 4)
                    {
                        cycleOk = false;
                        problems.Add($"{tag} 第 {cycle + 1} 次展开异常");
                    }
                }

                // The summary line shows the first size's measurements together with this size's
                // problem count.
                var line = $"[{(problems.Count == 0 ? "PASS" : "FAIL")}] monitor-collapse {tag} "
                           + $"折叠高={collapsedCard}px 按钮={collapseButton} 可见={collapseButtonVisible} "
                           + $"曲线={expandedChart}→{collapsedChart}px 展开恢复={expandedCard}→{restoredCard}px "
                           + $"按钮回={expandedButton} 后台帧={framesBefore}→{framesAfter} 三循环={cycleOk}";
                if (problems.Count > 0)
                {
                    line += " problem=" + string.Join("；", problems.Take(6));
                    _languageFailures.Add(line);
                }
                _languageAssertionLines.Add(line);
                // `problems` is shared by both sizes, so stopping after the first failing size
                // keeps the second size's line from repeating earlier problems.
                if (problems.Count > 0) break;
            }

            // Whether the loop finished or stopped early, the splitter is reset and the window
            // returns to 1480×920 for the checks that follow.
            await ExecuteScriptTrackedAsync("window.__lansariaLayoutProbe.monitorResetSplitter()");
            ClientSize = new Size(1480, 920);
            await Task.Delay(300);
        }
        catch (Exception error)
        {
            // Unlike the theme check, this failure line carries only the exception message, not
            // its type name.
            var line = "[FAIL] monitor-collapse 检查异常：" + error.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }

    private async Task<JsonElement> RunChannelProbeAsync()
    {
        using var doc = JsonDocument.Parse(UnquoteScriptResult(await ExecuteScriptTrackedAsync("window.__lansariaChannelProbe()")));
        // The element is cloned because it would become invalid once `doc` is disposed at the end
        // of the method.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Runs a probe script whose answer is a JSON string holding JSON text, unwraps it, and turns
    /// empty, "{}" or "null" answers and probe-reported errors into exceptions for the caller's
    /// catch block.
    /// </summary>
    private async Task<JsonElement> RunLayoutProbeAsync(string script)
    {
        var probeResult = await ExecuteScriptTrackedAsync(script);
        // Deserializing to string removes one layer of quoting; a literal null result becomes "",
        // and a non-string result makes the deserializer throw.
        var raw = JsonSerializer.Deserialize<string>(probeResult) ?? "";
        // Callers pass '{}' when `__lansariaLayoutProbe` is absent, so a missing probe surfaces here
        // as an exception instead of as empty data.
        if (string.IsNullOrWhiteSpace(raw) || raw == "{}" || raw == "null")
            throw new InvalidOperationException($"JS 探针未返回有效结果：raw={Bound(probeResult)}；script={DescribeScript(script)}");
        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement.Clone();
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var probeError))
            throw new InvalidOperationException("JS 探针报错：" + probeError.GetString());
        return root;
    }
    private async Task ApplyUiAsync(string page)
    {
        // The `&&` guard turns the call into a no-op when `__lansariaForceUi` is not defined; this
        // helper always selects the dark theme and 'zh'.
        await ExecuteScriptTrackedAsync($"window.__lansariaForceUi && window.__lansariaForceUi({JsonSerializer.Serialize(page, JsonOptions)},'dark','zh')");
        await Task.Delay(240);
    }
    private async Task SaveScreenshotAsync(string fileName)
    {
        using var stream = new MemoryStream();
        // Captures the WebView's current rendering as PNG into memory, and the bytes then replace
        // any existing file with the same name.
        await _webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        await File.WriteAllBytesAsync(Path.Combine(_selfTestDirectory, fileName), stream.ToArray());
    }

    /// <summary>
    /// Whether a failure entry is added depends only on `problems` being non-empty, not on the PASS
    /// or FAIL tag already in `line`.
    /// </summary>
    private void AddLayoutResult(string line, List<string> problems)
    {
        if (problems.Count > 0)
        {
            _languageFailures.Add(line + " problem=" + string.Join("；", problems));
        }
        _languageAssertionLines.Add(line);
    }
    private async Task VerifyDiagnosticsLayoutAsync(string viewport)
    {
        try
        {
            await ApplyUiAsync("diagnostics");
            await Task.Delay(400);
            // `ApplyUiAsync` already waits 240 ms, so the probe runs about 640 ms after the page
            // switch.
            var result = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.diagnostics() : '{}'");
            var problems = result.GetProperty("problems").EnumerateArray().Select(item => item.GetString() ?? "").ToList();
            var cards = result.GetProperty("cards").GetInt32();
            var columns = result.GetProperty("columns").GetInt32();
            var rowsUsed = result.GetProperty("rowsUsed").GetInt32();
            var maxHeight = result.GetProperty("maxHeight").GetDouble();
            // A pass needs exactly 8 cards in 4 columns, at most 2 rows, no card taller than 160
            // px, and no probe-reported problems; 8 cards in 4 columns fill exactly 2 rows.
            var ok = problems.Count == 0 && cards == 8 && columns == 4 && rowsUsed <= 2 && maxHeight <= 160;
            var line = $"[{(ok ? "PASS" : "FAIL")}] diagnostics {viewport} cards={cards} columns={columns} "
                + $"rowsUsed={rowsUsed} maxCardHeight={maxHeight:F1}px";
            AddLayoutResult(line, problems);
        }
        catch (Exception error)
        {
            AddLayoutResult("[FAIL] diagnostics " + viewport + " 检查异常：" + error.Message, new List<string>());
            // `AddLayoutResult` adds nothing to `_languageFailures` for an empty list, so the
            // failure entry is added here separately.
            _languageFailures.Add("diagnostics " + viewport + " 检查异常：" + error.Message);
        }
    }
    private async Task VerifyCalibrationLayoutAsync(string viewport)
    {
        try
        {
            // The diagnostic messages bracket the page switch, so a hang inside `ApplyUiAsync`
            // shows up as a start message with no matching finish message.
            WriteDiagnostic("    ApplyUi calibration 开始");
            await ApplyUiAsync("calibration");
            WriteDiagnostic("    ApplyUi calibration 完成");
            // Unlike the diagnostics check, there is no extra delay here beyond the 240 ms inside
            // `ApplyUiAsync`.
            var result = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.calibration() : '{}'");
            var problems = result.GetProperty("problems").EnumerateArray().Select(item => item.GetString() ?? "").ToList();
            var columns = result.GetProperty("columns").EnumerateArray().Select(item => item.GetDouble()).ToList();
            var gap = result.GetProperty("gap").GetDouble();
            // Each control is rendered as "id:t=top,h=height" with values rounded to whole pixels
            // and joined by "/"; a missing top or height prints as -1.
            var controlsText = result.TryGetProperty("controls", out var controls) && controls.ValueKind == JsonValueKind.Array
                ? string.Join("/", controls.EnumerateArray().Select(item => (item.TryGetProperty("id", out var id) ? id.GetString() : "") + ":t=" + (item.TryGetProperty("top", out var tNode) ? tNode.GetDouble() : -1).ToString("F0") + ",h=" + (item.TryGetProperty("height", out var hNode) ? hNode.GetDouble() : -1).ToString("F0")))
                : "";
            // A pass needs exactly four column widths and a gap within 0.6 px of 12, so 11.5
            // passes and 12.7 fails.
            var ok = problems.Count == 0 && columns.Count == 4
                && Math.Abs(gap - 12) <= 0.6;
            var line = $"[{(ok ? "PASS" : "FAIL")}] calibration {viewport} 列宽=[{string.Join(",", columns.Select(value => value.ToString("F0")))}] "
                + $"gap={gap:F0}px controls={controlsText}";
            AddLayoutResult(line, problems);
        }
        catch (Exception error)
        {
            AddLayoutResult("[FAIL] calibration " + viewport + " 检查异常：" + error.Message, new List<string>());
            // As in the diagnostics check, the failure entry is added separately because the empty
            // problem list adds none.
            _languageFailures.Add("calibration " + viewport + " 检查异常：" + error.Message);
        }
    }
}
