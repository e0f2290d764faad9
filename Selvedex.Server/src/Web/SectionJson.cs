/*
 * Turns engine and context snapshots into the JSON payloads of the dashboard sections, each
 * returned as a UTF-8 byte array built by Json.Bytes around a Utf8JsonWriter callback. Positions
 * has two public entry points, one for a live EngineView and one for an account reading with an
 * optional last view. Both turn their rows into PositionLine records and hand them to one private
 * writer, so the panel looks the same whichever source fed it. Market combines quotes, FX,
 * calendar, sentiment, news and volatility, filtered by a MarketQuery parsed from request
 * parameters. IdleBasketDetail and BasketDetail emit the same top-level keys through the shared
 * Header, Thresholds and Context helpers, so the client reads a stopped basket and a running one
 * alike.
 */
using System.Globalization;
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Baskets.Learning;
using Selvedex.Core.Broker;
using Selvedex.Core.News;
using Selvedex.Engine;
using Selvedex.Engine.Baskets;

namespace Selvedex.Server.Web;

/// <summary>
/// Serializzazione delle sezioni a mano, niente reflection. Tutte scrivono UTF-8 diretto in un buffer da
/// renderer: numeri col punto, date ISO, NaN mai scritto come valore ma come null.
/// </summary>
internal static class SectionJson
{
    /// <summary>Riga del pannello: simbolo + pip + da quale basket (o nessuno) viene. Mai default: il pannello
    /// dev'essere reale anche per posizioni che il motore non conosce.</summary>
    public sealed record PositionLine(
        BrokerPosition Position,
        string Symbol,
        double Pip,
        string Origin,
        string Basket,
        string BasketId,
        string Leg,
        string Reason
    );

    /// <summary>
    /// Uses the positions snapshot's own AsOfUtc unless it is DateTime.MinValue, in which case the
    /// view's publish time is used instead. Rows arrive with origin, basket, leg and reason already
    /// set by the engine. The pending-order list and a mid-price lookup built from the same view
    /// are passed through, so exposure is computed with the quotes the engine published alongside
    /// these positions.
    /// </summary>
    public static byte[] Positions(EngineView v, DateTime now) =>
        Positions(
            v.Positions.AsOfUtc == DateTime.MinValue ? v.PublishedUtc : v.Positions.AsOfUtc,
            "engine",
            v.Positions.Problem,
            v.Positions.Rows.Select(r => new PositionLine(r.Position, r.Symbol, r.Pip,
                r.OriginName, r.Basket, r.BasketId, r.Leg, r.Reason)).ToList(),
            v.PendingOrderList, MidOf(v), now);

    /// <summary>
    /// Builds the panel from an account reading when the engine view is not the source. The pip
    /// size is computed only for six-letter symbols; any other symbol gets NaN, which empties its
    /// pips column. Leg is always empty, and the reason is derived from the owner's origin by
    /// ReasonOf. No pending orders are listed on this path. Without a last view, the mid lookup
    /// answers null for every symbol.
    /// </summary>
    public static byte[] Positions(OpenPositionsReading reading, EngineView? lastView, DateTime now) =>
        Positions(reading.AsOfUtc, reading.Source, reading.Problem,
            reading.Rows.Select(r => new PositionLine(r.Position, r.Symbol,
                r.Symbol.Length == 6 ? PipMath.Pip(r.Symbol) : double.NaN,
                r.Owner.Origin, r.Owner.Basket, r.Owner.BasketId,
                string.Empty, ReasonOf(r.Owner))).ToList(),
            Array.Empty<PendingOrderView>(),
            lastView is null ? (string _) => null : MidOf(lastView),
            now);

    // Una posizione di un basket è un effetto del bot su un segnale: il "perché" di una gamba è lì, non qui.
    private static string ReasonOf(PositionOwner owner) => owner.Origin switch
    {
        "basket" => "gamba di un basket del bot (dal ledger)",
        "orfana-bot" => "aperta dal bot, nessun basket la tiene (dal ledger): a motore acceso verrebbe adottata e chiusa",
        _ => "non aperta dal bot",
    };

