/*
 * Turns basket outcome rows that have already been loaded into a dataset summary and an activation
 * checklist for the UI, with no I/O of its own. DatasetStats.Build counts over all rows for the
 * coverage figures and over the labelled training rows for outcomes, P&L statistics and groupings,
 * then calls LabelsSuspect for the warning text. ActivationRules.Build combines the last
 * walk-forward evaluation, a DatasetSummary, the operator switch, rolling performance and the
 * forward summary. It produces display items, three flags and a reason text. Numbers are formatted
 * with the invariant culture, so the output does not depend on the machine locale.
 */
using System.Collections.Generic;
using System.Linq;

namespace Selvedex.Core.Baskets.Learning;

/// <summary>
/// Descrizione del dataset di apprendimento, pronta per la UI. Aggregazione
/// <i>pura</i>: prende le righe già lette e restituisce numeri.
/// </summary>
public static class DatasetStats
{
    /// <summary>
    /// Shared label for an empty mode or an empty or null group key, so those rows fall into one
    /// visible bucket.
    /// </summary>
    private const string UnknownKey = "—";

    /// <summary>
    /// Riga chiusa in <i>Demo</i>?
    /// </summary>
    public static bool IsDemo(string mode) =>
        mode is "Demo" or "DemoApprove" or "DemoAuto";

    /// <summary>Tutte le righe e quelle etichettate usate per l'addestramento.</summary>
    public static DatasetSummary Build(
        IReadOnlyList<Selvedex.Core.Baskets.History.BasketOutcomeRow> all,
        IReadOnlyList<Selvedex.Core.Baskets.History.BasketOutcomeRow> training,
        int withoutEntryRow,
        int entryRowsWithoutFeatures,
        string datasetHash,
        DateTime computedUtc)
    {
        ArgumentNullException.ThrowIfNull(all);
        ArgumentNullException.ThrowIfNull(training);

        int n = training.Count;
        // Any label other than 1 is counted as a loss below, so Losses is always n minus wins.
        int wins = training.Count(r => r.Label == 1);
        // Non-finite P&L values are dropped and the rest sorted ascending, as Quantile requires.
        // Sum, mean and quantiles therefore may cover fewer rows than LabelledRows.
        var pnl = training.Select(r => r.PnlNetUsd).Where(double.IsFinite).Order().ToArray();
        var (suspect, why) = LabelsSuspect(training);
        const int target = 300;
        // Labelled training rows over the target, capped at 1: 150 rows gives 0.5, and 450 gives
        // 1.
        double progress = Math.Min(1d, (double)n / target);
        // Coverage counters read all rows, while outcome figures read only training. DemoClosed
        // counts rows in all that have a label, are not lone legs and have a Demo mode. ByMode and
        // the Group lists sort by count descending, with ties broken by ordinal key so the order
        // is stable.
        return new DatasetSummary(
            ComputedUtc: computedUtc,
            DatasetHash: datasetHash,
            ClosedRows: all.Count,
            LabelledRows: n,
            WithoutEntryRow: withoutEntryRow,
            EntryRowsWithoutFeatures: entryRowsWithoutFeatures,
            LoneLegRows: all.Count(r => r.IsLoneLeg),
            CorrectedRows: all.Count(r => r.Corrected),
            UnverifiedRows: all.Count(r => r.Unverified),
            Wins: wins,
            Losses: n - wins,
            WinRate: n == 0 ? double.NaN : (double)wins / n,
            PnlNetUsd: pnl.Sum(),
            MeanPnlUsd: pnl.Length == 0 ? double.NaN : pnl.Average(),
            MedianPnlUsd: Quantile(pnl, 0.5),
            P5PnlUsd: Quantile(pnl, 0.05),
            FirstOpenedUtc: training.Count == 0 ? null : training.Min(r => r.OpenedUtc),
            LastClosedUtc: training.Count == 0 ? null : training.Max(r => r.ClosedUtc),
            DemoClosed: all.Count(r => r.HasLabel && !r.IsLoneLeg && IsDemo(r.Mode)),
            ActivationTarget: target,
            ActivationProgress: progress,
            ByMode: [.. training
                    .GroupBy(r => r.Mode.Length > 0 ? r.Mode : UnknownKey)
                    .Select(g => new KeyCount(g.Key, g.Count()))
                .OrderByDescending(k => k.Count)
                .ThenBy(k => k.Key, StringComparer.Ordinal)],
            ByBasket: Group(training, r => r.Basket),
            ByPreset: Group(training, r => r.Preset),
            ByExitReason: Group(training, r => r.ExitReason),
            LabelsSuspect: suspect,
            why);
    }

