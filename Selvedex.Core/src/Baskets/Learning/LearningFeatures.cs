/*
 * Defines a fixed 28-slot feature vector and keeps its producers aligned: From computes it live
 * from a BasketContext and BasketEvaluation, WriteVector serialises it into a ledger line, and
 * ReadEntryLine and ReadDecisionLine rebuild it from ledger JSON. Slots are positional, so every
 * producer must emit values in the order of Names. Missing or non-finite values become per-column
 * neutrals: halfLife 96, regimeTrend 20, the two minute columns 1440, volRatio 1, lastNOutcomes
 * 0.5, and 0 otherwise. These neutrals are hard-coded in From and FromEvaluationFields and looked
 * up by name in Neutral, so changing one means changing all three.
 */
using System.Globalization;
using System.Text.Json;

namespace Selvedex.Core.Baskets.Learning;

/// <summary>
/// Il vettore di feature con cui la rete impara, e la sua lettura dalla riga di
/// registro a ritroso. Non e' un lotto che si compra:
/// e' l'informazione con cui si decide se comprarlo.
///
/// <para>
/// L'unica definizione vive qui: <see cref="From"/> la riempie nella decisione
/// e <see cref="FromLedgerLine"/> la rilegge al settlement (la riga `ingresso`).
/// L'allenamento e l'inferenza leggono la stessa forma: niente derive tra
/// l'addestramento e il runtime. Il vettore e' una colonna numerica
/// dentro il record, sotto la chiave <see cref="VectorField"/>.
/// </para>
/// </summary>
public static class LearningFeatures
{
    /// <summary>Nome del campo JSON del vettore nella riga di decisione e nell'ingresso.</summary>
    public const string VectorField = "features";

    /// <summary>I nomi delle feature, in ordine: la chiave canonica nell'audit.</summary>
    public static readonly string[] Names =
    [
        "z", "abs_z", "rho_W", "rho_20", "halfLife", "atrA", "atrB", "sigmaX",
        "ewmaVolX", "regimeTrend", "costPips", "spreadA", "spreadB", "hourSin",
        "hourCos", "dow", "minutesToNextHigh", "minutesSinceLastHigh", "surpriseLast",
        "netSentDiff_1h", "netSentDiff_4h", "netSentDiff_24h", "hawkishDiff", "riskOff",
        "newsCount", "volRatio", "lastNOutcomes", "buy_cross",
    ];

    /// <summary>Le etichette in italiano con cui la rete dice <i>perche'</i> ha deciso cosi', nello stesso ordine di <see cref="Names"/>.</summary>
    public static readonly string[] Labels =
    [
        "z-score del cross", "|z|", "correlazione ρ sulla finestra", "correlazione ρ su 20 barre", "emivita (barre)",
        "ATR gamba A (pip)", "ATR gamba B (pip)", "deviazione standard del cross", "volatilità EWMA del cross",
        "forza del trend (tipo ADX)", "costo stimato (pip)", "spread gamba A (pip)", "spread gamba B (pip)",
        "ora del giorno (seno)", "ora del giorno (coseno)", "giorno della settimana",
        "minuti al prossimo evento ad alto impatto", "minuti dall'ultimo evento ad alto impatto", "sorpresa dell'ultimo dato",
        "differenza di sentiment 1 h", "differenza di sentiment 4 h", "differenza di sentiment 24 h",
        "differenza hawkish", "risk-off", "notizie nelle ultime 24 h",
        "volatilità prevista / media 30 g", "esito medio degli ultimi 10 basket", "acquisto del cross"
    ];

    /// <summary>
    /// Indici delle feature volRatio e lastNOutcomes nel vettore.
    /// </summary>
    public static readonly int VolRatioIndex = Array.IndexOf(Names, "volRatio");

    /// <summary>
    /// Static readonly fields initialise in textual order, so these lookups only work because Names
    /// is declared above them. Today they resolve to 25 and 26; a renamed entry would make IndexOf
    /// return -1.
    /// </summary>
    public static readonly int LastOutcomesIndex = Array.IndexOf(Names, "lastNOutcomes");

    /// <summary>Il numero di feature = la dimensione del vettore allenato e valutato.</summary>
    public static int Count => Names.Length;

