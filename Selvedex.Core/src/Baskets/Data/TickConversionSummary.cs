using System;

namespace Selvedex.Core.Baskets.Data
{
    /// <summary>Esito di una conversione tick-to-barra, sintesi diagnostica per l'utente e per il log.</summary>
    /// <param name="TicksSkipped">Tick scartati per prezzi non validi o barra non chiudibile.</param>
    /// <param name="WeekdayGapsOverOneHour">Buchi superiori a un'ora fra barre consecutive in giorni feriali.</param>
    /// <param name="SpikeBars">Barre con spread anomalo rispetto al proprio simbolo (probabile tick outlier).</param>
    /// <param name="MedianSpread">Mediana degli spread delle barre; serve da riferimento per giudicare gli spike.</param>
    public sealed record TickConversionSummary(
        string Symbol,
        long TicksRead,
        long TicksSkipped,
        int Bars,
        DateTime FirstBarUtc,
        DateTime LastBarUtc,
        int WeekdayGapsOverOneHour,
        int SpikeBars,
        double MedianSpread);
}
