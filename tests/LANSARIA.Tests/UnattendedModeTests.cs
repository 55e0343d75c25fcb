/*
 * The workbench's unattended modes run as the command line starts them, each to its own end under
 * the test run's X display. The WebView2 stand-in runs no script, so every page probe and the
 * device check's connect through the page are reported as failures by the program itself.
 */
using Xunit;

namespace LANSARIA.Tests;

[Collection("device")]
public class UnattendedModeTests
{
    private readonly DeviceFixture _device;
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "lansaria-unattended-" + Guid.NewGuid().ToString("N"));

    public UnattendedModeTests(DeviceFixture device)
    {
        _device = device;
        Environment.SetEnvironmentVariable("LANSARIA_WINDOW_STORE", Path.Combine(_folder, "window.json"));
    }

    [Fact]
    public void UiSelfTestWritesItsLogBesideTheScreenshotFolderAndExitsWithFour()
    {
        var (code, _) = DeviceFixture.RunProgram("--ui-selftest", Path.Combine(_folder, "screens"));
        Assert.Equal(4, code);
        var summary = File.ReadAllLines(Path.Combine(_folder, "ui-selftest.log")).Last();
        Assert.Matches("^---- 截图 [0-9]+ 张；语言断言 PASS [0-9]+，FAIL [1-9][0-9]* ----$", summary);
        Assert.True(File.Exists(Path.Combine(_folder, "screens", "ui-dark-zh-monitor.png")));
    }

    [Fact]
    public void DeviceCheckWritesItsReportAndExitsNonZeroOnAFailedCheck()
    {
        var report = Path.Combine(_folder, "report.txt");
        var (code, _) = DeviceFixture.RunProgram("--device-check", "--port", _device.Port, "--step", "hold", "--hold", "1", "--report", report);
        Assert.Equal(1, code);
        var lines = File.ReadAllLines(report);
        Assert.Contains("[FAIL] HoldAndDisconnect 检测异常：TimeoutException", lines[1]);
        Assert.Equal("---- 设备检测 HoldAndDisconnect：FAIL 1 ----", lines.Last());

        Assert.Equal(2, DeviceFixture.RunProgram("--device-check", "--step", "nope").Code);

        // The window closes mid-check: no report, and not the exit code of a check that passed.
        var cut = Path.Combine(_folder, "cut.txt");
        Assert.Equal(1, DeviceFixture.RunProgram(TimeSpan.FromSeconds(5), "--device-check", "--port", _device.Port, "--step", "hold", "--hold", "30", "--report", cut).Code);
        Assert.False(File.Exists(cut));
    }
}
