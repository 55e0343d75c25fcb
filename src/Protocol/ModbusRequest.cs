/*
 * One decoded request frame, as ModbusFrames.ParseRequest returns it on the device side.
 */
namespace LANSARIA.Protocol;

/// <summary>
/// 解码后的请求：读请求的 Values 为空，单字写为 1 个值。
/// </summary>
public sealed record ModbusRequest(byte Station, byte Function, ushort Start, ushort Count, IReadOnlyList<ushort> Values);
