namespace Selvedex.Bot.Ui;

/// <summary>Modalità di visualizzazione del grafico prezzi.</summary>
public enum PriceChartMode
{
    /// <summary>
    /// Zero is the default mode.
    /// </summary>
    Candles = 0,
    Live = 1,
}
