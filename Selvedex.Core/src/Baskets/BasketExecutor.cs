/*
 * Opens a two-leg hedged basket by sending leg A, then resizing leg B, checking margin and sending
 * it. If a leg fails after the other has filled, the filled leg is closed at once. Each order and
 * each close gets a TrackedOrder that is registered before it goes out and updated as broker
 * answers arrive. SendAsync polls until a deadline, and CloseLegAsync retries with a doubling wait
 * and then checks the open-position list. When a leg ends without an outcome, the PendingEntry
 * plan is returned, so the caller can finish later through ResumeAfterAAsync or
 * CompleteAfterBAsync. Additions and full exits reuse the same send and close helpers and report
 * slippage in pips and the pnl.
 */
namespace Selvedex.Core.Baskets;

using System.Globalization;

using Selvedex.Core.Broker;

/// <summary>
/// Opens and closes a basket: always two legs, perfectly hedged. The legs are
/// sent one after the other, and if the second one fails the first is closed at once
/// with <c>leg_risk_unwind</c>. Leaving the second leg dangling after the first has
/// been filled would mean <b>sitting in the market with a leg that goes nowhere</b>.
/// </summary>
public sealed class BasketExecutor(IBroker broker, BasketStrategyConfig config, Func<string, double?> mid, Action<string>? log, OrderTracker? tracker = null, string mode = "")
{
    /// <summary>
    /// Broker, config and the price function are required and throw at construction; the other
    /// dependencies are optional.
    /// </summary>
    private readonly IBroker _broker = broker ?? throw new ArgumentNullException(nameof(broker));
    private readonly BasketStrategyConfig _cfg = config ?? throw new ArgumentNullException(nameof(config));
    private readonly Func<string, double?> _mid = mid ?? throw new ArgumentNullException(nameof(mid));
    /// <summary>
    /// A missing log becomes a no-op delegate, so every later _log.Invoke runs without a null
    /// check.
    /// </summary>
    private readonly Action<string> _log = log ?? (_ => { });
    /// <summary>
    /// Optional: when it is null, Apply and ApplyClose write outcomes straight onto the
    /// TrackedOrder instead of going through a registry.
    /// </summary>
    private readonly OrderTracker? _tracker = tracker;
    /// <summary>
    /// Stamped on every TrackedOrder this class builds; null is turned into an empty string.
    /// </summary>
    private readonly string _mode = mode ?? string.Empty;

    /// <summary>Opens a basket with the basket id carried by the context.</summary>
    public Task<EntryOutcome> OpenAsync(BasketContext ctx, BasketDecision decision, BasketPreset preset, CancellationToken ct)
        => OpenAsync(ctx, decision, preset, ctx?.BasketId ?? string.Empty, ct);

    /// <summary>
    /// Opens a basket on an id made up beforehand (<paramref name="basketId"/>).
    /// If a leg comes back without an outcome, the plan is returned in the outcome so that
    /// the entry can be resumed with <see cref="ResumeAfterAAsync"/> or <see cref="CompleteAfterBAsync"/>.
    /// </summary>
    public async Task<EntryOutcome> OpenAsync(BasketContext ctx, BasketDecision decision, BasketPreset preset, string basketId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(decision);
        ArgumentNullException.ThrowIfNull(preset);

        // Only an Enter decision whose sizing is Ok goes on. Anything else returns a not-opened
        // outcome with zero slippage and zero elapsed time, and no order is sent.
        if (decision.Kind != DecisionKind.Enter || decision.Sizing is not { Ok: true } sizing)
        {
            return new EntryOutcome(false, null, false, "nessuna decisione di ingresso", 0, 0, 0);
        }

        // Monotonic milliseconds: every outcome reports its elapsed time as TickCount64 minus this
        // value.
        var started = Environment.TickCount64;
        (bool buyA, bool buyB) = ctx.Cross.Legs(decision.BuyCross);

        // the reference price is the side of the book the order trades against
        double quoteA = buyA ? ctx.A.Quote.Ask : ctx.A.Quote.Bid;

        // the tp and the absolute cap stored on the position: computed once, never again
        double tpPips = _cfg.TpMode == TpMode.AtrMultiple && double.IsFinite(decision.Evaluation.AtrPipsA)
            ? Math.Max(1, _cfg.TpAtrMultiple * decision.Evaluation.AtrPipsA)
            : preset.TpPips;
        // Cap as a share of equity, for example equity 10,000 at 2% gives 200 USD. The tp above
        // uses the ATR multiple only when ATR is finite, with a floor of 1 pip: multiple 1.5 on
        // ATR 8 gives 12 pips, otherwise the preset value is used.
        double maxLossUsd = ctx.Equity * _cfg.MaxLossPerBasketPct / 100.0;

        // The plan holds everything needed to finish the entry later. LegA, ClientRefA and
        // ClientRefB are filled in as the legs progress, and Complete copies the fields into the
        // BasketPosition.
        var plan = new PendingEntry
        {
            BasketId = basketId,
            BuyCross = decision.BuyCross,
            EntryZ = decision.Evaluation.Z,
            UnitsA = sizing.UnitsA,
            UnitsB = sizing.UnitsB,
            TpPips = tpPips,
            MaxLossUsd = maxLossUsd,
            ZStop = preset.ZStop,
            MaxAdds = preset.MaxAdds,
            Preset = preset.Label,
            EntryCostPips = decision.Cost?.CostPips ?? double.NaN,
            EquityAtEntry = ctx.Equity,
            Motivazione = decision.Motivazione,
            DecidedUtc = ctx.TimeUtc,
            // the reference prices of the two legs, to compute the operational slippage
            QuoteA = quoteA,

            QuoteB = buyB ? ctx.B.Quote.Ask : ctx.B.Quote.Bid,
        };

        // Request picks the leverage, computes the stop and creates a fresh GUID client ref.
        var reqA = Request(ctx.A, buyA, plan.UnitsA, quoteA, decision.Motivazione);
        // Kept on the plan so that a resumed entry can attach the same client ref to leg A.
        plan.ClientRefA = reqA.ClientRef;
        // The track is registered with the tracker inside Track, before the order is sent, so an
        // order with no outcome still leaves a record.
        var trackA = Track(reqA, ctx.Name, basketId, OrderLeg.A, quoteA, decision.Motivazione);

        // Returns once the venue gives a final answer, or once LegTimeoutSec has passed with the
        // order still pending.
        OrderOutcome legA = await SendAsync(reqA, trackA, ct).ConfigureAwait(false);

        // an order that did not complete is not a cancelled one: it stays in the registry
        // as in progress and the plan goes back to the caller, which waits for its outcome.
        if (legA.Pending)
        {
            // Pending is handled before Filled, so an order without an outcome never counts as a
            // simple failure.
            _log.Invoke($"[{ctx.Name}] gamba A ({ctx.A.Symbol}) senza esito dopo {_cfg.LegTimeoutSec} s: resta nel registro degli ordini, il basket aspetta ({Describe(legA)})");
            return new EntryOutcome(false, null, false,
                "gamba A (" + ctx.A.Symbol + ") in attesa di esito: " + Describe(legA), 0, 0,
                Environment.TickCount64 - started)
            { PendingLeg = PendingLeg.A, Pending = plan, PendingOrder = trackA };
        }

        // Not filled and not pending: nothing was opened, so there is nothing to unwind and only
        // the reason is reported.
        if (!legA.Filled)
        {
            return new EntryOutcome(false, null, false, "gamba A (" + ctx.A.Symbol + ") non eseguita: " + Describe(legA), 0, 0, Environment.TickCount64 - started);
        }

        // The stop recorded on the leg is the rate that was requested, or 0 when the request
        // carried none.
        plan.LegA = LegFrom(ctx.A, buyA, legA, plan.UnitsA, quoteA, reqA.ClientRef, reqA.StopLossRate ?? 0);

        // started is passed through, so the elapsed time covers both legs.
        return await SendLegBAsync(ctx, plan, started, ct).ConfigureAwait(false);
    }

