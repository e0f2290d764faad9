/*
 * Keeps the bookkeeping of an open basket. Each BasketLeg holds one side's initial fill plus any
 * later tranches and writes itself to, and reads itself from, the basket.json layout.
 * BasketPosition pairs leg A with leg B and adds entry statistics, limits, counters and fees.
 * Profit is measured per leg in pips or USD and summed, with fees removed at basket level.
 * BasketSlotPolicy still evaluates a disabled slot while it holds a position, and lets such a slot
 * block only Enter and Add decisions.
 */
using System.Globalization;
using System.Text.Json;

namespace Selvedex.Core.Baskets;

/// <summary>Una gamba aperta del basket.</summary>
public sealed class BasketLeg
{
    public required string Symbol { get; init; }
    public required long InstrumentId { get; init; }
    /// <summary>True = gamba aperta in acquisto.</summary>
    public required bool IsBuy { get; init; }
    /// <summary>
    /// Units of the initial fill only; tranches are kept in Adds and added in by TotalUnits.
    /// </summary>
    public double Units { get; set; }
    public double EntryPrice { get; set; }
    /// <summary>
    /// Zero means no broker id, and AllPositionIds then leaves it out.
    /// </summary>
    public long PositionId { get; set; }
    public string ClientRef { get; set; } = string.Empty;
    /// <summary>Istante di apertura (UTC).</summary>
    public DateTime OpenedUtc { get; set; }

    /// <summary>
    /// Commissioni pagate all'apertura, in USD.
    /// </summary>
    public double EntryFeesUsd { get; set; }

    /// <summary>Prezzo dello stop-loss di questa gamba, 0 se non c'è.</summary>
    public double StopLossRate { get; set; }

    /// <summary>Tranche aggiunte a questa gamba: id posizione, unità, prezzo e riferimento client.</summary>
    public List<(long PositionId, double Units, double Price, string ClientRef)> Adds { get; } = new();

    /// <summary>Tutti gli id broker di questa gamba: quello iniziale, se presente, e quelli delle aggiunte.</summary>
    public IEnumerable<long> AllPositionIds
    {
        // Iterator, so values are produced lazily on each enumeration; changing Adds during an
        // enumeration makes the list enumerator throw.
        get
        {
            if (PositionId != 0) yield return PositionId;
            foreach (var add in Adds) yield return add.PositionId;
        }
    }

    /// <summary>Unità attualmente aperte di questa gamba, iniziali più aggiunte.</summary>
    public double TotalUnits => Units + Adds.Sum(a => a.Units);

    // pip guadagnati dalla gamba nella sua direzione
    public double Pips(double exitPrice, double pip) => (IsBuy ? exitPrice - EntryPrice : EntryPrice - exitPrice) / pip;

