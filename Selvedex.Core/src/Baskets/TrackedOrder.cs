/*
 * Records one order from submission until it resolves. The init-only properties keep what was
 * requested, while the settable ones collect what the broker reports. Apply folds an OrderOutcome
 * into the order and decides whether it is filled, rejected, canceled or still pending. ToOutcome
 * turns the current state back into an OrderOutcome, and Describe renders a single log line.
 */
using System.Globalization;
using Selvedex.Core.Broker;

namespace Selvedex.Core.Baskets;

/// <summary>
/// Stato di un ordine inviato a eToro mentre non sappiamo ancora come va a
/// finire.
/// </summary>
public sealed class TrackedOrder
{
    public required string ClientRef { get; init; }
    /// <summary>
    /// Stays 0 until an outcome carries a positive order id.
    /// </summary>
    public long OrderId { get; set; }
    public required string Symbol { get; init; }
    public required long InstrumentId { get; init; }
    public required bool IsBuy { get; init; }
    public required double RequestedUnits { get; init; }
    public double ExecutedUnits { get; set; }
    public double RequestedPrice { get; init; }
    public double FillRate { get; set; }
    public double Fees { get; set; }
    public required string Basket { get; init; }
    public string BasketId { get; init; } = string.Empty;
    public required OrderLeg Leg { get; init; }
    public required DateTime SentUtc { get; init; }

    /// <summary>
    /// Etichetta dello stato ricevuta dal broker; StatusId resta accanto a
    /// supporto dei confronti.
    /// </summary>
    public string LastStatus { get; set; } = "Sent";
    /// <summary>
    /// Numerico dello stato, tenuto accanto alla descrizione perche' i
    /// confronti decisivi (7 e 9, cancellato) restino inequivocabili anche
    /// se cambiasse il tono della descrizione.
    /// </summary>
    public int StatusId { get; set; }
    public OrderResolution Resolution { get; set; } = OrderResolution.Pending;
    public string Error { get; set; } = string.Empty;
    public DateTime? ResolvedUtc { get; set; }
    public long PositionId { get; set; }

    /// <summary>
    /// Quale canale ha prodotto l'esito: "stream", "poll" o vuoto se non
    /// abbiamo ancora un esito.
    /// </summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>
    /// Checks and LastCheckUtc are not touched by the methods of this class.
    /// </summary>
    public bool IsPending => Resolution == OrderResolution.Pending;
    public int Checks { get; set; }
    public DateTime LastCheckUtc { get; set; }

    /// <summary>Modalita' del ciclo che l'ha aperto.</summary>
    public string Mode { get; init; } = string.Empty;

    /// <summary>Motivazione: perche' il modello ha deciso.</summary>
    public string Motivazione { get; init; } = string.Empty;

    public TimeSpan Age(DateTime now) => now - SentUtc;

    /// <summary>Applica un esito ricevuto dal broker (Filled/Rejected). Restituisce true se risolve.</summary>
    public bool Apply(OrderOutcome outcome, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        // Empty or zero fields in the outcome keep the previous value, so a partial update does
        // not erase known data.
        if (outcome.OrderId > 0) OrderId = outcome.OrderId;
        LastStatus = outcome.Status.Length > 0 ? outcome.Status : LastStatus;
        StatusId = outcome.StatusId != 0 ? outcome.StatusId : StatusId;
        if (outcome.Error.Length > 0) Error = outcome.Error;
        if (outcome.Source.Length > 0) Source = outcome.Source;

        // Filled is tested first, so an outcome marked both filled and rejected counts as a fill;
        // Apply does not look at the current Resolution, so a later outcome replaces an earlier
        // result.
        if (outcome.Filled)
        {
            Resolution = OrderResolution.Filled;
            ResolvedUtc = outcome.TimeUtc == default ? now : outcome.TimeUtc;
            if (outcome.PositionId != 0) PositionId = outcome.PositionId;
            // Units of 0 or less fall back to RequestedUnits; for example, requested 3 with Units
            // 0 records 3 executed.
            ExecutedUnits = outcome.Units > 0 ? outcome.Units : RequestedUnits;
            FillRate = outcome.FillRate;
            Fees = outcome.Fees;
            return true;
        }

        if (outcome.Rejected)
        {
            // 7 e 9 valgono come cancellazione; il match sul numerico resta
            // valido anche se la descrizione cambiasse tono.
            var canceled = outcome.StatusId is 7 or 9
                           || outcome.Status.Contains("cancel", StringComparison.OrdinalIgnoreCase);
            Resolution = canceled ? OrderResolution.Canceled : OrderResolution.Rejected;
            ResolvedUtc = now;
            return true;
        }

        // With neither flag set the order stays Pending, though the status, error and source above
        // may already have changed.
        return false;
    }

    /// <summary>
    /// Canceled and Rejected both map to Rejected = true, so the distinction survives only in
    /// Status and StatusId; while the order is pending, TimeUtc falls back to SentUtc.
    /// </summary>
    public OrderOutcome ToOutcome() => new(
        Filled: Resolution == OrderResolution.Filled,
        Rejected: Resolution is OrderResolution.Rejected or OrderResolution.Canceled,
        OrderId: OrderId,
        PositionId: PositionId,
        FillRate: FillRate,
        Units: ExecutedUnits,
        TimeUtc: ResolvedUtc ?? SentUtc,
        Fees: Fees,
        Status: LastStatus,
        Error: Error)
    {
        RequestedUnits = RequestedUnits,
        StatusId = StatusId,
        Source = Source
    };

    /// <summary>
    /// ClientRef is cut to its first 8 characters, or fewer if it is shorter; with invariant
    /// culture and 0.##, 1.5 units print as "1.5" and 2 as "2".
    /// </summary>
    public string Describe() => string.Create(CultureInfo.InvariantCulture,
        $"{Leg} {Basket} {(IsBuy ? "long" : "short")} {RequestedUnits:0.##} {Symbol} (ordine {OrderId}, rif. {ClientRef[..Math.Min(8, ClientRef.Length)]}): {LastStatus}{(Error.Length > 0 ? " — " + Error : string.Empty)}");
}
