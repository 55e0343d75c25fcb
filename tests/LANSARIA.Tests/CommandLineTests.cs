using Xunit;

namespace LANSARIA.Tests;

[Collection("device")]
public class CommandLineTests(DeviceFixture device)
{
    [Fact]
    public void ActionRunsOnTheModuleAndARefusedCommandIsABadArgument()
    {
        // The fixture loads every channel but CH0, so command 3 on CH1 is expected to succeed with
        // exit code 0.
        var (code, output) = DeviceFixture.RunProgram("--action", "--port", device.Port, "--station", "1", "--channel", "1", "--command", "3");
        Assert.Equal(0, code);
        Assert.Contains("结论：成功", output);

        // A span calibration with no load on the channel is refused by the module itself.
        (code, output) = DeviceFixture.RunProgram("--action", "--port", device.Port, "--station", "1", "--channel", "0", "--command", "2");
        // Exit code 1 marks a command the module refused, unlike the 2 expected below for a
        // command number or an option list the program rejects itself.
        Assert.Equal(1, code);
        Assert.Contains("量程标定失败", output);

        Assert.Equal(2, DeviceFixture.RunProgram("--action", "--port", device.Port, "--station", "1", "--channel", "0", "--command", "7").Code);
        Assert.Equal(2, DeviceFixture.RunProgram("--action").Code);
    }

    [Fact]
    public void SetParamsWritesValuesTheModuleThenHoldsAndRefusesAnInvalidOne()
    {
        var (code, output) = DeviceFixture.RunProgram("--set-params", "--port", device.Port, "--station", "1", "--channel", "2", "--rated", "150000", "--average", "12");
        Assert.Equal(0, code);
        Assert.DoesNotContain("[FAIL]", output);

        // A second run that asks for the same values finds nothing to change.
        (code, output) = DeviceFixture.RunProgram("--set-params", "--port", device.Port, "--station", "1", "--channel", "2", "--rated", "150000");
        Assert.Equal(0, code);
        // This run has no --average, yet N=12 is printed, so the value shown is the one the module
        // kept from the first run.
        Assert.Contains("额定=150000", output);
        Assert.Contains("N=12", output);

        (code, output) = DeviceFixture.RunProgram("--set-params", "--port", device.Port, "--station", "1", "--channel", "2", "--coefficient", "1600");
        // Exit code 2 and the "not written" text show the invalid coefficient is refused before
        // anything is sent.
        Assert.Equal(2, code);
        Assert.Contains("参数非法，未写入", output);
    }

    [Fact]
    public void FactoryResetRestoresEveryChannelAndAMissingPortFails()
    {
        var (code, output) = DeviceFixture.RunProgram("--factory-reset", "--port", device.Port, "--station", "1");
        Assert.Equal(0, code);
        Assert.Equal(8, output.Split('\n').Count(line => line.Contains("[PASS] CH")));

        (code, output) = DeviceFixture.RunProgram("--factory-reset", "--port", "/dev/ttyNONE", "--station", "1");
        Assert.Equal(1, code);
        Assert.Contains("不存在或已拔出", output);
    }
}
