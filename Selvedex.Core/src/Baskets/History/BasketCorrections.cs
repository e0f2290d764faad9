/*
 * Reads realised-P&L correction lines from the JSON ledger and overlays them on closed basket
 * rows. TryParse turns each line into a record keyed by basket id and UTC close time. Newest keeps
 * the latest record per key, and Apply matches every row through KeyOf. The JSON helpers are
 * shared with LedgerMarkers, so their defaults (empty string, NaN, default time) apply there too.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Selvedex.Core.Baskets.History;

public sealed record PnlCorrectionRecord(
    DateTime Ts, string RowKey, double PnlGrossUsd, double PnlNetUsd, bool Verified)
{
    public const string Evento = "correzione";
    public const string Kind = "pnl_realizzato";

    public static string KeyOf(BasketOutcomeRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The close time is normalised first, so one instant gives one key whatever its Kind. The
        // round-trip format keeps every tick, so a row and its correction must agree to the tick.
        return row.BasketId + "|" + Utc(row.ClosedUtc).ToString("O", CultureInfo.InvariantCulture);
    }

    public static PnlCorrectionRecord? TryParse(string line)
    {
        // The substring test skips most lines without a JSON parse; the field checks below still
        // decide.
        if (string.IsNullOrEmpty(line) || !line.Contains(Kind, StringComparison.Ordinal)) { return null; }
        try
        {
            using var doc = JsonDocument.Parse(line);
            var e = doc.RootElement;
            if (Str(e, "evento") != Evento || Str(e, "tipo") != Kind) { return null; }
            var key = Str(e, "riga");
            if (key.Length == 0) { return null; }
            // Only a JSON true counts; a string "true", a missing flag or any other value leaves
            // the record unverified.
            bool verified = e.TryGetProperty("verificata", out var v) && v.ValueKind == JsonValueKind.True;
            return new PnlCorrectionRecord(
                LedgerTime(e, "ts"), key, Num(e, "pnl_gross_corretto"), Num(e, "pnl_net_corretto"), verified);
        }
        catch (JsonException) { return null; }
    }

    internal static DateTime Utc(DateTime t) => t.Kind switch
    {
        DateTimeKind.Unspecified => DateTime.SpecifyKind(t, DateTimeKind.Utc),
        DateTimeKind.Local => t.ToUniversalTime(),
        _ => t,
    };

    internal static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;

    internal static double Num(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN;

    // Orario del diario letto in UTC; se illeggibile resta il valore di default.
    internal static DateTime LedgerTime(JsonElement e, string name)
        => DateTime.TryParse(Str(e, name), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var v)
            ? v : default;
}

/// <summary>
/// Il diario storico, applicato: le correzioni del libro sostituiscono
/// il P&amp;L delle righe che nominano.
/// </summary>
public static class BasketCorrections
{
    public const string EstimateMarker = "P&L: stima";
    public const string VenueMarker = "P&L: storico eToro";

    /// <summary>
    /// Una correzione verificata sostituisce lordo e netto; una non
    /// verificata li cancella. Senza correzione, una riga col marchio
    /// della stima o senza netto finito resta non verificata.
    /// </summary>
    public static List<BasketOutcomeRow> Apply(
        IReadOnlyList<BasketOutcomeRow> rows, IEnumerable<PnlCorrectionRecord> corrections)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var latest = Newest(corrections);
        var result = new List<BasketOutcomeRow>(rows.Count);
        foreach (var row in rows)
        {
            if (latest.TryGetValue(PnlCorrectionRecord.KeyOf(row), out var c))
            {
                // A matching correction always overrides the markers. If it is unverified or has
                // no finite net, it erases both amounts; if it is verified but has no finite
                // gross, the net is reused as gross.
                result.Add(!c.Verified || !double.IsFinite(c.PnlNetUsd)
                    ? row with { PnlNetUsd = double.NaN, PnlGrossUsd = double.NaN, Corrected = true, Unverified = true }
                    : row with
                    {
                        PnlGrossUsd = double.IsFinite(c.PnlGrossUsd) ? c.PnlGrossUsd : c.PnlNetUsd,
                        PnlNetUsd = c.PnlNetUsd,
                        Corrected = true,
                        Unverified = false,
                    });
            }
            else if (row.Motivazione.Contains(EstimateMarker, StringComparison.Ordinal)
                     || !double.IsFinite(row.PnlNetUsd))
            {
                // Without a correction, estimated or non-finite figures are kept but flagged.
                result.Add(row with { Unverified = true });
            }
            else { result.Add(row); }
        }
        return result;
    }

    public static Dictionary<string, PnlCorrectionRecord> Newest(IEnumerable<PnlCorrectionRecord> corrections)
    {
        ArgumentNullException.ThrowIfNull(corrections);
        var latest = new Dictionary<string, PnlCorrectionRecord>(StringComparer.Ordinal);
        // OrderBy is stable, so for equal Ts the later input wins. For one key at T1 < T2, the T2
        // record survives whatever order they arrive in.
        foreach (var c in System.Linq.Enumerable.OrderBy(corrections, c => c.Ts)) { latest[c.RowKey] = c; }
        return latest;
    }
}
