/*
 * Converts between raw integer counts and decimal weights using a power of ten set by the number
 * of decimals, which must be 0 to 6. It formats values with the invariant culture and parses typed
 * weights. Every conversion and format method checks the decimal count first and throws
 * ArgumentOutOfRangeException when it is outside that range.
 */
using System;
using System.Globalization;

namespace LANSARIA.Core;

/// <summary>工业衡器重量换算与格式化。</summary>
public static class WeightFormatter
{
    public const int MinDecimals = 0;
    public const int MaxDecimals = 6;

    /// <summary>
    /// Unknown unit codes are shown as "?" instead of throwing.
    /// </summary>
    public static string UnitName(ushort unit) => unit switch
    {
        0 => "kg",
        1 => "g",
        2 => "t",
        _ => "?"
    };

    public static decimal ToWeight(int raw, int decimals)
    {
        CheckDecimals(decimals);
        // Decimal division here is exact: raw 12345 with 2 decimals gives 123.45.
        return raw / PowerOfTen(decimals);
    }

    public static int ToRaw(decimal weight, int decimals)
    {
        CheckDecimals(decimals);
        // Rounds halves away from zero: 1.235 with 2 decimals becomes 124, and -1.235 becomes
        // -124. Results outside the int range throw instead of wrapping.
        var rounded = decimal.Round(weight * PowerOfTen(decimals), 0, MidpointRounding.AwayFromZero);
        if (rounded < int.MinValue || rounded > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(weight), weight, "换算后的工程计数超出 32 位有符号范围");
        return (int)rounded;
    }

    public static string Format(int raw, int decimals, ushort unit)
    {
        CheckDecimals(decimals);
        return ToWeight(raw, decimals).ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) + " " + UnitName(unit);
    }

    public static string FormatDecimal(decimal weight, int decimals)
    {
        CheckDecimals(decimals);
        return weight.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    public static bool TryParseWeight(string text, out decimal weight)
        => decimal.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out weight);

    private static decimal PowerOfTen(int decimals)
    {
        decimal value = 1m;
        for (var i = 0; i < decimals; i++) value *= 10m;
        return value;
    }

    private static void CheckDecimals(int decimals)
    {
        if (decimals is < MinDecimals or > MaxDecimals)
            throw new ArgumentOutOfRangeException(nameof(decimals), decimals, "小数位必须在 0～6 之间");
    }
}
