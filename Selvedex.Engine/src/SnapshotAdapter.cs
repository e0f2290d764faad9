/*
 * Copies the engine's read-only session view and the market context into a BotSnapshot record for
 * the user interface. Each basket becomes a row with its open profit and loss, pause state and
 * entry data. Each tradable quote becomes a row with its age. The first enabled basket with bars
 * supplies the volatility summary passed to the context row. Most money values go through Or0, so
 * NaN or infinity arrive as zero; today's percentage is the exception and stays NaN when it can't
 * be computed.
 */
using System;
using System.Linq;
using Selvedex.Core.Baskets;
using Selvedex.Core.Broker;

namespace Selvedex.Engine;

/// <summary>Dalla vista di sola lettura della sessione alla foto sicura verso l'interfaccia: mai tipi del runtime o del client API.</summary>
public static class SnapshotAdapter
{
    /// <summary>La foto dell'interfaccia. <c>Or0</c> riporta a zero i valori non finiti.</summary>
    public static BotSnapshot FromView(EngineView v, ContextView context, BotState state, string? error, DateTime? startedUtc, EventRow[] events, string notifierStatus, string displayCurrency, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(v);
        ArgumentNullException.ThrowIfNull(context);
        var f = v.Funds;
        // Equity is cleaned once and reused as the divisor for every percentage, and both
        // divisions need equity above zero, otherwise the share is 0. Example: a basket P&L of 50
        // on equity of 10000 gives 0.005, a fraction and not a percentage.
        var equity = Or0(f.Equity);
        var baskets = new System.Collections.Generic.List<BasketRow>(v.Baskets.Count);
        foreach (var b in v.Baskets)
        {
            var e = b.Evaluation;
            // A closed basket always reports 0, even when its evaluation still holds a number; an
            // open one reports 0 only when the value is NaN or infinite.
            var pnlUsd = b.IsOpen && double.IsFinite(e.PnlOpenUsd) ? e.PnlOpenUsd : 0.0;
            // The pause counts only while the end time is strictly later than nowUtc. Once it has
            // passed, the row falls back to the plain Enabled flag and DisabledReason, without the
            // time prefix.
            var pausata = b.DisabledUntilUtc is { } fino && fino > nowUtc;
            // Entry z comes from the open position, else from the pending entry, else 0. Bars held
            // and adds are 0 when there is no position.
            baskets.Add(new BasketRow(
                b.Name, b.PairA, b.PairB, b.Cross,
                b.State.ToString(), b.OpenLegs, pnlUsd, equity > 0 ? pnlUsd / equity : 0.0,
                b.IsOpen && double.IsFinite(e.PipsOpen) ? e.PipsOpen : 0.0, b.TpPips, e.RhoW, e.RhoShort, e.Z, e.CostPips, b.PMl, b.MlActive, b.Features.NextEventLabel,
                // In pausa: non risulta abilitata, e il motivo dice fino a quando.
                b.Enabled && !pausata,
                pausata ? FormattableString.Invariant($"in pausa fino alle {b.DisabledUntilUtc:HH:mm} UTC: {b.DisabledReason}") : b.DisabledReason,
                b.Intent, b.Position?.EntryZ ?? b.Pending?.EntryZ ?? 0.0, b.Position?.BarsHeld ?? 0, b.Position?.Adds ?? 0, b.IsOpen, e.HalfLife));
        }
        // Conversion-only symbols are dropped. Without a quote, bid and ask become 0 and the time
        // takes its default value. The age is -1 for a symbol never seen, otherwise the seconds
        // since SeenUtc: a symbol seen 12.5 s before nowUtc gives 12.5.
        var quotes = v.Quotes
            .Where(q => !q.ConversionOnly)
            .Select(q => new QuoteRow(q.Symbol, q.HasQuote ? q.Bid : 0, q.HasQuote ? q.Ask : 0, q.SpreadPips, q.HasQuote ? q.QuoteUtc : default, q.SeenUtc == default ? -1.0 : (nowUtc - q.SeenUtc).TotalSeconds))
            .ToList();
        // Takes the first enabled basket with at least one bar, in list order; no ranking happens
        // here.
        var worst = v.Baskets.FirstOrDefault(b => b.Enabled && b.Vol.Bars > 0);
        var volSummary = worst is null ? "in attesa di barre" : $"{worst.Name}: {worst.Vol.Describe()}";
        // Uptime is zero until a start time exists. Empty halt and entry-block reasons become
        // null. TodayPnl is passed through raw, while its percentage stays NaN unless the
        // day-start equity is positive and the P&L is finite.
        return new BotSnapshot
        {
            State = state,
            Error = error,
            StartedAtUtc = startedUtc,
            Uptime = startedUtc is { } s ? nowUtc - s : TimeSpan.Zero,
            Mode = v.Mode.Badge(),
            EnvironmentKind = v.Mode.Kind(),
            ExecutionMode = v.Mode.ToString(),
            Account = v.Mode.Account(),
            Paused = v.Alarms.Paused,
            Endpoint = v.Endpoint,
            Preset = v.Preset.ToString().ToUpperInvariant(),
            StrategyVersion = $"v{typeof(SnapshotAdapter).Assembly.GetName().Version?.ToString(3) ?? "?"} · strategia {v.StrategyHash} · run {v.RunId}",
            ApiState = v.Api.State,
            ApiLatencyMs = v.Api.Http.LastLatencyMs,
            ClockSkewSeconds = Or0(v.Api.ClockSkewSeconds),
            Equity = equity, Balance = Or0(f.Balance), AvailableBalance = Or0(f.Available), PeakEquity = Or0(f.PeakEquity),
            DrawdownPct = Or0(f.DrawdownPct), EquityStopPct = v.Thresholds.EquityStopPct, DailyLossPct = v.Thresholds.DailyLossPct,
            TodayPnl = f.TodayPnl,
            TodayPnlPct = f.DayStartEquity > 0 && double.IsFinite(f.TodayPnl) ? f.TodayPnl / f.DayStartEquity : double.NaN,
            TodayPnlProvisional = f.TodayPnlProvisional,
            TodayEquityChange = f.TodayEquityChange, DayStartEquity = f.DayStartEquity, TodayClosed = f.TodayClosed, DailyLossUsedPct = f.DailyLossUsedPct, DailyLossHit = f.DailyLossHit, DailyLossLatched = f.DailyLossLatched, PendingSettlements = f.PendingSettlements,
            OpenPnl = Or0(f.OpenPnl), OpenPnlPct = equity > 0 ? Or0(f.OpenPnl) / equity : 0, OpenBaskets = v.OpenBaskets, MaxBaskets = v.Thresholds.MaxBaskets, PendingBaskets = v.PendingBaskets,
            PendingOrders = v.PendingOrders, OrphanLegs = v.OrphanLegs, ForeignPositions = v.ForeignPositions, AccountOpenPnl = Or0(f.UnrealizedPnl), UsedMargin = Or0(f.UsedMargin), CumulativeCashFlow = f.CumulativeCashFlow,
            Unreconciled = v.Alarms.Unreconciled, UnreconciledReason = v.Alarms.UnreconciledReason,
            Halted = v.Alarms.Halted, HaltReason = v.Alarms.HaltReason.Length > 0 ? v.Alarms.HaltReason : null,
            HaltResidue = v.Alarms.HaltResidue,
            EquityStopped = v.Alarms.EquityStopped, KillSwitched = v.Alarms.KillSwitched,
            EntriesBlockedReason = v.Alarms.EntriesBlockedReason.Length > 0 ? v.Alarms.EntriesBlockedReason : null,
            Counters = Counters(v, nowUtc),
            NotifierStatus = notifierStatus,
            DisplayCurrency = displayCurrency,
            FxRates = [.. v.Fx.Select(x => new FxRate(x.Currency, x.UsdPerUnit, x.TimeUtc))],
            Events = events,
            Baskets = baskets,
            Quotes = quotes,
            Context = context.ToRow(nowUtc, volSummary, v.LearningText, v.BanditText),
        };
    }

