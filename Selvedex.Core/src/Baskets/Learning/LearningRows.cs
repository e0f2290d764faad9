/*
 * Builds the display rows for the learning settings page from the values passed in, doing no I/O.
 * Vol turns one pair's volatility statistics into a row with a clamped scale factor. VolContext
 * derives low and high tercile thresholds from a sigma history. Basket assembles a basket's score
 * row, which can embed the row produced by Vol.
 */
using System.Collections.Generic;
using System.Linq;

namespace Selvedex.Core.Baskets.Learning;

/// <summary>
/// Trasformazione fra lo stato in memoria e le righe della pagina
/// Impostazioni ▸ Strategia ▸ Scoring e apprendimento. <i>Funzione pura</i> dei
/// propri argomenti — niente tempo, file, rete.
/// </summary>
public static class LearningRows
{
    /// <summary>
    /// Riga EWMA+HAR da pubblicare per una coppia; <c>null</c> quando non ci sono barre.
    /// </summary>
    public static BasketVolRow? Vol(VolStats s, int context, double volScaleMin, double volScaleMax)
    {
        ArgumentNullException.ThrowIfNull(s);
        // A pair with no bars yields no row, not one full of empty statistics.
        if (s.Bars == 0)
        {
            return null;
        }
        // The scale is the ratio clamped to the given bounds: ratio 1.8 with bounds 0.5 and 1.5
        // gives 1.5. A non-finite ratio stays NaN, and Math.Clamp throws if the minimum exceeds
        // the maximum.
        double scale = s.Ratio;
        return new BasketVolRow(
            Bars: s.Bars,
            ActiveModel: s.ActiveModel,
            EwmaSigma: s.EwmaSigma,
            HarSigma: s.HarSigma,
            ForecastSigma: s.ForecastSigma,
            Average30dSigma: s.Average30dSigma,
            VolRatio: scale,
            ZInScale: double.IsFinite(scale) ? Math.Clamp(scale, volScaleMin, volScaleMax) : double.NaN,
            RmseEwma: s.RmseEwma,
            RmseHar: s.RmseHar,
            Scored: s.Scored,
            Pending: s.Pending,
            LastHarFitUtc: s.LastHarFitUtc,
            Context: context,
            ContextLabel: ThompsonBandit.ContextLabel(context));
    }

    /// <summary>
    /// Soglie del contesto di regime della coppia: i terzili della storia della
    /// sigma. Con meno di 9 valori finiti restano <c>NaN</c>.
    /// </summary>
    public static VolatilityContextSummary VolContext(IReadOnlyList<double> history)
    {
        ArgumentNullException.ThrowIfNull(history);
        // Non-finite sigmas are dropped before sorting, but Count reports the full history length:
        // 12 values with 3 NaN give Count 12 and 9 usable values.
        var sorted = history.Where(double.IsFinite).Order().ToArray();
        // Terciles are picked by index without interpolation: with 9 values, Low is sorted[3] and
        // High is sorted[6].
        return sorted.Length >= 9
            ? new VolatilityContextSummary(
                HistoryCount: history.Count,
                TercileLow: sorted[sorted.Length / 3],
                TercileHigh: sorted[2 * sorted.Length / 3])
            : new VolatilityContextSummary(HistoryCount: history.Count, TercileLow: double.NaN, TercileHigh: double.NaN);
    }

    /// <summary>Etichetta leggibile del punto in cui il punteggio è stato letto.</summary>
    public static string KindOf(bool atEntry) => atEntry ? "all'ingresso" : "ultima barra";

    /// <summary>
    /// Riga di pubblicazione di un basket. Con una probabilità non finita l'ora e
    /// il tipo di lettura restano vuoti.
    /// </summary>
    public static BasketLearningRow Basket(
        string name,
        string cross,
        bool enabled,
        string state,
        double pMl,
        DateTime? pMlUtc,
        string kind,
        double pMin,
        ScoreExplanation explained,
        BasketVolRow? vol)
    {
        ArgumentNullException.ThrowIfNull(explained);
        bool haveScore = double.IsFinite(pMl);
        // The explanation must reproduce the received probability within 1e-06. Otherwise both the
        // features and the intercept are withheld.
        bool explains = explained.Explains(pMl, 1e-06);
        // Se la spiegazione non torna con la probabilità ricevuta, il dettaglio
        // per attributo resta vuoto.
        var features = explains ? explained.Features : System.Array.Empty<FeatureValue>();
        // Time, kind and the below-minimum flag are set only for a finite score, while Pml passes
        // through even when it is NaN. Top takes the five leading features from a list that may be
        // empty.
        return new BasketLearningRow(
            Basket: name,
            Cross: cross,
            Enabled: enabled,
            State: state,
            PMl: pMl,
            PMlUtc: haveScore ? pMlUtc : null,
            PMlKind: haveScore ? kind : string.Empty,
            WouldBeFiltered: haveScore && pMl < pMin,
            TopContributions: OnlineLogistic.Top(features, 5),
            Features: features,
            Vol: vol)
        {
            Intercept = explains ? explained.Intercept : double.NaN
        };
    }
}
