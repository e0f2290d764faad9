/*
 * Builds the read-only dashboard snapshot of the engine and publishes it for readers on other
 * threads. PublishView calls BuildView, which walks every basket slot through BuildBasket,
 * BuildPosition and BuildLeg. Each leg is matched against the broker's classified positions by
 * position id. Quotes, funds, alarms, pending orders and USD rates are added from engine fields
 * that other parts of this partial class keep up to date. The account-positions table is built
 * separately by OnPositionsClassified and reused by every snapshot. On load,
 * ScheduleRecoveryForAnUnattendedAccount starts recovery when open or pending baskets went
 * unattended beyond the strategy's threshold.
 */
using System.Globalization;
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Baskets.Learning;
using Selvedex.Core.Broker;
using Selvedex.Engine.Logging;
using Selvedex.Etoro;

namespace Selvedex.Engine.Baskets;

public sealed partial class BasketEngine : IEngine, IAsyncDisposable
{
    private static readonly TimeSpan CommandWait = TimeSpan.FromSeconds(120);

    private static readonly TimeSpan ShutdownCloseBudget = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Every pair here is quoted against USD. FxViews uses the same seven pairs, inverting the
    /// USD-base ones (CHF, JPY, CAD).
    /// </summary>
    private static readonly string[] ConversionPairs =
        ["EURUSD", "GBPUSD", "USDCHF", "USDJPY", "AUDUSD", "USDCAD", "NZDUSD"];

    private static readonly TimeSpan LearningHeartbeat = TimeSpan.FromSeconds(60);

    private static readonly TimeSpan CycleRetryAfterFailure = TimeSpan.FromHours(1);

    private static readonly TimeSpan UnreconciledGrace = TimeSpan.FromSeconds(60);

    /// <summary>Passo delle barre M15.</summary>
    private static readonly TimeSpan BarInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Static, so the one lock is shared by every engine instance in the process.
    /// </summary>
    private static readonly Lock IdleGate = new();

    /// <summary>
    /// Volatile.Read pairs with the Volatile.Write in PublishView, so a reader always gets a fully
    /// built snapshot and never a half-assigned reference.
    /// </summary>
    public EngineView View => Volatile.Read(ref _view);

    /// <summary>
    /// The account counts as exposed when any slot holds a position or is in a pending state.
    /// Recovery is skipped when nothing is exposed, when no save time is known (DateTime.MinValue),
    /// or when the gap is within ThresholdMinutes. For example, with a 30-minute threshold, a save
    /// at 10:00 and now 10:45, the 45-minute gap schedules recovery.
    /// </summary>
    private void ScheduleRecoveryForAnUnattendedAccount(DateTime savedUtc, DateTime now)
    {
        bool exposed = _slots.Any(s => s.Position is not null || BasketLifecycle.IsPending(s.State));
        var unattended = now - savedUtc;
        if (!exposed || savedUtc == DateTime.MinValue
            || unattended <= TimeSpan.FromMinutes(_strategy.Recovery.ThresholdMinutes))
            return;
        // Invariant culture keeps the minutes and timestamp independent of the machine locale. The
        // "0" format rounds to whole minutes, so 44.6 minutes prints as 45.
        ScheduleRecovery(unattended, string.Create(CultureInfo.InvariantCulture,
            $"i basket del conto {(_mode.IsLive() ? "reale" : "demo")} non erano seguiti da {unattended.TotalMinutes:0} minuti (stato salvato il {savedUtc:yyyy-MM-dd HH:mm} UTC)"));
    }

