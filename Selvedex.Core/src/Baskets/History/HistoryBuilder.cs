/*
 * Turns the broker's closed trades, open positions and cash movements into PositionRecord rows,
 * and tags each row with the origin and basket that PositionOrigins resolves from the order
 * journal. Period filters those rows by closing time into standard or custom windows and merges
 * the legs of a basket into one unit. From these units it derives wins, losses, fees, net P&L and
 * drawdown, using EquityCurve and MaxDrawdown. EquitySvg draws the same curve, and the CSV methods
 * serialize positions, periods and the latest journal record for each client reference. Every
 * method is static and shares no state, but the statistics read the Origin, BasketId, IsOpen and
 * ClosedUtc fields that Positions fills in, so Positions must run first.
 */
using System.Globalization;
using System.Text;
using Selvedex.Core.Broker;

namespace Selvedex.Core.Baskets.History;

/// <summary>
/// Assemblaggio dello storico: a partire dai trade chiusi e dalle posizioni
/// aperte dello storico eToro e dal diario degli ordini, ricostruisce per ogni
/// posizione origine, basket, fee e P&amp;L, e produce le aggregazioni per
/// periodo. Tutto puro sul modello dati, senza rete ne' stato del bot.
/// </summary>
public static class HistoryBuilder
{
    /// <summary>
    /// Intestazione del diario degli ordini; condivisa tra il motore, che la
    /// scrive, e il resoconto, che la riconosce per saltarla.
    /// </summary>
    public const string OrdersHeader =
        "ts;basket_id;basket;strumento;verso;leg;unita_richieste;unita_eseguite;"
        + "prezzo_richiesto;prezzo_eseguito;slippage_pip;stato;esito;order_id;position_id;fee;motivazione";

    /// <summary>
    /// Costruisce le righe delle posizioni: le chiuse dalla cronologia eToro,
    /// le aperte dalla posizione in vita, piu' i movimenti di cassa, dalla
    /// chiusura piu' recente alla meno recente, con le aperte in testa.
    /// Origine e basket vengono dal diario degli ordini confrontato con i
    /// regolamenti dei basket.
    /// </summary>
    /// <param name="closed">Posizioni chiuse restituite dalla cronologia eToro.</param>
    /// <param name="open">Posizioni aperte correnti.</param>
    /// <param name="baskets">Regolamenti raggruppati del diario degli ordini.</param>
    /// <param name="orders">Tutte le righe del diario degli ordini.</param>
    /// <param name="cash">Movimenti di cassa, anche vuoti.</param>
    /// <param name="symbolOf">Convenzione sul simbolo dato l'instrumentId eToro.</param>
    /// <param name="pipOf">Dimensione del pip, per il P&amp;L in pip coerente col diario.</param>
    /// <param name="nowUtc">Istante corrente.</param>
    /// <returns>Le righe ordinate per chiusura decrescente, aperte in testa.</returns>
    public static List<PositionRecord> Positions(
        IReadOnlyList<ClosedTrade> closed, IReadOnlyList<BrokerPosition> open,
        IReadOnlyList<BasketOutcomeRow> baskets, IReadOnlyList<OrderRecord> orders,
        IReadOnlyList<CashMovementRecord> cash,
        Func<long, string> symbolOf, Func<string, double> pipOf, DateTime nowUtc)
    {
        // This overload checks only the two journal inputs it uses itself; the overload it
        // delegates to validates the remaining arguments.
        ArgumentNullException.ThrowIfNull(baskets);
        ArgumentNullException.ThrowIfNull(orders);

        // PositionOrigins is built once from the journal and the basket settlements, so every
        // position below is classified against the same lookup.
        return Positions(
            closed,
            open,
            new PositionOrigins(orders, baskets),
            cash,
            symbolOf,
            pipOf,
            nowUtc);
    }

