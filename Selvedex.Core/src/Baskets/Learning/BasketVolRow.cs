namespace Selvedex.Core.Baskets.Learning;

/// <summary>Una riga della tabella della volatilita&apos; dello standard.</summary>
public sealed record BasketVolRow(
    int Bars,
    string ActiveModel,
    double EwmaSigma,
    double HarSigma,
    double ForecastSigma,
    double Average30dSigma,
    double VolRatio,
    double ZInScale,
    double RmseEwma,
    double RmseHar,
    int Scored,
    int Pending,
    DateTime? LastHarFitUtc,
    int Context,
    string ContextLabel);