    /// <summary>
    /// Both public overloads end here. Totals and the per-origin breakdown are summed over the same
    /// list that produces the rows, so the counts always match the rows array.
    /// </summary>
    private static byte[] Positions(
        DateTime asOfUtc, string source, string problem, IReadOnlyList<PositionLine> lines,
        IReadOnlyList<PendingOrderView> pending, Func<string, double?> mid, DateTime now) =>
        Json.Bytes(w =>
        {
            Json.TimeOrNull(w, "asOfUtc", asOfUtc);
            w.WriteString("source", source);
            w.WriteString("problem", problem);

            w.WriteStartObject("totals");
            w.WriteNumber("count", lines.Count);
            // Sums are taken on raw values and rounded once at the end. For example, two positions
            // at 1.004 each total 2.008 and are written as 2.01, whereas rounding each one first
            // would give 2.00.
            w.WriteNumber("unrealizedPnl", Math.Round(lines.Sum(l => l.Position.UnrealizedPnl), 2));
            w.WriteNumber("margin", Math.Round(lines.Sum(l => l.Position.Margin), 2));
            w.WriteNumber("fees", Math.Round(lines.Sum(l => l.Position.Fees), 2));

            // Perimetro visibile per provenienza: capire quanto della margine sta fuori dai basket.
            w.WriteStartObject("byOrigin");
            // Only these three origin labels get a bucket. A line with any other Origin string
            // still counts in totals, but appears in none of these buckets.
            foreach (var origin in new[] { "basket", "orfana-bot", "esterna" })
            {
                var part = lines.Where(l => l.Origin == origin).ToList();
                w.WriteStartObject(origin);
                w.WriteNumber("count", part.Count);
                w.WriteNumber("unrealizedPnl", Math.Round(part.Sum(l => l.Position.UnrealizedPnl), 2));
                w.WriteNumber("margin", Math.Round(part.Sum(l => l.Position.Margin), 2));
                w.WriteEndObject();
            }
            w.WriteEndObject();
            w.WriteEndObject();

            w.WriteStartArray("rows");
            // Sorts basket legs first, then bot orphans, then everything else via OriginRank. Ties
            // break on basket name with ordinal comparison, then on open time, so the legs of one
            // basket stay together, oldest first.
            foreach (var (p, symbol, pip, origin, basket, basketId, leg, reason) in lines
                         .OrderBy(l => OriginRank(l.Origin)).ThenBy(l => l.Basket, StringComparer.Ordinal).ThenBy(l => l.Position.OpenedUtc))
            {
                // A non-positive current rate means there is no usable price. NaN carries that
                // through the pips and exposure formulas below, so both become empty instead of
                // showing a wrong number.
                var current = p.CurrentRate > 0 ? p.CurrentRate : double.NaN;
                // Gets the USD factor for the symbol's quote currency from PipMath, resolving
                // prices through the mid lookup. It is NaN when the symbol is not six letters or
                // no factor is returned.
                var quoteToUsd = symbol.Length == 6 ? PipMath.QuoteToUsd(PipMath.QuoteCurrency(symbol), mid) ?? double.NaN : double.NaN;
                w.WriteStartObject();
                w.WriteNumber("positionId", p.PositionId);
                w.WriteString("symbol", symbol);
                w.WriteNumber("instrumentId", p.InstrumentId);
                w.WriteString("side", p.IsBuy ? "long" : "short");
                Json.Num(w, "units", p.Units, 4);
                Json.Num(w, "openRate", p.OpenRate, 6);
                Json.Num(w, "currentRate", current, 6);
                // Pips are signed in the trade's favour: current minus open for a long, open minus
                // current for a short, divided by the pip. For example, a short opened at 1.1050
                // with current 1.1030 and pip 0.0001 gives +20.0. A missing, zero or non-finite
                // pip gives NaN.
                Json.Num(w, "pips", double.IsFinite(pip) && pip > 0 && double.IsFinite(current) ? (p.IsBuy ? current - p.OpenRate : p.OpenRate - current) / pip : double.NaN, 1);
                Json.TimeOrNull(w, "openedUtc", p.OpenedUtc);
                // A default open time yields 0 minutes rather than an age counted from year one.
                // An open time later than now is clamped to 0.
                w.WriteNumber("minutesOpen", p.OpenedUtc == default ? 0 : Math.Round(Math.Max(0, (now - p.OpenedUtc).TotalMinutes)));
                // The broker reports 0 for an unset stop or target, so values of zero or below are
                // written as NaN rather than as a price.
                Json.Num(w, "stopLoss", p.StopLoss > 0 ? p.StopLoss : double.NaN, 6);
                Json.Num(w, "takeProfit", p.TakeProfit > 0 ? p.TakeProfit : double.NaN, 6);
                w.WriteNumber("leverage", p.Leverage);
                w.WriteNumber("margin", Math.Round(p.Margin, 2));
                // Exposure is units times current rate times the quote-currency factor. For
                // example, 10,000 units at 1.1000 with a factor of 1 give 11,000.00. Either input
                // being NaN leaves the field empty.
                Json.Num(w, "exposureUsd", double.IsFinite(current) && double.IsFinite(quoteToUsd) ? p.Units * current * quoteToUsd : double.NaN, 2);
                Json.Num(w, "unrealizedPnl", p.UnrealizedPnl, 2);
                w.WriteNumber("fees", Math.Round(p.Fees, 2));
                w.WriteString("origin", origin);
                w.WriteString("basket", basket);
                w.WriteString("basketId", basketId);
                w.WriteString("leg", leg);
                // "Perché": di ogni posizione si vede da dove viene anche quando il dato non è di questa riga.
                w.WriteString("reason", reason);
                w.WriteEndObject();
            }
            w.WriteEndArray();

            // Gli ordini già spediti ma non ancora confermati: segno di vita tra la decisione e l'esecuzione.
            w.WriteStartArray("pendingOrders");
            // Pending orders keep the order of the list they came from. This list is always empty
            // on the account-reading path.
            foreach (var o in pending)
            {
                w.WriteStartObject();
                w.WriteString("clientRef", o.ClientRef);
                w.WriteNumber("orderId", o.OrderId);
                w.WriteString("basket", o.Basket);
                w.WriteString("basketId", o.BasketId);
                w.WriteString("leg", o.Leg);
                w.WriteString("symbol", o.Symbol);
                w.WriteString("side", o.IsBuy ? "buy" : "sell");
                Json.Num(w, "requestedUnits", o.RequestedUnits, 4);
                Json.TimeOrNull(w, "sentUtc", o.SentUtc);
                // The age is clamped at zero so a send time slightly ahead of now never shows as
                // negative.
                w.WriteNumber("ageSeconds", Math.Round(Math.Max(0, (now - o.SentUtc).TotalSeconds)));
                w.WriteString("lastStatus", o.LastStatus);
                w.WriteNumber("checks", o.Checks);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        });

    /// <summary>
    /// Used only as the primary sort key for rows. Unknown origins share rank 2 with "esterna".
    /// </summary>
    private static int OriginRank(string origin) => origin switch
    {
        "basket" => 0,
        "orfana-bot" => 1,
        _ => 2,
    };

    /// <summary>
    /// Builds a case-insensitive symbol-to-mid lookup from the view. Live quotes with HasQuote come
    /// first, and FX rows then fill in only the pairs that no quote covered. The returned function
    /// reads a dictionary filled at call time, so later changes to the view are not reflected.
    /// </summary>
    public static Func<string, double?> MidOf(EngineView v)
    {
        var mids = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var q in v.Quotes)
        {
            if (q.HasQuote)
            {
                mids[q.Symbol] = q.Mid;
            }
        }

        foreach (var fx in v.Fx)
        {
            // Requires a six-letter source pair, a positive rate and no existing quote. The
            // positivity check also guards the reciprocal below against division by zero. Real
            // quotes always win over FX-derived values.
            if (fx.SourcePair.Length == 6 && !mids.ContainsKey(fx.SourcePair) && fx.UsdPerUnit > 0)
            {
                // An inverted FX row is stored as the reciprocal of UsdPerUnit. For example,
                // 0.0067 becomes about 149.25, so the pair's mid is in the pair's own direction.
                mids[fx.SourcePair] = fx.Inverted ? 1 / fx.UsdPerUnit : fx.UsdPerUnit;
            }
        }

        return s => mids.TryGetValue(s, out var m) ? m : null;
    }

