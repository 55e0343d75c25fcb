/*
 * The workbench window's shell: its fields, the constructor, the bridge to the hosted page and
 * the window placement. The page posts requests as {id, type, payload}; each id is registered in a
 * BridgeRequestSession, DispatchRequest runs on a pool thread (recording.export, which shows a
 * dialog, runs on the UI thread), and exactly one reply goes back per id:
 * {"kind":"reply","id":N,"payload":{code, messageZh, data?}}. Failures become the code and message
 * of BridgeCodes.ForException. Session events are pushed as {"kind":"event","event":name,
 * "payload":{...}}. Every message leaves through a WebMessageDispatcher, which moves sends made on
 * other threads onto the UI thread. Placement is restored from WindowGeometry at start, saved
 * shortly after each move or resize and at closing; closing also disconnects the session. In the
 * unattended modes (WorkbenchForm.Unattended.cs) the load path goes on to the UI self-test or the
 * device check once the page is navigated.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using LANSARIA.Core;

namespace LANSARIA.Configurator;

public sealed partial class WorkbenchForm : Form
{
    /// <summary>页面所在的虚拟主机名（映射到程序目录下的 WebApp）。</summary>
    private const string WebHost = "workbench.lansaria.local";

    /// <summary>诊断日志文件：与窗口状态文件同目录。</summary>
    private static readonly string DiagnosticPath =
        Path.Combine(Path.GetDirectoryName(WindowGeometry.StorePath) ?? AppContext.BaseDirectory, "workbench-diagnostic.log");

    /// <summary>
    /// Session that owns the device connection. Its events are wired in the constructor, and it is
    /// disconnected when the window closes.
    /// </summary>
    private readonly WorkbenchSession _session;
    private readonly WebView2 _webView;
    private readonly WebMessageDispatcher _dispatcher;
    /// <summary>
    /// Pairs page request ids with replies. Begin refuses an id, which drops the request
    /// unanswered. TryComplete returning false suppresses a late reply. InvalidateAll at closing
    /// voids every pending id.
    /// </summary>
    private readonly BridgeRequestSession _requests = new();
    /// <summary>关闭窗口时取消，在途桥请求随之结束。</summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// The Tick handler stops this timer before saving, so each start of the timer produces at most
    /// one save, 500 ms later.
    /// </summary>
    private readonly System.Windows.Forms.Timer _windowSaveTimer = new() { Interval = 500 };
    /// <summary>
    /// Serializes appends to the diagnostic file, because WriteDiagnostic is called from both the
    /// UI thread and pool threads.
    /// </summary>
    private readonly object _diagnosticGate = new();

    /// <summary>事务/动作前置检查/调度日志，最多 400 条（AppendLog 维护）。</summary>
    private readonly List<string> _transactionLog = new();
    private string _selfTestDirectory = Path.Combine(AppContext.BaseDirectory, "selftest", "screens");
    /// <summary>载入后运行 UI 自检（--ui-selftest）。</summary>
    private bool _runSelfTest;
    /// <summary>非空时载入后运行设备检测（--device-check）。</summary>
    private DeviceCheckOptions? _deviceCheck;
    /// <summary>
    /// Report lines from the language and layout checks; a failing line is also added to
    /// _languageFailures.
    /// </summary>
    private readonly List<string> _languageAssertionLines = new();
    private readonly List<string> _languageFailures = new();
    /// <summary>
    /// When set, closing skips saving the placement.
    /// </summary>
    private bool _closingBySelfTest;
    private string _lastPortSignature = "";
    private string? _lastPageChangeName;
    private DateTime _lastPageChangeAt;

    /// <summary>进程退出码（自检模式写入）。</summary>
    public int ExitCode { get; private set; }

    /// <summary>
    /// Builds its own WorkbenchSession; the internal overload accepts one from the caller.
    /// </summary>
    public WorkbenchForm() : this(new WorkbenchSession())
    {
    }

    /// <summary>会话可由调用方给定（例如测试用的传输）。</summary>
    internal WorkbenchForm(WorkbenchSession session)
    {
        _session = session;
        Text = "LANSARIA 工作台";
        MinimumSize = new Size(WindowGeometry.MinWidth, WindowGeometry.MinHeight);
        StartPosition = FormStartPosition.Manual;
        // Work areas of all screens feed both TryLoad and the fallback DefaultPlacement. A
        // placement error is logged whether or not a placement came back.
        var workAreas = Screen.AllScreens.Select(screen => screen.WorkingArea).ToList();
        var placement = WindowGeometry.TryLoad(WindowGeometry.StorePath, workAreas, out var placementError)
            ?? WindowGeometry.DefaultPlacement(workAreas);
        if (placementError is not null) WriteDiagnostic("窗口状态未恢复：" + placementError);
        // Bounds are applied before maximizing, so the saved rectangle becomes the restore size of
        // a maximized window.
        Bounds = new Rectangle(placement.X, placement.Y, placement.Width, placement.Height);
        if (placement.Maximized) WindowState = FormWindowState.Maximized;

        _webView = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(_webView);
        // The send delegate uses ?. so a message posted before CoreWebView2 exists is not sent.
        _dispatcher = new WebMessageDispatcher(() => !InvokeRequired, PostToUi,
            json => _webView.CoreWebView2?.PostWebMessageAsJson(json));

        _session.StateChanged += OnSessionStateChanged;
        _session.LogMessage += AppendLog;
        _session.FrameLogged += AppendLog;
        _session.DiagnosticLog += DiagnosticLog;
        // Realtime updates are converted by BuildRealtimePayload and pushed to the page as a
        // "realtime" event.
        _session.Realtime += realtime => PushEvent("realtime", BuildRealtimePayload(realtime));

        _windowSaveTimer.Tick += (_, _) =>
        {
            _windowSaveTimer.Stop();
            PersistWindowPlacement();
        };
        Load += WorkbenchForm_Loaded;
        Shown += WorkbenchForm_Shown;
        Move += RequestWindowSave;
        Resize += ScheduleWindowSave;
        FormClosing += WorkbenchForm_Closing;
    }

    /// <summary>初始化 WebView2、接上桥消息并打开 WebApp/index.html；无人值守模式随后运行自检或设备检测。</summary>
    private async Task OnLoadedAsync()
    {
        // CoreWebView2 is null until this completes; the ! on the next line relies on it.
        await _webView.EnsureCoreWebView2Async();
        var core = _webView.CoreWebView2!;
        // Handlers are attached before Navigate, so messages and the completion of the first load
        // are not missed.
        core.WebMessageReceived += OnWebMessageReceived;
        core.NavigationCompleted += (_, e) =>
        {
            WriteDiagnostic($"页面加载{(e.IsSuccess ? "完成" : "失败")}：{core.Source}");
            // State is pushed after every navigation, including a failed one or a reload, so the
            // page always gets a current snapshot.
            PushState();
        };
        core.SetVirtualHostNameToFolderMapping(WebHost, Path.Combine(AppContext.BaseDirectory, "WebApp"), CoreWebView2HostResourceAccessKind.Allow);
        core.Navigate($"https://{WebHost}/index.html");
        // Self-test takes precedence; the device check runs only when the self-test flag is off.
        if (_runSelfTest) await RunSelfTestAsync();
        else if (_deviceCheck is not null) await RunDeviceCheckAsync(_deviceCheck);
    }

    /// <summary>
    /// 页面桥请求 {id, type, payload}：id 登记后在线程池执行，完成后回一条 reply；
    /// 无效或仍在处理中的 id 不受理（无法配对应答）。
    /// </summary>
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        long id;
        string type;
        JsonElement payload;
        // The document is disposed when this block ends, so payload is cloned to outlive it.
        using (var document = JsonDocument.Parse(e.WebMessageAsJson))
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return;
            // A missing, non-numeric or out-of-Int64 id becomes 0; for example {"id":"7"} yields
            // 0.
            id = root.TryGetProperty("id", out var idElement) && idElement.ValueKind == JsonValueKind.Number && idElement.TryGetInt64(out var value) ? value : 0;
            // A missing or non-string type becomes an empty string and is still dispatched.
            type = root.TryGetProperty("type", out var typeElement) && typeElement.ValueKind == JsonValueKind.String ? typeElement.GetString() ?? "" : "";
            // Fallback payload when payload is absent or not an object; it is cloned because this
            // document is disposed too.
            using var empty = JsonDocument.Parse("{}");
            payload = root.TryGetProperty("payload", out var payloadElement) && payloadElement.ValueKind == JsonValueKind.Object
                ? payloadElement.Clone()
                : empty.RootElement.Clone();
        }

        if (!_requests.Begin(id))
        {
            WriteDiagnostic($"桥请求未受理：id={id} 无效或仍在处理中（{type}）");
            return;
        }

        // The export path runs synchronously on the UI thread. All other types run on the pool
        // with the closing token, so closing can cancel them.
        Dictionary<string, object?> reply;
        try
        {
            // 导出要弹保存对话框，只能在 UI 线程
            reply = type == "recording.export"
                ? ExportRecordingInteractive()
                : await Task.Run(() => DispatchRequest(type, payload, _closing.Token));
        }
        catch (Exception ex)
        {
            // Failed replies carry only code and messageZh, with no data.
            var (code, message) = BridgeCodes.ForException(ex);
            WriteDiagnostic($"桥请求失败：{type} id={id} {code}：{message}");
            reply = new Dictionary<string, object?> { ["code"] = code, ["messageZh"] = message };
        }

        // 关闭窗口时待办已整体作废，迟到的应答不再发送
        if (_requests.TryComplete(id))
        {
            _dispatcher.Post(JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["kind"] = "reply",
                ["id"] = id,
                ["payload"] = reply,
            }, JsonOptions));
        }
    }

    /// <summary>向页面推送事件；任意线程可调用。</summary>
    private void PushEvent(string name, Dictionary<string, object?> payload)
    {
        _dispatcher.Post(JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["kind"] = "event",
            ["event"] = name,
            ["payload"] = payload,
        }, JsonOptions));
    }

    /// <summary>投递到 UI 线程执行，不等待；窗口句柄不存在或已释放时丢弃。</summary>
    private void PostToUi(Action action) => TryBeginInvoke(action);

    private void WriteDiagnostic(string message)
    {
        // Local time to the millisecond, one line per call.
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}";
        lock (_diagnosticGate)
        {
            try
            {
                // The directory is created on each write, so a missing folder does not block the
                // first entry.
                Directory.CreateDirectory(Path.GetDirectoryName(DiagnosticPath)!);
                File.AppendAllText(DiagnosticPath, line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 诊断日志写不进去不影响业务
            }
        }
    }

    /// <summary>会话诊断日志与自检信息：写诊断文件，并按 AppendLog 规则进入事务日志和页面日志。</summary>
    private void DiagnosticLog(string line)
    {
        WriteDiagnostic(line);
        AppendLog(line);
    }

    /// <summary>
    /// Called by the save timer and at closing.
    /// </summary>
    private void PersistWindowPlacement()
    {
        // 最大化/最小化时保存还原尺寸，另记最大化标志
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        try
        {
            // A minimized window is saved with its restore bounds and Maximized=false.
            WindowGeometry.Save(WindowGeometry.StorePath, new WindowPlacement(bounds.X, bounds.Y, bounds.Width, bounds.Height,
                WindowState == FormWindowState.Maximized));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            WriteDiagnostic("窗口状态保存失败：" + ex.Message);
        }
    }

    private void WorkbenchForm_Closing(object? sender, FormClosingEventArgs e)
    {
        // Cancel first, so running dispatches observe the token. InvalidateAll then drops their
        // late replies. Stopping the timer prevents a pending tick from saving after closing.
        _closing.Cancel();
        _requests.InvalidateAll();
        _windowSaveTimer.Stop();
        // 自检改过窗口尺寸，不作为用户的窗口状态保存
        if (!_closingBySelfTest) PersistWindowPlacement();
        try
        {
            // Blocks the UI thread until the disconnect finishes or PollStopTimeoutMs elapses, so
            // the window does not close while polling is still running.
            var record = _session.DisconnectAsync("窗口关闭", WorkbenchSession.PollStopTimeoutMs).GetAwaiter().GetResult();
            WriteDiagnostic($"关闭窗口，断开完成：{record.ToLogLine()}");
        }
        catch (Exception ex)
        {
            // Any failure during disconnect, including a timeout, falls back to ForceReset so the
            // session is left reset.
            WriteDiagnostic($"关闭窗口时断开异常，执行强制复位：{ex.Message}");
            _session.ForceReset();
        }
    }
}
