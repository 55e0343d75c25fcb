/*
 * The native window's jobs, each driven through MainForm's own handlers (reached by reflection) in
 * a message loop under Xvfb, against the device stand-in. Modal dialogs are answered by a timer.
 */
using System.Reflection;
using System.Windows.Forms;
using LANSARIA.Configurator;
using LANSARIA.Core;
using Xunit;

namespace LANSARIA.Tests;

[Collection("device")]
public class MainFormTests(DeviceFixture device)
{
    [Fact]
    public void ConnectsCachesParametersDisconnectsAndDropsALinkThatStopsAnswering() => Window(async form =>
    {
        form.Click("OnRefreshPortsClicked");
        Assert.DoesNotContain("失败", form.Text("_resultLabel"));
        await form.Connect(device.Port);
        Assert.Contains("实际路数：8", form.Text("_identityLabel"));
        // Connecting fills the _parameters cache for each channel; Assert.All fails if any entry
        // stayed null.
        Assert.All(form.Field<ChannelParameters?[]>("_parameters"), Assert.NotNull);
        Assert.Contains("站号 1，115200 bps，8N1", form.Text("_commCurrentLabel"));
        Assert.Contains("CH0 参数与设备一致", form.Text("_paramReadbackLabel"));

        form.Click("OnDisconnectClicked");
        await form.Until(() => !form.Field<bool>("_connected"));
        Assert.Equal("设备身份：未连接", form.Text("_identityLabel"));

        await form.Connect(device.Port);
        device.Script("stop");
        try
        {
            await form.Until(() => !form.Field<bool>("_connected"));
            Assert.Contains("连续失败 2 次", form.Text("_resultLabel"));
        }
        finally
        {
            // Restarted in finally so the later tests in the collection still find a device when
            // an assertion above fails.
            device.Script(DeviceFixture.Start);
        }
    });

    [Fact]
    public void RealtimeGridAndTrendFollowThePollsAndTheUpdateRateRefreshes() => Window(async form =>
    {
        await form.Connect(device.Port);
        // At least three points in CH1's trend means at least three polls have landed in the grid
        // too.
        await form.Until(() => form.Field<TrendStore>("_trendStore")[1].Points.Count >= 3);
        var row = form.Field<DataGridView>("_grid").Rows[1];
        Assert.EndsWith(" g", (string)row.Cells[1].Value);
        Assert.Contains("总状态", form.Text("_realtimeStatusLabel"));

        await form.Run("OnRefreshSelectedDiagnosticsClicked");
        Assert.Contains("实际更新率：319.040 Hz", form.Text("_productionInfoLabel"));
    });

    [Fact]
    public void TareClearTarePresetTareAndSaveAllActOnTheSelectedRow() => Window(async form =>
    {
        await form.Connect(device.Port);
        var grid = form.Field<DataGridView>("_grid");
        // Selecting row 3 makes CH3 the channel the tare handlers act on.
        grid.Rows[3].Selected = true;
        await form.Run("OnTareClicked");
        Assert.Equal("现场去皮：现场去皮成功", form.Text("_resultLabel"));
        // The tare has landed once the next polls make these two cells of the row show the same
        // text.
        await form.Until(() => (string)grid.Rows[3].Cells[4].Value == (string)grid.Rows[3].Cells[3].Value);
        await form.Run("OnClearTareClicked");
        Assert.Equal("清皮：清皮成功", form.Text("_resultLabel"));

        // The parameter page shows CH3 already: its next write keeps the tare set below.
        form.Field<ComboBox>("_paramChannelCombo").SelectedIndex = 3;
        // Lets the combo's change handler load CH3 before the dialog opens.
        await form.Idle();
        // Armed before Run because the handler blocks in the modal dialog; the timer fires inside
        // that dialog's loop and fills in and accepts it.
        Answer<PresetTareDialog>(dialog =>
        {
            dialog.Controls.OfType<NumericUpDown>().Single().Value = 12.5m;
            dialog.AcceptButton.PerformClick();
        });
        await form.Run("OnPresetTareClicked");
        Assert.Contains("CH3 预置皮重 12.50 g 已写入", form.Text("_resultLabel"));
        // 12.5 entered shows as "12.50 g" in the same cell the tare filled above.
        await form.Until(() => (string)grid.Rows[3].Cells[4].Value == "12.50 g");
        var average = form.Field<NumericUpDown>("_paramAverage");
        // Toggling between 20 and 21 makes the write change something whatever value the module
        // held.
        average.Value = average.Value == 20 ? 21 : 20;
        await form.Run("OnParameterWriteClicked");
        // The cache keeps the preset tare in hundredths: 12.5 × 100 = 1250, so the parameter write
        // did not overwrite it.
        Assert.Equal(1250, form.Field<ChannelParameters?[]>("_parameters")[3]!.PresetTare);

        await form.Run("OnSaveAllClicked");
        Assert.Equal("保存全部：保存全部成功", form.Text("_resultLabel"));
    });

