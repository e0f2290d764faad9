using Selvedex.Core.Baskets;
using Selvedex.Core.Broker;
using System;
using System.Collections.Generic;

namespace Selvedex.Engine;

/// <summary>
/// Posizioni aperte lette dal broker, viste esclusivamente come snapshot:
/// dati osservati tal quali, nessuna interpretazione di segni, lati o valori
/// che l'adapter non espone.
/// </summary>
public sealed record PositionsView(
    DateTime AsOfUtc,
    string Problem,
    IReadOnlyList<AccountPositionView> Rows)
{
    /// <summary>Nessuna lettura disponibile.</summary>
    public static readonly PositionsView Empty =
        new(DateTime.MinValue, string.Empty, Array.Empty<AccountPositionView>());
}

/// <summary>Una posizione del conto con simbolo, pip, origine e basket di appartenenza.</summary>
public sealed record AccountPositionView(
    BrokerPosition Position,
    string Symbol,
    double Pip,
    PositionOrigin Origin,
    string Basket,
    string BasketId,
    string Leg,
    string Reason)
{
    /// <summary>Origine come etichetta testuale.</summary>
    public string OriginName => Origin switch
    {
        PositionOrigin.Basket              => "basket",
        PositionOrigin.OrphanBot           => "orfana-bot",
        _                                  => "esterna",
    };
}
