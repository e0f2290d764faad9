/*
 * Generates a demo engine snapshot that is fully derived from two instants: the session epoch and
 * the current time. Their gap t, in seconds, drives sine waves, so quotes, spreads, z-scores and
 * latencies drift smoothly and repeat for equal inputs. View builds quotes first, then account
 * positions, then one basket per strategy entry, and folds them into funds, pending orders and the
 * quote list. History, Context, logs and the learning report come from seeded generators. The
 * learning state is built once per epoch, cached, and shared by View, Learning and the headline
 * text, so all screens show the same model numbers.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Baskets.Learning;
using Selvedex.Core.Broker;
using Selvedex.Core.News;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Baskets;
using Selvedex.Engine.Configuration;
using Selvedex.Engine.Settings;
using Selvedex.Etoro;

namespace Selvedex.Engine;

/// <summary>Dataset sintetici ma coerenti per la modalità demo.</summary>
public static class SampleData
{
    /// <summary>
    /// Instrument table shared by quotes, history, log lines and spread lookups. The second value
    /// is the instrument id copied into quotes, positions and orders. The third value is the mid
    /// that the waves oscillate around. Conversion marks the two pairs that Fx needs; a quote is
    /// flagged conversion-only when no configured basket trades it.
    /// </summary>
    private static readonly (string Symbol, long Id, double MidBase, double HalfSpreadPips, bool Conversion)[] Instruments =
    [
        ("EURUSD", 1, 1.15520, 0.6, false), ("USDCHF", 6, 0.81870, 1.1, false), ("AUDUSD", 7, 0.66050, 0.9, false),
        ("USDCAD", 4, 1.38100, 1.3, false), ("NZDUSD", 8, 0.58500, 1.4, false), ("EURNZD", 49, 1.97470, 3.2, false),
        ("EURAUD", 44, 1.74900, 2.4, false), ("AUDCAD", 40, 0.91210, 2.0, false), ("GBPUSD", 2, 1.34400, 1.1, true),
        ("USDJPY", 5, 148.20, 1.0, true)
    ];

    private const string RunId = "20260930-070000-5a1b2c";
    private const string StrategyHash = "1a2b3c4d5e6f7a8b";
    /// <summary>
    /// Balance, peak and day-start equity are fixed, so drawdown and the daily change move only
    /// with open P&amp;L. For example, an equity of 139246.18 gives (140100 − 139246.18) / 140100 ≈
    /// 0.61 % drawdown and +196.18 since the day start.
    /// </summary>
    private const double Balance = 139200;
    private const double PeakNetEquity = 140100;
    private const double DayStartEquity = 139050;

    private sealed record Quote(string Symbol, long Id, double Bid, double Ask, double Pip, bool Conversion)
    {
        /// <summary>
        /// Mid is the plain average of bid and ask. Fx, MidOf and the basket prices all read this
        /// value rather than a stored mid.
        /// </summary>
        public double Mid => (Bid + Ask) / 2;
    }

    /// <summary>
    /// Groups every learning artefact derived from one epoch, so the cache can hand out a single
    /// consistent object. Logistic is a shortcut to the walk-forward model, which predictions and
    /// scores are taken from.
    /// </summary>
    private sealed record LearningCore(List<LabelledBasket> Rows, List<BasketOutcomeRow> Outcomes, BasketOutcomeRow LoneLeg, LogisticWalkForward WalkForward,
        ThompsonBandit Bandit, BanditProposal Proposal, List<(double, int)> Recent, List<AucPoint> AucHistory, List<double> VolHistory, CycleSummary Cycle,
        IReadOnlyList<CalibrationTables.Row> Calibration, string Hash, DateTime LabelsFixedUtc)
    {
        public OnlineLogistic Logistic => WalkForward.Model;
    }

    /// <summary>
    /// Truncates to the whole minute and marks the result as UTC. For example, 12:34:56.789 becomes
    /// 12:34:00. Context uses it so that timestamps change at most once a minute.
    /// </summary>
    public static DateTime Anchor(DateTime utc) => new(utc.Ticks - (utc.Ticks % TimeSpan.TicksPerMinute), DateTimeKind.Utc);
    /// <summary>
    /// Clamped at zero, so a "now" earlier than the epoch freezes every wave at its t = 0 value
    /// instead of running backwards.
    /// </summary>
    private static double Seconds(DateTime epoch, DateTime now) => Math.Max(0, (now - epoch).TotalSeconds);
    /// <summary>
    /// Divides t by period rather than scaling by 2π/period, so one full swing lasts 2π·period
    /// seconds. A period of 41 therefore repeats about every 258 s. The phase lets each instrument
    /// or basket index swing out of step with the others.
    /// </summary>
    private static double Wave(double t, double period, double amplitude, double phase = 0) => amplitude * Math.Sin(t / period + phase);
    /// <summary>
    /// Truncates to the last quarter hour counted from tick zero, which is midnight-aligned. For
    /// example, 12:44:59 gives 12:30:00. Decisions, recent rows and log lines all stamp this bar.
    /// </summary>
    private static DateTime BarClose(DateTime now) => new(now.Ticks - (now.Ticks % TimeSpan.FromMinutes(15).Ticks), DateTimeKind.Utc);

    /// <summary>
    /// Formats interpolated values with the invariant culture, so numbers always use a decimal
    /// point even when the process runs under a culture with a decimal comma.
    /// </summary>
    private static string F(FormattableString s) => s.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Rebuilds every quote from t alone, with no state kept between calls. The dictionary ignores
    /// case, so basket definitions written in other cases still find their legs.
    /// </summary>
    private static Dictionary<string, Quote> Quotes(double t)
    {
        var result = new Dictionary<string, Quote>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < Instruments.Length; i++)
        {
            var (symbol, id, baseMid, halfSpread, conversion) = Instruments[i];
            var pip = PipMath.Pip(symbol);
            // Moves the mid by at most ±0.018 % of its base. For EURUSD at 1.15520 that is about
            // ±0.00021. The index as phase keeps the pairs from moving in lockstep.
            var mid = baseMid * (1 + Wave(t, 41, 0.00018, i));
            // Scales the table's spread figure by 1 ± 0.15 on a faster wave and converts it to
            // price using PipMath's pip for the symbol.
            var halfSpreadPrice = halfSpread * (1 + Wave(t, 13, 0.15, i * 0.7)) * pip;
            var digits = PipMath.Digits(symbol);
            // Bid and ask sit half of halfSpreadPrice either side of the mid, so the resulting ask
            // − bid equals halfSpreadPrice. At t = 0 for EURUSD with pip p, that is 0.6p. Rounding
            // to the symbol's digits can shift the width by one unit.
            result[symbol] = new Quote(symbol, id, Math.Round(mid - halfSpreadPrice / 2, digits), Math.Round(mid + halfSpreadPrice / 2, digits), pip, conversion);
        }
        return result;
    }

    /// <summary>
    /// Returns null for symbols missing from the snapshot. The PipMath calls receive this lookup
    /// for converting P&amp;L and notional to USD.
    /// </summary>
    private static Func<string, double?> MidOf(Dictionary<string, Quote> quotes) =>
        symbol => quotes.TryGetValue(symbol, out var q) ? q.Mid : null;

    /// <summary>La vista demo, con gli stessi tipi del motore reale.</summary>
    public static EngineView View(DateTime epoch, DateTime now, BasketStrategyConfig strategy, IReadOnlyList<PositionRecord>? history = null)
    {
        ArgumentNullException.ThrowIfNull(strategy);

        // Every time-varying value below is derived from this single t. Two calls with the same
        // epoch and now give identical views.
        var t = Seconds(epoch, now);
        var quotes = Quotes(t);
        var mid = MidOf(quotes);
        var th = ThresholdsView.From(strategy);
        // The context is built once and shared by all baskets, so every basket reads the same
        // calendar and sentiment for this snapshot.
        var ctx = Context(epoch, now);
        var sessionStart = epoch.AddHours(-3);
        var barClose = BarClose(now);

        // Positions come before baskets because the open basket's legs link to these account
        // positions by position id.
        var positions = Positions(epoch, now, quotes, mid);
        // Whether the strategy contains this basket decides if USDCAD/EURUSD shows the same-cross
        // skip or stays quiet.
        var hasPendingOnEurcad = strategy.Baskets.Any(b => b.Name == "EURAUD/AUDCAD");

        var baskets = new List<BasketView>();
        var slot = 0;
        foreach (var def in strategy.Baskets)
        {
            baskets.Add(Basket(slot++, def, epoch, now, t, quotes, mid, th, ctx, positions, barClose, hasPendingOnEurcad));
        }

        // pnl and used margin sum all account positions, including orphan and foreign ones.
        // openPnl only counts baskets that are open and have a finite open P&L.
        var pnl = positions.Sum(p => p.Position.UnrealizedPnl);
        var used = positions.Sum(p => p.Position.Margin);
        var nav = Balance + pnl;
        var openPnl = baskets.Where(b => b.IsOpen && double.IsFinite(b.Evaluation.PnlOpenUsd)).Sum(b => b.Evaluation.PnlOpenUsd);
        // A caller-supplied history replaces the regenerated one. Today's figures then reflect
        // whatever records were passed in.
        var hist = history ?? History(epoch, now).Positions;
        var today = HistoryBuilder.Period("oggi", now.Date, now.Date.AddDays(1), hist);
        var units = TodayUnits(hist, now);
        var funds = new FundsView
        {
            AccountUtc = now.AddSeconds(-(t % 20)),
            Equity = nav,
            Balance = Balance,
            Available = Balance - used,
            UsedMargin = used,
            UnrealizedPnl = pnl,
            OpenPnl = openPnl,
            PeakEquity = PeakNetEquity,
            DrawdownPct = Math.Max(0, (PeakNetEquity - nav) / PeakNetEquity),
            CumulativeCashFlow = 0,
            DayStartEquity = DayStartEquity,
            TodayPnl = today.PnlNetto,
            TodayPnlProvisional = false,
            TodayEquityChange = nav - DayStartEquity,
            TodayClosed = units,
            DailyLossUsedPct = DailyLoss.UsedFraction(DayStartEquity, nav, strategy.DailyLossPct),
            DailyLossHit = DailyLoss.IsHit(DayStartEquity, nav, strategy.DailyLossPct),
            DailyLossLatched = DailyLoss.IsHit(DayStartEquity, nav, strategy.DailyLossPct),
            PendingSettlements = 0
        };

        var fxQuotes = new List<QuoteView>();
        foreach (var q in quotes.Values)
        {
            // Lists the names of baskets that use the symbol as either leg, ignoring case. An
            // empty list together with the conversion flag marks a quote kept only for currency
            // conversion.
            var used2 = strategy.Baskets.Where(b => b.A.Equals(q.Symbol, StringComparison.OrdinalIgnoreCase) || b.B.Equals(q.Symbol, StringComparison.OrdinalIgnoreCase)).Select(b => b.Name).ToList();
            var spreadPips = (q.Ask - q.Bid) / q.Pip;
            var halfSpread = Instruments.First(i => i.Symbol == q.Symbol).HalfSpreadPips;
            // The ATR-like figure is the table spread times 6.5, rounded to one decimal; for
            // example, 0.6 gives 3.9. Basket evaluations use the same formula, so the two screens
            // agree.
            fxQuotes.Add(new QuoteView(q.Symbol, q.Id, q.Bid, q.Ask, now.AddMilliseconds(-400), now.AddMilliseconds(-300), true, spreadPips, halfSpread, Math.Round(halfSpread * 6.5, 1), barClose, "", used2, q.Conversion && used2.Count == 0, q.Pip));
        }

        // A single fixed order is shown whenever any basket is pending. Its age, 95 + (t mod 240)
        // seconds, matches pendingSince in the pending scenario. The check count 3 + ⌊(t mod
        // 240)/30⌋ runs from 3 to 10, and its units match the pending sizing of 21000.
        PendingOrderView[] pendingOrders = baskets.Any(b => b.Pending is not null)
            ? [new PendingOrderView("7f3c1a2e-5b9d-4c11-9e2a-0b6f5d3c8a41", 0, "EURAUD/AUDCAD", PendingBasketId(epoch), "A", "EURAUD", true, 21000, now.AddSeconds(-(95 + (t % 240))), "Unknown", 3 + (int)((t % 240) / 30))]
            : [];

        return new EngineView
        {
            PublishedUtc = now,
            TickUtc = now.AddMilliseconds(-350),
            StartedUtc = sessionStart,
            RunId = RunId,
            StrategyHash = StrategyHash,
            Preset = strategy.Preset,
            Mode = ExecutionMode.Demo,
            Endpoint = "https://public-api.etoro.com",
            OrphanPolicy = OrphanPolicy.Report,
            InstanceLock = "/data/data/state/instance.lock",
            HeartbeatUtc = now.AddSeconds(-(t % 30)),
            HeartbeatSeconds = 30,
            RecoveryPending = false,
            Api = Api(epoch, now, t),
            Funds = funds,
            Alarms = new AlarmsView { EntriesBlockedReason = "" },
            Thresholds = th,
            OpenBaskets = baskets.Count(b => b.IsOpen),
            PendingBaskets = baskets.Count(b => b.Pending is not null),
            PendingOrders = pendingOrders.Length,
            OrphanLegs = positions.Count(p => p.Origin == PositionOrigin.OrphanBot),
            ForeignPositions = positions.Count(p => p.Origin == PositionOrigin.Foreign),
            Baskets = baskets,
            Quotes = fxQuotes,
            Fx = Fx(quotes, now),
            Positions = new PositionsView(now.AddSeconds(-(t % 20)), "", positions),
            PendingOrderList = pendingOrders,
            Learning = SampleHeadline(epoch, strategy),
            LearningText = SampleLearningText(epoch, strategy),
            BanditText = Core(epoch).Proposal.Text + " (solo proposta)",
        };
    }

    /// <summary>
    /// Cache of learning states keyed by epoch. Core empties it once it grows past 16 entries,
    /// which keeps the memory bound for many distinct epochs.
    /// </summary>
    private static readonly ConcurrentDictionary<DateTime, LearningCore> LearningCores = new();

    private static string SampleLearningText(DateTime epoch, BasketStrategyConfig strategy)
    {
        var core = Core(epoch);
        // The rolling AUC over the last 100 predictions can be non-finite, in which case the text
        // shows n/d instead of a number.
        var auc = ModelEvaluator.RollingAuc(core.Recent, 100);
        var text = F($"logistica v{core.Cycle.Version} in ombra: {core.Logistic.Seen} basket visti, AUC mobile {(double.IsFinite(auc) ? auc.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "n/d")}; {core.Cycle.Rows} basket su 300 richiesti");
        // When learning is disabled, the same text is still produced, behind a disabled prefix, so
        // the shadow numbers stay visible.
        return strategy.Learning.Enabled ? text : $"disattivato (ADR-0006): {text}";
    }

    private static List<FxView> Fx(Dictionary<string, Quote> q, DateTime now)
    {
        // Builds USD value per unit of each currency, with USD fixed at 1. Pairs quoted against
        // USD are used directly. USD-based pairs are inverted; for example, a USDCHF mid of 0.8187
        // gives 1/0.8187 ≈ 1.2215 USD per CHF.
        var result = new List<FxView> { new("USD", 1, "", false, now) };
        foreach (var (currency, symbol, invert) in new[] { ("EUR", "EURUSD", false), ("GBP", "GBPUSD", false), ("AUD", "AUDUSD", false), ("NZD", "NZDUSD", false), ("CHF", "USDCHF", true), ("JPY", "USDJPY", true), ("CAD", "USDCAD", true) })
        {
            // Indexing throws if a listed pair is absent, so every symbol named here must stay in
            // the instrument table.
            var mid = q[symbol].Mid;
            result.Add(new FxView(currency, invert ? 1 / mid : mid, symbol, invert, now.AddMilliseconds(-400)));
        }
        return result;
    }

    private static ApiView Api(DateTime epoch, DateTime now, double t)
    {
        // The request counter grows by about 0.71 per second of t, starting from 7200.
        var used = 7200 + (long)(t / 1.4);
        QuotaUsage[] budgets =
        [
            new("market-data", 21 + (int)Math.Abs(Wave(t, 7, 3)), 110, 60.0, null, 0),
            new("trading", 0, 18, 60.0, null, 0),
            new("portfolio", 6, 55, 60.0, null, 0),
            new("lookup", 4 + (int)(t % 3), 55, 60.0, null, 1),
            new("costs", 2, 18, 60.0, null, 0),
            new("eligibility", 0, 18, 60.0, null, 0),
            new("default", 3, 55, 60.0, null, 0)
        ];
        // Latency figures wave around 138 and 151 with amplitudes 22 and 6. The last error is
        // dated 47 minutes before the epoch, so it stays put while time advances.
        var stats = new EtoroHttpStats(Math.Round(138 + Wave(t, 5, 22), 1), Math.Round(151 + Wave(t, 60, 6), 1), used, Failures: 3, ConsecutiveFailures: 0,
            LastError: new ApiError(epoch.AddMinutes(-47), "GET api/v1/trading/info/trade/demo/history: nessuna risposta entro il timeout"), Quotas: budgets);
        return new ApiView(@"connesso", "https://public-api.etoro.com", Math.Round(0.4 + Wave(t, 90, 0.1), 2), 5, 0, now.AddSeconds(-(t % 3)), stats);
    }

    /// <summary>
    /// The id embeds the opening minute, 90 minutes before the epoch, with seconds fixed to 00.
    /// OpenPosition and Positions both call this, so the basket and its legs share one id.
    /// </summary>
    private static string OpenBasketId(DateTime epoch) => string.Create(CultureInfo.InvariantCulture, $"B{epoch.AddMinutes(-90):yyyyMMddHHmm}00-EURUSDUSDCHF");
    private static string PendingBasketId(DateTime epoch) => string.Create(CultureInfo.InvariantCulture, $"B{epoch.AddMinutes(-2):yyyyMMddHHmm}00-EURAUDAUDCAD");

    /// <summary>
    /// Five positions cover each origin: two legs of the open basket, one orphan left by the bot
    /// and two foreign ones. The first two ids must equal those passed to Leg in OpenPosition,
    /// otherwise the legs lose their venue data.
    /// </summary>
    private static List<AccountPositionView> Positions(DateTime epoch, DateTime now, Dictionary<string, Quote> q, Func<string, double?> mid)
    {
        var basketId = OpenBasketId(epoch);
        return
        [
            Position(3104555001, "EURUSD", false, 43000, 1.15612, epoch.AddMinutes(-90), 1.6, q, mid, PositionOrigin.Basket, "EURUSD/USDCHF", basketId, "A", "gamba di un basket noto"),
            Position(3104555002, "USDCHF", false, 49000, 0.81950, epoch.AddMinutes(-90), 1.8, q, mid, PositionOrigin.Basket, "EURUSD/USDCHF", basketId, "B", "gamba di un basket noto"),
            Position(3104551234, "NZDUSD", true, 12000, 0.58321, epoch.AddDays(-2).AddHours(-3), 0.95, q, mid, PositionOrigin.OrphanBot, "NZDUSD/EURNZD", string.Create(CultureInfo.InvariantCulture, $"B{epoch.AddDays(-2).AddHours(-3):yyyyMMddHHmm}00-NZDUSDEURNZD"), "", string.Create(CultureInfo.InvariantCulture, $"firma del bot: ingresso di NZDUSD/EURNZD alle {epoch.AddDays(-2).AddHours(-3):HH:mm}:11 UTC (3 s), unità coerenti")),
            Position(3104549876, "GBPUSD", true, 20000, 1.33810, epoch.AddDays(-5), 2.1, q, mid, PositionOrigin.Foreign, "", "", "", "nessun basket, nessun ordine del registro, nessuna decisione del ledger coerente"),
            Position(3104540001, "USDJPY", false, 15000, 149.10, epoch.AddDays(-9), 3.4, q, mid, PositionOrigin.Foreign, "", "", "", "nessun basket, nessun ordine del registro, nessuna decisione del ledger coerente")
        ];
    }

    private static AccountPositionView Position(long id, string symbol, bool isBuy, double units, double openRate, DateTime opened, double fees, Dictionary<string, Quote> q, Func<string, double?> mid, PositionOrigin origin, string basket, string basketId, string leg, string reason)
    {
        var quote = q[symbol];
        // The current rate is the side the position would close on: bid for a long, ask for a
        // short.
        var current = isBuy ? quote.Bid : quote.Ask;
        // Fees are subtracted after PipMath converts the price move to USD. The unrealized P&L
        // shown is therefore net of the fixed fees given per position.
        var pnl = PipMath.LegPnlUsd(symbol, isBuy, units, openRate, current, mid) - fees;
        var notional = PipMath.NotionalUsd(symbol, units, openRate, mid);
        // The notional is divided by 10 and rounded to cents, while the broker fields following
        // the open time are fixed. P&L is rounded to cents before it enters the sums in View.
        return new AccountPositionView(new BrokerPosition(id, quote.Id, isBuy, units, openRate, opened, 0, 0, 10, Math.Round(notional / 10, 2), Math.Round(pnl, 2), fees, current), symbol, quote.Pip, origin, basket, basketId, leg, reason);
    }

    private static BasketView Basket(int index, BasketDefinition d, DateTime epoch, DateTime now, double t, Dictionary<string, Quote> q, Func<string, double?> mid, ThresholdsView th, ContextView ctx, List<AccountPositionView> positions, DateTime barClose, bool pendingOnEurcad)
    {
        // When no synthetic cross can be derived from the two legs, a placeholder cross with an
        // unknown symbol is used so the basket still renders.
        var cross = SyntheticCross.TryDerive(d.A, d.B, out var derived) ? derived : new SyntheticCross(d.A, d.B, "USD", "???", 1, true, -1);
        var (exposedA, exposedB) = cross.Exposure();
        var feature = ContextFeatures.For(ctx, exposedA, exposedB, cross.Common, now);
        // Legs missing from the instrument table yield null quotes. Their spreads become NaN,
        // their prices 0, and FirstOrDefault gives a zero spread median.
        var quoteA = q.GetValueOrDefault(d.A);
        var quoteB = q.GetValueOrDefault(d.B);
        var pipA = PipMath.Pip(d.A);
        var pipB = PipMath.Pip(d.B);
        var spreadPipsA = quoteA is null ? double.NaN : (quoteA.Ask - quoteA.Bid) / pipA;
        var spreadPipsB = quoteB is null ? double.NaN : (quoteB.Ask - quoteB.Bid) / pipB;
        var halfA = Instruments.FirstOrDefault(i => i.Symbol == d.A).HalfSpreadPips;
        var halfB = Instruments.FirstOrDefault(i => i.Symbol == d.B).HalfSpreadPips;
        // The phase stays between 0.88 and 0.98. It only damps one volatility figure, so that
        // figure sits a little below its base.
        var phase = 0.93 + Wave(t, 300, 0.05, index);

        // The first configured basket reports a HAR volatility model and the rest EWMA. Each base
        // value wobbles by a tiny slot-shifted wave.
        var vol = new VolStats(2880, index == 0 ? "HAR" : "EWMA", 0.00041 + Wave(t, 200, 0.00002, index), 0.00038 + Wave(t, 200, 0.00002, index), 0.00041 * phase + Wave(t, 200, 0.00001, index), 0.00041, 0.00012, 0.00011, 312, 8, epoch.AddHours(-5));
        // The entry threshold is scaled by the clamped volatility ratio. For example, a ZIn of 2.0
        // and a ratio of 0.93 within bounds of 0.8 to 1.2 gives 1.86, and a ratio of 1.5 would be
        // capped at 1.2, giving 2.4.
        var zEff = th.ZIn * Math.Clamp(vol.Ratio, th.VolScaleMin, th.VolScaleMax);
        var (session, hour) = BasketMath.HourFeatures(now);

        // Scenarios are chosen by basket name, not by computed signals. Renaming a basket in the
        // strategy moves it to the quiet case.
        var scenario = d.Name switch
        {
            "EURUSD/USDCHF" => "open",
            "AUDUSD/USDCAD" => "quiet",
            "NZDUSD/EURNZD" => "blocked",
            "USDCAD/EURUSD" when pendingOnEurcad => "samecross",
            "USDCAD/EURUSD" => "quiet",
            "EURAUD/AUDCAD" => "pending",
            _ => "quiet"
        };
        // Each scenario keeps z in its own band. Open stays near 1.62 ± 0.12, inside zIn so the
        // position holds. Blocked and same-cross stay beyond ±2. Pending is fixed at −2.37. Quiet
        // stays near 0.42 ± 0.2.
        var z = scenario switch { "open" => 1.62 + Wave(t, 29, 0.12), "blocked" => -2.31 + Wave(t, 31, 0.05), "samecross" => 2.05 + Wave(t, 37, 0.04), "pending" => -2.37, _ => 0.42 + Wave(t, 53, 0.2, index) };
        var rhoW = scenario == "quiet" ? -0.61 : -0.72 + Wave(t, 97, 0.02, index);
        var rho20 = -0.55 + Wave(t, 71, 0.05, index);
        var halfLife = 31 + index * 7;
        // The cost rises by 0.15 pip per slot around 2.5 and wobbles by ±0.15. Slot 2, for
        // example, sits between 2.65 and 2.95 pips.
        var cost = Math.Round(2.5 + index * 0.15 + Wave(t, 19, 0.15, index), 2);
        var breakEven = 0.45 + index * 0.03;

        var evaluation = new BasketEvaluation
        {
            Z = z,
            ZInEffective = zEff,
            RhoW = rhoW,
            RhoShort = rho20,
            HalfLife = halfLife,
            AtrPipsA = Math.Round(halfA * 6.5, 1),
            AtrPipsB = Math.Round(halfB * 6.5, 1),
            SigmaX = 0.0021,
            EwmaVolX = 0.00043,
            TrendStrength = 18 + index * 3,
            SpreadPipsA = spreadPipsA,
            SpreadPipsB = spreadPipsB,
            CostPips = cost,
            BreakEvenWinRate = breakEven,
            HourSin = session,
            HourCos = hour,
            DayOfWeek = (int)now.DayOfWeek,
            PriceA = quoteA?.Mid ?? 0,
            PriceB = quoteB?.Mid ?? 0
        };

        PositionView? open = null;
        PendingView? pending = null;
        var state = BasketState.Idle;
        // The ML features use placeholder series, unit pip values and the fixed balance as equity.
        // Only the context features, volatility and evaluation carry basket-specific data. The z <
        // 0 flag matches the pending scenario, where a negative z buys the cross.
        var mlFeatures = LearningFeatures.From(new BasketContext
        {
            TimeUtc = now,
            BasketId = d.Name,
            Name = d.Name,
            Cross = cross,
            A = Placeholder(d.A, quoteA?.Id ?? 0),
            B = Placeholder(d.B, quoteB?.Id ?? 0),
            Equity = Balance,
            PipValueUsdA = 1,
            PipValueUsdB = 1,
            UsdPerQuoteA = 1,
            UsdPerQuoteB = 1,
            Mid = mid,
            MinutesToNextHigh = feature.MinutesToNextHigh,
            MinutesSinceLastHigh = feature.MinutesSinceLastHigh,
            SurpriseLast = feature.SurpriseLast,
            NetSentimentDiff1h = feature.NetSentimentDiff1h,
            NetSentimentDiff4h = feature.NetSentimentDiff4h,
            NetSentimentDiff24h = feature.NetSentimentDiff24h,
            HawkishDiff = feature.HawkishDiff,
            RiskOff = feature.RiskOff,
            NewsCount = feature.NewsCount,
            SigmaForecast = vol.ForecastSigma,
            SigmaAverage30d = vol.Average30dSigma,
            LastOutcomes = 0.54
        }, evaluation, z < 0);
        // The probability comes from the shared shadow model and never changes the decision. The
        // view marks ML as inactive.
        var pMl = Core(epoch).Logistic.Predict(mlFeatures);
        // The reason text states the take-profit as a multiple of cost. For example, TP 10.0 over
        // a cost of 3.1 prints 3.2×.
        var costGate = new CostGateResult(true, cost, spreadPipsA, spreadPipsB, 0.2, 0.3, 0.4, breakEven, F($"costo {cost:F1} pip, TP {th.TpPips:F1} = {th.TpPips / cost:F1}× il costo, break-even {breakEven:P0}"));
        string intent;
        DecisionView? decision;
        switch (scenario)
        {
            case "open":
                open = OpenPosition(epoch, now, positions, q, mid, th);
                var openPips = open.A.Pips + open.B.Pips;
                // The net open P&L removes both legs' entry fees and the accrued fees from the
                // legs' gross USD P&L.
                var openPnl = open.A.PnlUsd + open.B.PnlUsd - open.A.EntryFeesUsd - open.B.EntryFeesUsd - open.AccruedFeesUsd;
                // A with-expression copies the evaluation, so the open-position fields land only
                // in this basket's evaluation.
                evaluation = evaluation with { PipsOpen = openPips, PnlOpenUsd = openPnl, BarsHeld = open.BarsHeld };
                state = BasketState.Open;
                intent = F($"IN POSIZIONE — {openPips:+0.0;-0.0} pip, netto {openPnl:+0.00;-0.00} USD, z {z:+0.00;-0.00} (entrata {open.EntryZ:+0.00;-0.00}), {open.BarsHeld}/{th.MaxHoldingBars} barre");
                decision = new DecisionView(DecisionKind.Hold, false, ["hold"], intent, barClose, null, null);
                break;

            case "pending":
                // Sizing is fixed, and its 21000 units for leg A match the pending order listed in
                // View.
                var sizing = new SizingResult(true, 21000, 23000, 36700, 20980, 690, 4.1, "vol-parity: A 21000, B 23000 unità, perdita allo stop 690 USD (0.50 % dell'equity)") { Bound = "risk", MarginUsd = 5768 };
                var pendingIntent = F($"COMPRO il cross {cross.Symbol}: z {z:+0.00;-0.00} oltre ±{zEff:0.00}, ρ_W {rhoW:+0.00;-0.00}, ρ_20 {rho20:+0.00;-0.00}, HL {halfLife:0} barre; {costGate.Reason}; {sizing.Reason}; gambe long {d.A} + long {d.B}; p_ML {pMl:0.00} (ombra)");
                decision = new DecisionView(DecisionKind.Enter, true, ["enter"], pendingIntent, barClose, costGate, sizing);
                var pendingSince = now.AddSeconds(-(95 + (t % 240)));
                pending = new PendingView("A", PendingBasketId(epoch), true, pendingSince, 21000, 23000, z, false);
                // Only leg A is awaiting its result, so the state marks the first leg as pending.
                state = BasketState.PendingA;
                intent = F($"IN ATTESA dell'esito della gamba A (ordine nel registro dalle {pendingSince:HH:mm:ss} UTC)");
                break;

            case "blocked":
                var reasons = new List<string>();
                string detail;
                // Only a distance between 0 and the blackout window counts. Negative values and
                // int.MaxValue never trigger. An upcoming event takes priority over one that just
                // passed, and the cost gate is the fallback.
                if (feature.MinutesToNextHigh is >= 0 and not int.MaxValue && feature.MinutesToNextHigh <= th.BlackoutBeforeMin)
                {
                    reasons.Add("blackout_before");
                    detail = F($"evento ad alto impatto fra {feature.MinutesToNextHigh} min (blackout {th.BlackoutBeforeMin})");
                }
                else if (feature.MinutesSinceLastHigh is >= 0 and not int.MaxValue && feature.MinutesSinceLastHigh <= th.BlackoutAfterMin)
                {
                    reasons.Add("blackout_after");
                    detail = F($"evento ad alto impatto {feature.MinutesSinceLastHigh} min fa (blackout {th.BlackoutAfterMin})");
                }
                else
                {
                    reasons.Add("cost_gate");
                    // In the fallback the gate is reported as failed with the cost forced to 4.1
                    // pip. The evaluation is updated to match, so the cost cell and the reason
                    // agree.
                    costGate = costGate with { Passed = false, CostPips = 4.1, Reason = F($"TP {th.TpPips:F1} pip sotto {th.CostMultiple:F1}× il costo 4.1 pip (break-even 58%)") };
                    evaluation = evaluation with { CostPips = 4.1 };
                    detail = costGate.Reason;
                }
                intent = F($"segnale (z {z:+0.00;-0.00}) ma NON ENTRO: {detail}");
                decision = new DecisionView(DecisionKind.Skip, false, reasons, intent, barClose, costGate, null);
                break;

            case "samecross":
                intent = F($"segnale (z {z:+0.00;-0.00}) ma NON ENTRO: un altro basket sullo stesso cross sintetico {cross.Symbol} è aperto");
                decision = new DecisionView(DecisionKind.Skip, false, ["same_cross"], intent, barClose, costGate, null);
                break;

            default:
                intent = F($"|z| {Math.Abs(z):F2} sotto zIn {zEff:F2}; ρ {rhoW:+0.00;-0.00}, HL {halfLife:0}");
                decision = new DecisionView(DecisionKind.Skip, false, ["no_signal"], intent, barClose, null, null);
                break;
        }

        var enabled = d.Enabled;
        var disabledReason = enabled ? string.Empty : "disattivato nella strategia (Impostazioni ▸ Strategia)";
        // A disabled flat basket drops its decision and shows only the disabled reason. A disabled
        // basket with an open position keeps its decision and gets an explanatory prefix. A
        // disabled basket with only a pending order keeps both unchanged.
        if (!enabled && open is null && pending is null)
        {
            intent = disabledReason;
            decision = null;
        }
        else if (!enabled && open is not null)
        {
            intent = "IN POSIZIONE, basket disattivato: niente aggiunte, uscite attive — " + intent;
        }

        // The take-profit comes from the open position when there is one, otherwise from the
        // thresholds.
        return new BasketView { Name = d.Name, PairA = d.A, PairB = d.B, Cross = cross.Symbol, SignB = cross.SignB, Currencies = SyntheticCross.Currencies(d.A, d.B), State = state, Enabled = enabled, Available = true, DisabledReason = disabledReason, Intent = intent, LastDecision = decision, Evaluation = evaluation, Features = feature, PMl = pMl, MlActive = false, MlFeatures = mlFeatures, Vol = vol, SpreadMedianA = halfA, SpreadMedianB = halfB, PipA = pipA, PipB = pipB, TpPips = open?.TpPips ?? th.TpPips, Position = open, Pending = pending, Recent = Recent(scenario, barClose, z, index) };
    }

    /// <summary>
    /// One series per symbol, shared by all calls and matched ignoring case. GetOrAdd keeps the
    /// first instrument id seen for a symbol and ignores any later id.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SymbolSeries> Placeholders = new(StringComparer.OrdinalIgnoreCase);

    private static SymbolSeries Placeholder(string symbol, long id) => Placeholders.GetOrAdd(symbol, s => new SymbolSeries(new Instrument(id, s, s, "Forex", PipMath.Pip(s), PipMath.Digits(s), 0, 0, 0, [1], true, true, 0, 0, ""), TimeSpan.FromMinutes(15), 500));

    private static PositionView OpenPosition(DateTime epoch, DateTime now, List<AccountPositionView> positions, Dictionary<string, Quote> q, Func<string, double?> mid, ThresholdsView th)
    {
        // Bars held counts quarter hours since the epoch, plus 6 for the 90 minutes before it. At
        // the epoch this is 6, and 30 minutes later it is 8.
        var barsHeld = 6 + (int)((now - epoch).TotalMinutes / 15);
        var a = Leg("A", "EURUSD", false, 43000, 1.15612, 1.2, 3104555001, q, mid, positions);
        var b = Leg("B", "USDCHF", false, 49000, 0.81950, 1.35, 3104555002, q, mid, positions);
        // The position's entry text, figures and units are fixed and mirror the two legs and
        // Positions. The entry time matches OpenBasketId's minute, so the id and the opening time
        // agree.
        return new PositionView(OpenBasketId(epoch), false, epoch.AddMinutes(-90), barsHeld, 0, 2.14, 2.14, 3.1, 10, 3.5, 1, 2085, 0.85, 139010, "VENDO il cross EURCHF: z +2.14 oltre ±2.00, ρ_W -0.72, ρ_20 -0.55, HL 31 barre; costo 3.1 pip, TP 10.0 = 3.2× il costo, break-even 45%; vol-parity: A 43000, B 49000 unità, perdita allo stop 695 USD (0.50 % dell'equity); gambe short EURUSD + short USDCHF", 0, 0, a, b);
    }

    private static LegView Leg(string name, string symbol, bool isBuy, double units, double entry, double fees, long positionId, Dictionary<string, Quote> q, Func<string, double?> mid, List<AccountPositionView> positions)
    {
        var quote = q[symbol];
        var current = isBuy ? quote.Bid : quote.Ask;
        // Pips are signed by direction. For a short EURUSD entered at 1.15612 with ask 1.15520 and
        // a pip of 0.0001, (1.15612 − 1.15520) / 0.0001 = +9.2 pips.
        var pips = isBuy ? (current - entry) / quote.Pip : (entry - current) / quote.Pip;
        var pnl = PipMath.LegPnlUsd(symbol, isBuy, units, entry, current, mid);
        // The leg is linked to the account position by id. Venue figures (broker P&L, fees, rate,
        // margin, leverage) are attached only when that id exists among the positions.
        var linked = positions.FirstOrDefault(p => p.Position.PositionId == positionId)?.Position;
        LegVenueView? venue = linked is null ? null : new LegVenueView(linked.UnrealizedPnl, linked.Fees, linked.CurrentRate, linked.Margin, linked.Leverage);
        return new LegView(name, symbol, quote.Id, isBuy, units, units, entry, fees, 0, [positionId], quote.Bid, quote.Ask, pips, pnl, venue);
    }

    private static IReadOnlyList<RecentDecision> Recent(string scenario, DateTime barClose, double z, int index)
    {
        var result = new List<RecentDecision>(20);
        // Produces 20 rows, oldest first, each 15 minutes apart and ending at the current bar
        // close.
        for (var back = 19; back >= 0; back--)
        {
            var time = barClose.AddMinutes(-15 * back);
            // z drifts by 0.035 per bar back, upward for even slots and downward for odd ones.
            // With z 1.62 in slot 0, the oldest row shows 1.62 + 19 × 0.035 = 2.285.
            var zBack = z + (back * 0.035 * (index % 2 == 0 ? 1 : -1));
            // An open basket shows its entry signal 7 bars back and a held position for the last 7
            // bars. A pending basket shows a signal only on the latest bar. Everything else is
            // skipped.
            var kind = scenario switch
            {
                "open" when back <= 6 => "posizione",
                "open" => back == 7 ? "segnale_ingresso" : "skip",
                "pending" when back == 0 => "segnale_ingresso",
                _ => "skip"
            };
            var summary = kind switch
            {
                "posizione" => F($"IN POSIZIONE — z {zBack:+0.00;-0.00}"),
                "segnale_ingresso" => F($"SEGNALE — z {zBack:+0.00;-0.00} oltre la soglia"),
                _ => F($"|z| {Math.Abs(zBack):F2} sotto zIn 2.00")
            };
            result.Add(new RecentDecision(time, kind, zBack, summary));
        }
        return result;
    }

    private static TodayClosedStats TodayUnits(IReadOnlyList<PositionRecord> history, DateTime now)
    {
        var sums = new Dictionary<string, (double Net, bool Orphan)>(StringComparer.Ordinal);
        foreach (var p in history)
        {
            // Only closed records with a close date equal to today's date and with a basket or
            // bot-orphan origin are counted. Open, foreign and earlier closes are ignored.
            if (p.IsOpen || p.ClosedUtc is not { } c ||
                c.Date != now.Date || p.Origin is not ("basket" or "orfana-bot"))
            {
                continue;
            }
            // Basket legs are grouped by basket id. Orphans, and basket records lacking an id,
            // each count alone under their position id prefixed with #.
            var key = p.Origin == "basket" && p.BasketId.Length > 0 ? p.BasketId : "#" + p.PositionId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var acc = sums.GetValueOrDefault(key);
            // For a new key, GetValueOrDefault yields (0, false), so the net starts at zero. Two
            // legs of +30 and −10 fold into one unit with a net of +20. The orphan flag is taken
            // from the last record folded in.
            sums[key] = (acc.Net + p.PnlNetUsd, p.Origin != "basket");
        }
        // Winners and losers are counted over all units, orphans included. The first count
        // excludes orphans, and zero nets count as losses.
        return new TodayClosedStats(sums.Values.Count(u => !u.Orphan), sums.Values.Count(u => u.Net > 0), sums.Values.Count(u => u.Net <= 0), sums.Values.Count(u => u.Orphan));
    }

    public static ContextView Context(DateTime epoch, DateTime now)
    {
        var t = Seconds(epoch, now);
        // Event times are hours relative to the epoch, rounded down to the minute. Past events
        // carry an actual value, while future ones leave it empty by default. The 38/60 entry puts
        // a high-impact event 38 minutes after the epoch.
        var items = new List<CalendarEvent>
        {
            E(-50, "AUD", "Retail Sales m/m", EventImpact.Medium, "0.3%", "0.5%", "0.4%"),
            E(-30, "EUR", "German Ifo Business Climate", EventImpact.Medium, "88.9", "88.6", "89.2"),
            E(-26, "USD", "CB Consumer Confidence", EventImpact.High, "96.0", "97.4", "95.1"),
            E(-20, "JPY", "BOJ Core CPI y/y", EventImpact.Low, "2.1%", "2.0%", "2.1%"),
            E(-6, "CHF", "KOF Economic Barometer", EventImpact.Medium, "101.2", "100.9", "101.7"),
            E(-3, "EUR", "German Prelim CPI m/m", EventImpact.High, "0.2%", "0.1%", "0.3%"),
            E(-1.5, "GBP", "Current Account", EventImpact.Low, "-18.2B", "-21.2B", "-17.9B"),
            E(38 / 60.0, "USD", "Core PCE Price Index m/m", EventImpact.High, "0.2%", "0.3%"),
            E(2.5, "CAD", "GDP m/m", EventImpact.Medium, "0.1%", "0.2%"),
            E(5, "EUR", "ECB President Lagarde Speaks", EventImpact.High, "", ""),
            E(9, "NZD", "ANZ Business Confidence", EventImpact.Medium, "", "49.7"),
            E(14, "AUD", "Employment Change", EventImpact.High, "25.0K", "24.5K"),
            E(20, "CHF", "Bank Holiday", EventImpact.None, "", ""),
            E(26, "USD", "ISM Manufacturing PMI", EventImpact.High, "49.2", "48.7"),
            E(33, "CAD", "BOC Rate Statement", EventImpact.High, "2.50%", "2.75%"),
            E(50, "USD", "Non-Farm Employment Change", EventImpact.High, "150K", "142K"),
            E(52, "NZD", "RBNZ Rate Statement", EventImpact.High, "3.00%", "3.25%")
        };

        // Each tuple holds source, title, tagged currencies, then net, hawkish and risk-off
        // scores.
        var headlines = new[]
        {
            ("ForexLive", "EUR/USD holds 1.1550 ahead of US PCE data", new[] { "EUR", "USD" }, 0.1, 0, -0.05),
            ("FXStreet", "Swiss franc steadies as SNB signals patience on rates", new[] { "CHF" }, 0.2, -0.3, 0.1),
            ("ECB", "ECB: monetary policy decisions — rates unchanged", new[] { "EUR" }, 0, 0.2, 0),
            ("Google News RBA", "Reserve Bank of Australia keeps cash rate on hold, warns on inflation", new[] { "AUD" }, -0.1, 0.6, 0),
            ("Fed", "Federal Reserve Board announces approval of application", new[] { "USD" }, 0, 0, 0),
            ("ForexLive", "Canadian dollar slips as oil extends decline", new[] { "CAD" }, -0.4, 0, 0.2),
            ("Google News RBNZ", "RBNZ expected to cut again as economy stalls", new[] { "NZD" }, -0.5, -0.7, 0.1),
            ("FXStreet", "USD/JPY: yen weakens past 148 on wide yield gap", new[] { "USD", "JPY" }, 0.3, 0.1, -0.2),
            ("Google News forex", "Dollar edges higher as traders await inflation figures", new[] { "USD" }, 0.25, 0.2, -0.1),
            ("BoC", "Bank of Canada releases Business Outlook Survey", new[] { "CAD" }, -0.2, -0.1, 0),
            ("Google News EURUSD", "Euro supported by stronger German inflation print", new[] { "EUR" }, 0.4, 0.3, -0.1),
            ("FXStreet", "Risk appetite fades as equities slip; havens bid", new[] { "CHF", "JPY" }, -0.3, 0, 0.6)
        };
        var news = new List<ScoredItem>();
        for (var i = 0; i < headlines.Length; i++)
        {
            var (source, title, currencies, net, hawkish, riskOff) = headlines[i];
            // Headlines are spaced 83 minutes apart going back from 7 minutes before the epoch.
            // The twelfth is 7 + 11 × 83 = 920 minutes old.
            var published = epoch.AddMinutes(-(7 + i * 83));
            // The slug keeps lowercase letters, digits and spaces, then turns spaces into hyphens,
            // so slashes and dots vanish. For example, "EUR/USD holds 1.1550" becomes
            // "eurusd-holds-11550".
            var slug = string.Concat(title.ToLowerInvariant().Where(ch => char.IsLetterOrDigit(ch) || ch == ' ')).Replace(' ', '-');
            news.Add(new ScoredItem(new NewsItem(published, source, title, title, "https://example.org/notizie/" + slug), net, hawkish, riskOff, currencies));
        }

        // Sentiment waves use whole minutes, so these values change at most once a minute.
        var minute = Math.Floor(t / 60);
        var sentiment = new List<CurrencySentiment>();
        foreach (var ccy in ContextView.SentimentCurrencies)
        {
            var index = Array.IndexOf(ContextView.SentimentCurrencies, ccy);
            var relevant = news.Where(n => n.Currencies.Contains(ccy)).ToList();
            // A currency's net and hawkish values are the means over headlines tagged with it, or
            // 0 when none mention it. For CAD, −0.4 and −0.2 average to −0.3.
            var net = relevant.Count > 0 ? relevant.Average(n => n.Net) : 0;
            var hawk = relevant.Count > 0 ? relevant.Average(n => n.Hawkish) : 0;
            // Only the first sentiment value waves, by ±0.03. The next two are 0.8 and 0.5 times
            // the net, so CAD gets −0.24 and −0.15. The count adds 3 plus the currency's position
            // in the list.
            sentiment.Add(new CurrencySentiment(ccy, Math.Round(net + Wave(minute, 7, 0.03, index), 3), Math.Round(net * 0.8, 3), Math.Round(net * 0.5, 3), Math.Round(hawk, 3), 0.05, relevant.Count + 3 + index));
        }

        var feeds = new List<FeedSourceState>();
        foreach (var source in FeedContextProvider.DefaultSources())
        {
            // One source, matched by name, is made to look failing. Its last success is 7 hours
            // before the epoch, it has 3 errors and an HTTP 503, and its retry is due 16 minutes
            // after the base time.
            var stale = source.Name == "Google News SNB";
            // The base time lags now by (t/60 mod 10) minutes and is then cut to the minute, so
            // the feed refresh repeats every 10 minutes. The calendar and news timestamps below
            // use the same formula.
            var baseTime = Anchor(now.AddMinutes(-(t / 60 % 10)));
            feeds.Add(new FeedSourceState(source.Name, source.Kind == "calendar-json" ? "calendar" : "rss", source.Currency, source.Url.Host, baseTime, stale ? epoch.AddHours(-7) : baseTime, stale ? 3 : 0, stale ? baseTime.AddMinutes(16) : null, true, stale ? "HTTP 503" : ""));
        }

        var refreshed = Anchor(now.AddMinutes(-(t / 60 % 10)));
        return new ContextView
        {
            PublishedUtc = Anchor(now),
            CalendarUpdatedUtc = refreshed,
            CalendarState = F($"aggiornato {refreshed:HH:mm} UTC, {items.Count} eventi in memoria, 0 nuovi"),
            NewsUpdatedUtc = refreshed,
            NewsState = F($"{news.Count} notizie nelle ultime 30 h da 12 feed, ultimo aggiornamento {refreshed:HH:mm} UTC"),
            Events = items,
            News = news,
            Sentiment = sentiment,
            SentimentUtc = Anchor(now),
            RiskOff4h = Math.Round(0.12 + Wave(minute, 11, 0.02), 3),
            Feeds = feeds
        };

        // Local helper that anchors each event to the minute and leaves the actual value empty
        // unless one is given.
        CalendarEvent E(double hours, string ccy, string title, EventImpact impact, string forecast, string previous, string actual = "") =>
            new(title, ccy, Anchor(epoch.AddHours(hours)), impact, forecast, previous, actual);
    }

    public static TelegramStatus Telegram(DateTime epoch, DateTime now)
    {
        // Only whole elapsed hours count. Both the message counter and the last-send time step
        // forward once an hour.
        var hours = (int)Math.Max(0, (now - epoch).TotalHours);
        return new TelegramStatus(true, true, true, true, true, true, true, 21, "123456789", 0, 42 + hours, 1, epoch.AddMinutes(-12).AddHours(hours), "");
    }

    /// <summary>
    /// Fixed summary: two entries present with masked prefixes and dated 12 days before the epoch,
    /// and one absent.
    /// </summary>
    public static SecretsSummary Secrets(DateTime epoch) => new(
        "open",
        new SecretInfo(true, @"a1b2…", epoch.AddDays(-12)),
        SecretInfo.None,
        new SecretInfo(true, @"7412…", epoch.AddDays(-12)),
        "SELVEDEX_PASSWORD", [], "", ""
    );

    public static (List<PositionRecord> Positions, List<OrderRecord> Orders) History(DateTime epoch, DateTime now)
    {
        // The fixed seed makes the history identical on every call. Adding, removing or reordering
        // a random draw shifts every later value, including the learning core, which is built from
        // this history.
        var random = new Random(42);
        var pairs = new[] { "EURUSD/USDCHF", "AUDUSD/USDCAD", "NZDUSD/EURNZD", "USDCAD/EURUSD", "EURAUD/AUDCAD" };
        var positions = new List<PositionRecord>();
        var orders = new List<OrderRecord>();
        long nextId = 3104400000;
        for (var n = 0; n < 40; n++)
        {
            var pair = pairs[n % pairs.Length];
            var names = pair.Split('/');
            // Closes are spaced 419 minutes apart, starting 35 minutes before the epoch. The 40
            // baskets span about 273 hours. Each basket was opened between 45 and 644 minutes
            // before its close.
            var closed = epoch.AddMinutes(-(35 + n * 419));
            var opened = closed.AddMinutes(-(45 + random.Next(0, 600)));
            var basket = string.Create(CultureInfo.InvariantCulture, $"B{opened:yyyyMMddHHmmss}-{pair.Replace("/", "", StringComparison.Ordinal)}");
            var won = random.NextDouble() < 0.52;
            // About 52 % of baskets win. Winners net between +40 and +260 USD, and losers between
            // −30 and −290.
            var pnlNetTotal = won ? 40 + random.NextDouble() * 220 : -(30 + random.NextDouble() * 260);
            var isBuy = random.NextDouble() < 0.5;
            var exitReason = won ? (random.NextDouble() < 0.6 ? "tp_pips" : "tp_z") : (random.NextDouble() < 0.5 ? "stop_z" : "time_stop");
            for (var i = 0; i < 2; i++)
            {
                var symbol = names[i];
                var midBase = Instruments.First(x => x.Symbol == symbol).MidBase;
                var pip = PipMath.Pip(symbol);
                // Leg A takes 62 % of the basket's net and leg B 38 %. Because each leg is rounded
                // to cents separately, the two legs can differ from the total by a cent.
                var share = i == 0 ? 0.62 : 0.38;
                var fees = Math.Round(1.0 + random.NextDouble() * 1.5, 2);
                var legNet = Math.Round(pnlNetTotal * share, 2);
                // Entry prices scatter within ±0.2 % of the table mid and are rounded to the
                // symbol's digits.
                var open = Math.Round(midBase * (1 + (random.NextDouble() - 0.5) * 0.004), PipMath.Digits(symbol));
                // Pips are the gross leg P&L divided by 4.3 USD per pip. A net of 62 with 1.5 in
                // fees gives round(63.5 / 4.3, 1) = 14.8 pips.
                var pips = Math.Round((legNet + fees) / 4.3, 1);
                var direction = i == 0 ? isBuy : isBuy;
                // The close is placed that many pips from the entry in the trade's direction, so
                // the price move and the stored pips agree.
                var close = Math.Round(open + (direction ? 1 : -1) * pips * pip, PipMath.Digits(symbol));
                var id = nextId++;
                positions.Add(new PositionRecord(id, symbol, direction, 40000 + i * 6000, open, close, opened, closed, legNet + fees, fees, legNet, pips, "basket", basket, pair, exitReason, false, ""));
                // Every basket leg gets an executed, confirmed order with the same units, price
                // and fees. The broker order id is derived from the position id modulo one
                // million.
                orders.Add(new OrderRecord(opened, RunId, "Demo", pair, basket, symbol, Instruments.First(x => x.Symbol == symbol).Id, direction, i == 0 ? OrderLeg.A : OrderLeg.B, 40000 + i * 6000, 40000 + i * 6000, open, open, 0.1, "Executed", 3, OrderResolution.Filled, 90000000 + (id % 1000000), id, string.Create(CultureInfo.InvariantCulture, $"sample-{id}"), fees, "risolto", "eseguito"));
            }
        }

        // Adds one bot-orphan leg and one foreign position whose gross, fees and net match each
        // other. The orphan's figures are repeated in the learning core's lone-leg outcome.
        positions.Add(new PositionRecord(nextId++, "EURAUD", true, 21000, 1.74810, 1.74770, epoch.AddHours(-30), epoch.AddHours(-30).AddMinutes(2), -12.1, 1.4, -13.5, -4, "orfana-bot", "", "EURAUD/AUDCAD", "leg_risk_unwind", false, "gamba A richiusa: seconda gamba rifiutata"));
        positions.Add(new PositionRecord(nextId, "GBPUSD", false, 10000, 1.34900, 1.34420, epoch.AddDays(-6), epoch.AddDays(-4), 48.0, 2.2, 45.8, 48.0, "esterna", "", "", "", false, "posizione non aperta dal bot"));

        // The open records come from the same quote snapshot and ids as View's positions, so
        // history and the live screen agree for the same instants.
        var quotes = Quotes(Seconds(epoch, now));
        foreach (var open in Positions(epoch, now, quotes, MidOf(quotes)))
        {
            var position = open.Position;
            // Pips use the position's current rate against its entry, signed by direction. The
            // result is NaN when no pip size is known.
            var pips = open.Pip > 0 ? (position.IsBuy ? position.CurrentRate - position.OpenRate : position.OpenRate - position.CurrentRate) / open.Pip : double.NaN;
            positions.Add(new PositionRecord(position.PositionId, open.Symbol, position.IsBuy, position.Units, position.OpenRate, position.CurrentRate, position.OpenedUtc, null, position.UnrealizedPnl + position.Fees, position.Fees, position.UnrealizedPnl, pips, open.OriginName, open.BasketId, open.Basket, "", true, "aperta: P&L corrente"));
        }

        // Sorts by close time, newest first. Open records have no close and sort as
        // DateTime.MaxValue, so they always come first.
        positions.Sort((x, y) => (y.ClosedUtc ?? DateTime.MaxValue).CompareTo(x.ClosedUtc ?? DateTime.MaxValue));
        return (positions, orders);
    }

    /// <summary>
    /// Builds count lines, oldest first and 24 seconds apart, ending at the epoch. Their sequence
    /// numbers run from 0 upward, so the templates cycle in order. The default of 150 covers 149 ×
    /// 24 = 3576 seconds.
    /// </summary>
    public static IReadOnlyList<LogLine> LogBacklog(DateTime epoch, int count = 150)
    {
        var lines = new List<LogLine>(count);
        for (var i = count - 1; i >= 0; i--)
        {
            lines.Add(NextLogLine(count - 1 - i, epoch.AddSeconds(-24 * i)));
        }
        return lines;
    }

    public sealed record LogLine(DateTime TimeUtc, string Level, string Source, string Message);

    /// <summary>
    /// Only the first template has placeholders: symbol, bar close, bid and ask. The other messages
    /// are fixed text.
    /// </summary>
    private static readonly (string Level, string Source, string Message)[] LogTemplates =
    [
        ("info", "BasketEngine", "[{0}] barra {1:HH:mm} chiusa: bid {2} ask {3} (212 quote)"),
        ("info", "BasketEngine", "[AUDUSD/USDCAD] |z| 0.42 sotto zIn 2.00; ρ -0.61, HL 44"),
        ("info", "BasketEngine", "[EURUSD/USDCHF] IN POSIZIONE — +3.1 pip, netto +18.40 USD, z +1.62 (entrata +2.14), 7/96 barre"),
        ("warn", "BasketEngine", "[NZDUSD/EURNZD] segnale (z -2.31) ma NON ENTRO: evento ad alto impatto fra 38 min (blackout 45)"),
        ("info", "BasketEngine", "[stato] Demo · equity 139246.18 (saldo 139200.00, aperto +46.18, oggi +150.00) · DD 0.61% dal picco 140100.00 · basket aperti 1/3, in attesa 1, ordini pendenti 1"),
        ("warn", "Feeds", "feed Google News SNB: HTTP 503 (secondo errore: ritento con attese crescenti, uso la cache)"),
        ("info", "BasketEngine", "registro ordini: ordine A EURAUD/AUDCAD senza esito, verifica 4 (Unknown)"),
        ("warn", "BasketEngine", "GAMBA ORFANA del bot: posizione 3104551234 su NZDUSD (long 12000 @ 0.58321, P&L -21.40) — firma del bot; in attesa della bonifica"),
        ("info", "NotifierHub", "Telegram attivo: chat 123456789, stato orario sì, eventi sì, riepilogo alle 21:00 UTC, comandi sì"),
        ("error", "BasketEngine", "storico delle chiusure non letto: eToro non raggiungibile (GET api/v1/trading/info/trade/demo/history): timeout\n   at Selvedex.Etoro.EtoroHttp.SendAsync\n   at Selvedex.Engine.Baskets.BasketEngine.ReadHistoryAsync"),
        ("info", "BasketEngine", "[EURAUD/AUDCAD] SEGNALE — COMPRO il cross EURCAD: z -2.37 oltre ±2.00"),
        ("info", "LearningState", "bandit (solo proposta, non applicata): propone MODERATE nel terzile di vol 1")
    ];

    public static LogLine NextLogLine(long n, DateTime timeUtc)
    {
        // The template is picked by n modulo 12 and the instrument by n modulo 10. For example, n
        // = 12 gives the bar template for AUDUSD.
        var t = LogTemplates[n % LogTemplates.Length];
        var message = t.Message;
        if (message.Contains("{0}", StringComparison.Ordinal))
        {
            var i = Instruments[n % Instruments.Length];
            var pip = PipMath.Pip(i.Symbol);
            var barClose = BarClose(timeUtc);
            // The ask is set 0.8 pip above the table mid. The bar time is the quarter-hour close
            // of the line's own timestamp.
            message = string.Format(System.Globalization.CultureInfo.InvariantCulture, message, i.Symbol, barClose, Math.Round(i.MidBase, 5), Math.Round(i.MidBase + pip * 0.8, 5));
        }
        return new LogLine(timeUtc, t.Level, t.Source, message);
    }

    private static LearningCore Core(DateTime epoch)
    {
        // Clearing the whole cache once it exceeds 16 epochs bounds its size. The next call
        // rebuilds only the epoch it asks for.
        if (LearningCores.Count > 16)
        {
            LearningCores.Clear();
        }
        // Building is deterministic for a given epoch, because it uses fixed seeds and History. A
        // rebuild after clearing therefore yields the same numbers.
        return LearningCores.GetOrAdd(epoch, BuildLearningCore);
    }

    private static LearningCore BuildLearningCore(DateTime epoch)
    {
        // Passing the epoch as now means the open-position snapshot is taken at t = 0. The filter
        // keeps only closed basket legs, so that snapshot does not affect the rows. Legs are
        // merged per basket: net, fees and pips are summed, while exit reason and direction come
        // from the first leg.
        var groups = History(epoch, epoch).Positions
            .Where(p => p is { Origin: "basket", IsOpen: false, ClosedUtc: not null, BasketId.Length: > 0 })
            .GroupBy(p => p.BasketId)
            .Select(g => (BasketId: g.Key, Basket: g.First().Basket, Opened: g.Min(p => p.OpenedUtc), Closed: g.Max(p => p.ClosedUtc!.Value),
                Net: g.Sum(p => p.PnlNetUsd), Fees: g.Sum(p => p.FeesUsd), Pips: g.Sum(p => p.Pips), ExitReason: g.First().ExitReason, IsBuy: g.First().IsBuy))
            .OrderBy(b => b.Opened)
            .ToList();

        var rng = new Random(7);
        var rows = new List<LabelledBasket>();
        var outcomes = new List<BasketOutcomeRow>();
        // The cutoff is 30 minutes after the third-earliest close, or after the last close when
        // there are fewer than three. With History's 40 baskets the list is never empty.
        var firstClose = groups.Select(b => b.Closed).Order().ElementAt(Math.Min(2, groups.Count - 1)).AddMinutes(30);
        foreach (var g in groups)
        {
            var label = g.Net > 0 ? 1 : 0;
            // The entry z is negative for buys and positive for sells, with a magnitude between
            // 2.0 and 2.6. This follows the same sign rule as the live baskets.
            var zIn = (g.IsBuy ? -1 : 1) * (2.0 + rng.NextDouble() * 0.6);
            var vol = 0.8 + rng.NextDouble() * 0.45;
            var (hourSin, hourCos) = BasketMath.HourFeatures(g.Opened);
            // The label shifts two entries of the raw vector, the third and the eleventh, in
            // opposite directions. This gives the model a weak real signal to learn. The eleventh
            // entry is reused as the outcome row's cost-like field.
            var edge = label == 1 ? 0.04 : -0.04;
            var raw = new double[]
            {
                zIn, Math.Abs(zIn), -0.72 - edge + (rng.NextDouble() - 0.5) * 0.18, -0.60 + (rng.NextDouble() - 0.5) * 0.3,
                25 + rng.NextDouble() * 40, 5 + rng.NextDouble() * 4, 5 + rng.NextDouble() * 4,
                0.0015 + rng.NextDouble() * 0.001, 0.0003 + rng.NextDouble() * 0.0002, 12 + rng.NextDouble() * 18,
                2.8 - edge * 3 + (rng.NextDouble() - 0.5) * 1.2, 0.5 + rng.NextDouble(), 0.8 + rng.NextDouble() * 2.8,
                hourSin, hourCos, (int)g.Opened.DayOfWeek, 60 + rng.NextDouble() * 1380, 60 + rng.NextDouble() * 1380,
                (rng.NextDouble() - 0.5) * 2, (rng.NextDouble() - 0.5) * 1.2, (rng.NextDouble() - 0.5) * 1, (rng.NextDouble() - 0.5) * 0.8, (rng.NextDouble() - 0.5) * 1.6, 0.05 + rng.NextDouble() * 0.2,
                2 + rng.Next(0, 21), vol, 0.3 + rng.NextDouble() * 0.4, g.IsBuy ? 1 : 0
            };
            // Rows opened before the cutoff have their last-outcomes feature set to 0.5. The
            // matching outcome rows are flagged as corrected when they closed before the cutoff.
            if (g.Opened < firstClose)
            {
                raw[LearningFeatures.LastOutcomesIndex] = 0.5;
            }
            rows.Add(new LabelledBasket(g.BasketId, g.Opened, g.Closed, raw, label, g.Net, g.Basket, "MODERATE", vol));
            outcomes.Add(new BasketOutcomeRow(g.BasketId, RunId, g.Basket, "Demo", "MODERATE", g.Opened, g.Closed, g.IsBuy, zIn, zIn * 0.2, g.Net + g.Fees, g.Net, g.Pips, raw[10], g.Fees, 0.3, 0, (int)((g.Closed - g.Opened).TotalMinutes / 15), g.ExitReason, Balance, double.NaN, $"{g.ExitReason} | P&L: storico eToro (netProfit − fees)") { Corrected = g.Closed < firstClose });
        }

        // Represents the orphan leg from History as an outcome with an empty basket id. Learning
        // appends it to the dataset statistics but not to the training rows.
        var loneLeg = new BasketOutcomeRow("", RunId, "EURAUD/AUDCAD", "Demo", "MODERATE", epoch.AddHours(-30), epoch.AddHours(-30).AddMinutes(2), true, double.NaN, double.NaN, -12.1, -13.5, -4, double.NaN, double.NaN, double.NaN, 0, 0, "leg_risk_unwind", Balance, double.NaN, "gamba A richiusa: seconda gamba rifiutata | P&L: storico eToro (netProfit − fees)");

        // Walk-forward evaluation uses a 0.55 threshold and seed 42. Ordered and P are
        // index-aligned, which the loop below relies on.
        var logistic = ModelEvaluator.EvaluateLogisticWalkForward(rows, 0.55, CancellationToken.None, 42);
        var preds = new List<(double P, int Label, DateTime Closed)>();
        for (var i = 0; i < logistic.Ordered.Count; i++)
        {
            var o = logistic.Ordered[i];
            // Keeps only predictions for baskets opened after at least one other basket had
            // closed. Earlier rows had no outcome available to learn from.
            if (logistic.Ordered.Any(r => r.ClosedUtc <= o.OpenedUtc))
            {
                preds.Add((logistic.P[i], o.Label, o.ClosedUtc));
            }
        }
        preds.Sort((a, b) => a.Closed.CompareTo(b.Closed));
        var recentPairs = new List<(double, int)>();
        var aucHistory = new List<AucPoint>();
        foreach (var (p, label, closed) in preds)
        {
            recentPairs.Add((p, label));
            // Each prediction extends the list and recomputes the AUC over the latest 100 pairs. A
            // history point is recorded only when the AUC is finite.
            var auc = ModelEvaluator.RollingAuc(recentPairs, 100);
            if (double.IsFinite(auc))
            {
                aucHistory.Add(new AucPoint(closed, auc));
            }
        }

        var bandit = new ThompsonBandit(3, 42);
        var volHistory = new List<double>();
        var context = 1;
        double[] means = [0.5, 0.5, 0.5];
        var exploring = false;
        var preset = PresetName.Moderate;
        // Baskets are replayed in close order. Each sets a volatility context from its scaled
        // sigma against all sigmas so far, rewards the moderate arm with its label, and then asks
        // for a proposal. Only the last proposal is kept. A volatility ratio of 1.0 gives a sigma
        // of 0.00041.
        foreach (var r in rows.OrderBy(b => b.ClosedUtc))
        {
            var sigma = 0.00041 * r.VolRatio;
            volHistory.Add(sigma);
            context = ThompsonBandit.VolatilityContext(sigma, volHistory);
            bandit.Reward(context, PresetName.Moderate, r.Label == 1);
            (preset, exploring, means) = bandit.Propose(context);
        }

        // The proposal is dated 31 minutes after the last close and the cycle 25 minutes after it,
        // so the cycle always comes 6 minutes before the proposal.
        var proposal = new BanditProposal(rows.Max(r => r.ClosedUtc).AddMinutes(31), context, preset.ToString(), exploring, means.ToArray(),
            F($"propone {preset.ToString().ToUpperInvariant()}{(exploring ? " (esplorazione)" : string.Empty)} nel terzile di vol {context} — medie CONS {means[0]:0.00}, MOD {means[1]:0.00}, AGG {means[2]:0.00}; {bandit.Choices} scelte"));

        var cycleAt = System.DateTime.SpecifyKind(rows.Max(r => r.ClosedUtc).AddMinutes(25), DateTimeKind.Utc);
        var dataset = CycleTrainer.DatasetHash(rows);
        // The cycle records version 2, a manual trigger, the row count, the dataset hash and the
        // last close. Its evaluation summary is taken from the walk-forward report.
        var cycle = new CycleSummary(2, cycleAt, 1840, "manuale", rows.Count, dataset, rows.Max(r => r.ClosedUtc),
            ModelEvaluation.From(logistic.Report, 30), null, false);

        return new LearningCore(rows, outcomes, loneLeg, logistic, bandit, proposal, recentPairs, aucHistory, volHistory, cycle,
            CalibrationTables.Build(rows), dataset, firstClose);
    }

    /// <summary>La schermata Apprendimento di esempio.</summary>
    public static LearningReport Learning(DateTime epoch, DateTime now, BasketStrategyConfig strategy, EngineView view)
    {
        ArgumentNullException.ThrowIfNull(strategy);
        ArgumentNullException.ThrowIfNull(view);
        var core = Core(epoch);
        var enabled = strategy.Learning.Enabled;
        var weekly = strategy.Learning.WeeklyCycle;
        var threshold = strategy.MlMinProbability;
        var barClose = BarClose(now);

        var scores = new List<BasketLearningRow>();
        foreach (var b in view.Baskets)
        {
            // Baskets without ML features get an empty explanation. Otherwise the shadow model
            // scores the same vector that produced the basket's probability.
            var features = b.MlFeatures is { } raw ? core.Logistic.Score(raw.ToArray()) : ScoreExplanation.None;
            var volContext = ThompsonBandit.VolatilityContext(b.Vol.ForecastSigma, core.VolHistory);
            // A basket is reported as disabled only when it is disabled, flat, and has no position
            // or pending order. Every other case reports its actual state.
            var state = b.Enabled || b.Position is not null || b.Pending is not null || b.State != BasketState.Idle ? b.State.ToString() : "Disabled";
            // The decision time is one minute before the position opened, the pending order's
            // decision time, or the current bar close, in that order of preference.
            var decidedAt = b.Position is { } position ? position.OpenedUtc.AddMinutes(-1)
                : b.Pending is { } pending ? pending.DecidedUtc
                : barClose;
            scores.Add(LearningRows.Basket(b.Name, b.Cross, b.Enabled, state, b.PMl, decidedAt, LearningRows.KindOf(b.IsOpen || b.Pending is not null), threshold,
                features, LearningRows.Vol(b.Vol, volContext, strategy.VolScaleMin, strategy.VolScaleMax)));
        }

        var status = new LearningStatus(LearningStatus.ModeOf(enabled, false), enabled, weekly, strategy.Learning.Challenger, false, false,
            "logistica", core.Cycle.Version, core.Logistic.Seen, threshold, 0.52,
            core.Cycle.Logistic.Motivazione.Length > 0 ? SummaryOf(core.Cycle.Logistic) : string.Empty,
            LearningStatus.ReasonOf(enabled, false, threshold, core.Cycle), 1);

        // The lone orphan outcome counts toward the overall dataset but not toward the basket
        // outcomes passed separately.
        var dataset = DatasetStats.Build([.. core.Outcomes, core.LoneLeg], core.Outcomes, 0, 0, core.Hash, core.Cycle.Utc);
        return LearningReportBuilder.Build(new LearningLiveReport
        {
            Version = 0,
            BuiltUtc = now,
            Status = status,
            Dataset = dataset,
            Logistic = core.Logistic.Summarize(),
            Challenger = null,
            LastCycle = core.Cycle,
            Rolling = RollingMetrics.Compute(core.Recent, core.AucHistory, core.Rows.OrderBy(r => r.ClosedUtc).TakeLast(10).Average(r => r.Label), 42),
            Baskets = scores,
            Bandit = core.Bandit.Summarize(strategy.Preset.ToString(), core.Proposal, false),
            Volatility = LearningRows.VolContext(core.VolHistory),
            Schedule = LearningSchedule.Build(core.Cycle.Utc, enabled && weekly, CycleRunStatus.Idle with { LastDurationMs = core.Cycle.DurationMs, LastTrigger = core.Cycle.Trigger }, core.Cycle, now),
            Warnings = SampleWarnings(core),
            LabelsFixedUtc = core.LabelsFixedUtc,
            LabelledRows = core.Rows.Count,
            VolModel = "HAR"
        }, LearningSource.Running, "running", Knowledge(core), null, [], now);
    }

    /// <summary>
    /// Produces one line with the model's AUC interval, calibration errors, all versus filtered
    /// P&amp;L and DSR. It ends by saying whether the model can be activated or stays in shadow.
    /// </summary>
    private static string SummaryOf(ModelEvaluation e) =>
        F($"{e.Model}: {e.Rows} basket, AUC {e.Auc:F3} [{e.AucLow:F3}; {e.AucHigh:F3}], Brier {e.Brier:F3}, log-loss {e.LogLoss:F3}; P&L tutti {e.PnlAllUsd:F0} USD, filtrati ({e.FilteredCount}) {e.PnlFilteredUsd:F0} USD, DSR {e.DsrFiltered:F2} → {(e.PassesActivation ? "ATTIVABILE" : "resta in ombra")}");

    /// <summary>
    /// Exactly one warning is produced, so the headline's warning count is always 1. It quotes the
    /// cutoff time from the learning core.
    /// </summary>
    private static List<string> SampleWarnings(LearningCore core) =>
    [
        F($"lastNOutcomes mascherata a 0,5 nelle righe scritte prima del {core.LabelsFixedUtc:yyyy-MM-dd HH:mm} UTC (etichette dai proceeds della 4.0-5.0)")
    ];

    private static LearningHeadline SampleHeadline(DateTime epoch, BasketStrategyConfig strategy)
    {
        var core = Core(epoch);
        // Progress is the labelled row count against the 300 rows required, and the preset shown
        // is the bandit's final proposal.
        return new LearningHeadline(LearningStatus.ModeOf(strategy.Learning.Enabled, false), core.Rows.Count, 300,
            ModelEvaluator.RollingAuc(core.Recent, 100), core.Proposal.Preset, "HAR", false, SampleWarnings(core).Count);
    }

    private static KnowledgeSnapshot Knowledge(LearningCore core)
    {
        var cycle = core.Cycle;
        // Earlier registry and proposal entries are dated 40 minutes before the label cutoff, so
        // they always precede the cycle.
        var lastTouch = core.LabelsFixedUtc.AddMinutes(-40);

        var calibration = new List<CalibrationTableRow>();
        foreach (var row in core.Calibration)
        {
            var csv = row.ToCsv();
            // Each calibration row keeps the text after the last semicolon of its CSV form as its
            // final column.
            calibration.Add(new CalibrationTableRow(row.Dimension, row.Bucket, row.Count, row.WinRate, row.MeanPnl, row.TotalPnl, csv[(csv.LastIndexOf(';') + 1)..]));
        }

        var proposals = new ProposalRow[]
        {
            new(lastTouch, "ciclo settimanale", "mlMinProbability gate", "ombra", "ombra", "AUC n/d su 3 basket, P&L filtrato 0 contro 53 690", "proposta", "3 basket su 300 richiesti", false),
            new(cycle.Utc, "ciclo settimanale", "mlMinProbability gate", "ombra", "ombra", F($"AUC {cycle.Logistic.Auc:F3} su {cycle.Rows} basket, P&L filtrato {cycle.Logistic.PnlFilteredUsd:F0} contro {cycle.Logistic.PnlAllUsd:F0}"), "proposta", cycle.Logistic.Motivazione, false)
        };

        // The registry shows a first shadow model, its retirement at the label cutoff, and the
        // version 2 model carrying the cycle's metrics.
        var registry = new RegistryRow[]
        {
            new("v1", lastTouch, "logistica", 3, double.NaN, double.NaN, double.NaN, "champion in ombra", "3 basket su 300 richiesti"),
            new("v1", core.LabelsFixedUtc, "logistica+bandit", 3, double.NaN, double.NaN, double.NaN, "ritirato", "etichette dei basket 4.0.0-5.0.0 calcolate sui proceeds della chiusura: modelli ritirati, logistica rifatta sulle etichette corrette dallo storico eToro, bandit dal prior"),
            new("v2", cycle.Utc, "logistica", cycle.Rows, cycle.Logistic.Auc, cycle.Logistic.Brier, cycle.Logistic.LogLoss, "champion in ombra", cycle.Logistic.Motivazione)
        };

        var insightsName = LearningKnowledge.InsightsFileName(cycle.Utc);
        // Insights are generated from the cycle, rows, walk-forward report, calibration and one
        // description for each of the three bandit arms.
        var insights = LearningKnowledge.Insights(cycle.Utc, core.Rows, core.WalkForward.Report, null, core.Calibration,
            [.. Enumerable.Range(0, 3).Select(core.Bandit.Describe)]);
        // The model file sizes are fixed numbers. Only the versioned logistic file carries the
        // cycle version and row count.
        var files = new ModelFileRow[]
        {
            new("bandit.json", 879, core.Proposal.Utc, "bandit", null, null),
            new("last_cycle.json", 6912, cycle.Utc.AddSeconds(2), "ultimo ciclo", null, null),
            new("learning_state.json", 4310, core.Proposal.Utc, "stato", null, null),
            new("logreg_current.json", 1642, core.Proposal.Utc, "logistica corrente", null, null),
            new("logreg_v2.json", 1996, cycle.Utc.AddSeconds(2), "logistica", cycle.Version, cycle.Rows)
        };
        var learningEvents = new FileRow[]
        {
            new("calibration.csv", 3280, cycle.Utc.AddSeconds(2)),
            new(insightsName, Encoding.UTF8.GetByteCount(insights), cycle.Utc.AddSeconds(2)),
            new("models_registry.csv", 612, cycle.Utc.AddSeconds(2)),
            new("proposals.csv", 744, cycle.Utc.AddSeconds(2))
        };

        return new KnowledgeSnapshot(calibration, proposals, registry, new InsightsDoc(insightsName, cycle.Utc.AddSeconds(2), insights, false), files, learningEvents);
    }
}
