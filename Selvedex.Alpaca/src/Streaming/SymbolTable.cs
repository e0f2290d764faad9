namespace Selvedex.Alpaca.Streaming;

/// <summary>
/// The symbols a stream was asked for, each with a small dense id (its position in the request),
/// so per-symbol state can live in arrays. Lookups ignore letter case.
/// </summary>
public sealed class SymbolTable
{
    private readonly Dictionary<string, int> _ids = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _names = [];

    /// <summary>Blank entries and repeats are skipped; the first occurrence keeps its id.</summary>
    public SymbolTable(IEnumerable<string> symbols)
    {
        foreach (var raw in symbols)
        {
            var symbol = raw?.Trim();
            if (string.IsNullOrEmpty(symbol) || _ids.ContainsKey(symbol))
            {
                continue;
            }

            _ids[symbol] = _names.Count;
            _names.Add(symbol);
        }
    }

    public int Count => _names.Count;

    /// <summary>The symbols in id order, as they are subscribed.</summary>
    internal IReadOnlyList<string> Names => _names;

    /// <summary>The id of a symbol, or -1 when it is not in the table.</summary>
    public int Resolve(string symbol) => _ids.TryGetValue(symbol.Trim(), out var id) ? id : -1;
}