    /// <summary>
    /// Segnali di etichette sospette: win rate troppo alto, P&amp;L sproporzionato
    /// rispetto all'equity all'ingresso, segno del P&amp;L in contrasto con i pip netti.
    /// </summary>
    public static (bool Suspect, string Motivo) LabelsSuspect(
        IReadOnlyList<Selvedex.Core.Baskets.History.BasketOutcomeRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Each failing check adds one reason. The result is suspect exactly when a reason was
        // added, and the text is the reasons joined with "; ", or empty when there are none.
        var why = new List<string>();
        // The win-rate check needs at least 20 rows, so a short streak is not flagged. With 20
        // rows, 18 wins gives 0.9 and is flagged.
        if (rows.Count >= 20)
        {
            double rate = rows.Average(r => r.Label);
            if (rate >= 0.9)
            {
                why.Add(I($"win rate {rate * 100:0} % su {rows.Count} basket, troppo alto per questa strategia"));
            }
        }
        // Only rows with a finite, positive entry equity and a finite P&L are tested. Equity 10000
        // with P&L −600 exceeds the 500 limit and counts, whatever the sign.
        int anomali = rows.Count(r =>
            double.IsFinite(r.EquityAtEntry) && r.EquityAtEntry > 0 &&
            double.IsFinite(r.PnlNetUsd) && Math.Abs(r.PnlNetUsd) > 0.05 * r.EquityAtEntry);
        if (anomali > 0)
        {
            why.Add(I($"{anomali} basket con un P&L oltre il 5 % dell'equity all'ingresso"));
        }
        int contati = 0, contraddetti = 0;
        foreach (var r in rows)
        {
            // Net pips are gross pips minus cost pips. Rows that are non-finite, under 1 net pip,
            // or at exactly zero P&L are skipped, since their sign carries no comparison.
            double mark = r.PipsGross - r.CostPips;
            if (!double.IsFinite(mark) || Math.Abs(mark) < 1d || !double.IsFinite(r.PnlNetUsd) || r.PnlNetUsd == 0d)
            {
                continue;
            }
            contati++;
            if (Math.Sign(mark) != Math.Sign(r.PnlNetUsd))
            {
                contraddetti++;
            }
        }
        // Needs at least 10 comparable rows and strictly more than 20 % disagreeing: 3 of 10 is
        // flagged, 2 of 10 is not.
        if (contati >= 10 && contraddetti > 0.2 * contati)
        {
            why.Add(I($"il segno del P&L contraddice i pip netti in {contraddetti} basket su {contati}"));
        }
        return (why.Count > 0, string.Join("; ", why));
    }

