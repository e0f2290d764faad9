/*
 * Tracks the peak of equity net of deposits and withdrawals, and the drawdown from that peak. Each
 * Observe compares the balance with the previous one and removes realised trading results.
 * Anything left beyond a tolerance is booked as a cash movement. NetEquity subtracts the running
 * sum of these movements, so a withdrawal does not look like a loss. Rebase and Restore set the
 * balance reference without booking a movement, and ResetPeak is the only way the peak goes down.
 */
namespace Selvedex.Core.Baskets;

/// <summary>Un movimento di cassa attribuito, fra un'osservazione e la successiva.</summary>
public sealed record CashMovement(
    DateTime TimeUtc,
    double Amount,
    double BalanceBefore,
    double BalanceAfter,
    double ClosedNetInBetween,
    string Motivazione);

/// <summary>
/// Picco dell'<b>equity netta</b> e drawdown, al netto dei movimenti di cassa, così un prelievo non
/// viene scambiato per perdita. La differenza fra il saldo osservato prima e dopo, una volta sottratto
/// il guadagno realizzato nel frattempo, è il movimento di cassa; quello che resta è effetto di mercato.
/// Una tolleranza assorbe il fatto che commissioni e swap intanto scalano il saldo.
/// </summary>
public sealed class EquityTracker
{
    /// <summary>Massimo dell'equity netta osservato dall'avvio o dall'ultimo ripristino.</summary>
    public double PeakNetEquity { get; private set; }

    /// <summary>Somma dei movimenti di cassa attribuiti.</summary>
    public double CumulativeCashFlow { get; private set; }

    /// <summary>Quando ha osservato per l'ultima volta.</summary>
    public DateTime LastObservedUtc { get; private set; }

    /// <summary>
    /// The floor of the tolerance in USD, used when the proportional part is smaller.
    /// </summary>
    public double MinimumUsd { get; init; } = 10.0;
    /// <summary>
    /// A fraction of the balance, not a percentage: 0.0025 means 0.25%.
    /// </summary>
    public double TolerancePct { get; init; } = 0.0025;

    /// <summary>Equity al netto dei movimenti di cassa attribuiti.</summary>
    public double NetEquity(double equity) => equity - CumulativeCashFlow;

    /// <summary>Picco espresso come equity lorda, cioè con i movimenti di cassa attribuiti sommati.</summary>
    public double PeakEquity => PeakNetEquity + CumulativeCashFlow;

    /// <summary>Quanto il portafoglio è giù dal picco, come frazione. 0 se il picco non è positivo.</summary>
    public double Drawdown(double equity)
        => PeakNetEquity > 0 ? Math.Max(0, (PeakNetEquity - NetEquity(equity)) / PeakNetEquity) : 0;

    /// <summary>
    /// L'osservazione del momento. Restituisce il movimento di cassa riconosciuto, o null se non ce n'è.
    /// </summary>
    public CashMovement? Observe(DateTime now, double balance, double equity, double closedNetSinceLast)
    {
        CashMovement? moved = null;

        // A non-finite realised figure returns before any state changes, so the next call still
        // compares with the older balance.
        if (!double.IsFinite(closedNetSinceLast))
            return null;

        // LastBalance is NaN until the first observation or a restore, so the first call only sets
        // the reference.
        if (double.IsFinite(LastBalance))
        {
            // A balance going from 10000 to 9500 with +100 closed gives 9500−10000−100 = −600. The
            // tolerance is max(10, 9500×0.0025 = 23.75), so a 600 withdrawal is booked and net
            // equity stays 600 above gross equity.
            double mossa = balance - LastBalance - closedNetSinceLast;
            double tol = Math.Max(MinimumUsd, Math.Abs(balance) * TolerancePct);

            // Smaller gaps, such as commissions and swaps, stay in net equity as market effect.
            if (Math.Abs(mossa) > tol)
            {
                CumulativeCashFlow += mossa;
                moved = new CashMovement(now, mossa, LastBalance, balance, closedNetSinceLast,
                    string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"{(mossa > 0 ? "accredito" : "prelievo")} di {Math.Abs(mossa):F2} USD: saldo da {LastBalance:F2} a {balance:F2} "
                        + $"con {closedNetSinceLast:+0.00;-0.00} USD di chiusure nel frattempo; picco e drawdown non ne tengono conto"));
            }
        }

        LastBalance = balance;
        LastObservedUtc = now;
        // The peak is taken after the movement is booked, so a deposit never raises it by itself.
        double net = NetEquity(equity);
        if (net > PeakNetEquity)
            PeakNetEquity = net;
        return moved;
    }

    /// <summary>Il nuovo picco parte dall'equity netta <b>d'ora</b>, poi si aggiorna da solo.</summary>
    public void ResetPeak(double equity) => PeakNetEquity = NetEquity(equity);

    /// <summary>
    /// Riallinea il riferimento al saldo senza attribuire movimenti di cassa.
    ///
    /// Il picco viene aggiornato con l'equity netta attuale.
    /// </summary>
    public void Rebase(DateTime now, double balance, double equity)
    {
        LastBalance = balance;
        LastObservedUtc = now;
        double net = NetEquity(equity);
        if (net > PeakNetEquity)
            PeakNetEquity = net;
    }

    /// <summary>Valore neutro <c>NaN</c>: quando il saldo non è stato ancora osservato, il primo giro non ha un confronto.</summary>
    public double LastBalance { get; private set; } = double.NaN;

    public EquityTracker() { }

    /// <summary>Riprende picco, flusso netto e riferimento di cassa salvati. Un picco negativo o un flusso non finito tornano a 0.</summary>
    public void Restore(double peakNetEquity, double cumulativeCashFlow, double lastBalance, DateTime lastObservedUtc)
    {
        PeakNetEquity = Math.Max(0, peakNetEquity);
        CumulativeCashFlow = double.IsFinite(cumulativeCashFlow) ? cumulativeCashFlow : 0;
        // lastBalance is kept as given; a NaN value makes the next Observe a fresh start.
        LastBalance = lastBalance;
        LastObservedUtc = lastObservedUtc;
    }
}
