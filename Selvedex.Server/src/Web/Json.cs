/*
 * Builds the web API's JSON response bodies by hand and reads request bodies into a flat string
 * map; it also forwards the framework's warnings and errors into the engine log. Bytes is the
 * core: it opens the outer object, lets the caller's delegate write members (usually through the
 * Num, Time and Strings helpers), then closes it. Object and Result are thin wrappers around it.
 * The helpers write null for non-finite numbers and unset timestamps, since JSON has no literal
 * for NaN or infinity. BodyAsync parses a whole request body and flattens every value to a string.
 */
using System.Buffers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Selvedex.Server.Web;

/// <summary>
/// Writes the web interface's small, fixed JSON documents itself. The shapes are few
/// and stable, and a typed POCO per response would be more ceremony than the
/// documents deserve.
/// </summary>
internal static class Json
{
    /// <summary>
    /// Task text and log text carry what people typed, accents included, so the writer
    /// must not turn <c>è</c> into the escape <c>\u00E8</c>. HTML-sensitive characters
    /// are not escaped either. Quotes and control characters keep their required
    /// escapes, so the document is still valid JSON.
    /// </summary>
    private static readonly JsonWriterOptions Relaxed = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Serialises one JSON object, returned as text.</summary>
    public static string Object(Action<Utf8JsonWriter> body) => Encoding.UTF8.GetString(Bytes(body));

    /// <summary>Serialises one JSON object, returned as its UTF-8 bytes.</summary>
    public static byte[] Bytes(Action<Utf8JsonWriter> body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // The 4096 bytes are only the starting size; ArrayBufferWriter grows as needed.
        ArrayBufferWriter<byte> buffer = new(4096);
        using (Utf8JsonWriter writer = new(buffer, Relaxed))
        {
            writer.WriteStartObject();
            // The delegate writes inside an open object, so it must write named members; a bare
            // value makes the validating writer throw.
            body(writer);
            // The writer buffers internally and flushes on dispose, so WrittenSpan is read only
            // after the using block closes.
            writer.WriteEndObject();
        }
        // Copied so the returned array does not depend on the buffer.
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>The {ok, message, …} document the command endpoints answer with.</summary>
    public static string Result(bool ok, string message, Action<Utf8JsonWriter>? extra = null) =>
        Object(w =>
        {
            // ok and message always come first; any extra members follow them.
            w.WriteBoolean("ok", ok);
            w.WriteString("message", message);
            extra?.Invoke(w);
        });

    /// <summary>Writes a double rounded to six decimals, null when NaN or infinite.</summary>
    public static void Num(Utf8JsonWriter w, string name, double v)
    {
        // Rounds to six decimals, so 3.14159265 is written as 3.141593.
        if (double.IsFinite(v))
            w.WriteNumber(name, Math.Round(v, 6));
        else
            w.WriteNull(name);
    }

    /// <summary>Writes a nullable double, rounded to <paramref name="decimals"/>.</summary>
    public static void Num(Utf8JsonWriter w, string name, double? v, int decimals)
    {
        // Math.Round accepts decimals only from 0 to 15 and throws for values outside that range.
        if (v is double d && double.IsFinite(d))
            w.WriteNumber(name, Math.Round(d, decimals));
        else
            w.WriteNull(name);
    }

    /// <summary>Writes a double as an array element, null when NaN or infinite.</summary>
    public static void NumValue(Utf8JsonWriter w, double v, int decimals = 6)
    {
        // Same rule as Num, for array elements.
        if (double.IsFinite(v))
            w.WriteNumberValue(Math.Round(v, decimals));
        else
            w.WriteNullValue();
    }

    /// <summary>An invariant ISO‑8601 timestamp, or an empty string when null.</summary>
    public static void Time(Utf8JsonWriter w, string name, DateTime? t) =>
        w.WriteString(name, t.HasValue && t.Value != default
            ? t.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty);

    /// <summary>An ISO‑8601 timestamp, or null when unset.</summary>
    public static void TimeOrNull(Utf8JsonWriter w, string name, DateTime? t)
    {
        // A value of Local or Unspecified kind is relabelled, not converted, so its clock digits
        // are kept and written with a trailing Z.
        if (t.HasValue && t.Value != default && t.Value != DateTime.MinValue)
            w.WriteString(name, DateTime.SpecifyKind(t.Value, DateTimeKind.Utc)
                .ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        else
            w.WriteNull(name);
    }

    /// <summary>Age in seconds of a timestamp, or null when unset.</summary>
    public static void AgeOrNull(Utf8JsonWriter w, string name, DateTime? t, DateTime now)
    {
        // DateTime subtraction ignores Kind, so t and now must be on the same clock. A future t
        // gives 0, and 12.345 s is written as 12.3.
        if (t.HasValue && t.Value != default && t.Value != DateTime.MinValue)
            w.WriteNumber(name, Math.Round(Math.Max(0, (now - t.Value).TotalSeconds), 1));
        else
            w.WriteNull(name);
    }

    /// <summary>An array of strings.</summary>
    public static void Strings(Utf8JsonWriter w, string name, IEnumerable<string> values)
    {
        // An empty sequence writes [].
        w.WriteStartArray(name);
        foreach (string s in values)
            w.WriteStringValue(s);
        w.WriteEndArray();
    }

    /// <summary>Reads a flat string map out of a JSON request body.</summary>
    public static async Task<Dictionary<string, string>> BodyAsync(Stream body, CancellationToken ct)
    {
        // Keys are case-insensitive, so "Name" and "name" share one slot and the later property
        // overwrites the earlier.
        Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);
        using StreamReader reader = new(body, Encoding.UTF8);
        // The whole body is read into memory; cancellation surfaces as an exception, not an empty
        // map.
        string text = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
        // An empty or whitespace-only body is returned as an empty map without parsing.
        if (string.IsNullOrWhiteSpace(text))
            return map;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(text);
            // A root that is an array or a scalar gives an empty map.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return map;
            // Strings become their text and null becomes "". Numbers, booleans, objects and arrays
            // keep their raw JSON, so {"n": 5, "b": true} gives "5" and "true".
            foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                map[p.Name] = p.Value.ValueKind switch
                {
                    JsonValueKind.String => p.Value.GetString() ?? string.Empty,
                    JsonValueKind.Null => string.Empty,
                    JsonValueKind.Object => p.Value.GetRawText(),
                    _ => p.Value.GetRawText(),
                };
        }
        catch (JsonException)
        {
            // A body that is not JSON yields an empty map.
        }
        return map;
    }
}

