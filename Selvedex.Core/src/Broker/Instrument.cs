namespace Selvedex.Core.Broker;

/// <summary>A broker-supported instrument with the quoting metadata the fill-price model needs.</summary>
public sealed record Instrument(
    long Id,
    string Symbol,
    string DisplayName,
    string Type,
    double Pip,           // smallest price increment
    int Digits,           // decimal places of the quoted price
    double MinUnits,
    double MaxUnitsPerOrder,
    double MinExposure,
    int[] AllowedLeverages,
    bool AllowOpen,
    bool AllowShort,
    double MinStopLossPct,
    double MaxStopLossPct,
    string Notes)
{
    /// <summary>Quote currency (character slice 3..6).</summary>
    public string Quote => Symbol.Length >= 6 ? Symbol.Substring(3, 3) : string.Empty;

    /// <summary>Rounds a price to the instrument's decimal precision.</summary>
    public double RoundPrice(double price) => Math.Round(price, Digits);
}