    /// <summary>
    /// Costruisce le righe delle posizioni con l'origine di ogni posizione
    /// gia' risolta.
    /// </summary>
    /// <param name="closed">Posizioni chiuse restituite dalla cronologia eToro.</param>
    /// <param name="open">Posizioni aperte correnti.</param>
    /// <param name="origins">Origine di ogni posizione.</param>
    /// <param name="cash">Movimenti di cassa, anche vuoti.</param>
    /// <param name="symbolOf">Convenzione sul simbolo dato l'instrumentId eToro.</param>
    /// <param name="pipOf">Dimensione del pip, per il P&amp;L in pip coerente col diario.</param>
    /// <param name="nowUtc">Istante corrente.</param>
    /// <returns>Le righe ordinate per chiusura decrescente, aperte in testa.</returns>
    public static List<PositionRecord> Positions(
        IReadOnlyList<ClosedTrade> closed, IReadOnlyList<BrokerPosition> open,
        PositionOrigins origins, IReadOnlyList<CashMovementRecord> cash,
        Func<long, string> symbolOf, Func<string, double> pipOf, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(closed);
        ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(origins);
        ArgumentNullException.ThrowIfNull(cash);
        ArgumentNullException.ThrowIfNull(symbolOf);
        ArgumentNullException.ThrowIfNull(pipOf);

        // Rows are appended as closed trades, then open positions, then cash movements; only the
        // final sort decides the output order.
        var rows = new List<PositionRecord>();
        foreach (var t in closed)
        {
            var symbol = symbolOf(t.InstrumentId);
            var (origin, basketId, basket, exitReason) = origins.Classify(t.PositionId);
            var pip = pipOf(symbol);
            // The pip distance is signed by direction: a buy gains when the close is above the
            // open, and a sell when it is below. For example, opening at 1.1000 and closing at
            // 1.1025 with pip 0.0001 gives 25 for a buy and -25 for a sell. A pip size that is not
            // positive gives NaN instead of a division by zero.
            var pips = pip > 0
                ? ((t.IsBuy ? t.CloseRate - t.OpenRate : t.OpenRate - t.CloseRate) / pip)
                : double.NaN;
            // Gross comes from NetProfit and net from NetUsd as reported. Only rows classified
            // "esterna" get an explanatory note.
            rows.Add(new PositionRecord(
                t.PositionId, symbol, t.IsBuy, t.Units, t.OpenRate, t.CloseRate,
                t.OpenedUtc, t.ClosedUtc, t.NetProfit, t.Fees, t.NetUsd, pips,
                origin, basketId, basket, exitReason, false,
                origin == "esterna" ? "posizione non aperta dal bot" : string.Empty));
        }

        foreach (var p in open)
        {
            var symbol = symbolOf(p.InstrumentId);
            var (origin, basketId, basket, _) = origins.Classify(p.PositionId);
            var pip = pipOf(symbol);
            // Open positions also need a positive current rate, so a missing quote gives NaN pips
            // instead of a distance measured from zero.
            var pips = pip > 0 && p.CurrentRate > 0
                ? ((p.IsBuy ? p.CurrentRate - p.OpenRate : p.OpenRate - p.CurrentRate) / pip)
                : double.NaN;
            // Open rows have no closing time and use the current rate as their closing price.
            // Gross is rebuilt as unrealized P&L plus fees, net is the unrealized P&L itself, and
            // IsOpen is true.
            rows.Add(new PositionRecord(
                p.PositionId, symbol, p.IsBuy, p.Units, p.OpenRate, p.CurrentRate,
                p.OpenedUtc, null,
                p.UnrealizedPnl + p.Fees, p.Fees, p.UnrealizedPnl, pips,
                origin, basketId, basket, string.Empty, true, "aperta: P&L corrente"));
        }

        foreach (var m in cash)
        {
            // A cash movement becomes a pseudo-position with id 0, symbol USD and zero units and
            // prices. Its opening and closing times both equal the movement time, and the amount
            // serves as both gross and net. The sign of the amount selects deposit or withdrawal,
            // and zero counts as a deposit.
            rows.Add(new PositionRecord(
                0, "USD", m.Amount >= 0, 0, 0, 0, m.TimeUtc, m.TimeUtc,
                m.Amount, 0, m.Amount, double.NaN, "movimento di cassa", string.Empty, string.Empty,
                m.Amount >= 0 ? "deposito" : "prelievo", false, m.Motivazione));
        }

        // Sorts by closing time, newest first, with a null time mapped to DateTime.MaxValue so
        // open rows come first. List.Sort is unstable, so rows with equal times may appear in any
        // order.
        rows.Sort((a, b) => (b.ClosedUtc ?? DateTime.MaxValue)
            .CompareTo(a.ClosedUtc ?? DateTime.MaxValue));
        return rows;
    }

