/*
 * Checks closed basket rows against the broker's closed-trade history and records every
 * disagreement as an appended correction. RunAsync gathers candidate rows for one account mode,
 * fetches the broker history once, and rebuilds each row's position numbers through PositionMap.
 * It then settles those positions with RealizedSettlement and sorts each candidate into exactly
 * one of three tallies: agreeing, corrected or unverifiable. SameAccount decides which rows belong
 * to the run's mode, and LegacyRowsWereCorrected is a separate query over the same ledger.
 */
namespace Selvedex.Engine.Baskets;

using System.Globalization;
using System.Text.Json;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Broker;

/// <summary>
/// Reconciles every basket's net P&amp;L to eToro's settled record.
///
/// The pass examines rows closed after the backfill watermark and rows whose P&amp;L was estimated
/// from close prices, plus rows whose earlier correction could not yet be verified. Every fix is a
/// <b>correction record</b> written through <c>Ledger.PnlCorrection</c>, carrying the position
/// numbers and the settled figures; the original row is never rewritten.
/// </summary>
public sealed class RealizedBackfill
{
    /// <summary>
    /// The "| P&amp;L:" marker a row's reason text may carry.
    /// </summary>
    private const string SettledMarker = "| P&L: ";

    private readonly Ledger _ledger;
    private readonly string _runId;
    private readonly string _mode;
    /// <summary>
    /// Called once per run with a start date; every candidate is matched against that single
    /// returned list.
    /// </summary>
    private readonly Func<DateTime, CancellationToken, Task<IReadOnlyList<ClosedTrade>>> _history;
    /// <summary>
    /// Passed unchanged to PositionMap.IdsOf for every candidate.
    /// </summary>
    private readonly Func<string, long> _instrumentOf;
    private readonly Action<string> _log;

