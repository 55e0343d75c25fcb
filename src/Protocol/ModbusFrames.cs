/*
 * Builds Modbus RTU request and reply frames for holding-register reads (0x03), single writes
 * (0x06) and multiple writes (0x10), and checks received frames against the request that produced
 * them. Every builder lays out its body big-endian and passes it to Seal, which appends the CRC.
 * Every parser runs its checks in a fixed order, so each check can rely on the ones before it:
 * length, then CRC via EnsureFrame, then station, then exception replies via ThrowIfException,
 * then function code and payload. Protocol faults surface as ModbusProtocolException, device error
 * replies as ModbusException, and bad arguments as ArgumentOutOfRangeException.
 */
using System.Buffers.Binary;

namespace LANSARIA.Protocol;

public static class ModbusFrames
{
    public const byte FunctionReadHoldingRegisters = 0x03;
    public const byte FunctionWriteSingleRegister = 0x06;
    public const byte FunctionWriteMultipleRegisters = 0x10;
    public const byte ExceptionFlag = 0x80;
    /// <summary>
    /// 125 words is the largest read whose reply fits the 256-byte limit: 3 header bytes + 250 data
    /// bytes + 2 CRC bytes = 255.
    /// </summary>
    public const int MaxReadCount = 125;
    /// <summary>
    /// 123 words keeps a 0x10 request within 256 bytes: 7 header bytes + 246 data bytes + 2 CRC
    /// bytes = 255.
    /// </summary>
    public const int MaxWriteCount = 123;
    /// <summary>
    /// Upper bound on a whole RTU frame, CRC included, checked by every parser before EnsureFrame.
    /// </summary>
    private const int MaxAduLength = 256;

    public static void ValidateStation(byte station)
    {
        // Accepts only unicast addresses 1–247, so 0 (broadcast) and 248–255 throw.
        if (station is < 1 or > 247)
        {
            throw new ArgumentOutOfRangeException(nameof(station), station, "站号必须在 1～247 之间");
        }
    }

    public static byte[] BuildReadRequest(byte station, ushort start, ushort count)
    {
        ValidateStation(station);
        ValidateRange(start, count, MaxReadCount, nameof(count));
        // Seal copies the body into a new array, so the stack buffer never escapes. Example:
        // station 1, start 0x0010, count 2 gives 01 03 00 10 00 02, and Seal returns 8 bytes with
        // the CRC added.
        Span<byte> frame = stackalloc byte[6];
        frame[0] = station;
        frame[1] = FunctionReadHoldingRegisters;
        BinaryPrimitives.WriteUInt16BigEndian(frame[2..], start);
        BinaryPrimitives.WriteUInt16BigEndian(frame[4..], count);
        return Seal(frame);
    }

    public static byte[] BuildWriteSingleRequest(byte station, ushort address, ushort value)
    {
        ValidateStation(station);
        // The value is not range-checked, because any 16-bit word is a valid single-register
        // write.
        Span<byte> frame = stackalloc byte[6];
        frame[0] = station;
        frame[1] = FunctionWriteSingleRegister;
        BinaryPrimitives.WriteUInt16BigEndian(frame[2..], address);
        BinaryPrimitives.WriteUInt16BigEndian(frame[4..], value);
        return Seal(frame);
    }

    public static byte[] BuildWriteSingleResponse(byte station, ushort address, ushort value)
    {
        // A 0x06 reply echoes the request byte for byte, so one builder serves both, and
        // ParseWriteSingleResponse relies on that echo.
        return BuildWriteSingleRequest(station, address, value);
    }

