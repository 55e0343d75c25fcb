/*
 * Quotes a CSV field only when it contains a comma, quote, CR or LF, and doubles any inner quotes.
 */
namespace LANSARIA.Core;

/// <summary>RFC 4180 最小转义：仅含分隔符、引号、换行时加双引号并将引号双写（设计 §97）。</summary>
public static class CsvText
{
    public static string Escape(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.IndexOfAny([',', '"', '\r', '\n']) < 0) return value;
        return '"' + value.Replace("\"", "\"\"") + '"';
    }
}
