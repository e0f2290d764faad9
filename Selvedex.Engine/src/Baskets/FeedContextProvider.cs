/*
 * Gathers a macro calendar and news from a fixed list of feeds and keeps them in memory. It
 * appends new or changed entries to JSONL archives and publishes an immutable ContextView that
 * callers read without locks. RefreshAsync drives each cycle: the fetcher returns text per source,
 * calendar text goes through AddEvents and RSS text through AddNews into the sentiment engine,
 * then old data is dropped and PublishAll builds and raises a new view. _gate guards the event
 * dictionary, _publishGate serialises writes of the view, and a semaphore keeps refreshes from
 * overlapping. The constructor reloads the archive before the first publication, and For and
 * JustOpened answer per-pair queries from the published view and the sentiment engine.
 */
using System.Text;
using System.Text.Json;
using Selvedex.Core.News;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// Tutto quello che Selvedex legge dall'esterno e che non è un prezzo: calendario
/// macro e notizie con il sentiment per valuta. I feed vengono scaricati, archiviati
/// su disco in forma di file JSONL e pubblicati come istantanea immutabile
/// (<see cref="View"/>), che i chiamanti leggono senza lock.
/// </summary>
public sealed class FeedContextProvider : IContextProvider, IDisposable
{
    // Quante notizie recenti entrano nell'istantanea pubblicata.
    private const int MaxNewsInView = 300;

    /// <summary>
    /// Shared by every source; its State results make up the Feeds list of each published view.
    /// </summary>
    private readonly FeedFetcher _fetcher;
    private readonly SentimentEngine _sentiment = new();
    /// <summary>
    /// Keyed by CalendarEvent.Key with ordinal comparison, so rereading the same week replaces
    /// entries instead of duplicating them; guarded by _gate.
    /// </summary>
    private readonly Dictionary<string, CalendarEvent> _events = new(StringComparer.Ordinal);
    /// <summary>
    /// Hashes of news already archived, seeded on reload so that items archived before a restart
    /// are not written again.
    /// </summary>
    private readonly HashSet<string> _newsHashes = [];
    private readonly string _calendarDir, _newsDir;
    private readonly List<FeedSource> _sources;
    /// <summary>
    /// Guards _events only; the view has its own lock, so readers of the snapshot never wait on
    /// calendar updates.
    /// </summary>
    private readonly Lock _gate = new();

    // L'istantanea pubblicata sotto `_publishGate`, letta senza lock dai chiamanti:
    // chi interroga il contesto a ogni tick non contende `_gate`.
    private readonly Lock _publishGate = new();
    /// <summary>
    /// A single permit: at most one RefreshAsync runs its loop at a time, and Refreshing reads the
    /// free count.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Replaced as a whole and never mutated; it holds the empty view until the constructor's first
    /// publication.
    /// </summary>
    private ContextView _view = ContextView.Empty;
    /// <summary>
    /// MinValue means no live fetch has succeeded yet; the news state text prints a dash for that
    /// case.
    /// </summary>
    private DateTime _calendarUpdatedUtc = DateTime.MinValue;
    private DateTime _newsUpdatedUtc = DateTime.MinValue;
    private int _newsToday;
    private string _calendarState = "non ancora letto";
    private string _newsState = "non ancora letti";

    /// <param name="feedsBaseUrl">run.feedsBaseUrl: empty asks each source of its own host;
    /// otherwise every source is asked of this address, as {feedsBaseUrl}/{host}{path}{query}.</param>
    public FeedContextProvider(string dataDir, string userAgent, string feedsBaseUrl = "")
    {
        // Throws before any directory is created when the data directory is null, empty or blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        _calendarDir = Path.Combine(dataDir, "calendar");
        _newsDir = Path.Combine(dataDir, "news");
        Directory.CreateDirectory(_calendarDir);
        Directory.CreateDirectory(_newsDir);
        _fetcher = new FeedFetcher(Path.Combine(dataDir, "cache"), userAgent);
        _sources = DefaultSources();
        if (!string.IsNullOrWhiteSpace(feedsBaseUrl))
        {
            // One stand-in serves every source: the original host becomes the first path segment.
            var root = feedsBaseUrl.Trim().TrimEnd('/');
            _sources = _sources.Select(s => s with { Url = new Uri(root + "/" + s.Url.Host + s.Url.PathAndQuery) }).ToList();
        }
        // Loading comes before the first publication, so the view built on the next line already
        // carries the reloaded events and news instead of an empty context.
        LoadFromDisk();
        PublishAll(DateTime.UtcNow);
    }