    [Fact]
    public void RecordingStopsExportsAndAsksAboutUnexportedRowsOnClose() => Window(async form =>
    {
        await form.Connect(device.Port);
        form.Click("OnStartRecordingClicked");
        var recorder = form.Field<SessionRecorder>("_recorder");
        // Sixteen rows show the recorder has taken polls for a while before the disconnect.
        await form.Until(() => recorder.RowCount >= 16);
        form.Click("OnDisconnectClicked");
        await form.Until(() => !form.Field<bool>("_connected"));
        // Recorded rows outlive the connection: stop and export stay open.
        Assert.True(form.Field<Button>("_stopRecordButton").Enabled);
        form.Click("OnStopRecordingClicked");
        Assert.True(form.Field<Button>("_exportRecordButton").Enabled);

        // TickCount keeps the file name apart from earlier runs.
        var csv = Path.Combine(Path.GetTempPath(), $"mainform-{Environment.TickCount}.csv");
        Assert.True(await form.Call<Task<bool>>("ExportRecordingAsync", csv, true));
        // The exported file has one line more than the recorder has rows.
        Assert.Equal(recorder.RowCount + 1, File.ReadAllLines(csv).Length);
        File.Delete(csv);

        await form.Connect(device.Port);
        form.Click("OnStartRecordingClicked");
        await form.Until(() => recorder.RowCount > 0);
        form.Click("OnStopRecordingClicked");
        string? prompt = null;
        // Armed before Close because Close blocks while the unexported-rows box is open; Cancel is
        // pressed and its title kept.
        Answer<Form>(box => { prompt = box.Text; Press(box, "Cancel"); });
        form.Close();
        await form.Until(() => prompt is not null);
        Assert.Equal("未导出的记录", prompt);
        // Cancel keeps the window open; Window later answers "No" and closes it.
        Assert.False(form.IsDisposed);
    });

    [Fact]
    public void ParametersReadWriteWithReadBackAndRefuseAnOutOfRangeValue() => Window(async form =>
    {
        await form.Connect(device.Port);
        // The page has no editor for τ: a write keeps the module's value.
        var service = form.Field<ChannelService>("_channelService");
        // The service is called directly to set τ to a value different from the module's current
        // one.
        var module = service.ReadParameters(0, CancellationToken.None);
        var tau = module.SecondOrderTauMs == 80 ? (ushort)81 : (ushort)80;
        service.WriteParameters(0, module with { SecondOrderTauMs = tau }, CancellationToken.None);
        await form.Run("OnParameterReadClicked");
        Assert.Contains("CH0 参数与设备一致", form.Text("_paramReadbackLabel"));

        var average = form.Field<NumericUpDown>("_paramAverage");
        average.Value = average.Value == 20 ? 21 : 20;
        var written = average.Value;
        // A disconnect clicked while the write runs waits for it.
        form.Click("OnParameterWriteClicked");
        form.Field<Button>("_disconnectButton").PerformClick();
        await form.Idle();
        Assert.True(form.Field<bool>("_connected"));
        Assert.Contains("参数已写入并回读一致", form.Text("_resultLabel"));
        Assert.Contains("变更字段：平均次数", form.Text("_resultLabel"));
        var cached = form.Field<ChannelParameters?[]>("_parameters")[0]!;
        // The cache holds both the new average and the τ set through the service, so the page's
        // write kept the module's τ.
        Assert.Equal((written, tau), (cached.Average, cached.SecondOrderTauMs));

        // 150 lies outside 1 to 100, so validation stops the write before any frame is sent.
        average.Value = 150;
        await form.Run("OnParameterWriteClicked");
        Assert.Equal("参数校验失败（未发送任何写入）：平均次数：必须在 1～100 之间", form.Text("_resultLabel"));
    });

