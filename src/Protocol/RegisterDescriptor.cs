/*
 * Describes one device register, and its flags recognise only "saveAll" and "afterCommApply", so
 * any other Persistence string makes both false.
 */
namespace LANSARIA.Protocol;

/// <summary>
/// 寄存器描述符：地址、十六进制地址文本、名称、类型、访问方式、默认值、保存方式与说明。
/// </summary>
public sealed record RegisterDescriptor(
    int Address,
    string Hex,
    string Name,
    string Type,
    string Access,
    string Default,
    string Persistence,
    string Description)
{
    public bool SavedBySaveAll => Persistence == "saveAll";

    public bool SavedAfterCommApply => Persistence == "afterCommApply";
}
