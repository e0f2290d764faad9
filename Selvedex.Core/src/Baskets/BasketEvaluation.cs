namespace Selvedex.Core.Baskets;

/// <summary>
/// Snapshot vettoriale delle feature del basket e metriche derivate al momento della valutazione.
/// </summary>
/// <remarks>
/// <para>
/// Una feature non ancora disponibile espone <see cref="double.NaN"/>.
/// </para>
/// </remarks>
public sealed record BasketEvaluation
{
    /// <summary>z-score standardizzato dello spread del basket.</summary>
    public double Z { get; init; } = double.NaN;

    /// <summary>z-score effettivamente usato per il sizing.</summary>
    public double ZInEffective { get; init; } = double.NaN;

    /// <summary>Spread del basket in pip.</summary>
    public double DPips { get; init; } = double.NaN;

    /// <summary>Correlazione a finestra W delle pair del basket.</summary>
    public double RhoW { get; init; } = double.NaN;

    /// <summary>Correlazione a finestra breve delle pair del basket.</summary>
    public double RhoShort { get; init; } = double.NaN;

    /// <summary>Half-life stimato in barre sullo spread.</summary>
    public double HalfLife { get; init; } = double.NaN;

    /// <summary>ATR della pair A in pip.</summary>
    public double AtrPipsA { get; init; } = double.NaN;

    /// <summary>ATR della pair B in pip.</summary>
    public double AtrPipsB { get; init; } = double.NaN;

    /// <summary>Sigma della combinazione lineare X.</summary>
    public double SigmaX { get; init; } = double.NaN;

    /// <summary>Stima EWMA della volatilità di X.</summary>
    public double EwmaVolX { get; init; } = double.NaN;

    /// <summary>Forza di trend di X.</summary>
    public double TrendStrength { get; init; } = double.NaN;

    /// <summary>Spread istantaneo della pair A in pip al momento della valutazione.</summary>
    public double SpreadPipsA { get; init; } = double.NaN;

    /// <summary>Spread istantaneo della pair B in pip al momento della valutazione.</summary>
    public double SpreadPipsB { get; init; } = double.NaN;

    /// <summary>Costo stimato del basket in pip.</summary>
    public double CostPips { get; init; } = double.NaN;

    /// <summary>Break-even win-rate informativo.</summary>
    public double BreakEvenWinRate { get; init; } = double.NaN;

    /// <summary>Componente seno del feature orario ciclico.</summary>
    public double HourSin { get; init; } = double.NaN;

    /// <summary>Componente coseno del feature orario ciclico.</summary>
    public double HourCos { get; init; } = double.NaN;

    /// <summary>Giorno della settimana.</summary>
    public int DayOfWeek { get; init; }

    /// <summary>Prezzo corrente della pair A.</summary>
    public double PriceA { get; init; } = double.NaN;

    /// <summary>Prezzo corrente della pair B.</summary>
    public double PriceB { get; init; } = double.NaN;

    /// <summary>Pip correnti del basket aperto, NaN se non esiste basket.</summary>
    public double PipsOpen { get; init; } = double.NaN;

    /// <summary>P&amp;L corrente del basket aperto in USD, NaN se non esiste basket.</summary>
    public double PnlOpenUsd { get; init; } = double.NaN;

    /// <summary>Numero di barre trascorse dall'apertura del basket.</summary>
    public int BarsHeld { get; init; }
}