    /// <summary>Le quote chiamate della quota nell'ordine canonico dello schema: anche se una quota non fosse ancora stata usata la struttura non cambia.</summary>
    public static string Counters(EngineView v, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(v);
        // Looks a quota up by exact name and takes the first match. A missing quota shows a dash,
        // otherwise used/limit in invariant format, so 12 of 60 gives 12/60.
        string Quota(string name)
        {
            var q = v.Api.Http.Quotas.FirstOrDefault(x => x.Name == name);
            return q is null ? "—" : FormattableString.Invariant($"{q.Used}/{q.Limit}");
        }
        // DateTime.MinValue means no quote has arrived yet. The format rounds the age to whole
        // seconds, so 3.6 s gives "4 s fa".
        var fresh = v.Api.LastQuoteUtc == DateTime.MinValue ? "—" : FormattableString.Invariant($"{(nowUtc - v.Api.LastQuoteUtc).TotalSeconds:0} s fa");
        return $"quote/min {Quota("market-data")} · ordini/min {Quota("trading")} · esiti/min {Quota("lookup")} · ultima quotazione {fresh}";
    }

    /// <summary>
    /// Replaces NaN and both infinities with 0 and leaves finite values unchanged.
    /// </summary>
    private static double Or0(double v) => double.IsFinite(v) ? v : 0.0;
}