    /// <summary>
    /// Returns the new path from AccountStateFiles.MoveAside, or an empty string when the file does
    /// not exist or the move fails with an I/O or permission error. Any other exception propagates
    /// to the caller.
    /// </summary>
    private static string TryMoveAside(string path, string tag)
    {
        try
        {
            return File.Exists(path) ? AccountStateFiles.MoveAside(path, tag) : string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Any failure other than OutOfMemoryException is logged at debug level and does not reach the
    /// caller. _view then keeps the previous snapshot, so the dashboard shows stale data instead of
    /// none.
    /// </summary>
    internal void PublishView()
    {
        try
        {
            Volatile.Write(ref _view, BuildView(DateTime.UtcNow));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Debug("vista del motore non pubblicata: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads the engine's mutable state once and assembles a new EngineView stamped with the given
    /// time. The venue map indexes broker positions by PositionId; when two classified entries
    /// share an id, the later one wins.
    /// </summary>
    private EngineView BuildView(DateTime now)
    {
        var thresholds = ThresholdsView.From(_strategy);
        var venue = new Dictionary<long, BrokerPosition>(_classified.Count);
        foreach (var classified in _classified)
            venue[classified.Position.PositionId] = classified.Position;

        var baskets = new List<BasketView>(_slots.Count);
        double openPnl = 0;
        int openBaskets = 0, pendingBaskets = 0;
        string volModel = "EWMA";
        bool volModelFound = false;
        // In one pass, counts baskets holding a position, counts pending baskets and sums open
        // PnL. Non-finite PnL, such as NaN when a quote is missing, is skipped so it cannot turn
        // the total into NaN.
        foreach (var slot in _slots)
        {
            var basket = BuildBasket(slot, now, thresholds, venue);
            baskets.Add(basket);
            if (basket.Position is not null)
            {
                openBaskets++;
                if (double.IsFinite(basket.Evaluation.PnlOpenUsd)) openPnl += basket.Evaluation.PnlOpenUsd;
            }
            if (BasketLifecycle.IsPending(slot.State)) pendingBaskets++;
            // The headline volatility model is taken from the first enabled slot whose forecaster
            // has at least one bar. If no slot qualifies, the "EWMA" default stays.
            if (!volModelFound && slot.Enabled && basket.Vol.Bars > 0)
            {
                volModel = basket.Vol.ActiveModel;
                volModelFound = true;
            }
        }

        var quotes = new List<QuoteView>(_series.Count);
        var usedBy = UsedBy();
        foreach (var series in _series.Values)
        {
            var (spreadMedian, atr) = SeriesStats(series);
            var quote = series.Quote;
            // An invalid quote shows bid and ask as 0, and a series with no bars reports
            // DateTime.MinValue as its last bar time. A symbol used by no basket gets an empty
            // list.
            quotes.Add(new QuoteView(series.Symbol, series.Instrument.Id,
                quote.IsValid ? quote.Bid : 0, quote.IsValid ? quote.Ask : 0,
                quote.TimeUtc, series.QuoteSeenUtc, quote.Realtime, series.SpreadPips, spreadMedian, atr,
                series.Count > 0 ? series.LastTimeUtc : DateTime.MinValue,
                series.QualityIssue ?? string.Empty,
                usedBy.TryGetValue(series.Symbol, out var names) ? names : [],
                _conversionOnly.Contains(series.Symbol), series.Instrument.Pip));
        }

        // An account snapshot has not arrived while TimeUtc is still MinValue. The balance fields
        // are then NaN rather than 0, so unknown values are not shown as zero.
        bool hasAccount = _account.TimeUtc != DateTime.MinValue;
        double netEquity = NetEquityNow;
        var funds = new FundsView
        {
            AccountUtc = _account.TimeUtc,
            Equity = hasAccount ? _account.Equity : double.NaN,
            Balance = hasAccount ? _account.Balance : double.NaN,
            Available = hasAccount ? _account.Available : double.NaN,
            UsedMargin = hasAccount ? _account.UsedMargin : double.NaN,
            UnrealizedPnl = hasAccount ? _account.UnrealizedPnl : double.NaN,
            OpenPnl = openPnl,
            PeakEquity = _equity.PeakNetEquity > 0 ? _equity.PeakEquity : double.NaN,
            DrawdownPct = hasAccount && _equity.PeakNetEquity > 0 ? _equity.Drawdown(_account.Equity) : double.NaN,
            CumulativeCashFlow = _equity.CumulativeCashFlow,
            DayStartEquity = _dayStartEquity > 0 ? _dayStartEquity : double.NaN,
            TodayPnl = _today.Value,
            TodayPnlProvisional = _today.IsProvisional,
            TodayEquityChange = TodayEquityChange,
            TodayClosed = _today.Closed,
            DailyLossUsedPct = DailyLoss.UsedFraction(_dayStartEquity, netEquity, _strategy.DailyLossPct),
            DailyLossHit = DailyLoss.IsHit(_dayStartEquity, netEquity, _strategy.DailyLossPct) || WaitingDailyLossHit,
            DailyLossLatched = _dailyLoss.IsLatched(_sessionDate),
            PendingSettlements = _settlements.Queue.Count,
        };

        // HTTP stats are read once so every API figure comes from the same sample. Clock skew is
        // NaN until at least one request has been made, because no skew has been measured before
        // then.
        var httpStats = _feed.HttpStats();
        return new EngineView
        {
            PublishedUtc = now,
            TickUtc = _loopTickUtc,
            StartedUtc = _startedUtc,
            RunId = _runId,
            StrategyHash = _configHash,
            Preset = _decider.Preset.Name,
            Mode = _mode,
            Endpoint = _feed.Endpoint,
            OrphanPolicy = OrphanPolicy,
            InstanceLock = _instanceLock?.Path ?? string.Empty,
            HeartbeatUtc = _lastHeartbeatUtc,
            HeartbeatSeconds = _strategy.Recovery.HeartbeatSeconds,
            RecoveryPending = _recoveryPending,
            RecoveryCause = _recoveryPending ? _recoveryCause : string.Empty,
            Api = new ApiView(_apiState, _feed.Endpoint,
                httpStats.Requests > 0 ? _feed.ClockSkew.TotalSeconds : double.NaN,
                _strategy.ClockSkewMaxSeconds, _consecutiveApiErrors, _lastQuoteUtc, httpStats),
            Funds = funds,
            Alarms = new AlarmsView
            {
                KillSwitched = _killSwitched,
                EquityStopped = _equityStopped,
                HaltReason = _haltReason ?? string.Empty,
                HaltResidue = [.. _haltResidue],
                EntriesBlockedReason = _switchBlock ?? _entriesBlocked ?? string.Empty,
                EntriesBlockedUntilUtc = _entriesBlockedUntilUtc,
                Paused = _pausedByOperator,
                Unreconciled = IsUnreconciled,
                UnreconciledReason = _unreconciledReason,
            },
            Thresholds = thresholds,
            OpenBaskets = openBaskets,
            PendingBaskets = pendingBaskets,
            PendingOrders = _tracker.PendingCount,
            OrphanLegs = _orphanCount,
            ForeignPositions = _foreignCount,
            Baskets = baskets,
            Quotes = quotes,
            Fx = FxViews(now),
            Positions = _positionsView,
            PendingOrderList = [.. _tracker.Pending.Select(o => new PendingOrderView(o.ClientRef, o.OrderId, o.Basket,
                o.BasketId, LegName(o.Leg), o.Symbol, o.IsBuy, o.RequestedUnits, o.SentUtc, o.LastStatus, o.Checks))],
            Learning = _learningHeadline with { VolModel = volModel },
            LearningText = LearningText(),
            BanditText = (Learning?.Bandit.LastProposal?.Text ?? "—") + " (solo proposta)",
        };
    }

    /// <summary>
    /// Reads Learning into a local once, so every part of the text describes the same report.
    /// Returns empty when no report exists. AUC prints with three decimals, or as "n/d" when not
    /// finite, and a disabled learner gets a prefix.
    /// </summary>
    private string LearningText()
    {
        var report = Learning;
        if (report is null) return string.Empty;
        var auc = double.IsFinite(report.Rolling.Auc100)
            ? report.Rolling.Auc100.ToString("0.000", CultureInfo.InvariantCulture)
            : "n/d";
        var text = $"{report.Status.Champion} v{report.Status.ModelVersion} {(report.Status.ActiveFlag ? "ATTIVA (gate)" : "in ombra")}: {report.Status.Seen} basket visti, AUC mobile {auc}; {report.Status.LastReport}";
        return report.Status.Enabled ? text : "disattivato (ADR-0006): " + text;
    }

    /// <summary>
    /// The discard arm labels every value other than A, B, Add and Close as "richiusura".
    /// </summary>
    private static string LegName(OrderLeg leg) => leg switch
    {
        OrderLeg.A => "A",
        OrderLeg.B => "B",
        OrderLeg.Add => "add",
        OrderLeg.Close => "chiusura",
        _ => "richiusura",
    };

    /// <summary>
    /// Spread medians come from the per-symbol cache in SeriesStats. The pending view exists only
    /// while the state is pending and an entry is present. Its leg label is "A" for PendingA and
    /// "B" for any other pending state, and its last flag records whether leg A is already set.
    /// </summary>
    private BasketView BuildBasket(BasketSlot s, DateTime now, ThresholdsView t,
        IReadOnlyDictionary<long, BrokerPosition> venue)
    {
        double spreadMedianA = SeriesStats(s.A).SpreadMedianPips;
        double spreadMedianB = SeriesStats(s.B).SpreadMedianPips;
        PendingView pending = BasketLifecycle.IsPending(s.State) && s.Pending is { } entry
            ? new PendingView(s.State == BasketState.PendingA ? "A" : "B", entry.BasketId, entry.BuyCross,
                entry.DecidedUtc, entry.UnitsA, entry.UnitsB, entry.EntryZ, entry.LegA is not null)
            : null;
        var last = s.LastDecision;
        DecisionView decision = last is not null
            ? new DecisionView(last.Kind, last.BuyCross, last.ReasonCodes, last.Motivazione, s.LastDecisionUtc, last.Cost, last.Sizing)
            : null;
        return new BasketView
        {
            Name = s.Name,
            PairA = s.Definition.A,
            PairB = s.Definition.B,
            Cross = s.Cross.Symbol,
            SignB = s.Cross.SignB,
            Currencies = s.Currencies,
            State = s.State,
            Enabled = s.Enabled,
            Available = s.Available,
            DisabledReason = s.DisabledReason,
            DisabledUntilUtc = s.DisabledUntilUtc > now ? s.DisabledUntilUtc : null,
            Intent = s.Intent,
            LastDecision = decision,
            Evaluation = s.LastEvaluation,
            Features = s.Features,
            PMl = s.PMl,
            MlActive = MlGate.IsActive(_strategy.Learning.Enabled, _learning?.Active ?? false, s.PMl),
            MlFeatures = s.LastFeatures is { } features ? [.. features] : null,
            Vol = s.Vol.Stats(_strategy.VolAverageDays),
            SpreadMedianA = spreadMedianA,
            SpreadMedianB = spreadMedianB,
            PipA = s.A.Instrument.Pip,
            PipB = s.B.Instrument.Pip,
            TpPips = s.Position?.TpPips ?? t.TpPips,
            Position = s.Position is { } position ? BuildPosition(s, position, t, venue) : null,
            Pending = pending,
            Recent = [.. s.Recent],
        };
    }

    /// <summary>
    /// The basket id prefers the slot's PositionBasketId when it is non-empty. A z-stop that is
    /// non-finite or not positive, and a negative MaxAdds, fall back to the strategy thresholds.
    /// For example, MaxAdds -1 shows t.MaxAdds.
    /// </summary>
    private PositionView BuildPosition(BasketSlot s, BasketPosition p, ThresholdsView t,
        IReadOnlyDictionary<long, BrokerPosition> venue) =>
        new(s.PositionBasketId.Length > 0 ? s.PositionBasketId : p.BasketId, p.BuyCross, p.OpenedUtc, p.BarsHeld,
            p.Adds, p.EntryZ, p.LastAddZ, p.EntryCostPips, p.TpPips,
            double.IsFinite(p.ZStop) && p.ZStop > 0 ? p.ZStop : t.ZStop,
            p.MaxAdds >= 0 ? p.MaxAdds : t.MaxAdds,
            p.MaxLossUsd, p.AccruedFeesUsd, p.EquityAtEntry, p.EntryMotivazione,
            p.BarsWithBrokenCorrelation, p.BarsWithSpreadAnomaly,
            BuildLeg("A", p.A, s.A, venue), BuildLeg("B", p.B, s.B, venue));

    /// <summary>
    /// Marks a leg to market at the price that would close it: the bid for a buy and the ask for a
    /// sell. Without a valid quote, the price, pips and PnL are NaN.
    /// </summary>
    private LegView BuildLeg(string name, BasketLeg leg, SymbolSeries series,
        IReadOnlyDictionary<long, BrokerPosition> venue)
    {
        long[] ids = leg.AllPositionIds.ToArray();
        var quote = series.Quote;
        double bid = quote.IsValid ? quote.Bid : double.NaN;
        double ask = quote.IsValid ? quote.Ask : double.NaN;
        double exit = leg.IsBuy ? bid : ask;
        double pips = double.IsFinite(exit) ? leg.Pips(exit, series.Instrument.Pip) : double.NaN;
        double pnlUsd = double.IsFinite(exit)
            ? PipMath.LegPnlUsd(leg.Symbol, leg.IsBuy, leg.TotalUnits, leg.EntryPrice, exit, MidOf)
            : double.NaN;

        LegVenueView onVenue = null;
        double unrealized = 0, fees = 0, margin = 0, currentRate = double.NaN;
        int leverage = 0;
        bool found = false;
        // Sums unrealized PnL, fees and margin over every position id of the leg (entry and adds)
        // that the broker reports. Leverage comes from the last match and the rate from the first
        // positive one. For example, ids 11 and 12 with unrealized 5 and -2 give 3.
        foreach (var id in ids)
        {
            if (!venue.TryGetValue(id, out var position)) continue;
            found = true;
            unrealized += position.UnrealizedPnl;
            fees += position.Fees;
            margin += position.Margin;
            leverage = position.Leverage;
            if (!double.IsFinite(currentRate) && position.CurrentRate > 0) currentRate = position.CurrentRate;
        }
        // onVenue stays null when no id is found at the broker, so "not at the venue" is
        // distinguished from zero values.
        if (found) onVenue = new LegVenueView(unrealized, fees, currentRate, margin, leverage);

        return new LegView(name, leg.Symbol, leg.InstrumentId, leg.IsBuy, leg.Units, leg.TotalUnits, leg.EntryPrice,
            leg.EntryFeesUsd, leg.StopLossRate, ids, bid, ask, pips, pnlUsd, onVenue);
    }

    /// <summary>Mediana dello spread (24 h) e ATR in pip, ricalcolate solo quando cambia l'ultima barra.</summary>
    private (double SpreadMedianPips, double AtrPips) SeriesStats(SymbolSeries s)
    {
        // An empty series is cached under DateTime.MinValue, so its NaN stats are reused until the
        // first bar arrives.
        var lastBarUtc = s.Count > 0 ? s.LastTimeUtc : DateTime.MinValue;
        if (_seriesStats.TryGetValue(s.Symbol, out var cached) && cached.Item1 == lastBarUtc)
            return (cached.Item2, cached.Item3);
        double spreadMedian = s.Count > 0 ? s.SpreadMedianPips24h() : double.NaN;
        // ATR needs more than 4 × AtrPeriod + 1 bars. With a period of 14 that means at least 58
        // bars; fewer give NaN.
        double atr = s.Count > 4 * _strategy.AtrPeriod + 1 ? s.AtrPips(_strategy.AtrPeriod) : double.NaN;
        _seriesStats[s.Symbol] = (lastBarUtc, spreadMedian, atr);
        return (spreadMedian, atr);
    }

    /// <summary>
    /// Maps each symbol, ignoring case, to the names of the slots that trade it as leg A or B.
    /// </summary>
    private Dictionary<string, List<string>> UsedBy()
    {
        if (_usedBy is { } cached) return cached;
        var usedBy = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var slot in _slots)
        {
            foreach (var symbol in new[] { slot.A.Symbol, slot.B.Symbol })
            {
                if (!usedBy.TryGetValue(symbol, out var names))
                {
                    names = [];
                    usedBy[symbol] = names;
                }
                names.Add(slot.Name);
            }
        }
        // The map is cached only once slots exist, so a map built before any slot loads is rebuilt
        // on the next call.
        if (_slots.Count > 0) _usedBy = usedBy;
        return usedBy;
    }

    /// <summary>
    /// Gives USD per one unit of each currency, with USD always first at 1. For USD-base pairs the
    /// mid is inverted: a USDJPY mid of 150 gives JPY ≈ 0.00667.
    /// </summary>
    private List<FxView> FxViews(DateTime now)
    {
        List<FxView> rates = [new FxView("USD", 1, string.Empty, false, now)];
        Add("EUR", "EURUSD", false);
        Add("GBP", "GBPUSD", false);
        Add("AUD", "AUDUSD", false);
        Add("NZD", "NZDUSD", false);
        Add("CHF", "USDCHF", true);
        Add("JPY", "USDJPY", true);
        Add("CAD", "USDCAD", true);
        return rates;

        void Add(string currency, string pair, bool invert)
        {
            if (!_series.TryGetValue(pair, out var s)) return; // coppia non monitorata: nessuna conversione
            var q = s.Quote;
            // A quote without a timestamp (default) is dated by when it was seen. When no valid
            // quote exists, the last closed bar's mid and time are used. A pair with neither
            // contributes no row.
            if (q.IsValid && q.Mid > 0)
                rates.Add(new FxView(currency, invert ? 1 / q.Mid : q.Mid, pair, invert,
                    q.TimeUtc == default ? s.QuoteSeenUtc : q.TimeUtc));
            else if (s.Count > 0) // fallback: mid dell'ultima barra chiusa
                rates.Add(new FxView(currency, invert ? 1 / s.Last.MidClose : s.Last.MidClose, pair, invert, s.LastTimeUtc));
        }
    }

    /// <summary>
    /// First maps broker position ids to a basket id and leg label, covering both legs and their
    /// adds for open positions plus a pending entry's filled leg A. Then one row is built per
    /// classified broker position. Its pip is NaN when the instrument is not tracked, and its
    /// basket and leg are empty when unmapped.
    /// </summary>
    private PositionsView BuildPositionsView(DateTime asOfUtc, string problem)
    {
        var legs = new Dictionary<long, (string BasketId, string Leg)>();
        foreach (var slot in _slots)
        {
            if (slot.Position is { } position)
            {
                Map(position.A, "A", slot.PositionBasketId);
                Map(position.B, "B", slot.PositionBasketId);
            }
            // Pending legs use the pending entry's own basket id, while open positions use the
            // slot's PositionBasketId.
            if (slot.Pending?.LegA is { PositionId: > 0 } legA)
                legs[legA.PositionId] = (slot.Pending.BasketId, "A");
        }

        var rows = new List<AccountPositionView>(_classified.Count);
        foreach (var classified in _classified)
        {
            var position = classified.Position;
            var symbol = SymbolOf(position.InstrumentId);
            double pip = _seriesById.TryGetValue(position.InstrumentId, out var series) ? series.Instrument.Pip : double.NaN;
            var (basketId, legName) = legs.GetValueOrDefault(position.PositionId, (string.Empty, string.Empty));
            // An orphan that no slot claims still gets a basket id from the origins classifier.
            if (basketId.Length == 0 && classified.Origin == PositionOrigin.OrphanBot)
                basketId = _origins.Classify(position.PositionId).BasketId;
            rows.Add(new AccountPositionView(position, symbol, pip, classified.Origin, classified.Basket, basketId,
                legName, classified.Reason));
        }
        return new PositionsView(asOfUtc, problem, rows);

        // Ids of zero or less are skipped. Each add is labelled "add", and a later mapping of the
        // same id overwrites an earlier one.
        void Map(BasketLeg leg, string name, string basketId)
        {
            if (leg.PositionId > 0) legs[leg.PositionId] = (basketId, name);
            foreach (var (addId, _, _, _) in leg.Adds)
                if (addId > 0) legs[addId] = (basketId, "add");
        }
    }

    /// <summary>
    /// BuildView reuses _positionsView as it is, so the positions table changes on the dashboard
    /// only after this runs.
    /// </summary>
    private void OnPositionsClassified(string problem = "")
    {
        _positionsView = BuildPositionsView(DateTime.UtcNow, problem);
        _versions.Bump(Section.Positions);
    }

    /// <summary>
    /// Converts USD costs into pips by dividing by the USD value of one pip for the given units. It
    /// returns the entry cost (markup plus transaction fee) and the overnight cost per day. For
    /// example, 1.2 + 0.8 USD at 0.5 USD per pip gives 4 pips. An unusable pip value returns NaN
    /// for both.
    /// </summary>
    private (double, double) CostInPips(CostEstimate c, double units, string symbol)
    {
        var valuePerPip = PipMath.PipValueUsd(symbol, units, MidOf);
        if (!double.IsFinite(valuePerPip) || valuePerPip <= 0) return (double.NaN, double.NaN);
        return ((c.Markup + c.TransactionFee) / valuePerPip, c.OvernightPerDay / valuePerPip);
    }

    private Task<IReadOnlyList<ClosedTrade>> ClosedTradesSince(DateTime from, CancellationToken token) => _broker.GetClosedTradesAsync(from, token);

    /// <summary>
    /// Returns 0 for a symbol without a tracked series.
    /// </summary>
    private long InstrumentIdOf(string symbol) => _series.TryGetValue(symbol, out var s) ? s.Instrument.Id : 0;

    /// <summary>Gli id positivi di una lista numerica del record.</summary>
    internal static HashSet<long> ReadIds(JsonElement root, string name)
    {
        var ids = new HashSet<long>();
        // A missing property or a non-array value gives an empty set. Non-numbers, values that do
        // not fit in a long, and ids of zero or less are skipped, and duplicates collapse.
        if (root.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray())
                if (e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var v) && v > 0) ids.Add(v);
        return ids;
    }

    /// <summary>Una scheda del dashboard e ciò che serve alla sua vista.</summary>
    private sealed class BasketSlot
    {
        public required BasketDefinition Definition { get; init; }
        public string Name => Definition.Name;
        /// <summary>
        /// The id is the definition name, the same value as Name.
        /// </summary>
        public string Id => Definition.Name;
        public required SyntheticCross Cross { get; init; }
        public required SymbolSeries A { get; init; }
        public required SymbolSeries B { get; init; }
        private IReadOnlyList<string> _currencies;
        /// <summary>
        /// Computed on first access from the definition's two pairs and then kept.
        /// </summary>
        public IReadOnlyList<string> Currencies => _currencies ??= SyntheticCross.Currencies(Definition.A, Definition.B);
        public BasketState State { get; set; }
        public BasketPosition Position { get; set; }
        public PendingEntry Pending { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Available { get; init; } = true;
        public string DisabledReason { get; set; } = string.Empty;
        public DateTime DisabledUntilUtc { get; set; }
        public BasketDecision LastDecision { get; set; }
        public BasketEvaluation LastEvaluation { get; set; } = new();
        public DateTime? PMlUtc { get; set; }
        public bool Busy { get; set; }
        public long LastBarBucket { get; set; } = -1;
        public string Intent { get; set; } = "in attesa della prima barra";
        public double[] LastFeatures { get; set; }
        public DateTime LastDecisionUtc { get; set; }
        public BasketContextFeatures Features { get; set; } = BasketContextFeatures.Unknown;
        public double PMl { get; set; } = double.NaN;
        public ScoreExplanation Explained { get; set; } = ScoreExplanation.None;
        public string PositionBasketId { get; set; } = string.Empty;
        public VolForecaster Vol { get; } = new(8, 100);
        public double LastLogX { get; set; } = double.NaN;
        public Queue<RecentDecision> Recent { get; } = new();

        /// <summary>
        /// Keeps only the 20 most recent decisions: the 21st enqueue drops the oldest.
        /// </summary>
        public void AddRecent(RecentDecision decision)
        {
            Recent.Enqueue(decision);
            while (Recent.Count > RecentCapacity) Recent.Dequeue();
        }

        /// <summary>Id delle posizioni delle gambe di questo slot: posizione e pending.</summary>
        public IEnumerable<long> LegPositionIds()
        {
            // Lazy iterator, so it reads Position and Pending when enumerated, not when called. It
            // yields every id of both legs, then pending leg A's id only when it is positive.
            if (Position is { } p)
                foreach (var id in p.A.AllPositionIds.Concat(p.B.AllPositionIds)) yield return id;
            if (Pending?.LegA is { PositionId: > 0 } l) yield return l.PositionId;
        }
    }
}
