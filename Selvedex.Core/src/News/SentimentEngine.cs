/*
 * Scores headlines with small word lists and keeps the scored items of the last 30 hours. Each
 * headline gets three scores in (-1, 1): net (the currency firms or weakens), hawkish (rates
 * higher or lower) and risk-off (flight to safety or risk appetite), plus the currencies it
 * names. A phrase in the title weighs 1, in the summary 0.5; the summed weights go through
 * tanh(0.6·s). Per-currency figures are plain means over the items of a window. All members
 * lock, since refreshes add items while ticks read.
 */
namespace Selvedex.Core.News;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>Sentiment per valuta ricavato dai titoli delle notizie.</summary>
public sealed class SentimentEngine
{
    /// <summary>Quanto resta in memoria una notizia.</summary>
    public static readonly TimeSpan Keep = TimeSpan.FromHours(30);

    private static readonly string[] Codes = ["USD", "EUR", "CHF", "AUD", "NZD", "CAD", "GBP", "JPY"];

    // Composite names come first and are blanked out, so "australian dollar" does not also count
    // as the US dollar.
    private static readonly (string Phrase, string Ccy)[] Names =
    [
        ("australian dollar", "AUD"), ("aussie dollar", "AUD"), ("canadian dollar", "CAD"),
        ("new zealand dollar", "NZD"), ("kiwi dollar", "NZD"), ("swiss franc", "CHF"),
        ("federal reserve", "USD"), ("fomc", "USD"), ("powell", "USD"), ("greenback", "USD"), ("dollar", "USD"),
        ("euro", "EUR"), ("eurozone", "EUR"), ("euro area", "EUR"), ("ecb", "EUR"), ("european central bank", "EUR"), ("lagarde", "EUR"),
        ("franc", "CHF"), ("swiss", "CHF"), ("snb", "CHF"),
        ("aussie", "AUD"), ("australia", "AUD"), ("australian", "AUD"), ("rba", "AUD"),
        ("kiwi", "NZD"), ("new zealand", "NZD"), ("rbnz", "NZD"),
        ("loonie", "CAD"), ("canada", "CAD"), ("canadian", "CAD"), ("boc", "CAD"),
        ("sterling", "GBP"), ("pound", "GBP"), ("bank of england", "GBP"), ("boe", "GBP"), ("uk", "GBP"), ("britain", "GBP"), ("british", "GBP"),
        ("yen", "JPY"), ("japan", "JPY"), ("japanese", "JPY"), ("boj", "JPY"), ("bank of japan", "JPY"),
    ];

    private static readonly (string Phrase, double W)[] Direction =
    [
        ("rises", 1), ("rise", 1), ("rose", 1), ("gains", 1), ("gain", 1), ("gained", 1), ("higher", 1), ("climbs", 1),
        ("jumps", 1), ("surges", 1), ("soars", 1), ("rallies", 1), ("rally", 1), ("strengthens", 1), ("stronger", 1),
        ("firms", 1), ("firmer", 1), ("advances", 1), ("rebounds", 1), ("recovers", 1), ("supported", 1), ("upbeat", 1),
        ("beats", 1), ("edges up", 1), ("extends gains", 1), ("strong", 0.5), ("robust", 0.5), ("solid", 0.5),
        ("falls", -1), ("fall", -1), ("fell", -1), ("drops", -1), ("dropped", -1), ("slips", -1), ("slides", -1),
        ("declines", -1), ("decline", -1), ("weakens", -1), ("weaker", -1), ("lower", -1), ("loses", -1), ("losses", -1),
        ("tumbles", -1), ("plunges", -1), ("sinks", -1), ("slumps", -1), ("retreats", -1), ("under pressure", -1),
        ("pressured", -1), ("misses", -1), ("disappoints", -1), ("stalls", -1), ("edges down", -1), ("weak", -0.5),
        ("contraction", -0.5), ("downbeat", -1),
    ];

