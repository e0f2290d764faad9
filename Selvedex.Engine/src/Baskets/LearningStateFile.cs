/*
 * Write turns a LearningStateData into one indented JSON object: a schema number, the scalar
 * fields, the recent outcomes, the score history, the entries map and the last proposal. Read
 * parses that text back and falls back to a default for any field that is missing or of the wrong
 * JSON kind. Read also accepts entries stored as bare feature arrays, and recent pairs not marked
 * as entry probabilities, which it drops and flags. Utc and Time carry times as round-trip
 * strings, while Numbers and NumbersOf carry explanation arrays with null standing for a
 * non-finite value. Nothing is kept between calls.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Selvedex.Core.Baskets.Learning;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// The learning state as JSON — a file the engine writes and reads back. Pure read/write; no
/// store contact, so it is covered directly.
///
/// <para>The memory is the one part a learner cannot rebuild, so it is written whole: each
/// entry's scaled features (<c>f</c>), the probability the model gave at entry (<c>p</c>), the
/// entry moment (<c>utc</c>), and, where the champion gave them, the per-feature reasons
/// (<c>z</c>, <c>c</c>, <c>b</c>).</para>
///
/// <para>The envelope is a JSON object with a <c>schema</c> discriminator — never bare text.</para>
/// </summary>
public static class LearningStateFile
{
    /// <summary>The layout version written into the envelope's <c>schema</c> field.</summary>
    public const int Schema = 2;

    /// <summary>Writes <paramref name="d"/> as the v2 JSON envelope.</summary>
    public static string Write(LearningStateData d)
    {
        // A null argument throws here, before any stream or writer is created.
        ArgumentNullException.ThrowIfNull(d);

        using var ms = new MemoryStream();
        // The writer sits in its own using block so that disposing it flushes its buffered bytes
        // into ms before ToArray reads them at the end.
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions
        {
            Indented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }))
        {
            w.WriteStartObject();
            w.WriteNumber("schema", Schema);
            w.WriteBoolean("active", d.Active);
            w.WriteString("champion", d.Champion);
            w.WriteNumber("version", d.Version);
            // A missing time is written as an empty string rather than null, and Time in Read
            // turns an empty string back into null.
            w.WriteString("lastCycleUtc", d.LastCycleUtc is { } c ? Utc(c) : "");
            w.WriteString("lastReport", d.LastReport);
            w.WriteString("labelsFixedUtc", d.LabelsFixedUtc is { } f ? Utc(f) : "");
            w.WriteNumber("labelledRows", d.LabelledRows);
            // Read keeps the recent pairs only when this marker is exactly "entry"; otherwise it
            // drops them and sets DiscardedRecentAtClose.
            w.WriteString("recentPAt", "entry");

            w.WriteStartArray("recent");
            foreach (var (p, label) in d.Recent)
            {
                w.WriteStartObject();
                // Rounding to six places changes what is read back, so 0.1234567891 returns as
                // 0.123457.
                w.WriteNumber("p", Math.Round(p, 6));
                w.WriteNumber("label", label);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            w.WriteStartArray("aucHistory");
            foreach (var point in d.AucHistory)
            {
                w.WriteStartObject();
                w.WriteString("utc", Utc(point.Utc));
                w.WriteNumber("auc100", Math.Round(point.Auc100, 6));
                w.WriteEndObject();
            }
            w.WriteEndArray();

            /*
             * The memory, written whole. Each entry is an object keyed by its id: the scaled
             * features (a value that is not finite is written as 0), the probability at entry
             * (null when it is not finite) and the entry moment (empty when unknown).
             */
            w.WriteStartObject("entries");
            // Each key becomes a property name under entries, and Read collects them in an ordinal
            // dictionary, so keys that differ only by case stay distinct.
            foreach (var (label, rec) in d.Entries)
            {
                w.WriteStartObject(label);
                w.WriteStartArray("f");
                // Utf8JsonWriter throws on NaN or infinity by default, so such a feature is
                // written as 0 and reads back as 0, not as its original value.
                foreach (var v in rec.Features) w.WriteNumberValue(double.IsFinite(v) ? v : 0);
                w.WriteEndArray();
                // A null p is not a JSON number, so Read turns it back into NaN.
                if (double.IsFinite(rec.PAtEntry)) w.WriteNumber("p", Math.Round(rec.PAtEntry, 6));
                else w.WriteNull("p");
                // A default moment is written as "", which Read maps to null and then back to
                // default, so it round-trips.
                w.WriteString("utc", rec.Utc == default ? "" : Utc(rec.Utc));

                /*
                 * The reasons the proposal gave, written only when all of them are present, so
                 * a record without them reads back as "the model did not explain this one".
                 */
                if (rec.Z is { } z && rec.Contributions is { } contributions && double.IsFinite(rec.Intercept))
                {
                    Numbers(w, "z", z);
                    Numbers(w, "c", contributions);
                    // The intercept is written unrounded, and the condition above has already
                    // ensured that it is finite.
                    w.WriteNumber("b", rec.Intercept);
                }
                w.WriteEndObject();
            }
            w.WriteEndObject();

            // When there is no proposal, an explicit null is written, and Read treats any value
            // that is not an object as no proposal.
            if (d.LastProposal is { } lp)
            {
                w.WriteStartObject("lastProposal");
                w.WriteString("utc", Utc(lp.Utc));
                w.WriteNumber("context", lp.Context);
                w.WriteString("preset", lp.Preset);
                w.WriteBoolean("explored", lp.Explored);
                w.WriteStartArray("means");
                // Unlike the entry probability, a non-finite mean is written as 0 instead of null.
                foreach (var m in lp.Means) w.WriteNumberValue(double.IsFinite(m) ? Math.Round(m, 6) : 0);
                w.WriteEndArray();
                w.WriteString("text", lp.Text);
                w.WriteEndObject();
            }
            else w.WriteNull("lastProposal");

            w.WriteEndObject();
        }

        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>Reads an envelope written by <see cref="Write"/>.</summary>
    public static LearningStateData Read(string json)
    {
        // Malformed text makes Parse throw. Every value is copied out into plain values and
        // strings before doc is disposed at the end of the method.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // The marker must be a string equal to "entry"; a missing marker or one of another kind
        // counts as not at entry.
        var recentAtEntry = root.TryGetProperty("recentPAt", out var recentUnit)
            && recentUnit.ValueKind == JsonValueKind.String
            && recentUnit.GetString() == "entry";

        var recent = new List<(double P, int Label)>();
        var anyRecent = false;
        if (root.TryGetProperty("recent", out var recentEl) && recentEl.ValueKind == JsonValueKind.Array)
            foreach (var item in recentEl.EnumerateArray())
            {
                // This flag is set even for skipped items, so DiscardedRecentAtClose is true only
                // when the file actually held pairs.
                anyRecent = true;
                if (!recentAtEntry) continue;
                // These fields are required: a missing p or label, or a p that is not a number,
                // makes Read throw instead of falling back to a default.
                recent.Add((item.GetProperty("p").GetDouble(), item.GetProperty("label").GetInt32()));
            }

        // A score point is skipped unless it has a parseable time and a numeric auc100.
        var auc = new List<AucPoint>();
        if (root.TryGetProperty("aucHistory", out var aucEl) && aucEl.ValueKind == JsonValueKind.Array)
            foreach (var item in aucEl.EnumerateArray())
                if (Time(item, "utc") is { } utc
                    && item.TryGetProperty("auc100", out var a) && a.ValueKind == JsonValueKind.Number)
                    auc.Add(new AucPoint(utc, a.GetDouble()));

        var entries = new Dictionary<string, EntryMemory>(StringComparer.Ordinal);
        if (root.TryGetProperty("entries", out var entriesEl) && entriesEl.ValueKind == JsonValueKind.Object)
            foreach (var prop in entriesEl.EnumerateObject())
            {
                // The bare-array shape holds only scaled features: the probability, the moment
                // and the reasons were not kept in it, so NaN/none are read and the next cycles
                // overwrite them. Accepting the array keeps such a file from becoming a cold start.
                if (prop.Value.ValueKind == JsonValueKind.Array)
                {
                    // A legacy entry gets its features, a NaN probability, a default moment, no
                    // reasons and a NaN intercept.
                    entries[prop.Name] = new EntryMemory(
                        [.. prop.Value.EnumerateArray().Select(x => x.GetDouble())],
                        double.NaN, default, null, null, double.NaN);
                }
                else if (prop.Value.ValueKind == JsonValueKind.Object
                    && prop.Value.TryGetProperty("f", out var f) && f.ValueKind == JsonValueKind.Array)
                {
                    // A null or missing p reads as NaN, mirroring how Write handles a non-finite
                    // probability.
                    var p = prop.Value.TryGetProperty("p", out var pEl) && pEl.ValueKind == JsonValueKind.Number
                        ? pEl.GetDouble() : double.NaN;
                    var intercept = prop.Value.TryGetProperty("b", out var b) && b.ValueKind == JsonValueKind.Number
                        ? b.GetDouble() : double.NaN;
                    // Each reason array is null when absent, so a record without reasons reads as
                    // unexplained.
                    entries[prop.Name] = new EntryMemory(
                        [.. f.EnumerateArray().Select(x => x.GetDouble())], p,
                        Time(prop.Value, "utc") ?? default,
                        NumbersOf(prop.Value, "z"),
                        NumbersOf(prop.Value, "c"), intercept);
                }
            }

        BanditProposal? proposal = null;
        if (root.TryGetProperty("lastProposal", out var lp) && lp.ValueKind == JsonValueKind.Object)
        {
            var lpUtc = Time(lp, "utc") ?? default;
            // A missing or non-numeric context falls back to 1.
            var context = lp.TryGetProperty("context", out var ctx) && ctx.ValueKind == JsonValueKind.Number
                ? ctx.GetInt32() : 1;
            var preset = Str(lp, "preset");
            // Only a literal true counts; a missing value, false, or a value of any other kind
            // reads as false.
            var explored = lp.TryGetProperty("explored", out var ex) && ex.ValueKind == JsonValueKind.True;
            var means = lp.TryGetProperty("means", out var m) && m.ValueKind == JsonValueKind.Array
                ? (IReadOnlyList<double>)[.. m.EnumerateArray().Select(x => x.GetDouble())]
                : [];
            proposal = new BanditProposal(lpUtc, context, preset, explored, means, Str(lp, "text"));
        }

        // A champion that is missing or empty becomes "logistica", and a missing version or
        // labelledRows becomes 0. A number that does not fit an int makes GetInt32 throw.
        return new LearningStateData
        {
            Active = root.TryGetProperty("active", out var active) && active.ValueKind == JsonValueKind.True,
            Champion = Str(root, "champion") is { Length: > 0 } champ ? champ : "logistica",
            Version = root.TryGetProperty("version", out var version) && version.ValueKind == JsonValueKind.Number
                ? version.GetInt32() : 0,
            LastCycleUtc = Time(root, "lastCycleUtc"),
            LastReport = Str(root, "lastReport"),
            LabelsFixedUtc = Time(root, "labelsFixedUtc"),
            LabelledRows = root.TryGetProperty("labelledRows", out var n) && n.ValueKind == JsonValueKind.Number
                ? n.GetInt32() : 0,
            Recent = recent,
            DiscardedRecentAtClose = anyRecent && !recentAtEntry,
            AucHistory = auc,
            Entries = entries,
            LastProposal = proposal
        };
    }

    /// <summary>
    /// An attribution as a JSON array: a value that is not finite is written as null rather than
    /// as a number that never existed.
    /// </summary>
    private static void Numbers(Utf8JsonWriter w, string name, IReadOnlyList<double> values)
    {
        // With NumbersOf, a value round-trips as null and back to NaN, so [0.5, NaN] is written as
        // [0.5, null] and read back as [0.5, NaN].
        w.WriteStartArray(name);
        foreach (var v in values)
            if (double.IsFinite(v)) w.WriteNumberValue(v);
            else w.WriteNullValue();
        w.WriteEndArray();
    }

    /// <summary>
    /// The values of a named array (NaN where a value is not a number), or <c>null</c> when the
    /// record has none. Absence is a state ("not explained" — <see cref="EntryMemory"/>), not a fault.
    /// </summary>
    private static double[]? NumbersOf(JsonElement e, string name) => e.TryGetProperty(name, out var a)
        && a.ValueKind == JsonValueKind.Array
        ? a.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDouble() : double.NaN).ToArray()
        : null;

    /// <summary>
    /// SpecifyKind relabels the value without converting it, so a local time is written with its
    /// own clock digits and a trailing Z.
    /// </summary>
    private static string Utc(DateTime t) => DateTime.SpecifyKind(t, DateTimeKind.Utc)
        .ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing property, a JSON null, or a value of any other kind all give an empty string,
    /// never null.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// A parsed time comes back with kind Utc, and a value within a day of DateTime.MinValue is
    /// treated as absent and returned as null.
    /// </summary>
    private static DateTime? Time(JsonElement e, string name)
    {
        var s = Str(e, name);
        return s is { Length: > 0 }
            && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            && t > DateTime.MinValue.AddDays(1)
            ? t
            : null;
    }
}