    /// <summary>
    /// Scatta a ogni nuova istantanea, fuori dai lock. Chi tiene una copia propria
    /// ci si abbona invece di leggere <see cref="View"/> a ogni tick.
    /// </summary>
    public event Action<ContextView>? Published;

    /// <summary>Fotografia correntemente pubblicata, già calcolata. È la stessa che
    /// arriva con <see cref="Published"/>.</summary>
    public ContextView View => Volatile.Read(in _view);

    /// <summary>Vero mentre un refresh dei feed è in corso.</summary>
    public bool Refreshing => _refreshGate.CurrentCount == 0;

    /// <summary>
    /// Le fonti predefinite: il calendario macro, due siti di notizie FX, le banche
    /// centrali con la loro valuta e alcune ricerche di Google News.
    /// </summary>
    public static List<FeedSource> DefaultSources() =>
    [
        new FeedSource("FairEconomy calendar",
            new Uri("https://nfs.faireconomy.media/ff_calendar_thisweek.json"), "calendar-json"),
        new FeedSource("FXStreet",
            new Uri("https://www.fxstreet.com/rss/news"), "rss"),
        new FeedSource("ForexLive",
            new Uri("https://www.forexlive.com/feed/"), "rss"),

        // Le agenzie ufficiali. Ogni fonte porta la propria valuta, perché un suo
        // comunicato riguarda quella valuta anche se non la nomina.
        new FeedSource("Fed", new Uri("https://www.federalreserve.gov/feeds/press_all.xml"), "rss", "USD"),
        new FeedSource("ECB", new Uri("https://www.ecb.europa.eu/rss/press.html"), "rss", "EUR"),
        new FeedSource("BoE", new Uri("https://www.bankofengland.co.uk/rss/news"), "rss", "GBP"),
        new FeedSource("RBA", new Uri("https://www.rba.gov.au/rss/rss-cb-media-releases.xml"), "rss", "AUD"),
        new FeedSource("BoC", new Uri("https://www.bankofcanada.ca/content_type/press-releases/feed/"), "rss", "CAD"),

        // Copertura del sentiment: un titolo che dice «Swiss National Bank» non nomina
        // la valuta, e per questo le ricerche mirate portano la propria.
        new FeedSource("Google News EURUSD", new Uri("https://news.google.com/rss/search?q=EURUSD&hl=en-US&gl=US&ceid=US:en"), "rss"),
        new FeedSource("Google News SNB", new Uri("https://news.google.com/rss/search?q=%22Swiss+National+Bank%22&hl=en-US&gl=US&ceid=US:en"), "rss", "CHF"),
        new FeedSource("Google News RBNZ", new Uri("https://news.google.com/rss/search?q=RBNZ&hl=en-US&gl=US&ceid=US:en"), "rss", "NZD"),
        new FeedSource("Google News RBA", new Uri("https://news.google.com/rss/search?q=%22Reserve+Bank+of+Australia%22&hl=en-US&gl=US&ceid=US:en"), "rss", "AUD"),
        new FeedSource("Google News forex", new Uri("https://news.google.com/rss/search?q=forex+dollar&hl=en-US&gl=US&ceid=US:en"), "rss"),
    ];