    private static readonly (string Phrase, double W)[] Hawk =
    [
        ("hawkish", 1), ("rate hike", 1), ("hikes", 1), ("hike", 1), ("hiking", 1), ("raise rates", 1), ("raises rates", 1),
        ("tightening", 1), ("tighten", 1), ("restrictive", 0.5), ("higher for longer", 1), ("warns on inflation", 1),
        ("inflation", 0.3), ("on hold", 0.3),
        ("dovish", -1), ("rate cut", -1), ("cuts", -1), ("cut", -1), ("cutting", -1), ("easing", -1), ("lower rates", -1),
        ("stimulus", -1), ("accommodative", -1), ("patience", -0.5), ("patient", -0.5), ("pause", -0.5),
    ];

    private static readonly (string Phrase, double W)[] Risk =
    [
        ("risk off", 1), ("risk aversion", 1), ("safe haven", 1), ("havens", 1), ("haven", 1), ("flight to safety", 1),
        ("sell off", 1), ("selloff", 1), ("turmoil", 1), ("crisis", 1), ("war", 1), ("conflict", 0.5), ("tensions", 0.5),
        ("fears", 0.5), ("panic", 1), ("recession", 1), ("crash", 1), ("uncertainty", 0.5), ("tariffs", 0.5),
        ("risk appetite fades", 1),
        ("risk on", -1), ("risk appetite", -1), ("optimism", -0.5), ("record high", -0.5), ("relief", -0.5), ("ceasefire", -1),
    ];

    private readonly Dictionary<string, ScoredItem> _items = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    /// <summary>Items published before this instant are refused; Forget moves it forward.</summary>
    private DateTime _horizon = DateTime.MinValue;

    /// <summary>Notizie in memoria.</summary>
    public int Count
    {
        get { lock (_gate) { return _items.Count; } }
    }

    /// <summary>
    /// Scores and keeps a headline. Null when the same hash is already held or the item is older
    /// than the window kept since the last <see cref="Forget"/>.
    /// </summary>
    public ScoredItem? Add(NewsItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        lock (_gate)
        {
            if (item.PublishedUtc < _horizon || _items.ContainsKey(item.Hash))
            {
                return null;
            }
        }
        var scored = Score(item);
        lock (_gate)
        {
            return _items.TryAdd(item.Hash, scored) ? scored : null;
        }
    }

    /// <summary>Drops items older than 30 hours from <paramref name="nowUtc"/>.</summary>
    public void Forget(DateTime nowUtc)
    {
        lock (_gate)
        {
            _horizon = nowUtc - Keep;
            foreach (var key in _items.Where(kv => kv.Value.Item.PublishedUtc < _horizon).Select(kv => kv.Key).ToList())
            {
                _items.Remove(key);
            }
        }
    }

    /// <summary>Le <paramref name="max"/> notizie più recenti, dalla più nuova.</summary>
    public IReadOnlyList<ScoredItem> Recent(int max)
    {
        lock (_gate)
        {
            return _items.Values.OrderByDescending(s => s.Item.PublishedUtc).Take(Math.Max(0, max)).ToList();
        }
    }

    /// <summary>
    /// Means of net over 1, 4 and 24 hours, of hawkish and risk-off over 4 hours, and the count over
    /// 24 hours, for the items naming <paramref name="currency"/>; 0 for an empty window.
    /// </summary>
    public CurrencySentiment For(string currency, DateTime nowUtc)
    {
        List<ScoredItem> day;
        lock (_gate)
        {
            day = _items.Values
                .Where(s => nowUtc - s.Item.PublishedUtc < TimeSpan.FromHours(24) && s.Currencies.Contains(currency))
                .ToList();
        }
        var h1 = day.Where(s => nowUtc - s.Item.PublishedUtc < TimeSpan.FromHours(1)).ToList();
        var h4 = day.Where(s => nowUtc - s.Item.PublishedUtc < TimeSpan.FromHours(4)).ToList();
        return new CurrencySentiment(currency,
            Mean(h1, s => s.Net), Mean(h4, s => s.Net), Mean(day, s => s.Net),
            Mean(h4, s => s.Hawkish), Mean(h4, s => s.RiskOff), day.Count);
    }

