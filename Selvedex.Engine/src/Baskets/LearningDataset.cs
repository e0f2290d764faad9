/*
 * Turns the ledger into time-ordered training rows by pairing each labelled, non-lone closed
 * basket with the entry line of the same basket id found in the decision files. Entry lines are
 * scanned per file and kept in a process-wide cache that is reused while the file's length and
 * write time stay the same. Rows whose entry predates the ledger's feature mask get a copied
 * feature vector with the last-outcomes slot set to 0.5. Rows are sorted and hashed first; the
 * summary is built next, and the warnings last.
 */
using System.Collections.Concurrent;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Baskets.Learning;

namespace Selvedex.Engine.Baskets;

public static class LearningDataset
{
    /// <summary>
    /// MaskedUntilUtc is DateTime.MinValue when the ledger folder is missing, and then no row is
    /// masked.
    /// </summary>
    public sealed record Result(
        List<LabelledBasket> Rows,
        DatasetSummary Summary,
        DateTime MaskedUntilUtc)
    {
        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    }

    private sealed record FileEntries(
        long Length,
        DateTime WriteUtc,
        IReadOnlyDictionary<string, EntryLine> Entries);

    /// <summary>
    /// Shared by every Build call and thread, keyed by full path ignoring case; the code here only
    /// adds or replaces entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, FileEntries> Files =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Passed to Ledger.EnumerateLines as the marker that selects entry lines.
    /// </summary>
    private const string EntryMarker = "\"evento\":\"ingresso\"";

    public static Result Build(string ledgerDir, DateTime nowUtc, CancellationToken ct = default)
    {
        // A folder that does not exist is accepted and gives empty baskets and a DateTime.MinValue
        // mask.
        ArgumentException.ThrowIfNullOrWhiteSpace(ledgerDir, nameof(ledgerDir));

        // Latest closure wins per basket.
        var baskets = Directory.Exists(ledgerDir) ? Ledger.ReadBasketsCorrected(ledgerDir) : [];
        ct.ThrowIfCancellationRequested();
        var closed = new Dictionary<string, BasketOutcomeRow>(StringComparer.Ordinal);
        foreach (var row in baskets)
        {
            if (!row.HasLabel || row.IsLoneLeg || row.BasketId.Length == 0) continue;
            // The indexer overwrites, so a later row with the same id replaces an earlier one;
            // unlabelled rows, lone legs and empty ids never reach training.
            closed[row.BasketId] = row;
        }

        var historyMask = Directory.Exists(ledgerDir)
            ? Ledger.ReadFeatureMaskUntil(ledgerDir, LearningFeatures.Names[LearningFeatures.LastOutcomesIndex])
            : DateTime.MinValue;

        var entries = Entries(ledgerDir, ct);
        var rows = new List<LabelledBasket>();
        var labelled = new List<BasketOutcomeRow>();
        var withoutEntry = 0;
        var withoutFeatures = 0;
        foreach (var (basketId, outcome) in closed)
        {
            if (!entries.TryGetValue(basketId, out var meta)) { withoutEntry++; continue; }
            if (meta.Features is null)
            {
                // Legacy ingress rows without feature payload are not trainable.
                withoutFeatures++;
                continue;
            }

            var features = meta.Features;
            // The comparison is strict: with a mask at 12:00, an entry at 11:59 is masked and one
            // at 12:00 is not.
            if (meta.Ts < historyMask)
            {
                // 4.0-5.0-era ingress values are not comparable with 5.1 resolved-leg values.
                features = features.ToArray();
                features[LearningFeatures.LastOutcomesIndex] = 0.5;
            }

            rows.Add(new LabelledBasket(
                basketId,
                outcome.OpenedUtc,
                outcome.ClosedUtc,
                features,
                outcome.Label, outcome.PnlNetUsd, outcome.Basket, outcome.Preset,
                features[LearningFeatures.VolRatioIndex]));
            labelled.Add(outcome);
        }
        // Dictionary order is not used; both lists are ordered by opening time before hashing and
        // summarising.
        rows.Sort((a, b) => a.OpenedUtc.CompareTo(b.OpenedUtc));
        labelled.Sort((a, b) => a.OpenedUtc.CompareTo(b.OpenedUtc));

        // Dataset identity is computed before the summary.
        var hash = CycleTrainer.DatasetHash(rows);
        var summary = DatasetStats.Build(baskets, labelled, withoutEntry, withoutFeatures, hash, nowUtc);

        var warnings = new List<string>();
        if (withoutFeatures > 0)
            warnings.Add($"{withoutFeatures} basket chiusi hanno la riga d'ingresso senza feature " +
                "(ingresso completato dopo una gamba in attesa, prima della 5.1): esclusi dall'addestramento");
        if (withoutEntry > 0)
            warnings.Add($"{withoutEntry} basket chiusi non hanno la riga d'ingresso nel ledger: esclusi dall'addestramento");
        // This warning is added only if at least one kept row opened before the mask time.
        if (historyMask > DateTime.MinValue && rows.Any(r => r.OpenedUtc < historyMask))
            warnings.Add($"lastNOutcomes mascherata a 0,5 nelle righe scritte prima del {historyMask:yyyy-MM-dd HH:mm} UTC " +
                "(etichette dai proceeds della 4.0-5.0)");
        if (summary.LabelsSuspect) warnings.Add("etichette sospette: " + summary.LabelsSuspectReason);
        return new Result(rows, summary, historyMask) { Warnings = warnings };
    }

