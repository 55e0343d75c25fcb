/*
 * Maps the device access level to what the UI may do. Identity, realtime data and diagnostics are
 * always readable. Reading or writing
 * parameters, actions, saving, communication changes and recording all require Full.
 */
namespace LANSARIA.Core;

public static class UiPermissions
{
    public static bool CanReadIdentity(BusinessAccess access) => true;
    public static bool CanReadRealtime(BusinessAccess access) => true;
    public static bool CanReadParameters(BusinessAccess access) => access == BusinessAccess.Full;
    public static bool CanWriteParameters(BusinessAccess access) => access == BusinessAccess.Full;
    public static bool CanRunActions(BusinessAccess access) => access == BusinessAccess.Full;
    public static bool CanSaveAll(BusinessAccess access) => access == BusinessAccess.Full;
    public static bool CanApplyCommunication(BusinessAccess access) => access == BusinessAccess.Full;
    /// <summary>
    /// 物理标定录制需要完整访问权限。
    /// </summary>
    public static bool CanRecord(BusinessAccess access) => access == BusinessAccess.Full;
    public static bool CanReadDiagnostics(BusinessAccess access) => true;

    /// <summary>
    /// Every level other than Full gets the same fixed denial text.
    /// </summary>
    public static string DescribeDenied(BusinessAccess access)
        => access == BusinessAccess.Full ? "" : "设备身份无法确认：仅开放只读身份与诊断；所有写入与标定已禁用。";
}
