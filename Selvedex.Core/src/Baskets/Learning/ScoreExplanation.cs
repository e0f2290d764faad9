/*
 * Holds a bar's score with the intercept and per-feature contributions behind it, and checks
 * whether they reproduce a given score. Explains adds every contribution to the intercept, passes
 * the sum through OnlineLogistic.Sigmoid, and compares the result with p within a tolerance. None
 * has NaN in both numbers and an empty list, so it never explains any score.
 */
namespace Selvedex.Core.Baskets.Learning;

/// <summary>
/// Il punteggio di questa barra e le feature che lo hanno prodotto, esattamente.
///
/// <para>
/// E&apos; il conto della sigmoide ridotto come la riduce <see cref="OnlineLogistic.Predict"/>:
/// una somma, un solo passaggio, niente libreria che calcola contributi separatamente, perche&apos;
/// &quot;sommano a p&quot; e una verifica, non una promessa del codice.
/// </para>
/// </summary>
public sealed record ScoreExplanation(
    double P,
    double Intercept,
    IReadOnlyList<FeatureValue> Features)
{
    /// <summary>Nessun punteggio da spiegare. <see cref="double.NaN"/>, non zeri che sembrano un risultato.</summary>
    public static readonly ScoreExplanation None = new(double.NaN, double.NaN, Array.Empty<FeatureValue>());

    /// <summary>
    /// La lista spiega <paramref name="p"/>? E' l&apos;unico controllo che vale la pena fare, ed e&apos;
    /// lo stesso che fa <see cref="FeatureValue.True"/> feature per feature: ricalcolare la somma dalla
    /// stessa fonte e confrontarla concede solo l&apos;errore di arrotondamento dovuto all&apos;ordine.
    /// </summary>
    /// <remarks>
    /// Tre casi dicono di no, e sono tutti legittimi: la lista e' vuota perche' non c&apos;era un punteggio
    /// da spiegare, oppure lo spiega un'altra barra o un altro cluster (riga storicizzata contro modello di
    /// oggi), oppure e' proprio sbagliato e questo e' l&apos;avviso che serve. I tre sono indistinguibili da
    /// qui, e va bene: <see langword="false"/> non e&apos;mai &quot;tutto a posto&quot;.
    /// </remarks>
    public bool Explains(double p, double tolerance = 1e-6)
    {
        // An empty list, a NaN or infinite p, or an unknown intercept such as None's NaN gives
        // false before any sum is taken.
        if (Features.Count == 0 || !double.IsFinite(p) || !double.IsFinite(Intercept))
        {
            return false;
        }

        // Contributions 0.5 and -0.2 with intercept -0.3 sum to 0. Sigmoid(0) is then compared
        // with p, and a gap above the default 1e-6 returns false.
        return Math.Abs(OnlineLogistic.Sigmoid(Features.Sum(static f => f.Contribution) + Intercept) - p)
            <= tolerance;
    }
}
