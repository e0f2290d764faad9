/*
 * Adapts the broker's web API to the IBroker contract used by the trading engine. Every request
 * goes through one EtoroHttp session, created in the constructor and released by DisposeAsync.
 * Market-data and instrument calls parse JSON replies into engine records, while account and
 * positions share one portfolio read that is cached for a second under the _gate lock and dropped
 * when an order or a close is sent. Opening an
 * order sends it, then polls the order lookups and, failing those, the portfolio until a deadline,
 * so the caller always gets a definite or partial outcome; closing polls the close-order endpoint
 * the same way. Paths picks every address from the demo or real setting, and calls that change the
 * account return a rejected or false result without keys instead of sending anything.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.Data;
using Selvedex.Core.Broker;

namespace Selvedex.Etoro;

/// <summary>
/// Implementazione di <see cref="IBroker"/> sulla API pubblica di eToro.
///
/// `GetAccountAsync` e `GetPositionsAsync` leggono la stessa risposta del portafoglio, che resta in memoria per un secondo o fino al prossimo ordine o chiusura.
/// </summary>
public sealed class EtoroBroker : IBroker, IAsyncDisposable
{
    /// <summary>
    /// Settings read on every call: the demo flag selects the paths, HasKeys gates trading and cost
    /// calls, and FillTimeoutSeconds bounds the polling after an order or a close.
    /// </summary>
    private readonly EtoroOptions _options;
    private readonly EtoroHttp _http;
    /// <summary>
    /// Guards both _instruments and _portfolioCache; it is held only around dictionary and cache
    /// access, never across an await.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Instruments seen by GetInstrumentsAsync, keyed by id; a later call replaces the entry for
    /// the same id.
    /// </summary>
    private readonly Dictionary<long, Instrument> _instruments = [];
    /// <summary>
    /// UTC time of the last portfolio read together with its parsed result; null until the first
    /// successful read and after an order or a close is sent, and replaced on each fresh read.
    /// </summary>
    private (DateTime At, PortfolioSnapshot Value)? _portfolioCache;

    /// <summary>Apre l'adattatore. La sessione HTTP viene creata subito.</summary>
    public EtoroBroker(EtoroOptions options, HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        // The optional handler is passed through to the HTTP session, so a caller can supply its
        // own message handler.
        _http = new EtoroHttp(options, handler);
    }

    /// <summary>Gancio per registrare ogni risposta.</summary>
    public Action<string, Exception?>? OnLog
    {
        // Forwards to the session's hook, so log lines written here and by the session go to the
        // same delegate.
        get => _http.OnLog;
        set => _http.OnLog = value;
    }

    /// <inheritdoc />
    public BrokerEnvironment Environment => _options.IsDemo ? BrokerEnvironment.Demo : BrokerEnvironment.Real;
    /// <inheritdoc />
    public string Name => _options.IsDemo ? "eToro DEMO" : "eToro REALE";
    /// <inheritdoc />
    public bool SupportsTrading => _options.HasKeys;
    /// <summary>Scostamento dell'orologio riportato dalla sessione HTTP.</summary>
    public TimeSpan ClockSkew => _http.ClockSkew;
    /// <summary>Base degli indirizzi chiamati, per la diagnostica.</summary>
    public string Endpoint => _options.BaseUrl;

    /// <summary>Chiamate effettuate per gruppo, per la diagnostica.</summary>
    public int QuotaUsed(EtoroQuota quota) => _http.Used(quota);
    /// <summary>Statistiche della sessione HTTP, per la diagnostica.</summary>
    public EtoroHttpStats HttpStats() => _http.Stats();

    /// <summary>
    /// A new Paths is built on every access; it holds only the demo flag, so the cost is one small
    /// allocation.
    /// </summary>
    private Paths P => new(_options.IsDemo);

    /// <summary>Controlla le chiavi e restituisce il nome utente del titolare.</summary>
    public async Task<string> VerifyAsync(CancellationToken ct)
    {
        // Identity request under the Default quota group; a failed status becomes a
        // BrokerException that carries the status code.
        var r = await _http.SendAsync(HttpMethod.Get, P.Me, null, EtoroQuota.Default, ct, null, 2).ConfigureAwait(false);
        if (!r.IsSuccess)
            throw Error("verifica delle chiavi", r);

        using var doc = JsonDocument.Parse(r.Body);
        var root = doc.RootElement;
        var name = Json.String(root, "username", "");
        // The name may sit at the root or inside a profile object; a non-empty root value wins and
        // the profile is then not read.
        if (name.Length == 0 && Json.TryGet(root, "profile", out var profile))
            name = Json.String(profile, "username", "");
        // A placeholder replaces an empty name, so callers always get readable text.
        return name.Length > 0 ? name : "(utente senza nome)";
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Instrument>> GetInstrumentsAsync(IReadOnlyList<string> symbols, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(symbols);
        if (symbols.Count == 0)
            return [];

        // Symbols are upper-cased, joined with commas and escaped as one query value; pageSize 100
        // asks for a single page, and entries past that page are not read.
        var list = string.Join(',', symbols.Select(s => s.ToUpperInvariant()));
        var r = await _http.SendAsync(HttpMethod.Get, P.Instruments + "?symbols=" + Uri.EscapeDataString(list) + "&pageSize=100", null, EtoroQuota.MarketData, ct, null, 2)
                           .ConfigureAwait(false);
        if (!r.IsSuccess)
            throw Error("elenco strumenti", r);

        // Maps symbol to id, display name and type, ignoring case, so the caller's symbols match
        // whatever their casing; a symbol repeated in the reply keeps its last entry.
        var ids = new Dictionary<string, (long id, string name, string type)>(StringComparer.OrdinalIgnoreCase);
        using (var doc = JsonDocument.Parse(r.Body))
        {
            foreach (var e in Json.Array(doc.RootElement, "results"))
            {
                var sym = Json.String(e, "symbol", "").ToUpperInvariant();
                if (sym.Length > 0)
                    ids[sym] = (Json.Long(e, "instrumentId"), Json.String(e, "displayName", ""), Json.String(e, "type", ""));
            }
        }

        // Eligibility: si chiede per TUTTI i simboli noti, poi si abbina per id. Una sola chiamata per la serie.
        var byId = new Dictionary<long, JsonElement>();
        // Kept open past the parse because the JsonElement values stored in byId are valid only
        // while their JsonDocument is undisposed; the finally below releases it after the loop.
        JsonDocument? doc2 = null;
        // Eligibility needs keys and at least one resolved symbol; otherwise every instrument
        // keeps the default limits.
        if (_options.HasKeys && ids.Count > 0)
        {
            // The symbols sent are the upper-cased keys found in the first reply, with the
            // currency fixed to USD.
            var body = "{\"symbols\":[" + string.Join(',', ids.Keys.Select(k => "\"" + k + "\"")) + "],\"currency\":\"USD\"}";
            var e = await _http.SendAsync(HttpMethod.Post, P.Eligibility, body, EtoroQuota.Eligibility, ct, null, 2).ConfigureAwait(false);
            // A failed eligibility call does not throw: it is logged, and the loop below gives
            // every symbol the default limits.
            if (e.IsSuccess)
            {
                doc2 = JsonDocument.Parse(e.Body);
                foreach (var it in Json.Array(doc2.RootElement, "eligibilities"))
                    byId[Json.Long(it, "instrumentId")] = it;
            }
            else
                OnLog?.Invoke($"eligibility non disponibile ({(int)e.Status}): uso limiti prudenti", null);
        }

        var result = new List<Instrument>();
        try
        {
            // Iterates the caller's list, not the reply, so the result keeps the caller's order; a
            // symbol the API did not return is skipped, so the result can be shorter than the
            // input.
            foreach (var symbol in symbols)
            {
                if (!ids.TryGetValue(symbol, out var meta))
                    continue;

                // Pip size and digit count come from PipMath by symbol, not from the API reply.
                var pip = PipMath.Pip(symbol);
                var digits = PipMath.Digits(symbol);

                // Limiti prudenti di partenza, sovrascritti dai valori letti dall'eligibility quando arrivano.
                double minUnits = 1000;
                // Zero is the starting per-order unit cap and is also what stays when eligibility
                // gives no maxUnitsPerOrder.
                double maxUnits = 0;
                bool allowLong = true, allowShort = true;
                // Default leverage set, used when eligibility was not read for this instrument.
                var leverages = new[] { 1, 2, 5, 10, 20 };
                var minStop = 0.0;
                var maxStop = 50.0;
                var note = "eligibility non letta";

                if (byId.TryGetValue(meta.id, out var e))
                {
                    // Each field falls back to the same default as above when missing, so a
                    // partial eligibility entry overrides only what it carries.
                    minUnits = Json.Double(e, "minPositionExposure", 1000);
                    maxUnits = Json.Double(e, "maxUnitsPerOrder", 0);
                    allowLong = Json.Bool(e, "allowOpenPosition", true);

                    var levs = new List<int>();
                    var shorts = new List<int>();
                    foreach (var cfg in Json.Array(e, "leverageConfigs"))
                    {
                        // Configs whose direction is SHORT feed the short list; any other
                        // direction, including a missing one, counts as long.
                        var target = Json.String(cfg, "direction", "").ToUpperInvariant() == "SHORT" ? shorts : levs;
                        foreach (var x in Json.Array(cfg, "leverageValues"))
                            if (x.ValueKind == JsonValueKind.Number)
                                target.Add(x.GetInt32());
                        // The minimum stop is the largest minimum across all configs; the maximum
                        // stop is taken from each config in turn, so the last config that carries
                        // one sets it.
                        minStop = Math.Max(minStop, Json.Double(cfg, "minStopLossPercentage", 0));
                        maxStop = Json.Double(cfg, "maxStopLossPercentage", maxStop);
                    }
                    // Short selling is allowed only if at least one SHORT config listed numeric
                    // leverages.
                    allowShort = shorts.Count > 0;
                    // Keeps the leverages offered in both directions, or the long ones alone when
                    // there are no shorts. For example, long 1,2,5 with short 1,2 gives 1,2, and
                    // long 2,2,10 with no shorts gives 2,10.
                    leverages = levs.Intersect(shorts.Count > 0 ? shorts : levs).Distinct().Order().ToArray();
                    // An empty set, for instance when no config lists numeric leverages, falls
                    // back to leverage 1 so the instrument still has one usable value.
                    if (leverages.Length == 0)
                        leverages = [1];

                    // Invariant culture keeps the numbers in the note with a dot separator
                    // whatever the machine's locale.
                    note = string.Create(CultureInfo.InvariantCulture,
                        $"esposizione minima {minUnits:F0} USD, max {maxUnits:F0} unità per ordine, leve {string.Join('/', leverages)}, stop fra {minStop:F0}% e {maxStop:F0}% del margine");
                }

                // The limits worked out above go in with the upper-cased symbol and with the id,
                // name and type from the first reply.
                result.Add(new Instrument(meta.id, symbol.ToUpperInvariant(), meta.name, meta.type, pip, digits, 0.01, maxUnits, minUnits, leverages,
                                          allowLong, allowShort, minStop, maxStop, note));
            }
        }
        finally
        {
            // Runs even if building an instrument throws, and only after the last use of the
            // elements held in byId.
            doc2?.Dispose();
        }

        // Only instruments built in this call are added or replaced; entries for other ids stay as
        // they were.
        lock (_gate)
            foreach (var i in result)
                _instruments[i.Id] = i;

        return result;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<QuoteSnapshot>> GetQuotesAsync(IReadOnlyList<long> instrumentIds, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instrumentIds);
        if (instrumentIds.Count == 0)
            return [];

        // Ids are written with the invariant culture and need no escaping, since the list holds
        // only digits, signs and commas.
        var list = string.Join(',', instrumentIds.Select(i => i.ToString(CultureInfo.InvariantCulture)));
        var r = await _http.SendAsync(HttpMethod.Get, P.Rates + "?instrumentIds=" + list, null, EtoroQuota.MarketData, ct, null, 2).ConfigureAwait(false);
        if (!r.IsSuccess)
            throw Error("quotazioni", r);

        var result = new List<QuoteSnapshot>();
        using (var doc = JsonDocument.Parse(r.Body))
            foreach (var e in Json.Array(doc.RootElement, "results"))
            {
                // A date read as the default value makes the quote carry the current UTC time
                // instead.
                var when = Json.Time(e, "date");
                // The realtime flag is true only when quoteType is realtime in any letter case;
                // any other or missing type counts as not realtime.
                result.Add(new QuoteSnapshot(Json.Long(e, "instrumentId"), when == default ? DateTime.UtcNow : when,
                                             Json.Double(e, "bid"), Json.Double(e, "ask"), Json.String(e, "quoteType", "").Equals("realtime", StringComparison.OrdinalIgnoreCase)));
            }
        return result;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<BidAskBar>> GetCandlesAsync(long instrumentId, TimeSpan interval, int count, CancellationToken ct)
    {
        // Only exact minute counts are accepted. For example, 90 seconds gives 1.5 and two hours
        // gives 120, and both throw before any request is made.
        var iv = interval.TotalMinutes switch
        {
            1 => "OneMinute",
            5 => "FiveMinutes",
            10 => "TenMinutes",
            15 => "FifteenMinutes",
            30 => "ThirtyMinutes",
            60 => "OneHour",
            240 => "FourHours",
            1440 => "OneDay",
            _ => throw new ArgumentOutOfRangeException(nameof(interval), interval, "intervallo non supportato da eToro"),
        };

        // Clamped into 1..1000, so 0 asks for one candle and 5000 asks for a thousand.
        count = Math.Clamp(count, 1, 1000);
        var r = await _http.SendAsync(HttpMethod.Get, P.Candles(instrumentId, iv, count), null, EtoroQuota.MarketData, ct, null, 2).ConfigureAwait(false);
        if (!r.IsSuccess)
            throw Error("candele", r);

        var bars = new List<BidAskBar>();
        // The reply holds an array of tables, each with its own candles array; all of them are
        // flattened into one list.
        using (var doc = JsonDocument.Parse(r.Body))
            foreach (var table in Json.Array(doc.RootElement, "candles"))
            {
                foreach (var c in Json.Array(table, "candles"))
                {
                    var open = Json.Double(c, "open"); var high = Json.Double(c, "high");
                    var low = Json.Double(c, "low"); var close = Json.Double(c, "close");
                    var when = Json.Time(c, "fromDate");
                    // Candles without a start time or with a non-positive open or close are
                    // dropped, so the list may be shorter than requested.
                    if (when != default && open > 0 && close > 0)
                        // eToro espone un solo prezzo: bid e ask coincidono.
                        bars.Add(new BidAskBar(when, open, high, low, close, open, high, low, close, 0, 0, "candela API eToro (mid)"));
                }
            }
        // Sorted by start time because several flattened tables need not come back in
        // chronological order.
        bars.Sort((a, b) => a.TimeUtc.CompareTo(b.TimeUtc));
        return bars;
    }

    /// <inheritdoc />
    public async Task<AccountSnapshot> GetAccountAsync(CancellationToken ct)
        => (await PortfolioAsync(ct).ConfigureAwait(false)).Account;

    /// <inheritdoc />
    public async Task<IReadOnlyList<BrokerPosition>> GetPositionsAsync(CancellationToken ct)
        => (await PortfolioAsync(ct).ConfigureAwait(false)).Positions;

    /// <summary>
    /// Within one second of the last read the cached snapshot is returned without a request. The
    /// HTTP call runs outside the lock, so two callers arriving after expiry can both fetch, and
    /// the later write wins.
    /// </summary>
    private async Task<PortfolioSnapshot> PortfolioAsync(CancellationToken ct)
    {
        lock (_gate)
            if (_portfolioCache is { } c && DateTime.UtcNow - c.At < TimeSpan.FromSeconds(1))
                return c.Value;

        // A failed read throws and leaves the previous cache entry untouched.
        var r = await _http.SendAsync(HttpMethod.Get, P.Pnl, null, EtoroQuota.Portfolio, ct, null, 2).ConfigureAwait(false);
        if (!r.IsSuccess)
            throw Error("portafoglio", r);

        using var doc = JsonDocument.Parse(r.Body);
        var root = doc.RootElement;
        // La risposta innesta il portafoglio sotto `clientPortfolio`; in sua assenza si legge la radice.
        var p = Json.TryGet(root, "clientPortfolio", out var cp) ? cp : root;

        var credit = Json.Double(p, "credit");
        var bonus = Json.Double(p, "bonusCredit");
        // NaN stands for a missing total, so the code below can tell it apart from a real zero and
        // fall back to the sum over positions.
        var unrealized = Json.Double(p, "unrealizedPnL", double.NaN);

        var positions = new List<BrokerPosition>();
        double margin = 0;               // margine effettivamente impegnato: la somma degli `amount`, non la somma dei nozionali
        double pnlSum = 0;
        foreach (var q in Json.Array(p, "positions"))
        {
            // Each position's amount adds to the margin total and its pnl to pnlSum, whichever of
            // the two layouts it uses.
            var amount = Json.Double(q, "amount");
            double pnl = 0, close = 0;
            // Il profitto aperto può stare in un sotto-oggetto o in un campo piatto.
            if (Json.TryGet(q, "unrealizedPnL", out var u) && u.ValueKind == JsonValueKind.Object)
            {
                pnl = Json.Double(u, "pnL");
                close = Json.Double(u, "closeRate");
            }
            else
            {
                pnl = Json.Double(q, "pnL");
                close = Json.Double(q, "closeRate");
            }

            margin += amount;
            pnlSum += pnl;
            // Stop and take-profit rates become 0 when the position is flagged as having none,
            // leverage is raised to at least 1, and fees are internal plus external fees.
            positions.Add(new BrokerPosition(Json.Long(q, "positionID"), Json.Long(q, "instrumentID"), Json.Bool(q, "isBuy"),
                                             Json.Double(q, "units"), Json.Double(q, "openRate"), Json.Time(q, "openDateTime"),
                                             Json.Bool(q, "isNoStopLoss") ? 0 : Json.Double(q, "stopLossRate"),
                                             Json.Bool(q, "isNoTakeProfit") ? 0 : Json.Double(q, "takeProfitRate"),
                                             Math.Max(1, Json.Int(q, "leverage", 1)), amount, pnl,
                                             Json.Double(q, "totalFees") + Json.Double(q, "totalExternalFees"), close));
        }

        // The portfolio's own unrealized total, when present, wins over the sum over positions.
        var profit = double.IsNaN(unrealized) ? pnlSum : unrealized;
        // Worked example: credit 1000, bonus 0, amounts 200 and 300 and pnl 25 give Balance 1500,
        // Equity 1525, Available 1000, UsedMargin 500 and UnrealizedPnl 25.
        var equity = credit + bonus + margin + profit;
        // The currency is fixed to USD, and the time is the moment of parsing, not a time taken
        // from the reply.
        var account = new AccountSnapshot(DateTime.UtcNow, "USD",
                                          Balance: credit + bonus + margin,
                                          Equity: equity,
                                          Available: credit + bonus,
                                          UsedMargin: margin,
                                          UnrealizedPnl: profit);
        var snapshot = new PortfolioSnapshot(account, positions);
        // The time is taken after parsing, so the one-second window starts when the snapshot is
        // ready.
        lock (_gate)
            _portfolioCache = (DateTime.UtcNow, snapshot);
        return snapshot;
    }

    /// <inheritdoc />
    public async Task<OrderOutcome> OpenAsync(OrderRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Without keys no request is sent and a rejected outcome comes back, carrying the
        // requested units as RequestedUnits.
        if (!SupportsTrading)
        {
            return new OrderOutcome(false, true, 0, 0, 0, 0, DateTime.UtcNow, 0, "Rejected",
                "sessione in sola lettura: nessuna chiave eToro")
            {
                RequestedUnits = request.Units,
            };
        }

        var sb = new StringBuilder(256);
        // The body is built by hand: buy for long, sellShort for short, a market order, and
        // leverage raised to at least 1.
        sb.Append("{\"action\":\"open\",\"transaction\":\"").Append(request.IsBuy ? "buy" : "sellShort").Append('"');
        sb.Append(",\"instrumentId\":").Append(request.InstrumentId.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"orderType\":\"mkt\"");
        sb.Append(",\"leverage\":").Append(Math.Max(1, request.Leverage).ToString(CultureInfo.InvariantCulture));
        // Invariant formats keep a dot decimal separator. Units keep up to six decimals and rates
        // up to seven, with trailing zeros dropped, so 1234.50 units is written as 1234.5.
        sb.Append(",\"units\":").Append(request.Units.ToString("0.######", CultureInfo.InvariantCulture));
        // Stop and take-profit go in only when given and positive, and a stop is always marked as
        // fixed.
        if (request.StopLossRate is { } sl && sl > 0)
            sb.Append(",\"stopLossRate\":").Append(sl.ToString("0.#######", CultureInfo.InvariantCulture)).Append(",\"stopLossType\":\"fixed\"");
        if (request.TakeProfitRate is { } tp && tp > 0)
            sb.Append(",\"takeProfitRate\":").Append(tp.ToString("0.#######", CultureInfo.InvariantCulture));
        sb.Append('}');

        // Riferimenti alle posizioni già aperte, presi prima dell'invio.
        var before = new HashSet<long>();
        // The ids of positions already open are recorded so that MatchPositionAsync cannot mistake
        // an older position for this order's fill.
        try
        {
            var snapshot = await PortfolioAsync(ct).ConfigureAwait(false);
            foreach (var pos in snapshot.Positions)
                before.Add(pos.PositionId);
        }
        catch (BrokerException)
        {
            // Senza il portafoglio il confronto avviene con un insieme vuoto.
        }

        // Time of sending; it is the base of the polling deadline and of the two-second and
        // 90-second windows used later.
        var sentUtc = DateTime.UtcNow;
        // The client reference travels with the order; LookupOrderAsync searches by the same value
        // when the reply carries no order id.
        var r = await _http.SendAsync(HttpMethod.Post, P.Orders, sb.ToString(), EtoroQuota.Trading, ct, request.ClientRef, 0).ConfigureAwait(false);
        lock (_gate) _portfolioCache = null;
        if (!r.IsSuccess)
        {
            // Un 4xx è un rifiuto; gli errori del server restano sconosciuti, perché quell'ordine può essere partito lo stesso.
            var problem = Problem(r);
            OnLog?.Invoke($"ordine {request.Symbol} rifiutato alla sottomissione ({(int)r.Status}): {problem}", null);
            // For example, 422 gives Rejected while 503 gives Unknown, so a server error is not
            // reported as a refusal.
            var rejected = (int)r.Status is >= 400 and < 500;
            return new OrderOutcome(false, rejected, 0, 0, 0, 0, DateTime.UtcNow, 0, rejected ? "Rejected" : "Unknown", problem)
            {
                RequestedUnits = request.Units,
                Source = "venue",
            };
        }

        long orderId;
        // An orderId missing from the reply reads as 0, which switches the polling below to the
        // client-reference lookup.
        using (var doc = JsonDocument.Parse(r.Body))
            orderId = Json.Long(doc.RootElement, "orderId");

        // Starting outcome; it is returned as is if nothing better is learned before the deadline.
        var partial = new OrderOutcome(false, false, orderId, 0, 0, 0, DateTime.UtcNow, 0, "Submitted",
                                        "accettato dal server, esito non ancora letto") { RequestedUnits = request.Units, Source = "venue" };
        // The deadline counts from the send, so the time spent on the submit reply shortens the
        // wait.
        var deadline = sentUtc.AddSeconds(_options.FillTimeoutSeconds);

        // Si attende l'esito fino a FillTimeoutSeconds dall'invio.
        while (DateTime.UtcNow < deadline)
        {
            // Waits 600 ms before each check, and cancellation through ct ends the wait with an
            // exception. With a 10-second timeout this leaves room for at most about 16 checks.
            await Task.Delay(600, ct).ConfigureAwait(false);

            // Lookup failures other than not found are not caught here and end OpenAsync with that
            // exception; a blank client reference with no order id throws ArgumentException.
            var found = orderId > 0 ? await LookupOrderByIdAsync(orderId, ct).ConfigureAwait(false)
                                    : await LookupOrderAsync(request.ClientRef, ct).ConfigureAwait(false);
            if (found is not null)
            {
                // Keeps the requested units, and falls back to the id from the submit reply when
                // the lookup carries none.
                partial = found with { RequestedUnits = request.Units, OrderId = found.OrderId > 0 ? found.OrderId : orderId };
                // A pending result is remembered and the loop goes on; the portfolio check runs
                // only in rounds where the lookup finds nothing.
                if (!found.Pending)
                    return partial;
                continue;
            }

            // Il portafoglio si consulta soltanto dopo due secondi dall'invio.
            if (DateTime.UtcNow - sentUtc < TimeSpan.FromSeconds(2))
                continue;

            // At least two seconds have passed since the send, so the one-second cache filled
            // before sending has expired and a fresh portfolio is read.
            var matched = await MatchPositionAsync(request, sentUtc, orderId, before, ct).ConfigureAwait(false);
            if (matched is not null)
                return matched;
        }

        // On timeout the last known status, from the submit reply or from a pending lookup, is
        // returned with this explanatory error text.
        return partial with { Error = string.Create(CultureInfo.InvariantCulture, $"esito non noto dopo {_options.FillTimeoutSeconds} s (ultimo stato {partial.Status}): resta nel registro degli ordini") };
    }

    // Riconosce l'esecuzione da una posizione comparsa dopo l'invio: stesso strumento e verso, assente nel consulto precedente,
    // aperta entro 90 secondi dall'invio. Vince la più vicina all'istante d'invio.
    private async Task<OrderOutcome?> MatchPositionAsync(OrderRequest request, DateTime sentUtc, long orderId, HashSet<long> before, CancellationToken ct)
    {
        IReadOnlyList<BrokerPosition> now;
        try
        {
            now = (await PortfolioAsync(ct).ConfigureAwait(false)).Positions;
        }
        catch (BrokerException)
        {
            // Una connessione precaria dopo l'invio non è una consegna confermata né una non riuscita: l'esito resta al ciclo successivo.
            return null;
        }

        // Example: an order sent at 12:00:00 with new matching positions opened at 12:00:03 and
        // 11:59:58 gives gaps of 3 and 2 seconds, so the second one wins; a position opened 95
        // seconds away is ignored.
        BrokerPosition? match = null;
        double best = double.MaxValue;
        foreach (var n in now)
        {
            // Skips other instruments, the opposite direction, and any position that was already
            // open before the send.
            if (n.InstrumentId != request.InstrumentId || n.IsBuy != request.IsBuy || before.Contains(n.PositionId))
                continue;
            var gap = (n.OpenedUtc - sentUtc).TotalSeconds;
            // The strict comparison keeps the first position found when two have the same gap.
            if (Math.Abs(gap) <= 90 && Math.Abs(gap) < best)
            {
                match = n;
                best = Math.Abs(gap);
            }
        }

        if (match is null)
            return null;

        OnLog?.Invoke(string.Create(CultureInfo.InvariantCulture, $"ordine {request.Symbol} {orderId}: il server non lo trova per id, ma la posizione {match.PositionId} è comparsa {best:0} s dopo l'invio: la prendo come esecuzione"), null);
        // The outcome is built from the position: its open rate, units and fees, and its open time
        // or now if it has none. StatusId 3 matches the filled status used by the lookups.
        return new OrderOutcome(true, false, orderId, match.PositionId, match.OpenRate, match.Units,
                                match.OpenedUtc == default ? DateTime.UtcNow : match.OpenedUtc, match.Fees, "Filled",
                                string.Create(CultureInfo.InvariantCulture, $"esito ricostruito dalla posizione {match.PositionId}"))
        {
            RequestedUnits = request.Units,
            StatusId = 3,
            Source = "positions",
        };
    }

    /// <inheritdoc />
    public async Task<OrderOutcome?> LookupOrderAsync(string clientRef, CancellationToken ct)
    {
        // A null, empty or whitespace reference throws before any request is made.
        ArgumentException.ThrowIfNullOrWhiteSpace(clientRef);

        var r = await _http.SendAsync(HttpMethod.Get, P.OrdersLookup + "?referenceId=" + Uri.EscapeDataString(clientRef), null, EtoroQuota.Lookup, ct, null, 2)
                           .ConfigureAwait(false);
        // Not found returns null so OpenAsync can keep polling; any other failure throws a
        // BrokerException.
        if (r.Status == HttpStatusCode.NotFound)
            return null;
        if (!r.IsSuccess)
            throw Error("esito ordine", r);

        return ParseLookup(r.Body);
    }

    /// <inheritdoc />
    public async Task<OrderOutcome?> LookupOrderByIdAsync(long orderId, CancellationToken ct)
    {
        // A non-positive id returns null without a request.
        if (orderId <= 0)
            return null;

        // Prima l'interrogazione per numero d'ordine sull'indirizzo di consultazione.
        var r = await _http.SendAsync(HttpMethod.Get, P.OrdersLookup + "?orderId=" + orderId.ToString(CultureInfo.InvariantCulture),
                                      null, EtoroQuota.Lookup, ct, null, 2).ConfigureAwait(false);
        // The newer lookup is tried first. Only a not-found reply moves on to the v1 endpoint;
        // other failures throw.
        if (r.IsSuccess)
            return ParseLookup(r.Body);
        if (r.Status != HttpStatusCode.NotFound)
            throw Error("esito ordine per id", r);

        // Non trovato: si riprova sull'indirizzo v1 per numero d'ordine.
        r = await _http.SendAsync(HttpMethod.Get, P.OrderById(orderId), null, EtoroQuota.Lookup, ct, null, 2).ConfigureAwait(false);
        // Not found on both endpoints returns null.
        if (r.Status == HttpStatusCode.NotFound)
            return null;
        if (!r.IsSuccess)
            throw Error("esito ordine per id (v1)", r);

        // The id asked for is passed on and used when the v1 reply lacks its own orderID.
        return ParseOrderInfoV1(r.Body, orderId);
    }

    /// <inheritdoc />
    public async Task<bool> CancelOrderAsync(long orderId, CancellationToken ct)
    {
        // Returns false without a request when there are no keys or the id is not positive.
        if (!SupportsTrading || orderId <= 0)
            return false;

        // A failed cancel is logged with the parsed problem text and reported to the caller only
        // through the false return.
        var r = await _http.SendAsync(HttpMethod.Delete, P.CancelOrder(orderId), null, EtoroQuota.Trading, ct, null, 0).ConfigureAwait(false);
        if (!r.IsSuccess)
            OnLog?.Invoke($"annullamento dell'ordine {orderId} non accettato ({(int)r.Status}): {Problem(r)}", null);
        return r.IsSuccess;
    }

    // --- Interpretazione degli esiti ----------------------------------------------------------------------------------

    /// <summary>
    /// Interpreta la risposta dell'interrogazione per riferimento. Lo stato è numerico: 3 e 5 sono esecuzioni, 4 e da 7 a 10 esiti chiusi.
    /// </summary>
    private static OrderOutcome ParseLookup(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        // Missing fields read as zero or empty, so a reply with no status object gives status 0,
        // which sets neither flag below.
        var orderId = Json.Long(root, "orderId");
        var statusId = 0;
        var statusName = string.Empty;
        var error = string.Empty;
        if (Json.TryGet(root, "status", out var st))
        {
            statusId = Json.Int(st, "id");
            statusName = Json.String(st, "name", "");
            error = Json.String(st, "errorMessage", "");
            var code = Json.Int(st, "errorCode");
            // An error code without a message is turned into text; code 17 becomes "codice 17".
            if (code != 0 && error.Length == 0)
                error = $"codice {code}";
        }

        var requested = Json.Double(root, "requestedUnits");
        // Statuses 3 and 5 count as filled, and 4 or 7 through 10 set the second flag; any other
        // value, 0 included, leaves both false.
        var filled = statusId is 3 or 5;
        var rejected = statusId is 4 or >= 7 and <= 10;

        var positionId = 0L;
        double openRate = 0, units = 0, fees = 0;
        var openedUtc = Json.Time(root, "lastUpdate");
        // Only the first execution is read, because every path through the loop body ends with
        // break.
        foreach (var e in Json.Array(root, "positionExecutions"))
        {
            positionId = Json.Long(e, "positionId");
            // Remaining units are the starting value, replaced by the opening units when those are
            // positive.
            units = Json.Double(e, "remainingUnits");
            if (Json.TryGet(e, "openingData", out var od))
            {
                openRate = Json.Double(od, "avgPrice");
                fees = Json.Double(od, "fees");
                var t = Json.Time(od, "executionTime");
                if (t != default)
                    openedUtc = t;
                // Se l'apertura riporta unità eseguite, valgono quelle.
                var exec = Json.Double(od, "units");
                if (exec > 0)
                {
                    units = exec;
                    break;
                }
            }
            break;
        }

        // Units fall back to the requested amount only for a filled status with no execution
        // units: status 5 with no executions and requestedUnits 10 gives 10, while status 2 gives
        // 0. The status text falls back to the number.
        return new OrderOutcome(filled, rejected, orderId, positionId, openRate, units > 0 ? units : filled ? requested : 0,
                                openedUtc == default ? DateTime.UtcNow : openedUtc, fees,
                                statusName.Length > 0 ? statusName : statusId.ToString(CultureInfo.InvariantCulture), error)
        {
            RequestedUnits = requested,
            StatusId = statusId,
            Source = "lookup",
        };
    }

    /// <summary>
    /// Interpreta la risposta dell'interrogazione per numero d'ordine (v1), usata quando l'indirizzo di consultazione non trova l'ordine.
    /// Lo stato numerico coincide con quello dell'interrogazione per riferimento.
    /// </summary>
    private static OrderOutcome ParseOrderInfoV1(string body, long orderId)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        // The v1 reply spells its fields statusID and orderID, unlike the newer lookup.
        var statusId = Json.Int(root, "statusID");
        var errorCode = Json.Int(root, "errorCode");
        var error = Json.String(root, "errorMessage", "");
        if (errorCode != 0 && error.Length == 0)
            error = $"codice {errorCode}";

        // This value serves as both the requested amount and the fallback filled amount; fees are
        // not read and stay 0.
        var units = Json.Double(root, "units");
        var filled = statusId is 3 or 5;
        var rejected = statusId is 4 or >= 7 and <= 10;

        var positionId = 0L;
        double openRate = 0, posUnits = 0;
        var openedUtc = Json.Time(root, "requestOccurred");
        // Only the first position is read, and its time replaces requestOccurred when present.
        foreach (var p in Json.Array(root, "positions"))
        {
            positionId = Json.Long(p, "positionID");
            openRate = Json.Double(p, "rate");
            posUnits = Json.Double(p, "units");
            var t = Json.Time(p, "occurred");
            if (t != default)
                openedUtc = t;
            break;
        }

        // Readable names for the status numbers; numbers outside 1..12 are shown as digits.
        var status = statusId switch
        {
            1 => "Received",
            2 => "Placed",
            3 => "Filled",
            4 => "Rejected",
            5 => "PartiallyFilled",
            6 => "PendingCancel",
            7 => "Canceled",
            8 => "Expired",
            9 => "CanceledPartiallyFilled",
            10 => "RejectedPartiallyFilled",
            11 => "WaitingForMarket",
            12 => "PendingTriggeredRate",
            _ => statusId.ToString(CultureInfo.InvariantCulture),
        };

        return new OrderOutcome(filled, rejected, Json.Long(root, "orderID", orderId), positionId, openRate,
                                posUnits > 0 ? posUnits : filled ? units : 0, openedUtc == default ? DateTime.UtcNow : openedUtc, 0, status, error)
        {
            RequestedUnits = units,
            StatusId = statusId,
            Source = "lookup-v1",
        };
    }

    /// <inheritdoc />
    public async Task<CloseOutcome> CloseAsync(long positionId, long instrumentId, CancellationToken ct)
    {
        // Without keys nothing is sent, and the outcome carries the position id that was asked
        // for.
        if (!SupportsTrading)
        {
            return new CloseOutcome(false, true, 0, 0, 0, DateTime.UtcNow, double.NaN, "sessione in sola lettura: nessuna chiave eToro")
            {
                PositionId = positionId,
            };
        }

        // Il corpo indica lo strumento della posizione.
        var body = "{\"InstrumentID\":" + instrumentId.ToString(CultureInfo.InvariantCulture) + "}";
        // Posts to the market-close endpoint for the position; a 4xx reply marks the close as
        // rejected, and other failures do not.
        var r = await _http.SendAsync(HttpMethod.Post, P.ClosePosition(positionId), body, EtoroQuota.Trading, ct, null, 0).ConfigureAwait(false);
        lock (_gate) _portfolioCache = null;
        if (!r.IsSuccess)
        {
            var problem = Problem(r);
            return new CloseOutcome(false, (int)r.Status is >= 400 and < 500, 0, 0, 0, DateTime.UtcNow, double.NaN, problem)
            {
                PositionId = positionId,
            };
        }

        // Il numero dell'ordine di chiusura sta sotto `orderForClose` o alla radice.
        long orderId;
        // An id missing from both places reads as 0, and polling still asks the close-order
        // endpoint for that id.
        using (var doc = JsonDocument.Parse(r.Body))
            orderId = Json.TryGet(doc.RootElement, "orderForClose", out var forClose) ? Json.Long(forClose, "orderID") : Json.Long(doc.RootElement, "orderID");

        // This deadline counts from after the close reply, unlike OpenAsync, which counts from the
        // send; checks run every 400 ms.
        var deadline = DateTime.UtcNow.AddSeconds(_options.FillTimeoutSeconds);
        CloseOutcome? last = null;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(400, ct).ConfigureAwait(false);
            var o = await CloseOrderInfoAsync(orderId, ct).ConfigureAwait(false);
            // A settled result returns at once, with the requested position id filled in when the
            // reply had none.
            if (o is not null && !o.Pending)
                return o.PositionId > 0 ? o : o with { PositionId = positionId };

            // last takes each round's value, null included, so a failed read in the final round
            // makes the timeout return the generic not-yet-known outcome.
            last = o;
        }

        // On timeout the position id asked for always replaces whatever the outcome carried.
        return (last ?? new CloseOutcome(false, false, orderId, 0, 0, DateTime.UtcNow, double.NaN, "esito non ancora noto")) with { PositionId = positionId };
    }

    /// <summary>
    /// Esito di una chiusura, letto dall'indirizzo degli ordini di chiusura.
    /// </summary>
    private async Task<CloseOutcome?> CloseOrderInfoAsync(long orderId, CancellationToken ct)
    {
        // Any failed status returns null instead of throwing, so CloseAsync simply tries again on
        // its next round.
        var r = await _http.SendAsync(HttpMethod.Get, P.CloseOrderInfo(orderId), null, EtoroQuota.Lookup, ct, null, 2).ConfigureAwait(false);
        if (!r.IsSuccess)
            return null;

        using var doc = JsonDocument.Parse(r.Body);
        var root = doc.RootElement;
        var statusId = Json.Int(root, "statusID");
        var code = Json.Int(root, "errorCode");
        var msg = Json.String(root, "errorMessage", "");
        // NaN marks proceeds missing from the reply.
        var amount = Json.Double(root, "proceeds", double.NaN);

        // Una posizione con `rate` valido indica la chiusura eseguita.
        foreach (var e in Json.Array(root, "positions"))
        {
            // Positions without a finite positive rate are skipped; the first one with a rate is
            // taken as the executed close, with its units, time and conversion rate.
            var rate = Json.Double(e, "rate", double.NaN);
            if (!double.IsFinite(rate) || rate <= 0)
                continue;

            var when = Json.Time(e, "occurred");
            return new CloseOutcome(true, false, orderId, rate, Json.Double(e, "units"), when == default ? DateTime.UtcNow : when, double.NaN, "")
            {
                PositionId = Json.Long(e, "positionID"),
                Proceeds = amount,
                ConversionRate = Json.Double(e, "conversionRate", double.NaN),
            };
        }

        // Statuses 4, 7, 8 and 10, or any non-zero error code, mark a rejection; status 7 with
        // code 0 and no message gives "stato 7, codice 0". Anything else is returned as neither
        // filled nor rejected, with an empty message.
        var rejected = statusId is 0x4 or 0x7 or 0x8 or 0xA || code != 0;
        return new CloseOutcome(false, rejected, orderId, 0, 0, DateTime.UtcNow, double.NaN, rejected ? (msg.Length > 0 ? msg : $"stato {statusId}, codice {code}") : "");
    }

    /// <inheritdoc />
    public async Task<bool> UpdateStopsAsync(long positionId, double? stopLoss, double? takeProfit, CancellationToken ct)
    {
        // Returns false without a request when there are no keys or neither value is given.
        if (!SupportsTrading || stopLoss is null && takeProfit is null)
            return false;

        var sb = new StringBuilder("{");
        // Values are sent as given, zero included; unlike OpenAsync, no positive check applies
        // here.
        if (stopLoss is { } sl)
            sb.Append("\"stopLossRate\":").Append(sl.ToString("0.#######", CultureInfo.InvariantCulture)).Append(",\"stopLossType\":\"fixed\"");
        if (takeProfit is { } tp)
        {
            // A comma is needed only when the stop went in first; take profit alone yields a body
            // holding just takeProfitRate.
            if (sb.Length > 1)
                sb.Append(',');
            sb.Append("\"takeProfitRate\":").Append(tp.ToString("0.#######", CultureInfo.InvariantCulture));
        }
        sb.Append('}');

        // Sent as PATCH to the position path under the Default quota group; a refusal is logged
        // and returned as false.
        var r = await _http.SendAsync(HttpMethod.Patch, P.Position(positionId), sb.ToString(), EtoroQuota.Default, ct, null, 0).ConfigureAwait(false);
        if (!r.IsSuccess)
            OnLog?.Invoke($"modifica stop della posizione {positionId} rifiutata ({(int)r.Status}): {Problem(r)}", null);
        return r.IsSuccess;
    }

    /// <inheritdoc />
    public async Task<CostEstimate?> GetCostAsync(OrderRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Without keys no estimate is made and null is returned.
        if (!_options.HasKeys)
            return null;

        // Same order shape as OpenAsync, with settlementType cfd added and no stops.
        var body = "{\"action\":\"open\",\"transaction\":\"" + (request.IsBuy ? "buy" : "sellShort") + "\","
                 + "\"instrumentId\":" + request.InstrumentId.ToString(CultureInfo.InvariantCulture) + ",\"settlementType\":\"cfd\",\"orderType\":\"mkt\","
                 + "\"leverage\":" + Math.Max(1, request.Leverage).ToString(CultureInfo.InvariantCulture) + ",\"units\":"
                 + request.Units.ToString("0.######", CultureInfo.InvariantCulture) + "}";

        // A failed estimate is logged and returns null rather than throwing.
        var r = await _http.SendAsync(HttpMethod.Post, P.Costs, body, EtoroQuota.Costs, ct, null, 2).ConfigureAwait(false);
        if (!r.IsSuccess)
        {
            OnLog?.Invoke($"stima dei costi non disponibile per {request.Symbol} ({(int)r.Status}): {Problem(r)}", null);
            return null;
        }

        double markup = 0, spread = 0, transaction = 0, overnight = 0, weekend = 0;
        using (var doc = JsonDocument.Parse(r.Body))
        {
            foreach (var c in Json.Array(doc.RootElement, "costs"))
            {
                // Each cost uses value, or amount when value is missing, always taken as a
                // positive number.
                var v = Math.Abs(Json.Double(c, "value", Json.Double(c, "amount")));
                // Types are matched in lower case, and unknown types are added to the transaction
                // fee, so every listed cost lands in one of the five parts; markup 0.5 plus an
                // unknown 0.2 gives markup 0.5 and transaction 0.2.
                switch (Json.String(c, "costType", "").ToLowerInvariant())
                {
                    case "markup": markup += v; break;
                    case "marketspread": spread += v; break;
                    case "transactionfee": transaction += v; break;
                    case "overnightfee": overnight += v; break;
                    case "overweekendfee": weekend += v; break;
                    default: transaction += v; break;
                }
            }
            // The estimate time comes from lastUpdated, or is now when that is absent.
            var when = Json.Time(doc.RootElement, "lastUpdated");
            return new CostEstimate(markup, spread, transaction, overnight, weekend, when == default ? DateTime.UtcNow : when);
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ClosedTrade>> GetClosedTradesAsync(DateTime fromUtc, CancellationToken ct)
    {
        // A keyless session throws with status 0 instead of returning an empty list.
        if (!_options.HasKeys)
            throw new BrokerException("eToro: nessuna chiave, storico delle chiusure non leggibile", 0);

        var trades = new List<ClosedTrade>();
        // At most 20 pages of 200, so at most 4000 trades per call; 450 trades arrive as pages of
        // 200, 200 and 50, and the short third page ends the loop.
        for (var page = 1; page <= 20; page++)
        {
            const int PageSize = 200;
            var r = await _http.SendAsync(HttpMethod.Get, $"{P.History}?minDate={EtoroHttp.FormatDate(fromUtc)}&page={page}&pageSize={PageSize}", null,
                                          EtoroQuota.Default, ct, null, 2).ConfigureAwait(false);
            // A failed page throws, and the trades read from earlier pages are discarded.
            if (!r.IsSuccess)
                throw Error($"storico delle chiusure dal {EtoroHttp.FormatDate(fromUtc)} (pagina {page})", r);

            var added = trades.Count;
            using (var doc = JsonDocument.Parse(r.Body))
            {
                var root = doc.RootElement;
                // The reply may be a bare array or an object with trades; anything else adds
                // nothing, which the page-size check then treats as the last page.
                var items = root.ValueKind == JsonValueKind.Array ? root
                          : Json.TryGet(root, "trades", out var t) ? t : root;
                if (items.ValueKind == JsonValueKind.Array)
                    foreach (var e in items.EnumerateArray())
                    {
                        trades.Add(new ClosedTrade(Json.Long(e, "positionId"), Json.Long(e, "instrumentId"), Json.Bool(e, "isBuy"),
                                                   Json.Double(e, "units"), Json.Double(e, "openRate"), Json.Double(e, "closeRate"),
                                                   Json.Time(e, "openTimestamp"), Json.Time(e, "closeTimestamp"),
                                                   Json.Double(e, "netProfit"), Json.Double(e, "fees")));
                    }
            }
            if (trades.Count - added < PageSize)
                break;
        }
        return trades;
    }

    // --- Utilità -------------------------------------------------------------------------------------------------------

    private static string Problem(EtoroResponse r)
    {
        // eToro restituisce i problemi in formato problem+json: detail, title, errorCode ed errorMessage.
        try
        {
            // An empty or non-JSON body throws JsonException and drops to the fallback below.
            using var doc = JsonDocument.Parse(r.Body);
            var root = doc.RootElement;
            var detail = Json.String(root, "detail", "");
            var title = Json.String(root, "title", "");
            var code = Json.String(root, "errorCode", "");
            var message = Json.String(root, "errorMessage", "");
            // Non-empty parts are joined in the order code, title, message, detail.
            var joined = string.Join(" — ", new[] { code, title, message, detail }.Where(s => s.Length > 0));
            return joined.Length > 0 ? joined : $"HTTP {(int)r.Status}";
        }
        catch (JsonException)
        {
            // Raw text is cut to its first 200 characters, and an empty body gives just the status
            // code.
            return r.Body.Length > 0 ? r.Body[..Math.Min(200, r.Body.Length)] : $"HTTP {(int)r.Status}";
        }
    }

    /// <summary>
    /// The status code is kept on the exception along with the problem text.
    /// </summary>
    private static BrokerException Error(string what, EtoroResponse r) =>
        new($"eToro, {what}: HTTP {(int)r.Status} — {Problem(r)}", (int)r.Status);

    /// <summary>Libera la sessione HTTP. Il broker resta inutilizzabile da quel momento.</summary>
    public ValueTask DisposeAsync()
    {
        // Disposal is synchronous; the completed task only fits the IAsyncDisposable signature.
        _http.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Account and positions come from the same reply, so both getters see one consistent read.
    /// </summary>
    private sealed record PortfolioSnapshot(AccountSnapshot Account, IReadOnlyList<BrokerPosition> Positions);

    /// <summary>
    /// Indirizzi delle operazioni, scelti in base all'ambiente: sul conto di prova si aggiunge il prefisso `demo/` o si usa la variante demo.
    /// </summary>
    private sealed class Paths(bool demo)
    {
        /// <summary>
        /// Prefix inserted into paths that take demo as a path segment; empty on the real account.
        /// </summary>
        private readonly string _demoPrefix = demo ? "demo/" : string.Empty;

        public string Instruments => "api/v2/market-data/instruments";
        public string Rates => "api/v2/market-data/rates";
        public string Candles(long id, string interval, int count) => $"api/v1/market-data/instruments/{id}/history/candles/asc/{interval}/{count}";
        public string Eligibility => "api/v2/trading/info/" + _demoPrefix + "eligibility";
        public string Costs => "api/v2/trading/info/" + _demoPrefix + "costs";
        /// <summary>
        /// Some paths name real or demo explicitly instead of using the prefix, so both branches
        /// are spelled out.
        /// </summary>
        public string Pnl => demo ? "api/v1/trading/info/demo/pnl" : "api/v1/trading/info/real/pnl";
        public string Orders => "api/v2/trading/execution/" + _demoPrefix + "orders";
        public string OrdersLookup => "api/v2/trading/info/" + _demoPrefix + "orders:lookup";
        /// <summary>Interrogazione per numero d'ordine (v1).</summary>
        public string OrderById(long orderId) => demo ? $"api/v1/trading/info/demo/orders/{orderId}" : $"api/v1/trading/info/real/orders/{orderId}";
        public string CancelOrder(long orderId) => $"api/v2/trading/execution/{_demoPrefix}orders/{orderId}";
        public string ClosePosition(long positionId) => $"api/v1/trading/execution/{_demoPrefix}market-close-orders/positions/{positionId}";
        /// <summary>Esito di una chiusura.</summary>
        public string CloseOrderInfo(long orderId) => demo ? $"api/v1/trading/info/demo/close-orders/{orderId}" : $"api/v1/trading/info/real/close-orders/{orderId}";
        public string Position(long positionId) => $"api/v2/trading/{_demoPrefix}positions/{positionId}";
        public string History => demo ? "api/v1/trading/info/trade/demo/history" : "api/v1/trading/info/trade/history";
        public string Me => "api/v1/me";
    }
}