    // ---------------------------------------------------------------------------------- Mercato

    /// <summary>Selettori della sezione Mercato. Sono il suo <c>ETag</c> al pezzo di contesto che varia coi
    /// parametri: giorni del calendario, impatti considerati, numero di news.</summary>
    public sealed record MarketQuery(int CalendarDays, IReadOnlySet<EventImpact> Impacts, int News)
    {
        /// <summary>
        /// Uses the same values that Parse falls back to: 7 days, High and Medium impact, and 50
        /// news items.
        /// </summary>
        public static readonly MarketQuery Default = new(7, new HashSet<EventImpact> { EventImpact.High, EventImpact.Medium }, 50);

        /// <summary>Chiave stabile per il revalidate: due richieste con la stessa finestra hanno lo stesso <c>ETag</c>.</summary>
        public string Key => string.Create(CultureInfo.InvariantCulture, $"{CalendarDays}|{string.Join(',', Impacts.Order())}|{News}");

        /// <summary>
        /// Parses query-string values leniently and never throws. Days are clamped to 1–14 (default
        /// 7) and news to 0–300 (default 50). Impact names are comma-separated, trimmed and matched
        /// case-insensitively, and unknown names are skipped. For example, days=30, impact="high,
        /// foo", news=x gives (14, {High}, 50).
        /// </summary>
        public static MarketQuery Parse(string? days, string? impact, string? news)
        {
            var d = int.TryParse(days, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dd) ? Math.Clamp(dd, 1, 14) : 7;
            var n = int.TryParse(news, NumberStyles.Integer, CultureInfo.InvariantCulture, out var nn) ? Math.Clamp(nn, 0, 300) : 50;
            var set = new HashSet<EventImpact>();
            foreach (var raw in (impact ?? "High,Medium").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (Enum.TryParse<EventImpact>(raw, true, out var e))
                {
                    set.Add(e);
                }
            }

            // If no impact token parsed, the Default instance's set is reused. Key sorts the
            // impacts, so equal sets give equal keys regardless of their order in the query.
            return new MarketQuery(d, set.Count > 0 ? set : Default.Impacts, n);
        }
    }

    /// <summary>Un basket per la sezione Mercato: la sua definizione (le valute bastano) e, se gira, la vista.</summary>
    public sealed record MarketBasket(string Name, IReadOnlyList<string> Currencies, BasketView? Running);

