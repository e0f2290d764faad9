/*
 * Builds a flat history record from a tracked order, writes it as one JSON line, and reads such
 * lines back. From copies the order's fields and computes slippage in pips, and ToJson writes
 * every key in one fixed order. Parse reverses ToJson by looking up each key by name, so key order
 * on input does not matter. Missing or wrongly typed fields fall back to empty, zero, NaN or
 * default, and only text that is not valid JSON yields null.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
namespace Selvedex.Core.Baskets.History;
/// <summary>
/// Un record per riga ms-lf di <c>order_history.jsonl</c>.
/// Il campo <c>ts</c> è ISO8601 UTC con precisione <c>ToString("O")</c> sulla
/// scrittura; qui viene riletto come <see cref="DateTime"/> UTC esplicito.
/// </summary>
/// <param name="Ts">Istante del tentativo, UTC.</param>
/// <param name="RunId">Identificativo della sessione (es. <c>selvedex</c>).</param>
/// <param name="Mode">Server di trading: <c>demo</c> o <c>real</c>.</param>
/// <param name="Basket">Nome del basket (verso esposizione netta).</param>
/// <param name="BasketId">Identificativo stabile del basket.</param>
/// <param name="Symbol">Simbolo dello strumento.</param>
/// <param name="InstrumentId">Strumento eToro.</param>
/// <param name="IsBuy">Verso dell'ordine.</param>
/// <param name="Leg">Gamba del ribilanciamento.</param>
/// <param name="RequestedUnits">Unità richieste dal pianificatore.</param>
/// <param name="ExecutedUnits">Unità dichiarate eseguite dal server.</param>
/// <param name="RequestedPrice">Prezzo di riferimento dichiarato (mid/ask/bid).</param>
/// <param name="FillRate">Prezzo di fill reale eToro.</param>
/// <param name="SlippagePips">Slippage in pip = exec − requested, con segno convenzionale.</param>
/// <param name="Status">Etichetta: PENDING/EXECUTED/IN PROCESS/REJECTED/…</param>
/// <param name="StatusId">Codice numerico eToro.</param>
/// <param name="Resolution">Esito macchina.</param>
/// <param name="OrderId">Order ID server.</param>
/// <param name="PositionId">Position ID server.</param>
/// <param name="ClientRef">Riferimento client dichiarato all'API.</param>
/// <param name="Fees">Commissione.</param>
/// <param name="Evento">Evento di ciclo di vita.</param>
/// <param name="Motivazione">Esito testuale informativo (stringa libera).</param>
public sealed record OrderRecord(
    DateTime Ts,
    string RunId,
    string Mode,
    string Basket,
    string BasketId,
    string Symbol,
    long InstrumentId,
    bool IsBuy,
    OrderLeg Leg,
    double RequestedUnits,
    double ExecutedUnits,
    double RequestedPrice,
    double FillRate,
    double SlippagePips,
    string Status,
    int StatusId,
    OrderResolution Resolution,
    long OrderId,
    long PositionId,
    string ClientRef,
    double Fees,
    string Evento,
    string Motivazione)
{
    /// <summary>Costruisce il record da un tentativo corrente su <see cref="TrackedOrder"/>.</summary>
    public static OrderRecord From(TrackedOrder o, string runId, string evento, DateTime? ts = null)
    {
        // The order is required here. The other arguments pass through unchecked, and a null runId
        // or evento ends up in the record as is.
        ArgumentNullException.ThrowIfNull(o);
        // A symbol shorter than six characters skips PipMath and uses a pip of 0.0001.
        double pip = o.Symbol.Length >= 6 ? PipMath.Pip(o.Symbol) : 0.0001;
        // Positive slippage means a worse fill for the order's side. For example, a buy requested
        // at 1.1000 and filled at 1.1002 with a pip of 0.0001 gives +2, and a sell with the same
        // prices gives −2. If either price is zero or negative, the result is NaN, which ToJson
        // writes as null.
        double slip = o.RequestedPrice > 0 && o.FillRate > 0
            ? (o.IsBuy ? o.FillRate - o.RequestedPrice : o.RequestedPrice - o.FillRate) / pip
            : double.NaN;
        // Without ts, the record is stamped with the current UTC time. Motivazione falls back to
        // the order's Error text when it is empty.
        return new OrderRecord(
            Ts: ts ?? DateTime.UtcNow, RunId: runId, Mode: o.Mode, Basket: o.Basket, BasketId: o.BasketId,
            Symbol: o.Symbol, InstrumentId: o.InstrumentId, IsBuy: o.IsBuy, Leg: o.Leg,
            RequestedUnits: o.RequestedUnits, ExecutedUnits: o.ExecutedUnits,
            RequestedPrice: o.RequestedPrice, FillRate: o.FillRate, SlippagePips: slip,
            Status: o.LastStatus, StatusId: o.StatusId, Resolution: o.Resolution,
            OrderId: o.OrderId, PositionId: o.PositionId, ClientRef: o.ClientRef, Fees: o.Fees,
            Evento: evento, Motivazione: o.Motivazione.Length > 0 ? o.Motivazione : o.Error);
    }
    /// <summary>Serializza la riga ms-lf garantendo ordine di chiavi fisso (diff-friendly).</summary>
    public string ToJson()
    {
        // The writer sits in its own inner block so that disposing it flushes the pending bytes
        // into buffer before ToArray reads them.
        using var buffer = new MemoryStream();
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            // The round-trip "O" format keeps full tick precision, and it ends in Z when Ts is of
            // UTC kind. Parse relies on this to read the value back as UTC.
            w.WriteString("ts", Ts.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            w.WriteString("run_id", RunId);
            w.WriteString("mode", Mode);
            w.WriteString("basket", Basket);
            w.WriteString("basket_id", BasketId);
            w.WriteString("strumento", Symbol);
            w.WriteNumber("instrument_id", InstrumentId);
            // Only the value "long" reads back as a buy, so any other text in this key becomes a
            // sell on Parse.
            w.WriteString("verso", IsBuy ? "long" : "short");
            w.WriteString("leg", Leg.ToString());
            // Units are rounded to 6 decimals and prices to 8, so a re-read value can differ
            // slightly from the one held in memory.
            w.WriteNumber("unita_richieste", Math.Round(RequestedUnits, 6));
            w.WriteNumber("unita_eseguite", Math.Round(ExecutedUnits, 6));
            Num(w, "prezzo_richiesto", RequestedPrice);
            Num(w, "prezzo_eseguito", FillRate);
            Num(w, "slippage_pip", SlippagePips);
            w.WriteString("stato", Status);
            w.WriteNumber("stato_id", StatusId);
            w.WriteString("esito", Resolution.ToString());
            w.WriteNumber("order_id", OrderId);
            w.WriteNumber("position_id", PositionId);
            w.WriteString("client_ref", ClientRef);
            Num(w, "fee", Fees);
            w.WriteString("evento", Evento);
            w.WriteString("motivazione", Motivazione);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
        // Writes a finite non-zero value rounded to 8 decimals and any other finite value as 0.
        // NaN and infinities are written as JSON null, which Parse turns back into NaN.
        static void Num(Utf8JsonWriter w, string name, double v)
        {
            // Negative zero fails the v != 0 test and is written as plain 0.
            if (double.IsFinite(v) && v != 0) w.WriteNumber(name, Math.Round(v, 8));
            else if (double.IsFinite(v)) w.WriteNumber(name, 0);
            else w.WriteNull(name); // NaN/Inf su .NET 10 Utf8JsonWriter senza opzioni li rifiuta
        }
    }
    /// <summary>Parse di una riga ms-lf riscritta da <see cref="ToJson"/>; null su riga malformata.</summary>
    public static OrderRecord? Parse(string line)
    {
        // A blank line returns null without trying to parse it.
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var r = doc.RootElement;
            // A missing key, a JSON null or a non-string value all read as an empty string.
            string S(string n) => r.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? string.Empty : string.Empty;
            // A missing key or a null number reads as NaN, matching how Num writes non-finite
            // values.
            double D(string n) => r.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : double.NaN;
            long L(string n) => r.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt64() : 0L;
            // The timestamp is read as UTC and converted to UTC. If it cannot be parsed, it
            // becomes default(DateTime) instead of rejecting the line.
            DateTime Tm(string n) => DateTime.TryParse(S(n), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var v) ? v : default;
            // Enum names written by ToString are read back by TryParse, and an unknown name yields
            // the enum's default value. Only JsonException is caught below, so a valid line with
            // odd fields still returns a record.
            return new OrderRecord(
                Ts: Tm("ts"), RunId: S("run_id"), Mode: S("mode"), Basket: S("basket"), BasketId: S("basket_id"),
                Symbol: S("strumento"), InstrumentId: L("instrument_id"), IsBuy: S("verso") == "long",
                Leg: Enum.TryParse<OrderLeg>(S("leg"), out var leg) ? leg : default,
                RequestedUnits: D("unita_richieste"), ExecutedUnits: D("unita_eseguite"),
                RequestedPrice: D("prezzo_richiesto"), FillRate: D("prezzo_eseguito"), SlippagePips: D("slippage_pip"),
                Status: S("stato"), StatusId: (int)L("stato_id"),
                Resolution: Enum.TryParse<OrderResolution>(S("esito"), out var esito) ? esito : default,
                OrderId: L("order_id"), PositionId: L("position_id"), ClientRef: S("client_ref"), Fees: D("fee"),
                Evento: S("evento"), Motivazione: S("motivazione"));
        }
        catch (JsonException) { return null; }
    }
};
