/*
 * The three faults of a Modbus transfer: a frame that breaks the protocol, an exception reply
 * from the device carrying its code, and a request that got no reply in time.
 */
namespace LANSARIA.Protocol;

/// <summary>协议错误：长度、CRC、站号或功能码不对。</summary>
public class ModbusProtocolException : Exception
{
    public ModbusProtocolException(string message) : base(message)
    {
    }

    public ModbusProtocolException(string message, Exception? innerException) : base(message, innerException)
    {
    }
}

/// <summary>设备异常应答；Code 为异常码（2 = 地址不支持，6 = 设备忙）。</summary>
public sealed class ModbusException : Exception
{
    public ModbusException(byte code) : base($"设备异常应答 0x{code:X2}（{Describe(code)}）")
    {
        Code = code;
    }

    public byte Code { get; }

    private static string Describe(byte code) => code switch
    {
        1 => "功能码不支持",
        2 => "寄存器地址不支持",
        3 => "数据值非法",
        4 => "设备故障",
        6 => "设备忙",
        _ => "未知异常",
    };
}

/// <summary>请求发出后在时限内没有收到完整应答。</summary>
public sealed class ModbusTimeoutException : TimeoutException
{
    public ModbusTimeoutException(string message) : base(message)
    {
    }
}
