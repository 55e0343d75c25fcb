/*
 * Signals a refused business permission; UiPermissions supplies the message, and the bridge code
 * is always AUTH_UNKNOWN.
 */
namespace LANSARIA.Core;

/// <summary>业务权限被拒。</summary>
public sealed class AccessDeniedException : IOException
{
    public AccessDeniedException(BusinessAccess access) : base(UiPermissions.DescribeDenied(access))
    {
        Code = BridgeCodes.AuthUnknown;
    }

    public string Code { get; }
}