    public static byte[] BuildWriteMultipleRequest(byte station, ushort start, ReadOnlySpan<ushort> values)
    {
        ValidateStation(station);
        if (values.Length is < 1 or > MaxWriteCount)
        {
            throw new ArgumentOutOfRangeException(nameof(values), values.Length, $"一次写入 1～{MaxWriteCount} 个寄存器");
        }
        // By this point only the address-space check can still fail, e.g. start 65530 with 10
        // values reaches 65540.
        ValidateRange(start, values.Length, MaxWriteCount, nameof(values));
        // Layout is station, function, start (2), quantity (2), byte count (1), then the words, so
        // 3 values give 13 bytes before the CRC.
        var frame = new byte[7 + values.Length * 2];
        frame[0] = station;
        frame[1] = FunctionWriteMultipleRegisters;
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(2), start);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)values.Length);
        // The byte count fits in one byte because at most 123 words make 246 bytes.
        frame[6] = (byte)(values.Length * 2);
        for (var index = 0; index < values.Length; index++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(7 + index * 2), values[index]);
        }

        return Seal(frame);
    }

    public static byte[] BuildReadResponse(byte station, ReadOnlySpan<ushort> words)
    {
        ValidateStation(station);
        if (words.Length is < 1 or > MaxReadCount)
        {
            throw new ArgumentOutOfRangeException(nameof(words));
        }

        // 3 header bytes (station, function, byte count) plus two per word; 125 words give byte
        // count 250, which still fits frame[2].
        var frame = new byte[3 + words.Length * 2];
        frame[0] = station;
        frame[1] = FunctionReadHoldingRegisters;
        frame[2] = (byte)(words.Length * 2);
        for (var index = 0; index < words.Length; index++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(3 + index * 2), words[index]);
        }

        return Seal(frame);
    }

    public static byte[] BuildWriteResponse(byte station, ushort start, ushort count)
    {
        ValidateStation(station);
        // Echoes a 0x10 request's start and quantity, split high byte first by hand, giving the
        // 8-byte frame that ParseWriteResponse compares against a request prefix.
        return Seal([station, FunctionWriteMultipleRegisters, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count]);
    }

    public static byte[] BuildExceptionResponse(byte station, byte function, byte code)
    {
        ValidateStation(station);
        Span<byte> frame = stackalloc byte[3];
        frame[0] = station;
        // Setting the top bit marks an error reply, e.g. function 0x03 becomes 0x83. The frame is
        // always 5 bytes, the length ThrowIfException requires.
        frame[1] = (byte)(function | ExceptionFlag);
        frame[2] = code;
        return Seal(frame);
    }

    public static byte[] Seal(ReadOnlySpan<byte> body)
    {
        var frame = new byte[body.Length + 2];
        body.CopyTo(frame);
        var crc = ModbusCrc.Compute(body);
        // The CRC goes low byte first, the reverse of the big-endian data fields, and EnsureFrame
        // checks it in the same order.
        frame[^2] = (byte)crc;
        frame[^1] = (byte)(crc >> 8);
        return frame;
    }

    public static ushort[] ParseReadResponse(ReadOnlySpan<byte> request, ReadOnlySpan<byte> response)
    {
        // The request needs 8 bytes because its quantity is read from bytes 4–5. 5 bytes is the
        // shortest reply, an exception reply.
        if (request.Length < 8 || response.Length < 5 || response.Length > MaxAduLength)
        {
            throw new ModbusProtocolException($"应答长度不正确（请求 {request.Length} 字节，应答 {response.Length} 字节）");
        }
        EnsureFrame(response);
        if (response[0] != request[0])
        {
            throw new ModbusProtocolException($"应答站号 {response[0]} 与请求站号 {request[0]} 不匹配");
        }
        // Exception replies are handled before the function check, because their function byte has
        // 0x80 set and would otherwise be reported as a mismatch.
        ThrowIfException(request, response);
        if (response[1] != request[1] || request[1] != FunctionReadHoldingRegisters)
        {
            throw new ModbusProtocolException("应答功能码与请求不匹配");
        }

        var requestedCount = BinaryPrimitives.ReadUInt16BigEndian(request.Slice(4, 2));
        // Both the declared byte count and the real length must match the request, e.g. 2 words
        // need byte count 4 and a 9-byte reply (3 header + 4 data + 2 CRC).
        if (response[2] != requestedCount * 2 || response.Length != requestedCount * 2 + 5)
        {
            throw new ModbusProtocolException($"读取字数与应答不匹配：期望 {requestedCount} 个字，应答字节数 {response[2]}");
        }
        var words = new ushort[requestedCount];
        for (var index = 0; index < requestedCount; index++)
        {
            words[index] = BinaryPrimitives.ReadUInt16BigEndian(response[(3 + index * 2)..]);
        }

        return words;
    }

    public static void ParseWriteSingleResponse(ReadOnlySpan<byte> request, ReadOnlySpan<byte> response)
    {
        // The request must be exactly 8 bytes, since the reply is compared with it whole.
        if (request.Length != 8 || response.Length < 5 || response.Length > MaxAduLength)
        {
            throw new ModbusProtocolException($"应答长度不正确（请求 {request.Length} 字节，应答 {response.Length} 字节）");
        }
        EnsureFrame(response);
        if (response[0] != request[0])
        {
            throw new ModbusProtocolException($"应答站号 {response[0]} 与请求站号 {request[0]} 不匹配");
        }
        ThrowIfException(request, response);
        if (response[1] != request[1] || request[1] != FunctionWriteSingleRegister)
        {
            throw new ModbusProtocolException("应答功能码与请求不匹配");
        }
        // Comparing whole frames covers address, value and CRC together, because a valid 0x06
        // reply is an exact echo.
        if (response.Length != 8 || !response.SequenceEqual(request))
        {
            throw new ModbusProtocolException("单字写应答的地址或数值与请求不匹配");
        }
    }

    public static void ParseWriteResponse(ReadOnlySpan<byte> request, ReadOnlySpan<byte> response)
    {
        // A 0x10 request carries a byte-count field at offset 6 followed by data, so a frame under
        // 9 bytes cannot be one.
        if (request.Length < 9 || response.Length < 5 || response.Length > MaxAduLength)
        {
            throw new ModbusProtocolException($"应答长度不正确（请求 {request.Length} 字节，应答 {response.Length} 字节）");
        }
        EnsureFrame(response);
        if (response[0] != request[0])
        {
            throw new ModbusProtocolException($"应答站号 {response[0]} 与请求站号 {request[0]} 不匹配");
        }
        ThrowIfException(request, response);
        if (response[1] != request[1] || request[1] != FunctionWriteMultipleRegisters)
        {
            throw new ModbusProtocolException("应答功能码与请求不匹配");
        }
        // A 0x10 reply echoes only station, function, start and quantity (the first 6 bytes),
        // which makes 8 bytes with the CRC.
        if (response.Length != 8 || !response[..6].SequenceEqual(request[..6]))
        {
            throw new ModbusProtocolException("写入应答的地址或数量与请求不匹配");
        }
    }

    /// <summary>
    /// Counterpart of the Build*Request methods: decodes a request frame, after length and CRC
    /// checks, into station, function, start, count and values.
    /// </summary>
    public static ModbusRequest ParseRequest(ReadOnlySpan<byte> frame)
    {
        if (frame.Length is < 8 or > MaxAduLength)
        {
            throw new ModbusProtocolException("请求帧长度不正确");
        }
        EnsureFrame(frame);
        var station = frame[0];
        // Unlike reply parsing, this requires a valid unicast station, and a bad one throws
        // ArgumentOutOfRangeException rather than ModbusProtocolException.
        ValidateStation(station);
        var function = frame[1];
        var start = BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(2, 2));
        if (function == FunctionReadHoldingRegisters)
        {
            if (frame.Length != 8)
            {
                throw new ModbusProtocolException("FC03 请求长度不正确");
            }
            var count = BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(4, 2));
            if (count is < 1 or > MaxReadCount)
            {
                throw new ModbusProtocolException("FC03 请求数量不正确");
            }
            // A read carries no values, so an empty array is passed.
            return new ModbusRequest(station, function, start, count, Array.Empty<ushort>());
        }
        if (function == FunctionWriteSingleRegister)
        {
            if (frame.Length != 8)
            {
                throw new ModbusProtocolException("FC06 请求长度不正确");
            }
            var value = BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(4, 2));
            // A single write is recorded as count 1 with its one value.
            return new ModbusRequest(station, function, start, 1, [value]);
        }
        if (function == FunctionWriteMultipleRegisters)
        {
            // 11 bytes is the shortest 0x10 frame: 7 header bytes, 2 data bytes for one word and 2
            // CRC bytes.
            if (frame.Length < 11)
            {
                throw new ModbusProtocolException("FC10 请求长度不正确");
            }
            var count = BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(4, 2));
            // Quantity, byte count and length must agree, e.g. count 3 needs byte count 6 and 9 +
            // 6 = 15 bytes.
            if (count is < 1 or > MaxWriteCount || frame[6] != count * 2 || frame.Length != 9 + count * 2)
            {
                throw new ModbusProtocolException("FC10 请求数量与字节数不正确");
            }

            var values = new ushort[count];
            for (var index = 0; index < count; index++)
            {
                values[index] = BinaryPrimitives.ReadUInt16BigEndian(frame[(7 + index * 2)..]);
            }

            return new ModbusRequest(station, function, start, count, values);
        }

        // Any other function code is rejected, including codes with 0x80 set.
        throw new ModbusProtocolException($"不支持的请求功能码 0x{function:X2}");
    }

    /// <summary>
    /// Precondition: the frame has at least 3 bytes, and every caller has already required 5 or
    /// more. The CRC covers every byte except the last two.
    /// </summary>
    private static void EnsureFrame(ReadOnlySpan<byte> frame)
    {
        var crc = ModbusCrc.Compute(frame[..^2]);
        if (frame[^2] != (byte)crc || frame[^1] != (byte)(crc >> 8))
        {
            throw new ModbusProtocolException("应答 CRC 校验失败");
        }
    }

    private static void ThrowIfException(ReadOnlySpan<byte> request, ReadOnlySpan<byte> response)
    {
        if ((response[1] & ExceptionFlag) == 0)
        {
            return;
        }
        // A valid exception reply is exactly station, function | 0x80, exception code and 2 CRC
        // bytes.
        if (response.Length != 5)
        {
            throw new ModbusProtocolException("异常应答长度不正确");
        }
        // An error for a different function belongs to another request, so it is reported as a
        // protocol fault rather than a device error.
        if (response[1] != (byte)(request[1] | ExceptionFlag))
        {
            throw new ModbusProtocolException("异常应答功能码与请求不匹配");
        }
        // Reaching here always throws, carrying the exception code from byte 2.
        throw new ModbusException(response[2]);
    }

    private static void ValidateRange(ushort start, int count, int maxCount, string parameterName)
    {
        if (count is < 1 || count > maxCount)
        {
            throw new ArgumentOutOfRangeException(parameterName, count, $"数量必须在 1～{maxCount} 之间");
        }
        // Addresses run 0–65535, so start + count may equal 65536: start 65534 with count 2
        // passes, and start 65535 with count 2 gives 65537 and throws. The sum is computed as int,
        // so it cannot wrap.
        if (start + count > 65536)
        {
            throw new ArgumentOutOfRangeException(parameterName, start, "地址范围超出 16 位地址空间");
        }
    }
}

