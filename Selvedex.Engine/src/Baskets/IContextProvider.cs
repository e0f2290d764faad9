namespace Selvedex.Engine.Baskets;

/// <summary>Supplies the market context the baskets are evaluated against.</summary>
public interface IContextProvider
{
    /// <summary>The context features for one basket's currencies.</summary>
    BasketContextFeatures For(string longCurrency, string shortCurrency, string commonCurrency, DateTime nowUtc);

    /// <summary>Whether the market opened within the given delay.</summary>
    bool JustOpened(DateTime nowUtc, int openDelayMinutes);

    /// <summary>The context row at the given time.</summary>
    ContextRow Row(DateTime nowUtc);

    /// <summary>The current context view.</summary>
    ContextView View { get; }

    /// <summary>Refreshes the sentiment data.</summary>
    void RefreshSentiment(DateTime nowUtc);

    /// <summary>Refreshes the context.</summary>
    Task RefreshAsync(DateTime nowUtc, CancellationToken ct);
}