    /// <summary>
    /// Calcola le statistiche per i periodi standard (oggi, ieri, 7 e 30
    /// giorni, mese corrente e precedente, anno corrente, tutto) piu' un
    /// eventuale periodo personalizzato: il mese corrente copre il mese
    /// solare in corso, l'altro il precedente.
    /// </summary>
    public static List<PeriodStats> Periods(
        IReadOnlyList<PositionRecord> positions, DateTime nowUtc,
        (DateTime From, DateTime To)? custom = null)
    {
        ArgumentNullException.ThrowIfNull(positions);

        // today keeps the Kind of nowUtc, while the month and year bounds are built explicitly as
        // UTC.
        var today = nowUtc.Date;
        var monthStart = new DateTime(nowUtc.Year, nowUtc.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var monthPrevStart = monthStart.AddMonths(-1);
        var yearStart = new DateTime(nowUtc.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The start of "tutto" is the earliest OpenedUtc across every row, including open
        // positions and cash movements; with no rows it falls back to today.
        var first = positions.Count > 0 ? positions.Min(p => p.OpenedUtc) : today;

        // Every window excludes its end. Rolling windows end one second after nowUtc, so a row
        // closed exactly at nowUtc is included. "tutto" starts on the day of the first opening, or
        // yesterday if nothing opened before today: a first opening today at 09:00 gives a start
        // of yesterday at midnight.
        var specs = new List<(string Label, DateTime From, DateTime To)>
        {
            ("oggi", today, today.AddDays(1)),
            ("ieri", today.AddDays(-1), today),
            ("7 giorni", nowUtc.AddDays(-7), nowUtc.AddSeconds(1)),
            ("30 giorni", nowUtc.AddDays(-30), nowUtc.AddSeconds(1)),
            ("mese corrente", monthStart, monthStart.AddMonths(1)),
            ("mese precedente", monthPrevStart, monthStart),
            ("anno", yearStart, yearStart.AddYears(1)),
            ("tutto", first < today ? first.Date : today.AddDays(-1), nowUtc.AddSeconds(1))
        };
        if (custom is { } c)
        {
            specs.Add(("personalizzato", c.From, c.To));
        }

        // Each window is computed independently over the full list, in the order declared above,
        // with the custom window last.
        return specs.Select(p => Period(p.Label, p.From, p.To, positions)).ToList();
    }

    /// <summary>
    /// Statistiche di un singolo periodo [<paramref name="fromUtc"/>,
    /// <paramref name="toUtc"/>): un basket conta al netto della somma delle
    /// sue gambe chiuse nel periodo, livello da cui si legge il suo risultato;
    /// i movimenti di cassa sono esclusi dal P&amp;L e riportati a parte.
    /// </summary>
    public static PeriodStats Period(
        string label, DateTime fromUtc, DateTime toUtc, IReadOnlyList<PositionRecord> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);

        // Only closed rows that are neither cash movements nor external, and whose closing time
        // falls in [from, to), are counted. They are ordered by closing time so the equity curve
        // and drawdown follow the chronology.
        var rows = positions
            .Where(p => !p.IsOpen && p.Origin != "movimento di cassa" && p.Origin != "esterna"
                && p.ClosedUtc is { } c && c >= fromUtc && c < toUtc)
            .OrderBy(p => p.ClosedUtc).ToList();
        // Cash movements are matched by OpenedUtc, which equals their closing time, and are summed
        // separately from the trading P&L.
        var cash = positions.Where(p => p.Origin == "movimento di cassa"
            && p.OpenedUtc >= fromUtc && p.OpenedUtc < toUtc).Sum(p => p.PnlNetUsd);
        var partecipanti = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in rows.Where(p => p.Origin == "basket" && p.BasketId.Length > 0)
            .Select(p => p.BasketId))
        {
            partecipanti.Add(id);
        }

        // Units are counted as each distinct non-empty basket id once, plus every row that is not
        // a basket leg. For example, legs of baskets A, A and B plus one standalone row give 2 + 1
        // = 3.
        var basket = partecipanti.Count + rows.Count(
            p => p.Origin != "basket" || p.BasketId.Length == 0);
        var perBasket = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var p in rows)
        {
            // Basket legs share their basket id as the key, while each standalone row gets its own
            // key made of '#' and its position id, so it forms a unit by itself.
            var key = p.Origin == "basket" && p.BasketId.Length > 0
                ? p.BasketId
                : "#" + p.PositionId.ToString(CultureInfo.InvariantCulture);
            perBasket[key] = perBasket.GetValueOrDefault(key) + p.PnlNetUsd;
        }

