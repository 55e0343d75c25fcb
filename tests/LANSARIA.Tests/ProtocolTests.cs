/*
 * Tests the Modbus RTU framing and the device wrapper without hardware. ModbusFrames builds and
 * parses frames directly. The ModbusDevice tests plug in a ScriptedTransport whose callback turns
 * each request frame into a scripted reply, or null for silence. TransportMetrics counters are
 * read before and after an action, and the difference is checked rather than the absolute value.
 */
using LANSARIA.Core;
using LANSARIA.Protocol;
using LANSARIA.Transport;
using Xunit;

namespace LANSARIA.Tests;

public class ProtocolTests
{
    [Fact]
    public void ReadRequestCarriesModbusCrcLowByteFirstAndParsesBack()
    {
        // Station 1, function 3, start 0, count 10. The last two bytes are the CRC, low byte
        // first.
        var frame = ModbusFrames.BuildReadRequest(1, 0x0000, 0x000A);
        Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A, 0xC5, 0xCD }, frame);

        // A write-multiple request must keep its station, function and both values through
        // building and parsing.
        var request = ModbusFrames.ParseRequest(ModbusFrames.BuildWriteMultipleRequest(7, 0x0074, new ushort[] { 1, 0xBEEF }));
        Assert.Equal((byte)7, request.Station);
        Assert.Equal(ModbusFrames.FunctionWriteMultipleRegisters, request.Function);
        Assert.Equal(new ushort[] { 1, 0xBEEF }, request.Values);
    }

    [Fact]
    public void BadCrcAndExceptionRepliesAreRejected()
    {
        var request = ModbusFrames.BuildReadRequest(1, 0, 2);
        var reply = ModbusFrames.BuildReadResponse(1, new ushort[] { 0x5754, 0x0801 });
        // Flipping every bit of the last byte breaks the CRC, so parsing must throw a protocol
        // error instead of returning words.
        reply[^1] ^= 0xFF;
        Assert.Throws<ModbusProtocolException>(() => ModbusFrames.ParseReadResponse(request, reply));

        // A well-formed exception reply is a separate failure: it surfaces as ModbusException
        // carrying the device's code.
        var exception = ModbusFrames.BuildExceptionResponse(1, ModbusFrames.FunctionReadHoldingRegisters, 2);
        Assert.Equal((byte)2, Assert.Throws<ModbusException>(() => ModbusFrames.ParseReadResponse(request, exception)).Code);
    }

    [Fact]
    public void RegisterModelLoadsFromTheEmbeddedResource()
    {
        // The map loaded from the resource must hold 612 entries, and channel 0's action register
        // must be found by its address.
        Assert.Equal(612, RegisterMap.Default.Count);
        Assert.EndsWith("0 动作命令", RegisterMap.Default.Find(RegisterMap.ActionAddress(0))!.Name);
    }

    private static ModbusDevice Device(Func<byte[], byte[]?> reply)
    {
        // The factory ignores its argument and hands back a scripted transport. The device is
        // opened before it is returned, so tests can read at once.
        var device = new ModbusDevice(new SerialPortSettings("TEST", 115200, SerialFormat.EightNoneOne, 1), _ => new ScriptedTransport(reply));
        device.Open();
        return device;
    }

    [Fact]
    public void DeviceReadsWordsAndReportsTimeoutMisalignmentAndExceptionReplies()
    {
        using var good = Device(_ => ModbusFrames.BuildReadResponse(1, new ushort[] { 0x5754, 0x0801 }));
        Assert.Equal(new ushort[] { 0x5754, 0x0801 }, good.Read(0, 2, CancellationToken.None));

        var timeoutsBefore = TransportMetrics.TimeoutTransactionTotal;
        using var silent = Device(_ => null);
        // Shortens the wait to 60 ms so the silent device times out quickly.
        silent.TimeoutOverrideMs = 60;
        Assert.Throws<ModbusTimeoutException>(() => silent.Read(0, 2, CancellationToken.None));
        Assert.True(TransportMetrics.TimeoutTransactionTotal > timeoutsBefore);

        // A write-single reply to a read request is reported as misaligned, carrying the function
        // actually received.
        using var misaligned = Device(_ => ModbusFrames.BuildWriteSingleResponse(1, 0, 0));
        var error = Assert.Throws<ModbusResponseMisalignedException>(() => misaligned.Read(0, 2, CancellationToken.None));
        Assert.Equal(ModbusFrames.FunctionWriteSingleRegister, error.ReceivedFunction);

        // Echoes the request's function byte, so any request is refused with code 2.
        using var refusing = Device(request => ModbusFrames.BuildExceptionResponse(1, request[1], 2));
        Assert.Equal((byte)2, Assert.Throws<ModbusException>(() => refusing.WriteSingle(0x26, 7, CancellationToken.None)).Code);
    }

    [Fact]
    public void LateBytesAreDroppedBeforeTheNextRequest()
    {
        var calls = 0;
        // The first reply comes with a stray tail, as a late answer to an earlier request would.
        using var device = Device(_ => ++calls == 1
            ? [.. ModbusFrames.BuildReadResponse(1, new ushort[] { 1 }), 0x01, 0x03]
            : ModbusFrames.BuildReadResponse(1, new ushort[] { 2 }));
        var before = TransportMetrics.LateDiscardedBytes;
        Assert.Equal(new ushort[] { 1 }, device.Read(0, 1, CancellationToken.None));
        Assert.Equal(new ushort[] { 2 }, device.Read(0, 1, CancellationToken.None));
        // The two stray bytes must be discarded before the second request, so the second read gets
        // its own reply and the counter rises by exactly 2.
        Assert.Equal(2, TransportMetrics.LateDiscardedBytes - before);
    }
}
