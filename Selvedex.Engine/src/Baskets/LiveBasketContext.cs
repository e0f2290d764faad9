/*
 * Defines the context feature row for a basket and the description of a context feed. Unknown
 * fills each field with a sentinel: int.MaxValue minutes, NaN for every double, zero news and a
 * dash as the label.
 */
namespace Selvedex.Engine.Baskets;

/// <summary>Le feature di contesto di un basket: evento macro in arrivo, sentiment e un dato sulle
/// banche centrali. NaN dove la fonte non ha una lettura.</summary>
/// <remarks>Unità: minuti, conteggi interi, nome dell'evento in NextEventLabel.</remarks>
public sealed record BasketContextFeatures(
    int MinutesToNextHigh,
    int MinutesSinceLastHigh,
    double SurpriseLast,
    double NetSentimentDiff1h,
    double NetSentimentDiff4h,
    double NetSentimentDiff24h,
    double HawkishDiff,
    double RiskOff,
    int NewsCount,
    string NextEventLabel)
{
    /// <summary>Nessuna lettura.</summary>
    public static readonly BasketContextFeatures Unknown = new(
        int.MaxValue, int.MaxValue, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
        0, "—");
}

/// <summary>Un feed contestuale. <see cref="CacheName"/> deriva dal nome; init mantiene
/// <see cref="Equals"/> sui valori.</summary>
public sealed record FeedSource(string Name, Uri Url, string Kind, string Currency = "")
{
    /// <summary>
    /// Computed on each read, so it always follows Name; "ECB News" becomes "ecb_news". It has no
    /// backing field, so record equality compares only the four positional values.
    /// </summary>
    public string CacheName { get => Name.Replace(' ', '_').ToLowerInvariant(); }
}
