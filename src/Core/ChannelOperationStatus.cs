/*
 * Decodes a channel's operation feedback words into a record and maps the status code to a
 * readable text.
 */
using LANSARIA.Protocol;

namespace LANSARIA.Core;

/// <summary>
/// 04 通道的操作反馈（写入结果不再混入 04 首字）。
/// 04 前四字为：状态、错误码、最后动作、序号（与 Modbus 文档附录一致）。
/// 通道 A 起始 40005；第 04 个逻辑地址 = 40008；通道 B 起始 40013；C 40021；D 40029；F 40037。
/// </summary>
public sealed record ChannelOperationStatus(
    ushort Status,
    ushort ErrorCode,
    ushort LastAction,
    ushort UnsavedFlag,
    ushort Sequence)
{
    public static ChannelOperationStatus Decode(ReadOnlySpan<ushort> words)
    {
        // At least four words are needed: fewer throw ModbusProtocolException, and any extra words
        // are ignored.
        if (words.Length < 4)
            throw new ModbusProtocolException(
                $"通道操作状态长度异常：期望 4 字（状态/错误码/最后动作/序号），实际 {words.Length} 字");

        return new ChannelOperationStatus(
            Status: words[0],
            ErrorCode: words[1],
            LastAction: words[2],
            UnsavedFlag: (ushort)((words[0] >> 13) & 0x0001),
            Sequence: words[3]);
    }

    public string StatusText => Status switch
    {
        0 => "空闲",
        1 => "执行中",
        2 => "成功",
        3 => "失败",
        _ => $"未知({Status})"
    };
}