    // ============================================================ passo per passo
    //
    // resumes an entry one leg at a time, once the outcome of a leg
    // that was left pending is known.

    /// <summary>Sends leg B when leg A is open.</summary>
    public Task<EntryOutcome> ResumeAfterAAsync(BasketContext ctx, PendingEntry plan, OrderOutcome legAOutcome, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(legAOutcome);

        // Only the direction of A is needed here; B's direction is worked out again in
        // SendLegBAsync.
        bool buyA = ctx.Cross.Legs(plan.BuyCross).BuyA;
        // Units and price fall back to the plan's request and quote when the outcome lacks them;
        // the stop is recorded as 0.
        plan.LegA = LegFrom(ctx.A, buyA, legAOutcome, plan.UnitsA, plan.QuoteA, plan.ClientRefA, 0);
        // The clock restarts here, so the elapsed time counts from leg B onwards.
        return SendLegBAsync(ctx, plan, Environment.TickCount64, ct);
    }

    /// <summary>
    /// Completes the entry when leg B comes back: there is both leg A (<c>plan.LegA</c>)
    /// and leg B (<paramref name="legBOutcome"/>). If leg B was not done, it closes leg A
    /// (<c>leg_risk_unwind</c>); otherwise it builds the basket.
    /// </summary>
    public async Task<EntryOutcome> CompleteAfterBAsync(BasketContext ctx, PendingEntry plan, OrderOutcome legBOutcome, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(legBOutcome);

        var legA = plan.LegA;
        // LegA is set only once leg A has filled; without it there is no leg to pair or to unwind.
        if (legA is null)
        {
            return new EntryOutcome(false, null, false, "gamba A non registrata nel piano: impossibile completare", 0, 0, 0);
        }

        bool buyB = ctx.Cross.Legs(plan.BuyCross).BuyB;
        // Any outcome that is not reported as filled leads to closing leg A.
        if (!legBOutcome.Filled)
        {
            return await UnwindAAsync(ctx, plan, legA, "gamba B non eseguita: " + Describe(legBOutcome), Environment.TickCount64, ct).ConfigureAwait(false);
        }

        // Uses the B quote and client ref stored on the plan when leg B was sent; the elapsed time
        // is counted from this call.
        return Complete(ctx, plan, legA, legBOutcome, buyB, plan.QuoteB, plan.ClientRefB, Environment.TickCount64);
    }