    [Fact]
    public void CalibrationWritesTheRangeAndRunsEveryAction() => Window(async form =>
    {
        await form.Connect(device.Port);
        // Selects CH5 and waits for the combo's handler before reading its status.
        form.Field<ComboBox>("_calChannelCombo").SelectedIndex = 5;
        await form.Idle();
        await form.Run("OnCalReadStatusClicked");
        Assert.StartsWith("CH5：操作状态", form.Text("_calStatusLabel"));

        form.Field<TextBox>("_calRatedLoad").Text = "2000";
        form.Field<TextBox>("_calReferenceWeight").Text = "500";
        await form.Run("OnCalWriteLoadClicked");
        Assert.Equal("已写入：额定载荷", form.Text("_calStatusLabel"));
        // 2000 entered is cached in hundredths: 2000 × 100 = 200000.
        Assert.Equal(200000, form.Field<ChannelParameters?[]>("_parameters")[5]!.RatedLoad);
        // The parameter page shows CH0 and keeps it.
        Assert.Equal("1000.00", form.Text("_paramRatedLoad"));

        // The channel carries 500.00 g, the reference weight, so the span succeeds; after a zero
        // calibration under that load the same span has no weight left and fails.
        foreach (var (handler, action) in new[] { ("OnCalSpanClicked", 2), ("OnCalTheoreticalClicked", 6), ("OnCalTareClicked", 3),
                     ("OnCalClearTareClicked", 4), ("OnCalClearTrackingClicked", 8), ("OnCalZeroClicked", 1) })
        {
            // Each handler must report success and leave its action number, as paired in the list,
            // in the status label.
            await form.Run(handler);
            Assert.EndsWith("成功", form.Text("_resultLabel"));
            Assert.Contains($"最后动作 {action}", form.Text("_calStatusLabel"));
        }
        // The zero calibration just run under the 500 g load leaves no weight for the span, so it
        // now fails.
        await form.Run("OnCalSpanClicked");
        Assert.Contains("量程标定失败", form.Text("_resultLabel"));

        // Restoring asks for confirmation; the timer presses "Yes" in the box.
        Answer<Form>(box => Press(box, "Yes"));
        await form.Run("OnCalRestoreClicked");
        Assert.Equal("恢复本路默认：恢复本路默认成功", form.Text("_resultLabel"));
        // After the restore the cached CH5 rated load equals the default one.
        Assert.Equal(ChannelParameters.Default.RatedLoad, form.Field<ChannelParameters?[]>("_parameters")[5]!.RatedLoad);
        await form.Run("OnCalSaveClicked");
        Assert.Equal("保存全部：保存全部成功", form.Text("_resultLabel"));
    });

    [Fact]
    public void CommunicationReadsAndAppliesTheSettings() => Window(async form =>
    {
        await form.Connect(device.Port);
        await form.Run("OnCommReadClicked");
        Assert.Contains("当前生效：站号 1，115200 bps，8N1", form.Text("_commResultLabel"));
        // The same settings again, so the stand-in starts as before.
        await form.Run("OnCommApplyClicked");
        Assert.Contains("参数已保存", form.Text("_commResultLabel"));
    });

    [Fact]
    public void DiagnosticsReadOneChannelOrAll() => Window(async form =>
    {
        await form.Connect(device.Port);
        form.Field<ComboBox>("_diagChannelCombo").SelectedIndex = 2;
        await form.Run("OnDiagReadClicked");
        Assert.StartsWith("CH2    样本序号", form.Text("_diagFieldsLabel"));
        await form.Run("OnDiagReadAllClicked");
        Assert.Equal(8, form.Text("_diagRawLabel").Split('\n').Length);
    });

    [Fact]
    public void LogShowsRawFramesWhileTicked() => Window(async form =>
    {
        await form.Connect(device.Port);
        form.Field<CheckBox>("_rawHexCheck").Checked = true;
        // Ticking the box makes the log show raw frames; function 3 is Modbus "read holding
        // registers" for station 1.
        await form.Until(() => form.Text("_logBox").Contains("RX 01 03"));
        Assert.Contains("TX 01 03 00 19", form.Text("_logBox"));
    });

