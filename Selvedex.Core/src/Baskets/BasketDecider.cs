/*
 * Turns one BasketContext into a decision for a two-leg synthetic cross. Compute builds the
 * features (spread z-score, correlations, cached half-life, ATR and EWMA volatility, a trend
 * index, pip divergence, open PnL); Evaluate then hands them to DecideEntry when there is no
 * position, or to DecideOpen otherwise. Entry runs hard blocks, the signal test, the collected
 * filters and the cost gate, then sizes the legs in two passes. The open branch checks exits in a
 * fixed order, then averaging adds. State carries across calls in the per-basket half-life cache,
 * the divergence anchors and counters on the position object, so results depend on the order of
 * calls as well as on the current context.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Selvedex.Core.Baskets;

/// <summary>
/// BasketDecider — decisore dei basket su cross sintetico.
///
/// Per ogni valutazione calcola le feature della coppia di gambe (z dello spread, correlazioni,
/// half-life, volatilità, trend) e decide entrata, uscita, aggiunta o attesa.
///
/// Stato mutabile: cache della half-life per basket e ancore della divergenza in pip.
///
/// Input non deterministici (NON letti da file stabili): report macro, equity iniziale,
/// maxFloatingDD al reset — iniettati dal chiamante nel <see cref="BasketContext"/>.
/// </summary>
public sealed class BasketDecider
{
    private readonly BasketStrategyConfig _cfg;
    /// <summary>
    /// Not readonly: Reload swaps in a freshly resolved preset without rebuilding the decider.
    /// </summary>
    private BasketPreset _preset;

    /// <summary>
    /// Preset chosen at construction, or null for the config default. Reload resolves it again.
    /// </summary>
    private readonly PresetName? _presetName;

    /// <summary>
    /// 96 bars per day means one bar every 15 minutes over 24 hours. The holding-days conversion in
    /// DecideEntry divides by it.
    /// </summary>
    public const int BarsPerDay = 96;

    /// <summary>
    /// Keyed by BasketId with ordinal comparison. Anchor is a class, so bumping BarsSince on a
    /// fetched entry updates the stored one.
    /// </summary>
    private readonly Dictionary<string, Anchor> _anchors = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-basket half-life plus the context time it was computed at. HalfLifeFor decides staleness
    /// from that time.
    /// </summary>
    private readonly Dictionary<string, (DateTime At, double Value)> _halfLives = new(StringComparer.Ordinal);

    public BasketDecider(BasketStrategyConfig config, PresetName? preset = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        _cfg = config;
        // The preset is resolved once here. Reload resolves it again through Effective() with the
        // same argument.
        _presetName = preset;
        _preset = config.Effective(preset);
    }

    public BasketStrategyConfig Config => _cfg;

    /// <summary>Preset corrente.</summary>
    public BasketPreset Preset => _preset;

    /// <summary>Ricarica il preset dal config, svuota la cache della half-life e, a richiesta, le ancore.</summary>
    public void Reload(bool resetAnchors = false)
    {
        _preset = _cfg.Effective(_presetName);
        // Half-lives are always dropped so they are recomputed under the reloaded settings.
        // Anchors survive unless asked, so a running divergence measurement is not restarted by a
        // config reload.
        _halfLives.Clear();
        if (resetAnchors)
        {
            _anchors.Clear();
        }
    }

    /// <summary>
    /// Decisione: entrata se non c'è posizione, altrimenti gestione del basket aperto.
    /// </summary>
    public BasketDecision Evaluate(BasketContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        var e = Compute(ctx);
        // Compute always runs first, so the anchor and half-life side effects happen on every
        // evaluation, whatever the branch.
        return ctx.Position is null ? DecideEntry(ctx, e) : DecideOpen(ctx, e);
    }

    /// <summary>Feature correnti senza emettere una decisione (dashboard, audit, shadow).</summary>
    public BasketEvaluation Compute(BasketContext ctx)
    {
        var cfg = _cfg;
        var a = ctx.A;
        var b = ctx.B;
        int W = cfg.Window;
        // Uses the shorter leg so both series cover the same bars.
        int len = Math.Min(a.Count, b.Count);
        var (sin, cos) = BasketMath.HourFeatures(ctx.TimeUtc);

        double priceA = a.Mid;
        double priceB = b.Mid;

        var e = new BasketEvaluation
        {
            HourSin = sin,
            HourCos = cos,
            DayOfWeek = (int)ctx.TimeUtc.DayOfWeek,
            PriceA = priceA,
            PriceB = priceB,
            SpreadPipsA = a.SpreadPips,
            SpreadPipsB = b.SpreadPips,
            BarsHeld = ctx.Position?.BarsHeld ?? 0,
        };

        // Needs Window + 2 bars on both legs. Below that, only the time, price and spread fields
        // are set. Every other feature keeps the default from BasketEvaluation, which DecideEntry
        // tests with IsNaN to detect warm-up.
        if (len < W + 2)
        {
            return e; // riscaldamento
        }

        // --- Tendenza del cross ---
        var lra = a.Returns(W);
        var lrb = b.Returns(W);
        double rhoW = BasketMath.Correlation(lra, lrb);
        int Ws = cfg.WindowShort;
        // Short correlation reuses the tails of the same return arrays. WindowShort must not
        // exceed their length, or the range slice throws.
        double rhoShort = BasketMath.Correlation(lra[^Ws..], lrb[^Ws..]);

        // --- BasketSpread con b propagato dal cross ---
        var logA = a.LogCloses(W);
        var logB0 = b.LogCloses(W);
        var spread = new double[W];
        for (int i = 0; i < W; i++)
        {
            // SignB picks product or ratio in log space. Example: A = 1.10, B = 1.25, SignB = −1
            // gives ln 1.10 − ln 1.25 = 0.0953 − 0.2231 = −0.1278, the log of A/B ≈ 0.88.
            spread[i] = logA[i] + ctx.Cross.SignB * logB0[i];
        }

        double sigmaX = BasketMath.StdDev(spread);
        double z = BasketMath.ZScore(spread);

        // z sull'ultimo close VIVO, entro la barra corrente (le barre storiche escludono
        // l'ultimo bid/ask corrente, quindi il punto corrente si calcola a parte)
        if (!ctx.IsBarClose && priceA > 0 && priceB > 0 && sigmaX > 0)
        {
            double cross = Math.Log(priceA) + ctx.Cross.SignB * Math.Log(priceB);
            z = (cross - BasketMath.Mean(spread)) / sigmaX;
        }

        double halfLife = HalfLifeFor(ctx, a, b);

        // --- Volatilità ---
        double atrA = a.AtrPips(cfg.AtrPeriod);
        double atrB = b.AtrPips(cfg.AtrPeriod);

        int span = cfg.EwmaSpan;
        var retA4 = a.Returns(4 * span);
        var retB4 = b.Returns(4 * span);
        // The two return arrays may differ in length, so both are aligned on their most recent ne
        // values before they are combined into cross returns.
        int ne = Math.Min(retA4.Length, retB4.Length);
        var ret4 = new double[ne];
        for (int i = 0; i < ne; i++)
        {
            // A cross log-return is the sum of the leg log-returns weighted by SignB, matching how
            // the spread is built.
            ret4[i] = retA4[retA4.Length - ne + i] + ctx.Cross.SignB * retB4[retB4.Length - ne + i];
        }

        double ewmaVol = BasketMath.EwmaVolatility(ret4, span);

        // --- Trend index (diagnostico) sul cross ricostruito dai bar OHLC ---
        double trend = TrendOfCross(ctx, a, b);

        // --- z dentro-barra per la soglia: scala sigmaForecast/sigmaAverage30d,
        // limiti [VolScaleMin, VolScaleMax]
        double zInEffective = EffectiveZIn(ctx);

        // --- D (pip) — il meccanismo di entrata SENZA z: divergenza in avanzamento dal
        // prezzo di ancoraggio.
        double dPips = _cfg.SignalMode == SignalMode.PipDivergence
            ? Divergence(ctx, priceA, priceB)
            : double.NaN;

        // --- PnL latente della posizione ai prezzi di uscita ---
        double pipsOpen = double.NaN, pnlOpenUsd = double.NaN;
        var pos = ctx.Position;
        // PnL needs positive prices on both legs. Otherwise PipsOpen and PnlOpenUsd stay NaN, and
        // DecideOpen skips the pip and USD exits.
        if (pos is not null && priceA > 0 && priceB > 0)
        {
            var (exitA, exitB) = ExitPrices(ctx, pos);
            pipsOpen = pos.PipsTotal(exitA, exitB, a.Instrument.Pip, b.Instrument.Pip);
            pnlOpenUsd = pos.NetPnlUsd(exitA, exitB, ctx.Mid);
        }

        // A non-destructive copy. The warm-up fields set above are kept, and the computed features
        // are added.
        return e with
        {
            Z = z,
            ZInEffective = zInEffective,
            DPips = dPips,
            RhoW = rhoW,
            RhoShort = rhoShort,
            HalfLife = halfLife,
            AtrPipsA = atrA,
            AtrPipsB = atrB,
            SigmaX = sigmaX,
            EwmaVolX = ewmaVol,
            TrendStrength = trend,
            PipsOpen = pipsOpen,
            PnlOpenUsd = pnlOpenUsd,
        };
    }

    // ============================================================ half-life (cache)

    private double HalfLifeFor(BasketContext ctx, SymbolSeries a, SymbolSeries b)
    {
        // Reused while younger than HalfLifeRecalcHours in context time. Example: 6 hours, cached
        // at 10:00: reused at 15:45, recomputed at 16:00. A clock that moves backward also reuses
        // the value, because the difference is negative.
        if (_halfLives.TryGetValue(ctx.BasketId, out var cached) && ctx.TimeUtc - cached.At < TimeSpan.FromHours(_cfg.HalfLifeRecalcHours))
        {
            return cached.Value;
        }

        // Up to four windows of history, but only what both legs actually have.
        int hlWindow = Math.Min(4 * _cfg.Window, Math.Min(a.Count, b.Count));
        if (hlWindow < 2 * _cfg.Window)
        {
            // Fewer than two windows gives NaN without caching, so each call retries until enough
            // bars exist. The hlOk filter then blocks entry.
            return double.NaN;
        }

        var logA = a.LogCloses(hlWindow);
        var logB = b.LogCloses(hlWindow);
        var spread = new double[hlWindow];
        for (int i = 0; i < hlWindow; i++)
        {
            spread[i] = logA[i] + ctx.Cross.SignB * logB[i];
        }

        double hl = BasketMath.HalfLife(spread);
        // The value is cached even when HalfLife returns a non-finite result. It then stays for
        // the whole recalculation interval.
        _halfLives[ctx.BasketId] = (ctx.TimeUtc, hl);
        return hl;
    }

    // ============================================================ trend di cross ricostruito

    /// <summary>
    /// Ricostruisce OHLC del cross sintetico dalle OHLC delle due leg e applica
    /// <see cref="BasketMath.TrendStrength"/>. Il trend index è un diagnostico; per SignB
    /// negativo high/low del cross usano low/high di B.
    /// </summary>
    private double TrendOfCross(BasketContext ctx, SymbolSeries a, SymbolSeries b)
    {
        // exp(ln pa + SignB·ln pb) is pa·pb for SignB = +1 and pa/pb for SignB = −1.
        double Cross(double pa, double pb) => Math.Exp(Math.Log(pa) + ctx.Cross.SignB * Math.Log(pb));

        int period = _cfg.TrendPeriod;
        // Takes up to 6·period + 1 bars but accepts as few as 2·period + 1. Below that the
        // diagnostic is NaN.
        var barsA = a.LastBars(6 * period + 1);
        var barsB = b.LastBars(6 * period + 1);
        int nb = Math.Min(barsA.Length, barsB.Length);
        if (nb < 2 * period + 1)
        {
            return double.NaN;
        }

        var cross = new Data.BidAskBar[nb];
        for (int i = 0; i < nb; i++)
        {
            var xa = barsA[barsA.Length - nb + i];
            var xb = barsB[barsB.Length - nb + i];
            double open = Cross(xa.MidOpen, xb.MidOpen);
            double close = Cross(xa.MidClose, xb.MidClose);
            // For a ratio the highest value comes from A's high over B's low, so the legs'
            // extremes are crossed. Max and Min below still order the pair, so the bar's high is
            // never below its low.
            double h1 = ctx.Cross.SignB > 0 ? Cross(xa.MidHigh, xb.MidHigh) : Cross(xa.MidHigh, xb.MidLow);
            double l1 = ctx.Cross.SignB > 0 ? Cross(xa.MidLow, xb.MidLow) : Cross(xa.MidLow, xb.MidHigh);
            // Bid and ask fields both get the mid values, and the timestamp is taken from leg A.
            cross[i] = new Data.BidAskBar(
                xa.TimeUtc,
                open, Math.Max(h1, l1), Math.Min(h1, l1), close,
                open, Math.Max(h1, l1), Math.Min(h1, l1), close,
                0d, 0, "cross");
        }

        return BasketMath.TrendStrength(cross, period);
    }

    // ============================================================ z-soglia

    /// <summary>Soglia effettiva per lo z dentro-barra.</summary>
    public double EffectiveZIn(BasketContext ctx)
    {
        double zIn = _preset.ZIn;
        double scale = 1.0;
        // The scale applies only when both sigmas are finite and the 30-day average is positive.
        // Otherwise the preset ZIn is used unchanged. Example: ZIn 2.0, forecast 0.8, average 0.5
        // gives ratio 1.6. With VolScaleMax 1.5 it is clamped, and the threshold becomes 3.0.
        if (double.IsFinite(ctx.SigmaForecast) && double.IsFinite(ctx.SigmaAverage30d) && ctx.SigmaAverage30d > 0)
        {
            scale = Math.Clamp(ctx.SigmaForecast / ctx.SigmaAverage30d, _cfg.VolScaleMin, _cfg.VolScaleMax);
        }

        return zIn * scale;
    }


    // ============================================================ divergenza (signal mode)

    /// <summary>
    /// D in pip: escursione delle due leg dal prezzo di ancoraggio sommata col segno del
    /// cross. L'ancora si rinnova ogni AnchorBars barre.
    /// </summary>
    private double Divergence(BasketContext ctx, double priceA, double priceB)
    {
        // A missing anchor, or one aged AnchorBars or more, is replaced by the current prices.
        // That call therefore returns exactly 0 divergence.
        if (!_anchors.TryGetValue(ctx.BasketId, out var an) || an.BarsSince >= _cfg.AnchorBars)
        {
            an = new Anchor { PriceA = priceA, PriceB = priceB, BarsSince = 0 };
            _anchors[ctx.BasketId] = an;
        }
        else if (ctx.IsBarClose)
        {
            an.BarsSince++;
        }

        double dpA = (priceA - an.PriceA) / ctx.A.Instrument.Pip;
        double dpB = (priceB - an.PriceB) / ctx.B.Instrument.Pip;
        // Example: A up 0.0012 with pip 0.0001 is +12 pips, and B up 0.0005 is +5 pips. With SignB
        // −1, D = 12 − 5 = +7.
        return dpA + ctx.Cross.SignB * dpB;
    }

    /// <summary>
    /// Prezzi di uscita: bid della leg comprata, ask della leg venduta, col fallback sui
    /// bid/ask dell'ultima barra.
    /// </summary>
    private static (double ExitA, double ExitB) ExitPrices(BasketContext ctx, BasketPosition p)
    {
        // Closing a long leg sells at the bid, and closing a short leg buys at the ask. Without a
        // live quote, the last bar's close-side bid or ask is used.
        double exitA = p.A.IsBuy
            ? (ctx.A.HasQuote ? ctx.A.Quote.Bid : ctx.A.Last.BidClose)
            : (ctx.A.HasQuote ? ctx.A.Quote.Ask : ctx.A.Last.AskClose);
        double exitB = p.B.IsBuy
            ? (ctx.B.HasQuote ? ctx.B.Quote.Bid : ctx.B.Last.BidClose)
            : (ctx.B.HasQuote ? ctx.B.Quote.Ask : ctx.B.Last.AskClose);
        return (exitA, exitB);
    }

    // ============================================================ decisione entrata

    private BasketDecision DecideEntry(BasketContext ctx, BasketEvaluation e)
    {
        // One list serves both the hard blocks and the later filters. The hard blocks return
        // before the signal test, so the two groups never mix.
        var codes = new List<string>();
        if (!ctx.IsBarClose)
        {
            // Entries are decided only on closed bars. Intrabar calls for a flat basket always
            // skip.
            return Skip(e, ["not_bar_close"], "in attesa della chiusura della barra");
        }

        // Sotto-segnali del filtro (cascata: l'esito SKIP si deriva dalla lista)
        if (ctx.KillSwitched)
        {
            codes.Add("kill_switch");
        }

        if (ctx.EquityStopped)
        {
            codes.Add("equity_stop");
        }

        if (ctx.DailyLossHit)
        {
            codes.Add("daily_loss");
        }

        if (ctx.EntriesBlockedReason is not null)
        {
            codes.Add("entries_blocked");
        }

        if (ctx.A.QualityIssue is not null || ctx.B.QualityIssue is not null)
        {
            codes.Add("data_quality");
        }

        // All hard blocks are listed in the codes, but the text explains only the first, in the
        // order checked above. The default branch can only be data quality, since that is the last
        // code that can be added.
        if (codes.Count > 0)
        {
            string reason = codes[0] switch
            {
                "kill_switch" => "kill-switch attivo: nessuna nuova entrata",
                "equity_stop" => "equity stop attivo: serve un reset manuale",
                "daily_loss" => "perdita giornaliera massima raggiunta: niente nuove entrate fino alle 00:00 UTC, anche se l'equity recupera",
                "entries_blocked" => "entrate bloccate: " + ctx.EntriesBlockedReason,
                _ => "qualità dati: " + (ctx.A.QualityIssue ?? ctx.B.QualityIssue),
            };
            return Skip(e, codes, reason);
        }

        // This warm-up test uses z even in PipDivergence mode, so divergence entries also wait for
        // Window + 2 bars.
        if (double.IsNaN(e.Z))
        {
            return Skip(e, ["warmup"], $"riscaldamento: servono {_cfg.Window + 2} barre su entrambe le gambe");
        }

        double zIn = e.ZInEffective;
        bool zSignal, condShort;
        if (_cfg.SignalMode == SignalMode.PipDivergence)
        {
            zSignal = double.IsFinite(e.DPips) && Math.Abs(e.DPips) >= _cfg.DIn;
            // condShort is true when the signal is negative. Further down, true selects the COMPRO
            // wording and is passed to Cross.Legs.
            condShort = e.DPips < 0;
        }
        else
        {
            zSignal = Math.Abs(e.Z) >= zIn;
            condShort = e.Z < 0;
        }

        // Direzionale: ρ_W ha segno opposto per PROD e RECIP; l'assoluta NON è permessa
        double expected = ctx.Cross.ExpectedCorrelationSign; // +1 PROD, −1 RECIP
        // Both magnitude and sign must match. Example: for a reciprocal cross (expected −1) with
        // RhoMin 0.70, ρ_W −0.85 passes, and +0.85 fails despite the same magnitude.
        bool rhoOk = double.IsFinite(e.RhoW) && Math.Abs(e.RhoW) >= _cfg.RhoMin && Math.Sign(e.RhoW) == Math.Sign(expected);
        bool rhoShortOk = double.IsFinite(e.RhoShort) && Math.Abs(e.RhoShort) >= _cfg.RhoShortMin;
        bool hlOk = double.IsFinite(e.HalfLife) && e.HalfLife >= _cfg.HalfLifeMinBars && e.HalfLife <= _cfg.HalfLifeMaxBars;

        // Nessun segnale: SKIP senza elencare gli altri filtri.
        if (!zSignal)
        {
            string sig = _cfg.SignalMode == SignalMode.PipDivergence
                ? F($"|D| {Math.Abs(e.DPips):F1} pip sotto dIn {_cfg.DIn:F0}")
                : F($"|z| {Math.Abs(e.Z):F2} sotto zIn {zIn:F2}");
            return Skip(e, ["no_signal"], F($"{sig}; ρ {e.RhoW:+0.00;-0.00}, HL {Fmt(e.HalfLife)}"));
        }

        // I filtri restanti si RACCOLGONO: uno SKIP elenca tutti i motivi che l'hanno
        // fermato; il cost-gate resta per ultimo.
        if (!rhoOk) codes.Add("rho_low");
        if (!rhoShortOk) codes.Add("rho_short_low");
        if (!hlOk) codes.Add("half_life");

        // int.MaxValue means no event is known, and negative minutes are ignored. Example:
        // blackout 30 with an event in 20 minutes blocks the entry.
        if (ctx.MinutesToNextHigh != int.MaxValue && ctx.MinutesToNextHigh >= 0
            && ctx.MinutesToNextHigh <= _cfg.BlackoutBeforeMin)
            codes.Add("blackout_before");
        if (ctx.MinutesSinceLastHigh != int.MaxValue && ctx.MinutesSinceLastHigh >= 0
            && ctx.MinutesSinceLastHigh <= _cfg.BlackoutAfterMin)
            codes.Add("blackout_after");
        if (IsWeekendWindow(ctx.TimeUtc))
            codes.Add("weekend");
        if (ctx.JustOpened)
            codes.Add("just_opened");
        if (!InSession(ctx.TimeUtc))
            codes.Add("session");
        if (ctx.OpenBaskets >= _preset.MaxBaskets)
            codes.Add("max_baskets");
        // Only the Block policy stops here. The Half policy lets the entry through and halves the
        // size in sizing.
        if (ctx.SameCrossOpen && _cfg.SameCrossPolicy == SameCrossPolicy.Block)
            codes.Add("same_cross");

        // Guardia margin call: equity / margine usato sotto la soglia di blocco.
        double mgRatio = ctx.UsedMargin > 0 ? ctx.Equity / ctx.UsedMargin : double.PositiveInfinity;
        if (mgRatio < _cfg.Risk.MarginCallBlockRatio)
            codes.Add("margin_guard");

        // Tetto di margine: niente margine residuo → niente nuovo basket.
        double room = MarginRoom(ctx);
        if (room <= 0d)
            codes.Add("margin");

        // ML: soglia p_ML ≥ MlMinProbability; fuori finestra/ombra il p_ML non blocca.
        if (ctx.MlActive && double.IsFinite(ctx.PMl) && ctx.PMl < _cfg.MlMinProbability)
            codes.Add("ml_gate");

        // --- Cost-gate (mediana 24 h per-leg) ---
        double stopLossPips = double.IsFinite(e.SigmaX) && e.AtrPipsA > 0
            ? (_preset.ZStop - Math.Abs(e.Z)) * e.SigmaX / ctx.A.Instrument.Pip
            : 24.0;

        double overnight = double.IsFinite(ctx.OvernightPipsPerDay) ? ctx.OvernightPipsPerDay : _cfg.OvernightPipsPerDay;
        var cost = CostGate.Evaluate(
            spreadPipsA: e.SpreadPipsA,
            spreadPipsB: e.SpreadPipsB,
            pipValueA: ctx.PipValueUsdA,
            pipValueB: ctx.PipValueUsdB,
            markupPipsA: ctx.MarkupPipsA,
            markupPipsB: ctx.MarkupPipsB,
            commissionPipsA: ctx.CommissionPipsA,
            overnightPipsPerDayPerLeg: overnight,
            maxHoldingDays: (double)_cfg.MaxHoldingBars / BarsPerDay,
            tpPips: TpPips(e),
            stopDistancePips: stopLossPips,
            costMultiple: _cfg.CostMultiple,
            medianSpreadPipsA: ctx.A.SpreadMedianPips24h(),
            medianSpreadPipsB: ctx.B.SpreadMedianPips24h(),
            medianMultiple: _cfg.SpreadMedianMultiple);

        // The cost gate is added last, so in the explanation it always follows the other reasons.
        if (!cost.Passed)
        {
            codes.Add("cost_gate");
        }

        // Cost figures are attached here so that skips after this point and the entry itself both
        // report them.
        var evalWithCosts = e with { CostPips = cost.CostPips, BreakEvenWinRate = cost.BreakEvenWinRate };

        if (codes.Count > 0)
        {
            return Skip(evalWithCosts, codes, Explain(codes, ctx, e, cost), cost);
        }

        // --- Sizing ---
        double sizeMult = ctx.MlActive && double.IsFinite(ctx.PMl)
            ? Math.Clamp(2.0 * ctx.PMl - 1.0, 0.25, 1.0)
            : 1.0;

        // The first sizing pass ignores costs (costPipsPerUnit 0) only to estimate UnitsA. The
        // cost is scaled by that estimate in the second pass.
        double costPipsPerUnit = cost.CostPips * ctx.PipValueUsdA;
        var sz = VolParitySizing.Compute(
            equity: ctx.Equity,
            riskPerBasketPct: _preset.RiskPerBasketPct,
            entryZ: e.Z,
            zStop: _preset.ZStop,
            sigmaX: e.SigmaX,
            atrPipsA: e.AtrPipsA,
            atrPipsB: e.AtrPipsB,
            pipValueUsdPerUnitA: ctx.PipValueUsdA,
            pipValueUsdPerUnitB: ctx.PipValueUsdB,
            priceA: e.PriceA,
            priceB: e.PriceB,
            usdPerQuoteA: ctx.UsdPerQuoteA,
            usdPerQuoteB: ctx.UsdPerQuoteB,
            costUsd: 0d,
            minExposureUsd: ctx.A.Instrument.MinExposure,
            maxUnitsA: ctx.A.Instrument.MaxUnitsPerOrder,
            maxUnitsB: ctx.B.Instrument.MaxUnitsPerOrder,
            maxEffectiveLeverage: _cfg.MaxEffectiveLeverage,
            scale: ctx.SameCrossOpen && _cfg.SameCrossPolicy == SameCrossPolicy.Half
                ? sizeMult * 0.5
                : sizeMult,
            // Tetto di margine: mai oltre il margine residuo utilizzabile
            maxMarginUsd: room,
            // Leva per gamba
            leverageA: ctx.LeverageA,
            leverageB: ctx.LeverageB);

        if (sz.Ok)
        {
            // Seconda passata: il costo entra in proporzione alle unità della prima stima.
            costPipsPerUnit *= sz.UnitsA;
            sz = VolParitySizing.Compute(
                equity: ctx.Equity,
                riskPerBasketPct: _preset.RiskPerBasketPct,
                entryZ: e.Z,
                zStop: _preset.ZStop,
                sigmaX: e.SigmaX,
                atrPipsA: e.AtrPipsA,
                atrPipsB: e.AtrPipsB,
                pipValueUsdPerUnitA: ctx.PipValueUsdA,
                pipValueUsdPerUnitB: ctx.PipValueUsdB,
                priceA: e.PriceA,
                priceB: e.PriceB,
                usdPerQuoteA: ctx.UsdPerQuoteA,
                usdPerQuoteB: ctx.UsdPerQuoteB,
                costUsd: costPipsPerUnit,
                minExposureUsd: ctx.A.Instrument.MinExposure,
                maxUnitsA: ctx.A.Instrument.MaxUnitsPerOrder,
                maxUnitsB: ctx.B.Instrument.MaxUnitsPerOrder,
                maxEffectiveLeverage: _cfg.MaxEffectiveLeverage,
                scale: ctx.SameCrossOpen && _cfg.SameCrossPolicy == SameCrossPolicy.Half
                    ? sizeMult * 0.5
                    : sizeMult,
                maxMarginUsd: room,
                leverageA: ctx.LeverageA,
                leverageB: ctx.LeverageB);
        }

        // The failure code mirrors the bound that stopped sizing, with sizing used for any other
        // cause.
        if (!sz.Ok)
        {
            return Skip(
                evalWithCosts,
                [
                    sz.Bound == "min_exposure" ? "min_exposure" :
                    sz.Bound == "margin" ? "margin" : "sizing",
                ],
                "size non calcolabile: " + sz.Reason,
                cost);
        }

        // The flip happens after sizing, which used e.Z as is. Only the direction and leg
        // assignment change.
        if (_cfg.InvertSignal)
        {
            condShort = !condShort;
        }

        string beneStr = $"{(condShort ? "COMPRO" : "VENDO")} il cross {ctx.Cross.Symbol}";
        var (legA, legB) = ctx.Cross.Legs(condShort);

        // The text always reports z and zIn, even when the entry came from pip divergence.
        string why = F($"{beneStr}: z {e.Z:+0.00;-0.00} oltre ±{zIn:0.00}, ρ_W {e.RhoW:+0.00;-0.00}, ρ_20 {e.RhoShort:+0.00;-0.00}, HL {Fmt(e.HalfLife)} barre; ") +
                 $"{cost.Reason}; {sz.Reason}; gambe {(legA ? "long" : "short")} {ctx.A.Symbol} + {(legB ? "long" : "short")} {ctx.B.Symbol}" +
                 (ctx.MlActive ? F($"; p_ML {ctx.PMl:0.00} × scala {sizeMult:0.00}") :
                  double.IsFinite(ctx.PMl) ? F($"; p_ML {ctx.PMl:0.00} (ombra)") : string.Empty);

        return new BasketDecision(DecisionKind.Enter, condShort, sz, ["enter"], why, evalWithCosts, cost);
    }

    /// <summary>
    /// Margine utilizzabile per un nuovo basket (USD): minimo fra tetto per basket, tetto
    /// complessivo residuo e margine disponibile ridotto dal buffer.
    /// </summary>
    public double MarginRoom(BasketContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // Unknown available margin means no cap, so the margin filter cannot fire and sizing gets
        // an infinite maxMarginUsd.
        if (!double.IsFinite(ctx.AvailableMargin))
        {
            return double.PositiveInfinity;
        }

        double perBasket = ctx.Equity * _cfg.Risk.MaxMarginPerBasketPct / 100.0;
        // Negative used margin counts as zero, and an exhausted overall budget gives zero room
        // rather than a negative value.
        double totalLeft = Math.Max(0d, ctx.Equity * _cfg.Risk.MaxMarginUsePct / 100.0 - Math.Max(0d, ctx.UsedMargin));
        double available = Math.Max(0d, ctx.AvailableMargin) / _cfg.Risk.BufferFactor;
        return Math.Min(perBasket, Math.Min(totalLeft, available));
    }

    private bool IsWeekendWindow(DateTime utc)
    {
        // Venerdì dall'ora di taglio e tutto il sabato; domenica fino alle 22 UTC.
        if (utc.DayOfWeek == DayOfWeek.Saturday)
        {
            return true;
        }

        // Example: with a cutoff of 20, Friday 21:00 UTC is already inside the window.
        if (utc.DayOfWeek == DayOfWeek.Friday && utc.Hour >= _cfg.FridayCutoffUtcHour)
        {
            return true;
        }

        return utc.DayOfWeek == DayOfWeek.Sunday && utc.Hour < 22;
    }

    /// <summary>
    /// Works in whole hours only: minutes are ignored, the start hour is inclusive and the end hour
    /// exclusive.
    /// </summary>
    private bool InSession(DateTime utc)
    {
        // With no sessions configured, every hour is allowed.
        if (_cfg.Sessions.Count == 0)
        {
            return true;
        }

        foreach (var (start, end) in _cfg.Sessions)
        {
            // A start after the end wraps past midnight, so (22, 6) allows 22:00–05:59. A start
            // equal to the end matches no hour.
            if (start <= end ? utc.Hour >= start && utc.Hour < end : utc.Hour >= start || utc.Hour < end)
            {
                return true;
            }
        }

        return false;
    }

    private string Explain(List<string> codes, BasketContext ctx, BasketEvaluation e, CostGateResult cost)
    {
        var parts = new List<string>();
        foreach (string code in codes)
        {
            // One sentence per code, in the order the codes were added. Codes without a case are
            // written as the raw code.
            parts.Add(code switch
            {
                "rho_low" => F($"ρ_W {e.RhoW:+0.00;-0.00} non è {(ctx.Cross.ExpectedCorrelationSign < 0 ? "≤ −" : "≥ +")}{_cfg.RhoMin:0.00}"),
                "rho_short_low" => F($"|ρ_20| {Math.Abs(e.RhoShort):0.00} sotto {_cfg.RhoShortMin:0.00}: correlazione rotta di recente"),
                "half_life" => F($"half-life {Fmt(e.HalfLife)} fuori da [{_cfg.HalfLifeMinBars:0}, {_cfg.HalfLifeMaxBars:0}] barre"),
                "blackout_before" => F($"evento ad alto impatto fra {ctx.MinutesToNextHigh} min (blackout {_cfg.BlackoutBeforeMin})"),
                "blackout_after" => F($"evento ad alto impatto {ctx.MinutesSinceLastHigh} min fa (blackout {_cfg.BlackoutAfterMin})"),
                "weekend" => F($"finestra del fine settimana (dal venerdì {_cfg.FridayCutoffUtcHour}:00 UTC alla riapertura)"),
                "just_opened" => F($"primi {_cfg.OpenDelayMinutes} minuti dopo l'apertura settimanale"),
                "session" => "fuori dalle sessioni consentite",
                "max_baskets" => F($"{ctx.OpenBaskets} basket aperti su {_preset.MaxBaskets}"),
                "same_cross" => "un altro basket sullo stesso cross sintetico " + ctx.Cross.Symbol + " è aperto",
                "margin_guard" => F($"equity / margine usato {ctx.Equity / Math.Max(1e-9, ctx.UsedMargin):0.00} sotto {_cfg.Risk.MarginCallBlockRatio:0.00}: rischio di margin call"),
                "margin" => F($"nessun margine per un nuovo basket: usato {ctx.UsedMargin:F0} USD su un tetto di {ctx.Equity * _cfg.Risk.MaxMarginUsePct / 100.0:F0} ({_cfg.Risk.MaxMarginUsePct:0} % dell'equity), disponibile {ctx.AvailableMargin:F0} USD con buffer {_cfg.Risk.MarginBufferPct:0} %"),
                "ml_gate" => F($"p_ML {ctx.PMl:0.00} sotto {_cfg.MlMinProbability:0.00}"),
                "cost_gate" => cost.Reason,
                _ => code,
            });
        }

        string sig = _cfg.SignalMode == SignalMode.PipDivergence
            ? F($"D {e.DPips:+0.0;-0.0} pip")
            : F($"z {e.Z:+0.00;-0.00}");
        return $"segnale ({sig}) ma NON ENTRO: " + string.Join("; ", parts);
    }

    // ============================================================ decisione basket aperto

    private BasketDecision DecideOpen(BasketContext ctx, BasketEvaluation e)
    {
        // The position is mutated below through its counters, so the caller must keep the same
        // object across calls for them to accumulate.
        var pos = ctx.Position!;
        double tp = pos.TpPips;

        // PnL attuale in pips + USD latenti ai prezzi di uscita.
        // Se PnL è vuoto i controlli su pip/USD sono bypassati, ma quelli guardati da z
        // restano attivi.
        bool pipsOk = double.IsFinite(e.PipsOpen);
        bool usdOk = double.IsFinite(e.PnlOpenUsd);

        // Kill-switch con posizione aperta: chiudi il basket.
        if (ctx.KillSwitched)
        {
            return Exit(e, ["kill_switch"], "kill-switch: chiudo il basket");
        }

        if (ctx.EquityStopped)
        {
            return Exit(e, ["equity_stop"], "equity stop: chiudo il basket");
        }

        // Stop di perdita massima per basket: soglia in USD fissata all'ingresso;
        // l'uguaglianza esatta conta come stop.
        if (usdOk && e.PnlOpenUsd <= -pos.MaxLossUsd)
        {
            return Exit(e, ["stop_max_loss"],
                F($"perdita netta {e.PnlOpenUsd:F2} USD oltre il massimo per basket {pos.MaxLossUsd:F2} USD ({_cfg.MaxLossPerBasketPct:0.##} % dell'equity all'ingresso)"));
        }

        // Anomalia di spread per-leg: 3 barre consecutive
        double medA = ctx.A.SpreadMedianPips24h();
        double medB = ctx.B.SpreadMedianPips24h();
        // && binds tighter than ||, so each leg is tested with its own median, and a leg with a
        // NaN median cannot trigger the anomaly.
        bool anomaly = double.IsFinite(medA) && e.SpreadPipsA > _cfg.SpreadAnomalyMultiple * medA
                    || double.IsFinite(medB) && e.SpreadPipsB > _cfg.SpreadAnomalyMultiple * medB;
        if (ctx.IsBarClose)
        {
            // Counted only on closed bars. A single normal bar resets the count, so three
            // anomalous bars in a row are needed.
            pos.BarsWithSpreadAnomaly = anomaly ? pos.BarsWithSpreadAnomaly + 1 : 0;
            if (pos.BarsWithSpreadAnomaly >= 3)
            {
                return Exit(e, ["spread_anomaly"],
                    F($"spread anomalo da {pos.BarsWithSpreadAnomaly} barre (A {e.SpreadPipsA:F1} / mediana {medA:F1}, B {e.SpreadPipsB:F1} / mediana {medB:F1}): chiusura forzata"));
            }
        }

        // --- Uscite (priorità: TP → convergenza → stop → time → averaging) ---
        bool tpHit = pipsOk && e.PipsOpen >= tp;
        // Convergenza: |z| tornata entro zOut.
        bool zConverged = double.IsFinite(e.Z) && Math.Abs(e.Z) <= _cfg.ZOut
            && (pos.BuyCross ? e.Z >= -_cfg.ZOut : e.Z <= _cfg.ZOut);

        // The default mode exits on either take-profit or convergence.
        bool isExit = _cfg.ExitMode switch
        {
            ExitMode.FixedPips => tpHit,
            ExitMode.ZReturn => zConverged,
            _ => tpHit || zConverged
        };

        if (isExit)
        {
            string detail = tpHit
                ? F($"take-profit: {e.PipsOpen:+0.0;-0.0} pip di basket ≥ TP {tp:0.0} (netto {Fmt2(e.PnlOpenUsd)} USD)")
                : F($"convergenza: |z| {Math.Abs(e.Z):0.00} ≤ zOut {_cfg.ZOut:0.00} ({e.PipsOpen:+0.0;-0.0} pip, netto {Fmt2(e.PnlOpenUsd)} USD)");
            return Exit(e, [tpHit ? "tp_pips" : "tp_z"], detail);
        }

        // Stop di basket su z
        double zStop = double.IsFinite(pos.ZStop) && pos.ZStop > 0 ? pos.ZStop : _preset.ZStop;
        if (double.IsFinite(e.Z))
        {
            // Only the adverse side stops. Example: long cross with zStop 3.5 stops at z −3.6 but
            // not at +3.6.
            bool stopZ = pos.BuyCross ? e.Z <= -zStop : e.Z >= zStop;
            if (stopZ)
            {
                return Exit(e, ["stop_z"],
                    F($"stop di basket: z {e.Z:+0.00;-0.00} oltre ±{zStop:0.00} ({e.PipsOpen:+0.0;-0.0} pip, netto {Fmt2(e.PnlOpenUsd)} USD)"));
            }
        }

        // Price-driven exits above run intrabar. Time, correlation and averaging wait for the bar
        // close.
        if (!ctx.IsBarClose)
        {
            return Hold(e, F($"IN POSIZIONE — {e.PipsOpen:+0.0;-0.0} pip, netto {Fmt2(e.PnlOpenUsd)} USD, z {e.Z:+0.00;-0.00}"));
        }

        // Uscite a chiusura di barra: time-stop e rottura di correlazione. Lo stop di basket
        // resta PRIMA di queste uscite; dopo c'è il ramo averaging.
        if (pos.BarsHeld >= _cfg.MaxHoldingBars)
        {
            return Exit(e, ["time_stop"],
                F($"time-stop: {pos.BarsHeld} barre ≥ {_cfg.MaxHoldingBars} ({e.PipsOpen:+0.0;-0.0} pip, netto {Fmt2(e.PnlOpenUsd)} USD)"));
        }
        // Example: RhoBreakBars 3 exits on the third consecutive closed bar with |ρ_20| below
        // RhoBreak. A NaN correlation resets the count.
        if (double.IsFinite(e.RhoShort) && Math.Abs(e.RhoShort) < _cfg.RhoBreak)
        {
            if (++pos.BarsWithBrokenCorrelation >= _cfg.RhoBreakBars)
            {
                return Exit(e, ["rho_break"],
                    F($"correlazione rotta: |ρ_20| {Math.Abs(e.RhoShort):0.00} < {_cfg.RhoBreak:0.00} per {pos.BarsWithBrokenCorrelation} barre"));
            }
        }
        else pos.BarsWithBrokenCorrelation = 0;

        // --- Aggiunte con moltiplicatore esplicito ---
        // Lotto dell'aggiunta i = lotto della posizione × moltiplicatore^(i+1).
        int maxAdds = pos.MaxAdds >= 0 ? pos.MaxAdds : _preset.MaxAdds;

        int gridMaxAdds = _cfg.AveragingMode switch
        {
            AveragingMode.Off => 0,
            AveragingMode.AddOnce => Math.Min(1, maxAdds),
            _ => maxAdds
        };

        // The step is measured in |z| from the last add, so only a further move away from zero
        // triggers. Example: LastAddZ 2.1, step 0.5, z −2.7 gives 0.6 ≥ 0.5. The add also needs
        // |z| below the stop and no entry or daily-loss block.
        bool gridTrigger = gridMaxAdds > 0
            && pos.Adds < gridMaxAdds
            && double.IsFinite(e.Z)
            && Math.Abs(e.Z) - Math.Abs(pos.LastAddZ) >= _cfg.GridStepZ
            && Math.Abs(e.Z) < zStop                 // prima dello stop
            && ctx.EntriesBlockedReason is null
            && !ctx.DailyLossHit;

        if (gridTrigger)
        {
            // Example: multiplier 1.5 scales the first add by 1.5 and the second by 2.25. Units
            // are rounded to two decimals.
            double scale = Math.Pow(_cfg.LotMultiplier, pos.Adds + 1);
            var addSz = new SizingResult(
                true,
                Math.Round(pos.A.Units * scale, 2),
                Math.Round(pos.B.Units * scale, 2),
                0d, 0d, 0d, 0d,
                F($"aggiunta {pos.Adds + 1}/{gridMaxAdds}: |z| cresciuto di {Math.Abs(e.Z) - Math.Abs(pos.LastAddZ):0.00} ≥ {_cfg.GridStepZ:0.00}, moltiplicatore {scale:0.00}"));
            // The add keeps the position's direction. Adds and LastAddZ are only read in this
            // method, never advanced.
            return new BasketDecision(DecisionKind.Add, pos.BuyCross, addSz, ["add"], addSz.Reason, e, null);
        }

        return Hold(e, F($"IN POSIZIONE — {e.PipsOpen:+0.0;-0.0} pip, netto {Fmt2(e.PnlOpenUsd)} USD, z {e.Z:+0.00;-0.00} (entrata {pos.EntryZ:+0.00;-0.00}), {pos.BarsHeld}/{_cfg.MaxHoldingBars} barre"));
    }

    // ============================================================ helper

    private static BasketDecision Skip(BasketEvaluation e, IReadOnlyList<string> codes, string why, CostGateResult? cost = null) =>
        new(DecisionKind.Skip, false, null, codes, why, e, cost);

    private static BasketDecision Exit(BasketEvaluation e, IReadOnlyList<string> codes, string why) =>
        new(DecisionKind.Exit, false, null, codes, why, e, null);

    private static BasketDecision Hold(BasketEvaluation e, string why) =>
        new(DecisionKind.Hold, false, null, ["hold"], why, e, null);

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in every reason text, whatever the
    /// host locale.
    /// </summary>
    private static string F(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Non-finite values print as n/d instead of NaN or Infinity.
    /// </summary>
    private static string Fmt(double v) => double.IsFinite(v) ? v.ToString("0", CultureInfo.InvariantCulture) : "n/d";

    /// <summary>
    /// Signed two-decimal format, with zero written as 0.00 without a sign.
    /// </summary>
    private static string Fmt2(double v) => double.IsFinite(v) ? v.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) : "n/d";

    // TP in pip: dal preset, oppure multiplo dell'ATR della gamba A se la modalità lo
    // richiede e l'ATR è disponibile.
    private double TpPips(BasketEvaluation e)
    {
        // Example: TpAtrMultiple 1.5 with ATR 12 pips gives 18 pips, and a result below 1 pip is
        // raised to 1. This only feeds the entry cost gate; open positions use their own TpPips.
        if (_cfg.TpMode != TpMode.AtrMultiple || !double.IsFinite(e.AtrPipsA))
        {
            return _preset.TpPips;
        }

        return Math.Max(1.0, _cfg.TpAtrMultiple * e.AtrPipsA);
    }

    /// <summary>
    /// A mutable reference type, so an anchor fetched from the dictionary can be aged in place.
    /// </summary>
    private sealed class Anchor
    {
        public double PriceA;
        public double PriceB;
        public int BarsSince;
    }
}
