/*
 * Starts the device stand-in (stubs/start-device.sh) once for the tests that talk to it over the
 * virtual serial line, in a run folder of its own, with a fresh state file.
 */
using System.Diagnostics;
using Xunit;

namespace LANSARIA.Tests;

public sealed class DeviceFixture : IDisposable
{
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    private readonly string _run = Path.Combine(Path.GetTempPath(), "devicesim-tests-" + Process.GetCurrentProcess().Id);

    public DeviceFixture()
    {
        Directory.CreateDirectory(_run);
        Script(Start);
    }

    /// <summary>The stand-in's options: eight channels, CH0 empty, the others loaded.</summary>
    internal const string Start = "--channels 8 --load 0,50000";

    public string Port => Path.Combine(_run, "ttyV0");

    public void Dispose() => Script("stop");

    internal void Script(string arguments)
    {
        var start = new ProcessStartInfo("bash", $"{Path.Combine(Root, "stubs/start-device.sh")} {arguments}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.EnvironmentVariables["DEVICESIM_RUN"] = _run;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException("start-device.sh: " + output);
    }

    /// <summary>
    /// Runs the program as the command line would, and returns its exit code and output. Its
    /// standard input stays open until it ends: the WebView2 stand-in closes the window at its end.
    /// </summary>
    public static (int Code, string Output) RunProgram(params string[] args) => RunProgram(null, args);

    /// <summary>As above, but the program's input ends after the given time: the page goes away.</summary>
    public static (int Code, string Output) RunProgram(TimeSpan? closeInputAfter, params string[] args)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "LANSARIA.Configurator.exe");
        var start = new ProcessStartInfo("mono", $"\"{exe}\" {string.Join(" ", args)}")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        using var process = Process.Start(start)!;
        if (closeInputAfter is { } after) _ = Task.Delay(after).ContinueWith(_ => process.StandardInput.Close());
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }
}

[CollectionDefinition("device")]
public sealed class DeviceCollection : ICollectionFixture<DeviceFixture>;