/// <summary>
/// 应答错位：收到的 Modbus 应答不是本次请求的（功能码或站号对不上）。
/// </summary>
public sealed class ModbusResponseMisalignedException : ModbusProtocolException
{
    /// <summary>
    /// The message uses only the two function codes, while station and operation are kept only as
    /// properties.
    /// </summary>
    public ModbusResponseMisalignedException(byte station, byte expectedFunction, byte receivedFunction, string operation, Exception? innerException = null)
        : base(BuildMessage(expectedFunction, receivedFunction), innerException)
    {
        Station = station;
        ExpectedFunction = expectedFunction;
        ReceivedFunction = receivedFunction;
        Operation = operation;
    }

    public byte Station { get; }

    public byte ExpectedFunction { get; }

    public byte ReceivedFunction { get; }

    public string Operation { get; }

    /// <summary>
    /// Public and static, so the same text is available without creating an exception.
    /// </summary>
    public static string BuildMessage(byte expectedFunction, byte receivedFunction)
    {
        return $"收到非本次请求的应答（功能码 0x{receivedFunction:X2}，期望 0x{expectedFunction:X2}）：" +
               "总线上可能还有其它主站（PLC/HMI）在轮询，或应答错位。请确认 485 总线只有一个主站后重试。";
    }
}
