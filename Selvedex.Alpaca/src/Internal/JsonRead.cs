using System.Globalization;
using System.Text.Json;

namespace Selvedex.Alpaca.Internal;

/// <summary>
/// Tolerant readers for Alpaca's JSON. Alpaca sends most money and quantity fields as strings
/// ("12.5"), so every numeric reader accepts both a number and a numeric string; a missing, null
/// or unparseable value gives the fallback instead of throwing.
/// </summary>
internal static class JsonRead
{
    public static string StringOrEmpty(JsonElement e, string name) => StringOrNull(e, name) ?? string.Empty;

    /// <summary>Numbers and booleans come back as their invariant text; null, objects and arrays as null.</summary>
    public static string? StringOrNull(JsonElement e, string name)
    {
        if (!TryGet(e, name, out var v))
        {
            return null;
        }

        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };
    }

    public static decimal Decimal(JsonElement e, string name, decimal fallback = 0m)
    {
        if (!TryGet(e, name, out var v))
        {
            return fallback;
        }

        if (v.ValueKind == JsonValueKind.Number)
        {
            return v.TryGetDecimal(out var d) ? d : (decimal)v.GetDouble();
        }

        return v.ValueKind == JsonValueKind.String
               && decimal.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
            ? s
            : fallback;
    }

    public static double Double(JsonElement e, string name, double fallback = 0d)
    {
        if (!TryGet(e, name, out var v))
        {
            return fallback;
        }

        if (v.ValueKind == JsonValueKind.Number)
        {
            return v.GetDouble();
        }

        return v.ValueKind == JsonValueKind.String
               && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
            ? s
            : fallback;
    }

    public static int Int32(JsonElement e, string name, int fallback = 0)
    {
        if (!TryGet(e, name, out var v))
        {
            return fallback;
        }

        if (v.ValueKind == JsonValueKind.Number)
        {
            return v.TryGetInt32(out var i) ? i : (int)v.GetDouble();
        }

        return v.ValueKind == JsonValueKind.String
               && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s)
            ? s
            : fallback;
    }

    /// <summary>A boolean, or the strings "true"/"false" in any case; anything else is the fallback.</summary>
    public static bool Bool(JsonElement e, string name, bool fallback = false)
    {
        if (!TryGet(e, name, out var v))
        {
            return fallback;
        }

        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(v.GetString(), out var b) => b,
            _ => fallback,
        };
    }

    /// <summary>An RFC 3339 time as UTC; <see cref="DateTime.MinValue"/> when missing or unreadable.</summary>
    public static DateTime Timestamp(JsonElement e, string name) => TimestampOrNull(e, name) ?? DateTime.MinValue;

    public static DateTime? TimestampOrNull(JsonElement e, string name)
    {
        var text = StringOrNull(e, name);
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                                       DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
            ? t.UtcDateTime
            : null;
    }

    private static bool TryGet(JsonElement e, string name, out JsonElement value)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out value)
            && value.ValueKind != JsonValueKind.Null && value.ValueKind != JsonValueKind.Undefined)
        {
            return true;
        }

        value = default;
        return false;
    }
}
