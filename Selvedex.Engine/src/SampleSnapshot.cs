/*
 * Provides two fixed snapshots for smoke and design checks: a bare one carrying only a state, demo
 * environment labels and an endpoint, and a populated running one built on top of it. The
 * populated figures are chosen to agree with each other, so any totals, ratios or drawdown derived
 * from them come out consistent.
 */
using Selvedex.Core.Baskets.History;

namespace Selvedex.Engine;

/// <summary>Synthetic snapshot for smoke and design checks.</summary>
public static class SampleSnapshot
{
    /// <summary>
    /// A fixed reference time for the populated snapshot's start time, FX rates and quotes, so
    /// repeated builds give identical values. The calendar rows instead are offset from the wall
    /// clock, so their times move.
    /// </summary>
    static readonly DateTime Now = new(2026, 9, 23, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Sets only the state, mode and environment labels and the endpoint. Every other member keeps
    /// its type default.
    /// </summary>
    public static BotSnapshot Minimal(BotState state) => new()
    {
        State = state,
        Mode = "DEMO",
        EnvironmentKind = "demo",
        ExecutionMode = "Demo",
        Endpoint = "https://public-api.etoro.com",
    };

    /// <summary>
    /// Copies the minimal running snapshot with a with-expression and overrides the rest. The
    /// figures tie together: day-start equity 109,379.50 plus 70.75 gives equity 109,450.25.
    /// Drawdown is (110,600 − 109,450.25) / 110,600 ≈ 0.0104 and today's P&amp;L ratio is 120.50 /
    /// 109,379.50 ≈ 0.0011; both are fractions, while the stop limits 9 and 3 are whole percents.
    /// Open P&amp;L −49.75 / 110,000 ≈ −0.00045 matches the open basket's row. The five basket rows
    /// cover the Open, Idle, Disabled and PendingA states, with NaN where a figure is not computed.
    /// </summary>
    public static BotSnapshot Populated() => Minimal(BotState.Running) with
    {
        StartedAtUtc = Now.AddHours(-3), Uptime = TimeSpan.FromHours(3),
        Preset = "MODERATE", StrategyVersion = "v5.0.0 · strategia 1a2b3c4d5e6f7a8b · run 20260923-070000-abc123",
        ApiState = "connesso", ApiLatencyMs = 143, ClockSkewSeconds = 0.4,
        Equity = 109_450.25m, Balance = 109_500, AvailableBalance = 97_200.10m,
        UsedMargin = 12_300, PeakEquity = 110_600, DrawdownPct = (110_600m - 109_450.25m) / 110_600m,
        EquityStopPct = 9, DailyLossPct = 3, TodayPnl = 120.50m,
        TodayPnlPct = 120.50m / 109_379.50m, TodayPnlProvisional = false,
        TodayEquityChange = 70.75m, DayStartEquity = 109_379.50m,
        TodayClosed = new TodayClosedStats(2, 1, 1, 0),
        DailyLossUsedPct = 0, DailyLossHit = false, DailyLossLatched = false,
        OpenPnl = -49.75m, OpenPnlPct = -49.75m / 110_000m,
        AccountOpenPnl = -61.20m,
        OpenBaskets = 1, MaxBaskets = 3, PendingBaskets = 0, PendingOrders = 0, OrphanLegs = 1,
        ForeignPositions = 2,
        CumulativeCashFlow = 0, Unreconciled = false, Halted = false,
        EquityStopped = false, KillSwitched = false, EntriesBlockedReason = null,
        Counters = "quote/min 20/110 · ordini/min 0/18 · esiti/min 0/55 · ultima quotazione 2 s fa",
        NotifierStatus = "Telegram: ultimo invio 09:00:00 UTC, coda 0, inviati 12, falliti 0",
        DisplayCurrency = "EUR",
        FxRates = new[]
        {
            new FxRate("USD", 1.0m, Now), new FxRate("EUR", 1.155m, Now), new FxRate("GBP", 1.34m, Now),
            new FxRate("CHF", 1.2214m, Now), new FxRate("JPY", 0.00675m, Now),
            new FxRate("AUD", 0.66m, Now), new FxRate("CAD", 0.724m, Now), new FxRate("NZD", 0.585m, Now),
        },
        Events = new[]
        {
            new EventRow("11:58:01", "info", "[EURUSD/USDCHF] ρ=-0,72 z=+2,14 HL=31"),
            new EventRow("11:59:14", "warn", "[AUDUSD/USDCAD] NON ENTRO — spread 2,3× la mediana"),
            new EventRow("12:00:00", "error", "impossibile contattare eToro: timeout"),
        },
        Baskets = new[]
        {
            new BasketRow("EURUSD/USDCHF", "EURUSD", "USDCHF", "EURCHF", "Open", 2, -49.75m, -0.00045m,
                -3.20m, 10, -0.72, -0.55, 2.14, 3.1, 0.58, false, "USD 14:30 (fra 2,5 h)",
                true, "", "IN POSIZIONE — vendo EURCHF sintetico, z entrata +2,14, 6 barre",
                ZEntry: 2.14, Bars: 6, Skips: 0, ContinuityBroken: true, MaxHoldingBars: 31),
            new BasketRow("AUDUSD/USDCAD", "AUDUSD", "USDCAD", "AUDCAD", "Idle", 0, 0m, 0m,
                0m, 10, -0.61, -0.30, 0.42, 4.7, 0.49, false, "AUD 01:30 (fra 15 h)", true, "", "|z| 0,42 sotto zIn 2,00", MaxHoldingBars: 44),
            new BasketRow("NZDUSD/EURNZD", "NZDUSD", "EURNZD", "EURUSD", "Idle", 0, 0m, 0m,
                0m, 10, -0.42, -0.86, -0.74, double.NaN, double.NaN, false, "—", true, "", "|z| 0,74 sotto zIn 2,00", MaxHoldingBars: 70),
            new BasketRow("USDCAD/EURUSD", "USDCAD", "EURUSD", "EURCAD", "Disabled", 0, 0m, 0m,
                0m, 10, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, false, "—",
                false, "stesso cross sintetico di EURAUD/AUDCAD, che è aperto (SameCrossPolicy = Exclusive)", "disattivato"),
            new BasketRow("EURAUD/AUDCAD", "EURAUD", "AUDCAD", "EURCAD", "PendingA", 1, 0m, 0m,
                0m, 10, -0.18, -0.69, 0.12, double.NaN, double.NaN, false, "—", true, "",
                "IN ATTESA dell'esito della gamba A (ordine nel registro dalle 09:45:02 UTC)", ZEntry: 1.9, MaxHoldingBars: 16),
        },
        Quotes = new[]
        {
            new QuoteRow("EURUSD", 1.15499m, 1.15500m, 0.1, Now, TimeSpan.FromSeconds(2)),
            new QuoteRow("USDCHF", 0.81874m, 0.81875m, 0.1, Now, TimeSpan.FromSeconds(2)),
            new QuoteRow("EURNZD", 2.00614m, 2.00621m, 0.7, Now, TimeSpan.FromSeconds(3)),
        },
        Context = new ContextRow(new[]
            {
                new SentimentRow("EUR", 0.12, 0.05, -0.02, 0.10, 0, 14),
                new SentimentRow("USD", -0.20, -0.08, 0.03, 0.25, 0.10, 31),
            },
            new[]
            {
                new CalendarRow(DateTime.UtcNow.AddHours(2.5), "USD", "Core CPI m/m", "High", "0.3%", "0.2%"),
                new CalendarRow(DateTime.UtcNow.AddHours(15), "AUD", "Employment Change", "High", "25.0K", "24.5K"),
            },
            "EURUSD/USDCHF: σ prevista 1-4 h 0,038 % (HAR-RV), media 30 g 0,041 %",
            "disattivato (ADR-0006): logistica v0 in ombra: 0 basket visti, AUC mobile n/d; ledger senza basket chiusi: niente da addestrare",
            "propone MODERATE nel terzile di vol 1 — medie CONS 0,50, MOD 0,52, AGG 0,49; 41 scelte (solo proposta)",
            "calendario aggiornato 09:40 UTC, 37 eventi questa settimana",
            "notizie: 212 item nelle ultime 24 h da 9 feed"),
    };

}