    /// <summary>
    /// Groups rows by the chosen key with ordinal comparison, mapping null or empty keys to the
    /// shared unknown label. For each group it reports the count, the mean label, and the sum and
    /// mean of finite P&amp;L; the mean is NaN when a group has no finite value.
    /// </summary>
    private static List<GroupStats> Group(
        IReadOnlyList<Selvedex.Core.Baskets.History.BasketOutcomeRow> rows,
        Func<Selvedex.Core.Baskets.History.BasketOutcomeRow, string> key) =>
        rows.GroupBy(r =>
            {
                var k = key(r);
                return k is null || k.Length == 0 ? UnknownKey : k;
            }, StringComparer.Ordinal)
            .Select(g =>
            {
                var pnl = g.Select(r => r.PnlNetUsd).Where(double.IsFinite).ToArray();
                return new GroupStats(g.Key, g.Count(), g.Average(r => r.Label), pnl.Sum(), pnl.Length == 0 ? double.NaN : pnl.Average());
            })
            .OrderByDescending(s => s.Count)
            .ThenBy(s => s.Key, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Quantile su valori già ordinati: indice <c>floor(q·(n−1))</c>, senza
    /// interpolazione. <c>q = 0.5</c> su un numero pari è la media dei due centrali.
    /// </summary>
    public static double Quantile(IReadOnlyList<double> sorted, double q)
    {
        // The input must already be ascending, because nothing here sorts it; an empty list yields
        // NaN.
        ArgumentNullException.ThrowIfNull(sorted);
        if (sorted.Count == 0)
        {
            return double.NaN;
        }
        // The median branch matches by exact equality, so only the literal 0.5 averages the two
        // middle values: with 4 values it returns the mean of indices 1 and 2.
        if (q == 0.5)
        {
            int mid = sorted.Count / 2;
            return sorted.Count % 2 == 0 ? 0.5 * (sorted[mid - 1] + sorted[mid]) : sorted[mid];
        }
        // With 20 values, q 0.05 gives floor(0.95) = 0, the smallest value. The clamp keeps a q
        // outside 0..1 inside the array.
        return sorted[Math.Clamp((int)Math.Floor(q * (sorted.Count - 1)), 0, sorted.Count - 1)];
    }

    /// <summary>
    /// Formats interpolated messages with the invariant culture, so figures such as the win rate
    /// render the same on any machine.
    /// </summary>
    private static string I(System.FormattableString s) =>
        s.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// La checklist di attivazione. Un fatto per riga, con la sua fonte.
/// </summary>
public static class ActivationRules
{
    /// <summary>
    /// <paramref name="lastCycle"/> <c>null</c> quando il ciclo non è mai stato
    /// eseguito: le righe che dipendono dalla valutazione restano senza esito.
    /// </summary>
    public static ActivationChecklist Build(
        CycleSummary? lastCycle,
        DatasetSummary? dataset,
        bool operatorEnabled,
        bool activeFlag,
        RollingPerformance rolling,
        ForwardSummary? forward)
    {
        ArgumentNullException.ThrowIfNull(rolling);
        // Evaluation of the last cycle. It is null when no cycle ran or the cycle carried none,
        // and then the evaluation-based items have no outcome.
        var ev = lastCycle?.Logistic;
        const int target = 300;
        // Prefers the evaluation's own row count, then the dataset's labelled rows, then 0. The
        // item's source text switches on whether the evaluation was present.
        int rows = ev?.Rows ?? dataset?.LabelledRows ?? 0;

        // Each item's pass value is null when its input is missing or non-finite, so it can be
        // shown as undecided rather than failed. The pnlFilter item stays open when AUC is
        // non-finite. The rolling AUC guard is judged only while activeFlag is set.
        var items = new List<ActivationItem>(9)
        {
            new("rows", "Basket etichettati", Int(rows), I($"≥ {target}"), rows >= target,
                ev is null ? "dataset" : "ultimo ciclo"),
            new("auc", "AUC walk-forward", Num(ev?.Auc, "0.000"), "≥ " + Dec(ModelEvaluator.MinAuc, "0.00"),
                ev is null || !double.IsFinite(ev.Auc) ? null : ev.Auc >= ModelEvaluator.MinAuc,
                "ultimo ciclo"),
            new("aucLow", "Estremo inferiore IC 95 %", Num(ev?.AucLow, "0.000"), "> 0,50",
                ev is null || !double.IsFinite(ev.AucLow) ? null : ev.AucLow > 0.5,
                "ultimo ciclo (bootstrap)"),
            new("pnlFilter", "P&L filtrato > P&L totale",
                ev is null ? "—" : Dec(ev.PnlFilteredUsd, "0") + " contro " + Dec(ev.PnlAllUsd, "0") + " USD",
                "filtrato > totale",
                ev is null || !double.IsFinite(ev.Auc) ? null : ev.PnlFilteredUsd > ev.PnlAllUsd,
                "ultimo ciclo"),
            new("dsr", "DSR del filtrato", Num(ev?.DsrFiltered, "0.00"), "≥ " + Dec(ModelEvaluator.MinDsr, "0.00"),
                ev is null || !double.IsFinite(ev.DsrFiltered) ? null : ev.DsrFiltered >= ModelEvaluator.MinDsr,
                "ultimo ciclo"),
            new("demo300", "Chiusi in Demo", dataset is null ? "—" : Int(dataset.DemoClosed),
                I($"≥ {target}"), dataset is null ? null : dataset.DemoClosed >= target,
                "baskets.csv (ADR-0006)"),
            new("forwardPnl", "P&L netto forward pre-registrato",
                forward is null ? "—" : Dec(forward.PnlNetUsd, "0.00") + " USD su " + Int(forward.Rows) + " righe",
                "≥ 0", forward is null ? null : forward.PnlNetUsd >= 0,
                forward is null ? "knowledge/forward_registry.csv assente" : "knowledge/forward_registry.csv"),
            new("operator", "learning.enabled", operatorEnabled ? "sì" : "no", "sì", operatorEnabled,
                "Impostazioni ▸ Strategia (decide l'operatore)"),
            new("rollingAuc", "AUC mobile 100 (guardia)", Num(rolling.Auc100, "0.000"), "≥ " + Dec(ModelEvaluator.DeactivationAuc, "0.00") + " mentre è attivo",
                activeFlag && double.IsFinite(rolling.Auc100) ? rolling.Auc100 >= ModelEvaluator.DeactivationAuc : null,
                "probabilità all'ingresso dei basket chiusi"),
        };

        // The overall verdict comes only from the evaluation's PassesActivation, not from the
        // items above. With no cycle it is false.
        bool wouldActivate = ev?.PassesActivation == true;
        // Readiness needs both the Demo closed count at the target and a non-negative forward P&L.
        // A missing dataset or forward summary makes it false.
        bool forwardOk = dataset is not null && dataset.DemoClosed >= target && forward is not null && forward.PnlNetUsd >= 0;
        // On failure the reason lists only the failing parts, joined with "; ". A passing
        // evaluation with a ready dataset but learning switched off yields just the operator
        // sentence.
        string reason = wouldActivate && forwardOk && operatorEnabled
            ? "tutte le condizioni sono soddisfatte: il cancello filtra gli ingressi"
            : string.Join("; ", new[]
            {
                ev is null ? "nessun ciclo eseguito: la valutazione walk-forward manca"
                    : !wouldActivate ? "walk-forward: " + ev.Motivazione : null,
                !forwardOk ? I($"ADR-0006: servono {target} basket chiusi in Demo (ora {dataset?.DemoClosed ?? 0}) e un P&L forward ≥ 0 sulla pre-registrazione") : null,
                !operatorEnabled ? "l'operatore non ha acceso l'apprendimento (learning.enabled)" : null,
            }.Where(s => s is not null));

        return new ActivationChecklist(
            PassesWalkForward: wouldActivate,
            PassesDemoForward: forwardOk,
            OperatorEnabled: operatorEnabled,
            Motivazione: reason,
            Items: items);
    }

    private static string Int(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Shows a dash for null or non-finite values. Otherwise Dec formats with the invariant culture
    /// and swaps the point for a comma, so 0.55 with "0.00" becomes "0,55".
    /// </summary>
    private static string Num(double? v, string format) =>
        v is null || !double.IsFinite(v.Value) ? "—" : Dec(v.Value, format);

    /// <summary>Numero in italiano, per le soglie della UI.</summary>
    public static string Dec(double v, string format) =>
        double.IsFinite(v) ? v.ToString(format, System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',') : "—";

    private static string I(System.FormattableString s) => s.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
