/*
 * Recognises the ledger lines that are not P&L fixes: feature-unreliability masks, correction
 * lines of a given kind, and verification backfills. Each method filters by substring before
 * parsing, reuses the PnlCorrectionRecord JSON helpers, and treats malformed JSON as no match.
 */
using System;
using System.Text.Json;

namespace Selvedex.Core.Baskets.History;

/// <summary>
/// I marchi del diario oltre il P&amp;L: storia di una feature e agganci
/// per le note che il libro commenta.
/// </summary>
public static class LedgerMarkers
{
    public const string FeatureUnreliable = "feature_inaffidabile";
    public const string ProceedsNotes = "pnl_note_proceeds";
    public const string BackfillEvento = "verifica_realizzato";

    public static bool TryParseFeatureMask(string line, out string feature, out DateTime untilUtc)
    {
        // On false the outputs may still hold a partly read value, such as a feature name with a
        // default untilUtc.
        feature = string.Empty; untilUtc = default;
        if (string.IsNullOrEmpty(line) || !line.Contains(FeatureUnreliable, StringComparison.Ordinal)) { return false; }
        try
        {
            using var doc = JsonDocument.Parse(line);
            var e = doc.RootElement;
            if (PnlCorrectionRecord.Str(e, "evento") != PnlCorrectionRecord.Evento
                || PnlCorrectionRecord.Str(e, "tipo") != FeatureUnreliable) { return false; }
            feature = PnlCorrectionRecord.Str(e, "feature");
            untilUtc = PnlCorrectionRecord.LedgerTime(e, "fino_a");
            // An unreadable fino_a yields the default time, which this test rejects.
            return feature.Length > 0 && untilUtc != default;
        }
        catch (JsonException) { return false; }
    }

    public static bool IsCorrectionOfKind(string line, string kind)
    {
        // An empty kind passes this test and then matches any correction line whose tipo is
        // missing or not a string, since Str returns empty for both.
        if (string.IsNullOrEmpty(line) || !line.Contains(kind, StringComparison.Ordinal)) { return false; }
        try
        {
            using var doc = JsonDocument.Parse(line);
            var e = doc.RootElement;
            return PnlCorrectionRecord.Str(e, "evento") == PnlCorrectionRecord.Evento
                && PnlCorrectionRecord.Str(e, "tipo") == kind;
        }
        catch (JsonException) { return false; }
    }

    public static bool TryParseBackfill(string line, out DateTime untilUtc, out string mode)
    {
        untilUtc = default; mode = string.Empty;
        if (string.IsNullOrEmpty(line) || !line.Contains(BackfillEvento, StringComparison.Ordinal)) { return false; }
        try
        {
            using var doc = JsonDocument.Parse(line);
            var e = doc.RootElement;
            // Backfills use their own evento and carry no tipo; mode is optional and comes back
            // empty when absent.
            if (PnlCorrectionRecord.Str(e, "evento") != BackfillEvento) { return false; }
            untilUtc = PnlCorrectionRecord.LedgerTime(e, "fino_a");
            mode = PnlCorrectionRecord.Str(e, "mode");
            return untilUtc != default;
        }
        catch (JsonException) { return false; }
    }
}
