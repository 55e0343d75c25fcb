using System.Text.Json;
using System.Text.Json.Serialization;

namespace LANSARIA.Protocol;

/// <summary>
/// Holds string constants naming the register persistence modes: none, save all, and after comm
/// apply.
/// </summary>
public static class RegisterPersistence
{
    public const string None = "none";
    public const string SaveAll = "saveAll";
    public const string AfterCommApply = "afterCommApply";
}