    /// <summary>
    /// Gli eventi noti, ordinati per ora. Copia, non riferimento: chi li consuma itera
    /// mentre un refresh può aggiungerne.
    /// </summary>
    public IReadOnlyList<CalendarEvent> Events
    {
        get
        {
            // Sorting and copying happen inside the lock, so the enumeration never overlaps a
            // change made by AddEvents or ForgetOldEvents.
            lock (_gate)
            {
                var list = new List<CalendarEvent>();
                list.AddRange(_events.Values.OrderBy(e => e.TimeUtc));
                return list.AsReadOnly();
            }
        }
    }

    public async Task RefreshAsync(DateTime nowUtc, CancellationToken ct)
    {
        // Un refresh già in corso basta: questo non aspetta ed esce.
        if (!await _refreshGate.WaitAsync(0, CancellationToken.None).ConfigureAwait(false))
        {
            // A zero timeout makes the check non-blocking; this caller leaves without publishing,
            // and the running refresh publishes when it finishes.
            return;
        }
        try
        {
            // Sources are fetched one after another in list order. Cancellation is only observed
            // between sources or inside the fetch, and it leaves the loop without publishing,
            // while the finally block still frees the semaphore.
            foreach (var source in _sources)
            {
                ct.ThrowIfCancellationRequested();
                // live tells whether the text came from the network or from the cache; cached text
                // is still parsed, but it does not move the update times.
                var (text, live) = await _fetcher.FetchAsync(source, nowUtc, ct).ConfigureAwait(false);
                if (text is null)
                {
                    // Errore: la cache resta com'era, e il prossimo giro riproverà.
                    continue;
                }
                try
                {
                    // The kind string alone chooses the parser: every kind other than
                    // calendar-json is read as RSS.
                    if (source.Kind == "calendar-json")
                    {
                        // added counts only keys not seen before; events whose actual or forecast
                        // value changed are archived but not counted.
                        var added = AddEvents(CalendarParser.ParseJson(text));
                        if (live)
                        {
                            // Solo dalla fonte viva: la cache non deve far dire
                            // "aggiornato" a un dato vecchio.
                            _calendarUpdatedUtc = nowUtc;
                            int count;
                            lock (_gate) { count = _events.Count; }
                            // The invariant culture keeps the text independent of the machine
                            // locale. Example: at 14:05, with 120 events held and 3 new, the state
                            // reads aggiornato 14:05 UTC, 120 eventi in memoria, 3 nuovi.
                            _calendarState = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                                $"aggiornato {nowUtc:HH:mm} UTC, {count} eventi in memoria, {added} nuovi");
                        }
                    }
                    else
                    {
                        var items = RssParser.Parse(text, source.Name);
                        // AddNews filters by date, tags the source currency and archives only
                        // unseen hashes; it returns the number of new items.
                        var added = AddNews(items, source, nowUtc);
                        if (live)
                        {
                            _newsUpdatedUtc = nowUtc;
                            // Grows only with items from a live fetch; cached text can still add
                            // items to the engine, but they are not counted here.
                            _newsToday += added;
                        }
                    }
                }
                catch (Exception ex) when (ex is System.Xml.XmlException or JsonException or FormatException)
                {
                    // Una risposta malformata non deve impedire le altre fonti.
                    Log.Warn($"feed {source.Name}: contenuto non leggibile ({ex.Message})");
                }
            }

            // After all sources, the sentiment engine drops what it no longer keeps and events
            // older than fourteen days leave memory, so the view published below reflects the
            // pruned state.
            _sentiment.Forget(nowUtc);
            ForgetOldEvents(nowUtc);
            // The feed count subtracts one for the calendar source, the only calendar-json entry
            // in the default list; the update time prints a dash until a live news fetch has
            // succeeded.
            _newsState = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{_sentiment.Count} notizie nelle ultime 30 h da {_sources.Count - 1} feed, " +
                $"ultimo aggiornamento {(_newsUpdatedUtc == DateTime.MinValue ? "—" : _newsUpdatedUtc.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " UTC")}");
            // Uses the wall clock rather than nowUtc, so the view's publication time is the end of
            // the refresh and can be later than the time used for the date checks.
            PublishAll(DateTime.UtcNow);
        }
        finally
        {
            // Released on every path, including cancellation and unexpected exceptions; otherwise
            // every later refresh would return at once.
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Toglie dalla memoria gli eventi più vecchi di quattordici giorni; l'archivio
    /// su disco resta intero.
    /// </summary>
    private void ForgetOldEvents(DateTime nowUtc)
    {
        lock (_gate)
        {
            // Keys are copied with ToList before removal, because removing from a Dictionary while
            // enumerating it throws. Example: at noon on the 20th, an event at 11:00 on the 6th is
            // fourteen days and one hour old and goes, while one at 13:00 on the 6th stays.
            foreach (var old in _events
                         .Where(e => nowUtc - e.Value.TimeUtc > TimeSpan.FromDays(14))
                         .Select(e => e.Key)
                         .ToList())
            {
                _events.Remove(old);
            }
        }
    }

    /// <summary>
    /// Pubblica una nuova istantanea. La chiamano il costruttore e i refresh, che
    /// possono arrivare da thread diversi: la scrittura della vista avviene sotto
    /// `_publishGate`, la notifica agli osservatori dopo.
    /// </summary>
    private void PublishAll(DateTime nowUtc)
    {
        List<CalendarEvent> eventsSnap;
        IReadOnlyList<ScoredItem> newsSnap;
        List<FeedSourceState> feedsSnap;
        IReadOnlyList<CurrencySentiment> sentimentSnap;
        double riskOff4hSnap;
        ContextView view;

        // Le copie dei dati si prendono prima, sotto `_gate`; la vista immutabile si
        // compone e si scrive dopo, sotto `_publishGate`.
        lock (_gate) { eventsSnap = _events.Values.OrderBy(e => e.TimeUtc).ToList(); }
        // At most MaxNewsInView recent items, as the sentiment engine returns them.
        newsSnap = _sentiment.Recent(MaxNewsInView);
        // One state per source, evaluated at the publication time.
        feedsSnap = _sources.Select(s => _fetcher.State(s, nowUtc)).ToList();
        var computed = ComputeSentiment(nowUtc);
        sentimentSnap = computed.per;
        riskOff4hSnap = computed.riskOff;

        // Composing under _publishGate keeps this write from interleaving with RefreshSentiment,
        // which copies the current view and writes it back.
        lock (_publishGate)
        {
            // The update times and state strings are taken as they stand when the view is built.
            view = new ContextView
            {
                PublishedUtc = nowUtc,
                CalendarUpdatedUtc = _calendarUpdatedUtc,
                CalendarState = _calendarState,
                NewsUpdatedUtc = _newsUpdatedUtc,
                NewsState = _newsState,
                Events = eventsSnap,
                News = newsSnap,
                Sentiment = sentimentSnap,
                SentimentUtc = nowUtc,
                RiskOff4h = riskOff4hSnap,
                Feeds = feedsSnap
            };
            // The volatile write pairs with the volatile read in View, so a reader that sees the
            // new reference also sees its filled properties.
            Volatile.Write(ref _view, view);
        }
        // Raised after the lock is released, so a slow or reentrant observer cannot hold
        // _publishGate.
        Raise(view);
    }

    /// <summary>
    /// Aggiorna il sentiment nella vista senza toccare calendario e notizie: condivide
    /// `_publishGate` con `PublishAll` e ricicla i campi invariati del `_view` corrente.
    /// </summary>
    public void RefreshSentiment(DateTime nowUtc)
    {
        // Computed before taking the lock, so the sentiment work does not hold _publishGate.
        var computed = ComputeSentiment(nowUtc);
        ContextView view;
        lock (_publishGate)
        {
            // The with expression copies whichever view is current once the lock is held, so
            // events, news and feeds from a concurrent PublishAll are kept and only the sentiment
            // fields and publication time change.
            view = Volatile.Read(ref _view) with
            {
                PublishedUtc = nowUtc,
                Sentiment = computed.per,
                SentimentUtc = nowUtc,
                RiskOff4h = computed.riskOff
            };
            Volatile.Write(ref _view, view);
        }
        Raise(view);
    }

    /// <summary>
    /// Istantanea del sentiment per valuta con l'elenco fisso, così che la colonna sia
    /// sempre la stessa anche quando una valuta non ha notizie.
    /// </summary>
    private (IReadOnlyList<CurrencySentiment> per, double riskOff) ComputeSentiment(DateTime nowUtc)
    {
        // One entry per currency, in the fixed list's order, even when a currency has no news.
        var per = new List<CurrencySentiment>(ContextView.SentimentCurrencies.Length);
        foreach (var ccy in ContextView.SentimentCurrencies)
        {
            per.Add(_sentiment.For(ccy, nowUtc));
        }

        // Risk-off is not per currency; it is computed once over everything the engine holds.
        return (per, _sentiment.RiskOff(nowUtc));
    }

    private void Raise(ContextView view)
    {
        try
        {
            // Observers run synchronously on the publishing thread, which is either the
            // constructor's thread or the refresh's.
            Published?.Invoke(view);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Un osservatore che lancia non deve bloccare il refresh né il fornitore.
            Log.Debug($"contesto pubblicato, ma un osservatore ha fallito: {ex.Message}");
        }
    }

    /// <summary>
    /// Restituisce quanti eventi sono davvero nuovi: la pagina viene riletta per intera
    /// a ogni giro e, senza questa distinzione, l'archivio si riempirebbe della stessa
    /// settimana ogni ora.
    /// </summary>
    private int AddEvents(List<CalendarEvent> events)
    {
        var fresh = 0;
        var changed = new List<CalendarEvent>();
        // Only the dictionary work runs under _gate; the archive append below happens after the
        // lock is released, so disk I/O never blocks readers of Events.
        lock (_gate)
        {
            foreach (var e in events)
            {
                if (_events.TryGetValue(e.Key, out var prev))
                {
                    // Only actual and forecast decide an update; with the same key, a difference
                    // in other fields leaves the stored event unchanged. Example: an event first
                    // read with an empty actual and later reread with a value is replaced and
                    // archived again, but not counted as fresh.
                    if (prev.Actual != e.Actual || prev.Forecast != e.Forecast)
                    {
                        _events[e.Key] = e;
                        changed.Add(e);
                    }
                    continue;
                }

                // A key not yet held is stored, archived and counted.
                _events[e.Key] = e;
                changed.Add(e);
                fresh++;
            }
        }
        // L'archivio resta append-only anche sugli aggiornamenti: `Actual` è vuoto fino
        // alla pubblicazione, e tornarci sopra dopo sarebbe riscrivere la storia.
        AppendJsonl(Path.Combine(_calendarDir, "events.jsonl"),
            changed.Select(SerializeEvent));
        return fresh;
    }

    /// <summary>
    /// Deduplica per hash: agenzie diverse rilanciano la stessa notizia e contarla tre
    /// volte falserebbe il sentiment di una valuta.
    /// </summary>
    private int AddNews(List<NewsItem> items, FeedSource source, DateTime nowUtc)
    {
        // Serialized lines for the archive, written after the loop in a single append.
        var fresh = new List<string>();
        var added = 0;
        foreach (var raw in items)
        {
            // Example: at 12:00, an item stamped 13:30 the same day is rejected as being in the
            // future, and one stamped three days and one minute earlier is rejected as old;
            // anything in between is kept.
            if (raw.PublishedUtc > nowUtc.AddHours(1) || nowUtc - raw.PublishedUtc > TimeSpan.FromDays(3))
            {
                // Date impossibili o troppo vecchie: il fuso del feed non si è capito,
                // e meglio ignorare che avvelenare il conteggio orario.
                continue;
            }

            // When a source carries a currency code and the summary lacks it, the code is appended
            // so the sentiment engine attributes the item to that currency. Sources without a
            // currency have an empty code and pass through unchanged. Example: a release from a
            // source tagged EUR whose summary never says EUR gets " EUR" appended.
            var item = source.Currency.Length > 0 && !raw.Summary.Contains(source.Currency, StringComparison.Ordinal)
                ? raw with { Summary = raw.Summary + " " + source.Currency }
                : raw;
            var scored = _sentiment.Add(item);
            // A null result means the engine did not score the item, so it is neither counted nor
            // archived. The engine receives the item before the hash check; only the count and the
            // archive line depend on the hash being new.
            if (scored is null || !_newsHashes.Add(item.Hash))
            {
                continue;
            }

            added++;
            fresh.Add(SerializeNews(scored));
        }

        // Un file al mese, così nessun file cresce con le notizie di tutto l'anno.
        AppendJsonl(Path.Combine(_newsDir, $"news_{nowUtc:yyyyMM}.jsonl"), fresh);
        return added;
    }

    /// <summary>
    /// Append-only writer shared by both archives: it opens the file in append mode, creating it if
    /// absent, and writes one line per element. The encoding writes no byte-order mark, so a new
    /// file starts directly with JSON.
    /// </summary>
    private static void AppendJsonl(string path, IEnumerable<string> lines)
    {
        try
        {
            using var stream = new StreamWriter(path, append: true, new UTF8Encoding(false));
            foreach (var line in lines)
            {
                stream.WriteLine(line);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed write is only logged; the in-memory data stays as updated and these lines
            // are not written later.
            Log.Warn($"{Path.GetFileName(path)} non scritto: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes the property names that LoadFromDisk reads back; country holds the event's currency.
    /// Dates use the round-trip O format, which LoadFromDisk parses with universal styles.
    /// </summary>
    private static string SerializeEvent(CalendarEvent e)
    {
        using var ms = new MemoryStream();
        // The inner using disposes the writer, which flushes its buffer into the stream before
        // ToArray reads it; reading earlier would yield a truncated line.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("title", e.Title);
            w.WriteString("country", e.Currency);
            w.WriteString("date", e.TimeUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            // Impact is stored by enum name; LoadFromDisk maps an unknown name to Holiday.
            w.WriteString("impact", e.Impact.ToString());
            w.WriteString("forecast", e.Forecast);
            w.WriteString("previous", e.Previous);
            w.WriteString("actual", e.Actual);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static string SerializeNews(ScoredItem s)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteString("hash", s.Item.Hash);
            w.WriteString("published", s.Item.PublishedUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            w.WriteString("source", s.Item.Source);
            w.WriteString("title", s.Item.Title);
            // Il titolo basta quasi sempre, e tagliare la sintesi tiene basso il peso
            // del file.
            w.WriteString("summary", s.Item.Summary.Length > 600 ? s.Item.Summary[..600] : s.Item.Summary);
            w.WriteString("link", s.Item.Link);
            w.WriteStartArray("currencies");
            foreach (var c in s.Currencies)
            {
                w.WriteStringValue(c);
            }
            w.WriteEndArray();
            w.WriteStartObject("scores");
            // Rounding to four decimals affects only the archive; the reload does not read scores
            // back, because it passes items to the sentiment engine again.
            w.WriteNumber("net", Math.Round(s.Net, 4));
            w.WriteNumber("hawkish", Math.Round(s.Hawkish, 4));
            w.WriteNumber("riskOff", Math.Round(s.RiskOff, 4));
            w.WriteEndObject();
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Ricarica l'archivio dopo un riavvio: gli eventi degli ultimi quattordici giorni
    /// e le notizie delle ultime 30 ore, così il contesto non riparte vuoto.
    /// </summary>
    private void LoadFromDisk()
    {
        // Any of the caught exceptions stops the whole reload at the line where it occurs. Events
        // and news read before that line stay in memory, and the state strings keep their initial
        // values.
        try
        {
            var eventsPath = Path.Combine(_calendarDir, "events.jsonl");
            if (File.Exists(eventsPath))
            {
                // Lines are read in order, and later lines overwrite earlier ones with the same
                // key, so an event archived again with its actual value ends up as its last
                // written version.
                foreach (var line in File.ReadLines(eventsPath))
                {
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    // Each line is parsed on its own, and the document is disposed before the next
                    // one.
                    using var doc = JsonDocument.Parse(line);
                    var root = doc.RootElement;
                    var time = DateTime.Parse(root.GetProperty("date").GetString()!,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);
                    // Age is measured from the wall clock at startup, matching the fourteen days
                    // kept in memory by ForgetOldEvents.
                    if (DateTime.UtcNow - time > TimeSpan.FromDays(14))
                    {
                        continue;
                    }
                    var e = new CalendarEvent(
                        root.GetProperty("title").GetString() ?? string.Empty,
                        root.GetProperty("country").GetString() ?? string.Empty,
                        time,
                        Enum.TryParse<EventImpact>(root.GetProperty("impact").GetString(), out var imp) ? imp : EventImpact.Holiday,
                        root.GetProperty("forecast").GetString() ?? string.Empty,
                        root.GetProperty("previous").GetString() ?? string.Empty,
                        root.GetProperty("actual").GetString() ?? string.Empty);
                    _events[e.Key] = e;
                }
            }

            // Questo mese e il precedente, per i giorni che cadono a cavallo: l'engine
            // filtra per data e oggi le notizie di ieri sera esistono ancora.
            var now = DateTime.UtcNow;
            // Example: on the first of a month, both that month's file and the previous month's
            // are read, so items from the evening before still fall within the 30-hour window.
            foreach (var month in new[] { now.ToString("yyyyMM", System.Globalization.CultureInfo.InvariantCulture), now.AddMonths(-1).ToString("yyyyMM", System.Globalization.CultureInfo.InvariantCulture) })
            {
                var path = Path.Combine(_newsDir, $"news_{month}.jsonl");
                if (!File.Exists(path))
                {
                    continue;
                }
                foreach (var line in File.ReadLines(path))
                {
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    using var doc = JsonDocument.Parse(line);
                    var root = doc.RootElement;
                    var published = DateTime.Parse(root.GetProperty("published").GetString()!,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);
                    // Items older than 30 hours are skipped entirely, hashes included.
                    if (now - published > TimeSpan.FromHours(30))
                    {
                        continue;
                    }
                    var item = new NewsItem(
                        published,
                        root.GetProperty("source").GetString() ?? string.Empty,
                        root.GetProperty("title").GetString() ?? string.Empty,
                        root.GetProperty("summary").GetString() ?? string.Empty,
                        root.GetProperty("link").GetString() ?? string.Empty);
                    // Seeds the set that AddNews checks before archiving.
                    _newsHashes.Add(item.Hash);
                    _sentiment.Add(item);
                }
            }
            // Both states are overwritten by later refreshes: the calendar one after a live
            // calendar fetch, the news one after every refresh.
            _calendarState = $"{_events.Count} eventi ripresi da disco";
            _newsState = $"{_sentiment.Count} notizie riprese da disco";
        }
        catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or FormatException)
        {
            Log.Warn($"feed: archivio su disco non leggibile ({ex.Message})");
        }
    }

    /// <summary>
    /// Le grandezze di contesto per una coppia di valute: distanza dal prossimo e
    /// dall'ultimo evento ad alto impatto, sorpresa dell'ultimo, differenze di sentiment
    /// tra le due valute, risk-off e una riga descrittiva del prossimo evento.
    /// </summary>
    /// <param name="longCurrency">Valuta lunga: per EURUSD è EUR.</param>
    /// <param name="shortCurrency">Valuta corta: per EURUSD è USD.</param>
    /// <param name="commonCurrency">Valuta che le due coppie condividono; entra solo
    /// nella ricerca degli eventi del calendario.</param>
    /// <param name="nowUtc">Istante di riferimento.</param>
    public BasketContextFeatures For(string longCurrency, string shortCurrency, string commonCurrency,
        DateTime nowUtc)
    {
        // Being a set, it merges a common currency that equals one of the pair, so the calendar
        // search considers events for at most three currencies.
        IReadOnlySet<string> currencies = new HashSet<string>(StringComparer.Ordinal)
        {
            longCurrency,
            shortCurrency,
            commonCurrency
        };

        // Events come from the published view, so they are only as fresh as the last publication,
        // while the sentiment below is read live from the engine.
        var events = View.Events;
        // next and last receive the events found by the calendar helpers; a null next selects the
        // fallback text below.
        var minutesToEvent = CalendarFeatures.MinutesToNextHigh(events, currencies, nowUtc, out var next);
        var minutesSince = CalendarFeatures.MinutesSinceLastHigh(events, currencies, nowUtc, out var last);
        // NaN, non 0: 0 sarebbe "l'evento esce come atteso".
        var surprise = last?.Surprise ?? double.NaN;

        var body = _sentiment.For(longCurrency, nowUtc);
        var quote = _sentiment.For(shortCurrency, nowUtc);

        string change;
        if (next is null)
        {
            change = "nessun evento ad alto impatto noto";
        }
        else
        {
            // Example: an event 45 minutes away prints fra 45 min, and one 150 minutes away prints
            // fra 2.5 h; from 90 minutes on, the hours form applies.
            change = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{next.Currency} {next.TimeUtc:HH:mm} {next.Title} (" +
                $"{(minutesToEvent < 90 ? $"fra {minutesToEvent} min" : $"fra {minutesToEvent / 60.0:0.0} h")})");
        }

        // Each difference is long minus short, so a positive value means the long currency scores
        // higher; the news count adds the two currencies' 24-hour counts.
        return new BasketContextFeatures(
            minutesToEvent,
            minutesSince,
            surprise,
            body.Net1h - quote.Net1h,
            body.Net4h - quote.Net4h,
            body.Net24h - quote.Net24h,
            body.Hawkish4h - quote.Hawkish4h,
            _sentiment.RiskOff(nowUtc),
            body.Count24h + quote.Count24h,
            change);
    }

    /// <summary>
    /// FX apre la domenica alle 21:00 UTC: vero finché dall'apertura non sono passati
    /// <paramref name="openDelayMinutes"/> più sessanta minuti, quando il flusso non è
    /// ancora rappresentativo del giorno.
    /// </summary>
    public bool JustOpened(DateTime nowUtc, int openDelayMinutes)
    {
        // Any day other than Sunday, and Sunday before 21:00, returns false.
        if (nowUtc.DayOfWeek != DayOfWeek.Sunday || nowUtc.Hour < 21)
        {
            return false;
        }

        var openedUtc = new DateTime(nowUtc.Year, nowUtc.Month, nowUtc.Day, 21, 0, 0, DateTimeKind.Utc);
        // Example: with a delay of 15 minutes the window is 75 minutes, so Sunday 21:30 returns
        // true and 22:20 returns false. A window that would reach past midnight ends there, since
        // Monday fails the day check.
        return (nowUtc - openedUtc).TotalMinutes < openDelayMinutes + 60;
    }

    /// <summary>
    /// Una riga per il CSV diagnostico; i tre dettagli qui non sono disponibili.
    /// </summary>
    public ContextRow Row(DateTime nowUtc) => View.ToRow(nowUtc,
        "non disponibile",
        "non disponibile",
        "non disponibile");

    /// <summary>
    /// Disposes the fetcher and the refresh semaphore; it does not wait for a refresh that is still
    /// running.
    /// </summary>
    public void Dispose()
    {
        _fetcher.Dispose();
        _refreshGate.Dispose();
    }
}
