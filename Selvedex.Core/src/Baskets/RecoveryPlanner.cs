/*
 * Turns each inherited position into a RecoveryRow and renders the rows as CSV plus a one-line
 * count. ForBasket maps a live BasketDecision onto close or keep, while ForOrphan and ForForeign
 * build fixed close and report rows with no statistics. Csv writes the header and then one ToCsv
 * line per row, and Summary counts rows by their decision text. The rows share no state, and
 * Summary relies on the three decision literals these builders produce.
 */
using System.Globalization;
using System.Text;

namespace Selvedex.Core.Baskets;

/// <summary>
/// A read-only row reporting one position as a post-gap recovery would see it.
/// Nothing here acts: it judges, with the same logic live trading uses, what each
/// inherited position is doing after the account was left unattended.
/// </summary>
public sealed record RecoveryRow(
    string Position, string Basket, string Decisione, string Motivo,
    double Z, double Rho, int BarsHeld, double Pnl, string Motivazione)
{
    /// <summary>The CSV header.</summary>
    public const string Header =
        "posizione;basket;decisione;motivo;z;rho;barsHeld;pnl;motivazione";

    /// <summary>One semicolon-separated row. The free-text reason is last, and its
    /// own ; and newlines are neutralised so the columns stay countable.</summary>
    public string ToCsv() =>
        string.Join(';', [Position, Basket, Decisione, Motivo, N(Z), N(Rho),
            BarsHeld.ToString(System.Globalization.CultureInfo.InvariantCulture), N(Pnl),
            Motivazione.Replace(';', ',').Replace('\n', ' ').Replace('\r', ' ')]);

    /// <summary>
    /// Formats up to four decimals with invariant culture, so 1.23456 becomes 1.2346 and 2.0
    /// becomes 2; NaN or infinity gives an empty cell, which is how orphan and foreign rows leave z
    /// and rho blank.
    /// </summary>
    private static string N(double v) => double.IsFinite(v)
        ? v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)
        : string.Empty;
}

/// <summary>
/// The post-gap recovery report. After a long unattended gap the account holds no
/// memory of which trades were whose, so each inherited position is judged on its
/// present statistics alone: this merely decides, for every position, whether
/// the supervisor would close it or keep it — and reports.
/// </summary>
public static class RecoveryPlanner
{
    /// <summary>Completed bars of the given interval across an inactivity gap.</summary>
    public static int BarsElapsed(TimeSpan inactivity, TimeSpan barInterval)
    {
        // A zero or negative gap or interval yields no bars, which also keeps the division below
        // from using a zero divisor.
        if (inactivity <= TimeSpan.Zero || barInterval <= TimeSpan.Zero) return 0;
        // Partial bars are dropped: a 100-minute gap over 15-minute bars is 6.67, floored to 6.
        return (int)Math.Floor(inactivity.Ticks / (double)barInterval.Ticks);
    }

    /// <summary>
    /// The row for one inherited basket, from the decision every live bar uses: a
    /// supervisor Exit means close, a Hold means keep; the motivo is that
    /// decision's own reason.
    /// </summary>
    public static RecoveryRow ForBasket(
        string basket, string basketId, BasketDecision decision, int barsHeld)
    {
        ArgumentNullException.ThrowIfNull(decision);
        // Only an Exit kind closes; every other kind is kept with the fixed reason below.
        bool exit = decision.Kind == DecisionKind.Exit;
        // A close takes the first reason code, or exit when the decision carries none.
        string motivo = exit
            ? (decision.ReasonCodes.FirstOrDefault() ?? "exit")
            : "entro le soglie";
        // An empty basketId falls back to the basket name for the position column.
        return new RecoveryRow(
            basketId.Length > 0 ? basketId : basket,
            basket,
            exit ? "chiudi" : "tieni",
            motivo,
            decision.Evaluation.Z,
            decision.Evaluation.RhoW,
            barsHeld,
            decision.Evaluation.PnlOpenUsd,
            decision.Motivazione);
    }

    /// <summary>
    /// A row for a bot orphan: it is always reported as to be closed, with the
    /// classifier's own reason as its motivazione.
    /// </summary>
    public static RecoveryRow ForOrphan(ClassifiedPosition orphan)
    {
        ArgumentNullException.ThrowIfNull(orphan);
        // Orphans have no evaluation, so z and rho are NaN and render as empty cells, bars held is
        // zero, and the PnL is the position's unrealized one.
        return new RecoveryRow(
            orphan.Position.PositionId.ToString(CultureInfo.InvariantCulture),
            orphan.Basket,
            "chiudi",
            "orfana_bot",
            double.NaN,
            double.NaN,
            0,
            orphan.Position.UnrealizedPnl,
            orphan.Reason);
    }

    /// <summary>
    /// A foreign position is reported, never acted on — someone else's book.
    /// </summary>
    public static RecoveryRow ForForeign(ClassifiedPosition foreign)
    {
        ArgumentNullException.ThrowIfNull(foreign);
        // The basket column is left empty and the decision is rapporto, which Summary counts apart
        // from close and keep.
        return new RecoveryRow(
            foreign.Position.PositionId.ToString(CultureInfo.InvariantCulture),
            string.Empty,
            "rapporto",
            "esterna",
            double.NaN,
            double.NaN,
            0,
            foreign.Position.UnrealizedPnl,
            foreign.Reason);
    }

    /// <summary>The full CSV document, header first.</summary>
    public static string Csv(IEnumerable<RecoveryRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var sb = new StringBuilder();
        sb.AppendLine(RecoveryRow.Header);
        // Rows keep the order given, and each one ends with a newline, the last included.
        foreach (var r in rows) sb.AppendLine(r.ToCsv());
        return sb.ToString();
    }

    /// <summary>One human line counting what to close, keep, and report.</summary>
    public static string Summary(TimeSpan inactivity, IReadOnlyList<RecoveryRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Matching is exact, so a row with any other decision text falls in none of the three
        // counts.
        int chiudi = rows.Count(r => r.Decisione == "chiudi");
        int tieni = rows.Count(r => r.Decisione == "tieni");
        int rapporto = rows.Count(r => r.Decisione == "rapporto");
        // Bars are always counted as fifteen-minute ones here, whatever interval the rows came
        // from; a 100-minute gap reads 100 minuti (6 barre M15).
        return string.Create(CultureInfo.InvariantCulture,
            $"inattività di {inactivity.TotalMinutes:0} minuti ({BarsElapsed(inactivity, TimeSpan.FromMinutes(15))} barre M15): " +
            $"{chiudi} da chiudere, {tieni} da tenere, {rapporto} esterne solo riportate");
    }
}
