/*
 * Who owns a broker position, from the bot's own files. PositionOrigins joins the order journal and
 * the basket outcome rows: a position that a basket order opened and whose basket closed normally
 * is "basket", one the bot opened that no basket holds (no basket id, or a lone-leg row) is
 * "orfana-bot", and anything else is "esterna". PositionMap writes position ids into a row's note
 * (Mark), reads them back (NamedPositions) and rebuilds the ids of a basket row for the backfill.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Selvedex.Core.Broker;

namespace Selvedex.Core.Baskets.History;

public enum SettlementSource { Venue, Estimate, OrderExit }

public sealed record PositionOwner(string Origin, string BasketId, string Basket, string ExitReason)
{
    public static readonly PositionOwner Foreign = new("esterna", string.Empty, string.Empty, string.Empty);

    public bool IsBot => Origin != "esterna";

    /// <summary>The basket id groups a basket's legs into one unit; any other position is a unit of its own.</summary>
    public string UnitKey(long positionId) =>
        BasketId.Length > 0 ? BasketId : "pos:" + positionId.ToString(CultureInfo.InvariantCulture);
}

public sealed class PositionOrigins
{
    private readonly Lock _gate = new();
    private readonly Dictionary<long, (string BasketId, string Basket)> _positions = [];
    private readonly Dictionary<string, BasketOutcomeRow> _rows = new(StringComparer.Ordinal);

    public PositionOrigins(IReadOnlyList<OrderRecord> orders, IReadOnlyList<BasketOutcomeRow> baskets)
    {
        foreach (var o in orders) Add(o);
        foreach (var b in baskets) Add(b);
    }

    public void Add(OrderRecord order)
    {
        if (order.PositionId <= 0) return;
        lock (_gate) _positions.TryAdd(order.PositionId, (order.BasketId ?? string.Empty, order.Basket ?? string.Empty));
    }

    public void Add(BasketOutcomeRow row)
    {
        lock (_gate)
        {
            if (row.BasketId.Length > 0) _rows[row.BasketId] = row;
            foreach (var id in PositionMap.NamedPositions(row.Motivazione))
                _positions.TryAdd(id, (row.BasketId, row.Basket));
        }
    }

    public PositionOwner Classify(long positionId)
    {
        lock (_gate)
        {
            if (!_positions.TryGetValue(positionId, out var p)) return PositionOwner.Foreign;
            if (p.BasketId.Length == 0) return new PositionOwner("orfana-bot", string.Empty, p.Basket, string.Empty);
            if (!_rows.TryGetValue(p.BasketId, out var row)) return new PositionOwner("basket", p.BasketId, p.Basket, string.Empty);
            return new PositionOwner(row.IsLoneLeg ? "orfana-bot" : "basket", p.BasketId, row.Basket, row.ExitReason);
        }
    }
}

public sealed partial class PositionMap
{
    private const string Marker = "posizioni: ";
    private readonly Dictionary<string, HashSet<long>> _ids;
    private readonly Dictionary<string, EntryFill> _fills;

    private PositionMap(Dictionary<string, HashSet<long>> ids, Dictionary<string, EntryFill> fills)
    {
        _ids = ids;
        _fills = fills;
    }

    /// <summary>The note text that names the given positions, read back by <see cref="NamedPositions"/>.</summary>
    public static string Mark(IEnumerable<long> ids) =>
        Marker + string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));

    public static IEnumerable<long> NamedPositions(string motivazione)
    {
        if (string.IsNullOrEmpty(motivazione)) yield break;
        foreach (Match m in MarkPattern().Matches(motivazione))
            foreach (var part in m.Groups[1].Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (long.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var id)) yield return id;
    }

    public static PositionMap Build(IReadOnlyList<OrderRecord> orders, IReadOnlyList<LoneLegNote> loneLegNotes,
        IReadOnlyList<EntryFill> entryFills, IReadOnlyList<BasketOutcomeRow> rows)
    {
        var ids = new Dictionary<string, HashSet<long>>(StringComparer.Ordinal);
        void Put(string basketId, long id)
        {
            if (basketId.Length == 0 || id <= 0) return;
            if (!ids.TryGetValue(basketId, out var set)) ids[basketId] = set = [];
            set.Add(id);
        }
        foreach (var o in orders) Put(o.BasketId ?? string.Empty, o.PositionId);
        foreach (var n in loneLegNotes) Put(n.BasketId, n.PositionId);
        foreach (var r in rows)
            foreach (var id in NamedPositions(r.Motivazione)) Put(r.BasketId, id);
        var fills = new Dictionary<string, EntryFill>(StringComparer.Ordinal);
        foreach (var f in entryFills) fills[f.BasketId] = f;
        return new PositionMap(ids, fills);
    }

    /// <summary>
    /// The positions of one basket row: those the journal and the notes name, else the trades of the
    /// basket's two symbols that opened at the recorded entry fills within a minute of the entry.
    /// </summary>
    public IReadOnlyList<long> IdsOf(BasketOutcomeRow row, IReadOnlyList<ClosedTrade> trades, Func<string, long> instrumentOf)
    {
        if (_ids.TryGetValue(row.BasketId, out var known)) return [.. known.Order()];
        if (!_fills.TryGetValue(row.BasketId, out var fill)) return [];
        var symbols = row.Basket.Split('/');
        if (symbols.Length != 2) return [];
        long a = instrumentOf(symbols[0]), b = instrumentOf(symbols[1]);
        return [.. trades
            .Where(t => Math.Abs((t.OpenedUtc - fill.Ts).TotalSeconds) <= 60
                        && ((t.InstrumentId == a && t.OpenRate == fill.PriceA) || (t.InstrumentId == b && t.OpenRate == fill.PriceB)))
            .Select(t => t.PositionId).Distinct().Order()];
    }

    [GeneratedRegex(@"posizioni: ([0-9,]+)")]
    private static partial Regex MarkPattern();
}