    public RealizedBackfill(
        Ledger ledger,
        Func<DateTime, CancellationToken, Task<IReadOnlyList<ClosedTrade>>> history,
        string runId,
        string mode,
        Func<string, long> instrumentOf,
        Action<string>? log = null)
    {
        _runId = runId;
        _mode = mode;
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _instrumentOf = instrumentOf ?? throw new ArgumentNullException(nameof(instrumentOf));
        // A missing log becomes a no-op, so the rest of the class calls _log without a null check.
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// One reconciliation pass. Rows in the account's mode not yet settled from the broker history,
    /// closed after the watermark or carrying an estimated P&amp;L, are each compared against the
    /// broker history's settled figure; rows with an unverified correction are looked at again.
    ///
    /// <paramref name="nowUtc"/> bounds the scan: the history is fetched from the day before the
    /// earliest candidate, but never further back than 364 days before <c>now</c>.
    /// </summary>
    public async Task<BackfillReport> RunAsync(DateTime nowUtc, CancellationToken ct)
    {
        // Looked up by PnlCorrectionRecord.KeyOf(row); a row with a record never takes the
        // watermark path again.
        var corrections = BasketCorrections.Newest(_ledger.ReadPnlCorrections());
        // The watermark is read per mode, so each account advances separately.
        var watermark = _ledger.ReadBackfillWatermark(_mode);
        var rows = _ledger.ReadBaskets();
        var candidates = new List<(BasketOutcomeRow Row, bool Repair)>();
        foreach (var r in rows)
        {
            // With the run mode Demo, a row whose mode is a longer spelling starting with Demo
            // still passes.
            if (!SameAccount(r.Mode, _mode)) continue;
            // A row already settled from the broker history has nothing left to check.
            if (r.Motivazione.Contains("P&L: storico eToro", StringComparison.Ordinal)) continue;
            // The true flag marks a repair: the row already has a correction record, so no second
            // unverifiable record is written for it.
            if (corrections.TryGetValue(PnlCorrectionRecord.KeyOf(r), out var correction))
            {
                // A fix already recorded. One no position had come back for is given another look:
                // the closed-position report can land days after a close.
                if (!correction.Verified) candidates.Add((r, true));
                // A verified correction is final, and an unverified one is not also tested against
                // the watermark.
                continue;
            }

            // Rows closed after the watermark, and any row whose P&L was estimated at close.
            bool estimated = r.Motivazione.Contains("P&L: stima", StringComparison.Ordinal);
            // A row closed before the watermark still qualifies when its P&L was only estimated.
            if (r.ClosedUtc > watermark || estimated) candidates.Add((r, false));
        }

        // Returning early skips the history fetch entirely.
        if (candidates.Count == 0) return BackfillReport.None;
        // Truncating to the date means the day before is a whole calendar day.
        var earliest = candidates.Min(r => r.Row.ClosedUtc).Date;

        // The closed-position report reaches back a limited span, so the fetch starts no earlier
        // than 364 days before today.
        var until = earliest.AddDays(-1);
        var floor = nowUtc.Date.AddDays(-364);
        // If the earliest candidate closed 10 days ago, the fetch starts 11 days ago. If it closed
        // 400 days ago, the day before it falls behind the 364-day floor, so the fetch starts at
        // the floor and older trades are not fetched.
        var fetchFrom = until > floor ? until : floor;
        var trades = await _history(fetchFrom, ct).ConfigureAwait(false);

        // All basket rows are passed, not only the candidates.
        var positions = PositionMap.Build(_ledger.ReadOrders(), _ledger.ReadLoneLegNotes(),
            _ledger.ReadEntryFills(), rows);
        int agreeing = 0, corrected = 0, unverifiable = 0, legacyCorrected = 0;
        foreach (var c in candidates)
        {
            var (row, repair) = c;
            var ids = positions.IdsOf(row, trades, _instrumentOf);
            var settlement = RealizedSettlement.Of(ids, trades);
            bool estimated = row.Motivazione.Contains("P&L: stima", StringComparison.Ordinal);

            // Either no position could be rebuilt for the row, or some of its positions are absent
            // from the fetched history.
            if (ids.Count == 0 || !settlement.Complete)
            {
                unverifiable++;
                // A row looked at again already has its unverified record.
                if (!repair) _ledger.PnlCorrection(_runId, row, double.NaN, double.NaN, false, ids,
                    ids.Count == 0
                        ? "posizioni della riga non ricostruibili dai file del bot: P&L non verificabile, riga esclusa dall'addestramento e dai riepiloghi"
                        : string.Create(CultureInfo.InvariantCulture,
                            $"{settlement.Missing.Count} posizioni su {ids.Count} non ritrovate nello storico eToro: P&L non verificabile, riga esclusa dall'addestramento e dai riepiloghi"));
                continue;
            }

            // Only a row with recorded, non-estimated numbers is judged by the cent test.
            if (!repair && !estimated && double.IsFinite(row.PnlNetUsd)
                && Math.Abs(settlement.NetUsd - row.PnlNetUsd) <= 0.01)
            {
                agreeing++;
                continue;
            }

            corrected++;
            // Only first-look rows count as legacy; a repair row may lack the marker, but it is
            // never counted here.
            if (!repair && !row.Motivazione.Contains(SettledMarker, StringComparison.Ordinal)) legacyCorrected++;

            // Estimated takes precedence over repair, and the last wording covers a recorded
            // figure that disagreed with the broker.
            var origin = estimated
                ? "stimato dai prezzi di chiusura"
                : repair
                    ? "non verificabile finora"
                    : "= proceeds della chiusura (margine restituito + profitto), non il realizzato";
            // A settled row carries both the gross and the net figure and is marked verified, so
            // later runs skip it.
            _ledger.PnlCorrection(_runId, row, settlement.GrossUsd, settlement.NetUsd, true, ids,
                string.Create(CultureInfo.InvariantCulture,
                    $"P&L registrato {Signed(row.PnlNetUsd)} USD {origin}; "
                    + $"storico eToro {Signed(settlement.NetUsd)} USD "
                    + $"(netProfit − fees di {ids.Count} posizioni)"));
        }

        // Checked always equals agreeing + corrected + unverifiable, because each candidate
        // reaches exactly one tally.
        var report = new BackfillReport(candidates.Count, agreeing, corrected, unverifiable)
        {
            CorrectedLegacy = legacyCorrected,
        };

        var firstLook = candidates.Where(c => !c.Repair).Select(c => c.Row).ToList();
        // A run that only revisited unverified rows and corrected none writes neither a note nor a
        // log line.
        if (firstLook.Count > 0 || corrected > 0)
        {
            // The note's end time is the latest first-look close if there is one; otherwise it is
            // the latest close among the repaired rows.
            var until2 = (firstLook.Count > 0 ? firstLook : candidates.Select(c => c.Row))
                .Max(r => r.ClosedUtc);
            _ledger.Note(_runId, "verifica_realizzato", string.Empty,
                $"verifica del realizzato sullo storico eToro (conto {_mode}): {report.Describe()}",
                w =>
                {
                    w.WriteString("mode", _mode);
                    w.WriteString("fino_a", until2.ToString("O", CultureInfo.InvariantCulture));
                    w.WriteNumber("righe", report.Checked);
                    w.WriteNumber("concordi", report.Agreeing);
                    w.WriteNumber("corrette", report.Corrected);
                    w.WriteNumber("non_verificabili", report.Unverifiable);
                });
            _log($"verifica del realizzato: {report.Describe()}");
        }

        return report;
    }

    /// <summary>
    /// True when the correction ledger holds a record for any basket row whose text carries no
    /// "| P&amp;L:" marker.
    /// </summary>
    public static bool LegacyRowsWereCorrected(Ledger ledger)
    {
        ArgumentNullException.ThrowIfNull(ledger);

        var recorded = ledger.ReadPnlCorrections();
        if (recorded.Count == 0) return false;
        // Only the row keys matter here; whether a correction was verified is ignored.
        var keys = recorded.Select(c => c.RowKey).ToHashSet();
        // The marker test uses the current basket text, so a correction whose row is no longer in
        // ReadBaskets is not counted.
        return ledger.ReadBaskets().Any(r => !r.Motivazione.Contains(SettledMarker, StringComparison.Ordinal)
            && keys.Contains(PnlCorrectionRecord.KeyOf(r)));
    }

    /// <summary>
    /// Two runs are the same account when their modes name the same account. A row's mode may
    /// record the account under a longer spelling that starts with "Demo" or "Live".
    /// </summary>
    public static bool SameAccount(string rowMode, string mode)
        => rowMode.Equals(mode, StringComparison.OrdinalIgnoreCase)
        || (mode.Equals("Demo", StringComparison.OrdinalIgnoreCase) && rowMode.StartsWith("Demo", StringComparison.OrdinalIgnoreCase))
        || (mode.Equals("Live", StringComparison.OrdinalIgnoreCase) && rowMode.StartsWith("Live", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A signed amount with two decimals, invariant; "—" for a non-finite value.
    /// </summary>
    private static string Signed(double v)
        => double.IsFinite(v) ? v.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) : "—";
}
