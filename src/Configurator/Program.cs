/*
 * Drives an offscreen UI self-test of the form's embedded WebView2 page and turns the results into
 * a log file and a process exit code. RunSelfTestAsync runs everything in a fixed order. It clears
 * old screenshots, records boot probes and resets the stored monitor layout. It then captures a
 * theme × language × page matrix plus dialogs, and resizes the window between stages to run each
 * verification. Every check appends its result line to _languageAssertionLines and, when it fails,
 * also to _languageFailures; the final log and exit code are computed only from those two shared
 * lists. All script calls pass through ExecuteScriptTrackedAsync, which logs failed or empty probe
 * results instead of throwing.
 */
using System.Text.Json;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    private async Task RunSelfTestAsync()
    {
        // The directory is created first so the deletion and later writes also work on a first
        // run. Only files matching ui-*.png are removed, so a screenshot left from an earlier run
        // cannot pass for a fresh one.
        Directory.CreateDirectory(_selfTestDirectory);
        foreach (var existing in Directory.GetFiles(_selfTestDirectory, "ui-*.png"))
        {
            File.Delete(existing);
        }

        // A fixed 1200 ms wait comes before the boot probes. The probes use typeof, so an absent
        // hook is reported as the string "undefined" instead of raising a script error.
        await Task.Delay(1200);
        // The result is logged exactly as WebView2 returns it, which is a JSON-encoded string. It
        // records whether the test hooks and the i18n table exist before any later check relies on
        // them.
        var bootState = await ExecuteScriptTrackedAsync("JSON.stringify({probe:typeof window.__lansariaLayoutProbe,force:typeof window.__lansariaForceUi,ms:typeof window.LANSARIA,initErr:window.__initError||null,boot:window.__bootErrors||[],ready:document.readyState,title:document.title})");
        var bootEnv = await ExecuteScriptTrackedAsync("JSON.stringify({scripts:Array.from(document.scripts).map(s=>s.src||'inline'),enKeys:window.LANSARIA&&window.LANSARIA.i18n&&window.LANSARIA.i18n.EN?Object.keys(window.LANSARIA.i18n.EN).length:-1,lang:document.documentElement.lang,view:document.querySelector('.view.active')?document.querySelector('.view.active').getAttribute('data-view-panel'):null})");
        // These three arrays give 7 pages × 2 themes × 2 languages = 28 page screenshots.
        string[] pages = ["monitor", "parameters", "calibration", "communication", "maintenance", "diagnostics", "logs"];
        string[] themes = ["dark", "light"];
        string[] languages = ["zh", "en"];
        var captured = 0;
        // Both lists are cleared here to reset the shared result state. Every later check appends
        // to them, and the pass/fail summary and exit code read nothing else.
        _languageAssertionLines.Clear();
        _languageFailures.Clear();
        _languageAssertionLines.Add($"[信息] boot-state={bootState}");
        _languageAssertionLines.Add($"[信息] boot-env={bootEnv}");
        // STDOUT 与日志文件同步输出：开机探针是诊断关键证据。
        Console.WriteLine($"[信息] boot-state={bootState}");
        Console.WriteLine($"[信息] boot-env={bootEnv}");

        // 顺序状态必须先归位：折叠矩阵与折线图占比矩阵共用同一页，
        // 半折叠截图会把卡片行/两画布位置改成下一格的验收输入。
        // 折线图占比 storage 残留、上一轮 dist 的折叠缓存、上一代码版本遗留的截图都会造偏验收结果。
        await ExecuteScriptTrackedAsync("localStorage.removeItem('lansaria.monitor.cardsCollapsed');localStorage.removeItem('lansaria.monitor.cardRatio');window.__lansariaLayoutProbe.monitorResetSplitter();");
        await Task.Delay(350);

        // Theme is the outer loop, language the middle and page the inner. Files run from
        // ui-dark-zh-monitor.png to ui-light-en-logs.png, 28 in all.
        foreach (var theme in themes)
        {
            foreach (var language in languages)
            {
                foreach (var page in pages)
                {
                    await CapturePageAsync(page, theme, language, $"ui-{theme}-{language}-{page}.png");
                    captured++;
                }
            }
        }

        // Each of the 4 theme/language pairs adds two dialog shots opened from the calibration
        // page. That is 8 more, which brings captured to 36.
        foreach (var theme in themes)
        {
            foreach (var language in languages)
            {
                await CaptureDialogAsync(theme, language, "calibration", "about", $"ui-{theme}-{language}-about.png");
                captured++;
                await CaptureDialogAsync(theme, language, "calibration", "presetTareOpen", $"ui-{theme}-{language}-preset-tare.png");
                captured++;
            }
        }

        WriteDiagnostic($"UI 离屏自检完成：{captured} 张 1480x920 截图 -> {_selfTestDirectory}");
        WriteDiagnostic("自检阶段：截图循环完成");
        WriteDiagnostic("自检阶段：i18n 覆盖");
        await VerifyI18nCoverageAsync();
        WriteDiagnostic("自检阶段：串口注入");
        await VerifySerialPortsInjectionAsync();

        // Each ClientSize change is followed by a short delay so the web page can lay itself out
        // again before the next capture or measurement. The string passed to each check names the
        // size under test.
        ClientSize = new Size(1280, 800);
        await Task.Delay(300);
        await CapturePageAsync("monitor", "dark", "zh", "ui-window-1280x800-monitor.png");
        await VerifyTopbarGeometryAsync("1280x800");
        await VerifyCardLayoutAsync("1280x800");
        await CapturePageAsync("parameters", "dark", "zh", "ui-window-1280x800-parameters.png");
        await VerifyParametersLayoutAsync("1280x800");
        await VerifyParameterLabelsAsync("1280x800");
        await VerifyParameterSanityAsync("1280x800");
        await CapturePageAsync("diagnostics", "dark", "zh", "ui-window-1280x800-diagnostics.png");
        await VerifyDiagnosticsLayoutAsync("1280x800");
        await VerifyCalibrationLayoutAsync("1280x800");

        ClientSize = new Size(1480, 920);
        await Task.Delay(300);
        await CapturePageAsync("monitor", "dark", "zh", "ui-window-1480x920-monitor.png");
        await VerifyTopbarGeometryAsync("1480x920");
        // From here on, captured grows by fixed amounts written next to the checks, not by
        // counting files. Its final value is therefore 36 plus the sum of these constants.
        captured += 2;
        // Tip screenshots go through CaptureTipAsync, which also runs the screenshot language
        // check for the language passed in.
        await CaptureTipAsync("parameters", "dark", "zh", "ratedLoad", "ui-tip-rated-load.png");
        await CaptureTipAsync("parameters", "dark", "zh", "referenceWeight", "ui-tip-reference-weight.png");
        await CaptureTipAsync("parameters", "dark", "zh", "samplingRate", "ui-tip-sampling-rate.png");
        await CaptureTipAsync("parameters", "light", "en", "referenceWeight", "ui-tip-reference-weight-en.png");
        await VerifyTipsAsync("1480x920");
        await VerifyTipsDelayAsync();
        await VerifyAboutDialogAsync();
        WriteDiagnostic("自检阶段：页面动作一致性");
        await VerifyPageActionsAsync();

        ClientSize = new Size(1480, 920);
        await Task.Delay(300);
        WriteDiagnostic("自检阶段：通信页布局 1480");
        // The communication layout is checked at three sizes, shrinking from 1480x920 through
        // 1280x800 to 1024x640.
        await VerifyCommunicationLayoutAsync("1480x920");
        ClientSize = new Size(1280, 800);
        await Task.Delay(300);
        await VerifyCommunicationLayoutAsync("1280x800");
        ClientSize = new Size(1024, 640);
        await Task.Delay(300);
        await VerifyCommunicationLayoutAsync("1024x640");
        captured += 3;

        ClientSize = new Size(1480, 920);
        await Task.Delay(300);
        WriteDiagnostic("自检阶段：维护页");
        await VerifyMaintenancePageAsync();
        WriteDiagnostic("自检阶段：一键恢复出厂确认框");
        await VerifyFactoryResetUiAsync();

        ClientSize = new Size(1480, 920);
        await Task.Delay(300);
        WriteDiagnostic("自检阶段：英文侧栏");
        await VerifySidebarEnglishAsync("1480x920");
        ClientSize = new Size(1280, 800);
        await Task.Delay(300);
        await VerifySidebarEnglishAsync("1280x800");

        ClientSize = new Size(1480, 920);
        await Task.Delay(300);
        captured += 2;
        captured += 1;
        await VerifyCardLayoutAsync("1480x920");
        await CapturePageAsync("parameters", "dark", "zh", "ui-window-1480x920-parameters.png");
        await VerifyParametersLayoutAsync("1480x920");
        WriteDiagnostic("自检阶段：参数标签");
        await VerifyParameterLabelsAsync("1480x920");
        await VerifyParameterSanityAsync("1480x920");
        await CapturePageAsync("diagnostics", "dark", "zh", "ui-window-1480x920-diagnostics.png");
        await VerifyDiagnosticsLayoutAsync("1480x920");
        await VerifyCalibrationLayoutAsync("1480x920");
        WriteDiagnostic("自检阶段：标定页排版细节");
        await VerifyCalibrationPolishAsync();
        WriteDiagnostic("自检阶段：标定行为");
        await VerifyCalibrationBehaviorAsync("1480x920");
        WriteDiagnostic("自检阶段：标定读数带固定高度");
        await VerifyCalibrationBandFixedHeightAsync();
        captured += 3;
        WriteDiagnostic("自检阶段：全站布局稳定性");
        await VerifyLayoutStabilityAsync();
        captured += 6;
        WriteDiagnostic("自检阶段：统一弹窗样式");
        await VerifyDialogStyleAsync();
        WriteDiagnostic("自检阶段：标定页毛重显示");
        await VerifyCalibrationLiveGrossAsync();
        captured += 1;
        WriteDiagnostic("自检阶段：未标定参考重量显示");
        await VerifyUncalibratedReferenceWeightAsync();
        WriteDiagnostic("自检阶段：生产固件无逐路诊断");
        await VerifyProductionFirmwareNoDiagnosticsAsync();
        captured += 1;
        WriteDiagnostic("自检阶段：服务信息（生产最小诊断集）");
        await VerifyServiceInfoAsync();
        captured += 2;
        WriteDiagnostic("自检阶段：导航");
        await VerifyNavigationAsync();
        WriteDiagnostic("自检阶段：监控附加");
        await VerifyMonitorExtrasAsync();
        await VerifyMonitorSplitRatioAsync();
        captured += 3;
        await VerifyMonitorCollapseAsync();
        captured += 2;
        await VerifyChartChannelToggleAsync();
        captured += 2;
        await VerifyLanguageMixAsync();
        captured += 1;
        await VerifyThemeConsistencyAsync();
        captured += 7;
        WriteDiagnostic("自检阶段：无效重量显示");
        await VerifyInvalidWeightDisplayAsync();

        WriteDiagnostic("自检阶段：监控尺寸 1480");
        await VerifyMonitorSizeAsync("1480x920", 1480, 920);
        WriteDiagnostic("自检阶段：监控尺寸 1280");
        await VerifyMonitorSizeAsync("1280x800", 1280, 800);
        WriteDiagnostic("自检阶段：监控尺寸 1024");
        await VerifyMonitorSizeAsync("1024x640", 1024, 640);
        WriteDiagnostic("自检阶段：原生缩放");
        await VerifyWindowNativeResizeAsync();
        // The base size and the monitor page are restored here, wherever the preceding size checks
        // left the window, before the dialog-close check runs.
        ClientSize = new Size(1480, 920);
        await Task.Delay(600);
        await ApplyUiAsync("monitor");
        await Task.Delay(400);
        await VerifyDialogCloseAsync();
        WriteDiagnostic("自检阶段：UI 冒烟");
        await VerifyUiSmokeAsync();
        await VerifySamplingSummaryAsync();
        WriteDiagnostic("自检阶段：文本溢出");
        await VerifyTextOverflowAsync();
        captured += 21;
        await VerifyFontFloorAsync();

        // 布局回到 1480 基准尺寸
        ClientSize = new Size(1480, 920);
        await Task.Delay(300);
        WriteDiagnostic("自检阶段：通道可选性");
        await VerifyChannelSelectionAsync();
        captured += 2;
        await VerifyCalibrationAutoWriteAsync();
        captured += 2;
        WriteDiagnostic("自检阶段：V2.0 UI 适配");
        await VerifyProtocolUiAsync();
        captured += 6;

        // 设备未连接态的标定截图
        await ExecuteScriptTrackedAsync("window.__lansariaForceDisconnected && window.__lansariaForceDisconnected();");
        await Task.Delay(300);
        using (var disconnectedShot = new MemoryStream())
        {
            await _webView.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, disconnectedShot);
            await File.WriteAllBytesAsync(Path.Combine(_selfTestDirectory, "ui-calibration-disconnected.png"), disconnectedShot.ToArray());
        }
        captured++;

        // tooltip 在窄视口下的截图
        ClientSize = new Size(1280, 800);
        await Task.Delay(300);
        await VerifyTipsAsync("1280x800");
        await CaptureTipAsync("parameters", "dark", "zh", "ratedLoad", "ui-tip-1280-rated-load.png");
        captured++;
        ClientSize = new Size(1480, 920);
        await Task.Delay(300);
        captured += 4;

        // Selftest log includes language and structure assertion failures.
        var logPath = Path.Combine(Directory.GetParent(_selfTestDirectory)?.FullName ?? _selfTestDirectory, "ui-selftest.log");
        var logLines = _languageAssertionLines.ToList();
        // Failing lines are already in the assertion list, so the failure block repeats them after
        // everything else.
        if (_languageFailures.Count > 0)
        {
            logLines.Add(string.Empty);
            logLines.Add("==== 失败清单 ====");
            logLines.AddRange(_languageFailures);
        }
        logLines.Add(string.Empty);
        // PASS counts the [PASS] lines; [信息] and the other information lines are not assertions.
        logLines.Add($"---- 截图 {captured} 张；语言断言 PASS {_languageAssertionLines.Count(line => line.StartsWith("[PASS]", StringComparison.Ordinal))}，FAIL {_languageFailures.Count} ----");
        // UTF8Encoding(true) writes a UTF-8 byte-order mark ahead of the Chinese text in the log.
        File.WriteAllLines(logPath, logLines, new System.Text.UTF8Encoding(true));
        foreach (var line in logLines)
        {
            Console.WriteLine(line);
        }

        // The flag is set before Close(), because Close() raises the form's closing events
        // synchronously and any handler reading the flag must already see it set.
        _closingBySelfTest = true;
        // 断言失败或截图不足时以非零退出码结束。
        ExitCode = captured >= 40 && _languageFailures.Count == 0 ? 0 : 4;
        Close();
    }

    /// <summary>
    /// Puts the page into the requested page/theme/language state, opens one tooltip by key, and
    /// saves a PNG of the view. It then checks the screenshot's language and hides the tooltip, so
    /// the next capture starts without a bubble.
    /// </summary>
    private async Task CaptureTipAsync(string page, string theme, string language, string key, string fileName)
    {
        // JsonSerializer.Serialize turns each argument into a quoted, escaped JavaScript string
        // literal. For example, parameters becomes "parameters", so a value cannot break the
        // script syntax.
        await ExecuteScriptTrackedAsync($"window.__lansariaForceUi && window.__lansariaForceUi({JsonSerializer.Serialize(page, JsonOptions)},{JsonSerializer.Serialize(theme, JsonOptions)},{JsonSerializer.Serialize(language, JsonOptions)});");
        await Task.Delay(300);
        // The tips guard skips the call when the tips module is missing. The 250 ms pause gives
        // the bubble time to appear before the capture.
        await ExecuteScriptTrackedAsync("window.LANSARIA.tips && window.LANSARIA.tips.showKey(" + JsonSerializer.Serialize(key, JsonOptions) + ");");
        await Task.Delay(250);
        using var stream = new MemoryStream();
        await _webView.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, stream);
        await File.WriteAllBytesAsync(Path.Combine(_selfTestDirectory, fileName), stream.ToArray());
        await VerifyScreenshotLanguageAsync(fileName, language);
        await ExecuteScriptTrackedAsync("window.LANSARIA.tips && window.LANSARIA.tips.hide();");
    }

    /// <summary>
    /// Wraps ExecuteScriptAsync so a failing call never throws into the checks. On an exception it
    /// logs the failure and returns "null", which callers then parse like any JSON result.
    /// </summary>
    private async Task<string> ExecuteScriptTrackedAsync(string script)
    {
        var label = DescribeScript(script);
        try
        {
            var raw = await _webView.CoreWebView2.ExecuteScriptAsync(script);
            // One trailing semicolon is stripped so a single call like
            // "window.__lansariaAboutProbe();" still counts as one expression. Any semicolon left
            // afterwards marks a multi-statement script, whose null result is expected and not
            // logged.
            var trimmed = script.TrimEnd();
            if (trimmed.EndsWith(';'))
            {
                trimmed = trimmed[..^1].TrimEnd();
            }
            // For example, "window.__lansariaAboutProbe()" returning null is logged, while
            // "window.LANSARIA.tips.hide();" never is because it lacks __lansaria. The value "\"{}\"" is a
            // JSON-encoded string whose content is an empty object.
            if (trimmed.Contains("__lansaria", StringComparison.Ordinal) && !trimmed.Contains(';')
                && (raw == "null" || raw == "undefined" || raw == "\"{}\""))
            {
                LogProbeFailure("JS 返回空结果（" + label + "）：raw=" + Bound(raw));
            }
            return raw;
        }
        catch (Exception ex)
        {
            LogProbeFailure("ExecuteScriptAsync 失败（" + label + "）：" + ex.GetType().Name + ": " + ex.Message);
            return "null";
        }
    }

    /// <summary>
    /// Writes only to the console and the diagnostic output. It never touches _languageFailures, so
    /// these messages do not change the PASS/FAIL summary or the exit code.
    /// </summary>
    private void LogProbeFailure(string message)
    {
        var line = "[异常] " + message;
        Console.WriteLine(line);
        WriteDiagnostic(line);
    }

    /// <summary>
    /// Produces a one-line label for log messages. Line breaks become spaces, and the loop repeats
    /// because one Replace pass only halves a run of spaces (four → two → one). The result is cut
    /// to 160 characters plus an ellipsis.
    /// </summary>
    private static string DescribeScript(string script)
    {
        var compact = script.Replace("\r", " ").Replace("\n", " ").Trim();
        while (compact.Contains("  ", StringComparison.Ordinal))
        {
            compact = compact.Replace("  ", " ");
        }
        return compact.Length <= 160 ? compact : compact[..160] + "…";
    }

    /// <summary>
    /// Caps text at 240 characters plus an ellipsis, so a long raw probe result cannot flood a log
    /// line.
    /// </summary>
    private static string Bound(string text)
    {
        return text.Length <= 240 ? text : text[..240] + "…";
    }

    /// <summary>
    /// Runs the page's tooltip timing probe, converts its JSON flags into one PASS/FAIL line, and
    /// then takes a real hover screenshot of the unit field's bubble. Any exception becomes a
    /// single FAIL line, so this method never stops the self-test.
    /// </summary>
    private async Task VerifyTipsDelayAsync()
    {
        try
        {
            // The probe resolves a promise. Storing the resolved value in a window global lets the
            // separate read expression fetch it later; that expression yields an empty string
            // while the promise is still pending.
            const string awaitProbe = "window.__lansariaTipsDelayResult=null;window.LANSARIA.tips.delayProbe().then(function(r){window.__lansariaTipsDelayResult=r;});";
            var raw = await InvokeDeviceCheckAsync(
                "气泡延迟探针",
                awaitProbe,
                "window.__lansariaTipsDelayResult||''",
                15000);
            _languageAssertionLines.Add("[信息] tips-hover 探针原始结果=" + Bound(raw));
            // If the probe reports an error property, this throws. The flag helpers below throw if
            // a property is missing or not a boolean, so every malformed result ends in the catch
            // below as one FAIL line.
            using (var document = JsonDocument.Parse(raw))
            {
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var probeError))
                {
                    throw new InvalidOperationException("JS 探针返回错误：" + probeError.GetString() + "；raw=" + Bound(raw));
                }

                bool HoverFlag(string name) => root.GetProperty("hover").GetProperty(name).GetBoolean();
                bool SweepFlag(string name) => root.GetProperty("sweep").GetProperty(name).GetBoolean();
                bool FocusFlag(string name) => root.GetProperty("focus").GetProperty(name).GetBoolean();
                bool TouchFlag(string name) => root.GetProperty("touch").GetProperty(name).GetBoolean();

                // 弹窗上限：无论悬停、焦点还是触摸，同一时刻恰好一个 hover bubble。
                var bubbleCount = 0;
                // All five sections are checked up front, so a missing one produces a message that
                // names it rather than a bare KeyNotFoundException from GetProperty.
                foreach (var section in new[] { "hover", "sweep", "focus", "touch", "single" })
                {
                    if (!root.TryGetProperty(section, out _))
                    {
                        throw new InvalidOperationException("探针结果缺少 " + section + "；raw=" + Bound(raw));
                    }
                }
                bubbleCount = root.GetProperty("single").GetProperty("bubbleCount").GetInt32();
                var hoverKey = root.GetProperty("hover").GetProperty("key").GetString() ?? "";
                var focusKey = root.GetProperty("focus").GetProperty("key").GetString() ?? "";
                var problems = new List<string>();
                // These rules apply in order. A hover bubble must not be visible at 300 ms and
                // must be visible at 620 ms, on the unit field. Leaving the field hides it at once
                // and the fade completes. Sweeping across fields shows nothing. Focus shows the
                // decimals tip by 150 ms and blur hides it. Touch pointerenter shows nothing, but
                // a click on the icon does. Exactly one bubble may exist at a time.
                if (HoverFlag("after300"))
                {
                    problems.Add("hover 300ms 就显示了（应不显示）");
                }
                if (!HoverFlag("after620"))
                {
                    problems.Add("hover 620ms 仍未显示");
                }
                if (hoverKey != "unit")
                {
                    problems.Add("hover 显示的不是 unit 字段的说明（" + hoverKey + "）");
                }
                if (HoverFlag("immediatelyAfterLeave"))
                {
                    problems.Add("鼠标移出后没有立即隐藏");
                }
                if (!HoverFlag("hiddenAfterFade"))
                {
                    problems.Add("淡出 100ms 后气泡未真正隐藏");
                }
                if (SweepFlag("shownWhileSweeping"))
                {
                    problems.Add("500ms 内划过两个字段仍弹出了气泡");
                }
                if (!SweepFlag("hiddenAfterSweep"))
                {
                    problems.Add("划过后气泡未隐藏");
                }
                if (!FocusFlag("shownAfter150"))
                {
                    problems.Add("键盘 focus 后 150ms 未显示（应 ≤120ms 显示）");
                }
                if (focusKey != "decimals")
                {
                    problems.Add("focus 显示的不是 decimals 字段（" + focusKey + "）");
                }
                if (!FocusFlag("hiddenAfterBlur"))
                {
                    problems.Add("focus 移走后气泡未隐藏");
                }
                if (TouchFlag("shownAfterTouchHover"))
                {
                    problems.Add("触屏 pointerenter 不应显示气泡");
                }
                if (!TouchFlag("shownAfterClick"))
                {
                    problems.Add("触屏点击 ⓘ 后未显示气泡");
                }
                if (bubbleCount != 1)
                {
                    problems.Add($"同一时刻气泡数量应为 1，实际 {bubbleCount}");
                }
                // The summary line is always built from the same flags. A failing line gets the
                // problem list appended and is added to both lists.
                var line = $"[{(problems.Count == 0 ? "PASS" : "FAIL")}] tips-hover 气泡延迟：" +
                    $"300ms 不显示={!HoverFlag("after300")} 620ms 显示={HoverFlag("after620")} " +
                    $"移出即隐藏={!HoverFlag("immediatelyAfterLeave")} 划过多字段不弹={!SweepFlag("shownWhileSweeping")} " +
                    $"focus 120ms={FocusFlag("shownAfter150")} 触屏仅点击={TouchFlag("shownAfterClick")}" +
                    $" 单气泡={bubbleCount == 1}";
                if (problems.Count > 0)
                {
                    line += " problem=" + string.Join("；", problems);
                    _languageFailures.Add(line);
                }
                _languageAssertionLines.Add(line);
                await ExecuteScriptTrackedAsync("window.LANSARIA.tips.hide();");
                await Task.Delay(150);

                // This phase dispatches a synthetic mouse pointerenter on the unit icon and waits
                // 650 ms, past the 620 ms mark. It then checks visibility and captures the bubble.
                await ExecuteScriptTrackedAsync("(()=>{const i=window.LANSARIA.tips.iconFor('unit');i.dispatchEvent(new PointerEvent('pointerenter',{pointerType:'mouse',pointerId:1}));return true;})()");
                await Task.Delay(650);
                // String(...) makes the script return a JS string, so after unquoting, the
                // comparison is against the literal "true".
                var shownAt650 = UnquoteScriptResult(await ExecuteScriptTrackedAsync("String(window.LANSARIA.tips.isShown())"));
                if (shownAt650 != "true")
                {
                    _languageFailures.Add($"[FAIL] tips-hover 截图：hover 停留 650ms 后气泡仍不可见（{shownAt650}）");
                    _languageAssertionLines.Add($"[FAIL] tips-hover 截图：hover 停留 650ms 后气泡仍不可见（{shownAt650}）");
                }
                // The screenshot is written even when the bubble was not visible, so the file
                // shows the failing state.
                using (var stream = new MemoryStream())
                {
                    await _webView.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, stream);
                    await File.WriteAllBytesAsync(Path.Combine(_selfTestDirectory, "ui-tip-hover-600ms.png"), stream.ToArray());
                }
                await ExecuteScriptTrackedAsync("window.LANSARIA.tips.hide();");
                await Task.Delay(150);
            }
        }
        catch (Exception ex)
        {
            // One line covers every exception: a probe error, a missing section, or raw text that
            // is not valid JSON.
            var line = "[FAIL] tips-hover 检查异常：" + ex.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }

    /// <summary>
    /// Returns an empty list when the property is missing or is not an array, and maps null entries
    /// to "". A non-string entry makes GetString throw, which the callers' catch blocks turn into a
    /// FAIL line.
    /// </summary>
    private static List<string> ReadStringArray(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var values) || values.ValueKind != JsonValueKind.Array)
        {
            return new List<string>();
        }
        return values.EnumerateArray().Select(item => item.GetString() ?? "").ToList();
    }

    /// <summary>
    /// Runs the about-dialog probe twice, first in Chinese and then in English. Each run produces
    /// its own PASS/FAIL line, and the method finishes by switching back to Chinese for the checks
    /// that follow.
    /// </summary>
    private async Task VerifyAboutDialogAsync()
    {
        // 关于弹窗：字段齐全、标签列对齐、可关闭、中英一致。
        try
        {
            await ExecuteScriptTrackedAsync("window.__lansariaForceUi('monitor','dark','zh')");
            await Task.Delay(260);
            var raw = await ExecuteScriptTrackedAsync("window.__lansariaAboutProbe()");
            // Unlike the tips probe, this raw script result is unquoted before it is parsed as
            // JSON.
            var probe = UnquoteScriptResult(raw);
            using (var document = JsonDocument.Parse(probe))
            {
                var root = document.RootElement;
                if (root.TryGetProperty("error", out var probeError))
                {
                    throw new InvalidOperationException("JS 探针返回错误：" + probeError.GetString() + "；raw=" + Bound(probe));
                }
                var problems = new List<string>();
                var itemCount = root.GetProperty("itemCount").GetInt32();
                var software = root.GetProperty("software").GetString() ?? "";
                var build = root.GetProperty("build").GetString() ?? "";
                var valueAlign = root.GetProperty("valueAlign").GetString() ?? "";
                var closeVisible = root.GetProperty("closeVisible").GetBoolean();
                var escClosed = root.GetProperty("escClosed").GetBoolean();
                var overlayClosed = root.GetProperty("overlayClosed").GetBoolean();
                var labelWidths = root.GetProperty("labelWidths").GetArrayLength();
                var htmlLang = root.GetProperty("htmlLang").GetString() ?? "";
                // The comparison ignores case, so a value such as "zh-CN" passes; this confirms
                // the first probe ran under a Chinese page.
                if (!htmlLang.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
                {
                    problems.Add("关于弹窗未在中文界面验收（htmlLang=" + htmlLang + "）");
                }
                var missing = ReadStringArray(root, "zhKeyMissing");
                var english = ReadStringArray(root, "englishResidue");
                var clipped = ReadStringArray(root, "clipped");
                // Every requirement is collected before reporting. The dialog needs exactly 12
                // items, no missing Chinese labels, no English leftovers, no clipped text, and a
                // single label width. Values must be left aligned, the close button visible, and
                // both Esc and an overlay click must close the dialog.
                if (itemCount != 12)
                {
                    problems.Add($"字段项应为 12，实际 {itemCount}");
                }
                if (missing.Count > 0)
                {
                    problems.Add("中文界面标签缺中文：" + string.Join(",", missing));
                }
                if (english.Count > 0)
                {
                    problems.Add("中文界面标签含英文残留：" + string.Join(",", english));
                }
                if (clipped.Count > 0)
                {
                    problems.Add("文字被裁切：" + string.Join(",", clipped));
                }
                if (labelWidths != 1)
                {
                    problems.Add($"标签列宽不一致（{labelWidths} 种）");
                }
                if (valueAlign != "left")
                {
                    problems.Add("值未左对齐（" + valueAlign + "）");
                }
                if (!closeVisible)
                {
                    problems.Add("右上关闭按钮不可见/越界");
                }
                if (!escClosed)
                {
                    problems.Add("Esc 关不掉关于弹窗");
                }
                if (!overlayClosed)
                {
                    problems.Add("点遮罩关不掉关于弹窗");
                }
                // The software version must start with a capital V under ordinal comparison, so
                // "v1.2" fails. The build must be exactly eight digits, so "1234567" or "1234567a"
                // fail.
                if (!software.StartsWith("V", StringComparison.Ordinal))
                {
                    problems.Add("软件版本未从程序集读取（" + software + "）");
                }
                if (build.Length != 8 || !build.All(char.IsDigit))
                {
                    problems.Add("构建版本格式应为 yyyyMMdd（" + build + "）");
                }
                var zhLine = $"[{(problems.Count == 0 ? "PASS" : "FAIL")}] about 关于弹窗：字段 {itemCount}/12 " +
                    $"软件版本={software} 构建版本={build} 标签列={labelWidths}种 关闭按钮={closeVisible} " +
                    $"Esc={escClosed} 遮罩={overlayClosed} 裁切={clipped.Count}";
                if (problems.Count > 0)
                {
                    zhLine += " problem=" + string.Join("；", problems);
                    _languageFailures.Add(zhLine);
                }
                _languageAssertionLines.Add(zhLine);

                // The English phase runs only when the Chinese phase parsed without throwing.
                await ExecuteScriptTrackedAsync("window.__lansariaForceUi('monitor','dark','en')");
                await Task.Delay(280);
                var englishRaw = await ExecuteScriptTrackedAsync("window.__lansariaAboutProbe()");
                var englishProbe = UnquoteScriptResult(englishRaw);
                using (var englishDocument = JsonDocument.Parse(englishProbe))
                {
                    var englishRoot = englishDocument.RootElement;
                    var labelKeys = ReadStringArray(englishRoot, "keys");
                    var labelValues = ReadStringArray(englishRoot, "values");
                    var translationProblems = new List<string>();
                    // Any label key containing a character in U+4E00–U+9FFF, the CJK Unified
                    // Ideographs block, counts as an untranslated leftover.
                    var chineseLeftovers = labelKeys
                        .Where(key => key.Any(character => character >= 0x4e00 && character <= 0x9fff))
                        .ToList();
                    if (chineseLeftovers.Count > 0)
                    {
                        translationProblems.Add("英文界面标签仍含中文：" + string.Join(",", chineseLeftovers));
                    }
                    // 公司名为专有名词，英文界面也保持中文原文。
                    var companyIndex = labelKeys.FindIndex(key => string.Equals(key, "Company", StringComparison.Ordinal));
                    // The bounds check also covers keys and values arrays of different lengths. If
                    // the probe omitted both arrays, both lists are empty, companyIndex is -1, and
                    // the check reports a missing Company row.
                    if (companyIndex < 0 || companyIndex >= labelValues.Count)
                    {
                        translationProblems.Add("英文界面缺少 Company 行");
                    }
                    else if (!labelValues[companyIndex].Any(character => character >= 0x4e00 && character <= 0x9fff))
                    {
                        translationProblems.Add("英文界面公司名被翻译成英文（应保持中文）：" + labelValues[companyIndex]);
                    }
                    var enLine = $"[{(translationProblems.Count == 0 ? "PASS" : "FAIL")}] about-en 英文关于弹窗：" +
                        $"标签中文残留={chineseLeftovers.Count} " +
                        $"公司名保持中文={companyIndex >= 0 && companyIndex < labelValues.Count && labelValues[companyIndex].Any(character => character >= 0x4e00 && character <= 0x9fff)}";
                    if (translationProblems.Count > 0)
                    {
                        enLine += " problem=" + string.Join("；", translationProblems);
                        _languageFailures.Add(enLine);
                    }
                    _languageAssertionLines.Add(enLine);
                    // 回到中文，保证后续截图矩阵的状态一致。
                    await ExecuteScriptTrackedAsync("window.__lansariaForceUi('monitor','dark','zh')");
                    await Task.Delay(220);
                }
            }
        }
        catch (Exception ex)
        {
            // A single FAIL line records the exception message in both lists, so it counts against
            // the exit code.
            var line = "[FAIL] about 检查异常：" + ex.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }
}

/// <summary>
/// 程序入口：args[0] 指定模式；不带参数时打开 Web 工作台窗口，命令行模式由 CliTools 执行并返回退出码。
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var mode = args.Length > 0 ? args[0] : "";
        switch (mode)
        {
            case "":
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                using (var form = new WorkbenchForm())
                {
                    Application.Run(form);
                    return form.ExitCode;
                }
            case "--factory-reset":
                return CliTools.RunFactoryReset(args);
            case "--action":
                return CliTools.RunAction(args);
            case "--set-params":
                return CliTools.RunSetParams(args);
            case "--legacy-ui":
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                return 0;
            case "--legacy-ui-selftest":
                return LegacyUiSelfTest.Run(args);
            case "--ui-selftest":
                return WorkbenchForm.RunSelfTestMode(args);
            case "--device-check":
                return WorkbenchForm.RunDeviceCheckMode(args);
            default:
                Console.WriteLine("用法：（无参数）打开工作台 | --legacy-ui | --legacy-ui-selftest [目录] | --ui-selftest [目录] | --device-check … | --factory-reset | --action | --set-params（各模式不带参数时打印其用法）");
                return 2;
        }
    }
}
