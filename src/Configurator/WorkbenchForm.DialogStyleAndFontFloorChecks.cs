/*
 * Runs two self-checks against the embedded web UI and records their pass/fail lines.
 * VerifyDialogStyleAsync sizes the window, opens the calibration page and reads computed
 * styles of every dialog through a page-side probe. It then fills one dialog with long text to
 * confirm it really scrolls, and toggles its success and failure classes to compare styling.
 * VerifyFontFloorAsync switches through seven pages and collects the small-text findings each page
 * reports. Both write into the shared result lists; any exception becomes a FAIL line rather than
 * escaping.
 */
using System.Drawing;
using System.Text.Json;
namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    /// <summary>
    /// Collects every mismatch into failures and reports once at the end. Any thrown error, such as
    /// a missing JSON property, aborts the remaining checks and is reported as a single exception
    /// FAIL.
    /// </summary>
    private async Task VerifyDialogStyleAsync()
    {
        var failures = new List<string>();
        try
        {
            await EnsureWindowNormalAsync();
            // The 1480px width here is the same constant used for expectedWidth below, so both
            // must change together.
            ClientSize = new Size(1480, 920);
            await Task.Delay(350);
            // A failed connection is recorded but does not stop the layout checks.
            if (!await EnsureDemoConnectedAsync()) failures.Add("统一弹窗检查前未能连接演示设备");
            await ApplyUiAsync("calibration");
            await Task.Delay(300);

            // If the probe function is absent the result is an empty object, so
            // GetProperty("dialogs") throws and the catch reports the check as failed.
            var probe = await RunJsonProbeAsync("window.__lansariaDialogStyleProbe ? window.__lansariaDialogStyleProbe() : '{}'");
            var viewportHeight = probe.TryGetProperty("viewportHeight", out var vhEl) ? vhEl.GetInt32() : 920;
            // min(560, 1480 × 0.92 = 1361.6) gives 560, so widths from 558.5 to 561.5 pass the
            // ±1.5 tolerance.
            var expectedWidth = Math.Min(560, 1480 * 0.92);
            // With the default 920px viewport, maxHeight is 736 and heights up to 737 pass.
            var maxHeight = viewportHeight * 0.8;
            var count = 0;
            foreach (var item in probe.GetProperty("dialogs").EnumerateArray())
            {
                // Incremented before the missing check, so a missing dialog still counts toward
                // the expected seven.
                count++;
                var id = item.GetProperty("id").GetString() ?? "?";
                if (item.TryGetProperty("missing", out _))
                {
                    failures.Add($"缺少弹窗 {id}");
                    continue;
                }
                if (!item.GetProperty("hasClass").GetBoolean()) failures.Add($"{id} 缺少 lansaria-dialog 类");
                var width = item.GetProperty("width").GetDouble();
                if (Math.Abs(width - expectedWidth) > 1.5) failures.Add($"{id} 宽度={width}px，期望 {expectedWidth}px");
                var height = item.GetProperty("height").GetDouble();
                if (height > maxHeight + 1) failures.Add($"{id} 高度={height}px 超过 80vh（{maxHeight:F0}px）");
                var bodyPad = item.GetProperty("bodyPadding").GetString() ?? "";
                // Only the first and last space-separated tokens are compared, so "20px 24px"
                // passes. A single-token value such as "20px" fails because the space is required.
                if (!bodyPad.StartsWith("20px ", StringComparison.Ordinal) || !bodyPad.EndsWith(" 20px", StringComparison.Ordinal))
                    failures.Add($"{id} 内容区 padding={bodyPad}，期望 20px");
                var footPad = item.GetProperty("footPadding").GetString() ?? "";
                if (!footPad.StartsWith("16px ", StringComparison.Ordinal) || !footPad.EndsWith(" 24px", StringComparison.Ordinal))
                    failures.Add($"{id} 底部按钮区 padding={footPad}，期望 16/24");
                var headPad = item.GetProperty("headPadding").GetString() ?? "";
                if (!headPad.StartsWith("20px ", StringComparison.Ordinal) || !headPad.EndsWith(" 24px", StringComparison.Ordinal))
                    failures.Add($"{id} 标题区 padding={headPad}，期望 20/24");
                var titleSize = item.GetProperty("titleSize").GetDouble();
                if (Math.Abs(titleSize - 18) > 0.5) failures.Add($"{id} 标题字号={titleSize}px，期望 18px");
                var weight = item.GetProperty("titleWeight").GetString();
                if (weight != "700" && weight != "bold") failures.Add($"{id} 标题未加粗：{item.GetProperty("titleWeight").GetString()}");
                if (!string.Equals(item.GetProperty("titleAlign").GetString(), "left", StringComparison.Ordinal)) failures.Add($"{id} 标题未左对齐");
                var bodySize = item.GetProperty("bodySize").GetDouble();
                if (Math.Abs(bodySize - 14) > 0.5) failures.Add($"{id} 正文字号={bodySize}px，期望 14px");
                var lineHeight = item.GetProperty("bodyLineHeight").GetString() ?? "";
                // Accepts either a resolved pixel value (14px × 1.6 = 22.4px) or the unitless 1.6.
                if (!lineHeight.StartsWith("22.4", StringComparison.Ordinal) && !lineHeight.StartsWith("1.6", StringComparison.Ordinal))
                    failures.Add($"{id} 正文行高={lineHeight}，期望 1.6");
                if (!string.Equals(item.GetProperty("bodyAlign").GetString(), "left", StringComparison.Ordinal)) failures.Add($"{id} 正文未左对齐");
                if (!string.Equals(item.GetProperty("bodyOverflowY").GetString(), "auto", StringComparison.Ordinal)) failures.Add($"{id} 正文区未设置滚动");
                var foot = item.GetProperty("footJustify").GetString() ?? "";
                // aboutDialog is the one dialog whose buttons must be centred; all others must
                // resolve to an end alignment.
                var expectedFoot = string.Equals(id, "aboutDialog", StringComparison.Ordinal)
                    ? foot == "center"
                    : foot == "flex-end" || foot == "flow-end" || foot == "end";
                if (!expectedFoot)
                    failures.Add($"{id} 按钮区未右对齐（实际 {foot}，foot={item.GetProperty("footClass").GetString()}，display={item.GetProperty("footDisplay").GetString()}）");
            }
            if (count != 7) failures.Add($"统一弹窗数量={count}，期望 7（结果/无码/皮重/批量/关于/确认/恢复出厂）");

            // 长内容滚动必须在真实打开弹窗并注入长文本后实测，
            // 只给 CSS 声明滚动属性不构成通过。
            await ExecuteScriptTrackedAsync("(()=>{const d=document.getElementById('calResultDialog'); if(!d.open){d.showModal();}d.classList.remove('success','failure');document.getElementById('calResultBody').textContent=Array.from({length:40},(_,i)=>'第'+(i+1)+'行：统一弹窗长内容滚动验收').join('\\n');return 'ok';})()");
            // Gives the browser time to lay out the 40 injected lines before the second probe.
            await Task.Delay(250);
            var afterDialogProbe = await RunJsonProbeAsync("window.__lansariaDialogStyleProbe()");
            var longList = afterDialogProbe.GetProperty("dialogs");
            // First throws if calResultDialog is not in the list, which ends the check through the
            // catch.
            var longProbe = longList.EnumerateArray().First(item => string.Equals(item.GetProperty("id").GetString(), "calResultDialog", StringComparison.Ordinal));
            var bodyScroll = longProbe.GetProperty("bodyScroll").GetInt32();
            var bodyClient = longProbe.GetProperty("bodyClient").GetInt32();
            // Scrolling is proven only when the content height exceeds the visible height.
            if (bodyScroll <= bodyClient) failures.Add($"长内容弹窗正文区未出现滚动（scroll={bodyScroll}, client={bodyClient}, h={longProbe.GetProperty("height").GetDouble()}）");
            if (longProbe.GetProperty("height").GetDouble() > maxHeight + 1) failures.Add($"长内容弹窗高度={longProbe.GetProperty("height").GetDouble()}px 超过 80vh");
            // Applies success and then failure, reading the title colour and icon display under
            // each. It then removes the class and closes the dialog, so later checks start from a
            // neutral state.
            var iconScript = "(()=>{const d=document.getElementById('calResultDialog');d.classList.remove('failure'); d.classList.add('success');const sc=getComputedStyle(document.getElementById('calResultTitle')).color;const si=getComputedStyle(document.getElementById('calResultIcon')).display;d.classList.remove('success'); d.classList.add('failure');const fc=getComputedStyle(document.getElementById('calResultTitle')).color;const fi=getComputedStyle(document.getElementById('calResultIcon')).display;d.classList.remove('failure'); if(d.open){d.close();}return JSON.stringify({successColor:sc,failureColor:fc,successIcon:si,failureIcon:fi});})()";
            var iconRaw = await ExecuteScriptTrackedAsync(iconScript);
            // The script result arrives as a JSON string literal. It is unwrapped once with
            // Deserialize<string> and then parsed. A null unwrap falls back to "{}", which makes
            // the next GetProperty throw.
            using var iconJson = JsonDocument.Parse(JsonSerializer.Deserialize<string>(iconRaw) ?? "{}");
            var iconProbe = iconJson.RootElement;
            var successColor = iconProbe.GetProperty("successColor").GetString();
            if (string.Equals(successColor, iconProbe.GetProperty("failureColor").GetString(), StringComparison.Ordinal)) failures.Add("成功/失败弹窗标题颜色未区分");
            var successIcon = iconProbe.GetProperty("successIcon").GetString();
            var failureIcon = iconProbe.GetProperty("failureIcon");
            // Both icons must compute to display "block"; any other value in either state fails.
            if (!(string.Equals(successIcon, "block", StringComparison.Ordinal) && string.Equals(failureIcon.GetString(), "block", StringComparison.Ordinal)))
                failures.Add("成功/失败弹窗图标区域未显示");

            // expectedWidth:F0 prints "560" in the summary, and the line is FAIL whenever any
            // failure was collected.
            var line = $"[{(failures.Count == 0 ? "PASS" : "FAIL")}] dialog-style 统一弹窗：{count} 个 dialog 宽度 {expectedWidth:F0}px/标题18px/正文14px/按钮区右对齐/80vh 上限/长内容滚动/成功失败同结构";
            AddLayoutResult(line, failures);
        }
        catch (Exception ex)
        {
            // The exception goes to both the layout results and _languageFailures, with an empty
            // detail list.
            AddLayoutResult($"[FAIL] dialog-style 统一弹窗检查异常：{ex.Message}", new List<string>());
            _languageFailures.Add($"dialog-style 统一弹窗检查异常：{ex.Message}");
        }
    }

    /// <summary>
    /// Each page runs in its own try, so one failing page does not stop the rest. scanned counts
    /// only pages whose scan completed.
    /// </summary>
    private async Task VerifyFontFloorAsync()
    {
        // minimum only appears in the summary text. The actual size comparison happens in the page
        // script.
        const double minimum = 13.0;
        var problems = new List<string>();
        var scanned = 0;
        var pages = new[] { "monitor", "parameters", "calibration", "communication", "maintenance", "diagnostics", "logs" };
        foreach (var page in pages)
        {
            try
            {
                // Serializing the page name produces a quoted JavaScript string literal. Each page
                // is forced with the 'dark' and 'zh' arguments so all pages are scanned under the
                // same settings.
                await ExecuteScriptTrackedAsync($"window.__lansariaForceUi && window.__lansariaForceUi({JsonSerializer.Serialize(page, JsonOptions)},'dark','zh')");
                await Task.Delay(260);
                var raw = await ExecuteScriptTrackedAsync("window.__lansariaScanSmallFonts ? window.__lansariaScanSmallFonts() : '{}'");
                // A scan result that lacks "problems" throws. It is then recorded as a scan
                // exception for that page.
                using var doc = JsonDocument.Parse(JsonSerializer.Deserialize<string>(raw) ?? "{}");
                var array = doc.RootElement.GetProperty("problems");
                foreach (var item in array.EnumerateArray())
                {
                    problems.Add($"{page}: {item.GetString()}");
                }
                scanned++;
            }
            catch (Exception ex)
            {
                problems.Add($"{page}: 扫描异常 {ex.Message}");
            }
        }
        var ok = problems.Count == 0;
        var line = $"[{(ok ? "PASS" : "FAIL")}] font-floor 可见文本 ≥{minimum:F0}px：扫描 {scanned} 页，" +
                   $"小于 {minimum:F0}px 的可见文本 {problems.Count} 处";
        if (problems.Count > 0)
        {
            // Only the first 24 findings are listed, while the count in the line still reports the
            // full total.
            line += "：" + string.Join(" | ", problems.Take(24));
            // A failing line goes to both lists, whereas a passing line is only added to
            // _languageAssertionLines.
            _languageFailures.Add(line);
        }
        _languageAssertionLines.Add(line);
    }
}
