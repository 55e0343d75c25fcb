/*
 * The workbench window's bridge jobs, one test per group, driven the way the WebView2 stand-in
 * drives them: request lines go in on standard input and become WebMessageReceived, the form's
 * replies and events come out on standard output. The module is the device stand-in's Module
 * (stubs/DeviceSim), served through a transport given to the session; "SIM" is its port.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows.Forms;
using LANSARIA.Configurator;
using LANSARIA.Core;
using LANSARIA.Protocol;
using LANSARIA.Transport;
using Xunit;

namespace LANSARIA.Tests;

/// <summary>
/// Each test gets a new window and session, and Dispose closes them. Console input and output are
/// swapped for the test's own reader and writer, and restored in Dispose.
/// </summary>
public sealed class WorkbenchBridgeTests : IDisposable
{
    /// <summary>
    /// Connect settings for the simulated port "SIM" at station 1.
    /// </summary>
    private const string Connect = """{"port":"SIM","baudRate":115200,"format":0,"station":1}""";

    /// <summary>
    /// Lines added here are what the form reads from standard input, one request each.
    /// </summary>
    private readonly PageInput _input = new();
    /// <summary>
    /// Collects every line the form writes. It is read only through _page's lock.
    /// </summary>
    private readonly StringWriter _output = new();
    /// <summary>The window writes from its own thread; its synchronized writer locks on itself.</summary>
    private readonly TextWriter _page;
    /// <summary>
    /// Saved so Dispose can restore the real console after the form is gone.
    /// </summary>
    private readonly TextReader _savedIn = Console.In;
    private readonly TextWriter _savedOut = Console.Out;
    private readonly WorkbenchForm _form;
    /// <summary>
    /// Parsed messages in arrival order. _seen counts the output lines already parsed, so each line
    /// is parsed once.
    /// </summary>
    private readonly List<JsonElement> _messages = new();
    /// <summary>
    /// Request ids start at 1 per test and match replies to requests.
    /// </summary>
    private int _nextId;
    private int _seen;

    public WorkbenchBridgeTests()
    {
        // Points the window store at a temp file instead of the default location.
        Environment.SetEnvironmentVariable("LANSARIA_WINDOW_STORE", Path.Combine(Path.GetTempPath(), "lansaria-tests", "window.json"));
        var module = new DeviceSim.Module(8, [0, 50000], null, null);
        var session = new WorkbenchSession(
            _ => new ScriptedTransport(frame =>
            {
                // Requests can come from the form's jobs and from its polling, so the lock
                // serializes the module's Serve calls.
                lock (module) return module.Serve(ModbusFrames.ParseRequest(frame));
            }),
            port => port == "SIM" ? new PortProbeResult(port, PortAvailability.Available, "") : SerialPortProbe.Probe(port));
        // Input and output are redirected before the form exists, so its first read and first
        // write already use the test's reader and writer.
        Console.SetIn(_input);
        _page = TextWriter.Synchronized(_output);
        Console.SetOut(_page);
        // The window lives on the one message-loop thread the WinForms tests share.
        _form = (WorkbenchForm)MainFormTests.Ui.Invoke(new Func<WorkbenchForm>(() =>
        {
            // Created on the UI thread and shown, so the form starts reading requests.
            var form = new WorkbenchForm(session);
            form.Show();
            return form;
        }));
    }

    public void Dispose()
    {
        // End of input is the page going away: the stand-in closes the form, which disconnects.
        _input.Lines.Add(null);
        // Waits up to 10 s for the form to dispose before restoring the console, so its last
        // writes still land in _output.
        Pump(() => _form.IsDisposed, 10000);
        Console.SetIn(_savedIn);
        Console.SetOut(_savedOut);
    }

    [Fact]
    public void ConnectionJobs()
    {
        // Listing ports needs no connection.
        Assert.Equal("OK", Ask("ports.list").GetProperty("code").GetString());
        Assert.Equal("PORT_MISSING", Ask("device.connect", """{"port":"/tmp/no-such-port","baudRate":115200,"format":0,"station":1}""").GetProperty("code").GetString());
        var connected = Data(Ask("device.connect", Connect));
        Assert.True(connected.GetProperty("connected").GetBoolean());
        Assert.Equal("MS-8WT", connected.GetProperty("identity").GetProperty("modelName").GetString());
        // A repeated connect with the same settings is still answered OK, with a message text the
        // test checks.
        Assert.Contains("会话保持", Ask("device.connect", Connect).GetProperty("messageZh").GetString());
        Assert.Equal(8, Data(Ask("device.identity")).GetProperty("channelStatus").GetArrayLength());
        Assert.Equal("LANSARIA.Configurator", Data(Ask("app.info")).GetProperty("name").GetString());
        // An unknown type is answered with code UNKNOWN, not dropped.
        Assert.Equal("UNKNOWN", Ask("no.such.type").GetProperty("code").GetString());
        Assert.False(Data(Ask("device.disconnect")).GetProperty("connected").GetBoolean());
        Assert.False(Data(Ask("device.state")).GetProperty("connected").GetBoolean());
        // While connected, the form pushed at least one state event showing a connection.
        Assert.Contains(Events("state"), state => state.GetProperty("connected").GetBoolean());
    }

    [Fact]
    public void ParameterJobs()
    {
        Data(Ask("device.connect", Connect));
        // The connect cached every channel's parameters: fields left out keep the module's values.
        var partial = Data(Ask("params.write", """{"channel":2,"average":30}"""));
        // The partial write changes only the average; rated load keeps the module's 100000 from
        // the cache.
        Assert.Equal((30, 100000), (partial.GetProperty("average").GetInt32(), partial.GetProperty("ratedLoad").GetInt32()));
        Assert.Equal(100000, Data(Ask("params.read", """{"channel":1}""")).GetProperty("parameters").GetProperty("ratedLoad").GetInt32());
        var written = Data(Ask("params.write", """{"channel":1,"unit":1,"decimals":2,"division":10,"ratedLoad":100000,"referenceWeight":50000,"sensitivity":2000,"average":20,"secondOrderTauMs":50,"stableRange":100,"stableTime":500,"trackingEnabled":false,"trackingRange":5,"creepTracking":false,"creepRange":50,"creepCount":5,"enabled":true,"presetTare":0,"correctionCoefficient":1000,"channelRate":0}"""));
        Assert.Equal(20, written.GetProperty("average").GetInt32());
        // The full write differs from the module's current values in exactly one field.
        Assert.Equal(1, written.GetProperty("changedFields").GetArrayLength());
        // Decimals of 9 are rejected as PARAM_INVALID before anything is written.
        Assert.Equal("PARAM_INVALID", Ask("params.write", """{"channel":1,"decimals":9}""").GetProperty("code").GetString());
        // The expected 10000 divisions equal the rated load 100000 divided by the division 10
        // written above.
        Assert.Equal(10000, Data(Ask("params.sanity", """{"channel":1,"peakToPeak":30}""")).GetProperty("divisions").GetInt32());
        Assert.Equal(1234, Data(Ask("tare.preset", """{"channel":1,"raw":1234}""")).GetProperty("tareRaw").GetInt32());
        // The preset tare set by the previous job survives a later partial write, so it is in the
        // cached parameters.
        Assert.Equal(1234, Data(Ask("params.write", """{"channel":1,"average":31}""")).GetProperty("presetTare").GetInt32());
    }

    [Fact]
    public void ActionAndCalibrationJobs()
    {
        Data(Ask("device.connect", Connect));
        // Action 3 on channel 1 must be acknowledged by the module.
        Assert.True(Data(Ask("action.run", """{"channel":1,"action":3}""")).GetProperty("acknowledged").GetBoolean());
        // Both entries of the batch must succeed, and action 9 rejects the whole batch as invalid.
        Assert.Equal(2, Data(Ask("action.runBatch", """{"actions":[4,4]}""")).GetProperty("successCount").GetInt32());
        Assert.Equal("PARAM_INVALID", Ask("action.runBatch", """{"actions":[9]}""").GetProperty("code").GetString());
        Assert.True(Data(Ask("calibration.precheck", """{"channel":1}""")).GetProperty("allowed").GetBoolean());
        // The live gross of channel 1 matches the 50000 given to the module.
        Assert.Equal(50000, Data(Ask("calibration.live", """{"channel":1}""")).GetProperty("gross").GetInt32());
    }

    [Fact]
    public void SaveJobs()
    {
        Data(Ask("device.connect", Connect));
        // A zero calibration is saved by the module itself; the retry rewrites channel 0 and waits again.
        Assert.True(Data(Ask("action.run", """{"channel":0,"action":1}""")).GetProperty("autoSaved").GetBoolean());
        // After the zero calibration saved itself, the retry, a full save and the status query
        // must all report status 2.
        Assert.Equal(2, Data(Ask("save.retryAuto", """{"channel":0}""")).GetProperty("status").GetInt32());
        Assert.Equal(2, Data(Ask("save.start")).GetProperty("status").GetInt32());
        Assert.Equal(2, Data(Ask("save.status")).GetProperty("status").GetInt32());
        // After save.all no channel is left in the unsaved mask.
        Assert.Equal(0, Data(Ask("save.all")).GetProperty("unsavedMask").GetInt32());
    }

    [Fact]
    public void CommunicationAndFactoryJobs()
    {
        Data(Ask("device.connect", Connect));
        Assert.Equal(4, Data(Ask("comm.read")).GetProperty("current").GetProperty("baudCode").GetInt32());
        // Applying the module's current settings ends with the outcome name "Saved".
        Assert.Equal("Saved", Data(Ask("comm.apply", """{"station":1,"baudCode":4,"formatCode":0}""")).GetProperty("outcomeName").GetString());
        // The defaults the reset restores (2 decimals) rescale the pushed weights.
        Data(Ask("params.write", """{"channel":1,"decimals":3}"""));
        // All 8 channels must report a successful reset.
        Assert.Equal(8, Data(Ask("factory.reset")).GetProperty("successChannelCount").GetInt32());
        var before = Events("realtime").Count;
        // Waits for a realtime push after the reset. Gross 50000 at the restored 2 decimals shows
        // as "500.00 g".
        Pump(() => Events("realtime").Count > before, 5000);
        Assert.Equal("500.00 g", Events("realtime").Last().GetProperty("channels")[1].GetProperty("netDisplay").GetString());
    }

    [Fact]
    public void DiagnosticsSamplingAndRealtimeJobs()
    {
        Data(Ask("device.connect", Connect));
        Assert.Equal(1, Data(Ask("diagnostics.read", """{"channel":1}""")).GetProperty("channel").GetInt32());
        // Diagnostics for all channels return one item per channel, 8 in all.
        Assert.Equal(8, Data(Ask("diagnostics.readAll")).GetProperty("items").GetArrayLength());
        Assert.True(Data(Ask("service.read", """{"channel":1}""")).GetProperty("supported").GetBoolean());
        Assert.Equal(2, Data(Ask("sampling.read")).GetProperty("samplingRate").GetProperty("code").GetInt32());
        // The sampling write reports the code read back after writing, which must equal the one
        // written.
        Assert.Equal(1, Data(Ask("sampling.write", """{"code":1}""")).GetProperty("readbackCode").GetInt32());
        var channels = Data(Ask("realtime.readOnce")).GetProperty("channels");
        // A single read returns the same gross 50000 for channel 1.
        Assert.Equal(50000, channels[1].GetProperty("gross").GetInt32());
    }

    [Fact]
    public void BusPageAndPushedRealtime()
    {
        Data(Ask("device.connect", Connect));
        // The override is echoed back in milliseconds.
        Assert.Equal(300, Data(Ask("bus.timeoutOverride", """{"timeoutMs":300}""")).GetProperty("timeoutOverrideMs").GetInt32());
        // Leaving the monitor page pauses polling.
        Assert.True(Data(Ask("page.changed", """{"page":"parameters"}""")).GetProperty("monitoringPaused").GetBoolean());
        var paused = Data(Ask("bus.metrics")).GetProperty("pollTransactions").GetInt64();
        Thread.Sleep(400);
        // An unchanged poll transaction count over 400 ms shows that nothing was polled while
        // paused.
        Assert.Equal(paused, Data(Ask("bus.metrics")).GetProperty("pollTransactions").GetInt64());
        // Returning to the monitor page brings the poll task back.
        Assert.True(Data(Ask("page.changed", """{"page":"monitor"}""")).GetProperty("pollTaskAlive").GetBoolean());
        var before = Events("realtime").Count;
        // Waits up to 5 s for a new push, then checks that it carries all 8 channels.
        Pump(() => Events("realtime").Count > before, 5000);
        var pushed = Events("realtime").Last().GetProperty("channels");
        Assert.Equal(8, pushed.GetArrayLength());
        Assert.Equal("500.00 g", pushed[1].GetProperty("netDisplay").GetString());
    }

    [Fact]
    public void RecordingJobs()
    {
        // Before any connect, export is answered with code UNKNOWN.
        Assert.Equal("UNKNOWN", Ask("recording.export").GetProperty("code").GetString());
        Data(Ask("device.connect", Connect));
        Assert.True(Data(Ask("recording.start")).GetProperty("recording").GetProperty("recording").GetBoolean());
        Assert.True(Data(Ask("recording.status")).GetProperty("recording").GetProperty("recording").GetBoolean());
        // Gives the recorder time to collect rows from polling before it stops.
        Thread.Sleep(500);
        var stopped = Data(Ask("recording.stop")).GetProperty("recording");
        Assert.False(stopped.GetProperty("recording").GetBoolean());
        Assert.True(stopped.GetProperty("rows").GetInt32() > 0);
    }

    /// <summary>Sends one request as the page would and returns the reply's payload.</summary>
    private JsonElement Ask(string type, string payload = "{}")
    {
        // Ids grow per test, so a reply is matched only to its own request.
        var id = ++_nextId;
        // The $$ raw string keeps single braces literal, so the payload's JSON is embedded
        // unchanged.
        _input.Lines.Add($$"""{"id":{{id}},"type":"{{type}}","payload":{{payload}}}""");
        JsonElement reply = default;
        // Assigns the match inside the condition. A default JsonElement is Undefined, so the loop
        // runs until the reply appears or 30 s pass.
        Pump(() => (reply = Replies().FirstOrDefault(m => m.GetProperty("id").GetInt32() == id)).ValueKind != JsonValueKind.Undefined, 30000);
        // A timed-out wait leaves reply at its default, and the assertion names the request type.
        Assert.True(reply.ValueKind == JsonValueKind.Object, $"no reply to {type}");
        return reply.GetProperty("payload");
    }

    /// <summary>
    /// Asserts the OK code first, so a failed job stops the test here with its code instead of at a
    /// missing data property.
    /// </summary>
    private static JsonElement Data(JsonElement payload)
    {
        Assert.Equal("OK", payload.GetProperty("code").GetString());
        return payload.GetProperty("data");
    }

    private IEnumerable<JsonElement> Replies() => Read().Where(m => m.GetProperty("kind").GetString() == "reply");

    private List<JsonElement> Events(string name) => Read()
        .Where(m => m.GetProperty("kind").GetString() == "event" && m.GetProperty("event").GetString() == name)
        .Select(m => m.GetProperty("payload")).ToList();

    /// <summary>Everything the form has posted so far, one JSON message per line.</summary>
    private List<JsonElement> Read()
    {
        string text;
        // Takes a snapshot under the same lock the synchronized writer uses, so the text is not
        // read while the form is writing.
        lock (_page) text = _output.ToString();
        var lines = text.Split('\n');
        // The last split element is an unfinished line, or empty after a trailing newline, so it
        // is left for a later call.
        for (; _seen < lines.Length - 1; _seen++)
        {
            using var document = JsonDocument.Parse(lines[_seen]);
            // Cloned because the document is disposed at the end of each pass.
            _messages.Add(document.RootElement.Clone());
        }
        return _messages;
    }

    /// <summary>Waits, while the window's thread runs its loop, until the condition holds or the time is up.</summary>
    private static void Pump(Func<bool> done, int timeoutMs)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // Returns silently when time runs out. Callers check the condition themselves afterward.
        while (!done() && DateTime.UtcNow < deadline)
        {
            // Sleeps briefly and checks again.
            Thread.Sleep(10);
        }
    }

    /// <summary>Standard input for the stand-in: lines a test adds, null for the end.</summary>
    private sealed class PageInput : TextReader
    {
        /// <summary>
        /// Blocking, so the form's read waits until a test adds a line.
        /// </summary>
        public readonly BlockingCollection<string?> Lines = new();

        public override string? ReadLine() => Lines.Take();
    }
}
