/*
 * Keeps closed baskets waiting until every position id of a basket appears in the broker's
 * closed-trade history, or until thirty minutes have passed since the close. Resolve drives each
 * pass. It settles matched entries with the venue's profit and loss and expired ones with the
 * saved estimate, removes them and returns the results, each tagged with its source by Settle. Add
 * refuses an entry whose key is already waiting, and RemoveWritten drops the keys already written
 * to disk. Write and Load carry the list through a JSON array, with Load replacing what is in
 * memory. No lock is held, so calls must not overlap.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Selvedex.Core.Broker;

namespace Selvedex.Core.Baskets.History;

/// <summary>Una settlement in attesa: la riga di esito + i <see cref="BasketLegSignal.PositionId"/> dei
/// gambi aperti, così un matching per id eToro libera l'attesa al primo giro.
/// <paramref name="Estimate"/> è il P&amp;L a prezzi di chiusura (baseline <see cref="double.NaN"/> per
/// un gamba singola): unica stima ammessa quando la chiusura veloce non è provata.</summary>
public sealed record PendingSettlement(string Key, BasketOutcomeRow Row, long[] Ids,
    double Estimate, DateTime ClosedUtc, bool Learn, int VolContext, string Title, string Detail)
{
    /// <summary>Persistenza: il `Text.Json.Serialization` non è dipendenza del Core;
    /// `Write`/`Read` fissano la forma (id obbligatorio: gambo senza id non matcha;
    /// anno dentro la riga — niente campo a parte).</summary>
    public void Write(Utf8JsonWriter w)
    {
        ArgumentNullException.ThrowIfNull(w);
        w.WriteStartObject();
        w.WriteString("key", Key);
        // The row is stored as its own CSV text, so Read only works if BasketOutcomeRow.Parse
        // accepts what ToCsv produces.
        w.WriteString("rowCsv", Row.ToCsv());
        w.WriteStartArray("ids");
        foreach (long id in Ids)
            w.WriteNumberValue(id);
        w.WriteEndArray();
        // NaN → null: baseline true di gamba singola / dato inutilizzabile (JSON non lo ammette).
        if (double.IsFinite(Estimate))
            w.WriteNumber("estimate", Estimate);
        else
            w.WriteNull("estimate");
        // The round-trip "O" format with the invariant culture keeps the full timestamp and its
        // kind on any locale.
        w.WriteString("closedUtc", ClosedUtc.ToString("O", CultureInfo.InvariantCulture));
        w.WriteBoolean("learn", Learn);
        w.WriteNumber("volContext", VolContext);
        w.WriteString("title", Title);
        w.WriteString("detail", Detail);
        w.WriteEndObject();
    }

    /// <summary>
    /// Returns null instead of throwing when the row does not parse or the element has the wrong
    /// shape. One bad entry is dropped without stopping Load.
    /// </summary>
    public static PendingSettlement? Read(JsonElement e)
    {
        try
        {
            BasketOutcomeRow? row = BasketOutcomeRow.Parse(PnlCorrectionRecord.Str(e, "rowCsv"));
            if (row is null) return null;
            var ids = new List<long>();
            // Only positive numbers that fit in a long are kept, and other array items are skipped
            // silently. An entry can come back with fewer ids than were written, or with none.
            if (e.TryGetProperty("ids", out JsonElement g) && g.ValueKind == JsonValueKind.Array)
                foreach (JsonElement id in g.EnumerateArray())
                    if (id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out long v) && v > 0)
                        ids.Add(v);
            // A missing close time, or one that reads as the default value, falls back to the
            // row's close time, so the timeout still has a starting point.
            DateTime closed = PnlCorrectionRecord.LedgerTime(e, "closedUtc");
            // Learn is true only for a literal JSON true. A missing or non-numeric volContext
            // gives 0. A number outside the Int32 range makes GetInt32 throw FormatException,
            // which discards the whole entry through the catch below.
            return new PendingSettlement(
                PnlCorrectionRecord.Str(e, "key"), row, ids.ToArray(),
                PnlCorrectionRecord.Num(e, "estimate"),
                closed == default ? row.ClosedUtc : closed,
                e.TryGetProperty("learn", out JsonElement lr) && lr.ValueKind == JsonValueKind.True,
                e.TryGetProperty("volContext", out JsonElement vc) && vc.ValueKind == JsonValueKind.Number
                    ? vc.GetInt32() : 0,
                PnlCorrectionRecord.Str(e, "title"), PnlCorrectionRecord.Str(e, "detail"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            return null; // riga malformata → settlement scartata
        }
    }

    /// <summary>Gamba singola, come indicato dalla riga di esito.</summary>
    public bool IsLoneLeg => Row.IsLoneLeg;
}

/// <summary>Esito di una settlement: P&amp;L reali alla chiusura, o stima a scadere i 30 minuti.</summary>
public sealed record SettledOutcome(PendingSettlement Pending, BasketOutcomeRow Row,
    double GrossUsd, double NetUsd, SettlementSource Source)
{
    /// <summary>Solo una settlement dal feed ufficiale è calibrabile.</summary>
    public bool IsFinal => Source is not SettlementSource.Estimate;
}

/// <summary>Mossa delle settlements aperte: l'esito arriva giri dopo la chiusura (il
/// feed eToro mostra i campi P &amp; L solo alla chiusura confermata, generalmente fra 1 e 7 giri
/// dal click). Registrare prima della risposta è soppressione cieca: la ricomposizione vede la
/// posizione ancora in Opens e ri-decide, con la prudenza di giornata già salvata. La registrazione
/// differita tiene sopprimente gambo+storico finché la coda non lo restituisce; il timeout (30
/// min) è il paracadute. Nessun mutex: pura logica dell'automa (stato owned sotto l'exclusive
/// gate) — l'orologio e la History sono parametri.</summary>
public sealed class SettlementQueue
{
    /// <summary>Limite di attesa: poi si scrive con la stima d'origine (riga l'aveva già).</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Entries stay in insertion order, and their keys are unique because Add is the only way in.
    /// </summary>
    readonly List<PendingSettlement> _items = new();

    /// <summary>
    /// Read-only view of the live list, so it changes as entries are added, resolved or removed.
    /// </summary>
    public IReadOnlyList<PendingSettlement> Items => _items;
    public int Count => _items.Count;

    /// <summary>Chiusura più vecchia fra le attese: ancora del checkpoint sulle posizioni
    /// chiuse. Una sola posizione ancora in attesa (esito non scritto) deve tenere la mossa
    /// al di là del <see cref="BasketSettlement.HistoryLookbackSteps"/> — altrimenti un crash del target
    /// perde non solo l'esito ma anche la traccia del matching-o-stima.</summary>
    public DateTime? OldestClosedUtc => _items.Count == 0 ? null : _items.Min(s => s.ClosedUtc);

    /// <summary>Id già impegnato in attesa: barriera di dedup prima del placement.</summary>
    public bool Contains(long positionId) => _items.Any(s => s.Ids.Contains(positionId));

    /// <summary>Aggiunge una settlement; false se la chiave è già attesa (scrittura doppia di uno
    /// stesso esito sarebbe doppio conteggio). Vuote = pura dedup-guard senza leg.</summary>
    public bool Add(PendingSettlement settlement)
    {
        ArgumentNullException.ThrowIfNull(settlement);
        // Duplicates are judged by key alone. Two entries with different keys may still share
        // position ids.
        if (_items.Any(s => s.Key == settlement.Key)) return false;
        _items.Add(settlement);
        return true;
    }

    /// <summary>Svuota la coda.</summary>
    public void Clear() => _items.Clear();

    /// <summary>Scarica le chiavi già scritte su disco (l'ordine crash-sicuro
    /// scrive il disco prima); LEARN già incluso nelle chiavi scritte, niente doppio.</summary>
    public int RemoveWritten(IReadOnlySet<string> writtenKeys)
    {
        ArgumentNullException.ThrowIfNull(writtenKeys);
        // Returns how many entries were removed. A key that is not waiting is simply ignored.
        return _items.RemoveAll(s => writtenKeys.Contains(s.Key));
    }

    /// <summary>Sposta fuori dalla coda le settlements i cui gambi compaiono tutti nella storia
    /// eToro: chiudono col P&amp;L del venue (fonte Venue). Le altre tengono l'attesa; all'attesa
    /// massima la stima d'origine (Source Estimate) chiude come sempre.</summary>
    public List<SettledOutcome> Resolve(IReadOnlyList<ClosedTrade> history, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(history);
        var outcomes = new List<SettledOutcome>();
        // Iterates over a copy so that entries can be removed from the list during the loop.
        foreach (PendingSettlement s in _items.ToList())
        {
            Settlement real = RealizedSettlement.Of(s.Ids, history);
            // An entry with no ids can never match the history, so it only leaves through the
            // timeout. For example, closed at 10:00 and still unmatched, it stays at 10:29:59 and
            // settles at 10:30.
            if (s.Ids.Length > 0 && real.Complete)
            {
                outcomes.Add(Settle(s, real.GrossUsd, real.NetUsd, SettlementSource.Venue));
                _items.Remove(s);
            }
            else if (nowUtc - s.ClosedUtc >= Timeout)
            {
                // On timeout, gross comes from the row's existing figure and net from the saved
                // estimate. That estimate may be NaN for a lone leg.
                outcomes.Add(Settle(s, s.Row.PnlGrossUsd, s.Estimate, SettlementSource.Estimate));
                _items.Remove(s);
            }
        }
        return outcomes;
    }

    /// <summary>Chiude una settlement col P&amp;L dato: motivazione marcata con la fonte (ledger: è
    /// il campo che dice come l'outcome è stato calcolato).</summary>
    public static SettledOutcome Settle(PendingSettlement s, double gross, double net, SettlementSource source)
    {
        ArgumentNullException.ThrowIfNull(s);
        // Any source other than Venue or Estimate gets the simulator tag.
        string tag = source switch
        {
            SettlementSource.Venue => "P&L: storico eToro (netProfit − fees)",
            SettlementSource.Estimate => "P&L: stima dai prezzi di chiusura: lo storico eToro non mostrava le posizioni dopo 30 min",
            _ => "P&L: simulatore",
        };
        // The with-expression builds a new row and leaves the pending entry's row unchanged. The
        // tag is appended after the existing Motivazione, so settling the same entry twice would
        // stack two tags.
        var row = s.Row with
        {
            PnlGrossUsd = gross,
            PnlNetUsd = net,
            Motivazione = $"{s.Row.Motivazione} | {tag}",
        };
        return new SettledOutcome(s, row, gross, net, source);
    }

    /// <summary>Intervallo di attesa: più stretto a mossa fresca e con attese aperte.</summary>
    public TimeSpan NextCheckIn(DateTime nowUtc) =>
        _items.Count > 0
            ? _items.Any(s => nowUtc - s.ClosedUtc < TimeSpan.FromMinutes(1))
                ? TimeSpan.FromSeconds(5)
                : TimeSpan.FromSeconds(30)
            : TimeSpan.FromMinutes(5);

    /// <summary>Persistenza della coda dentro la stessa riconciliazione che case il giro:
    /// il checkpoint di Snapshot lascia questi giri alla prossima passata, e senza coda durevole
    /// l'esito andrebbe perso senza il timeout. Il timeout resta il paracadute locale del 30
    /// minuti, ma non l'unico accredito realizzabile dopo un riavvio.</summary>
    public void Write(Utf8JsonWriter w, string propertyName)
    {
        ArgumentNullException.ThrowIfNull(w);
        // Entries are written in list order as one array under the caller's property name, so Load
        // expects that property's value.
        w.WriteStartArray(propertyName);
        foreach (PendingSettlement s in _items) s.Write(w);
        w.WriteEndArray();
    }

    /// <summary>Carica la coda persistita, sostituendo in RAM ogni stato precedente. Prima del
    /// primo salvataggio non esiste proprietà: stato vuoto e ledger intatto, esplicitamente fuori
    /// budget di correzione fino al primo run con file.</summary>
    public int Load(JsonElement array)
    {
        // The list is cleared before the kind check. A missing or non-array value therefore leaves
        // an empty queue and returns 0.
        _items.Clear();
        if (array.ValueKind != JsonValueKind.Array) return 0;
        foreach (JsonElement e in array.EnumerateArray())
        {
            // Entries that fail to parse, or that have an empty key, are skipped. Repeated keys in
            // the file go through Add's dedup, so the first one wins.
            PendingSettlement? s = PendingSettlement.Read(e);
            // Senza chiave la settlement non è accodabile.
            if (s is not null && s.Key.Length > 0) Add(s);
        }
        // The returned count is what was actually kept after skips and dedup, which can be less
        // than the array length.
        return _items.Count;
    }
}