    /// <summary>
    /// Opens leg B of a basket whose leg A is already on the broker. It checks the
    /// margin, and if leg B comes back without an outcome it signals this to the caller
    /// (<see cref="EntryOutcome.Pending"/>).
    /// If leg B comes back filled, it completes the basket; otherwise it closes leg A
    /// with <c>leg_risk_unwind</c>.
    /// </summary>
    private async Task<EntryOutcome> SendLegBAsync(BasketContext ctx, PendingEntry plan, long t0, CancellationToken ct)
    {
        var legA = plan.LegA!;                                       // always set before entering here
        var (buyA, buyB) = ctx.Cross.Legs(plan.BuyCross);

        // leg A may have been filled for fewer units than requested: leg B is scaled
        // down in proportion, so that the pair stays hedged. If the account margin is
        // not enough for leg B, the basket does not open and leg A is closed again.
        double quoteB = buyB ? ctx.B.Quote.Ask : ctx.B.Quote.Bid;
        // Example: requested A 10,000 and B 12,000, A filled for 6,000 (below 9,900), so B =
        // 12,000 × 6,000 / 10,000 = 7,200. A fill within 1% of the request, or zero units, leaves
        // B unchanged.
        var unitsB = plan.UnitsB;
        if (plan.UnitsA > 0 && legA.Units > 0 && legA.Units < plan.UnitsA * 0.99)
        {
            unitsB = Math.Round(plan.UnitsB * legA.Units / plan.UnitsA, 2);
            _log.Invoke($"[{ctx.Name}] la gamba A è stata eseguita per {legA.Units.ToString("0.##", CultureInfo.InvariantCulture)} unità su {plan.UnitsA.ToString("0.##", CultureInfo.InvariantCulture)} richieste: la gamba B scende a {unitsB.ToString("0.##", CultureInfo.InvariantCulture)}");
        }

        // Margin is the USD notional of B divided by the chosen leverage, with at least 1: a
        // notional of 50,000 at leverage 30 needs about 1,667.
        double requiredMargin = PipMath.NotionalUsd(ctx.B.Symbol, unitsB, quoteB, _mid) / Math.Max(1, ChooseLeverage(ctx.B.Instrument, _cfg.OrderLeverage));
        // A non-finite or non-positive estimate skips the margin check, and leg B is sent anyway.
        if (double.IsFinite(requiredMargin) && requiredMargin > 0)
        {
            // If the account read fails, now stays null and the check below is skipped rather than
            // blocking leg B.
            AccountSnapshot? now = null;
            try { now = await _broker.GetAccountAsync(ct).ConfigureAwait(false); }
            catch (BrokerException ex) { _log.Invoke($"[{ctx.Name}] conto non letto prima della gamba B ({ex.Message}): procedo con l'ultimo disponibile noto"); }

            // The buffer scales the need: 1,667 × 1.5 = 2,500, so with 2,000 available leg A is
            // closed and B is never sent.
            if (now is not null && now.Available < requiredMargin * _cfg.Risk.BufferFactor)
            {
                var why = "margine insufficiente per la gamba B: disponibile " +
                          now.Available.ToString("F0", CultureInfo.InvariantCulture) + " USD, servono " +
                          (requiredMargin * _cfg.Risk.BufferFactor).ToString("F0", CultureInfo.InvariantCulture) +
                          " (" + requiredMargin.ToString("F0", CultureInfo.InvariantCulture) + " × " +
                          _cfg.Risk.BufferFactor.ToString("0.00", CultureInfo.InvariantCulture) + ")";
                _log.Invoke($"[{ctx.Name}] {why}: chiudo subito la gamba A (leg_risk_unwind)");
                return await UnwindAAsync(ctx, plan, legA, why, t0, ct).ConfigureAwait(false);
            }
        }

        // B is sent with the possibly reduced units and the quote read now, not the plan's stored
        // QuoteB.
        var reqB = Request(ctx.B, buyB, unitsB, quoteB, plan.Motivazione);
        // Stored before sending, so CompleteAfterBAsync can build leg B with this ref if the
        // outcome arrives later.
        plan.ClientRefB = reqB.ClientRef;
        var trackB = Track(reqB, ctx.Name, plan.BasketId, OrderLeg.B, quoteB, plan.Motivazione);

        OrderOutcome legB = await SendAsync(reqB, trackB, ct).ConfigureAwait(false);

        // if the order of the second leg has no outcome, the basket is NOT cut down to
        // one leg: the order stays in the registry and the plan goes back to the caller.
        if (legB.Pending)
        {
            // Leg A stays open at the broker. Its entry slippage is reported, while B's slippage
            // stays 0.
            _log.Invoke($"[{ctx.Name}] gamba B ({ctx.B.Symbol}) senza esito dopo {_cfg.LegTimeoutSec} s: resta nel registro, il basket aspetta con la gamba A aperta ({Describe(legB)})");
            return new EntryOutcome(false, null, false,
                "gamba B (" + ctx.B.Symbol + ") in attesa di esito: " + Describe(legB),
                SlipPips(ctx.A, legA.IsBuy, plan.QuoteA, legA.EntryPrice), 0,
                Environment.TickCount64 - t0)
            { PendingLeg = PendingLeg.B, Pending = plan, PendingOrder = trackB };
        }

        // A rejected or unknown-failed leg B leaves a naked leg A, which is closed straight away.
        if (!legB.Filled)
        {
            _log.Invoke($"[{ctx.Name}] gamba B ({ctx.B.Symbol}) non eseguita ({Describe(legB)}): chiudo subito la gamba A (leg_risk_unwind)");
            return await UnwindAAsync(ctx, plan, legA, "gamba B non eseguita: " + Describe(legB), t0, ct).ConfigureAwait(false);
        }

        // B's slippage is measured against the quote read just before sending it.
        return Complete(ctx, plan, legA, legB, buyB, quoteB, reqB.ClientRef, t0);
    }

    /// <summary>
    /// Closes leg A after leg B was not done (<c>leg_risk_unwind</c>) and returns the
    /// outcome of the failed entry, with the real closing of that leg if there is one.
    /// </summary>
    private async Task<EntryOutcome> UnwindAAsync(BasketContext ctx, PendingEntry plan, BasketLeg legA, string why, long t0, CancellationToken ct)
    {
        // With no explicit position id, the close track carries leg A's own position id and units.
        CloseOutcome close = await CloseLegAsync(legA.PositionId, legA.InstrumentId,
            TrackClose(legA, ctx.Name, plan.BasketId, OrderLeg.Unwind, "leg_risk_unwind: " + why), ct).ConfigureAwait(false);
        // The text says whether leg A really closed, and adds the broker's error when it did not.
        string error = why + "; gamba A " + (close.Closed ? "richiusa" : "NON richiusa: " + close.Error);
        // The third argument is true only when leg A was closed. A's entry slippage is still
        // reported, although no basket was opened.
        return new EntryOutcome(false, null, close.Closed, error, SlipPips(ctx.A, legA.IsBuy, plan.QuoteA, legA.EntryPrice), 0, Environment.TickCount64 - t0)
        {
            UnwindClose = close,
            UnwoundLeg = legA,
        };
    }

    /// <summary>
    /// Closes a single leg of a pair position with the given reason.
    /// </summary>
    public Task<CloseOutcome> UnwindLegAsync(BasketLeg leg, string basket, string basketId, string reason, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(leg);
        // Same retry and verification path as every other close, tracked as an Unwind order.
        return CloseLegAsync(leg.PositionId, leg.InstrumentId, TrackClose(leg, basket, basketId, OrderLeg.Unwind, reason), ct);
    }

    /// <summary>
    /// Closes a single position identified on the broker.
    /// </summary>
    public Task<CloseOutcome> ClosePositionAsync(BrokerPosition position, string symbol, string basket, string reason, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(position);
        // Close track for a bare broker position: the opposite side, its full units, its current
        // rate as the reference, and no basket id.
        var track = new TrackedOrder
        {
            ClientRef = Guid.NewGuid().ToString("D"),
            Symbol = symbol,
            InstrumentId = position.InstrumentId,
            IsBuy = !position.IsBuy,
            RequestedUnits = position.Units,
            RequestedPrice = position.CurrentRate,
            Basket = basket,
            Leg = OrderLeg.Unwind,
            SentUtc = DateTime.UtcNow,
            Mode = _mode,
            Motivazione = reason,
            PositionId = position.PositionId,
        };
        return CloseLegAsync(position.PositionId, position.InstrumentId, track, ct);
    }

    private EntryOutcome Complete(BasketContext ctx, PendingEntry plan, BasketLeg legA, OrderOutcome b, bool buyB, double quoteB, string clientRefB, long t0)
    {
        // Leg B is built with no stop recorded. Plan units and the given quote are used only when
        // the fill lacks them.
        var legB = LegFrom(ctx.B, buyB, b, plan.UnitsB, quoteB, clientRefB, 0);
        // LastAddZ starts at the entry z, so the first addition is measured from entry.
        var position = new BasketPosition
        {
            BasketId = plan.BasketId, Name = ctx.Name, BuyCross = plan.BuyCross,
            A = legA, B = legB,
            OpenedUtc = plan.DecidedUtc, EntryZ = plan.EntryZ, LastAddZ = plan.EntryZ,
            EntryCostPips = plan.EntryCostPips, TpPips = plan.TpPips, MaxLossUsd = plan.MaxLossUsd,
            ZStop = plan.ZStop, MaxAdds = plan.MaxAdds, Preset = plan.Preset,
            EquityAtEntry = plan.EquityAtEntry, EntryMotivazione = plan.Motivazione,
        };
        return new EntryOutcome(true, position, false, string.Empty,
            SlipPips(ctx.A, legA.IsBuy, plan.QuoteA, legA.EntryPrice),
            SlipPips(ctx.B, buyB, quoteB, legB.EntryPrice),
            Environment.TickCount64 - t0);
    }

    /// <summary>
    /// Zero units, a zero fill rate or a default time in the outcome fall back to the requested
    /// units, the quote and the current time.
    /// </summary>
    private static BasketLeg LegFrom(SymbolSeries s, bool isBuy, OrderOutcome o, double requestedUnits, double quote, string clientRef, double stop) => new()
    {
        Symbol = s.Symbol,
        InstrumentId = s.Instrument.Id,
        IsBuy = isBuy,
        Units = o.Units > 0 ? o.Units : requestedUnits,
        EntryPrice = o.FillRate > 0 ? o.FillRate : quote,
        PositionId = o.PositionId,
        ClientRef = clientRef,
        OpenedUtc = o.TimeUtc == default ? DateTime.UtcNow : o.TimeUtc,
        EntryFeesUsd = o.Fees,
        StopLossRate = stop,
    };

    /// <summary>
    /// Adds two parallel fractions (one per leg) to the position and moves
    /// <c>LastAddZ</c> to the z of the decision. If leg B is not done it closes the
    /// addition on leg A at once and reports the outcome.
    /// </summary>
    public async Task<EntryOutcome> AddAsync(BasketContext ctx, BasketDecision decision, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(decision);
        BasketPosition? p = ctx.Position;
        // Needs an open position plus an Add decision with Ok sizing; otherwise nothing is sent.
        if (p is null || decision.Kind != DecisionKind.Add || decision.Sizing is not { Ok: true } sizing)
        {
            return new EntryOutcome(false, null, false, "nessuna decisione di aggiunta", 0, 0, 0);
        }

        var started = Environment.TickCount64;
        // Additions go in the same direction as the existing legs, so buys price at the ask and
        // sells at the bid.
        double quoteA = p.A.IsBuy ? ctx.A.Quote.Ask : ctx.A.Quote.Bid;
        double quoteB = p.B.IsBuy ? ctx.B.Quote.Ask : ctx.B.Quote.Bid;

        var reqA = Request(ctx.A, p.A.IsBuy, sizing.UnitsA, quoteA, decision.Motivazione);
        var trackA = Track(reqA, ctx.Name, p.BasketId, OrderLeg.Add, quoteA, decision.Motivazione);
        OrderOutcome a = await SendAsync(reqA, trackA, ct).ConfigureAwait(false);
        // A pending or failed add on A leaves the position untouched and returns it unchanged.
        if (!a.Filled)
        {
            return new EntryOutcome(false, p, false, "aggiunta su A non eseguita: " + Describe(a), 0, 0, Environment.TickCount64 - started);
        }

        var reqB = Request(ctx.B, p.B.IsBuy, sizing.UnitsB, quoteB, decision.Motivazione);
        var trackB = Track(reqB, ctx.Name, p.BasketId, OrderLeg.Add, quoteB, decision.Motivazione);
        OrderOutcome b = await SendAsync(reqB, trackB, ct).ConfigureAwait(false);
        if (!b.Filled)
        {
            _log.Invoke($"[{ctx.Name}] aggiunta su B non eseguita ({Describe(b)}): richiudo l'aggiunta su A (leg_risk_unwind)");
            // The close track is built by hand because the added fraction is not yet part of p.A,
            // so TrackClose's leg-based defaults do not fit it.
            var unwind = new TrackedOrder
            {
                ClientRef = Guid.NewGuid().ToString("D"),
                Symbol = ctx.A.Symbol,
                InstrumentId = ctx.A.Instrument.Id,
                IsBuy = !p.A.IsBuy,
                RequestedUnits = a.Units > 0 ? a.Units : sizing.UnitsA,
                RequestedPrice = quoteA,
                Basket = ctx.Name,
                BasketId = p.BasketId,
                Leg = OrderLeg.Unwind,
                SentUtc = DateTime.UtcNow,
                Mode = _mode,
                Motivazione = "leg_risk_unwind dell'aggiunta",
                PositionId = a.PositionId,
            };
            // Closes only the position opened by this addition, identified by a.PositionId.
            CloseOutcome close = await CloseLegAsync(a.PositionId, ctx.A.Instrument.Id, unwind, ct).ConfigureAwait(false);
            // Describes the added fraction that was unwound, so the caller can account for its
            // entry and fees.
            var unwound = new BasketLeg
            {
                Symbol = ctx.A.Symbol, InstrumentId = ctx.A.Instrument.Id, IsBuy = p.A.IsBuy,
                Units = a.Units > 0 ? a.Units : sizing.UnitsA,
                EntryPrice = a.FillRate > 0 ? a.FillRate : quoteA,
                PositionId = a.PositionId, ClientRef = reqA.ClientRef,
                OpenedUtc = a.TimeUtc == default ? DateTime.UtcNow : a.TimeUtc,
                EntryFeesUsd = a.Fees,
            };
            return new EntryOutcome(false, p, close.Closed, "aggiunta su B non eseguita: " + Describe(b), 0, 0, Environment.TickCount64 - started)
            {
                UnwindClose = close,
                UnwoundLeg = unwound,
            };
        }

        // The merge happens only after both additions have filled, so the two legs grow together.
        Merge(p.A, a, sizing.UnitsA, quoteA, reqA.ClientRef);
        Merge(p.B, b, sizing.UnitsB, quoteB, reqB.ClientRef);
        // The add counter and the reference z move only on a complete addition.
        p.Adds++;
        p.LastAddZ = decision.Evaluation.Z;
        // Slippage is measured against the raw fill rates; a missing rate makes SlipPips return 0.
        return new EntryOutcome(true, p, false, string.Empty,
            SlipPips(ctx.A, p.A.IsBuy, quoteA, a.FillRate),
            SlipPips(ctx.B, p.B.IsBuy, quoteB, b.FillRate),
            Environment.TickCount64 - started);
    }

    private static void Merge(BasketLeg leg, OrderOutcome fill, double requestedUnits, double quote, string clientRef)
    {
        // Missing fill data falls back to the requested units and the quote, as in LegFrom.
        double units = fill.Units > 0 ? fill.Units : requestedUnits;
        double price = fill.FillRate > 0 ? fill.FillRate : quote;
        // Read before the new fraction is appended, so the weighting uses the size held before
        // this add.
        double oldUnits = leg.TotalUnits;
        leg.Adds.Add((fill.PositionId, units, price, clientRef));
        // Size-weighted average: 10,000 at 1.1000 plus 5,000 at 1.0970 gives (11,000 + 5,485) /
        // 15,000 = 1.0990.
        leg.EntryPrice = (leg.EntryPrice * oldUnits + price * units) / (oldUnits + units);
        leg.EntryFeesUsd += fill.Fees;
    }

    /// <summary>
    /// Closes both legs (main and adds) and computes the result in USD and in pips.
    /// The positions that could not be closed are listed in the outcome, and the basket
    /// counts as closed only when both legs are flat.
    /// </summary>
    public async Task<ExitOutcome> CloseAsync(BasketContext ctx, BasketPosition p, string reason, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(p);

        // the operational slippage of the exit is computed against the quote at the moment
        // of closing, like that of the entry: a leg that goes BUY at the exit closes by
        // selling, i.e. at the bid.
        double quoteA = p.A.IsBuy ? ctx.A.Quote.Bid : ctx.A.Quote.Ask;
        double quoteB = p.B.IsBuy ? ctx.B.Quote.Bid : ctx.B.Quote.Ask;

        // Collects the position ids, from either leg, that stayed open after all retries.
        var stuck = new List<long>();
        var closes = new List<CloseOutcome>();       // one per actual closing trade (one per adds fraction)
        // The exit time is taken before the closes start, not after they finish.
        DateTime closedUtc = DateTime.UtcNow;
        (double priceA, double pnlA, bool okA) = await CloseLegAllAsync(p.A, ctx.A.Instrument.Id, ctx.Name, p.BasketId, reason, stuck, closes, ct).ConfigureAwait(false);
        (double priceB, double pnlB, bool okB) = await CloseLegAllAsync(p.B, ctx.B.Instrument.Id, ctx.Name, p.BasketId, reason, stuck, closes, ct).ConfigureAwait(false);

        // A price of 0 means no close reported a rate, so the quote read before closing is used
        // instead.
        double exitA = priceA > 0 ? priceA : quoteA;
        double exitB = priceB > 0 ? priceB : quoteB;

        // `pnlUsd` always has a value for the registry (estimate if the broker did not
        // report it); `pnlFinal` distinguishes the real result from the estimated one.
        double estimated = p.NetPnlUsd(exitA, exitB, _mid);
        // One NaN from any close makes the sum non-finite, so the estimate is used and PnlFinal is
        // false.
        bool pnlFinal = okA && okB && double.IsFinite(pnlA) && double.IsFinite(pnlB);
        double totalPnl = pnlFinal ? pnlA + pnlB : estimated;
        // Pips are computed from the exit prices chosen above, whether real or taken from the
        // quote.
        double pips = p.PipsTotal(exitA, exitB, ctx.A.Instrument.Pip, ctx.B.Instrument.Pip);

        // `Done` only means both legs are flat; whether the result has been confirmed
        // by the broker is `PnlFinal`.
        bool allClosed = okA && okB;
        // Exit slippage treats each leg in the closing direction, the opposite of the side it was
        // opened on.
        return new ExitOutcome(allClosed, exitA, exitB, totalPnl, pips,
            SlipPips(ctx.A, !p.A.IsBuy, quoteA, exitA),
            SlipPips(ctx.B, !p.B.IsBuy, quoteB, exitB),
            allClosed ? string.Empty : "gambe non chiuse: " + string.Join(", ", stuck), closedUtc, stuck)
        {
            PnlFinal = pnlFinal,
            Closes = closes,
        };
    }

    /// <summary>
    /// Closes the main leg and all the adds opened on it, one after the other, and
    /// summarises: size-weighted average closing price, overall realized pnl
    /// in USD, and whether every fraction is closed. Every close done is added to
    /// <paramref name="closes"/>, every position left open to <paramref name="stuck"/>.
    /// </summary>
    private async Task<(double Price, double Pnl, bool Ok)> CloseLegAllAsync(
        BasketLeg leg, long instrumentId, string basket, string basketId, string reason, List<long> stuck,
        List<CloseOutcome> closes, CancellationToken ct)
    {
        // Running sums for the price weighted by closed units, the units with a known rate, and
        // the realized pnl.
        double weighted = 0, units = 0, pnl = 0;
        bool ok = true;
        // ToList takes a copy of the ids before the awaited closes start.
        foreach (long id in leg.AllPositionIds.ToList())
        {
            // Expected units come from the main leg for its own id, otherwise from the matching
            // add.
            double expected = id == leg.PositionId ? leg.Units : leg.Adds.FirstOrDefault(a => a.PositionId == id).Units;
            CloseOutcome c = await CloseLegAsync(id, instrumentId,
                TrackClose(leg, basket, basketId, OrderLeg.Close, reason, id, expected), ct).ConfigureAwait(false);
            if (c.Closed)
            {
                closes.Add(c);
                // Example: 10,000 closed at 1.1010 and 5,000 at 1.1040 give (11,010 + 5,520) /
                // 15,000 = 1.1020. Closes without a rate add to the pnl but not to the price.
                double u = c.Units > 0 ? c.Units : expected;
                if (c.CloseRate > 0) { weighted += c.CloseRate * u; units += u; }
                pnl += c.RealizedPnl;    // NaN if this close did not bring a confirmed pnl
            }
            else { ok = false; stuck.Add(id); }
        }
        // 0 signals to CloseAsync that no rate was reported, so it falls back to the quote.
        double price = units > 0 ? weighted / units : 0;
        return (price, pnl, ok);
    }

    // ============================================================ order and close

    /// <summary>
    /// Closes a position identified by its own id.
    ///
    /// <para>
    /// Up to three attempts. After an attempt that did not close the position, it waits
    /// with a backoff that doubles — 500 ms, then 1 s, 2 s — and then looks the position
    /// up in the broker's list: if it is gone, the close is taken as done. A close that
    /// still has not gone through after the last attempt is returned as not closed.
    /// </para>
    /// </summary>
    private async Task<CloseOutcome> CloseLegAsync(long positionId, long instrumentId, TrackedOrder? track, CancellationToken ct)
    {
        // A null track skips both registration and the later ApplyClose updates.
        if (track is not null)
        {
            // the tracker is told about the order BEFORE it is sent
            _tracker?.Register(track);
        }

        var outcome = new CloseOutcome(false, false, 0, 0, 0, DateTime.UtcNow, double.NaN, "non tentata")
        {
            PositionId = positionId,
        };

        // Three attempts at most; cancellation ends the loop through CloseAsync or Task.Delay.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                outcome = await _broker.CloseAsync(positionId, instrumentId, ct).ConfigureAwait(false);
            }
            catch (BrokerException ex)
            {
                // A broker exception becomes a not-closed outcome with NaN pnl and the message, so
                // the loop carries on as for a refusal.
                outcome = new CloseOutcome(false, false, 0, 0, 0, DateTime.UtcNow, double.NaN, ex.Message);
            }
            // Makes sure the outcome names the position even when the broker left it out.
            if (outcome.PositionId <= 0)
            {
                outcome = outcome with { PositionId = positionId };
            }

            if (outcome.Closed)
            {
                ApplyClose(track, outcome);
                return outcome;
            }

            // whatever the response did, the position may well be gone already: after
            // the backoff the list of open positions is checked, and if the position is
            // no longer there the close is taken as done.
            await Task.Delay(TimeSpan.FromMilliseconds(500 * (1 << attempt)), ct).ConfigureAwait(false);
            try
            {
                // Only absence from the open list counts as closed. Rate and pnl stay those of the
                // last response, so the pnl may be NaN and then not final.
                IReadOnlyList<BrokerPosition> open = await _broker.GetPositionsAsync(ct).ConfigureAwait(false);
                if (open.All(p => p.PositionId != positionId))
                {
                    outcome = outcome with
                    {
                        Closed = true,
                        Rejected = false,
                        TimeUtc = DateTime.UtcNow,
                        Error = string.Empty,
                    };
                    ApplyClose(track, outcome);
                    return outcome;
                }
            }
            catch (BrokerException)
            {
                // even this check failed: next attempt
            }
        }

