/*
 * STAND-IN for the weighing module, not the product: serves one simulated module (Module.cs) on
 * the device end of a virtual serial line (a socat pty), with the project's own Modbus RTU codec
 * from src/Protocol. A frame ends when its length, known from the function code, is reached, or at
 * a silence gap. Frames for another station, and frames with a bad CRC, get no reply.
 *
 *   mono DeviceSim.exe --port /tmp/ttyV1 [--station 1] [--channels 8] [--load 0,50000,...]
 *                      [--state FILE] [--verbose]
 */
using System.Collections.Concurrent;
using LANSARIA.Protocol;

namespace DeviceSim;

static class Program
{
    const int GapMs = 20;          // silence that ends an incomplete frame
    const int ReplyDelayMs = 3;    // turnaround before answering (the program expects more than 2 ms)

    static int Main(string[] args)
    {
        string? port = null, state = null;
        int? station = null;
        var channels = 8;
        int[] loads = [0];
        var verbose = false;
        try
        {
            for (var i = 0; i < args.Length; i++)
            {
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value");
                switch (args[i])
                {
                    case "--port": port = Next(); break;
                    case "--station": station = int.Parse(Next()); break;
                    case "--channels": channels = int.Parse(Next()); break;
                    case "--load": loads = Next().Split(',').Select(int.Parse).ToArray(); break;
                    case "--state": state = Next(); break;
                    case "--verbose": verbose = true; break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            if (port is null) throw new ArgumentException("--port is required");
            if (station is < 1 or > 247) throw new ArgumentException("--station must be 1..247");
            if (channels is not (1 or 2 or 4 or 6 or 8)) throw new ArgumentException("--channels must be 1, 2, 4, 6 or 8");
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
        {
            Console.Error.WriteLine("DeviceSim: " + ex.Message);
            Console.Error.WriteLine("usage: DeviceSim --port PTY [--station N] [--channels 1|2|4|6|8] [--load W[,W...]] [--state FILE] [--verbose]");
            return 2;
        }

        var module = new Module(channels, loads, station, state);
        // Two unbuffered streams on the pty: a buffered read-write FileStream gave stale bytes.
        using var input = new FileStream(port, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        using var output = new FileStream(port, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
        var bytes = new BlockingCollection<int>();
        new Thread(() =>
        {
            var buffer = new byte[256];
            try
            {
                int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    for (var k = 0; k < n; k++) bytes.Add(buffer[k]);
            }
            catch (IOException) { }
            bytes.Add(-1);
        }) { IsBackground = true }.Start();

        Console.WriteLine($"DeviceSim (stand-in weighing module): {port}, {channels} channels, {module.CommText}, " +
                          $"loads {string.Join(",", loads)}{(state is null ? "" : ", state " + state)}");
        var frame = new List<byte>();
        while (true)
        {
            if (!bytes.TryTake(out var b, frame.Count == 0 ? 50 : GapMs))
            {
                module.Tick();
                if (frame.Count > 0) Handle(frame.ToArray(), gap: true);
                frame.Clear();
                continue;
            }
            if (b < 0) break;
            frame.Add((byte)b);
            if (frame.Count >= ExpectedLength(frame))
            {
                Handle(frame.ToArray(), gap: false);
                frame.Clear();
            }
        }
        Console.WriteLine("DeviceSim: serial line closed");
        return 0;

        void Handle(byte[] request, bool gap)
        {
            byte[]? reply = null;
            if (request[0] != module.Station)
            {
                // Another station's frame (or a broadcast): stay silent.
            }
            else if (gap && request.Length >= 4 && request[1] is not (3 or 6 or 0x10) && ModbusCrc.Compute(request.AsSpan(0, request.Length - 2)) ==
                     (request[^2] | request[^1] << 8))
            {
                reply = ModbusFrames.BuildExceptionResponse(request[0], request[1], 1);   // unknown function
            }
            else
            {
                try
                {
                    reply = module.Serve(ModbusFrames.ParseRequest(request));
                }
                catch (ModbusProtocolException)
                {
                    module.FrameErrors++;               // bad CRC or malformed: no reply
                }
            }
            if (verbose)
                Console.WriteLine($"RX {Hex(request)}  TX {(reply is null ? "-" : Hex(reply))}");
            if (reply is null) return;
            Thread.Sleep(ReplyDelayMs);
            output.Write(reply, 0, reply.Length);
            output.Flush();
        }
    }

    /// <summary>Length of a request frame from its function code; int.MaxValue = wait for the gap.</summary>
    static int ExpectedLength(List<byte> f)
    {
        if (f.Count < 2) return int.MaxValue;
        return f[1] switch
        {
            ModbusFrames.FunctionReadHoldingRegisters or ModbusFrames.FunctionWriteSingleRegister => 8,
            ModbusFrames.FunctionWriteMultipleRegisters => f.Count < 7 ? 7 : 9 + f[6],
            _ => f.Count >= 256 ? f.Count : int.MaxValue,
        };
    }

    static string Hex(byte[] data) => BitConverter.ToString(data).Replace('-', ' ');
}
