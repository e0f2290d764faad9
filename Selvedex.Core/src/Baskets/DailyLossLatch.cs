/*
 * Keeps the daily loss stop engaged for the rest of the calendar day it fired, so recovering
 * equity does not reopen trading. Only the day is stored, not the loss.
 */
namespace Selvedex.Core.Baskets;

/// <summary>
/// Stop giornaliero sull'equity netta del giorno: quando la perdita raggiunge il tetto, il blocco resta
/// attivo per il resto di quella giornata. Al cambio di calendario l'attivazione precedente non vale più.
/// </summary>
public sealed class DailyLossLatch
{
    /// <summary>Giorno cui vale l'attivazione corrente; <c>default</c> se il blocco non è mai scattato.</summary>
    public DateOnly Day { get; private set; }

    /// <summary>
    /// A default Day means the stop never fired, so it never matches, not even a default today.
    /// </summary>
    public bool IsLatched(DateOnly today) => Day != default && Day == today;

    /// <summary>
    /// Valuta il tetto e restituisce <c>true</c> se esso è raggiunto ora o se è già scattato oggi.
    /// </summary>
    public bool Evaluate(DateOnly today, double dayStartNetEquity, double netEquityNow, double dailyLossPct)
    {
        bool hit = DailyLoss.IsHit(dayStartNetEquity, netEquityNow, dailyLossPct);
        // A hit that comes without a valid date still blocks this call, but it is not remembered.
        if (hit && today != default)
            Day = today;

        // Returns true while latched even after equity has recovered above the cap.
        return hit || IsLatched(today);
    }

    public DailyLossLatch() { }

    /// <summary>
    /// Imposta un'attivazione ripresa dallo stato salvato. Un giorno diverso da oggi viene scartato.
    /// </summary>
    public void Restore(DateOnly day, DateOnly today)
        => Day = day == default || day != today ? default : day;
}
