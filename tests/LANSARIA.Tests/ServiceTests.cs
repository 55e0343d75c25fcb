/*
 * Exercises the core services against RegisterLink, an in-memory register array. Its AfterWrite
 * hook lets a test play the module's reaction to each write. Each test seeds registers, calls one
 * service and checks the failure or outcome it reports. The last test covers the recorder's
 * unexported-data flag.
 */
using LANSARIA.Core;
using LANSARIA.Protocol;
using Xunit;

namespace LANSARIA.Tests;

public class ServiceTests
{
    [Fact]
    public void ParameterWriteWhoseReadBackDiffersIsNotConfirmed()
    {
        var link = new RegisterLink();
        var block = RegisterMap.ChannelParameterBase(0);
        // Seeds the block with the encoded defaults, so every other register of the read-back
        // agrees with what is written.
        ChannelParameters.Default.EncodeParameterBlock().CopyTo(link.Registers, block);
        // The module keeps the old rated load whatever is written.
        var kept = link.Registers[block + 3];
        // Only a write starting at the block restores the kept word, so the write's read-back sees
        // the old rated load.
        link.AfterWrite = (start, _) => { if (start == block) link.Registers[block + 3] = kept; };

        // The target differs from the defaults only in rated load, so that register alone
        // mismatches and WriteParameters must throw IOException.
        var target = ChannelParameters.Default with { RatedLoad = ChannelParameters.Default.RatedLoad + 1 };
        Assert.Throws<IOException>(() => new ChannelService(link, 1).WriteParameters(0, target, CancellationToken.None));
    }

    [Fact]
    public void ActionThatEndsInStatusThreeFailsWithTheDeviceError()
    {
        var link = new RegisterLink();
        var status = RegisterMap.OperationStatusAddress(0);
        // Plays the module finishing an action on channel 0 with status 3 and error 7. It echoes
        // the action code and increments the following word.
        link.AfterWrite = (start, values) =>
        {
            if (start != RegisterMap.ActionAddress(0)) return;
            link.Registers[status] = 3;
            link.Registers[status + 1] = 7;
            link.Registers[status + 2] = values[0];
            link.Registers[status + 3]++;
        };

        var error = Assert.Throws<ChannelActionException>(() => new ActionService(link, 1).Execute(0, ChannelAction.SpanCalibration, CancellationToken.None));
        Assert.Contains(DeviceErrorText.Describe(7), error.Message);
    }

    [Fact]
    public void SaveThatFailsReportsTheStorageError()
    {
        var link = new RegisterLink();
        // Save status 3 and error 11 are already present, so SaveAll must put that error's text in
        // its exception.
        link.Registers[RegisterMap.AddressSaveStatus] = 3;
        link.Registers[RegisterMap.AddressSaveError] = 11;
        var error = Assert.Throws<ChannelActionException>(() => new SaveService(link).SaveAll(CancellationToken.None));
        Assert.Contains(DeviceErrorText.Describe(11), error.Message);
    }

    [Fact]
    public void CommunicationApplyWhileAnEarlierSaveRunsIsBusyAndStagesNothing()
    {
        var link = new RegisterLink();
        link.Registers[0x0014] = 1;
        var result = new CommunicationService(link, 1, 200, 50).Apply(new ModbusCommSettings(2, 4, 0), CancellationToken.None);
        Assert.Equal(CommApplyOutcome.Busy, result.Outcome);
        // Register 0x0010 stays zero, showing that a busy apply writes nothing.
        Assert.Equal(0, link.Registers[0x0010]);
    }

    [Fact]
    public void RowsRecordedAfterAnExportStayUnexported()
    {
        var recorder = new SessionRecorder();
        var row = new RecordRow(1, DateTimeOffset.Now, 1, 0, "g", "0.00", "0.00", "0.00", 0, true, 0, 1);
        recorder.TryStart(out _);
        recorder.Append(row);
        var path = Path.GetTempFileName();
        // Exporting clears the unexported flag, and a later append sets it again.
        recorder.ExportToCsv(path);
        File.Delete(path);
        Assert.False(recorder.HasUnexportedData);
        recorder.Append(row);
        Assert.True(recorder.HasUnexportedData);
    }
}
