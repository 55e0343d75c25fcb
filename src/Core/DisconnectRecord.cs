/*
 * Turns a dropped device connection into one immutable record that gives a log line and a short
 * screen text. Callers build it either through Manual for a user-requested close, or through
 * FromException, which sorts the failure into a kind and error code. FromException calls Classify,
 * and Classify may call ExtractWin32Error to pull a Win32 number from an IOException message. That
 * number decides whether the drop counts as a removal or a plain communication error.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LANSARIA.Core;

public sealed record DisconnectRecord(
    DisconnectKind Kind,
    string SummaryZh,
    string Detail,
    string ErrorCode,
    int ConsecutiveFailures,
    DateTimeOffset Timestamp,
    bool Automatic)
{
    public string KindText => Kind switch
    {
        DisconnectKind.Manual => "用户主动断开",
        DisconnectKind.NoResponse => "设备无应答/超时",
        DisconnectKind.Timeout => "超时",
        DisconnectKind.UsbRemoved => "USB 拔出或串口设备移除",
        DisconnectKind.CommunicationError => "串口通信错误",
        _ => "未归类异常"
    };

    public string ToLogLine()
        => $"{(Automatic ? "自动断开" : "断开")}：{SummaryZh}；原因={KindText}；错误码={ErrorCode}；" +
           $"连续失败={ConsecutiveFailures}；时间={Timestamp:yyyy-MM-dd HH:mm:ss.fff}；详情={Detail}";

    /// <summary>
    /// Empty parts are dropped: with zero failures and blank Detail, as Manual produces, only the
    /// kind text and error code appear.
    /// </summary>
    public string ToUiText()
        => KindText +
           " · 错误码 " + ErrorCode +
           (ConsecutiveFailures > 0 ? $" · 连续失败 {ConsecutiveFailures} 次" : "") +
           (string.IsNullOrWhiteSpace(Detail) ? "" : " · " + Detail);

    public static DisconnectRecord Manual(string reason)
        => new(
            DisconnectKind.Manual,
            string.IsNullOrWhiteSpace(reason) ? "用户主动断开" : reason,
            "",
            "MANUAL",
            0,
            DateTimeOffset.Now,
            false);

    /// <summary>
    /// Records built here are always marked Automatic and stamped with local time; the detail is
    /// the exception type name plus the chained messages.
    /// </summary>
    public static DisconnectRecord FromException(string summary, int consecutiveFailures, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var (kind, errorCode) = Classify(exception);
        var detail = exception.GetType().Name + "：" + Flatten(exception);

        return new DisconnectRecord(
            kind,
            summary,
            detail,
            errorCode,
            consecutiveFailures,
            DateTimeOffset.Now,
            true);
    }

    /// <summary>
    /// Walks outward-to-inner through InnerException and keeps at most four messages, so a deep
    /// chain is cut short rather than flooding the log.
    /// </summary>
    private static string Flatten(Exception exception)
    {
        var current = exception;
        var messages = new List<string>();

        while (current is not null && messages.Count < 4)
        {
            messages.Add(current.Message);
            current = current.InnerException;
        }

        return string.Join(" → ", messages);
    }

    /// <summary>
    /// Tests run in order, so the Modbus timeout is caught before the general TimeoutException
    /// check. Example: an IOException carrying number 31 gives UsbRemoved and "WIN32_31". Number 5
    /// gives CommunicationError and "WIN32_5". With no number it gives "SERIAL_IO". Any other
    /// exception type gives its uppercased type name after "EXCEPTION_".
    /// </summary>
    private static (DisconnectKind Kind, string ErrorCode) Classify(Exception exception)
    {
        if (exception is LANSARIA.Protocol.ModbusTimeoutException)
            return (DisconnectKind.NoResponse, "MODBUS_TIMEOUT");

        if (exception is TimeoutException)
            return (DisconnectKind.Timeout, "TIMEOUT");

        if (exception is IOException ioException)
        {
            var win32 = ExtractWin32Error(ioException.Message);
            if (win32 is not null && IsDeviceRemovalError(win32.Value))
                return (DisconnectKind.UsbRemoved, "WIN32_" + win32.Value.ToString(CultureInfo.InvariantCulture));

            return (
                DisconnectKind.CommunicationError,
                win32 is null ? "SERIAL_IO" : "WIN32_" + win32.Value.ToString(CultureInfo.InvariantCulture));
        }

        return (DisconnectKind.Unexpected, "EXCEPTION_" + exception.GetType().Name.ToUpperInvariant());
    }

    /// <summary>
    /// Only these listed codes count as device removal; any other extracted code falls back to
    /// CommunicationError.
    /// </summary>
    private static bool IsDeviceRemovalError(int code)
        => code is 2 or 6 or 22 or 31 or 121 or 995 or 1167 or 1231;

    /// <summary>
    /// Returns null for a null or empty message, for no pattern match, or when the digits don't fit
    /// in an int.
    /// </summary>
    public static int? ExtractWin32Error(string? message)
    {
        if (string.IsNullOrEmpty(message))
            return null;

        var match = Win32ErrorPattern.Match(message);
        if (!match.Success)
            return null;

        return int.TryParse(
            match.Groups[1].Value,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Captures the digit run that follows "Win32" and the localized word in the pattern;
    /// whitespace around that word is optional.
    /// </summary>
    private static readonly Regex Win32ErrorPattern =
        new(@"Win32\s*错误\s*(\d+)", RegexOptions.Compiled);
}
