namespace Selvedex.Core.News;

/// <summary>
/// Per-currency aggregate of headline scores over 1h, 4h and 24h windows.
/// </summary>
public sealed record CurrencySentiment(
    string Currency,
    double Net1h,
    double Net4h,
    double Net24h,
    double Hawkish4h,
    double RiskOff4h,
    int Count24h);
