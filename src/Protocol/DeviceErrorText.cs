/*
 * Turns the module's error codes (operation error +0B, save error H000B, apply error H0015) into
 * text for the user.
 */
namespace LANSARIA.Protocol;

public static class DeviceErrorText
{
    public static string Describe(ushort code) => code switch
    {
        0 => "无错误",
        7 => "量程标定失败",
        11 => "参数存储（Flash）错误",
        _ => $"设备错误码 {code}",
    };
}
