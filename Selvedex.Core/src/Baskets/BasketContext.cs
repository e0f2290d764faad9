/*
 * Point-in-time inputs for one bar of a two-leg synthetic cross, computed upstream and only read
 * here. As a sealed record with init-only properties, changing a value means creating a new
 * instance with a with-expression. Every required member must be set in the object initializer, or
 * the code does not compile.
 */
namespace Selvedex.Core.Baskets;

/// <summary>Contexte snapshot d'un bar pour le moteur synthétique. Toutes les valeurs sont des <b>observations point-in-time</b>. Les calculs de spread, vol… sont faits en amont et transmis ici.</summary>
public sealed record BasketContext
{
    public required DateTime TimeUtc { get; init; }
    public required string BasketId { get; init; }
    public required string Name { get; init; }
    public required SyntheticCross Cross { get; init; }

    /// <summary>
    /// A and B are the two legs, and the per-leg fields suffixed A or B below refer to them.
    /// </summary>
    public required SymbolSeries A { get; init; }
    public required SymbolSeries B { get; init; }

    //Portefeuille/compte (USD) ---
    public required double Equity { get; init; }
    public double PeakEquity { get; init; }
    public double DailyPnlUsd { get; init; }
    public int OpenBaskets { get; init; }
    public bool SameCrossOpen { get; init; }
    public bool DailyLossHit { get; init; }
    /// <summary>
    /// Ordered comparisons with NaN are always false, so callers must test double.IsNaN first; this
    /// applies to every NaN-defaulted field below.
    /// </summary>
    public double AvailableMargin { get; init; } = double.NaN; // NaN => non vérifié
    public double UsedMargin { get; init; }
    public int LeverageA { get; init; } = 1;
    public int LeverageB { get; init; } = 1;

    //Blocages globaux ---
    public bool EquityStopped { get; init; }
    public bool KillSwitched { get; init; }
    public string? EntriesBlockedReason { get; init; }

    //Marche et calendrier ---
    public bool IsBarClose { get; init; } = true;
    /// <summary>
    /// Both minute counters default to int.MaxValue when unset, so adding to them can overflow int.
    /// </summary>
    public int MinutesToNextHigh { get; init; } = int.MaxValue;
    public int MinutesSinceLastHigh { get; init; } = int.MaxValue;
    public double SurpriseLast { get; init; } = double.NaN;
    public bool JustOpened { get; init; }

    //Sentiment ---
    public double NetSentimentDiff1h { get; init; } = double.NaN;
    public double NetSentimentDiff4h { get; init; } = double.NaN;
    public double NetSentimentDiff24h { get; init; } = double.NaN;
    public double HawkishDiff { get; init; } = double.NaN;
    public double RiskOff { get; init; } = double.NaN;
    public int NewsCount { get; init; }

    // Volatilité ---
    public double SigmaForecast { get; init; } = double.NaN;
    public double SigmaAverage30d { get; init; } = double.NaN;

    // Model ML ---
    public double PMl { get; init; } = double.NaN;
    public bool MlActive { get; init; }

    // Historique des trades ---

    public double LastOutcomes { get; init; } = double.NaN;

    // Cout de transaction ---

    public double MarkupPipsA { get; init; } // Spread symbole A.
    public double MarkupPipsB { get; init; } // Spread symbole B.
    public double CommissionPipsA { get; init; } // Commission symbole A.
    public double OvernightPipsPerDay { get; init; } = double.NaN; // Cout overnight par jour.

    //Conversion USD ---
    public required double PipValueUsdA { get; init; } // Valeur du pips en USD
    public required double PipValueUsdB { get; init; }

    //USD par devise de cotation
    public required double UsdPerQuoteA { get; init; }
    public required double UsdPerQuoteB { get; init; }

    //Données de marché pour les sous paires
    public required Func<string, double?> Mid { get; init; }

    //Snapshot d'une position ouverte sur ce ctx.
    public BasketPosition? Position { get; init; }
}
