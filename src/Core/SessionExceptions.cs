/*
 * Session errors derive from IOException, and a session conflict also carries a code string.
 */
namespace LANSARIA.Core;

public sealed class SessionConflictException(string message, string code) : IOException(message)
{
    public string Code { get; } = code;
}

public sealed class PortOccupiedException(string message) : IOException(message);
