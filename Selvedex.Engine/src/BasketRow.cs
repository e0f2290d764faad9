/*
 * Turns one basket's raw numbers and state into dashboard text. Each display property formats the
 * record's values again on every read and caches nothing. Doubles that are not finite show a dash.
 * Signed values use three-part format strings (positive;negative;zero), so zero prints with no
 * sign. Known machine states map to Italian labels, and any other state is shown in lower case.
 */
using System.Globalization;

namespace Selvedex.Engine;

/// <summary>
/// One row of the dashboard's basket grid, already in display form.
/// <para>
/// The display strings (<see cref="PnlDisplay"/>, <see cref="PipsDisplay"/>…) are formatted in
/// the current culture.
/// </para>
/// </summary>
public sealed record BasketRow(
    string Name,
    string PairA,
    string PairB,
    string Cross,
    string State,
    int OpenLegs,
    double PnlUsd,
    double PnlPct,
    double Pips,
    double TpPips,
    double Rho,
    double RhoShort,
    double Z,
    double CostPips,
    double PMl,
    bool MlActive,
    string NextEvent,
    bool Enabled,
    string DisabledReason,
    string Intent,
    double EntryZ,
    int BarsHeld,
    int Adds,
    bool IsOpen,
    double HalfLife)
{
    /// <summary>"+12.34" / "-5.60" — P&amp;L in USD.</summary>
    public string PnlDisplay => PnlUsd.ToString("+#,##0.00;-#,##0.00;0.00", CultureInfo.CurrentCulture);

    /// <summary>"+0.42%" — the P&amp;L as a percentage.</summary>
    public string PnlPctDisplay => PnlPct.ToString("+0.00%;-0.00%;0.00%", CultureInfo.CurrentCulture);

    /// <summary>"—" if the basket is not open — never "0.0", which would look like break-even.</summary>
    public string PipsDisplay => IsOpen ? Pips.ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture) : "—";

    /// <summary>
    /// Rounds to whole pips, so a take-profit of 12.6 shows "13". Like the other numeric columns,
    /// a value that is not finite shows the dash.
    /// </summary>
    public string TpDisplay => double.IsFinite(TpPips) ? TpPips.ToString("0", CultureInfo.CurrentCulture) : "—";

    /// <summary>"—" while the correlation is not a finite number.</summary>
    public string RhoDisplay => double.IsFinite(Rho) ? Rho.ToString("0.00", CultureInfo.CurrentCulture) : "—";

    /// <summary>
    /// A small negative z such as -0.004 rounds to zero and falls into the third section, so it
    /// shows "0.00" rather than "-0.00"; 1.234 shows "+1.23".
    /// </summary>
    public string ZDisplay => double.IsFinite(Z) ? Z.ToString("+0.00;-0.00;0.00", CultureInfo.CurrentCulture) : "—";

    /// <summary>
    /// Cost has one decimal and no sign, so 1.25 shows as "1.3" (or "1,3" in a comma-decimal
    /// culture).
    /// </summary>
    public string CostDisplay => double.IsFinite(CostPips) ? CostPips.ToString("0.0", CultureInfo.CurrentCulture) : "—";

    /// <summary>Marked as shadow when the model is not active: the column is still filled, so the
    /// operator can see what the model <i>would</i> have said.</summary>
    public string PMlDisplay => double.IsFinite(PMl)
        ? PMl.ToString("0.00", CultureInfo.CurrentCulture) + (MlActive ? string.Empty : " (ombra)")
        : "—";

    /// <summary>
    /// Half-life is rounded to a whole number. A value that is not finite shows the dash instead.
    /// </summary>
    public string HalfLifeDisplay => double.IsFinite(HalfLife) ? HalfLife.ToString("0", CultureInfo.CurrentCulture) : "—";

    /// <summary>
    /// Human state. "off" for a disabled basket, regardless of what its machine
    /// last did.
    /// </summary>
    public string StateLabel
        => !Enabled ? "off"
        : State switch
        {
            "Idle" => "in attesa",
            "Entering" => "apertura…",
            "Open" => "aperto",
            "Adding" => "aggiunta…",
            "Exiting" => "chiusura…",
            "PendingA" => "attesa gamba A",
            "PendingB" => "attesa gamba B",
            "Error" => "errore",
            "fermo" => "fermo",
            _ => State.ToLowerInvariant()
        };

    /// <summary>
    /// Hover text: the basket's intent, or — for a disabled one — why it was disabled.
    /// </summary>
    public string Tooltip => Enabled ? Intent : DisabledReason;
}
