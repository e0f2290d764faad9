/*
 * Holds a snapshot of calendar events, scored news, per-currency sentiment and feed states, filled
 * through init-only properties. ToRow flattens it into one ContextRow by combining all sentiment
 * entries with the high-impact events still in the look-back window. The row also carries the
 * caller's three strings and the calendar and news states. FeedSourceState records one source's
 * request times, failure count and backoff.
 */
using Selvedex.Core.News;

namespace Selvedex.Engine;

/// <summary>Vista di sola lettura del contesto informativo, costruita dall'orchestratore
/// dai monitor di news/calendario/sentimento. Vuota se i monitor non ci sono.</summary>
public sealed record ContextView
{
	/// <summary>
	/// Shared instance with every default: empty lists, MinValue timestamps, NaN risk-off and the
	/// initial state strings.
	/// </summary>
	public static readonly ContextView Empty = new();

	/// <summary>Valute di cui riportare il sentimento, in ordine fisso.</summary>
	public static readonly string[] SentimentCurrencies =
		["USD", "EUR", "CHF", "AUD", "NZD", "CAD", "GBP", "JPY"];

	public DateTime PublishedUtc { get; init; }
	public DateTime CalendarUpdatedUtc { get; init; } = DateTime.MinValue;
	public string CalendarState { get; init; } = "non ancora letto";
	public DateTime NewsUpdatedUtc { get; init; } = DateTime.MinValue;
	public string NewsState { get; init; } = "non ancora letti";
	public IReadOnlyList<CalendarEvent> Events { get; init; } = [];
	public IReadOnlyList<ScoredItem> News { get; init; } = [];
	public IReadOnlyList<CurrencySentiment> Sentiment { get; init; } = [];
	public DateTime SentimentUtc { get; init; } = DateTime.MinValue;
	/// <summary>
	/// NaN is the default; any comparison with NaN is false.
	/// </summary>
	public double RiskOff4h { get; init; } = double.NaN;
	public IReadOnlyList<FeedSourceState> Feeds { get; init; } = [];

	/// <summary>Le prossime high-impact, a partire da `lookBack` prima (post appena consumato).</summary>
	public IEnumerable<CalendarEvent> NextHigh(DateTime nowUtc, TimeSpan lookBack) =>
		Events.Where(e => e.Impact == EventImpact.High && e.TimeUtc >= nowUtc - lookBack);

	/// <summary>Riga di contesto per <c>context.jsonl</c> nel bundle audit.</summary>
	public ContextRow ToRow(DateTime nowUtc, string volForecast, string mlState, string banditProposal)
	{
		// Every sentiment entry is copied in list order, without filtering by SentimentCurrencies.
		var sentiment = Sentiment
			.Select(s => new SentimentRow(
				s.Currency, s.Net1h, s.Net4h, s.Net24h, s.Hawkish4h, s.RiskOff4h, s.Count24h))
			.ToList();
		// With now at 14:00, an event at 13:40 is kept and one at 13:20 dropped. NextHigh does not
		// sort, so Take(5) yields the earliest five only if Events is already in time order.
		var events = NextHigh(nowUtc, TimeSpan.FromMinutes(30))
			.Take(5)
			.Select(e => new CalendarRow(
				e.TimeUtc, e.Currency, e.Title, e.Impact.ToString(), e.Forecast, e.Previous))
			.ToList();
		// PublishedUtc, News, Feeds and RiskOff4h do not go into the row.
		return new ContextRow(sentiment, events, volForecast, mlState, banditProposal,
			CalendarState, NewsState);
	}
}

/// <summary>Stato non sensibile di una fonte. Nessun testo acquisito dal web.</summary>
public sealed record FeedSourceState(
	string Name, string Kind, string Currency, string Host,
	DateTime? LastRequestUtc, DateTime? LastSuccessUtc,
	int Failures, DateTime? BackoffUntilUtc, bool? RobotsAllowed,
	string LastError);