    /// <summary>L'etichetta italiana di una feature, dato il suo nome canonico (se non c'e', il nome stesso).</summary>
    public static string LabelOf(string name)
    {
        // Array.IndexOf compares with string equality, so matching is exact and case-sensitive.
        var i = Array.IndexOf(Names, name);
        // Falls back to the name itself both for unknown names and for Labels shorter than Names;
        // for example, LabelOf("foo") returns "foo".
        return i < 0 || i >= Labels.Length ? name : Labels[i];
    }

    /// <summary>
    /// Il vettore del cross al momento della decisione: il dato al
    /// momento T, tutto dal contesto e dalla valutazione gia' eseguiti. <paramref name="buyCross"/>
    /// e' la direzione dello strumento sintetico.
    /// Le feature non disponibili prendono il valore neutro stabilito.
    /// </summary>
    public static double[] From(BasketContext ctx, BasketEvaluation e, bool buyCross)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(e);
        // Example: a forecast of 0.012 over a 30-day average of 0.008 gives 1.5. A NaN, infinite,
        // zero or negative average gives the neutral 1.
        var volRatio = double.IsFinite(ctx.SigmaForecast) && double.IsFinite(ctx.SigmaAverage30d)
            && ctx.SigmaAverage30d > 0 ? ctx.SigmaForecast / ctx.SigmaAverage30d : 1;
        // Each fallback passed to Or equals the column's Neutral value. HourSin, HourCos,
        // DayOfWeek and NewsCount go in unfiltered; WriteVector still replaces any non-finite
        // value when it writes.
        return
        [
            Or(e.Z, 0), Math.Abs(Or(e.Z, 0)), Or(e.RhoW, 0), Or(e.RhoShort, 0), Or(e.HalfLife, 96),
            Or(e.AtrPipsA, 0), Or(e.AtrPipsB, 0), Or(e.SigmaX, 0), Or(e.EwmaVolX, 0), Or(e.TrendStrength, 20),
            Or(e.CostPips, 0), Or(e.SpreadPipsA, 0), Or(e.SpreadPipsB, 0), e.HourSin, e.HourCos,
            e.DayOfWeek, Minutes(ctx.MinutesToNextHigh), Minutes(ctx.MinutesSinceLastHigh), Or(ctx.SurpriseLast, 0),
            Or(ctx.NetSentimentDiff1h, 0), Or(ctx.NetSentimentDiff4h, 0), Or(ctx.NetSentimentDiff24h, 0), Or(ctx.HawkishDiff, 0),
            Or(ctx.RiskOff, 0), ctx.NewsCount, volRatio, Or(ctx.LastOutcomes, 0.5), buyCross ? 1 : 0
        ];
    }

    /// <summary>
    /// Una riga del registro riletta per l'allenamento: il basket_id su
    /// cui risolvere l'etichetta, il ts per l'ordinamento, e il vettore della riga
    /// d'ingresso. Null quando la riga non e' d'ingresso o non ha un vettore.
    /// </summary>
    public static double[]? FromLedgerLine(string jsonLine, out string basketId, out DateTime ts)
    {
        var line = ReadEntryLine(jsonLine);
        // For a non-entry line, basketId is empty and ts is default(DateTime). Features can also
        // be null on an entry line that carries neither a usable vector nor config_hash.
        basketId = line?.BasketId ?? string.Empty;
        ts = line?.Ts ?? default;
        return line?.Features;
    }

    /// <summary>
    /// Una riga <c>d'ingresso</c> riletta per l'allenamento: basket_id,
    /// ts, vettore se presente e p_ML del momento (baseline). Null se non e' un
    /// ingresso. Una riga d'ingresso senza basket_id ha id vuoto.
    /// </summary>
    public static EntryLine? ReadEntryLine(string jsonLine)
    {
        // Malformed JSON makes JsonDocument.Parse throw JsonException rather than return null, so
        // callers reading whole files must handle it.
        using var doc = JsonDocument.Parse(jsonLine);
        var r = doc.RootElement;
        // A non-object root, a missing or non-string evento, or any value other than exactly
        // "ingresso" (case-sensitive) is not an entry line.
        if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("evento", out var ev)
            || ev.ValueKind != JsonValueKind.String || ev.GetString() != "ingresso")
        {
            return null;
        }
        var id = r.TryGetProperty("basket_id", out var idEl) && idEl.ValueKind == JsonValueKind.String
            ? idEl.GetString() ?? string.Empty : string.Empty;
        // A timestamp without an offset is taken as UTC, and one with an offset is shifted to UTC,
        // so the result always has Kind Utc. A missing, non-string or unparsable ts yields
        // default(DateTime).
        var ts = r.TryGetProperty("ts", out var tsEl) && tsEl.ValueKind == JsonValueKind.String
            && DateTime.TryParse(tsEl.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsed)
            ? parsed : default;
        // NaN marks an absent or non-numeric p_ML, so consumers must test for it with
        // double.IsNaN.
        var p = Num(r, "p_ML", double.NaN);
        // The stored vector is accepted only with exactly Count elements. A shorter or longer
        // array falls through to reconstruction from fields, or to null features.
        if (r.TryGetProperty(VectorField, out var arr) && arr.ValueKind == JsonValueKind.Array
            && arr.GetArrayLength() == Names.Length)
        {
            var vec = new double[Names.Length];
            var i = 0;
            foreach (var el in arr.EnumerateArray())
            {
                // Elements are taken per position: a JSON null, string or non-finite value at
                // index 4 (halfLife) becomes 96, and one at index 25 (volRatio) becomes 1.
                vec[i] = el.ValueKind == JsonValueKind.Number && double.IsFinite(el.GetDouble())
                    ? el.GetDouble() : Neutral(i);
                i++;
            }
            return new EntryLine(id, ts, vec, p);
        }
        // Senza il vettore: se la riga porta i campi dell'evaluation (config_hash),
        // il vettore si ricostruisce da quei campi.
        var features = r.TryGetProperty("config_hash", out _) ? FromEvaluationFields(r) : null;
        // Features stay null when the line has neither a vector of the right length nor
        // config_hash.
        return new EntryLine(id, ts, features, p);
    }

    // Il fallback del vettore per campo: stessi neutri di From,
    // letti dai campi dell'evaluation.
    private static double[] FromEvaluationFields(JsonElement r)
    {
        // Fields are read flat from the root under the same names as Names. A non-numeric value,
        // such as the string "1.5", counts as missing and takes the fallback.
        var z = Num(r, "z", 0);
        var sf = Num(r, "sigmaForecast", double.NaN);
        var sa = Num(r, "sigmaAverage30d", double.NaN);
        // volRatio is derived from the two sigma fields with the same rule as From; any stored
        // volRatio field is ignored.
        var volRatio = double.IsFinite(sf) && double.IsFinite(sa) && sa > 0 ? sf / sa : 1;
        // Only a JSON true counts as a buy. false, a missing field, or the number 1 all give 0.
        var buyCross = r.TryGetProperty("buy_cross", out var bc) && bc.ValueKind == JsonValueKind.True;
        // The minute columns go through Int, so a missing field becomes int.MaxValue and then 1440
        // in Minutes.
        return
        [
            z, Math.Abs(z), Num(r, "rho_W", 0), Num(r, "rho_20", 0), Num(r, "halfLife", 96),
            Num(r, "atrA", 0), Num(r, "atrB", 0), Num(r, "sigmaX", 0), Num(r, "ewmaVolX", 0), Num(r, "regimeTrend", 20),
            Num(r, "costPips", 0), Num(r, "spreadA", 0), Num(r, "spreadB", 0), Num(r, "hourSin", 0), Num(r, "hourCos", 0),
            Num(r, "dow", 0), Minutes(Int(r, "minutesToNextHigh")), Minutes(Int(r, "minutesSinceLastHigh")), Num(r, "surpriseLast", 0),
            Num(r, "netSentDiff_1h", 0), Num(r, "netSentDiff_4h", 0), Num(r, "netSentDiff_24h", 0), Num(r, "hawkishDiff", 0),
            Num(r, "riskOff", 0), Num(r, "newsCount", 0), volRatio, Num(r, "lastNOutcomes", 0.5), buyCross ? 1 : 0
        ];
    }

    /// <summary>
    /// Una riga di valutazione riletta come campione di allenamento: basket, basket_id,
    /// ts, evento, p_ML, mlActive, il vettore ricostruito dai campi dell'evaluation e
    /// le due sigma. Null se la riga non e' un oggetto con config_hash.
    /// </summary>
    public static DecisionLine? ReadDecisionLine(string jsonLine)
    {
        using var doc = JsonDocument.Parse(jsonLine);
        var r = doc.RootElement;
        // Any object with config_hash qualifies, whatever its evento, so entry lines that carry
        // evaluation fields are accepted here too.
        if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("config_hash", out _))
        {
            return null;
        }
        // Captures r; it returns an empty string for a missing or non-string property, so every
        // string in the record is non-null.
        string Str(string name) => r.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() ?? string.Empty : string.Empty;
        // An empty or unparsable ts yields default(DateTime). Parsed values are normalised to UTC
        // as in ReadEntryLine.
        var ts = DateTime.TryParse(Str("ts"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var parsed) ? parsed : default;
        // The record holds only strings, doubles and arrays copied out before the using disposes
        // doc, so no JsonElement outlives the document.
        return new DecisionLine(
            Str("basket"),
            Str("basket_id"),
            ts,
            Str("evento"),
            Num(r, "p_ML", double.NaN),
            r.TryGetProperty("mlActive", out var ml) && ml.ValueKind == JsonValueKind.True,
            FromEvaluationFields(r),
            Num(r, "sigmaForecast", double.NaN),
            Num(r, "sigmaAverage30d", double.NaN));
    }

    /// <summary>
    /// Il blocco <c>"features":[...]</c> di una riga di decisione. I valori si
    /// scrivono arrotondati a 8 decimali; un valore non finito diventa il neutro
    /// della sua colonna.
    /// </summary>
    public static void WriteVector(Utf8JsonWriter w, IReadOnlyList<double> features)
    {
        ArgumentNullException.ThrowIfNull(w);
        ArgumentNullException.ThrowIfNull(features);
        // The array is written as the named property "features", so the writer must be inside an
        // open object.
        w.WriteStartArray(VectorField);
        // The length is not checked against Count. Extra entries beyond the last column get
        // neutral 0, and a vector of any length other than Count is later ignored by
        // ReadEntryLine.
        for (var i = 0; i < features.Count; i++)
        {
            // Una feature non finita non deve arrivare qui: per sicurezza il neutro di colonna.
            w.WriteNumberValue(double.IsFinite(features[i]) ? Math.Round(features[i], 8) : Neutral(i));
        }
        w.WriteEndArray();
    }

    // Valore neutro per indice di feature (le feature mancanti vanno al
    // valore neutro, stabilito in fase in-sample).
    private static double Neutral(int index)
    {
        // Out-of-range indices give 0, which lets WriteVector and ReadEntryLine pass any position.
        if (index < 0 || index >= Names.Length)
        {
            return 0;
        }
        // Matching is by name rather than position, so reordering Names keeps each column's
        // neutral. These values must stay equal to the fallbacks used in From and
        // FromEvaluationFields.
        return Names[index] switch
        {
            "halfLife" => 96,
            "regimeTrend" => 20,
            "minutesToNextHigh" or "minutesSinceLastHigh" => 1440,
            "volRatio" => 1,
            "lastNOutcomes" => 0.5,
            _ => 0,
        };
    }

    /// <summary>
    /// NaN and both infinities take the fallback; for example, Or(double.NaN, 96) returns 96.
    /// </summary>
    private static double Or(double v, double fallback) => double.IsFinite(v) ? v : fallback;

    /// <summary>Un tempo mancante (sentinella <see cref="int.MaxValue"/>) e' una notizia ad alto impatto molto lontana: il neutro e' l'orizzonte.</summary>
    private static double Minutes(int v) => v == int.MaxValue || v < 0 ? 1440 : Math.Min(1440, v);

    /// <summary>
    /// Only JSON numbers are read. Strings, null, booleans and absent properties all give the
    /// fallback.
    /// </summary>
    private static double Num(JsonElement r, string name, double fallback) =>
        r.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number ? el.GetDouble() : fallback;

    /// <summary>
    /// A missing or non-numeric field gives int.MaxValue, which Minutes maps to 1440. A number that
    /// is not an Int32, such as 12.5 or 3e10, makes GetInt32 throw FormatException.
    /// </summary>
    private static int Int(JsonElement r, string name) =>
        r.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number ? el.GetInt32() : int.MaxValue;
}

/// <summary>Una riga <c>d'ingresso</c> riletta per l'allenamento.</summary>
public sealed record EntryLine(string BasketId, DateTime Ts, double[]? Features, double PAtEntry);

/// <summary>Una riga di valutazione riletta per l'allenamento, col vettore ricostruito dalla riga e le sigma prevista e media a 30 giorni.</summary>
public sealed record DecisionLine(string Basket, string BasketId, DateTime Ts, string Evento, double PMl, bool MlActive, double[] Features, double SigmaForecast, double SigmaAverage30d);
