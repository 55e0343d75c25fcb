/*
 * Runs the workbench's self-tests against the page hosted in the WebView and keeps the window's
 * logs and state in step with it. Each check calls a hook in the page, parses the JSON it returns,
 * and writes a PASS or FAIL line to the shared assertion list; failures are also added to the
 * failure list. Page and dialog captures force a page, theme and language, wait for the page to
 * redraw, save a PNG, and then check the language shown. Logging, debounced window-placement saves
 * and state pushes all go to the page as events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using LANSARIA.Protocol;
using Microsoft.Web.WebView2.Core;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    /// <summary>
    /// Web defaults give camelCase names; here it is used to encode strings as quoted JavaScript
    /// literals inside injected scripts.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Ordinal comparer, so lookups are case-sensitive; entries are listed by parameter name, not
    /// by address.
    /// </summary>
    private static readonly Dictionary<string, ushort> ParameterRegisterOffsets = new(StringComparer.Ordinal)
    {
        ["pUnit"] = RegisterMap.ParameterUnitOffset,
        ["pDecimals"] = RegisterMap.ParameterDecimalsOffset,
        ["pDivision"] = RegisterMap.ParameterDivisionOffset,
        ["pRatedLoad"] = RegisterMap.ParameterRatedLoadOffset,
        ["pReferenceWeight"] = RegisterMap.ParameterReferenceWeightOffset,
        ["pAverage"] = RegisterMap.ParameterAverageOffset,
        ["pStableRange"] = RegisterMap.ParameterStableRangeOffset,
        ["pStableTime"] = RegisterMap.ParameterStableTimeOffset,
        ["pSensitivity"] = RegisterMap.ParameterSensitivityOffset,
        ["pTrackingEnabled"] = RegisterMap.ParameterTrackingEnabledOffset,
        ["pTrackingRange"] = RegisterMap.ParameterTrackingRangeOffset,
        ["pEnabled"] = RegisterMap.ParameterEnabledOffset,
        ["pCoefficient"] = 0x0014,
        ["pChannelRate"] = 0x0015,
        ["pTau"] = RegisterMap.ParameterTauOffset,
        ["pCreepEnabled"] = RegisterMap.ParameterCreepEnabledOffset,
        ["pCreepRange"] = RegisterMap.ParameterCreepRangeOffset,
        ["pCreepCount"] = RegisterMap.ParameterCreepCountOffset
    };

    /// <summary>
    /// Records a line without touching the failure list, so text added here never counts as a
    /// failure.
    /// </summary>
    private void AppendLanguageAssertion(string text)
    {
        _languageAssertionLines.Add(text);
    }

    /// <summary>
    /// Reads root.hover.&lt;name&gt;; a missing section or property throws, and a non-boolean value
    /// throws InvalidOperationException.
    /// </summary>
    private static bool ReadHoverBool(string name, JsonElement root)
        => root.GetProperty("hover").GetProperty(name).GetBoolean();

    private static bool ReadSweepBool(string name, JsonElement root)
        => root.GetProperty("sweep").GetProperty(name).GetBoolean();

    private static bool ReadFocusBool(string name, JsonElement root)
        => root.GetProperty("focus").GetProperty(name).GetBoolean();

    private static bool ReadTouchBool(string name, JsonElement root)
        => root.GetProperty("touch").GetProperty(name).GetBoolean();

    /// <summary>
    /// Widths are integers, so the 1.5 px tolerance allows a difference of at most 1: with expected
    /// 24, a width of 25 passes and 26 fails.
    /// </summary>
    private static void ExpectTokenWidth(string id, int expected, Dictionary<string, int> widths, List<string> problems)
    {
        if (!widths.TryGetValue(id, out var actual))
        {
            // A missing width is reported as its own problem and gets no width comparison.
            problems.Add(id + " 宽度缺失");
            return;
        }

        if (Math.Abs(actual - expected) > 1.5)
        {
            problems.Add(id + " 宽度=" + actual + "px，期望 " + expected + "px");
        }
    }

    /// <summary>
    /// Exact match only; there is no tolerance as there is for widths.
    /// </summary>
    private static void ExpectDefault(string name, int expected, int actual, List<string> problems)
    {
        if (expected != actual)
        {
            problems.Add(name + " 默认=" + actual + "，期望 " + expected);
        }
    }

    private async Task VerifySerialPortsInjectionAsync()
    {
        try
        {
            // ExecuteScript returns the script result JSON-encoded, so the string is decoded once
            // and then parsed. If the hook is absent the result is "{}", the first GetProperty
            // throws, and the catch below records a FAIL.
            using var document = JsonDocument.Parse(
                JsonSerializer.Deserialize<string>(await ExecuteScriptTrackedAsync(
                    "window.__lansariaTestSerialPorts ? window.__lansariaTestSerialPorts() : '{}'")) ?? "{}");
            var root = document.RootElement;
            var before = root.GetProperty("before").GetString() ?? "";
            var after = root.GetProperty("after").GetString() ?? "";
            var options = root.GetProperty("options").EnumerateArray().Select(item => item.GetString() ?? "").ToList();
            var connectedBefore = root.GetProperty("connectedBefore").GetBoolean();
            var connectedAfter = root.GetProperty("connectedAfter").GetBoolean();
            var problems = new List<string>();
            // Passes only if the selection was COM3 before the injection and stayed the same
            // afterwards.
            if (!string.Equals(after, before, StringComparison.Ordinal) || before != "COM3")
            {
                problems.Add("原选择未保留：before=" + before + " after=" + after);
            }

            if (!options.Contains("COM12"))
            {
                problems.Add("注入的新端口未出现在下拉中");
            }

            if (connectedBefore != connectedAfter)
            {
                problems.Add("端口变化改变了连接状态");
            }

            var result = $"[{(problems.Count == 0 ? "PASS" : "FAIL")}] serialPorts 注入：" +
                $"before={before} after={after} options={string.Join("/", options)} 连接未变={connectedBefore == connectedAfter}";
            if (problems.Count > 0)
            {
                result += " problem=" + string.Join("；", problems);
                _languageFailures.Add(result);
            }

            _languageAssertionLines.Add(result);
        }
        catch (Exception exception)
        {
            var result = "[FAIL] serialPorts 注入检查异常：" + exception.Message;
            _languageAssertionLines.Add(result);
            _languageFailures.Add(result);
        }
    }

    /// <summary>
    /// Extracts translation keys from the source of the bundled web files and checks that each one
    /// exists in the English table. Other language tables are not compared.
    /// </summary>
    private async Task VerifyI18nCoverageAsync()
    {
        try
        {
            var englishJson = JsonSerializer.Deserialize<string>(await ExecuteScriptTrackedAsync(
                "JSON.stringify(Object.keys(window.LANSARIA.i18n.EN))")) ?? "[]";
            var english = new HashSet<string>(JsonSerializer.Deserialize<string[]>(englishJson) ?? []);
            var webAppDir = Path.Combine(AppContext.BaseDirectory, "WebApp");
            var used = new List<string>();
            foreach (var file in new[] { "app.js", "demo.js" })
            {
                var path = Path.Combine(webAppDir, file);
                // A missing file is skipped without being reported, so a missing bundle can still
                // give a PASS with fewer keys.
                if (!File.Exists(path))
                {
                    continue;
                }

                // Captures the first single-quoted argument of t(, tf( or tr(; keys in double
                // quotes or template literals are not found. The \b excludes names such as at(,
                // but x.t( matches. Escapes stay raw, so a key written as it\'s is looked up with
                // its backslash.
                foreach (Match match in Regex.Matches(
                    File.ReadAllText(path), @"\b(?:t|tf|tr)\(\s*'((?:[^'\\]|\\.)+)'"))
                {
                    used.Add(match.Groups[1].Value);
                }
            }

            var homePath = Path.Combine(webAppDir, "index.html");
            if (File.Exists(homePath))
            {
                foreach (Match match in Regex.Matches(File.ReadAllText(homePath), "data-i18n-key=\"([^\"]+)\""))
                {
                    used.Add(match.Groups[1].Value);
                }
            }

            // The same key used in several places is counted and reported once.
            var missing = used.Distinct().Where(key => !english.Contains(key)).ToList();
            var line = $"[{(missing.Count == 0 ? "PASS" : "FAIL")}] i18n 覆盖：" +
                $"扫描 {used.Distinct().Count()} 个键，" +
                $"缺 {missing.Count} 个" +
                (missing.Count > 0 ? "：" + string.Join(" | ", missing) : "");
            _languageAssertionLines.Add(line);
            if (missing.Count > 0)
            {
                _languageFailures.Add(line);
            }
        }
        catch (Exception exception)
        {
            var line = "[FAIL] i18n 覆盖检查异常：" + exception.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }

    private async Task<bool> VerifyScreenshotLanguageAsync(string fileName, string language)
    {
        // Any language other than "en" expects zh-CN.
        var expected = language == "en" ? "en" : "zh-CN";
        // A missing hook result reads as empty fields, so the capture gets a FAIL line (an empty
        // lang never matches) instead of throwing to the capture method that called it.
        using var document = JsonDocument.Parse(
            JsonSerializer.Deserialize<string>(await ExecuteScriptTrackedAsync(LanguageCheckScript)) ?? "{}");
        var root = document.RootElement;
        var lang = ProbeString(root, "lang");
        var cjk = ProbeInt(root, "cjkCount");
        var title = ProbeString(root, "title");
        var titleHasCjk = ProbeBool(root, "titleHasCjk");
        var labelHasCjk = ProbeBool(root, "labelHasCjk");
        var samples = ReadStringArray(root, "samples");
        var bareAbbrev = ReadStringArray(root, "bareAbbrev");
        var problems = new List<string>();
        if (!string.Equals(lang, expected, StringComparison.Ordinal))
        {
            problems.Add("lang=" + lang + " 期望=" + expected);
        }

        if (language == "en" && cjk > 0)
        {
            problems.Add("英文界面可见文本含中文 " + cjk + " 处：" + string.Join(" | ", samples));
        }

        // The Chinese view fails if there are no CJK characters at all, or if neither the title
        // nor the key label contains any.
        if (language != "en" && (cjk == 0 || (!titleHasCjk && !labelHasCjk)))
        {
            problems.Add("中文界面关键标题/字段不含中文：title=" + title + " cjk=" + cjk);
        }

        if (language != "en" && bareAbbrev.Count > 0)
        {
            problems.Add("中文界面存在裸露缩写文本：" + string.Join(" | ", bareAbbrev));
        }

        var pass = problems.Count == 0;
        var result = $"[{(pass ? "PASS" : "FAIL")}] {fileName} lang={lang} " +
            $"expected={expected} cjk={cjk} title={title}";
        if (!pass)
        {
            result += " problem=" + string.Join("；", problems);
            _languageFailures.Add(result);
        }

        _languageAssertionLines.Add(result);
        return pass;
    }

    private async Task CapturePageAsync(string page, string theme, string language, string fileName)
    {
        // The && guard makes a missing hook a no-op, so the capture still runs on whatever is on
        // screen.
        await ExecuteScriptTrackedAsync(
            $"window.__lansariaForceUi && window.__lansariaForceUi({JsonSerializer.Serialize(page, JsonOptions)}," +
            $"{JsonSerializer.Serialize(theme, JsonOptions)}," +
            $"{JsonSerializer.Serialize(language, JsonOptions)})");
        // Gives the page time to redraw with the forced page, theme and language before the
        // capture; the language check then reads that same state.
        await Task.Delay(360);
        using var stream = new MemoryStream();
        await _webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        await File.WriteAllBytesAsync(Path.Combine(_selfTestDirectory, fileName), stream.ToArray());
        await VerifyScreenshotLanguageAsync(fileName, language);
    }

    private async Task CaptureDialogAsync(string theme, string language, string page, string buttonId, string fileName)
    {
        // Closes any dialog left open so it does not appear in this capture.
        await ExecuteScriptTrackedAsync("document.querySelectorAll('dialog[open]').forEach(d=>d.close());");
        await Task.Delay(200);
        // This hook call has no guard, and the button click runs in the same script right after
        // the page switch.
        await ExecuteScriptTrackedAsync(
            $"window.__lansariaForceUi({JsonSerializer.Serialize(page, JsonOptions)}," +
            $"{JsonSerializer.Serialize(theme, JsonOptions)}," +
            $"{JsonSerializer.Serialize(language, JsonOptions)});" +
            $"document.getElementById({JsonSerializer.Serialize(buttonId, JsonOptions)}).click();");
        // A longer wait than for pages, so the dialog has time to open and render before the
        // capture.
        await Task.Delay(500);
        using var stream = new MemoryStream();
        await _webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        await File.WriteAllBytesAsync(Path.Combine(_selfTestDirectory, fileName), stream.ToArray());
        await VerifyScreenshotLanguageAsync(fileName, language);
        // Closes the dialog again so the next capture starts with nothing open.
        await ExecuteScriptTrackedAsync("document.querySelectorAll('dialog[open]').forEach(d=>d.close());");
        await Task.Delay(150);
    }

    /// <summary>
    /// True when called on the thread that owns the window handle.
    /// </summary>
    private bool UiAlive() => !InvokeRequired;

    private sealed record CommandBenchmarkResult(int Commands, int Failures, string LastError,
        double MedianMs, double P99Ms, double MaxMs, double AverageMs);

    /// <summary>
    /// Posts the action with BeginInvoke and returns without waiting for it. If the handle does not
    /// exist yet or the form is disposed, the action is dropped without any error.
    /// </summary>
    private void TryBeginInvoke(Action action)
    {
        if (IsHandleCreated && !IsDisposed)
        {
            BeginInvoke(action);
        }
    }

    /// <summary>
    /// Sends the line to the page as an "info" event and does not store it in the transaction log.
    /// </summary>
    private void LogLine(string line)
    {
        PushEvent("log", new Dictionary<string, object?>
        {
            ["time"] = DateTimeOffset.Now.ToString("O"),
            ["message"] = line,
            ["kind"] = "info"
        });
    }

    private void AppendLog(string line)
    {
        // Only transaction, pre-action-check and scheduling lines go into the transaction log;
        // every line is still pushed to the page below as "raw".
        if (line.StartsWith("事务[", StringComparison.Ordinal)
            || line.StartsWith("动作前置检查", StringComparison.Ordinal)
            || line.StartsWith("通信调度", StringComparison.Ordinal))
        {
            // The lock covers the add-and-trim step, so other code that locks the same list never
            // sees more than 400 entries.
            lock (_transactionLog)
            {
                _transactionLog.Add($"{DateTimeOffset.Now:HH:mm:ss.fff} {line}");
                if (_transactionLog.Count > 400)
                {
                    // When the 401st line arrives the oldest line is dropped, so the log holds the
                    // latest 400.
                    _transactionLog.RemoveAt(0);
                }
            }
        }
        PushEvent("log", new Dictionary<string, object?>
        {
            ["time"] = DateTimeOffset.Now.ToString("O"),
            ["message"] = line,
            ["kind"] = "raw"
        });
    }

    /// <summary>
    /// Exceptions from an async void handler are raised on the WinForms synchronization context and
    /// are not returned to the caller.
    /// </summary>
    private async void WorkbenchForm_Loaded(object? sender, EventArgs e) => await OnLoadedAsync();

    private void WorkbenchForm_Shown(object? sender, EventArgs e)
    {
        // Cancels any pending debounced save and saves the placement straight away once the form
        // is first shown.
        _windowSaveTimer.Stop();
        PersistWindowPlacement();
    }

    private void RequestWindowSave(object? sender, EventArgs e)
    {
        // Restarting the timer debounces saves: a series of move or resize events leads to one
        // save, one interval after the last event.
        _windowSaveTimer.Stop();
        _windowSaveTimer.Start();
    }

    private void ScheduleWindowSave(object? sender, EventArgs e)
    {
        _windowSaveTimer.Stop();
        _windowSaveTimer.Start();
    }

    /// <summary>
    /// Builds the whole state payload on every call; the page receives a snapshot, not a change
    /// set.
    /// </summary>
    private void PushState() => PushEvent("state", BuildStatePayload());
}
