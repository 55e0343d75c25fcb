/*
 * Helpers shared by the self-test and the device check, and five of the self-test checks. The
 * Probe* readers never throw: a missing or mistyped property gives "", 0 or false. The
 * scripts hand results back as JSON strings (JSON.stringify), which UnquoteScriptResult decodes
 * once. Each check below follows its neighbours: bring the page to a view, wait a fixed time,
 * read a probe, collect problems, and write one PASS/FAIL line (failures also go to
 * _languageFailures); an exception becomes a single FAIL line.
 */
using System.Text.Json;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    /// <summary>截图语言检查：可见文本中的中文、标题与首个字段标签、裸露的大写缩写。</summary>
    private const string LanguageCheckScript = """
    (()=>{const cjk=/[\u3400-\u9fff]/;const texts=[];const w=document.createTreeWalker(document.body,NodeFilter.SHOW_TEXT);while(w.nextNode()){const n=w.currentNode;const t=n.nodeValue.trim();const p=n.parentElement;if(t&&p&&p.getClientRects().length>0&&!p.closest('dialog:not([open]),script,style'))texts.push(t);}const hits=texts.filter(t=>cjk.test(t));const h=document.querySelector('.view.active h1,.view.active h2,.view.active h3');const title=(h?h.textContent:document.title).trim();const l=document.querySelector('.view.active label');const label=l?l.textContent:'';return JSON.stringify({lang:document.documentElement.lang,cjkCount:hits.length,title,titleHasCjk:cjk.test(title),labelHasCjk:cjk.test(label),samples:hits.slice(0,8),bareAbbrev:texts.filter(t=>/^[A-Z]{2,5}$/.test(t)).slice(0,8)});})()
    """;

    /// <summary>顶栏几何：控件、字段标签、相邻字段列间距、容器右边缘与每个字段的标签高度/标签到控件间距。</summary>
    private const string TopbarGeometryScript = """
    (()=>{const bar=document.querySelector('.topbar')||document.querySelector('header');if(!bar)return JSON.stringify({error:'topbar missing'});const r=e=>e.getBoundingClientRect();const shown=e=>e.getClientRects().length>0;const cols=[...bar.children].filter(shown);const controls=[...bar.querySelectorAll('input,select,button')].filter(shown).map(e=>{const b=r(e);return{id:e.id||e.textContent.trim(),top:b.top,height:b.height,left:b.left,width:b.width};});const labels=[...bar.querySelectorAll('label>span:first-child')].filter(shown).map(e=>({top:r(e).top}));const gaps=[];for(let i=1;i<cols.length;i++)gaps.push(r(cols[i]).left-r(cols[i-1]).right);const fields=[...bar.querySelectorAll('label')].filter(shown).map(l=>{const s=l.querySelector('span');const c=l.querySelector('input,select');return{id:(c&&c.id)||'',labelHeight:s?r(s).height:0,gap:s&&c?r(c).top-r(s).bottom:null};});return JSON.stringify({controls,labels,gaps,connectionRight:r(bar).right,fields});})()
    """;

    /// <summary>参数页布局检查的累积状态；按 ref 传给 CheckFieldWidth。</summary>
    private struct ParameterLayoutState
    {
        /// <summary>
        /// Both fields hold references to lists, so the lists are shared even if the struct is
        /// copied. Passing by ref only avoids copying the struct.
        /// </summary>
        public List<string> problems;
        public Dictionary<string, int> widths;
    }

    /// <summary>
    /// Forwards the key, the expected width and both collections of the state to ExpectTokenWidth,
    /// so callers pass one value instead of two collections.
    /// </summary>
    private static void CheckFieldWidth(string key, int expected, ref ParameterLayoutState layout)
        => ExpectTokenWidth(key, expected, layout.widths, layout.problems);

    /// <summary>
    /// Adds a message only when the values differ. For example, name "x", expected 5 and actual 3
    /// give "x 默认=3，期望 5"; note the actual value is written first.
    /// </summary>
    private static void ExpectParameterValue(List<string> failures, string name, int expected, int actual)
    {
        if (expected != actual)
        {
            failures.Add($"{name} 默认={actual}，期望 {expected}");
        }
    }

    /// <summary>
    /// ExecuteScriptAsync answers the script's value JSON-encoded. A string answer (the probes
    /// return JSON.stringify text) is decoded once; null, undefined or an empty answer gives "{}";
    /// any other answer is already JSON and is returned as it is.
    /// </summary>
    private static string UnquoteScriptResult(string raw)
    {
        // Blank, "null" and "undefined" answers all become an empty object, so callers parse valid
        // JSON instead of failing.
        if (string.IsNullOrWhiteSpace(raw) || raw == "null" || raw == "undefined") return "{}";
        // The check for a leading quote is ordinal. A quoted answer such as "\"{\\\"a\\\":1}\""
        // decodes once to {"a":1}, and a decoded null becomes "{}". Answers like "true" or "42"
        // are returned unchanged.
        return raw.StartsWith("\"", StringComparison.Ordinal) ? JsonSerializer.Deserialize<string>(raw) ?? "{}" : raw;
    }

    /// <summary>
    /// A string property gives its content and null gives "". Numbers, booleans, objects and arrays
    /// give their raw JSON text, so 12 gives "12" and true gives "true".
    /// </summary>
    private static string ProbeString(JsonElement root, string name)
    {
        // A root that is not an object, or a missing property, yields "" instead of throwing.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var prop)) return "";
        return prop.ValueKind switch
        {
            JsonValueKind.String => prop.GetString() ?? "",
            JsonValueKind.Null or JsonValueKind.Undefined => "",
            _ => prop.GetRawText(),
        };
    }

    /// <summary>
    /// A number that fits Int32 is returned as is. A fractional or larger value goes through
    /// GetDouble and Math.Round, which rounds halves to even (2.5 gives 2, 3.5 gives 4). Any
    /// non-number, such as the string "5", gives 0, so 0 can also mean missing.
    /// </summary>
    private static int ProbeInt(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.Number
            ? (prop.TryGetInt32(out var value) ? value : (int)Math.Round(prop.GetDouble()))
            : 0;

    /// <summary>
    /// Only the JSON literal true counts. The string "true", the number 1, false or a missing
    /// property all give false.
    /// </summary>
    private static bool ProbeBool(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.True;

    /// <summary>标定探针中设备侧参数 deviceParams.referenceWeight。</summary>
    private static bool TryGetDeviceReference(JsonElement probe, out int reference)
    {
        // Set first so the out value is 0 on every path that returns false. TryGetInt32 also
        // writes 0 when it fails.
        reference = 0;
        // Each condition guards the next one. A fractional or out-of-range referenceWeight fails
        // TryGetInt32, and the method returns false.
        return probe.ValueKind == JsonValueKind.Object
            && probe.TryGetProperty("deviceParams", out var parameters) && parameters.ValueKind == JsonValueKind.Object
            && parameters.TryGetProperty("referenceWeight", out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out reference);
    }

    private async Task EnsureWindowNormalAsync()
    {
        // 最大化/最小化时 ClientSize 设置无效，先还原
        if (WindowState != FormWindowState.Normal)
        {
            WindowState = FormWindowState.Normal;
            // A fixed pause gives the restore time to take effect before callers set ClientSize.
            // Nothing confirms the state actually changed.
            await Task.Delay(300);
        }
    }

    /// <summary>通过页面演示设备（window.LANSARIA.demo）连接；8 秒内页面报告已连接为成功。</summary>
    private async Task<bool> EnsureDemoConnectedAsync()
    {
        // The double negation makes the page answer the text "true" or "false", which is compared
        // as a string below.
        const string connected = "!!(window.LANSARIA && window.LANSARIA.demo && window.LANSARIA.demo.connected)";
        // If the page is already connected, connect is not called again.
        if (await ExecuteScriptTrackedAsync(connected) == "true") return true;
        // The && chain skips connect when any part of window.LANSARIA.demo is missing. The answer
        // is ignored, and success is judged only by polling.
        await ExecuteScriptTrackedAsync("window.LANSARIA && window.LANSARIA.demo && window.LANSARIA.demo.connect && window.LANSARIA.demo.connect();");
        // The deadline starts after connect is called. With 200 ms pauses this allows about 40
        // polls, and the first poll comes only after the first pause.
        var deadline = DateTimeOffset.Now.AddSeconds(8);
        while (DateTimeOffset.Now < deadline)
        {
            await Task.Delay(200);
            if (await ExecuteScriptTrackedAsync(connected) == "true") return true;
        }
        // The caller decides what a false result means. VerifyChannelSelectionAsync records a
        // problem and carries on.
        return false;
    }

    /// <summary>
    /// Starts a page-side asynchronous step, then polls resultScript every 100 ms until it gives
    /// something other than null, undefined or an empty string, and returns that answer unquoted.
    /// Past timeoutMs it throws TimeoutException naming the step.
    /// </summary>
    private async Task<string> InvokeDeviceCheckAsync(string label, string startScript, string resultScript, int timeoutMs)
    {
        // The start script's answer is discarded; results come only from resultScript.
        await ExecuteScriptTrackedAsync(startScript);
        var deadline = DateTimeOffset.Now.AddMilliseconds(timeoutMs);
        while (DateTimeOffset.Now < deadline)
        {
            var raw = await ExecuteScriptTrackedAsync(resultScript);
            // "null", "undefined", an encoded empty string and "" mean the result is not ready.
            // Any other answer, including "false" or "0", ends polling.
            if (raw is not ("null" or "undefined" or "\"\"" or ""))
                return UnquoteScriptResult(raw);
            // The pause follows a miss, and the loop condition is checked before each call. The
            // total time can therefore exceed timeoutMs by the length of the last script call.
            await Task.Delay(100);
        }
        // For example, label "标定" with 5000 gives "标定：5000 ms 内页面未给出结果".
        throw new TimeoutException($"{label}：{timeoutMs} ms 内页面未给出结果");
    }

    /// <summary>设备检测截图目录：报告文件旁（无报告时程序目录）的 device-check-screens。</summary>
    private static string ResolveCheckScreenshotDirectory(DeviceCheckOptions options)
    {
        // GetFullPath resolves a relative report path against the current directory.
        // GetDirectoryName returns null for a root path, which falls back to the program
        // directory.
        var root = options.ReportPath == null
            ? AppContext.BaseDirectory
            : Path.GetDirectoryName(Path.GetFullPath(options.ReportPath)) ?? AppContext.BaseDirectory;
        var directory = Path.Combine(root, "device-check-screens");
        // CreateDirectory does nothing when the folder already exists, so repeated runs reuse it.
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>保存当前页面截图，返回文件路径。</summary>
    private async Task<string> SaveCheckScreenshotAsync(string directory, string fileName)
    {
        using var stream = new MemoryStream();
        // The ! assumes CoreWebView2 is already initialized. The PNG is captured into memory
        // before it is written.
        await _webView.CoreWebView2!.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, stream);
        var path = Path.Combine(directory, fileName);
        // An existing file with the same name is overwritten.
        await File.WriteAllBytesAsync(path, stream.ToArray());
        return path;
    }

    /// <summary>标定页排版细节：页面探针 calibrationPolish() 列出的问题须为空。</summary>
    private async Task VerifyCalibrationPolishAsync()
    {
        try
        {
            await ApplyUiAsync("calibration");
            // A fixed wait after switching view, before the probe runs.
            await Task.Delay(300);
            var probe = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.calibrationPolish() : '{}'");
            // GetProperty throws when the parsed probe has no problems property, and the catch
            // turns that into one FAIL line.
            var problems = probe.GetProperty("problems").EnumerateArray().Select(item => item.GetString() ?? "").ToList();
            // The screenshot is saved whether the check passes or fails.
            await SaveScreenshotAsync("ui-calibration-polish.png");
            // For example, two problems give "[FAIL] calibration-polish 问题 2 处" with both listed.
            AddLayoutResult($"[{(problems.Count == 0 ? "PASS" : "FAIL")}] calibration-polish 问题 {problems.Count} 处", problems);
        }
        catch (Exception exception)
        {
            // On an exception an empty problem list is passed, and the message is also added to
            // _languageFailures.
            AddLayoutResult("[FAIL] calibration-polish 检查异常：" + exception.Message, new List<string>());
            _languageFailures.Add("calibration-polish 检查异常：" + exception.Message);
        }
    }

    /// <summary>
    /// 逐个点击导航项：内容区只显示被点的页且导航高亮一致；再做一次快速切换，最后点的页必须是唯一可见页。
    /// </summary>
    private async Task VerifyNavigationAsync()
    {
        try
        {
            var problems = new List<string>();
            // The names must match the data-view attributes of the nav items; ui-smoke uses the
            // same list in the same order.
            string[] views = ["monitor", "parameters", "calibration", "communication", "maintenance", "diagnostics", "logs"];
            foreach (var view in views)
            {
                // The view name is pasted into the selector between escaped quotes, which is only
                // safe to do because the names are fixed literals with no quotes.
                await ExecuteScriptTrackedAsync("document.querySelector('.nav-item[data-view=\"" + view + "\"]').click();");
                await Task.Delay(320);
                var audit = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.navigationAudit() : '{}'");
                var visible = audit.GetProperty("visible").EnumerateArray().Select(item => item.GetString() ?? "").ToList();
                var highlighted = audit.GetProperty("highlighted").EnumerateArray().Select(item => item.GetString() ?? "").ToList();
                // Exactly one panel must be visible, and it must be the clicked one. Clicking
                // parameters and seeing [monitor,parameters] fails, and so does seeing none.
                if (visible.Count != 1 || visible[0] != view)
                    problems.Add($"点击 {view} 后可见面板=[{string.Join(",", visible)}]");
                // The highlight list only has to contain the view, so extra highlighted items go
                // unreported.
                if (!highlighted.Contains(view))
                    problems.Add($"点击 {view} 后高亮=[{string.Join(",", highlighted)}]");
            }

            var cycle = await RunLayoutProbeAsync("window.__lansariaLayoutProbe ? window.__lansariaLayoutProbe.navigationCycle(3) : '{}'");
            // A missing last property gives "", so the check compares the visible panel against
            // "".
            var last = ProbeString(cycle, "last");
            var cycleVisible = cycle.GetProperty("visible").EnumerateArray().Select(item => item.GetString() ?? "").ToList();
            if (cycleVisible.Count != 1 || cycleVisible[0] != last)
                problems.Add($"快速切换后最后点击 {last}，可见面板=[{string.Join(",", cycleVisible)}]");
            // Returns to monitor so later checks start from a known page. This step is skipped
            // when an exception is thrown.
            await ApplyUiAsync("monitor");
            // The "7" in the text is literal and does not follow views.Length.
            AddLayoutResult($"[{(problems.Count == 0 ? "PASS" : "FAIL")}] navigation 7 页唯一可见/高亮一致/快速切换", problems);
        }
        catch (Exception exception)
        {
            AddLayoutResult("[FAIL] navigation 检查异常：" + exception.Message, new List<string>());
            _languageFailures.Add("navigation 检查异常：" + exception.Message);
        }
    }

    /// <summary>
    /// 原生缩放：窗口改尺寸后页面视口跟随控件大小（误差 ≤1px），客户区四边与四角命中为对应方向的缩放。
    /// </summary>
    private async Task VerifyWindowNativeResizeAsync()
    {
        try
        {
            var problems = new List<string>();
            await EnsureWindowNormalAsync();
            // The three sizes run from largest to smallest. The window stays at 1024x640 after the
            // loop.
            foreach (var (width, height) in new[] { (1480, 920), (1280, 800), (1024, 640) })
            {
                // The form is resized, but the viewport is compared with _webView.ClientSize, so
                // any space the form gives to other controls does not count.
                ClientSize = new Size(width, height);
                await Task.Delay(400);
                var view = await RunJsonProbeAsync("JSON.stringify({width:window.innerWidth,height:window.innerHeight})");
                var host = _webView.ClientSize;
                // Each axis allows a 1 px difference. A viewport of 1479 against a control width
                // of 1480 passes, while 1477 fails.
                if (Math.Abs(ProbeInt(view, "width") - host.Width) > 1 || Math.Abs(ProbeInt(view, "height") - host.Height) > 1)
                    problems.Add($"{width}x{height} 页面视口={ProbeInt(view, "width")}x{ProbeInt(view, "height")}，控件={host.Width}x{host.Height}");
                // The size is read back rather than reusing the requested size, so the test points
                // sit on the client area the form actually has.
                var size = ClientSize;
                // At 1280x800 the points are (0,400), (1279,400), (640,799) and (1279,799). The
                // right and bottom use the last pixel, Width−1 and Height−1.
                var edges = new (Point Point, int Expected)[]
                {
                    (new Point(0, size.Height / 2), WindowGeometry.HtLeft),
                    (new Point(size.Width - 1, size.Height / 2), WindowGeometry.HtRight),
                    (new Point(size.Width / 2, size.Height - 1), WindowGeometry.HtBottom),
                    (new Point(size.Width - 1, size.Height - 1), WindowGeometry.HtBottomRight),
                };
                foreach (var (point, expected) in edges)
                {
                    // The hit test is called directly with the point and size; no mouse input is
                    // simulated.
                    var hit = WindowGeometry.HitTestClient(point, size);
                    if (hit != expected)
                        problems.Add($"{width}x{height} 点 {point.X},{point.Y} 命中 {hit}，期望 {expected}");
                }
            }

            // This check writes to _languageAssertionLines itself instead of using
            // AddLayoutResult, and joins problems with a full-width semicolon.
            var line = $"[{(problems.Count == 0 ? "PASS" : "FAIL")}] window-native-resize 1480/1280/1024 视口跟随与边角缩放命中";
            if (problems.Count > 0)
            {
                line += " problem=" + string.Join("；", problems);
                _languageFailures.Add(line);
            }
            _languageAssertionLines.Add(line);
        }
        catch (Exception exception)
        {
            // An exception line goes to both lists, the same as a failing result.
            var line = "[FAIL] window-native-resize 检查异常：" + exception.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }

    /// <summary>弹窗关闭：打开“关于”与“预置皮重”，点其关闭按钮后不得留下打开的 dialog。</summary>
    private async Task VerifyDialogCloseAsync()
    {
        try
        {
            var problems = new List<string>();
            // Each pair gives the page to show and the id of the element that opens the dialog.
            foreach (var (page, opener) in new[] { ("monitor", "about"), ("calibration", "presetTareOpen") })
            {
                await ApplyUiAsync(page);
                // Serializing the id makes it a quoted string literal, so "about" becomes
                // getElementById("about").
                await ExecuteScriptTrackedAsync($"document.getElementById({JsonSerializer.Serialize(opener, JsonOptions)}).click();");
                await Task.Delay(300);
                // The dialog is found, closed and counted in one script run. stillOpen is counted
                // right after the click with no wait. The close button is the first element whose
                // id ends in "Close" or that has data-close.
                var probe = await RunJsonProbeAsync("(()=>{const d=document.querySelector('dialog[open]');if(!d)return JSON.stringify({opened:0});const b=d.querySelector('[id$=\"Close\"],[data-close]');if(b)b.click();return JSON.stringify({opened:1,hasClose:!!b,stillOpen:document.querySelectorAll('dialog[open]').length});})()");
                // The else-if chain reports only the first failure for each opener: not opened,
                // then no close button, then still open.
                if (ProbeInt(probe, "opened") != 1)
                    problems.Add(opener + " 未打开弹窗");
                else if (!ProbeBool(probe, "hasClose"))
                    problems.Add(opener + " 弹窗没有关闭按钮");
                else if (ProbeInt(probe, "stillOpen") != 0)
                    problems.Add(opener + " 点关闭后仍有 " + ProbeInt(probe, "stillOpen") + " 个弹窗打开");
            }

            var line = $"[{(problems.Count == 0 ? "PASS" : "FAIL")}] dialog-close 关于/预置皮重 关闭按钮";
            if (problems.Count > 0)
            {
                line += " problem=" + string.Join("；", problems);
                _languageFailures.Add(line);
            }
            _languageAssertionLines.Add(line);
        }
        catch (Exception exception)
        {
            var line = "[FAIL] dialog-close 检查异常：" + exception.Message;
            _languageAssertionLines.Add(line);
            _languageFailures.Add(line);
        }
    }

    /// <summary>UI 冒烟：逐页切换，当前页正确、无启动/初始化错误、无残留弹窗。</summary>
    private async Task VerifyUiSmokeAsync()
    {
        try
        {
            var problems = new List<string>();
            string[] pages = ["monitor", "parameters", "calibration", "communication", "maintenance", "diagnostics", "logs"];
            foreach (var page in pages)
            {
                // The view is switched through ApplyUiAsync rather than a nav click, and the probe
                // runs right after with no pause.
                await ApplyUiAsync(page);
                var probe = await RunJsonProbeAsync("JSON.stringify({view:(document.querySelector('.view.active')||{getAttribute:()=>''}).getAttribute('data-view-panel'),bootErrors:(window.__bootErrors||[]).length,initError:window.__initError||'',dialogs:document.querySelectorAll('dialog[open]').length})");
                // For example, applying monitor while the active panel reports parameters gives
                // "monitor 当前页=parameters".
                if (ProbeString(probe, "view") != page)
                    problems.Add($"{page} 当前页={ProbeString(probe, "view")}");
                // Boot errors and the init error are reported together in one problem.
                if (ProbeInt(probe, "bootErrors") != 0 || ProbeString(probe, "initError").Length > 0)
                    problems.Add($"{page} 启动错误 {ProbeInt(probe, "bootErrors")} 条 {ProbeString(probe, "initError")}");
                if (ProbeInt(probe, "dialogs") != 0)
                    problems.Add($"{page} 残留打开的弹窗 {ProbeInt(probe, "dialogs")} 个");
            }

            // Returns to monitor before recording the result, so later checks start from the
            // monitor page.
            await ApplyUiAsync("monitor");
            AddLayoutResult($"[{(problems.Count == 0 ? "PASS" : "FAIL")}] ui-smoke 7 页切换/无启动错误/无残留弹窗", problems);
        }
        catch (Exception exception)
        {
            AddLayoutResult("[FAIL] ui-smoke 检查异常：" + exception.Message, new List<string>());
            _languageFailures.Add("ui-smoke 检查异常：" + exception.Message);
        }
    }
}
