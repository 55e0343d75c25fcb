/*
 * Drives the embedded WebView2 page through injected script hooks and turns their JSON replies
 * into PASS/FAIL report lines. Each check runs a script, parses the reply with JsonDocument and
 * collects problem strings. It then writes one summary line to _languageAssertionLines or
 * AddLayoutResult, and also adds failing lines to _languageFailures. The sidebar check switches
 * the UI to English before probing and back to 'zh' afterwards. Fixed delays after UI switches
 * give the page time to render before anything is measured.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

namespace LANSARIA.Configurator
{
    public sealed partial class WorkbenchForm : Form
    {
        /// <summary>
        /// Uses viewport only as a label in the report line and the screenshot file name; the probe
        /// measures whatever size the view has at that moment.
        /// </summary>
        private async Task VerifySidebarEnglishAsync(string viewport)
        {
            try
            {
                await ExecuteScriptTrackedAsync("window.__lansariaForceUi('monitor','dark','en')");
                // The 300 ms pause lets the forced page, theme and language settle before the
                // probe measures widths.
                await Task.Delay(300);
                // UnquoteScriptResult yields the JSON text parsed next. A reply with an "error"
                // property is thrown below and reported by the catch as a FAIL line.
                string raw = UnquoteScriptResult(await ExecuteScriptTrackedAsync("window.__lansariaSidebarProbe()"));
                using JsonDocument document = JsonDocument.Parse(raw);
                JsonElement root = document.RootElement;
                if (root.TryGetProperty("error", out JsonElement err))
                {
                    throw new InvalidOperationException("JS 探针返回错误：" + err.GetString());
                }
                List<string> problems = new List<string>();
                string lang = root.GetProperty("lang").GetString() ?? "";
                int sidebarWidth = root.GetProperty("sidebarWidth").GetInt32();
                int itemCount = root.GetProperty("items").GetArrayLength();
                List<string> clipped = ReadStringArray(root, "clipped");
                List<string> outOfSidebar = ReadStringArray(root, "outOfSidebar");
                List<string> items = new List<string>();
                foreach (JsonElement item in root.GetProperty("items").EnumerateArray())
                {
                    // Each item is shown as text(clientWidth/scrollWidth). For example, "Monitor"
                    // with 120 and 140 gives "Monitor(120/140)", so a scrollWidth above
                    // clientWidth in the log points at the clipped entry.
                    items.Add($"{item.GetProperty("text").GetString()}({item.GetProperty("clientWidth").GetInt32()}/{item.GetProperty("scrollWidth").GetInt32()})");
                }
                // The prefix test accepts any English tag, such as "en" or "en-US", while "zh-CN"
                // adds a problem.
                if (!lang.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                {
                    problems.Add($"未切到英文界面（lang={lang}）");
                }
                // A probe that finds fewer than six navigation items fails, even when nothing is
                // clipped.
                if (itemCount < 6)
                {
                    problems.Add($"导航项不足 6 个（{itemCount}）");
                }
                if (clipped.Count > 0)
                {
                    problems.Add("导航文字被裁断：" + string.Join(",", clipped));
                }
                if (outOfSidebar.Count > 0)
                {
                    problems.Add("导航文字超出侧栏：" + string.Join(",", outOfSidebar));
                }
                // The screenshot is saved whether or not problems were found, and before the
                // report line is built.
                await SaveScreenshotAsync($"ui-sidebar-en-{viewport}.png");
                string outcome = (problems.Count == 0 ? "PASS" : "FAIL");
                string line = $"[{outcome}] sidebar-en {viewport} 侧栏宽={sidebarWidth}px " +
                              $"导航项={itemCount} 裁字={clipped.Count} 越界={outOfSidebar.Count} 明细=[{string.Join(" ", items)}]";
                if (problems.Count > 0)
                {
                    line += " problem=" + string.Join("；", problems);
                    // Failing lines go to both lists; passing lines go only to
                    // _languageAssertionLines.
                    _languageFailures.Add(line);
                }
                _languageAssertionLines.Add(line);
                // 结束后恢复中文界面，避免影响后续流程。
                await ExecuteScriptTrackedAsync("window.__lansariaForceUi('monitor','dark','zh')");
                await Task.Delay(200);
            }
            catch (Exception ex)
            {
                // Any exception, including a parse error or a missing JSON property, becomes a
                // single FAIL line in both lists.
                string line = $"[FAIL] sidebar-en {viewport} 检查异常：{ex.Message}";
                _languageAssertionLines.Add(line);
                _languageFailures.Add(line);
                await ExecuteScriptTrackedAsync("window.__lansariaForceUi('monitor','dark','zh')");
            }
        }

        /** 检查容器 scrollHeight>clientHeight 的文字裁切（遍历 7 个页面）。 */
        private async Task VerifyTextOverflowAsync()
        {
            try
            {
                List<string> problems = new List<string>();
                string[] pages = new[]
                {
                    "monitor", "parameters", "calibration", "communication", "maintenance", "diagnostics", "logs"
                };
                foreach (string page in pages)
                {
                    await ApplyUiAsync(page);
                    // Only diagnostics gets an extra 300 ms after switching, giving that page
                    // longer to render before probing.
                    if (page == "diagnostics")
                    {
                        await Task.Delay(300);
                    }
                    // Without a layout probe the script yields '{}', which has no "problems"
                    // property, so GetProperty throws and the catch reports the whole scan as
                    // failed.
                    JsonElement result = await RunLayoutProbeAsync(
                        "window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.textOverflow() : '{}'");
                    foreach (JsonElement item in result.GetProperty("problems").EnumerateArray())
                    {
                        problems.Add($"{page}: {item.GetString()}");
                    }
                }
                bool ok = problems.Count == 0;
                string outcome = ok ? "PASS" : "FAIL";
                // The count covers all seven pages together; each detail entry carries its page
                // prefix, such as "logs: ...".
                AddLayoutResult($"[{outcome}] text-overflow 扫描 7 页：容器 scrollHeight>clientHeight 的裁切 {problems.Count} 处", problems);
            }
            catch (Exception ex)
            {
                // The catch passes an empty detail list and also records the message in
                // _languageFailures.
                AddLayoutResult("[FAIL] text-overflow 检查异常：" + ex.Message, new List<string>());
                _languageFailures.Add("text-overflow 检查异常：" + ex.Message);
            }
        }

        /** 气泡一致性断言：覆盖率 + 位置。 */
        private async Task VerifyTipsAsync(string viewport)
        {
            // Deserialize<string> unwraps the string result back into object text, and a JSON null
            // falls back to "{}".
            string rawCoverage = await ExecuteScriptTrackedAsync("window.LANSARIA.tips ? window.LANSARIA.tips.assertCoverage() : '{}'");
            string coverage = JsonSerializer.Deserialize<string>(rawCoverage) ?? "{}";
            string rawBounds = await ExecuteScriptTrackedAsync("window.LANSARIA.tips ? window.LANSARIA.tips.assertBounds() : '{}'");
            string bounds = JsonSerializer.Deserialize<string>(rawBounds) ?? "{}";

            List<string> problems = new List<string>();
            using JsonDocument coverageDoc = JsonDocument.Parse(coverage);
            // A coverage answer without "count" (no page answer) is one FAIL line; this method has
            // no catch, so any other missing property or a parse error propagates to the caller.
            if (!coverageDoc.RootElement.TryGetProperty("count", out _))
            {
                string absent = $"[FAIL] tips {viewport} 页面未给出气泡断言结果";
                _languageAssertionLines.Add(absent);
                _languageFailures.Add(absent);
                return;
            }
            int count = coverageDoc.RootElement.GetProperty("count").GetInt32();
            List<string> missing = coverageDoc.RootElement.GetProperty("missing").EnumerateArray()
                .Select(item => item.GetString() ?? "").ToList();
            if (missing.Count > 0)
            {
                problems.Add($"参数控件缺少说明：{string.Join(",", missing)}");
            }

            using JsonDocument boundsDoc = JsonDocument.Parse(bounds);
            List<string> gaps = new List<string>();
            foreach (JsonElement entry in boundsDoc.RootElement.GetProperty("results").EnumerateArray())
            {
                string id = entry.GetProperty("id").GetString() ?? "";
                if (entry.TryGetProperty("gap", out JsonElement gap))
                {
                    // Only entries carrying a gap are listed. The "0.#" format keeps one decimal,
                    // so id "x" with gap 12.34 and placement "top" becomes "x=12.3px/top", and a
                    // gap of 8.0 prints as "8px".
                    gaps.Add($"{id}={gap.GetDouble():0.#}px/{entry.GetProperty("placement").GetString()}");
                }
                // The placement verdict comes from each entry's own ok flag, and the entry's raw
                // JSON is quoted in the problem text.
                if (!entry.GetProperty("ok").GetBoolean())
                {
                    problems.Add($"气泡位置不合格：{id} {entry.GetRawText()}");
                }
            }

            string outcome = (problems.Count == 0 ? "PASS" : "FAIL");
            string line = $"[{outcome}] tips {viewport} " +
                          $"coverage={count} missing={missing.Count} bounds={boundsDoc.RootElement.GetProperty("results").GetArrayLength()} " +
                          $"间隙/位置=[{string.Join(" ", gaps)}]";
            // The line is logged before the problem text is appended, so only the
            // _languageFailures copy carries the details.
            _languageAssertionLines.Add(line);
            if (problems.Count > 0)
            {
                line += " problem=" + string.Join("；", problems);
                _languageFailures.Add(line);
            }
        }
    }
}