        // All three attempts failed: the last response is recorded on the track and returned. The
        // waits alone add up to 0.5 + 1 + 2 = 3.5 s.
        ApplyClose(track, outcome);
        return outcome;
    }

    /// <summary>
    /// Registers the venue's answer on the close <em>track</em> — the same
    /// <see cref="TrackedOrder"/> that <see cref="CloseLegAsync"/> sent.
    /// </summary>
    private void ApplyClose(TrackedOrder? track, CloseOutcome c)
    {
        if (track is null)
        {
            return;
        }

        // A close is recast as an OrderOutcome, so the registry handles opens and closes alike.
        // The track's position id wins when it has one, and fees are recorded as 0.
        var outcome = new OrderOutcome(
            c.Closed, c.Rejected, c.OrderId, track.PositionId > 0 ? track.PositionId : c.PositionId,
            c.CloseRate, c.Units, c.TimeUtc,
            0, c.Closed ? "Closed" : c.Rejected ? "Rejected" : "Unknown", c.Error)
        {
            RequestedUnits = track.RequestedUnits,
            Source = "venue",
        };

        // With a tracker the update goes through it; otherwise it is written on the track
        // directly.
        if (_tracker is not null)
        {
            _tracker.Apply(track, outcome, DateTime.UtcNow);
        }
        else
        {
            track.Apply(outcome, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Sends the order and waits for its outcome, updating the track of the order in the
    /// registry (<see cref="OrderTracker"/>) at every step. If the outcome is still pending,
    /// it goes on polling the venue — by order id when known, otherwise by client ref —
    /// until <see cref="BasketStrategyConfig.LegTimeoutSec"/> runs out.
    /// </summary>
    private async Task<OrderOutcome> SendAsync(OrderRequest request, TrackedOrder track, CancellationToken ct)
    {
        // A broker exception is turned into an outcome built by OrderOutcome.Unknown with the
        // requested units and the message, so it follows the same path as a broker answer.
        OrderOutcome first;
        try
        {
            first = await _broker.OpenAsync(request, ct).ConfigureAwait(false);
        }
        catch (BrokerException ex)
        {
            first = OrderOutcome.Unknown(0, request.Units, ex.Message);
        }
        // Every answer is applied to the track, and the value returned is always read back from
        // the track.
        Apply(track, first);
        // A final first answer returns at once, with no polling.
        if (!first.Pending)
        {
            return track.ToOutcome();
        }

        // Wall-clock deadline: with LegTimeoutSec of 10 the loop polls about 14 times at 700 ms
        // intervals.
        DateTime deadline = DateTime.UtcNow.AddSeconds(_cfg.LegTimeoutSec);
        while (DateTime.UtcNow < deadline)
        {
            // The wait comes before each lookup, so the venue gets time to register the order.
            await Task.Delay(700, ct).ConfigureAwait(false);
            try
            {
                // the order id, when the venue gave one, identifies the trade uniquely;
                // otherwise the order is looked up by its client ref.
                OrderOutcome? check = track.OrderId > 0
                    ? await _broker.LookupOrderByIdAsync(track.OrderId, ct).ConfigureAwait(false)
                    : await _broker.LookupOrderAsync(request.ClientRef, ct).ConfigureAwait(false);
                // A null lookup means the venue has no record yet, and polling goes on.
                if (check is not null)
                {
                    Apply(track, check);
                    if (!check.Pending)
                    {
                        return track.ToOutcome();
                    }
                }
            }
            catch (BrokerException)
            {
                // while retrieval fails, it goes on until the deadline: after that the
                // outcome remains unknown (the order may still have landed)
            }
        }

        // An error already given by the broker is kept; only a silent timeout gets this text.
        if (track.Error.Length == 0)
        {
            track.Error = "esito sconosciuto dopo " + _cfg.LegTimeoutSec + " s";
        }
        // Still pending after the deadline, so the caller sees Pending and keeps the plan.
        return track.ToOutcome();
    }

    // ---------------------------------------------------------- registry track

    /// <summary>
    /// Records the outcome against the track of the order, through the tracker when
    /// there is one.
    /// </summary>
    private void Apply(TrackedOrder track, OrderOutcome outcome)
    {
        // The same route as ApplyClose, so the tracker sees every step of an order.
        if (_tracker is not null)
            _tracker.Apply(track, outcome, DateTime.UtcNow);
        else
            track.Apply(outcome, DateTime.UtcNow);
    }

    private TrackedOrder Track(OrderRequest req, string basket, string basketId, OrderLeg leg, double quote, string reason)
    {
        // Copies the request's identity so that lookups by client ref match the track; the reason
        // is cut to 160 characters.
        var track = new TrackedOrder
        {
            ClientRef = req.ClientRef,
            Symbol = req.Symbol,
            InstrumentId = req.InstrumentId,
            IsBuy = req.IsBuy,
            RequestedUnits = req.Units,
            RequestedPrice = quote,
            Basket = basket,
            BasketId = basketId,
            Leg = leg,
            SentUtc = DateTime.UtcNow,
            Mode = _mode,
            Motivazione = reason.Length > 160 ? reason[..160] : reason,
        };
        // Registration happens here, before SendAsync sends the order.
        _tracker?.Register(track);
        return track;
    }

    /// <summary>Track of a close trade: its id is the position to close (or the rest of it).</summary>
    private TrackedOrder TrackClose(BasketLeg leg, string basket, string basketId, OrderLeg kind, string reason, long positionId = 0, double units = 0)
        => new()
        {
            ClientRef = Guid.NewGuid().ToString("D"),
            Symbol = leg.Symbol,
            InstrumentId = leg.InstrumentId,
            IsBuy = !leg.IsBuy,
            RequestedUnits = units > 0 ? units : leg.Units,
            RequestedPrice = _mid(leg.Symbol) ?? 0,
            Basket = basket,
            BasketId = basketId,
            Leg = kind,
            SentUtc = DateTime.UtcNow,
            Mode = _mode,
            Motivazione = (positionId > 0 ? $"posizione {positionId.ToString(CultureInfo.InvariantCulture)}: " : string.Empty)
                          + (reason.Length > 160 ? reason[..160] : reason),
            PositionId = positionId > 0 ? positionId : leg.PositionId,
        };

    /// <summary>
    /// Request for an entry, or an addition, on a symbol. The stop-loss goes on with
    /// the same leverage of the order: its distance is five times the per-basket loss cap
    /// in percent, at least <c>SL%+1</c> and within the symbol's allowed stop-loss range,
    /// divided by the leverage.
    /// </summary>
    private OrderRequest Request(SymbolSeries s, bool isBuy, double units, double quote, string reason)
    {
        // The same leverage choice is used for the stop distance and for the order itself.
        int leverage = ChooseLeverage(s.Instrument, _cfg.OrderLeverage);
        // Without a maximum from the instrument, 50% is used as the upper bound.
        double maxAllowed = s.Instrument.MaxStopLossPct > 0 ? s.Instrument.MaxStopLossPct : 50.0;
        double minAllowed = s.Instrument.MinStopLossPct;
        // Example: a cap of 2%, minimum 5 and maximum 50 give max(6, 10) = 10, min(50, 10) = 10,
        // then clamp to 5.5..50, so 10%.
        double distancePct = Math.Clamp(Math.Min(maxAllowed, Math.Max(minAllowed + 1.0, 5.0 * _cfg.MaxLossPerBasketPct)), minAllowed + 0.5, maxAllowed);
        // Quote 1.1000 at 10% and leverage 30 gives 0.11 / 30 ≈ 0.003667 of price distance.
        double stopDistance = quote * (distancePct / 100.0) / Math.Max(1, leverage);
        // A buy sets the stop below the quote and a sell above it; here 1.1000 − 0.003667 ≈
        // 1.096333, before the instrument's rounding.
        double stopRate = s.Instrument.RoundPrice(isBuy ? quote - stopDistance : quote + stopDistance);
        // Units are rounded to two decimals and no take-profit is sent; the reason is cut to 160
        // characters.
        return new OrderRequest(
            Guid.NewGuid().ToString("D"),
            s.Instrument.Id, s.Symbol, isBuy,
            Math.Round(units, 2),
            leverage,
            stopRate, null,
            reason.Length > 160 ? reason[..160] : reason);
    }

    /// <summary>
    /// Highest of the leverages the symbol allows that is <b>not above the leverage
    /// chosen by the model</b>, starting from the first allowed level. With no allowed
    /// leverages listed, the chosen one is returned.
    /// </summary>
    public static int ChooseLeverage(Instrument instrument, int wanted)
    {
        ArgumentNullException.ThrowIfNull(instrument);
        // No listed levels: the wanted leverage is passed through unchecked.
        if (instrument.AllowedLeverages.Length == 0)
        {
            return wanted;
        }

        // The first listed level is the starting point and is kept even when it is above the
        // wanted leverage: levels [5, 10, 20, 30] with wanted 2 return 5.
        int fallback = instrument.AllowedLeverages[0];
        foreach (int level in instrument.AllowedLeverages)
        {
            // Only levels at or below wanted and above the current pick replace it: with wanted 25
            // the result is 20.
            if (level <= wanted && level > fallback)
            {
                fallback = level;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Divergence of the fill with respect to the price quoted at the moment of the order, in pips: positive = worse than the quote
    /// (slippage), negative = improvement. <c>0</c> when it cannot be computed
    /// (quote or fill price missing).
    /// </summary>
    private static double SlipPips(SymbolSeries s, bool isBuy, double quote, double fill)
    {
        // A missing quote or fill price gives 0, not NaN, so callers can always sum or log the
        // value.
        if (quote <= 0 || fill <= 0)
        {
            return 0;
        }
        // A buy quoted at 1.1000 and filled at 1.1002 with a pip of 0.0001 gives +2. A sell filled
        // at 1.0998 against the same quote also gives +2.
        return (isBuy ? fill - quote : quote - fill) / s.Instrument.Pip;
    }

    /// <summary>
    /// Shows the status, with the error appended after a dash when there is one.
    /// </summary>
    private static string Describe(OrderOutcome o) => o.Error.Length > 0 ? o.Status + " — " + o.Error : o.Status;
}
