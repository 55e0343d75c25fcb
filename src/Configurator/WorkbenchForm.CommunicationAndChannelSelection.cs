/*
 * Runs two UI self-checks against the embedded web page and reads a calibration probe. Each check
 * drives the page by clicking elements and calling page hooks, then reads a JSON snapshot from a
 * page probe function. It compares the snapshot with fixed layout, text and state expectations and
 * collects every mismatch into a problem list. It saves a screenshot and appends one PASS or FAIL
 * line to _languageAssertionLines. A FAIL line also goes to _languageFailures. Any exception
 * becomes a single FAIL line, so a broken probe never stops the rest of the run.
 */
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    /// <summary>
    /// Checks the communication page for the given viewport label. It runs in a fixed order: first
    /// the layout and text checks, then one write and a re-read for the saved state, then the write
    /// outcomes forced to unconfirmed (1) and busy (3), then the default outcome (0) is restored.
    /// The layout snapshot must be taken before any write, because each write changes the staged
    /// status line.
    /// </summary>
    private async Task VerifyCommunicationLayoutAsync(string viewport)
    {
        try
        {
            await ApplyUiAsync("communication");
            await Task.Delay(320);
            // Clicking read first fills the current and staged lines, so the later 115200/8N1
            // checks have data to compare.
            await ExecuteScriptTrackedAsync("document.getElementById('commRead')?.click();");
            await Task.Delay(600);

            // The script result arrives as a JSON-encoded string and must be unquoted before it
            // can be parsed. A probe that reports an error property is turned into an exception,
            // so the whole check becomes one FAIL line.
            var raw = UnquoteScriptResult(await ExecuteScriptTrackedAsync("window.__lansariaCommLayoutProbe()"));
            using JsonDocument document = JsonDocument.Parse(raw);
            JsonElement root = document.RootElement;
            if (root.TryGetProperty("error", out JsonElement errorProp))
            {
                throw new InvalidOperationException("JS 探针返回错误：" + errorProp.GetString());
            }

            var problems = new List<string>();
            int contentLeft = root.GetProperty("contentLeft").GetInt32();
            int rowLeft = root.GetProperty("row").GetProperty("left").GetInt32();
            int rowBottom = root.GetProperty("row").GetProperty("bottom").GetInt32();
            int currentLeft = root.GetProperty("current").GetProperty("left").GetInt32();
            int stagedTop = root.GetProperty("staged").GetProperty("top").GetInt32();
            int stagedLeft = root.GetProperty("staged").GetProperty("left").GetInt32();
            // When the probe reports hint as null, hintLeft falls back to stagedLeft. The hint
            // alignment check then tests the staged line against the row instead.
            int hintLeft = root.GetProperty("hint").ValueKind != JsonValueKind.Null
                ? root.GetProperty("hint").GetProperty("left").GetInt32()
                : stagedLeft;
            string stagedText = root.GetProperty("stagedText").GetString() ?? "";
            string applyText = root.GetProperty("applyText").GetString() ?? "";
            string hintText = root.GetProperty("hintText").GetString() ?? "";
            string columns = root.GetProperty("columns").GetString() ?? "";

            var tops = new List<int>();
            foreach (JsonElement item in root.GetProperty("tops").EnumerateArray())
            {
                tops.Add(item.GetInt32());
            }

            var heights = new List<int>();
            foreach (JsonElement item in root.GetProperty("heights").EnumerateArray())
            {
                heights.Add(item.GetInt32());
            }

            // Overlap and clipping come from this first snapshot only and are reported at the end.
            // The later probe reads after each write never update them.
            List<string> overlap = ReadStringArray(root, "overlap");
            List<string> clipped = ReadStringArray(root, "clipped");

            // Five items are expected in the row. Fewer items do not stop the baseline check
            // below, which only needs at least one.
            int itemCount = root.GetProperty("items").GetArrayLength();
            if (itemCount != 5)
            {
                problems.Add($"该行控件应为 5 个（3 字段 + 2 按钮），实际 {itemCount}");
            }

            // 三个字段的 top 与 height 与两按钮同一基线。
            var fieldTops = new List<int>();
            var fieldHeights = new List<int>();
            var itemDetails = new List<string>();
            foreach (JsonElement item in root.GetProperty("items").EnumerateArray())
            {
                string id = item.GetProperty("id").GetString() ?? "?";
                int top = item.GetProperty("top").GetInt32();
                int height = item.GetProperty("height").GetInt32();
                fieldTops.Add(top);
                fieldHeights.Add(height);
                itemDetails.Add($"{id}@t{top}/h{height}");
            }

            // The Count guard keeps Max and Min off an empty list, because both throw on empty
            // input. A 1px spread is allowed. For example, tops 100/101/100 pass, but 100/102
            // fail.
            bool sameBaseline = fieldTops.Count > 0 &&
                                fieldTops.Max() - fieldTops.Min() <= 1 &&
                                fieldHeights.Max() - fieldHeights.Min() <= 1;
            if (!sameBaseline)
            {
                problems.Add("按钮与字段 top/height 不一致：" + string.Join(",", itemDetails));
            }

            string[] columnParts = columns.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            double middle = 0;
            // The outer columns must match exactly, and the middle column must parse as a value
            // from 179 to 261. For example, "120px 160px 240px 120px 120px" passes at 1024x640. At
            // any other viewport it fails, because |240−260| = 20 > 1, so only a middle column of
            // about 260 is accepted there.
            bool columnsMatch = columnParts.Length == 5
                && columnParts[0] == "120px"
                && columnParts[1] == "160px"
                && columnParts[3] == "120px"
                && columnParts[4] == "120px"
                && double.TryParse(columnParts[2].Replace("px", ""), out middle)
                && middle >= 179 && middle <= 261;
            if (!(columnsMatch && (viewport == "1024x640" || Math.Abs(middle - 260) <= 1)))
            {
                problems.Add("列宽应 120/160/(180~260)/120/120（实际 " + columns + "）");
            }

            // Anything other than exactly one entry is reported, and that includes an empty list.
            // The height check also requires the single value to be 34. The || short-circuit keeps
            // heights[0] from being read when the list is empty.
            if (tops.Count != 1)
            {
                problems.Add("控件 top 不一致：" + string.Join("/", tops));
            }

            if (heights.Count != 1 || heights[0] != 34)
            {
                problems.Add("控件高不是统一 34px：" + string.Join("/", heights));
            }

            if (currentLeft != rowLeft)
            {
                problems.Add($"“当前生效通信参数”行未与字段行左边缘对齐（{currentLeft} vs {rowLeft}）");
            }

            if (rowLeft < contentLeft)
            {
                problems.Add($"字段行左边缘越过页面内容（{rowLeft} < {contentLeft}）");
            }

            // Top coordinates grow downward, so the staged line must start at or below the row's
            // bottom edge.
            if (stagedTop < rowBottom)
            {
                problems.Add($"“待应用：”行未在字段行下方（{stagedTop} < {rowBottom}）");
            }

            string panelText = root.GetProperty("panelText").GetString() ?? "";
            if (!string.Equals(applyText, "写入并应用", StringComparison.Ordinal))
            {
                problems.Add("按钮文案“" + applyText + "”，期望“写入并应用”");
            }

            // All three phrases must be present. Missing any one of them reports the whole hint
            // text.
            if (!hintText.Contains("手动重启", StringComparison.Ordinal)
                || !hintText.Contains("重启前仍使用旧参数", StringComparison.Ordinal)
                || !hintText.Contains("Flash 擦写寿命", StringComparison.Ordinal))
            {
                problems.Add("缺少写入说明（手动重启/重启前仍用旧参数/Flash 寿命）：" + hintText);
            }

            if (!stagedText.Contains("设备内暂存通信参数", StringComparison.Ordinal)
                || !stagedText.Contains("H0010", StringComparison.Ordinal))
            {
                problems.Add("状态行未显示“设备内暂存通信参数（H0010～H0012）”：" + stagedText);
            }

            // These are checked against the whole panel text, not only the status line. Each
            // phrase found adds its own problem.
            foreach (string retired in new[] { "自动断开", "自动重连", "无需重启", "暂存并应用" })
            {
                if (panelText.Contains(retired, StringComparison.Ordinal))
                {
                    problems.Add("通信页仍含旧自动重连/暂存文案：“" + retired + "”");
                }
            }

            string currentText = root.GetProperty("currentText").GetString() ?? "";
            // A literal "undefined" in either line means a bridge field was missing when the text
            // was built.
            if (stagedText.Contains("undefined", StringComparison.Ordinal)
                || currentText.Contains("undefined", StringComparison.Ordinal))
            {
                problems.Add("通信参数文本出现 undefined（桥响应字段缺失）：" + stagedText + " / " + currentText);
            }

            if (!stagedText.Contains("115200", StringComparison.Ordinal)
                || !stagedText.Contains("8N1", StringComparison.Ordinal))
            {
                problems.Add("“待应用”行未显示完整参数：" + stagedText);
            }

            if (!currentText.Contains("115200", StringComparison.Ordinal)
                || !currentText.Contains("8N1", StringComparison.Ordinal))
            {
                problems.Add("“当前生效”行未显示完整参数：" + currentText);
            }

            if (Math.Abs(stagedLeft - currentLeft) > 1)
            {
                problems.Add($"“待应用”行未与“当前生效”行左对齐（{stagedLeft} vs {currentLeft}）");
            }

            if (Math.Abs(stagedLeft - rowLeft) > 1)
            {
                problems.Add($"“待应用”行未与字段行左对齐（{stagedLeft} vs {rowLeft}）");
            }

            if (Math.Abs(hintLeft - rowLeft) > 1)
            {
                problems.Add($"说明行未与字段行左对齐（{hintLeft} vs {rowLeft}）");
            }

            // 写入成功态：重读探针 → 暂存行显示已保存的成功口吻。
            await ExecuteScriptTrackedAsync("document.getElementById('commApply')?.click();");
            // The delays are fixed waits rather than polling. A slower page response would be read
            // as stale text.
            await Task.Delay(900);

            var savedRaw = UnquoteScriptResult(await ExecuteScriptTrackedAsync("window.__lansariaCommLayoutProbe()"));
            using JsonDocument savedDocument = JsonDocument.Parse(savedRaw);
            JsonElement savedRoot = savedDocument.RootElement;
            // Only stagedText is read from this snapshot. The layout values above are not
            // re-checked after the write.
            string savedText = savedRoot.GetProperty("stagedText").GetString() ?? "";
            if (!savedText.Contains("设备内已保存", StringComparison.Ordinal)
                || !savedText.Contains("手动重启", StringComparison.Ordinal))
            {
                problems.Add("写入成功后状态行未显示“设备内已保存…请手动重启模块后生效”：" + savedText);
            }

            // 异常分支自检（行为级）：把演示结果切为未确认，点写入，
            // 状态行必须停在“未确认”态且警告色、绝不提示已保存；再切为设备忙，
            // 状态行必须进入“设备正忙”警告态。
            await ExecuteScriptTrackedAsync("window.LANSARIA.demo.setCommApplyOutcome(1)");
            await ExecuteScriptTrackedAsync("document.getElementById('commApply')?.click();");
            await Task.Delay(450);
            using (JsonDocument unconfirmedDocument = JsonDocument.Parse(
                UnquoteScriptResult(await ExecuteScriptTrackedAsync("window.__lansariaCommLayoutProbe()"))))
            {
                JsonElement unconfirmedRoot = unconfirmedDocument.RootElement;
                string unconfirmedText = unconfirmedRoot.GetProperty("stagedText").GetString() ?? "";
                string unconfirmedClass = unconfirmedRoot.GetProperty("stagedClass").GetString() ?? "";
                // The unconfirmed outcome must not show the saved wording, and its class must
                // include "warn".
                if (!unconfirmedText.Contains("未确认", StringComparison.Ordinal)
                    || unconfirmedText.Contains("设备内已保存", StringComparison.Ordinal))
                {
                    problems.Add("未确认状态文案错误（不得提示已保存）：" + unconfirmedText);
                }

                if (!unconfirmedClass.Contains("warn", StringComparison.Ordinal))
                {
                    problems.Add("未确认状态未使用警告样式：" + unconfirmedClass);
                }
            }

            // The busy outcome is set the same way, and it must produce the busy wording plus a
            // warn class.
            await ExecuteScriptTrackedAsync("window.LANSARIA.demo.setCommApplyOutcome(3)");
            await ExecuteScriptTrackedAsync("document.getElementById('commApply')?.click();");
            await Task.Delay(450);
            using (JsonDocument busyDocument = JsonDocument.Parse(
                UnquoteScriptResult(await ExecuteScriptTrackedAsync("window.__lansariaCommLayoutProbe()"))))
            {
                JsonElement busyRoot = busyDocument.RootElement;
                string busyText = busyRoot.GetProperty("stagedText").GetString() ?? "";
                string busyClass = busyRoot.GetProperty("stagedClass").GetString() ?? "";
                if (!busyText.Contains("设备正忙", StringComparison.Ordinal))
                {
                    problems.Add("设备忙（异常 06）状态文案错误：" + busyText);
                }

                if (!busyClass.Contains("warn", StringComparison.Ordinal))
                {
                    problems.Add("设备忙状态未使用警告样式：" + busyClass);
                }
            }

            // 恢复默认演示结果，避免影响后续截图编排。
            await ExecuteScriptTrackedAsync("window.LANSARIA.demo.setCommApplyOutcome(0)");
            // Re-reading after the reset puts the page back in its read state before the
            // screenshot is saved.
            await ExecuteScriptTrackedAsync("document.getElementById('commRead')?.click();");
            await Task.Delay(300);

            if (overlap.Count > 0)
            {
                problems.Add("控件重叠：" + string.Join(",", overlap));
            }

            if (clipped.Count > 0)
            {
                problems.Add("文字裁切：" + string.Join(",", clipped));
            }

            await SaveScreenshotAsync($"ui-window-{viewport}-communication.png");
            // The summary flags are recomputed from the same values as the checks. The alignment
            // flag is true only when current equals row exactly and both staged and hint are
            // within 1px.
            string line =
                $"[{(problems.Count == 0 ? "PASS" : "FAIL")}] comm-layout {viewport} 列宽={columns} " +
                $"顶/高一致={tops.Count == 1 && heights.Count == 1 && heights[0] == 34} " +
                $"按钮与字段同基线={sameBaseline} " +
                $"左对齐={currentLeft == rowLeft && Math.Abs(stagedLeft - rowLeft) <= 1 && !(Math.Abs(hintLeft - rowLeft) > 1)}px " +
                $"文案=写入并应用/设备内暂存 重叠={overlap.Count} 裁切={clipped.Count} " +
                $"明细=[{string.Join(" ", itemDetails)}] 状态行={stagedText}";
            if (problems.Count > 0)
            {
                line += " problem=" + string.Join("；", problems);
                // A failing line goes to both lists, while a passing line goes only to the
                // assertion list.
                _languageFailures.Add(line);
            }

            _languageAssertionLines.Add(line);
        }
        catch (Exception ex)
        {
            // Only the exception message is recorded here. Any problems gathered before the throw
            // are not part of this line.
            string line = "[FAIL] comm-layout " + viewport + " 检查异常：" + ex.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }

    /// <summary>
    /// Checks the calibration page's channel dropdown in two states. First it forces the page to
    /// show disconnected, then it connects through the demo and re-enters the view. After that it
    /// checks the options, the default selection, the readout band, the section titles and the
    /// action hints. It then captures a tooltip at a smaller window size and saves a screenshot.
    /// </summary>
    private async Task VerifyChannelSelectionAsync()
    {
        try
        {
            var problems = new List<string>();
            await EnsureWindowNormalAsync();
            WriteDiagnostic("    ApplyUi calibration 开始");
            await ApplyUiAsync("calibration");
            WriteDiagnostic("    ApplyUi calibration 完成");
            await Task.Delay(200);
            // 先以“未连接”态检查通道下拉的占位表现。
            await ExecuteScriptTrackedAsync("window.__lansariaForceDisconnected && window.__lansariaForceDisconnected();");
            await Task.Delay(500);
            JsonElement disconnected = await RunChannelProbeAsync();
            if (!disconnected.GetProperty("disabled").GetBoolean())
            {
                problems.Add("未连接时通道下拉仍可操作");
            }

            // Only the first option's text is checked. With no options, the text is empty and the
            // contains check below fails.
            string disconnectedText = disconnected.GetProperty("options").GetArrayLength() > 0
                ? disconnected.GetProperty("options").EnumerateArray().First().GetProperty("text").GetString() ?? ""
                : "";
            if (!disconnectedText.Contains("未连接", StringComparison.Ordinal))
            {
                problems.Add("未连接时通道下拉未显示“未连接”（" + disconnectedText + "）");
            }

            // 再以“已连接”态验证 8 通道可选 + 默认首项 + 读数带自动带值。
            bool connected = await EnsureDemoConnectedAsync();
            if (!connected)
            {
                problems.Add("模拟连接后 8 秒内未变为已连接");
            }

            // Clicking the calibration nav item again makes the view render in the connected state
            // before the probe reads it.
            await ExecuteScriptTrackedAsync("document.querySelector('.nav-item[data-view=\"calibration\"]')?.click();");
            await Task.Delay(1600);

            JsonElement root = await RunChannelProbeAsync();
            int optionCount = root.GetProperty("options").GetArrayLength();
            int identityChannels = root.GetProperty("identityChannels").GetInt32();
            bool disabled = root.GetProperty("disabled").GetBoolean();
            string selected = root.GetProperty("selected").GetString() ?? "";
            JsonElement band = root.GetProperty("band");
            string raw = band.GetProperty("raw").GetString() ?? "";
            string status = band.GetProperty("status").GetString() ?? "";
            string age = band.GetProperty("age").GetString() ?? "";
            string title = root.GetProperty("title").GetString() ?? "";
            var sectionTitles = ReadStringArray(root, "sectionTitles");
            // Both the option count and the probe's identityChannels must be 8, and one message
            // reports both values.
            if (optionCount != 8 || identityChannels != 8)
            {
                problems.Add($"连接后通道下拉应为 8 项（实际 {optionCount}，身份路数 {identityChannels}）");
            }

            if (disabled)
            {
                problems.Add("连接后通道下拉仍禁用");
            }

            // The selected value is compared as the string "0", which is the first option's value.
            if (selected != "0")
            {
                problems.Add("连接后未默认选中首项（" + selected + "）");
            }

            // A band value counts as ready only when it is non-blank and is not the "—"
            // placeholder. All three values must be ready.
            bool readoutReady = !string.IsNullOrWhiteSpace(raw) && raw != "—";
            bool statusReady = !string.IsNullOrWhiteSpace(status) && status != "—";
            bool ageReady = !string.IsNullOrWhiteSpace(age) && age != "—";
            if (!readoutReady || !statusReady || !ageReady)
            {
                problems.Add($"标定页读数带未自动显示数据（原始码={raw} 状态={status} 年龄={age}）");
            }

            if (!sectionTitles.Any(sectionTitle => sectionTitle.Contains("去皮与维护", StringComparison.Ordinal)))
            {
                problems.Add("标定页“去皮与维护”标题缺失（" + string.Join("/", sectionTitles) + "）");
            }

            JsonElement hints = root.GetProperty("actionHints");
            int hintCount = hints.GetArrayLength();
            int nonEmptyHints = hints.EnumerateArray().Count(item => !string.IsNullOrWhiteSpace(item.GetString()));
            // Exactly four hints are required, and every one must be non-blank. For example, three
            // filled hints and one blank give "3/4" and fail.
            if (hintCount != 4 || nonEmptyHints != 4)
            {
                problems.Add($"四个动作按钮说明不全（{nonEmptyHints}/{hintCount}）");
            }

            // 提示气泡定位自检：覆盖下方弹出，并单独保存气泡区域截图。
            ClientSize = new Size(1280, 800);
            await Task.Delay(400);
            await CaptureTipAsync("parameters", "dark", "zh", "tracking", "ui-tip-tracking-below.png");
            ClientSize = new Size(1480, 920);
            await Task.Delay(400);

            // 截图前：剔除本次点按产生的瞬时提示，画面只出现连接后稳定态。
            await ExecuteScriptTrackedAsync(@"(() => {
                const toast = document.getElementById('toast');
                if (toast) { toast.className = 'toast'; toast.textContent = ''; }
                return true;
            })()");
            await Task.Delay(200);
            await SaveScreenshotAsync("ui-calibration-channel-ready.png");
            // This flag only shows whether the disconnected option text was non-empty. The "未连接"
            // wording itself is checked separately in the problem list.
            string line = $"[{(problems.Count == 0 ? "PASS" : "FAIL")}] channel-ready 未连接占位={disconnectedText != ""} " +
                $"连接后通道={optionCount}项 默认选中={selected} " +
                $"读数带=raw:{raw}/status:{status}/age:{age} 标题={title} 按钮说明={nonEmptyHints}/4";
            if (problems.Count > 0)
            {
                line += " problem=" + string.Join("；", problems);
                _languageFailures.Add(line);
            }

            _languageAssertionLines.Add(line);
        }
        catch (Exception ex)
        {
            string line = "[FAIL] channel-ready 检查异常：" + ex.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }

    /// <summary>
    /// Returns the calibration probe's root element. Clone is required because the JsonDocument is
    /// disposed when the method returns, and an element that was not cloned would then be unusable.
    /// </summary>
    private async Task<JsonElement> RunCalibrationProbeAsync()
    {
        string raw = UnquoteScriptResult(await ExecuteScriptTrackedAsync("window.__lansariaCalibrationProbe()"));
        using var document = JsonDocument.Parse(raw);
        return document.RootElement.Clone();
    }
}
