namespace Selvedex.Core.News;

using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// A headline with its net sentiment, hawkish component, risk-off
/// component and the currencies it concerns.
/// </summary>
public sealed record ScoredItem(
    NewsItem Item,
    double Net,
    double Hawkish,
    double RiskOff,
    IReadOnlyList<string> Currencies)
{
    /// <summary>A feed "what just broke" line: time, tags, scores, title.</summary>
    public string Describe() =>
        string.Create(CultureInfo.InvariantCulture,
            $"{Item.PublishedUtc:HH:mm} [{string.Join(",", Currencies)}] net {Net:+0.00;-0.00} hawk {Hawkish:+0.00;-0.00} riskoff {RiskOff:+0.00;-0.00}: {Item.Title}");
}