    [Fact]
    public void SelfTestWritesOnePngPerTab()
    {
        var folder = Path.Combine(Path.GetTempPath(), $"legacy-selftest-{Environment.TickCount}");
        // The self-test mode runs as its own process and writes its screenshots into the given
        // folder.
        var (code, _) = DeviceFixture.RunProgram("--legacy-ui-selftest", folder);
        Assert.Equal(0, code);
        // Sorting the names makes the check independent of the order GetFiles returns them in.
        Assert.Equal(["legacy-00-Realtime.png", "legacy-01-Parameters.png", "legacy-02-Calibration.png",
                      "legacy-03-Communication.png", "legacy-04-Diagnostics.png", "legacy-05-Log.png"],
                     Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// One message loop serves every window, the workbench tests' too: Mono's WinForms posts await
    /// continuations to the thread of its first loop.
    /// </summary>
    internal static readonly Control Ui = StartUiThread();

    /// <summary>
    /// Builds a host control on its own STA thread and creates its handle there, so BeginInvoke on
    /// it reaches that thread's loop.
    /// </summary>
    private static Control StartUiThread()
    {
        Control? host = null;
        using var ready = new ManualResetEventSlim();
        // Every control is touched from the window's own thread only.
        Control.CheckForIllegalCrossThreadCalls = true;
        var thread = new Thread(() =>
        {
            host = new Control();
            host.CreateControl();
            ready.Set();
            // Application.Run with no form keeps this loop alive for the whole run; the thread is
            // a background one, so it does not hold the test process open.
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Returns only once the host exists and its handle is made, so callers can invoke on it at
        // once.
        ready.Wait();
        return host!;
    }

    /// <summary>
    /// Shows a new window, runs the script in it and closes the window after it, leaving any
    /// unexported rows behind (the answer "No" to the prompt).
    /// </summary>
    private static void Window(Func<Driver, Task> script)
    {
        // Carries the script's outcome from the UI thread back to the waiting test thread.
        var done = new TaskCompletionSource<bool>();
        Ui.BeginInvoke(new Action(async () =>
        {
            var form = new MainForm();
            var driver = new Driver(form);
            form.Show();
            // A failure is kept rather than rethrown, so the window is still closed before the
            // test reports it.
            Exception? failure = null;
            try { await script(driver); }
            catch (Exception error) { failure = error; }
            // The "No" answer is armed before Close, which blocks in the unexported-rows box.
            if (driver.Field<SessionRecorder>("_recorder").HasUnexportedData) Answer<Form>(box => Press(box, "No"));
            form.Close();
            // A window that survives Close counts as a failure even when the script passed.
            if (failure is null && !form.IsDisposed) failure = new InvalidOperationException("the window stayed open");
            if (failure is null) done.SetResult(true); else done.SetException(failure);
        }));
        // Blocks the test thread for up to 90 s; the UI thread keeps running meanwhile.
        if (!done.Task.Wait(TimeSpan.FromSeconds(90))) throw new TimeoutException("the window did not finish");
    }

    /// <summary>Acts on the first open form of type T other than the main window once it shows.</summary>
    private static void Answer<T>(Action<T> act) where T : Form
    {
        // Polls every 100 ms on the UI thread, so it also runs inside a modal dialog's loop.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // The main window is skipped, since Answer<Form> would otherwise match it.
            if (Application.OpenForms.OfType<T>().FirstOrDefault(form => form is not MainForm) is not { } dialog) return;
            // Disposed before acting, so each armed timer acts on one dialog only.
            timer.Dispose();
            act(dialog);
        };
        timer.Start();
    }

    /// <summary>
    /// Single throws when the box has no button with that text or more than one.
    /// </summary>
    private static void Press(Form box, string text) => box.Controls.OfType<Button>().Single(button => button.Text == text).PerformClick();
}

internal sealed class Driver(MainForm form)
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    public bool IsDisposed => form.IsDisposed;

    /// <summary>
    /// Reads a private instance field by name; a wrong name throws, since GetField then returns
    /// null.
    /// </summary>
    public T Field<T>(string name) => (T)typeof(MainForm).GetField(name, Private)!.GetValue(form)!;

    public string Text(string name) => Field<Control>(name).Text;

    public T Call<T>(string name, params object[] args) => (T)typeof(MainForm).GetMethod(name, Private)!.Invoke(form, args)!;

    /// <summary>
    /// Calls a handler with a null sender; an async void handler returns at its first await, not
    /// when it finishes.
    /// </summary>
    public void Click(string handler) => typeof(MainForm).GetMethod(handler, Private)!.Invoke(form, [null, EventArgs.Empty]);

    public void Close() => form.Close();

    /// <summary>Clicks an async handler and waits until the window is idle again.</summary>
    public async Task Run(string handler)
    {
        Click(handler);
        await Idle();
    }

    public async Task Connect(string port)
    {
        Field<ComboBox>("_portCombo").Text = port;
        await Run("OnConnectClicked");
        // Fails with the result label's text as the message when the connection did not come up.
        Assert.True(Field<bool>("_connected"), Text("_resultLabel"));
    }

    /// <summary>Waits until no operation has run for 300 ms.</summary>
    public async Task Idle()
    {
        // Each 50 ms check with _busy false adds one calm step, and a busy check resets the count;
        // six calm steps in a row make the 300 ms.
        for (var calm = 0; calm < 6; calm = Field<bool>("_busy") ? 0 : calm + 1) await Task.Delay(50);
    }

    public async Task Until(Func<bool> condition)
    {
        // Checks the condition every 50 ms and gives up once more than 10 s have passed.
        for (var waited = 0; !condition(); waited += 50)
        {
            if (waited > 10_000) throw new TimeoutException("condition not met in 10 s");
            await Task.Delay(50);
        }
    }
}