    /// <summary>Media del risk-off di tutte le notizie delle ultime 4 ore; 0 se non ce ne sono.</summary>
    public double RiskOff(DateTime nowUtc)
    {
        lock (_gate)
        {
            return Mean(_items.Values.Where(s => nowUtc - s.Item.PublishedUtc < TimeSpan.FromHours(4)).ToList(), s => s.RiskOff);
        }
    }

    private static double Mean(List<ScoredItem> items, Func<ScoredItem, double> pick) =>
        items.Count == 0 ? 0 : items.Average(pick);

    /// <summary>Scores one headline; the currencies keep the order of <see cref="Codes"/>.</summary>
    private static ScoredItem Score(NewsItem item)
    {
        var title = Normalise(item.Title);
        var summary = Normalise(item.Summary);
        var found = new HashSet<string>(StringComparer.Ordinal);
        // Codes are read from the original text in capitals, also inside pair names such as
        // EUR/USD or EURUSD; "Fed" only with its capital, since "fed" is also a verb.
        foreach (var token in Tokens(item.Title + " " + item.Summary))
        {
            if (token == "Fed")
            {
                found.Add("USD");
            }
            if (token.Length == 3 && Codes.Contains(token))
            {
                found.Add(token);
            }
            else if (token.Length == 6 && Codes.Contains(token[..3]) && Codes.Contains(token[3..]))
            {
                found.Add(token[..3]);
                found.Add(token[3..]);
            }
        }
        var text = " " + title.Trim() + " " + summary.Trim() + " ";
        foreach (var (phrase, ccy) in Names)
        {
            var padded = " " + phrase + " ";
            if (text.Contains(padded, StringComparison.Ordinal))
            {
                found.Add(ccy);
                text = text.Replace(padded, "  ", StringComparison.Ordinal);
            }
        }

        return new ScoredItem(item,
            Measure(title, summary, Direction),
            Measure(title, summary, Hawk),
            Measure(title, summary, Risk),
            Codes.Where(found.Contains).ToList());
    }

    /// <summary>
    /// Sums the weights of the phrases present (once each; 1 in the title, 0.5 in the summary
    /// only); longer phrases are blanked so their words are not counted again.
    /// </summary>
    private static double Measure(string title, string summary, (string Phrase, double W)[] lexicon)
    {
        double sum = 0;
        foreach (var (phrase, w) in lexicon.OrderByDescending(p => p.Phrase.Length))
        {
            var padded = " " + phrase + " ";
            if (title.Contains(padded, StringComparison.Ordinal))
            {
                sum += w;
            }
            else if (summary.Contains(padded, StringComparison.Ordinal))
            {
                sum += 0.5 * w;
            }
            title = title.Replace(padded, "  ", StringComparison.Ordinal);
            summary = summary.Replace(padded, "  ", StringComparison.Ordinal);
        }
        return Math.Tanh(0.6 * sum);
    }

    /// <summary>Lowercase, letters and digits only, single spaces, padded with a space each side.</summary>
    private static string Normalise(string text)
    {
        var sb = new StringBuilder(text.Length + 2).Append(' ');
        foreach (var ch in text)
        {
            var c = char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ';
            if (c != ' ' || sb[^1] != ' ')
            {
                sb.Append(c);
            }
        }
        if (sb[^1] != ' ')
        {
            sb.Append(' ');
        }
        return sb.ToString();
    }

    /// <summary>Runs of letters and digits, case kept.</summary>
    private static IEnumerable<string> Tokens(string text)
    {
        var start = -1;
        for (var i = 0; i <= text.Length; i++)
        {
            var word = i < text.Length && char.IsLetterOrDigit(text[i]);
            if (word && start < 0)
            {
                start = i;
            }
            else if (!word && start >= 0)
            {
                yield return text[start..i];
                start = -1;
            }
        }
    }
}