    public static byte[] Market(
        EngineView? v, ContextView ctx, ThresholdsView t,
        IReadOnlyList<MarketBasket> baskets, MarketQuery query, DateTime now) =>
        Json.Bytes(w =>
        {
            // Timestamp del mercato: il più recente tra i prezzi e il contesto, mai ieri.
            var asOf = v is not null && v.PublishedUtc > ctx.PublishedUtc ? v.PublishedUtc : ctx.PublishedUtc;
            // If neither the view nor the context has ever published, asOf is the default
            // DateTime, so the current time is written and the field never ends up null.
            Json.TimeOrNull(w, "asOfUtc", asOf == default ? now : asOf);

            w.WriteStartArray("quotes");
            // With no engine view, quotes is an empty array rather than null, keeping the payload
            // shape stable.
            foreach (var q in v?.Quotes ?? Array.Empty<QuoteView>())
            {
                w.WriteStartObject();
                w.WriteString("symbol", q.Symbol);
                // Bid and ask are hidden when there is no quote. Mid and the spread fields are
                // written as the view holds them, and any NaN among them becomes null.
                Json.Num(w, "bid", q.HasQuote ? q.Bid : double.NaN, 6);
                Json.Num(w, "ask", q.HasQuote ? q.Ask : double.NaN, 6);
                Json.Num(w, "mid", q.Mid, 6);
                Json.Num(w, "spreadPips", q.SpreadPips);
                Json.Num(w, "spreadMedian24hPips", q.SpreadMedian24hPips);
                Json.Num(w, "spreadRatio", q.SpreadRatio, 3);
                Json.TimeOrNull(w, "quoteUtc", q.QuoteUtc);
                Json.AgeOrNull(w, "ageSeconds", q.SeenUtc, now);
                w.WriteBoolean("realtime", q.Realtime);
                Json.Num(w, "atrPips", q.AtrPips);
                Json.Strings(w, "usedBy", q.UsedBy);
                w.WriteBoolean("conversionOnly", q.ConversionOnly);
                w.WriteEndObject();
            }

            w.WriteEndArray();

            w.WriteStartArray("fx");
            // Without a view, a single USD row with rate 1 and no source pair is written, so the
            // client always has at least the base currency.
            foreach (var fx in v?.Fx ?? new[] { new FxView("USD", 1, string.Empty, false, now) })
            {
                var isUsd = fx.Currency == "USD";
                w.WriteStartObject();
                w.WriteString("currency", fx.Currency);
                w.WriteNumber("usdPerUnit", Math.Round(fx.UsdPerUnit, 8));
                w.WriteString("sourcePair", fx.SourcePair);
                w.WriteBoolean("inverted", fx.Inverted);
                // The USD row gets null time and age. All other currencies show when their rate
                // was taken and how old it is.
                Json.TimeOrNull(w, "timeUtc", isUsd ? null : fx.TimeUtc);
                Json.AgeOrNull(w, "ageSeconds", isUsd ? null : fx.TimeUtc, now);
                w.WriteEndObject();
            }

            w.WriteEndArray();

            w.WriteStartObject("calendar");
            Json.TimeOrNull(w, "updatedUtc", ctx.CalendarUpdatedUtc);
            w.WriteString("state", ctx.CalendarState);
            w.WriteStartArray("events");
            // The window runs from 24 hours before now to CalendarDays ahead, inclusive at both
            // ends. For example, at 12:00 with 7 days, events from yesterday 12:00 through 12:00
            // seven days later qualify, provided their impact is in the query set.
            var from = now.AddHours(-24);
            var to = now.AddDays(query.CalendarDays);
            foreach (var e in ctx.Events.Where(e => e.TimeUtc >= from && e.TimeUtc <= to && query.Impacts.Contains(e.Impact)))
            {
                // An event with currency "ALL" affects every basket. Otherwise, a basket is
                // affected when its currency list contains the event currency by exact string
                // match.
                var affects = baskets
                    .Where(b => e.Currency == "ALL" || b.Currencies.Contains(e.Currency))
                    .Select(b => b.Name).ToList();
                // A blackout flag requires High impact, at least one affected basket, and now
                // inside [event − BlackoutBeforeMin, event + BlackoutAfterMin]. For example, an
                // event at 14:30 with 30 minutes before and 15 after is flagged from 14:00 to
                // 14:45.
                var blackout = affects.Count > 0 && e.Impact == EventImpact.High &&
                               now >= e.TimeUtc.AddMinutes(-t.BlackoutBeforeMin) && now <= e.TimeUtc.AddMinutes(t.BlackoutAfterMin);
                w.WriteStartObject();
                // The "O" format writes a round-trip ISO 8601 timestamp with invariant culture,
                // independent of the server locale.
                w.WriteString("timeUtc", e.TimeUtc.ToString("O", CultureInfo.InvariantCulture));
                w.WriteString("currency", e.Currency);
                w.WriteString("title", e.Title);
                w.WriteString("impact", e.Impact.ToString());
                w.WriteString("forecast", e.Forecast);
                w.WriteString("previous", e.Previous);
                w.WriteString("actual", e.Actual);
                Json.Strings(w, "affectsBaskets", affects);
                w.WriteBoolean("blackout", blackout);
                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteEndObject();

            w.WriteStartArray("sentiment");
            foreach (var s in ctx.Sentiment)
            {
                w.WriteStartObject();
                w.WriteString("currency", s.Currency);
                Json.Num(w, "net1h", s.Net1h, 4);
                Json.Num(w, "net4h", s.Net4h, 4);
                Json.Num(w, "net24h", s.Net24h, 4);
                Json.Num(w, "hawkish4h", s.Hawkish4h, 4);
                w.WriteNumber("count24h", s.Count24h);
                w.WriteEndObject();
            }

            w.WriteEndArray();

            Json.Num(w, "riskOff4h", ctx.RiskOff4h, 4);

            w.WriteStartObject("news");
            Json.TimeOrNull(w, "updatedUtc", ctx.NewsUpdatedUtc);
            w.WriteString("state", ctx.NewsState);
            w.WriteStartArray("items");
            // Takes the first N items in the context's own order. A limit of 0 yields an empty
            // items array.
            foreach (var a in ctx.News.Take(query.News))
            {
                w.WriteStartObject();
                w.WriteString("publishedUtc", a.Item.PublishedUtc.ToString("O", CultureInfo.InvariantCulture));
                w.WriteString("source", a.Item.Source);
                w.WriteString("title", a.Item.Title);
                w.WriteString("link", a.Item.Link);
                Json.Strings(w, "currencies", a.Currencies);
                w.WriteNumber("net", Math.Round(a.Net, 4));
                w.WriteNumber("hawkish", Math.Round(a.Hawkish, 4));
                w.WriteNumber("riskOff", Math.Round(a.RiskOff, 4));
                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteEndObject();

            // Una riga per ogni basket che gira: il forecast di volatilità, la media a 30 giorni, il ratio e
            // l'effetto sulla soglia d'ingresso.
            w.WriteStartArray("volatility");
            // Only running baskets get a volatility row. Stopped ones are skipped, so this array
            // can be shorter than the basket list.
            foreach (var b in baskets)
            {
                if (b.Running is not { } run)
                {
                    continue;
                }

                var vol = run.Vol;
                var ratio = vol.Ratio;
                w.WriteStartObject();
                w.WriteString("basket", b.Name);
                w.WriteString("model", vol.ActiveModel);
                Json.Num(w, "sigmaForecast", vol.ForecastSigma, 8);
                Json.Num(w, "sigmaAverage30d", vol.Average30dSigma, 8);
                Json.Num(w, "ratio", ratio, 4);
                // Clamps the forecast-to-average ratio into [VolScaleMin, VolScaleMax]. For
                // example, a ratio of 1.8 with bounds 0.8–1.5 gives 1.5. A non-finite ratio stays
                // NaN instead of being clamped to a bound.
                Json.Num(w, "zInScale", double.IsFinite(ratio) ? Math.Clamp(ratio, t.VolScaleMin, t.VolScaleMax) : double.NaN, 4);
                w.WriteNumber("bars", vol.Bars);
                w.WriteEndObject();
            }

            w.WriteEndArray();
        });

    /// <summary>Dettaglio di un basket fermo: la sua valutazione, una riga per ogni scheda nel dock. Niente storici.</summary>
    public static byte[] IdleBasketDetail(BasketDefinition d, ThresholdsView t, BasketContextFeatures features, DateTime now) =>
        Json.Bytes(w =>
        {
            // Derives the synthetic cross from the two legs. If that fails, the header shows "?"
            // and a sign of 1.
            var cross = SyntheticCross.TryDerive(d.A, d.B, out var derived) ? derived : null;
            Json.TimeOrNull(w, "asOfUtc", now);
            // An enabled idle basket shows state "Idle" with an empty reason. A disabled one shows
            // "Disabled", and the same disabled text fills both reason and intent. disabledUntil
            // is always null here.
            Header(w, d.Name, d.A, d.B, cross?.Symbol ?? "?", cross?.SignB ?? 1, d.Enabled,
                d.Enabled ? string.Empty : "disattivato nella strategia (Impostazioni ▸ Strategia)",
                null, d.Enabled ? "Idle" : "Disabled",
                d.Enabled ? "il bot è fermo" : "disattivato nella strategia (Impostazioni ▸ Strategia)");
            // Uses nulls and empty arrays so the key set matches BasketDetail exactly, letting the
            // client render both without branching on shape.
            w.WriteNull("lastDecision");
            // With no evaluation, the effective zIn is NaN and zStop falls back to the configured
            // threshold, since no position supplies one.
            Thresholds(w, t, double.NaN, null, t.TpPips);
            w.WriteNull("eval");
            w.WriteNull("sizing");
            Context(w, features);
            w.WriteStartObject("ml");
            w.WriteNull("pMl");
            w.WriteBoolean("active", false);
            w.WriteStartArray("features");
            w.WriteEndArray();
            w.WriteEndObject();
            w.WriteStartObject("vol");
            w.WriteNull("sigmaForecast");
            w.WriteNull("sigmaAverage30d");
            w.WriteString("model", string.Empty);
            w.WriteEndObject();
            w.WriteNull("position");
            w.WriteNull("pending");
            w.WriteStartArray("recent");
            w.WriteEndArray();
        });

    /// <summary>
    /// Writes a running basket from the engine view using the same key order as IdleBasketDetail.
    /// The state comes from TickWriter.StateOf, and intent comes from the basket view.
    /// </summary>
    public static byte[] BasketDetail(EngineView v, BasketView b, DateTime now) =>
        Json.Bytes(w =>
        {
            var t = v.Thresholds;
            var e = b.Evaluation;
            Json.TimeOrNull(w, "asOfUtc", v.PublishedUtc);
            Header(w, b.Name, b.PairA, b.PairB, b.Cross, b.SignB, b.Enabled, b.DisabledReason,
                b.DisabledUntilUtc, TickWriter.StateOf(b), b.Intent);

            if (b.LastDecision is { } last)
            {
                w.WriteStartObject("lastDecision");
                w.WriteString("kind", last.Kind.ToString());
                Json.Strings(w, "reasonCodes", last.ReasonCodes);
                w.WriteString("motivazione", last.Motivazione);
                Json.TimeOrNull(w, "atUtc", last.AtUtc);
                w.WriteEndObject();
            }
            else
            {
                w.WriteNull("lastDecision");
            }

            // An open position's own zStop overrides the configured one, because the level fixed
            // at entry is what the trade is measured against. The TP comes from the basket rather
            // than the thresholds.
            Thresholds(w, t, e.ZInEffective, b.Position?.ZStop, b.TpPips);

            w.WriteStartObject("eval");
            Json.Num(w, "z", e.Z, 4);
            Json.Num(w, "dPips", e.DPips);
            Json.Num(w, "rhoW", e.RhoW, 4);
            Json.Num(w, "rhoShort", e.RhoShort, 4);
            Json.Num(w, "halfLife", e.HalfLife);
            Json.Num(w, "atrPipsA", e.AtrPipsA);
            Json.Num(w, "atrPipsB", e.AtrPipsB);
            Json.Num(w, "sigmaX", e.SigmaX, 8);
            Json.Num(w, "ewmaVolX", e.EwmaVolX, 8);
            Json.Num(w, "trendStrength", e.TrendStrength);
            Json.Num(w, "priceA", e.PriceA > 0 ? e.PriceA : double.NaN, 6);
            Json.Num(w, "priceB", e.PriceB > 0 ? e.PriceB : double.NaN, 6);
            Json.Num(w, "spreadPipsA", e.SpreadPipsA);
            Json.Num(w, "spreadPipsB", e.SpreadPipsB);
            Json.Num(w, "spreadMedianA", b.SpreadMedianA);
            Json.Num(w, "spreadMedianB", b.SpreadMedianB);
            Json.Num(w, "costPips", e.CostPips);
            Json.Num(w, "breakEvenWinRate", e.BreakEvenWinRate, 4);
            // The cost breakdown is written only when the last decision carries a cost gate;
            // otherwise cost is null.
            if (b.LastDecision?.Cost is { } costGate)
            {
                w.WriteStartObject("cost");
                w.WriteBoolean("passed", costGate.Passed);
                Json.Num(w, "markupPipsA", costGate.MarkupPipsA);
                Json.Num(w, "markupPipsB", costGate.MarkupPipsB);
                Json.Num(w, "overnightPips", costGate.OvernightPips);
                w.WriteString("reason", costGate.Reason);
                w.WriteEndObject();
            }
            else
            {
                w.WriteNull("cost");
            }

            w.WriteEndObject();

            // Sizing is written only when the last decision has sizing with Ok true. A failed or
            // missing sizing becomes null, so units from a rejected calculation are never shown.
            if (b.LastDecision?.Sizing is { Ok: true } s)
            {
                w.WriteStartObject("sizing");
                Json.Num(w, "unitsA", s.UnitsA, 4);
                Json.Num(w, "unitsB", s.UnitsB, 4);
                Json.Num(w, "notionalUsdA", s.NotionalUsdA, 2);
                Json.Num(w, "notionalUsdB", s.NotionalUsdB, 2);
                Json.Num(w, "lossAtStopUsd", s.LossAtStopUsd, 2);
                Json.Num(w, "effectiveLeverage", s.EffectiveLeverage, 3);
                Json.Num(w, "marginUsd", s.MarginUsd, 2);
                w.WriteString("bound", s.Bound);
                w.WriteEndObject();
            }
            else
            {
                w.WriteNull("sizing");
            }

            Context(w, b.Features);

            w.WriteStartObject("ml");
            Json.Num(w, "pMl", b.PMl, 4);
            w.WriteBoolean("active", b.MlActive);
            w.WriteStartArray("features");
            // Solo feature realmente calcolate, con il nome stabile e il label IT per la sezione a fisarmonica.
            if (b.MlFeatures is { } features)
            {
                // Stops at the shorter of the feature vector and the name table, so a length
                // mismatch never indexes past Names. Labels is read with the same index, so it
                // must be at least as long as Names.
                for (var i = 0; i < features.Count && i < LearningFeatures.Names.Length; i++)
                {
                    w.WriteStartObject();
                    w.WriteString("name", LearningFeatures.Names[i]);
                    w.WriteString("label", LearningFeatures.Labels[i]);
                    Json.Num(w, "value", features[i], 6);
                    w.WriteEndObject();
                }
            }

            w.WriteEndArray();
            w.WriteEndObject();

            w.WriteStartObject("vol");
            Json.Num(w, "sigmaForecast", b.Vol.ForecastSigma, 8);
            Json.Num(w, "sigmaAverage30d", b.Vol.Average30dSigma, 8);
            // With no bars, the model name is blanked so an unused model name is not shown.
            w.WriteString("model", b.Vol.Bars > 0 ? b.Vol.ActiveModel : string.Empty);
            w.WriteEndObject();

            // Dalla viste reali (motore + conto): numeri del trade e, se il ledger ce l'ha, i campi meccanici.
            if (b.Position is { } p)
            {
                // Combines the position view with the current evaluation for the live P&L and
                // z-distance figures.
                Position(w, p, e, t, now);
            }
            else
            {
                w.WriteNull("position");
            }

            if (b.Pending is { } pend)
            {
                w.WriteStartObject("pending");
                w.WriteString("leg", pend.Leg);
                Json.TimeOrNull(w, "decidedUtc", pend.DecidedUtc);
                // The age is measured from the decision time and clamped at zero.
                w.WriteNumber("ageSeconds", Math.Round(Math.Max(0, (now - pend.DecidedUtc).TotalSeconds)));
                Json.Num(w, "unitsA", pend.UnitsA, 4);
                Json.Num(w, "unitsB", pend.UnitsB, 4);
                Json.Num(w, "entryZ", pend.EntryZ, 4);
                w.WriteEndObject();
            }
            else
            {
                w.WriteNull("pending");
            }

            w.WriteStartArray("recent");
            // Iterates in reverse of the stored order.
            foreach (var r in b.Recent.Reverse())
            {
                w.WriteStartObject();
                w.WriteString("atUtc", r.AtUtc.ToString("O", CultureInfo.InvariantCulture));
                w.WriteString("evento", r.Evento);
                Json.Num(w, "z", r.Z, 4);
                w.WriteString("motivazione", r.Motivazione);
                w.WriteEndObject();
            }

            w.WriteEndArray();
        });

    private static void Header(
        Utf8JsonWriter w, string name, string pairA, string pairB, string cross, int signB,
        bool enabled, string disabledReason, DateTime? disabledUntil, string state, string intent)
    {
        w.WriteString("name", name);
        w.WriteString("pairA", pairA);
        w.WriteString("pairB", pairB);
        w.WriteString("cross", cross);
        // Normalizes the sign to ±1, counting 0 as positive. For example, −3 becomes −1 and 0
        // becomes 1.
        w.WriteNumber("signB", signB >= 0 ? 1 : -1);
        w.WriteBoolean("enabled", enabled);
        w.WriteString("disabledReason", disabledReason);
        Json.TimeOrNull(w, "disabledUntilUtc", disabledUntil);
        w.WriteString("state", state);
        w.WriteString("intent", intent);
    }

    private static void Thresholds(Utf8JsonWriter w, ThresholdsView t, double zInEffective, double? zStop, double tpPips)
    {
        w.WriteStartObject("thresholds");
        Json.Num(w, "zIn", t.ZIn, 4);
        Json.Num(w, "zInEffective", zInEffective, 4);
        Json.Num(w, "zOut", t.ZOut, 4);
        // A null zStop means no position, so the configured threshold is written instead.
        Json.Num(w, "zStop", zStop ?? t.ZStop, 4);
        Json.Num(w, "rhoMin", t.RhoMin, 4);
        Json.Num(w, "rhoShortMin", t.RhoShortMin, 4);
        Json.Num(w, "halfLifeMin", t.HalfLifeMin, 2);
        Json.Num(w, "halfLifeMax", t.HalfLifeMax, 2);
        Json.Num(w, "tpPips", tpPips, 2);
        w.WriteNumber("maxHoldingBars", t.MaxHoldingBars);
        Json.Num(w, "costMultiple", t.CostMultiple, 3);
        Json.Num(w, "spreadMedianMultiple", t.SpreadMedianMultiple, 3);
        Json.Num(w, "spreadAnomalyMultiple", t.SpreadAnomalyMultiple, 3);
        Json.Num(w, "mlMinProbability", t.MlMinProbability, 4);
        w.WriteEndObject();
    }

    private static void Context(Utf8JsonWriter w, BasketContextFeatures f)
    {
        w.WriteStartObject("context");
        // Negative values and int.MaxValue are treated as no value and written as null. Only 0
        // through int.MaxValue − 1 appear as minutes.
        Json.Num(w, "minutesToNextHigh", f.MinutesToNextHigh is >= 0 and < int.MaxValue ? f.MinutesToNextHigh : null, 0);
        Json.Num(w, "minutesSinceLastHigh", f.MinutesSinceLastHigh is >= 0 and < int.MaxValue ? f.MinutesSinceLastHigh : null, 0);
        Json.Num(w, "surpriseLast", f.SurpriseLast, 4);
        Json.Num(w, "netSentimentDiff1h", f.NetSentimentDiff1h, 4);
        Json.Num(w, "netSentimentDiff4h", f.NetSentimentDiff4h, 4);
        Json.Num(w, "netSentimentDiff24h", f.NetSentimentDiff24h, 4);
        Json.Num(w, "hawkishDiff", f.HawkishDiff, 4);
        Json.Num(w, "riskOff", f.RiskOff, 4);
        w.WriteNumber("newsCount", f.NewsCount);
        w.WriteString("nextEventLabel", f.NextEventLabel);
        w.WriteEndObject();
    }

    private static void Position(Utf8JsonWriter w, PositionView p, BasketEvaluation e, ThresholdsView t, DateTime now)
    {
        var pnlOpen = e.PnlOpenUsd;
        // Measures the distance to the z stop in the direction that hurts the trade: ZStop + Z for
        // a cross bought, ZStop − Z otherwise. For example, with ZStop 3.5, a short-cross trade at
        // Z 2.1 and a long-cross trade at Z −2.1 both give 1.4. A non-finite Z gives NaN.
        var zStopDistance = double.IsFinite(e.Z) ? (p.BuyCross ? e.Z + p.ZStop : p.ZStop - e.Z) : double.NaN;
        w.WriteStartObject("position");
        w.WriteString("basketId", p.BasketId);
        w.WriteBoolean("buyCross", p.BuyCross);
        w.WriteString("openedUtc", p.OpenedUtc.ToString("O", CultureInfo.InvariantCulture));
        w.WriteNumber("minutesOpen", Math.Round(Math.Max(0, (now - p.OpenedUtc).TotalMinutes)));
        w.WriteNumber("barsHeld", p.BarsHeld);
        w.WriteNumber("adds", p.Adds);
        Json.Num(w, "entryZ", p.EntryZ, 4);
        // lastAddZ has meaning only after at least one add, so it is empty while Adds is 0.
        Json.Num(w, "lastAddZ", p.Adds > 0 ? p.LastAddZ : double.NaN, 4);
        // A non-finite entry cost is shown as 0 rather than empty.
        Json.Num(w, "entryCostPips", double.IsFinite(p.EntryCostPips) ? p.EntryCostPips : 0, 2);
        Json.Num(w, "tpPips", p.TpPips, 2);
        Json.Num(w, "zStop", p.ZStop, 4);
        w.WriteNumber("maxAdds", p.MaxAdds);
        Json.Num(w, "pipsOpen", e.PipsOpen, 2);
        Json.Num(w, "pnlOpenUsd", pnlOpen, 2);
        w.WriteNumber("accruedFeesUsd", Math.Round(p.AccruedFeesUsd, 2));
        w.WriteNumber("maxLossUsd", Math.Round(p.MaxLossUsd, 2));
        // Adds the open P&L to the maximum loss. For example, a max loss of 200 with open P&L −50
        // gives 150.00 still available before the stop.
        Json.Num(w, "stopDistanceUsd", double.IsFinite(pnlOpen) ? p.MaxLossUsd + pnlOpen : double.NaN, 2);
        Json.Num(w, "zStopDistance", zStopDistance, 4);
        // Bars left before the time stop, clamped at zero. For example, a limit of 48 with 50 bars
        // held gives 0.
        Json.Num(w, "barsToTimeStop", Math.Max(0, t.MaxHoldingBars - p.BarsHeld), 0);
        w.WriteNumber("barsWithBrokenCorrelation", p.BarsWithBrokenCorrelation);
        w.WriteNumber("barsWithSpreadAnomaly", p.BarsWithSpreadAnomaly);
        w.WriteNumber("equityAtEntry", Math.Round(p.EquityAtEntry, 2));
        w.WriteString("entryMotivazione", p.EntryMotivazione);
        w.WriteStartArray("legs");
        // Legs are always written A then B, matching pairA and pairB in the header.
        foreach (var l in new[] { p.A, p.B })
        {
            w.WriteStartObject();
            w.WriteString("leg", l.Leg);
            w.WriteString("symbol", l.Symbol);
            w.WriteString("side", l.IsBuy ? "buy" : "sell");
            Json.Num(w, "units", l.Units, 4);
            Json.Num(w, "totalUnits", l.TotalUnits, 4);
            Json.Num(w, "entryPrice", l.EntryPrice, 6);
            Json.Num(w, "bid", l.Bid, 6);
            Json.Num(w, "ask", l.Ask, 6);
            Json.Num(w, "pips", l.Pips, 2);
            Json.Num(w, "pnlUsd", l.PnlUsd, 2);
            w.WriteNumber("entryFeesUsd", Math.Round(l.EntryFeesUsd, 2));
            // A non-positive broker stop rate means no native stop is set, so it is written as
            // NaN.
            Json.Num(w, "nativeStopLoss", l.StopLossRate > 0 ? l.StopLossRate : double.NaN, 6);
            w.WriteStartArray("positionIds");
            foreach (var id in l.PositionIds)
            {
                w.WriteNumberValue(id);
            }
            w.WriteEndArray();
            // Broker-side figures for the leg are written when the view carries them; otherwise
            // venue is null.
            if (l.Venue is { } venue)
            {
                w.WriteStartObject("venue");
                Json.Num(w, "unrealizedPnl", venue.UnrealizedPnl, 2);
                w.WriteNumber("fees", Math.Round(venue.Fees, 2));
                Json.Num(w, "currentRate", venue.CurrentRate, 6);
                w.WriteNumber("margin", Math.Round(venue.Margin, 2));
                w.WriteNumber("leverage", venue.Leverage);
                w.WriteEndObject();
            }
            else
            {
                w.WriteNull("venue");
            }

            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteEndObject();
    }
}
