/*
 * Serializes a Heartbeat to JSON and swaps it into place through a temporary file, then parses it
 * back leniently, returning null instead of throwing when the file is missing, unreadable or
 * malformed. Write and Read share the property keys, so renaming a key in only one of them makes
 * that field fall back to its default on read.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Selvedex.Core.Baskets;

/// <summary>
/// Scrittura atomica del battito: un consumer che legge a metà trova il file
/// precedente, mai tronco.
/// </summary>
public static class HeartbeatFile
{
    public static void Write(string path, Heartbeat hb)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(hb);
        using var ms = new MemoryStream();
        // Disposing the writer at the end of this block flushes it into ms; reading ms before then
        // could yield incomplete JSON.
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            // The round-trip "O" format keeps full precision and the Kind marker, so a UTC value
            // reads back as UTC.
            w.WriteString("utc", hb.Utc.ToString("O", CultureInfo.InvariantCulture));
            w.WriteString("run_id", hb.RunId);
            w.WriteString("mode", hb.Mode);
            w.WriteNumber("openBaskets", hb.OpenBaskets);
            w.WriteNumber("pendingBaskets", hb.PendingBaskets);
            w.WriteNumber("pid", hb.Pid);
            w.WriteString("note", hb.Note);
            w.WriteEndObject();
        }
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The temporary file sits beside the target, so the move replaces path as a whole.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, ms.ToArray());
        File.Move(tmp, path, overwrite: true);
    }

    public static Heartbeat? Read(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (!File.Exists(path)) return null;
        try
        {
            var bytes = File.ReadAllBytes(path);
            using var doc = JsonDocument.Parse(bytes);
            var root = doc.RootElement;
            // Without a parseable utc the record is useless, so the whole read fails; a timestamp
            // with no offset is taken as UTC.
            if (!root.TryGetProperty("utc", out var utcEl)
                || !DateTime.TryParse(utcEl.GetString(), CultureInfo.InvariantCulture,
                                      DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc))
                return null;
            var runId = root.TryGetProperty("run_id", out var runEl) ? runEl.GetString() ?? string.Empty : string.Empty;
            var mode = root.TryGetProperty("mode", out var modeEl) ? modeEl.GetString() ?? string.Empty : string.Empty;
            // Missing counters default to 0 and missing strings to empty.
            var open = root.TryGetProperty("openBaskets", out var openEl) ? openEl.GetInt32() : 0;
            var pending = root.TryGetProperty("pendingBaskets", out var pendEl) ? pendEl.GetInt32() : 0;
            var pid = root.TryGetProperty("pid", out var pidEl) ? pidEl.GetInt32() : 0;
            var note = root.TryGetProperty("note", out var noteEl) ? noteEl.GetString() ?? string.Empty : string.Empty;
            return new Heartbeat(utc, runId, mode, open, pending, pid, note);
        }
        catch (Exception ex) when (ex is IOException or JsonException or FormatException
                                   or UnauthorizedAccessException or InvalidOperationException)
        {
            // Un battito corrotto non deve far crashare il motore; il chiamante decide.
            return null;
        }
    }
}