/// <summary>
/// Carries the framework's own ILogger output (request failures, Kestrel warnings)
/// into the Cockpit's log stream, so they travel by the same endpoint as everything
/// else. Only warnings and errors reach it.
/// </summary>
public sealed class LogBridgeProvider : Microsoft.Extensions.Logging.ILoggerProvider
{
    /// <summary>
    /// Each call gives a new stateless bridge; the provider keeps nothing.
    /// </summary>
    public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName) => new Bridge(categoryName);

    public void Dispose()
    {
        // The bridge holds no state worth disposing.
    }

    private sealed class Bridge(string category) : Microsoft.Extensions.Logging.ILogger
    {
        /// <summary>
        /// Scopes are not supported, so scope state never reaches the log text.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) =>
            logLevel >= Microsoft.Extensions.Logging.LogLevel.Warning;

        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel,
            Microsoft.Extensions.Logging.EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // Log can be called without IsEnabled being checked first, so the level is filtered
            // again here.
            if (!IsEnabled(logLevel))
                return;
            // Category "Microsoft.AspNetCore.Server.Kestrel" gives "[web]
            // Microsoft.AspNetCore.Server.Kestrel: " followed by the formatted message; the event
            // ID is dropped.
            string text = "[web] " + category + ": " + formatter(state, exception);
            // Error and Critical carry the exception through; a warning keeps only the formatter's
            // text.
            if (logLevel >= Microsoft.Extensions.Logging.LogLevel.Error)
                Selvedex.Engine.Logging.Log.Error(text, exception);
            else
                Selvedex.Engine.Logging.Log.Warn(text);
        }
    }
}
