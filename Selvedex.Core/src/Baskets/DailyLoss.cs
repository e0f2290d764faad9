/*
 * Applies the daily loss cap to net equity, measured against the day's opening net equity. IsHit
 * reports when the loss reaches the cap, and UsedFraction reports how much of the cap is spent,
 * under the same preconditions.
 */
namespace Selvedex.Core.Baskets;

/// <summary>
/// Stop giornaliero sull'<b>equity netta del giorno</b> — distinto dal drawdown totale, che ha un'altra
/// base (il picco dello storico).
/// </summary>
public static class DailyLoss
{
    /// <summary>Perdita raggiunta o superata per oggi.</summary>
    public static bool IsHit(double dayStartNetEquity, double netEquityNow, double dailyLossPct)
        => dayStartNetEquity > 0 && double.IsFinite(netEquityNow) && dailyLossPct > 0
           && dayStartNetEquity - netEquityNow >= dayStartNetEquity * dailyLossPct / 100.0;

    /// <summary>
    /// Quota del tetto consumata, da 0 a 1 (1 = tetto raggiunto o superato), perché il pannello mostri
    /// quanto siamo vicini <b>prima</b> del blocco. <c>NaN</c> se il tetto è disattivo o l'equity di
    /// riferimento non è definita — stessi presupposti di <see cref="IsHit"/>, così non si dipinge una
    /// percentuale dove nessun arresto potrà mai scattare.
    /// </summary>
    public static double UsedFraction(double dayStartNetEquity, double netEquityNow, double dailyLossPct)
    {
        // Written as !(x > 0) so that NaN also fails, matching the guards in IsHit.
        if (!(dayStartNetEquity > 0) || !double.IsFinite(netEquityNow) || !(dailyLossPct > 0))
            return double.NaN;

        double cap = dayStartNetEquity * dailyLossPct / 100.0;
        // A start of 10000 at 3% gives a cap of 300, and equity 9850 yields 150/300 = 0.5. A gain
        // gives a negative ratio, which is clamped to 0.
        return Math.Clamp((dayStartNetEquity - netEquityNow) / cap, 0.0, 1.0);
    }
}
