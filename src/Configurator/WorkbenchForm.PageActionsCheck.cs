/*
 * Drives the WebView2 page through injected window hooks, then turns what they measure into report
 * lines. For each page it calls the force-UI hook, waits a fixed time, runs a probe that returns
 * JSON, and compares the measurements with pixel tolerances. Every page and the dialog pass each
 * add one PASS or FAIL line to _languageAssertionLines, and FAIL lines also go to
 * _languageFailures. Each page has its own try block, so a bad probe result marks only that page
 * as failed and the loop goes on.
 */
using System.Text.Json;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form {
    /// <summary>
    /// Nothing escapes this method, because every exception becomes a FAIL line, so callers can
    /// only read the outcome from the two lists.
    /// </summary>
    private async Task VerifyPageActionsAsync() {
        var pages = new[] { "monitor", "parameters", "calibration", "communication", "maintenance", "diagnostics", "logs" };
        foreach (var page in pages) {
            try {
                // The page name is serialized with JsonSerializer, so it reaches the script as a
                // quoted JavaScript string literal.
                await ExecuteScriptTrackedAsync("window.__lansariaForceUi(" + JsonSerializer.Serialize(page, JsonOptions) + ",'dark','zh')");
                // The probe runs after this fixed pause and there is no other wait for rendering,
                // so the measurements reflect whatever has been drawn by then.
                await Task.Delay(240);
                var result = await ExecuteScriptTrackedAsync("window.__lansariaPageActionsProbe(" + JsonSerializer.Serialize(page, JsonOptions) + ")");
                // The script result is unquoted before it is parsed, so the probe must return JSON
                // text, and the using disposes the document at the end of each iteration.
                using var document = JsonDocument.Parse(UnquoteScriptResult(result));
                var root = document.RootElement;
                // A probe error makes the page fail at once, and none of its measurements are
                // read.
                if (root.TryGetProperty("error", out var error)) {
                    var probeLine = "[FAIL] page-actions " + page + " 探针错误：" + error.GetString();
                    _languageAssertionLines.Add(probeLine);
                    _languageFailures.Add(probeLine);
                    continue;
                }
                var actionFailures = new List<string>();
                var floatingButtons = ReadStringArray(root, "floating");
                if (floatingButtons.Count > 0) actionFailures.Add("仍有标题右上角浮动按钮：" + string.Join(",", floatingButtons));
                var contentLeft = root.GetProperty("contentLeft").GetInt32();
                var rows = 0;
                var inspectedButtons = 0;
                var maxAlignmentDelta = 0;
                var controlHeights = new List<int>();
                foreach (var heightElement in root.GetProperty("controlHeights").EnumerateArray()) controlHeights.Add(heightElement.GetInt32());
                foreach (var row in root.GetProperty("rows").EnumerateArray()) {
                    var buttonCount = row.GetProperty("buttons").GetInt32();
                    // A row with no buttons is neither counted nor checked.
                    if (buttonCount == 0) continue;
                    rows++;
                    inspectedButtons += buttonCount;
                    var selector = row.GetProperty("selector").GetString() ?? "row";
                    var hasInputs = row.GetProperty("hasInputs").GetBoolean();
                    // A null bottomDelta counts as 0, so that row always passes the alignment
                    // check.
                    var bottomDelta = row.GetProperty("bottomDelta").ValueKind == JsonValueKind.Null ? 0 : row.GetProperty("bottomDelta").GetInt32();
                    // Example: a bottomDelta of 2px fails a row with inputs but passes a row
                    // without them.
                    var allowedDelta = hasInputs ? 1 : 2;
                    // Rows within tolerance also raise the maximum, which appears only in the
                    // summary.
                    maxAlignmentDelta = Math.Max(maxAlignmentDelta, bottomDelta);
                    var overlaps = ReadStringArray(row, "overlaps");
                    var clipped = ReadStringArray(row, "clipped");
                    var left = row.GetProperty("left").GetInt32();
                    if (bottomDelta > allowedDelta)
                        actionFailures.Add($"{selector} 按钮与字段底对齐偏差 {bottomDelta}px（按钮 bottom={row.GetProperty("buttonBottoms").GetRawText()} 控件 bottom={row.GetProperty("controlBottoms").GetRawText()}）");
                    if (overlaps.Count > 0) actionFailures.Add(selector + " 重叠：" + string.Join(",", overlaps));
                    if (clipped.Count > 0) actionFailures.Add(selector + " 裁切：" + string.Join(",", clipped));
                    // Example: with contentLeft 24, a left edge from 23 to 88 passes, while 22 or
                    // 89 fails.
                    if (left < contentLeft - 1 || left > contentLeft + 64) actionFailures.Add($"{selector} 左边缘偏离页面内容（{left} vs {contentLeft}）");
                }
                // A page with no buttons fails even when nothing else is wrong.
                if (inspectedButtons == 0) actionFailures.Add("未找到动作按钮");
                var summary = $"[{(actionFailures.Count == 0 ? "PASS" : "FAIL")}] page-actions {page} 行={rows} " +
                    $"按钮={inspectedButtons} 最大底对齐偏差={maxAlignmentDelta}px 控件高=[{string.Join("/", controlHeights)}]";
                if (actionFailures.Count > 0) {
                    // The failures are joined with a full-width semicolon, and only failing
                    // summaries go to _languageFailures.
                    summary += " problem=" + string.Join("；", actionFailures);
                    _languageFailures.Add(summary);
                }
                _languageAssertionLines.Add(summary);
            }
            catch (Exception ex) {
                // A missing property makes GetProperty throw, and a wrong value kind makes the Get
                // calls throw, so a malformed probe result also ends up here.
                var line = "[FAIL] page-actions " + page + " 检查异常：" + ex.Message;
                _languageAssertionLines.Add(line);
                _languageFailures.Add(line);
            }
        }

        try {
            // Dialogs are always probed from the calibration page, with a slightly longer pause.
            await ExecuteScriptTrackedAsync("window.__lansariaForceUi('calibration','dark','zh')");
            await Task.Delay(260);
            var dialogResult = await ExecuteScriptTrackedAsync("window.__lansariaDialogProbe()");
            using var document = JsonDocument.Parse(UnquoteScriptResult(dialogResult));
            var root = document.RootElement;
            // Throwing sends a probe error to the catch below, so it produces a single exception
            // line.
            if (root.TryGetProperty("error", out var probeError)) throw new InvalidOperationException("JS 探针返回错误：" + probeError.GetString());
            var dialogFailures = new List<string>();
            var dialogsChecked = 0;
            foreach (var dialog in root.GetProperty("dialogs").EnumerateArray()) {
                var id = dialog.GetProperty("id").GetString() ?? "dialog";
                // Missing dialogs and dialogs that fail to open are skipped before dialogsChecked
                // is incremented, so the summary shows fewer than 4.
                if (dialog.TryGetProperty("missing", out var missing) && missing.GetBoolean()) {
                    dialogFailures.Add(id + " 缺失");
                    continue;
                }
                if (dialog.TryGetProperty("error", out var error)) {
                    dialogFailures.Add(id + " 打开失败：" + error.GetString());
                    continue;
                }
                dialogsChecked++;
                var buttonCount = dialog.GetProperty("buttonCount").GetInt32();
                var closeVisible = dialog.TryGetProperty("closeVisible", out var close) && close.GetBoolean();
                var heights = new List<int>();
                foreach (var height in dialog.GetProperty("heights").EnumerateArray()) heights.Add(height.GetInt32());
                var clipped = ReadStringArray(dialog, "clipped");
                // Any heights array with more than one entry fails, so an array with zero or one
                // entries passes.
                if (heights.Count > 1) dialogFailures.Add(id + " 动作按钮高度不一致：" + string.Join("/", heights));
                if (clipped.Count > 0) dialogFailures.Add(id + " 文字裁切：" + string.Join(",", clipped));
                // aboutDialog is judged only on whether its close button is visible. Every other
                // dialog needs at least one button.
                if (string.Equals(id, "aboutDialog", StringComparison.Ordinal)) {
                    if (!closeVisible) dialogFailures.Add("aboutDialog 右上关闭按钮不可见");
                }
                else if (buttonCount == 0) {
                    dialogFailures.Add(id + " 没有可点动作按钮");
                }
            }
            // The denominator is fixed at 4, whatever number of dialogs the probe returns.
            var dialogSummary = $"[{(dialogFailures.Count == 0 ? "PASS" : "FAIL")}] page-actions 弹窗 {dialogsChecked}/4 按钮同高/不裁切";
            if (dialogFailures.Count > 0) {
                dialogSummary += " problem=" + string.Join("；", dialogFailures);
                _languageFailures.Add(dialogSummary);
            }
            _languageAssertionLines.Add(dialogSummary);
        }
        catch (Exception ex) {
            var line = "[FAIL] page-actions 弹窗检查异常：" + ex.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }
}
