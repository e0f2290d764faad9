/*
 * Writes a BotSnapshot as one JSON object with a fixed key order and nesting: scalar fields first,
 * then today's closed counts, halt residue, exchange rates keyed by currency, baskets, quotes,
 * events and context. The string overload writes into a MemoryStream and disposes the writer,
 * which flushes it, then decodes the bytes as UTF-8. The default writer options don't indent, so
 * the text stays on one line. Doubles go through Num, nullable strings become empty strings and
 * times use the round-trip "O" format, so each key always keeps one JSON type.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Selvedex.Engine;

/// <summary>La foto dell'interfaccia come JSON — una riga per aggiornamento.</summary>
public static class SnapshotJson
{
    /// <summary>Il JSON alloca un array a ogni chiamata: <see cref="Write(Utf8JsonWriter, BotSnapshot)"/> serve chi lo scrive già in un suo stream.</summary>
    public static string Write(BotSnapshot s) { ArgumentNullException.ThrowIfNull(s); using var ms = new MemoryStream(); using (var w = new Utf8JsonWriter(ms)) { Write(w, s); } return Encoding.UTF8.GetString(ms.ToArray()); }

    /// <summary>Scrive un oggetto foto nello stream già aperto.</summary>
    public static void Write(Utf8JsonWriter w, BotSnapshot s)
    {
        ArgumentNullException.ThrowIfNull(w);
        ArgumentNullException.ThrowIfNull(s);
        // The clock is read once, so nowUtc and every exchange-rate age share one instant. This
        // reading is separate from the nowUtc the adapter used for quote ages, so those ages and
        // the rate ages may refer to slightly different moments.
        var now = DateTime.UtcNow;
        w.WriteStartObject();
        w.WriteString("nowUtc", now.ToString("O", CultureInfo.InvariantCulture));
        // The enum name is lowercased with invariant rules, so the value doesn't depend on the
        // current culture.
        w.WriteString("state", s.State.ToString().ToLowerInvariant());
        w.WriteString("error", s.Error ?? string.Empty);
        w.WriteString("startedAtUtc", s.StartedAtUtc?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty);
        // Uptime is rounded to whole seconds with Math.Round's default to-even rule, so 2.5 s is
        // written as 2.
        w.WriteNumber("uptimeSeconds", Math.Round(s.Uptime.TotalSeconds));
        w.WriteString("mode", s.Mode);
        w.WriteString("environmentKind", s.EnvironmentKind);
        w.WriteString("executionMode", s.ExecutionMode);
        w.WriteString("account", s.Account);
        w.WriteBoolean("paused", s.Paused);
        w.WriteString("secretsState", s.SecretsState);
        w.WriteBoolean("secretsLocked", s.SecretsLocked);
        w.WriteBoolean("liveNeedsConfirmation", s.LiveNeedsConfirmation);
        w.WriteStartArray("ignoredEnv"); foreach (var name in s.IgnoredEnv) w.WriteStringValue(name); w.WriteEndArray();
        w.WriteString("endpoint", s.Endpoint);
        w.WriteString("preset", s.Preset);
        w.WriteString("strategyVersion", s.StrategyVersion);
        w.WriteString("apiState", s.ApiState);
        Num(w, "apiLatencyMs", s.ApiLatencyMs);
        Num(w, "clockSkewSeconds", s.ClockSkewSeconds);
        Num(w, "equity", s.Equity);
        Num(w, "balance", s.Balance);
        Num(w, "availableBalance", s.AvailableBalance);
        Num(w, "usedMargin", s.UsedMargin);
        Num(w, "peakEquity", s.PeakEquity);
        Num(w, "drawdownPct", s.DrawdownPct);
        Num(w, "equityStopPct", s.EquityStopPct);
        Num(w, "dailyLossPct", s.DailyLossPct);
        Num(w, "todayPnl", s.TodayPnl);
        // The adapter leaves this NaN when day-start equity isn't positive, and Num writes it as
        // null, not 0.
        Num(w, "todayPnlPct", s.TodayPnlPct);
        w.WriteBoolean("todayPnlProvisional", s.TodayPnlProvisional);
        Num(w, "todayEquityChange", s.TodayEquityChange);
        Num(w, "dayStartEquity", s.DayStartEquity);
        // The four closed-basket counts are grouped in a nested object rather than written as
        // top-level keys.
        w.WriteStartObject("todayClosed");
        w.WriteNumber("baskets", s.TodayClosed.Baskets); w.WriteNumber("won", s.TodayClosed.Won); w.WriteNumber("lost", s.TodayClosed.Lost); w.WriteNumber("loneLegs", s.TodayClosed.LoneLegs);
        w.WriteEndObject();
        Num(w, "dailyLossUsedPct", s.DailyLossUsedPct);
        w.WriteBoolean("dailyLossHit", s.DailyLossHit);
        w.WriteBoolean("dailyLossLatched", s.DailyLossLatched);
        w.WriteNumber("pendingSettlements", s.PendingSettlements);
        Num(w, "openPnl", s.OpenPnl);
        Num(w, "openPnlPct", s.OpenPnlPct);
        Num(w, "accountOpenPnl", s.AccountOpenPnl);
        Num(w, "cumulativeCashFlow", s.CumulativeCashFlow);
        w.WriteNumber("openBaskets", s.OpenBaskets);
        w.WriteNumber("maxBaskets", s.MaxBaskets);
        w.WriteNumber("pendingBaskets", s.PendingBaskets);
        w.WriteNumber("pendingOrders", s.PendingOrders);
        w.WriteNumber("orphanLegs", s.OrphanLegs);
        w.WriteNumber("foreignPositions", s.ForeignPositions);
        w.WriteBoolean("unreconciled", s.Unreconciled);
        w.WriteString("unreconciledReason", s.UnreconciledReason);
        w.WriteBoolean("halted", s.Halted);
        w.WriteString("haltReason", s.HaltReason ?? string.Empty);
        w.WriteBoolean("haltedWithResidue", s.HaltedWithResidue);
        // Each residue position goes through WritePosition, so it has the same shape as any other
        // position that method writes.
        w.WriteStartArray("haltResidue");
        foreach (var residue in s.HaltResidue) WritePosition(w, residue);
        w.WriteEndArray();
        w.WriteBoolean("equityStopped", s.EquityStopped);
        w.WriteBoolean("killSwitched", s.KillSwitched);
        w.WriteString("entriesBlockedReason", s.EntriesBlockedReason ?? string.Empty);
        w.WriteString("counters", s.Counters);
        w.WriteString("notifierStatus", s.NotifierStatus);
        w.WriteString("displayCurrency", s.DisplayCurrency);
        // Rates form an object keyed by currency code rather than an array, and the snapshot's
        // list order becomes the property order.
        w.WriteStartObject("fxRates");
        foreach (var rate in s.FxRates)
        {
            w.WriteStartObject(rate.Currency);
            // Rates are rounded to eight decimals, finer than Num's six, so 0.000061234567 becomes
            // 0.00006123. This value doesn't go through Num.
            w.WriteNumber("usdPerUnit", Math.Round(rate.UsdPerUnit, 8));
            w.WriteString("timeUtc", rate.TimeUtc.ToString("O", CultureInfo.InvariantCulture));
            // A default rate time gives -1. Otherwise the age is the whole seconds between the
            // writer's own clock reading and the rate time.
            w.WriteNumber("ageSeconds", rate.TimeUtc == default ? -1 : Math.Round((now - rate.TimeUtc).TotalSeconds));
            w.WriteEndObject();
        }
        w.WriteEndObject();
        // Rows keep the order of the snapshot's basket list, one object per basket.
        w.WriteStartArray("baskets");
        foreach (var r in s.Baskets)
        {
            w.WriteStartObject();
            w.WriteString("name", r.Name);
            w.WriteString("pairA", r.PairA);
            w.WriteString("pairB", r.PairB);
            w.WriteString("cross", r.Cross);
            w.WriteString("state", r.State);
            w.WriteString("stateLabel", r.StateLabel);
            w.WriteNumber("openLegs", r.OpenLegs);
            // Every basket double goes through Num, so a NaN z or correlation becomes null, while
            // a P&L the adapter set to zero stays 0.
            Num(w, "pnlUsd", r.PnlUsd);
            Num(w, "pnlPct", r.PnlPct);
            Num(w, "pips", r.Pips);
            Num(w, "tpPips", r.TpPips);
            Num(w, "rho", r.Rho);
            Num(w, "rhoShort", r.RhoShort);
            Num(w, "z", r.Z);
            Num(w, "costPips", r.CostPips);
            Num(w, "pMl", r.PMl);
            w.WriteBoolean("mlActive", r.MlActive);
            w.WriteString("nextEvent", r.NextEvent);
            w.WriteBoolean("enabled", r.Enabled);
            w.WriteString("disabledReason", r.DisabledReason);
            w.WriteString("intent", r.Intent);
            Num(w, "entryZ", r.EntryZ);
            w.WriteNumber("barsHeld", r.BarsHeld); w.WriteNumber("adds", r.Adds);
            w.WriteBoolean("isOpen", r.IsOpen);
            Num(w, "halfLife", r.HalfLife);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("quotes");
        foreach (var q in s.Quotes)
        {
            w.WriteStartObject();
            w.WriteString("symbol", q.Symbol);
            Num(w, "bid", q.Bid);
            Num(w, "ask", q.Ask);
            Num(w, "spreadPips", q.SpreadPips);
            // A quote without a time holds the default value, which is written as an empty string
            // instead of a year-one timestamp.
            w.WriteString("timeUtc", q.TimeUtc == default ? string.Empty : q.TimeUtc.ToString("O", CultureInfo.InvariantCulture));
            // The adapter's -1 for a symbol never seen is finite, so it is written as -1, not
            // null.
            Num(w, "ageSeconds", q.AgeSeconds);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("events");
        foreach (var ev in s.Events)
        {
            w.WriteStartObject();
            w.WriteString("time", ev.Time);
            w.WriteString("level", ev.Level);
            w.WriteString("message", ev.Message);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        // The context key is always present. Without a context it holds an empty object, so a
        // reader must allow every inner key to be missing.
        w.WriteStartObject("context");
        if (s.Context is { } cx)
        {
            w.WriteStartArray("sentiment");
            foreach (var y in cx.Sentiment)
            {
                w.WriteStartObject();
                w.WriteString("currency", y.Currency);
                Num(w, "net1h", y.Net1h); Num(w, "net4h", y.Net4h); Num(w, "net24h", y.Net24h);
                Num(w, "hawkish", y.Hawkish); Num(w, "riskOff", y.RiskOff);
                w.WriteNumber("count24h", y.Count24h);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("nextEvents");
            foreach (var ev in cx.NextEvents)
            {
                w.WriteStartObject();
                // Event times have no empty-string fallback, so a default time is written as a
                // literal timestamp.
                w.WriteString("timeUtc", ev.TimeUtc.ToString("O", CultureInfo.InvariantCulture));
                w.WriteString("currency", ev.Currency);
                w.WriteString("title", ev.Title);
                w.WriteString("impact", ev.Impact);
                w.WriteString("forecast", ev.Forecast);
                w.WriteString("previous", ev.Previous);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteString("volForecast", cx.VolForecast);
            w.WriteString("mlState", cx.MlState);
            w.WriteString("banditProposal", cx.BanditProposal);
            w.WriteString("calendarState", cx.CalendarState);
            w.WriteString("newsState", cx.NewsState);
        }
        w.WriteEndObject();
        w.WriteEndObject();
    }

    /// <summary>Scrive una posizione come oggetto JSON.</summary>
    public static void WritePosition(Utf8JsonWriter w, PositionInfo r)
    {
        // Writes one position object. A default opening time becomes an empty string, and the two
        // doubles go through Num.
        ArgumentNullException.ThrowIfNull(w); ArgumentNullException.ThrowIfNull(r);
        w.WriteStartObject();
        w.WriteNumber("positionId", r.PositionId);
        w.WriteString("symbol", r.Symbol);
        w.WriteBoolean("isBuy", r.IsBuy);
        Num(w, "units", r.Units);
        w.WriteString("openedUtc", r.OpenedUtc == default(DateTime) ? string.Empty : r.OpenedUtc.ToString("O", CultureInfo.InvariantCulture));
        Num(w, "unrealizedPnl", r.UnrealizedPnl);
        w.WriteString("origin", r.Origin);
        w.WriteString("basket", r.Basket);
        w.WriteString("reason", r.Reason);
        w.WriteEndObject();
    }

    /// <summary>
    /// A finite value is rounded to six decimals with the to-even rule and written as a number;
    /// anything else is written as JSON null. For example, 1.23456789 becomes 1.234568 and NaN
    /// becomes null.
    /// </summary>
    private static void Num(Utf8JsonWriter w, string name, double v) { if (double.IsFinite(v)) w.WriteNumber(name, Math.Round(v, 6)); else w.WriteNull(name); }
}
