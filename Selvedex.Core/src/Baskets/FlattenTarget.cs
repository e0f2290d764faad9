namespace Selvedex.Core.Baskets;

/// <summary>Posizione da chiudere col flatten.</summary>
public sealed record FlattenTarget(
    long PositionId,
    long InstrumentId,
    string Symbol,
    bool IsBuy,
    double Units,
    string Basket,
    string Kind);
