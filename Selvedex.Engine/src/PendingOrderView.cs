using System;

namespace Selvedex.Engine;

/// <summary>Ordine mandato al broker in attesa di fill.</summary>
public sealed record PendingOrderView(
    string ClientRef,
    long OrderId,
    string Basket,
    string BasketId,
    string Leg,
    string Symbol,
    bool IsBuy,
    double RequestedUnits,
    DateTime SentUtc,
    string LastStatus,
    int Checks);
