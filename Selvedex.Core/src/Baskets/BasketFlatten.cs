/*
 * Two immutable records hold the result of flattening a basket. FlattenReport carries cancelled or
 * filled orders, closed and residual positions, realized P/L and a flat flag. FlattenCloses
 * carries close outcomes and the P/L known so far.
 */
using System.Globalization;
using Selvedex.Core.Broker;
using Selvedex.Core.Baskets;

namespace Selvedex.Core.Baskets;

// Flatten di un basket: porta a ZERO ESPOSIZIONE il perimetro del basket.

public sealed record FlattenReport(
    IReadOnlyList<long> CancelledOrders,
    IReadOnlyList<long> OrdersFilledMeanwhile,
    IReadOnlyList<long> Closed,
    IReadOnlyList<long> Residue,
    double RealizedPnlUsd,
    bool Flat,
    string Summary)
{
    /// <summary>
    /// Either way the state starts with "Halted"; only a non-flat result adds the residue suffix.
    /// </summary>
    public string State => Flat ? "Halted" : "Halted-Residuo";
    // Chiusure avvenute il cui P/L eToro non si e' potuto leggere: il P/L realizzato e' incompleto.
    public int UnknownPnl { get; init; }
}

// Le chiusure di un flatten (eseguite e fallite) + il P/L realizzato noto (positivo = profitto,
// negativo = perdita) + il conteggio delle chiusure il cui P/L eToro non si e' potuto leggere.
public sealed record FlattenCloses(List<long> Closed, List<long> Failed, double RealizedKnown,
    int UnknownPnl, IReadOnlyList<(FlattenTarget Target, CloseOutcome Outcome)> Outcomes)
{
    /// <summary>
    /// The sign is always shown and the number is culture-invariant. For example, -3.5 with
    /// UnknownPnl 2 gives "-3.50 USD noti, 2 da confermare con lo storico eToro". When UnknownPnl
    /// is zero, the suffix is dropped.
    /// </summary>
    public string Describe() =>
        $"{RealizedKnown.ToString("+0.00;-0.00", CultureInfo.InvariantCulture)} USD noti" +
        $"{(UnknownPnl > 0 ? $", {UnknownPnl} da confermare con lo storico eToro" : string.Empty)}";
}