    /// <summary>Scrive la gamba come sotto-oggetto `name` di un basket.json, incluse le tranche di add.</summary>
    public static void Write(Utf8JsonWriter w, string name, BasketLeg leg)
    {
        ArgumentNullException.ThrowIfNull(w);
        ArgumentNullException.ThrowIfNull(leg);
        // Opens a named property, so the writer must already be inside an object. The field names
        // written here must match those that Read looks up.
        w.WriteStartObject(name);
        w.WriteString("symbol", leg.Symbol);
        w.WriteNumber("instrumentId", leg.InstrumentId);
        w.WriteBoolean("isBuy", leg.IsBuy);
        w.WriteNumber("units", leg.Units);
        w.WriteNumber("entryPrice", leg.EntryPrice);
        w.WriteNumber("positionId", leg.PositionId);
        w.WriteString("clientRef", leg.ClientRef);
        // The round-trip "O" format keeps full precision and the DateTime kind, which Read parses
        // back.
        w.WriteString("openedUtc", leg.OpenedUtc.ToString("O", CultureInfo.InvariantCulture));
        w.WriteNumber("entryFeesUsd", leg.EntryFeesUsd);
        w.WriteNumber("stopLossRate", leg.StopLossRate);
        // Each tranche becomes an object with the tuple's four fields in tuple order.
        w.WriteStartArray("adds");
        foreach (var add in leg.Adds)
        {
            w.WriteStartObject();
            w.WriteNumber("positionId", add.PositionId);
            w.WriteNumber("units", add.Units);
            w.WriteNumber("price", add.Price);
            w.WriteString("clientRef", add.ClientRef);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>Legge una gamba di basket.json; le tranche di add sono facoltative.</summary>
    public static BasketLeg Read(JsonElement e)
    {
        // Every field except adds is required, because GetProperty throws KeyNotFoundException
        // when one is missing. A null symbol or clientRef becomes an empty string. openedUtc is
        // read as UTC: a string without an offset is assumed to be UTC, and one with an offset is
        // converted.
        var leg = new BasketLeg
        {
            Symbol = e.GetProperty("symbol").GetString() ?? string.Empty,
            InstrumentId = e.GetProperty("instrumentId").GetInt64(),
            IsBuy = e.GetProperty("isBuy").GetBoolean(),
            Units = e.GetProperty("units").GetDouble(),
            EntryPrice = e.GetProperty("entryPrice").GetDouble(),
            PositionId = e.GetProperty("positionId").GetInt64(),
            ClientRef = e.GetProperty("clientRef").GetString() ?? string.Empty,
            OpenedUtc = DateTime.Parse(e.GetProperty("openedUtc").GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
            EntryFeesUsd = e.GetProperty("entryFeesUsd").GetDouble(),
            StopLossRate = e.GetProperty("stopLossRate").GetDouble(),
        };
        // A leg without an adds array loads with an empty Adds list.
        if (e.TryGetProperty("adds", out var adds))
            foreach (var a in adds.EnumerateArray())
                leg.Adds.Add((a.GetProperty("positionId").GetInt64(), a.GetProperty("units").GetDouble(), a.GetProperty("price").GetDouble(), a.GetProperty("clientRef").GetString() ?? string.Empty));
        return leg;
    }
}

/// <summary>
/// Un basket aperto: il cross sintetico acquistato/venduto sui due token.
/// </summary>
public sealed class BasketPosition
{
    public required string BasketId { get; init; }
    public required string Name { get; init; }
    /// <summary>Se true: acquistato il cross ( A buy, B sell ); se false: venduto il cross ( A sell, B buy).</summary>
    public required bool BuyCross { get; init; }
    public required BasketLeg A { get; init; }
    public required BasketLeg B { get; init; }
    public required DateTime OpenedUtc { get; init; }
    public required double EntryZ { get; init; }
    public double LastAddZ { get; set; }
    /// <summary>
    /// Counter set by the caller; it is not derived from the legs' Adds lists.
    /// </summary>
    public int Adds { get; set; }
    public int BarsHeld { get; set; }
    public double EntryCostPips { get; init; }
    public double TpPips { get; init; }
    /// <summary>Perdita massima accettata sul basket, in USD.</summary>
    public double MaxLossUsd { get; init; }
    /// <summary>Equity del conto all'apertura del basket.</summary>
    public double EquityAtEntry { get; init; }
    /// <summary>
    /// NaN and -1 are the values left when an initializer omits ZStop or MaxAdds.
    /// </summary>
    public double ZStop { get; init; } = double.NaN;
    public int MaxAdds { get; init; } = -1;
    public int BarsWithBrokenCorrelation { get; set; }
    public int BarsWithSpreadAnomaly { get; set; }
    /// <summary>Commissioni overnight/weekend maturate, in USD.</summary>
    public double AccruedFeesUsd { get; set; }
    /// <summary>Preset con cui è stato aperto.</summary>
    public string Preset { get; init; } = string.Empty;
    /// <summary>Motivazione dell'apertura.</summary>
    public string EntryMotivazione { get; init; } = string.Empty;

    /// <summary>Pip totali del cross, somma delle due gambe.</summary>
    public double PipsTotal(double exitA, double exitB, double pipA, double pipB) => A.Pips(exitA, pipA) + B.Pips(exitB, pipB);

    /// <summary>PnL netto a mercato in USD (gross meno commissioni all'apertura e accruals di overnight/weekend). mid dà i mid correnti per token; NaN se una gamba non è valutabile.</summary>
    public double NetPnlUsd(double exitA, double exitB, Func<string, double?> mid)
    {
        // Each leg is valued on all its units, adds included, against its single EntryPrice. mid
        // is passed through to PipMath.LegPnlUsd.
        double pnlA = PipMath.LegPnlUsd(A.Symbol, A.IsBuy, A.TotalUnits, A.EntryPrice, exitA, mid);
        double pnlB = PipMath.LegPnlUsd(B.Symbol, B.IsBuy, B.TotalUnits, B.EntryPrice, exitB, mid);
        // If either leg is NaN the result is NaN rather than a one-sided sum. Fees are subtracted
        // only from a valid total. Example: legs of +30 and -10 USD, 2 USD entry fees per leg and
        // 1 USD accrued give 30-10-2-2-1 = 15.
        return double.IsNaN(pnlA) || double.IsNaN(pnlB) ? double.NaN : pnlA + pnlB - A.EntryFeesUsd - B.EntryFeesUsd - AccruedFeesUsd;
    }

    /// <summary>
    /// The invariant culture fixes the decimal point. The z format always shows a sign, so 2.5
    /// prints as +2.50, and units drop trailing zeros, so 1000.50 prints as 1000.5.
    /// </summary>
    public string Describe() => string.Create(CultureInfo.InvariantCulture,
                                $"{Name} {(BuyCross ? "compro" : "vendo")} il cross: "
                                + $"{(A.IsBuy ? "long" : "short")} {A.TotalUnits:0.##} {A.Symbol} @ {A.EntryPrice}, "
                                + $"{(B.IsBuy ? "long" : "short")} {B.TotalUnits:0.##} {B.Symbol} @ {B.EntryPrice}, "
                                + $"z entrata {EntryZ:+0.00;-0.00}, {Adds} aggiunte, {BarsHeld} barre");
}

/// <summary>
/// Politica degli slot: quando valutare e quando eseguire.
/// </summary>
public static class BasketSlotPolicy
{
    /// <summary>Se serve valutare questo slot: slot abilitato o una posizione da gestire.</summary>
    public static bool Evaluates(bool enabled, bool hasPosition) => enabled || hasPosition;

    /// <summary>Se l'ordine può partire: uno slot non abilitato non apre né aggiunge.</summary>
    public static bool MayExecute(bool enabled, DecisionKind kind)
        => enabled || kind is not (DecisionKind.Enter or DecisionKind.Add);
}
