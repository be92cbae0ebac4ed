/*
 * Formats dates as fixed day/month text and reads decimal amounts from JSON tokens or loosely
 * formatted strings. The date helpers build on Day, and GdtStart and GdtEnd add start-of-day and
 * end-of-day times. TryRead converts numeric tokens directly and sends other tokens through
 * TryParse as text. Read returns 0 when reading fails, and ReadNullable returns null.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace DalraTec.Shared;

public static class InvoiceDateText
{
    public static string ShortDay(DateTime value) => value.ToString("dd'/'MM", CultureInfo.InvariantCulture);
    public static string Day(DateTime value) => value.ToString("dd'/'MM'/'yyyy", CultureInfo.InvariantCulture);
    public static string Moment(DateTime value) => value.ToString("dd'/'MM'/'yyyy HH:mm:ss", CultureInfo.InvariantCulture);
    public static string GdtStart(DateTime value) => Day(value) + "T00:00:00";
    public static string GdtEnd(DateTime value) => Day(value) + "T23:59:59";
}

public static class JsonNumber
{
    public static decimal Read(JToken? token)
    {
        return TryRead(token, out var value) ? value : 0m;
    }

    public static decimal? ReadNullable(JToken? token)
    {
        return TryRead(token, out var value) ? value : null;
    }

    public static bool TryParse(string? raw, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(raw)) return false;

        var normalized = raw.Trim().Replace(" ", "").Replace("\u00A0", "").Replace("'", "");
        var comma = normalized.LastIndexOf(',');
        var dot = normalized.LastIndexOf('.');

        if (comma >= 0 && dot >= 0)
        {
            // When both separators occur, the later one is the decimal mark, so "1.234,56" and
            // "1,234.56" both become 1234.56.
            normalized = comma > dot
                ? normalized.Replace(".", "").Replace(',', '.')
                : normalized.Replace(",", "");
        }
        else if (comma >= 0)
        {
            var singleComma = normalized.IndexOf(',') == comma;
            var decimals = normalized.Length - comma - 1;
            // A lone comma followed by exactly three digits counts as grouping, so "1,234" gives
            // 1234, while "12,5" gives 12.5; with several commas, all are dropped.
            normalized = singleComma && decimals != 3 ? normalized.Replace(',', '.') : normalized.Replace(",", "");
        }
        else if (dot >= 0 && normalized.IndexOf('.') != dot)
        {
            // Several dots can only be grouping, so "1.234.567" becomes 1234567; a single dot
            // stays a decimal point.
            normalized = normalized.Replace(".", "");
        }

        return decimal.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    public static bool TryRead(JToken? token, out decimal value)
    {
        value = 0m;
        if (token == null || token.Type == JTokenType.Null) return false;
        if (token.Type is JTokenType.Integer or JTokenType.Float)
        {
            // Numeric tokens skip text parsing entirely.
            value = token.Value<decimal>();
            return true;
        }
        return TryParse(token.ToString(), out value);
    }
}
