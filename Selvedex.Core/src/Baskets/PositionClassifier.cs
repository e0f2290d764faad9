/*
 * Assigns each open broker position an origin by checking, in order, the known basket legs, the
 * tracked bot legs, and the nearest logged entry signature on the same instrument and side within
 * a time window. Any position left over is Foreign. It works only on the lists and maps it is
 * given, with no broker calls. It returns one ClassifiedPosition per input position, in input
 * order, each with a human-readable reason.
 */
using System.Globalization;
using Selvedex.Core.Broker;

namespace Selvedex.Core.Baskets;

/// <summary>
/// L'impronta di una entrata decisa dal bot, ricavata dal registro degli
/// ordini del sessions CLI in <c>out/logs/entry_orders.jsonl</c> (uno per
/// ambiente). Attribuisce la paternita' di una posizione del conto
/// <b>quando il framework non lo sa gia' dire da sé</b>: una posizione
/// del protocollo il cui identifier dell'ordine non e' uno di quelli che
/// il bot ha mai emesso puo' essere comunque di un ordine che ha piazzato lui.
///
/// Nessuna marca di provenienza compare nel protocollo: per questo
/// l'attribuzione e' una stima a finestra, e chi la usa dichiara sempre
/// la sua incertezza.
/// </summary>
public sealed record EntrySignature(
    DateTime TimeUtc, long InstrumentId, string Symbol,
    bool IsBuy, double Units, string Basket, string Source);

/// <summary>
/// Una posizione aperta sul broker, con la provenienza che il sessions
/// gestionale le attribuisce e la ragione dell'attribuzione: la diagnosi
/// non deve dover dire "gap" per due provenienze diverse che hanno in
/// comune solo l'assenza dal libro.
/// </summary>
public sealed record ClassifiedPosition(
    BrokerPosition Position, PositionOrigin Origin, string Basket, string Reason);

/// <summary>
/// Attribuzione della paternita' delle posizioni di un conto. Lavora su
/// dati puri (posizioni gia' lette, mappe delle gambe, firme del
/// registro), quindi puo' essere usata senza aprire una connessione.
/// </summary>
public static class PositionClassifier
{
    /// <summary>
    /// Distanza massima fra l'apertura della posizione e la firma del
    /// registro: simmetrica, prima o dopo la decisione.
    /// </summary>
    public static readonly TimeSpan DefaultWindow = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Classifica ogni posizione: gamba di un basket noto, gamba tracciata
    /// senza basket aperto, firma del registro piu' vicina entro la
    /// finestra, altrimenti estranea.
    /// </summary>
    /// <param name="symbolOf">Risolve il simbolo di un identifier strumento,
    /// per confrontarlo con le firme del registro che non portano
    /// l'identifier.</param>
    public static List<ClassifiedPosition> Classify(
        IReadOnlyList<BrokerPosition> positions,
        IReadOnlyDictionary<long, string> basketLegs,
        IReadOnlyDictionary<long, string> trackedLegs,
        IReadOnlyList<EntrySignature> signatures,
        Func<long, string?>? symbolOf = null,
        TimeSpan? window = null, double unitsTolerance = 0.01)
    {
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(basketLegs);
        ArgumentNullException.ThrowIfNull(trackedLegs);
        ArgumentNullException.ThrowIfNull(signatures);

        // When no window is given, the default is 90 seconds either side of the signature time.
        TimeSpan w = window ?? DefaultWindow;
        var result = new List<ClassifiedPosition>(positions.Count);
        foreach (BrokerPosition p in positions)
        {
            // Basket legs are checked first, so a position id that is present in both maps is
            // reported as Basket, not OrphanBot.
            if (basketLegs.TryGetValue(p.PositionId, out string? basket))
            {
                result.Add(new ClassifiedPosition(p, PositionOrigin.Basket, basket,
                    "gamba di un basket noto"));
                continue;
            }
            if (trackedLegs.TryGetValue(p.PositionId, out string? orphanBasket))
            {
                result.Add(new ClassifiedPosition(p, PositionOrigin.OrphanBot, orphanBasket,
                    "aperta da un ordine del registro che non appartiene a nessun basket aperto"));
                continue;
            }

            // Firma sullo strumento: l'identifier quando la firma lo porta,
            // altrimenti il simbolo risolto con symbolOf.
            EntrySignature? best = null;
            // Starting from MaxValue lets the first signature inside the window win. The strict
            // comparison below keeps the earlier signature when two are equally close.
            double bestDistance = double.MaxValue;
            foreach (EntrySignature s in signatures)
            {
                // An InstrumentId of 0 means the signature carries no id. A nonzero id that
                // differs from the position's id rules the signature out, with no fallback to the
                // symbol.
                bool symbolMatch = s.InstrumentId != 0 && s.InstrumentId == p.InstrumentId;
                // Without symbolOf, or when it returns null, signatures that lack an id can never
                // match.
                if (!symbolMatch && s.InstrumentId == 0 && symbolOf?.Invoke(p.InstrumentId) is string resolved)
                {
                    symbolMatch = resolved.Equals(s.Symbol, StringComparison.OrdinalIgnoreCase);
                }
                if (!symbolMatch || s.IsBuy != p.IsBuy) continue;
                // Example: a position opened at 10:00:30 and a signature at 10:00:00 are 30 s
                // apart, which is inside the default 90 s window.
                double dist = Math.Abs((p.OpenedUtc - s.TimeUtc).TotalSeconds);
                if (dist <= w.TotalSeconds && dist < bestDistance)
                {
                    best = s;
                    bestDistance = dist;
                }
            }

            if (best is not null)
            {
                // Units only shape the reason text and never reject a match. With the default 0.01
                // tolerance and 10000 requested units, 9950 counts as coherent and 9800 does not.
                // A signature whose Units are not above zero is never coherent.
                bool unitsMatch = best.Units > 0 &&
                    Math.Abs(p.Units - best.Units) <= unitsTolerance * best.Units;
                // Invariant culture keeps the time and the numbers in the reason identical under
                // every machine locale.
                string why = string.Create(CultureInfo.InvariantCulture,
                    $"firma del bot: {best.Source} di {best.Basket} alle {best.TimeUtc:HH:mm:ss} UTC ({bestDistance:0} s), {(unitsMatch ? "unità coerenti" : $"unità {p.Units:0.##} contro {best.Units:0.##} richieste")}");
                result.Add(new ClassifiedPosition(p, PositionOrigin.OrphanBot, best.Basket, why));
                continue;
            }

            // Foreign positions carry an empty basket name.
            result.Add(new ClassifiedPosition(p, PositionOrigin.Foreign, string.Empty,
                "nessun basket, nessun ordine del registro, nessuna decisione del ledger coerente"));
        }
        return result;
    }
}