        // Wins and losses are counted per unit, not per leg, and a unit with a net of exactly zero
        // counts as lost. For example, basket A with legs of +5 and -8 nets -3 and counts as one
        // loss.
        var vinte = perBasket.Values.Count(v => v > 0);
        var perse = perBasket.Values.Count(v => v <= 0);
        // Gross, fees and net are summed over individual legs, so grouping does not affect them.
        var lordo = rows.Sum(p => p.PnlGrossUsd);
        var fees = rows.Sum(p => p.FeesUsd);
        var netto = rows.Sum(p => p.PnlNetUsd);
        // Drawdown uses only this period's rows, with the running total starting from zero at the
        // window start.
        var dd = MaxDrawdown(EquityCurve(rows));
        // The cash clause is added only when the cash sum is non-zero, and it is written with an
        // explicit sign and two decimals.
        var note = rows.Count == 0
            ? "nessuna posizione chiusa nel periodo"
            : FormattableString.Invariant(
                $"{rows.Count} posizioni in {perBasket.Count} unità, realizzato dallo storico eToro, fee incluse nel netto{(cash != 0 ? FormattableString.Invariant($"; movimenti di cassa {cash:+0.00;-0.00} esclusi dal P&L") : string.Empty)}");
        // Win rate and the average net per basket both divide by the number of units; with no
        // units both are NaN rather than zero.
        return new PeriodStats(
            label, fromUtc, toUtc, basket, rows.Count, vinte, perse,
            perBasket.Count > 0 ? (double)vinte / perBasket.Count : double.NaN,
            lordo, fees, netto,
            perBasket.Count > 0 ? netto / perBasket.Count : double.NaN, dd, cash, note);
    }

    /// <summary>Curva equity realizzata dalle posizioni ordinate per chiusura.</summary>
    public static List<EquityPoint> EquityCurve(IEnumerable<PositionRecord> closed)
    {
        ArgumentNullException.ThrowIfNull(closed);

        double cumulato = 0;
        var punti = new List<EquityPoint>();
        // Rows without a closing time are skipped, and the rest are sorted again here, so callers
        // need not pre-sort. Each point holds the running net total after that closing.
        foreach (var t in closed.Where(p => p.ClosedUtc is not null).OrderBy(p => p.ClosedUtc))
        {
            cumulato += t.PnlNetUsd;
            punti.Add(new EquityPoint(t.ClosedUtc!.Value, cumulato));
        }

        return punti;
    }

    /// <summary>Massimo drawdown di una curva equity, in valore positivo.</summary>
    public static double MaxDrawdown(IReadOnlyList<EquityPoint> curve)
    {
        ArgumentNullException.ThrowIfNull(curve);

        // The peak starts at zero rather than at the first point, so a curve that opens below zero
        // counts its drop from zero. For example, cumulative values 5, -3, 8, 2 give a drop of 8
        // from peak 5 and then 6 from peak 8, so the result is 8.
        double picco = 0, dd = 0;
        foreach (var p in curve)
        {
            picco = Math.Max(picco, p.CumulativeNetUsd);
            dd = Math.Max(dd, picco - p.CumulativeNetUsd);
        }

        return dd;
    }

    /// <summary>
    /// Curva equity realizzata come SVG dentro la pagina dello storico, con
    /// una linea tratteggiata sullo zero. Nessuna risorsa esterna.
    /// </summary>
    public static string EquitySvg(
        IReadOnlyList<EquityPoint> curve, int width = 640, int height = 160)
    {
        ArgumentNullException.ThrowIfNull(curve);

        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture,
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" role=\"img\" aria-label=\"curva dell'equity realizzata\">");

        // With fewer than two points no line can be drawn, so a centred text placeholder is drawn
        // instead.
        if (curve.Count >= 2)
        {
            // The vertical range always includes zero, so the dashed zero line lies inside the
            // chart. A flat range falls back to a span of 1, and identical times fall back to one
            // tick, which avoids dividing by zero.
            var lo = Math.Min(0, curve.Min(p => p.CumulativeNetUsd));
            var hi = Math.Max(0, curve.Max(p => p.CumulativeNetUsd));
            var span = hi - lo < 1e-9 ? 1 : hi - lo;
            var t0 = curve[0].TimeUtc.Ticks;
            var t1 = curve[^1].TimeUtc.Ticks;
            var tSpan = t1 - t0 <= 0 ? 1L : t1 - t0;

            // Y is flipped because SVG coordinates grow downward, and an 8-unit margin maps lo to
            // height-8 and hi to 8. With height 160, lo -50 and hi 150, zero sits at 152 -
            // 50/200*144 = 116.
            var zero = height - 8 - ((0 - lo) / span * (height - 16));
            sb.Append(CultureInfo.InvariantCulture,
                $"<line x1=\"0\" y1=\"{zero:0.#}\" x2=\"{width}\" y2=\"{zero:0.#}\" stroke=\"currentColor\" stroke-opacity=\"0.25\" stroke-dasharray=\"4 4\"/>");

            sb.Append("<polyline fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" points=\"");
            foreach (var p in curve)
            {
                // X places the first point at 2 and the last at width-2, in proportion to elapsed
                // ticks. Coordinates are rounded to one decimal with invariant culture, so the
                // separator is always a dot.
                var x = ((p.TimeUtc.Ticks - t0) / (double)tSpan * (width - 4)) + 2;
                var y = height - 8 - ((p.CumulativeNetUsd - lo) / span * (height - 16));
                sb.Append(FormattableString.Invariant($"{x:0.#},{y:0.#} "));
            }

            sb.Append("\"/>");
        }
        else
        {
            sb.Append(CultureInfo.InvariantCulture,
                $"<text x=\"{width / 2}\" y=\"{height / 2}\" text-anchor=\"middle\" fill=\"currentColor\" fill-opacity=\"0.6\" font-size=\"13\">nessuna posizione chiusa</text>");
        }

        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>Serializza le righe delle posizioni (separatore <c>;</c>).</summary>
    public static string PositionsCsv(IEnumerable<PositionRecord> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var sb = new StringBuilder();
        // These headers are written here while each row's values come from its own ToCsv, so the
        // two must list columns in the same order.
        sb.AppendLine(
            "position_id;strumento;verso;unita;prezzo_apertura;prezzo_chiusura;aperta_utc;chiusa_utc;"
            + "pnl_lordo_usd;fee_usd;pnl_netto_usd;pip;origine;basket_id;basket;motivo_uscita;aperta;"
            + "durata_min;motivazione");
        foreach (var r in rows)
        {
            sb.AppendLine(r.ToCsv());
        }

        return sb.ToString();
    }

    /// <summary>Serializza le statistiche per periodo (separatore <c>;</c>).</summary>
    public static string PeriodsCsv(IEnumerable<PeriodStats> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var sb = new StringBuilder();
        // As with positions, this header and PeriodStats.ToCsv must keep the same column order.
        sb.AppendLine(
            "periodo;da_utc;a_utc;n_basket;n_posizioni;vinti;persi;win_rate;pnl_lordo;fee;pnl_netto;"
            + "media_per_basket;max_dd;movimenti_di_cassa;motivazione");
        foreach (var r in rows)
        {
            sb.AppendLine(r.ToCsv());
        }

        return sb.ToString();
    }

    /// <summary>
    /// Ultimo stato di ogni gamba (per clientRef), dalla gamba inviata piu'
    /// di recente alla meno recente.
    /// </summary>
    public static List<OrderRecord> LatestOrders(IReadOnlyList<OrderRecord> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        // Both maps are keyed by ClientRef. The latest state means the last record in list order,
        // not the one with the greatest Ts, while the send time is the Ts of the first record
        // seen.
        var ultimi = new Dictionary<string, OrderRecord>(StringComparer.Ordinal);
        var inviati = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        foreach (var o in lines)
        {
            if (!inviati.ContainsKey(o.ClientRef))
            {
                inviati[o.ClientRef] = o.Ts;
            }

            ultimi[o.ClientRef] = o;
        }

        // Legs are ordered by their first appearance, newest first, so later updates to a leg
        // never move it in the list.
        return ultimi.Values.OrderByDescending(o => inviati[o.ClientRef]).ToList();
    }

    /// <summary>Serializza le righe del diario grezzo degli ordini (separatore <c>;</c>).</summary>
    public static string OrdersCsv(IEnumerable<OrderRecord> rows)
    {
        // Non-finite values such as NaN become empty fields. Finite values keep at most six
        // decimals in invariant format, so 1.23456789 becomes 1.234568.
        static string N(double v) => double.IsFinite(v)
            ? v.ToString("0.######", CultureInfo.InvariantCulture) : string.Empty;

        ArgumentNullException.ThrowIfNull(rows);

        var sb = new StringBuilder();
        sb.AppendLine(OrdersHeader);
        foreach (var o in rows)
        {
            // The timestamp uses the round-trip "O" format. Only the motivation text is sanitized,
            // with semicolons turned into commas and newlines into spaces, so that the field keeps
            // each record on one line.
            sb.AppendLine(string.Join(';',
                o.Ts.ToString("O", CultureInfo.InvariantCulture),
                o.BasketId, o.Basket, o.Symbol, o.IsBuy ? "long" : "short", o.Leg.ToString(),
                N(o.RequestedUnits), N(o.ExecutedUnits), N(o.RequestedPrice), N(o.FillRate),
                N(o.SlippagePips), o.Status, o.Resolution.ToString(),
                o.OrderId.ToString(CultureInfo.InvariantCulture),
                o.PositionId.ToString(CultureInfo.InvariantCulture), N(o.Fees),
                o.Motivazione.Replace(';', ',').Replace('\n', ' ').Replace('\r', ' ')));
        }

        return sb.ToString();
    }
}
