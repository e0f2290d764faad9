/*
 * Simulates order execution on top of another IBroker that supplies instruments, quotes and
 * candles. Positions, balance and fees are kept in memory behind one lock. Callers must cache
 * instruments through GetInstrumentsAsync and quotes through GetQuotesAsync or MarkToMarket before
 * OpenAsync, because orders are priced only from those cached maps. Each quote refresh charges the
 * daily overnight cost and closes positions whose stop or take-profit was crossed, raising
 * PositionClosedByStop after the lock is released. Opens, closes, stop edits and overnight charges
 * rewrite the state file, and the constructor reloads it.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Selvedex.Core.Broker;

/// <summary>
/// Broker simulato con dati di mercato veri: il prezzo viene dal feed,
/// l'esecuzione la fa questo simulatore. Niente denaro reale, niente credenziali.
/// Riproduce le stesse regole di eToro su cui la validazione e' stata calibrata:
/// spread e slippage, costo overnight, stop nativo, margine, leva.
/// </summary>
public sealed class PaperBroker : IBroker, IAsyncDisposable
{
    /// <summary>
    /// Source of prices, candles and cost estimates; orders are never sent to it.
    /// </summary>
    private readonly IBroker _feed;
    private readonly PaperBrokerOptions _options;
    /// <summary>
    /// Guards the dictionaries, the balance and the id counter; every public member that reads or
    /// changes them takes it.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<long, PaperPosition> _positions = new();
    private readonly Dictionary<long, Instrument> _instruments = new();
    /// <summary>
    /// Last valid quote per instrument; invalid snapshots never replace a stored one, so a stale
    /// valid quote keeps being used.
    /// </summary>
    private readonly Dictionary<long, QuoteSnapshot> _quotes = new();
    /// <summary>
    /// Outcome of every order by ClientRef, rejections included, matched case-insensitively; a
    /// repeated ClientRef returns the stored outcome instead of acting again.
    /// </summary>
    private readonly Dictionary<string, OrderOutcome> _orders = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ClosedTrade> _closed = new();
    private double _balance;
    /// <summary>
    /// One counter feeds both position ids and close ids, so the two never collide within a run.
    /// </summary>
    private long _nextId = 1;
    /// <summary>
    /// Rollover instant of the last overnight charge; MinValue means none yet, so the first
    /// rollover reached is charged.
    /// </summary>
    private DateTime _lastOvernightUtc = DateTime.MinValue;
    public PaperBroker(IBroker feed, PaperBrokerOptions options)
    {
        ArgumentNullException.ThrowIfNull(feed);
        ArgumentNullException.ThrowIfNull(options);
        _feed = feed;
        _options = options;
        // Set before Load so a state file overrides it; a blank or missing StatePath keeps the
        // configured value.
        _balance = options.StartingBalance;
        Load();
    }
    public BrokerEnvironment Environment => BrokerEnvironment.Paper;
    public string Name => "paper su " + _feed.Name;
    public bool SupportsTrading => true;
    public TimeSpan ClockSkew => _feed.ClockSkew;
    /// <summary>
    /// Notifica che una posizione e' stata chiusa dallo stop o dal take-profit nativo.
    /// </summary>
    public event Action<long /*positionId*/, string /*motivo*/>? PositionClosedByStop;
    public async Task<IReadOnlyList<Instrument>> GetInstrumentsAsync(
        IReadOnlyList<string> symbols, CancellationToken ct)
    {
        // The feed call runs outside the lock and only the cache update holds it, so a slow feed
        // does not block other callers.
        var result = await _feed.GetInstrumentsAsync(symbols, ct).ConfigureAwait(false);
        using (_gate.EnterScope())
        {
            // A later definition with the same Id replaces the earlier one.
            foreach (var i in result) _instruments[i.Id] = i;
        }
        return result;
    }
    public async Task<IReadOnlyList<QuoteSnapshot>> GetQuotesAsync(
        IReadOnlyList<long> instrumentIds, CancellationToken ct)
    {
        // Prezzo dal feed; poi il simulatore valuta stop/take-profit e
        // addebita il costo overnight sulla base dei prezzi che ha appena osservato.
        var quotes = await _feed.GetQuotesAsync(instrumentIds, ct).ConfigureAwait(false);
        MarkToMarket(quotes);
        return quotes;
    }
    // Le candele vengono dal feed invariato.
    public Task<IReadOnlyList<Selvedex.Core.Baskets.Data.BidAskBar>> GetCandlesAsync(
        long instrumentId, TimeSpan interval, int count, CancellationToken ct)
        => _feed.GetCandlesAsync(instrumentId, interval, count, ct);
    public Task<CostEstimate> GetCostAsync(OrderRequest request, CancellationToken ct)
        => _feed.GetCostAsync(request, ct);
    /// <summary>
    /// Aggiorna le quotazioni e valuta stop/take-profit nativi.
    /// </summary>
    public void MarkToMarket(IReadOnlyList<QuoteSnapshot> quotes)
    {
        ArgumentNullException.ThrowIfNull(quotes);
        // Closures are collected under the lock and carried out after it, so event handlers run
        // without the lock held.
        var toClose = new List<(long Id, string Reason)>();
        using (_gate.EnterScope())
        {
            foreach (var q in quotes)
                if (q.IsValid) _quotes[q.InstrumentId] = q;
            // Runs on every refresh, but the charge itself happens at most once per rollover.
            ChargeOvernight(DateTime.UtcNow);
            foreach (var p in _positions.Values)
            {
                if (!_quotes.TryGetValue(p.InstrumentId, out var q) || !q.IsValid
                    || !_instruments.ContainsKey(p.InstrumentId)) continue;
                // Triggers compare against the price the position would actually exit at. Example:
                // a long with StopLoss 1.0950 and bid 1.0949 is closed; a short with the same stop
                // closes once the ask reaches 1.0950.
                var price = p.IsBuy ? q.Bid : q.Ask;   // al bid chiude il long, all'ask lo short
                // Zero means no level. The stop is tested first, so when both levels are crossed
                // in one snapshot the reason is the stop.
                if (p.StopLoss > 0 && (p.IsBuy ? price <= p.StopLoss : price >= p.StopLoss))
                { toClose.Add((p.Id, "stop nativo")); continue; }
                if (p.TakeProfit > 0 && (p.IsBuy ? price >= p.TakeProfit : price <= p.TakeProfit))
                    toClose.Add((p.Id, "take-profit nativo"));
            }
        }
        foreach (var (id, reason) in toClose)
        {
            // CloseInternal takes the lock again and adds exit slippage, so the booked price can
            // be worse than the trigger price.
            // A null result means another refresh already closed this position.
            if (CloseInternal(id, reason) is null) continue;
            PositionClosedByStop?.Invoke(id, reason);
        }
    }
    public Task<AccountSnapshot> GetAccountAsync(CancellationToken ct)
    {
        using (_gate.EnterScope())
        {
            double unrealized = 0, used = 0;
            foreach (var p in _positions.Values) { unrealized += UnrealizedUsd(p); used += MarginUsd(p); }
            // Equity is balance plus open P/L net of accrued fees; free margin is floored at zero.
            double equity = _balance + unrealized;
            double free = Math.Max(0, equity - used);
            return Task.FromResult(new AccountSnapshot(
                DateTime.UtcNow, "USD", _balance, equity, free, used, unrealized));
        }
    }
    public Task<IReadOnlyList<BrokerPosition>> GetPositionsAsync(CancellationToken ct)
    {
        using (_gate.EnterScope())
        {
            var list = new List<BrokerPosition>(_positions.Count);
            foreach (var p in _positions.Values)
            {
                // Without a valid quote the current price falls back to the open rate, while the
                // reported unrealized value is then only minus the fees.
                double cur = _quotes.TryGetValue(p.InstrumentId, out var q) && q.IsValid
                    ? (p.IsBuy ? q.Bid : q.Ask) : p.OpenRate;
                list.Add(new BrokerPosition(
                    p.Id, p.InstrumentId, p.IsBuy, p.Units, p.OpenRate, p.OpenedUtc,
                    p.StopLoss, p.TakeProfit, p.Leverage,
                    MarginUsd(p), UnrealizedUsd(p), p.Fees, cur));
            }
            return Task.FromResult<IReadOnlyList<BrokerPosition>>(list);
        }
    }
    public Task<OrderOutcome> OpenAsync(OrderRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        using (_gate.EnterScope())
        {
            // The ClientRef check comes first, so a retry returns the earlier fill or rejection
            // even if prices or limits have changed since.
            if (_orders.TryGetValue(request.ClientRef, out var existing))
                return Task.FromResult(existing);
            if (!_instruments.TryGetValue(request.InstrumentId, out var inst))
                return Task.FromResult(Reject(request, "strumento sconosciuto al simulatore: chiama GetInstrumentsAsync prima"));
            if (!_quotes.TryGetValue(request.InstrumentId, out var q) || !q.IsValid)
                return Task.FromResult(Reject(request, "nessuna quotazione valida per lo strumento"));
            // Non-positive units are rejected even when the instrument minimum is zero.
            if (request.Units <= 0 || request.Units < inst.MinUnits)
                return Task.FromResult(Reject(request,
                    $"unità {request.Units} sotto il minimo {inst.MinUnits}"));
            // A MaxUnitsPerOrder of zero or less means no upper limit.
            if (inst.MaxUnitsPerOrder > 0 && request.Units > inst.MaxUnitsPerOrder)
                return Task.FromResult(Reject(request,
                    $"unità {request.Units} sopra il massimo per ordine {inst.MaxUnitsPerOrder}"));
            // Only shorts need a stop; a long may open without one.
            if (!request.IsBuy && request.StopLossRate == null)
                return Task.FromResult(Reject(request, "eToro richiede uno stop per le vendite allo scoperto"));
            // Paga spread e slippage sempre a sfavore.
            double slip = _options.SlippagePips * inst.Pip;
            // Buys fill above the ask and sells below the bid. Example: SlippagePips 0.3 with Pip
            // 0.0001 gives a slip of 0.00003, so an ask of 1.10020 fills at 1.10023 before
            // rounding.
            double price = inst.RoundPrice(request.IsBuy ? q.Ask + slip : q.Bid - slip);
            // Esposizione nominale convertita in USD dalla coppia.
            double notional = Selvedex.Core.Baskets.PipMath.NotionalUsd(
                inst.Symbol, request.Units, price, MidOf);
            // A NaN notional means the USD value could not be priced from the cached quotes, and
            // the order is refused rather than opened with unknown size.
            if (double.IsNaN(notional))
                return Task.FromResult(Reject(request, "impossibile convertire il nozionale in USD: manca la coppia di conversione"));
            if (notional < inst.MinExposure)
                return Task.FromResult(Reject(request, string.Create(CultureInfo.InvariantCulture,
                    $"esposizione {notional:F0} USD sotto il minimo {inst.MinExposure:F0}")));
            // Leverage below 1 counts as 1. Example: a notional of 11,002 USD at leverage 5 needs
            // 2,200.40 USD of margin.
            double margin = notional / Math.Max(1, request.Leverage);
            // Available margin includes unrealized P/L of open positions, so losses elsewhere
            // shrink what a new order may use.
            double avail = AvailableLocked();
            if (margin > avail)
                return Task.FromResult(Reject(request, string.Create(CultureInfo.InvariantCulture,
                    $"margine richiesto {margin:F2} USD oltre il disponibile {avail:F2}")));
            // A missing stop or take-profit becomes 0, meaning no level, and leverage is stored
            // already clamped to at least 1.
            var p = new PaperPosition
            {
                Id = _nextId++,
                InstrumentId = request.InstrumentId,
                Symbol = inst.Symbol,
                IsBuy = request.IsBuy,
                Units = request.Units,
                OpenRate = price,
                OpenedUtc = DateTime.UtcNow,
                StopLoss = request.StopLossRate ?? 0,
                TakeProfit = request.TakeProfitRate ?? 0,
                Leverage = Math.Max(1, request.Leverage),
                ClientRef = request.ClientRef
            };
            _positions[p.Id] = p;
            // The position id doubles as the order id, so LookupOrderByIdAsync finds the fill by
            // position id.
            var outcome = new OrderOutcome(true, false, p.Id, p.Id, price,
                request.Units, p.OpenedUtc, 0, "Filled", string.Empty);
            _orders[request.ClientRef] = outcome;
            // Persisted at once so a restart keeps the new position.
            Save();
            return Task.FromResult(outcome);
        }
    }
    public Task<OrderOutcome?> LookupOrderAsync(string clientRef, CancellationToken ct)
    {
        using (_gate.EnterScope())
        {
            // Returns null for an unknown ClientRef; the match ignores case.
            return Task.FromResult(
                _orders.TryGetValue(clientRef, out var o) ? o : (OrderOutcome?)null);
        }
    }
    public Task<OrderOutcome?> LookupOrderByIdAsync(long orderId, CancellationToken ct)
    {
        using (_gate.EnterScope())
        {
            // Scans every stored outcome and returns the first match; rejections carry OrderId 0.
            return Task.FromResult(
                _orders.Values.FirstOrDefault(o => o.OrderId == orderId));
        }
    }
    // Il simulatore apre e chiude di libro, non lascia ordini pendenti.
    public Task<bool> CancelOrderAsync(long orderId, CancellationToken ct)
        => Task.FromResult(false);
    public Task<CloseOutcome> CloseAsync(long positionId, long instrumentId, CancellationToken ct)
    {
        // CloseInternal takes the lock itself. A null result means an unknown id, returned as a
        // rejected outcome rather than an exception.
        var outcome = CloseInternal(positionId, "chiusura richiesta");
        return Task.FromResult(outcome ?? new CloseOutcome(
            false, true, 0, 0, 0, DateTime.UtcNow, 0, $"posizione {positionId} non trovata"));
    }
    public Task<bool> UpdateStopsAsync(long positionId, double? stopLoss, double? takeProfit,
        CancellationToken ct)
    {
        using (_gate.EnterScope())
        {
            if (!_positions.TryGetValue(positionId, out var p)) return Task.FromResult(false);
            // A null argument leaves that level unchanged; passing 0 clears it, since 0 means no
            // level in MarkToMarket.
            if (stopLoss is { } sl) p.StopLoss = sl;
            if (takeProfit is { } tp) p.TakeProfit = tp;
            Save();
            return Task.FromResult(true);
        }
    }
    public Task<IReadOnlyList<ClosedTrade>> GetClosedTradesAsync(DateTime fromUtc, CancellationToken ct)
    {
        using (_gate.EnterScope())
        {
            var list = new List<ClosedTrade>();
            // Inclusive on close time; the copy is made under the lock, so later closes do not
            // change the returned list.
            list.AddRange(_closed.Where(c => c.ClosedUtc >= fromUtc));
            return Task.FromResult<IReadOnlyList<ClosedTrade>>(list.AsReadOnly());
        }
    }
    private CloseOutcome? CloseInternal(long positionId, string reason)
    {
        using (_gate.EnterScope())
        {
            // The position is removed first and put back if it cannot be priced, so a failed close
            // leaves positions and balance as they were.
            if (!_positions.Remove(positionId, out var p)) return null;
            if (!_quotes.TryGetValue(p.InstrumentId, out var q) || !q.IsValid
                || !_instruments.TryGetValue(p.InstrumentId, out var inst))
            {
                // Senza quotazione riapri la posizione e lascia decidere al chiamante.
                _positions[positionId] = p;
                return new CloseOutcome(false, true, 0, 0, 0, DateTime.UtcNow, 0,
                    "nessuna quotazione valida per chiudere");
            }
            // Slippage in uscita: a sfavore del cliente.
            double slip = _options.SlippagePips * inst.Pip;
            // Exit mirrors the entry: a long sells at bid minus slip, a short buys back at ask
            // plus slip.
            double price = inst.RoundPrice(p.IsBuy ? q.Bid - slip : q.Ask + slip);
            // P/L in USD dalla coppia, al prezzo di chiusura, meno i costi accantonati.
            double pnl = Selvedex.Core.Baskets.PipMath.LegPnlUsd(p.Symbol, p.IsBuy, p.Units,
                p.OpenRate, price, MidOf);
            // With no conversion the gross P/L counts as zero, so the balance moves only by the
            // accrued fees.
            if (double.IsNaN(pnl)) pnl = 0;   // conversione mancante: P/L indeterminabile
            // Example: 50 USD gross with 0.90 USD of accrued overnight fees books 49.10 USD.
            pnl -= p.Fees;
            _balance += pnl;
            var now = DateTime.UtcNow;
            _closed.Add(new ClosedTrade(p.Id, p.InstrumentId, p.IsBuy, p.Units,
                p.OpenRate, price, p.OpenedUtc, now, pnl, p.Fees));
            Save();
            // The close gets a fresh id from the shared counter, not the position id.
            return new CloseOutcome(true, false, _nextId++, price, p.Units, now, pnl, reason);
        }
    }
    private OrderOutcome Reject(OrderRequest request, string why)
    {
        // Rejections carry zero ids, price and fees but keep the requested units; storing them
        // makes a retry with the same ClientRef return this rejection.
        var o = new OrderOutcome(false, true, 0, 0, 0, request.Units, DateTime.UtcNow, 0,
            "Rejected", why);
        _orders[request.ClientRef] = o;
        return o;
    }
    /// <summary>
    /// Callers must hold _gate, since positions and quotes are read without locking. Example:
    /// balance 10,000, unrealized −300 and used margin 2,000 leave 7,700 available.
    /// </summary>
    private double AvailableLocked()
    {
        double unrealized = 0, used = 0;
        foreach (var p in _positions.Values) { unrealized += UnrealizedUsd(p); used += MarginUsd(p); }
        return Math.Max(0, _balance + unrealized - used);
    }
    // P/L in USD dalla coppia, al prezzo di chiusura (bid per i long, ask per gli
    // short), meno i costi accantonati.
    private double UnrealizedUsd(PaperPosition p)
    {
        // Without a valid quote the position counts only its accrued fees as a loss.
        if (!_quotes.TryGetValue(p.InstrumentId, out var q) || !q.IsValid) return -p.Fees;
        double exit = p.IsBuy ? q.Bid : q.Ask;
        double pnl = Selvedex.Core.Baskets.PipMath.LegPnlUsd(p.Symbol, p.IsBuy, p.Units,
            p.OpenRate, exit, MidOf);
        // A P/L that cannot be converted counts as zero, leaving just the fees.
        return (double.IsNaN(pnl) ? 0 : pnl) - p.Fees;
    }
    private double MarginUsd(PaperPosition p)
    {
        // Margin is computed at the opening rate, so it stays fixed while the position is open; an
        // unconvertible notional counts as no margin.
        double n = Selvedex.Core.Baskets.PipMath.NotionalUsd(p.Symbol, p.Units, p.OpenRate, MidOf);
        return (double.IsNaN(n) ? 0 : n) / Math.Max(1, p.Leverage);
    }
    // Mid di mercato di una coppia per simbolo, dalle quotazioni ricevute.
    private double? MidOf(string symbol)
    {
        // Linear scan: the first instrument whose symbol matches case-insensitively and has a
        // valid quote wins; otherwise null.
        foreach (var (id, inst) in _instruments)
            if (inst.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase)
                && _quotes.TryGetValue(id, out var q) && q.IsValid) return q.Mid;
        return null;
    }
    // Costo overnight: a ogni rollover addebita OvernightPipsPerDay pip per posizione aperta.
    private void ChargeOvernight(DateTime now)
    {
        // Rollover fissato alle 21:00 UTC.
        var rolloverToday = new DateTime(now.Year, now.Month, now.Day, 21, 0, 0, DateTimeKind.Utc);
        // Nothing happens before today's 21:00 UTC, after this rollover was already charged, or
        // with no open positions; in the last case the rollover is not recorded. Saturday and
        // Sunday are skipped because the Friday charge already covers them.
        if (now < rolloverToday || _lastOvernightUtc >= rolloverToday || _positions.Count == 0
            || now.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
            return;
        // Example: with OvernightPipsPerDay 0.3 a Friday charge is 0.9 pips times the pip value,
        // so 0.90 USD when one pip of the position is worth 1 USD.
        int factor = now.DayOfWeek == DayOfWeek.Friday ? 3 : 1;   // venerdi' conta sabato e domenica
        foreach (var p in _positions.Values)
        {
            // A position opened at or after this rollover pays nothing until the next one.
            if (p.OpenedUtc >= rolloverToday) continue;   // aperta dopo la rollover, non paga
            // Valore in USD di un pip per le unita' aperte.
            double pipValue = Selvedex.Core.Baskets.PipMath.PipValueUsd(p.Symbol, p.Units, MidOf);
            if (!double.IsNaN(pipValue))
                p.Fees += _options.OvernightPipsPerDay * factor * pipValue;
        }
        // Marks this rollover as charged so later refreshes the same evening do not charge again.
        _lastOvernightUtc = rolloverToday;
        Save();
    }
    /// <summary>
    /// Salva su disco il saldo, le posizioni aperte e l'ultimo addebito overnight,
    /// cosi' la simulazione sopravvive a un riavvio del processo invece di ripartire
    /// pulita. Niente di sensibile: sono numeri della simulazione, non credenziali.
    /// </summary>
    private void Save()
    {
        // A blank StatePath turns persistence off.
        if (string.IsNullOrWhiteSpace(_options.StatePath)) return;
        try
        {
            var path = Path.GetFullPath(_options.StatePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The whole document is built in memory first, then written in one call.
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                w.WriteNumber("balance", _balance);
                w.WriteNumber("nextId", _nextId);
                w.WriteString("lastOvernightUtc",
                    _lastOvernightUtc.ToString("O", CultureInfo.InvariantCulture));
                w.WriteStartArray("positions");
                foreach (var p in _positions.Values)
                {
                    w.WriteStartObject();
                    w.WriteNumber("id", p.Id);
                    w.WriteNumber("instrumentId", p.InstrumentId);
                    w.WriteString("symbol", p.Symbol);
                    w.WriteBoolean("isBuy", p.IsBuy);
                    w.WriteNumber("units", p.Units);
                    w.WriteNumber("openRate", p.OpenRate);
                    w.WriteString("openedUtc", p.OpenedUtc.ToString("O", CultureInfo.InvariantCulture));
                    w.WriteNumber("stopLoss", p.StopLoss);
                    w.WriteNumber("takeProfit", p.TakeProfit);
                    w.WriteNumber("leverage", p.Leverage);
                    w.WriteNumber("fees", p.Fees);
                    w.WriteString("clientRef", p.ClientRef);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            File.WriteAllBytes(path + ".tmp", stream.ToArray());
            // Writing a temporary file and then renaming it over the target leaves the previous
            // state file intact if the process stops mid-write.
            File.Move(path + ".tmp", path, overwrite: true);   // scrittura atomica
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Un salvataggio non riuscito non deve far cadere la simulazione: la
            // persistenza e' un servizio ausiliario, l'esecuzione no.
        }
    }
    private void Load()
    {
        // With no file the configured balance and empty state stand.
        if (string.IsNullOrWhiteSpace(_options.StatePath) || !File.Exists(_options.StatePath))
            return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllBytes(_options.StatePath));
            var root = doc.RootElement;
            // A missing balance keeps the starting balance; a missing nextId resets the counter to
            // 1.
            _balance = root.TryGetProperty("balance", out var bal) ? bal.GetDouble() : _balance;
            _nextId = root.TryGetProperty("nextId", out var nid) ? nid.GetInt64() : 1;
            // A missing or unparsable date leaves _lastOvernightUtc at MinValue, so the next
            // rollover reached is charged.
            if (root.TryGetProperty("lastOvernightUtc", out var ov)
                && DateTime.TryParse(ov.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d))
                _lastOvernightUtc = d;
            if (root.TryGetProperty("positions", out var pos))
                foreach (var el in pos.EnumerateArray())
                {
                    // Every field except clientRef is required; a missing one throws
                    // KeyNotFoundException, caught below, and positions read before it stay
                    // loaded.
                    var p = new PaperPosition
                    {
                        Id = el.GetProperty("id").GetInt64(),
                        InstrumentId = el.GetProperty("instrumentId").GetInt64(),
                        Symbol = el.GetProperty("symbol").GetString() ?? string.Empty,
                        IsBuy = el.GetProperty("isBuy").GetBoolean(),
                        Units = el.GetProperty("units").GetDouble(),
                        OpenRate = el.GetProperty("openRate").GetDouble(),
                        OpenedUtc = DateTime.Parse(el.GetProperty("openedUtc").GetString()!,
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                        StopLoss = el.GetProperty("stopLoss").GetDouble(),
                        TakeProfit = el.GetProperty("takeProfit").GetDouble(),
                        Leverage = el.GetProperty("leverage").GetInt32(),
                        Fees = el.GetProperty("fees").GetDouble(),
                        ClientRef = el.TryGetProperty("clientRef", out var cr)
                            ? cr.GetString() ?? string.Empty : string.Empty
                    };
                    // Keyed by the stored id, so a duplicate id in the file keeps the last entry.
                    _positions[p.Id] = p;
                }
        }
        catch (Exception ex) when (ex is IOException or JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            // File illeggibile: si prosegue con lo stato letto fin qui, senza cadere.
        }
    }


    /// <summary>Stato sintetico per i log del motore.</summary>
    public string Describe()
    {
        using (_gate.EnterScope())
        {
            var sb = new StringBuilder();
            sb.Append(CultureInfo.InvariantCulture,
                $"paper: saldo {_balance:F2} USD, {_positions.Count} posizioni");
            return sb.ToString();
        }
    }
    public ValueTask DisposeAsync()
    {
        // With a blank StatePath this does nothing.
        Save();   // mette al sicuro saldo e posizioni prima di terminare
        return ValueTask.CompletedTask;
    }
    /// <summary>
    /// Mutable record: Fees grows at each rollover and the stop levels change through
    /// UpdateStopsAsync.
    /// </summary>
    private sealed class PaperPosition
    {
        public long Id;
        public long InstrumentId;
        public string Symbol = string.Empty;
        public bool IsBuy;
        public double Units;
        public double OpenRate;
        public DateTime OpenedUtc;
        /// <summary>
        /// 0 means no stop; the same holds for TakeProfit.
        /// </summary>
        public double StopLoss;
        public double TakeProfit;
        public int Leverage;
        public double Fees;
        public string ClientRef = string.Empty;
    }
}