    /// <summary>
    /// Righe d'ingresso per basket, raccolte da tutti i file delle decisioni del ledger.
    /// </summary>
    private static Dictionary<string, EntryLine> Entries(
        string ledgerDir, CancellationToken ct)
    {
        // A basket id found in several files keeps the entry from the file listed last by
        // DecisionFiles.
        var result = new Dictionary<string, EntryLine>(StringComparer.Ordinal);
        foreach (var file in Ledger.DecisionFiles(ledgerDir))
        {
            ct.ThrowIfCancellationRequested();
            foreach (var (basketId, meta) in EntriesOf(file, ct))
                result[basketId] = meta;
        }
        return result;
    }

    /// <summary>
    /// Scansione del file degli ingressi, in cache per (Length, LastWriteTimeUtc).
    /// Su un file sparito il risultato è vuoto e nessuna voce viene memorizzata.
    /// </summary>
    private static IReadOnlyDictionary<string, EntryLine> EntriesOf(
        string file, CancellationToken ct)
    {
        var info = new FileInfo(file);
        // A fresh empty dictionary is returned and nothing is cached, so the file is scanned again
        // once it exists.
        if (!info.Exists) return new Dictionary<string, EntryLine>();

        // Il percorso assoluto tiene fuori dalla chiave la cartella corrente: la stessa come
        // "./decisions/f.jsonl" e "decisions/f.jsonl" — non sono due file in due cache-entry.
        var key = Path.GetFullPath(file);
        // Both length and write time must match; either changing forces a full rescan.
        if (Files.TryGetValue(key, out var memo) &&
            memo.Length == info.Length && memo.WriteUtc == info.LastWriteTimeUtc) return memo.Entries;

        var entries = new Dictionary<string, EntryLine>(StringComparer.Ordinal);
        var scanned = 0;
        foreach (var raw in Ledger.EnumerateLines(file, EntryMarker))
        {
            // Cancellation is checked every 256 lines, when the low eight bits of the counter are
            // zero.
            if ((++scanned & 0xFF) == 0) ct.ThrowIfCancellationRequested();
            try
            {
                var row = LearningFeatures.ReadEntryLine(raw);
                // Within a file, the last readable line for a basket id wins; null rows and empty
                // ids are dropped.
                if (row is not null && row.BasketId is { Length: > 0 })
                    entries[row.BasketId] = row;
            }
            catch (System.Text.Json.JsonException)
            {
                // riga d'ingresso illeggibile: il basket resta senza riga
            }
        }

        // Stored only after a complete scan, so a cancelled scan leaves the previous cache entry
        // in place.
        Files[key] = new FileEntries(info.Length, info.LastWriteTimeUtc, entries);
        return entries;
    }
}
