/*
 * Appends engine records to three journal files in one directory and reads them back. The writers
 * for decisions.jsonl, baskets.csv and orders.jsonl open lazily under one lock and flush after
 * every line. Decision lines are built outside the lock, and before each decision write the
 * current decisions file is moved aside to a dated decisions_yyyyMM file when the record's month
 * is later than the file's. Readers open files with full sharing so they never block the writer,
 * and most scans filter lines by plain substring before parsing JSON. PnL corrections and feature
 * masks go through a static per-path cache that parses only the bytes appended since the previous
 * scan.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// I due giornali append-only del basket engine, sotto data/baskets/ – e
/// nient'altro: vive nel motore per tenere Core agnostica su
/// cartelle ed eventi del runtime. I registri di mercato e i candidati stanno
/// in Selvedex.Core.Baskets.History; qui restano tenuta dei file, scambio col
/// motore e i migratori del formato.
///
/// Due giornali: decisions.jsonl (ingressi, modifiche,
/// uscite, note) in JSONL, e baskets.csv (un riepilogo per basket chiuso) in
/// CSV. Una riga per chiamata, mai riscrittura.
/// </summary>
public sealed partial class Ledger : IDisposable
{
    /// <summary>
    /// Serializes every write and the monthly rotation, so two threads never interleave partial
    /// lines and no write lands on a writer being closed or moved.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly string _directory;
    /// <summary>
    /// Each writer is null until its first write, set back to null by rotation (decisions only) and
    /// by Dispose, and reopened on the next write through ??= Open.
    /// </summary>
    private StreamWriter? _decisions;
    private StreamWriter? _baskets;
    private StreamWriter? _orders;
    /// <summary>
    /// Il mese del giornale decisions.jsonl aperto. Alla prima scrittura si legge
    /// dal primo record del file (o, se il file non c'è, dall'ora del record
    /// scritto), un'unica volta e senza tenerlo aperto.
    /// </summary>
    private string _decisionsMonth = string.Empty;

    public Ledger(string directory)
    {
        // Rejects null, empty and whitespace-only paths before anything touches the disk.
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _directory = directory;
        // Does nothing if the directory exists, so several ledgers can share one folder.
        Directory.CreateDirectory(directory);
    }

    /// <summary>Il giornale JSONL delle decisioni.</summary>
    public string DecisionsPath => Path.Combine(_directory, "decisions.jsonl");

    /// <summary>Il giornale CSV dei basket chiusi.</summary>
    public string BasketsPath => Path.Combine(_directory, "baskets.csv");

    /// <summary>Il giornale JSONL degli ordini inviati e dei fill.</summary>
    public string OrdersPath => Path.Combine(_directory, "orders.jsonl");
    /// <summary>
    /// Accoda un ordine o un fill. Se il file non è scrivibile la riga viene
    /// saltata e si avverte.
    /// </summary>
    public void Order(OrderRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        try
        {
            // The record is serialized before taking the lock, so the lock is held only for the
            // append and flush.
            string line = record.ToJson();
            lock (_gate)
            {
                // Append mode creates the file if missing and positions every write at its end.
                _orders ??= Open(OrdersPath);
                _orders.WriteLine(line);
                // Flushing per line pushes each record past the writer's 16 KB buffer at once, so
                // shared-mode readers see whole lines and a crash loses at most the line being
                // written.
                _orders.Flush();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"ledger: riga di ordine non scritta ({ex.Message})");
        }
    }

    /// <summary>
    /// Legge tutti gli ordini e i fill di orders.jsonl, nell'ordine del file;
    /// le righe non leggibili si saltano.
    /// </summary>
    public List<OrderRecord> ReadOrders()
    {
        // Lines that OrderRecord.Parse returns null for are dropped without a warning, and file
        // order is kept.
        List<OrderRecord> parsed = [];
        foreach (string line in ReadLines(OrdersPath))
        {
            OrderRecord? c = OrderRecord.Parse(line);
            if (c is not null) { parsed.Add(c); }
        }
        return parsed;
    }

    /// <summary>
    /// Estrae i segnali di ingresso scritti nei giornali decisions.jsonl a partire
    /// da un istante: una firma per gamba, con verso e unità. La fonte è il
    /// ledger, non la cache: al riavvio la cache è vuota.
    /// </summary>
    public List<EntrySignature> ReadEntrySignatures(DateTime sinceUtc)
    {
        List<EntrySignature> result = [];
        // The current file is always read, even when sinceUtc is older than its month.
        List<string> liveFiles = [DecisionsPath];
        // I giornali ruotati dal mese di partenza in poi portano il mese nel
        // nome: si leggono per primi, in ordine, poi il corrente.
        string month = $"decisions_{sinceUtc.ToString("yyyyMM", CultureInfo.InvariantCulture)}";
        // Every rotated file whose name sorts at or after sinceUtc's month is inserted first,
        // suffixed copies made by FreeAside included, so their lines come before the current file's.
        liveFiles.InsertRange(0, DecisionFiles(_directory)
            .Where(f => string.CompareOrdinal(Path.GetFileName(f), month) >= 0));
        foreach (string file in liveFiles)
        {
            foreach (string line in ReadLines(file))
            {
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(line);
                    JsonElement root = doc.RootElement;
                    string evento = root.TryGetProperty("evento", out JsonElement ev)
                        ? ev.GetString() ?? string.Empty : string.Empty;
                    // Only entry-related events count, including rejections and pending ones.
                    // Notes, corrections and decisions with other evento values are skipped.
                    if (evento is not ("segnale_ingresso" or "segnale_aggiunta"
                        or "rifiuto" or "pending" or "ingresso" or "aggiunta"
                        or "leg_risk_unwind"))
                    { continue; }
                    // A line with no parsable ts, or one earlier than sinceUtc, is skipped.
                    // Timestamps without a zone are taken as UTC.
                    if (!root.TryGetProperty("ts", out JsonElement tsp)
                        || !DateTime.TryParse(tsp.GetString(), CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                            out DateTime ts) || ts < sinceUtc)
                    { continue; }
                    string basket = root.TryGetProperty("basket", out JsonElement bp)
                        ? bp.GetString() ?? string.Empty : string.Empty;
                    // The basket name must be exactly two symbols separated by '/'. Any other
                    // shape, or a pair SyntheticCross cannot derive a cross from, drops the line.
                    string[] legs = basket.Split('/');
                    if (legs.Length != 2
                        || !SyntheticCross.TryDerive(legs[0], legs[1], out SyntheticCross? cross)
                        || cross is null) { continue; }
                    // A missing or non-boolean buy_cross counts as false, and cross.Legs turns
                    // that single side into one direction per leg.
                    bool buy = root.TryGetProperty("buy_cross", out JsonElement bc) && bc.ValueKind == JsonValueKind.True;
                    (bool activeBuyA, bool activeBuyB) = cross.Legs(buy);
                    // Units are absent when Serialize had no successful sizing, and a missing or
                    // non-numeric value becomes 0 rather than skipping the line.
                    double unitsA = root.TryGetProperty("unitsA", out JsonElement ua) && ua.ValueKind == JsonValueKind.Number
                        ? ua.GetDouble() : 0d;
                    double unitsB = root.TryGetProperty("unitsB", out JsonElement ub) && ub.ValueKind == JsonValueKind.Number
                        ? ub.GetDouble() : 0d;
                    // Every accepted line yields exactly two signatures, leg A then leg B, sharing
                    // the timestamp, basket and evento.
                    result.Add(new EntrySignature(ts, 0L, legs[0], activeBuyA, unitsA, basket, evento));
                    result.Add(new EntrySignature(ts, 0L, legs[1], activeBuyB, unitsB, basket, evento));
                }
                catch (JsonException) { /* riga non leggibile: salta */; }
            }
        }
        return result;
    }

    /// <summary>Una riga di nota libera (ariete start, modalità, eseguito, cache...).</summary>
    public void Note(string runId, string evento, string basketId, string motivazione,
        Action<Utf8JsonWriter>? extra = null)
    {
        // Only IO and permission failures are caught. A JSON failure inside extra, or a
        // serialization error, propagates to the caller.
        try
        {
            using MemoryStream memory = new();
            // The inner using disposes the Utf8JsonWriter, which flushes its buffered bytes into
            // memory. Without it, memory.ToArray could return a truncated object.
            using (Utf8JsonWriter w = new(memory))
            {
                w.WriteStartObject();
                // Notes are stamped with the wall clock, whereas decisions carry the context's
                // time.
                w.WriteString("ts", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                w.WriteString("run_id", runId);
                w.WriteString("evento", evento);
                w.WriteString("basket_id", basketId);
                // The callback runs mid-object, between basket_id and motivazione. It may only
                // write properties and must leave the object open for WriteEndObject.
                extra?.Invoke(w);
                w.WriteString("motivazione", motivazione);
                w.WriteEndObject();
            }
            lock (_gate)
            {
                // Rotation here is driven by the wall clock, so a note written after a month
                // change moves the previous month's file aside just as a decision would.
                RotateIfNeeded(DateTime.UtcNow);
                _decisions ??= Open(DecisionsPath);
                _decisions.WriteLine(Encoding.UTF8.GetString(memory.ToArray()));
                _decisions.Flush();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"ledger: riga '{evento}' non scritta ({ex.Message})");
        }
    }

    /// <summary>
    /// Una riga di decisione, nella forma di decisions.jsonl: contesto e valori
    /// principali per poter ricostruire il "perché" in autopsia.
    /// </summary>
    public void Decision(string runId, string mode, string preset, string configHash,
        BasketContext ctx, BasketDecision d, string evento, string basketId,
        string? motivazioneExtra = null)
    {
        try
        {
            // Serialize runs outside the lock. Its exceptions other than IO or permission errors
            // are not caught here.
            string line = Serialize(runId, mode, preset, configHash, ctx, d, evento, basketId, motivazioneExtra);
            lock (_gate)
            {
                // Rotation uses ctx.TimeUtc. A context timestamp older than the open month never
                // rotates back; its line is appended to the current file.
                RotateIfNeeded(ctx.TimeUtc);
                _decisions ??= Open(DecisionsPath);
                _decisions.WriteLine(line);
                _decisions.Flush();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"ledger: riga di decisione non scritta ({ex.Message})");
        }
    }

    /// <summary>
    /// Una riga di baskets.csv per il basket appena chiuso; l'intestazione si
    /// scrive quando il file è nuovo o vuoto.
    /// </summary>
    public void Basket(BasketOutcomeRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        try
        {
            lock (_gate)
            {
                // The header check runs before opening. It is true only when the file is absent or
                // zero bytes long, so after the first flushed row it is always false, even across
                // restarts.
                bool needHeader = !File.Exists(BasketsPath) || new FileInfo(BasketsPath).Length == 0;
                _baskets ??= Open(BasketsPath);
                if (needHeader)
                {
                    _baskets.WriteLine("basket_id;run_id;basket;mode;preset;opened_utc;closed_utc;" +
                        "buy_cross;entry_z;exit_z;pnl_gross_usd;pnl_net_usd;pips_gross;cost_pips;" +
                        "cost_usd;slippage_pips;adds;bars_held;exit_reason;equity_at_entry;" +
                        "p_ml_at_entry;label;durata_min;motivazione");
                }
                // One row per closed basket, flushed at once. Rows are never rewritten;
                // corrections live in the decisions journal.
                _baskets.WriteLine(row.ToCsv());
                _baskets.Flush();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"ledger: riga di basket non scritta ({ex.Message})");
        }
    }


    /// <summary>Una riga di audit dell'operatore (feature inaffidabile, corona distorta, backfill).</summary>
    public void Correction(string runId, string basketId, string what)
        => Note(runId, "correzione", basketId, what);

    /// <summary>
    /// PnL realizzato dallo storico eToro: nota di correzione in decisions.jsonl,
    /// applicata in lettura ai basket.
    /// </summary>
    public void PnlCorrection(string runId, BasketOutcomeRow row, double gross,
        double net, bool verified, IReadOnlyCollection<long> ids, string motivazione)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(ids);
        Note(runId, "correzione", row.BasketId, motivazione, w =>
        {
            w.WriteString("tipo", "pnl_realizzato");
            // KeyOf(row) is what identifies the CSV row on the read side, since the basket id
            // alone is not the only key written.
            w.WriteString("riga", PnlCorrectionRecord.KeyOf(row));
            w.WriteString("basket", row.Basket);
            w.WriteString("exit_reason", row.ExitReason);
            // Il valore registrato e, se verificati, quelli corretti: la
            // correzione non tocca mai il CSV.
            MoneyOrNull(w, "pnl_net_registrato", row.PnlNetUsd);
            // Corrected values are written only when the caller marks them verified and net is
            // finite. For example, verified with net = -3.5 gives label 0; net = 0 also gives
            // label 0 because the test is strictly greater than zero.
            if (verified && double.IsFinite(net))
            {
                MoneyOrNull(w, "pnl_gross_corretto", gross);
                MoneyOrNull(w, "pnl_net_corretto", net);
                w.WriteNumber("label_corretta", net > 0d ? 1 : 0);
            }
            else
            {
                w.WriteNull("pnl_gross_corretto");
                w.WriteNull("pnl_net_corretto");
                w.WriteNull("label_corretta");
            }
            // Repeats the same condition, so a verified call with a NaN net is recorded as
            // verificata false with null values.
            w.WriteBoolean("verificata", verified && double.IsFinite(net));
            w.WriteStartArray("position_ids");
            // Every position id is written in the collection's enumeration order; an empty
            // collection gives an empty array.
            foreach (long id in ids)
            { w.WriteNumberValue(id); }
            w.WriteEndArray();
            w.WriteString("fonte", "storico eToro: netProfit - fees");
        });
    }

    /// <summary>Segna una feature come inaffidabile fino a un istante.</summary>
    public void FeatureUnreliable(string runId, string feature, int index, DateTime untilUtc, string motivazione)
        => Note(runId, "correzione", string.Empty, motivazione, w =>
        {
            // An empty basket id marks the note as not tied to a basket. ReadFeatureMaskUntil
            // later takes the latest fino_a per feature name.
            w.WriteString("tipo", "feature_inaffidabile");
            w.WriteString("feature", feature);
            w.WriteNumber("indice", index);
            w.WriteString("fino_a", untilUtc.ToString("O", CultureInfo.InvariantCulture));
        });

    /// <summary>
    /// Traccia l'intervallo di tempo coperto dalle note dei proceeds di PnL.
    /// </summary>
    public void ProceedsNotesRange(string runId, DateTime fromUtc, DateTime toUtc, string motivazione)
        => Note(runId, "correzione", string.Empty, motivazione, w =>
        {
            // Records the from and to bounds as round-trip UTC-style strings, so they parse back
            // unambiguously.
            w.WriteString("tipo", "pnl_note_proceeds");
            w.WriteString("da", fromUtc.ToString("O", CultureInfo.InvariantCulture));
            w.WriteString("a", toUtc.ToString("O", CultureInfo.InvariantCulture));
        });

    public List<BasketOutcomeRow> ReadBaskets() => ReadBaskets(_directory);

    /// <summary>I basket di baskets.csv in ordine di apertura, campo per campo.</summary>
    public static List<BasketOutcomeRow> ReadBaskets(string directory)
    {
        List<BasketOutcomeRow> rows = [];
        foreach (string line in ReadLines(Path.Combine(directory, "baskets.csv")))
        {
            // Lines BasketOutcomeRow.Parse rejects, the header line included if it does so, are
            // dropped.
            BasketOutcomeRow? row = BasketOutcomeRow.Parse(line);
            if (row is not null) { rows.Add(row); }
        }
        // Rows are ordered by opening time, not file order. List.Sort is not stable, so rows with
        // equal OpenedUtc may come out in either order.
        rows.Sort((a, b) => a.OpenedUtc.CompareTo(b.OpenedUtc));
        return rows;
    }

    public List<BasketOutcomeRow> ReadBasketsCorrected() => ReadBasketsCorrected(_directory);

    /// <summary>
    /// I basket con il PnL realizzato dallo storico applicato
    /// in lettura: la correzione è in decisions, baskets.csv non viene riscritto.
    /// </summary>
    public static List<BasketOutcomeRow> ReadBasketsCorrected(string directory) =>
        BasketCorrections.Apply(ReadBaskets(directory), ReadPnlCorrections(directory));

    /// <summary>
    /// Le correzioni di PnL di tutti i giornali di decisione (i mesi ruotati e il
    /// corrente), in ordine di tempo.
    /// </summary>
    public List<PnlCorrectionRecord> ReadPnlCorrections() => ReadPnlCorrections(_directory);

    public static List<PnlCorrectionRecord> ReadPnlCorrections(string directory)
    {
        // Files are scanned oldest first through the incremental cache. OrderBy is stable, so
        // corrections with equal Ts keep their file order.
        return DecisionFiles(directory).SelectMany(CorrectionScan.Read).OrderBy(c => c.Ts).ToList();
    }

    /// <summary>
    /// Istante dell'ultima correzione di una feature, o
    /// DateTime.MinValue se non è mai stata segnata: riletto dai giornali.
    /// </summary>
    public DateTime ReadFeatureMaskUntil(string feature) => ReadFeatureMaskUntil(_directory, feature);

    public static DateTime ReadFeatureMaskUntil(string directory, string feature)
    {
        // MinValue doubles as "never masked": callers compare against it, and any real mask moves
        // it forward.
        DateTime until = DateTime.MinValue;
        foreach (string file in DecisionFiles(directory))
        {
            foreach ((string name, DateTime masked) in CorrectionScan.ReadMasks(file))
            {
                // The latest fino_a across all files wins, not the last one written. An earlier
                // mask written later therefore cannot shorten an existing one.
                if (name == feature && masked > until) { until = masked; }
            }
        }
        return until;
    }

    /// <summary>Una correzione di quel tipo è già presente nei giornali.</summary>
    public bool HasCorrectionOfKind(string kind) =>
        DecisionLines(_directory, kind)
            .Any(line => LedgerMarkers.IsCorrectionOfKind(line, kind));

    /// <summary>
    /// Fino a dove è già coperto il realizzato per l'account del modo dato:
    /// l'istante più recente fra le registrazioni di verifica di quell'account.
    /// </summary>
    public DateTime ReadBackfillWatermark(string mode)
    {
        ArgumentNullException.ThrowIfNull(mode);
        // Stays MinValue when no verification line matches the account, meaning nothing is covered
        // yet.
        DateTime watermark = DateTime.MinValue;
        foreach (string line in DecisionLines(_directory, "verifica_realizzato"))
        {
            // Lines with an empty account are ignored. Among the rest, only the latest to for an
            // account that RealizedBackfill.SameAccount matches to the mode is kept.
            if (LedgerMarkers.TryParseBackfill(line, out DateTime to, out string account)
                && account.Length > 0
                && RealizedBackfill.SameAccount(account, mode) && to > watermark)
            { watermark = to; }
        }
        return watermark;
    }

    /// <summary>
    /// Le note di gamba rimasta sola: orfana chiusa e
    /// leg_risk_unwind, lette da tutti i giornali di decisione.
    /// </summary>
    public List<LoneLegNote> ReadLoneLegNotes()
    {
        List<LoneLegNote> notes = [];
        // Three cheap filters run before any JSON is parsed: the line must mention position_id,
        // and then one of the two quoted event names.
        foreach (string line in DecisionLines(_directory, "position_id"))
        {
            if (!line.Contains("\"leg_risk_unwind\"", StringComparison.Ordinal)
                && !line.Contains("\"orfana_chiusa\"", StringComparison.Ordinal)) { continue; }
            try
            {
                using JsonDocument doc = JsonDocument.Parse(line);
                JsonElement root = doc.RootElement;
                string evento = Str(root, "evento");
                // && binds tighter than ||, so the line is skipped when evento is neither event,
                // or when position_id is missing or not a number.
                if (evento != "leg_risk_unwind" && evento != "orfana_chiusa"
                    || !root.TryGetProperty("position_id", out JsonElement idProp)
                    || idProp.ValueKind != JsonValueKind.Number) { continue; }
                // An unwind always reports leg_risk_unwind as its exit reason; a closed orphan
                // takes the reason recorded in its own line.
                string exitReason = evento == "leg_risk_unwind"
                    ? "leg_risk_unwind"
                    : Str(root, "exit_reason");
                // A missing or unparsable ts becomes default(DateTime) instead of dropping the
                // note.
                notes.Add(new LoneLegNote(Time(root, "ts"), evento,
                    Str(root, "basket_id"), idProp.GetInt64(), Str(root, "strumento"), exitReason));
            }
            catch (JsonException) { /* riga non leggibile: salta */; }
        }
        return notes;
    }

    /// <summary>
    /// I fill di ingresso dei basket, dalle note "eseguito: A @ pa, B @ pb" scritte dall'ariete.
    /// </summary>
    public List<EntryFill> ReadEntryFills()
    {
        List<EntryFill> fills = [];
        // The substring pre-filter must match the regex's literal start, or valid fill lines would
        // never be parsed.
        foreach (string line in DecisionLines(_directory, "eseguito: A @"))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(line);
                JsonElement root = doc.RootElement;
                if (Str(root, "evento") != "ingresso") { continue; }
                // Only plain dotted decimals match; signs, exponents and comma decimals do not.
                // The lazy .*? takes the first B @ after A. For example, "eseguito: A @ 1.0850, B
                // @ 0.8600" gives 1.085 and 0.86.
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                    Str(root, "motivazione"), @"eseguito: A @ ([0-9]+(?:\.[0-9]+)?).*?B @ ([0-9]+(?:\.[0-9]+)?)",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                if (m.Success)
                {
                    fills.Add(new EntryFill(Str(root, "basket_id"), Time(root, "ts"),
                        double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
                        double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)));
                }
            }
            catch (JsonException) { /* riga non leggibile: salta */; }
        }
        return fills;
    }

    /// <summary>I giornali decisions.jsonl da rileggere: i mesi datati in ordine, poi quello corrente.</summary>
    public static List<string> DecisionFiles(string directory)
    {
        if (!Directory.Exists(directory)) { return []; }
        // Ordinal order of fixed-width yyyyMM names is chronological. A suffixed copy such as
        // decisions_M_02.jsonl sorts right after its base decisions_M.jsonl, because '.' sorts
        // before '_'.
        List<string> files = [.. Directory.GetFiles(directory, "decisions_*.jsonl").OrderBy(f => f, StringComparer.Ordinal)];
        string current = Path.Combine(directory, "decisions.jsonl");
        if (File.Exists(current)) { files.Add(current); }     // l'ultimo è il corrente
        return files;
    }

    /// <summary>
    /// Le righe dei giornali di decisione che contengono un marcatore.
    /// </summary>
    private static IEnumerable<string> DecisionLines(string directory, string mustContain)
    {
        // Files are visited oldest first, and each is opened only when the enumeration reaches it.
        foreach (string file in DecisionFiles(directory))
        {
            foreach (string line in EnumerateLines(file, mustContain)) { yield return line; }
        }
    }

    /// <summary>
    /// Any absent or non-string property reads as the empty string, so callers never deal with
    /// null.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// A missing or malformed value returns default(DateTime). Zone-less text is taken as UTC.
    /// </summary>
    private static DateTime Time(JsonElement e, string name)
        => DateTime.TryParse(Str(e, name), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime v) ? v : default;

    /// <summary>Le righe non vuote di decisions.jsonl.</summary>
    public List<string> ReadDecisionLines() => ReadLines(DecisionsPath);

    /// <summary>
    /// Legge le righe non vuote di un giornale, aprendolo in condivisione così da
    /// non ostacolare chi sta scrivendo; un file assente dà una lista vuota.
    /// </summary>
    public static List<string> ReadLines(string path) => [.. EnumerateLines(path)];

    /// <summary>Le righe una per volta, così il chiamante non tiene l'intero giornale in memoria.</summary>
    public static IEnumerable<string> EnumerateLines(string path, string? mustContain = null)
    {
        // Il filtro per marcatore si applica riga per riga: si trattengono solo
        // le righe che servono.
        using FileStream? stream = OpenShared(path);
        // A missing file ends the sequence empty instead of throwing. Being an iterator, the file
        // is opened only on the first MoveNext and closed when enumeration finishes or is
        // disposed.
        if (stream is null) { yield break; }
        using StreamReader reader = new(stream, Encoding.UTF8);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // Blank lines are never yielded, so callers need no empty check before parsing.
            if (line.Length == 0) { continue; }
            if (mustContain is null || line.Contains(mustContain, StringComparison.Ordinal))
            { yield return line; }
        }
    }

    /// <summary>Apre in lettura senza esclusività; null se non c'è.</summary>
    public static FileStream? OpenShared(string path)
    {
        try
        {
            // Sharing Write and Delete lets the writer keep appending and rotation keep moving the
            // file while a reader holds it open.
            return File.Exists(path)
                ? new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.SequentialScan)
                : null;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        { return null; }
    }
    /// <summary>
    /// Al cambio di mese sposta il giornale corrente in decisions_AAAAMM.jsonl,
    /// così il file corrente contiene un solo mese.
    /// </summary>
    private void RotateIfNeeded(DateTime now)
    {
        // "yyyyMM" is fixed width, so an ordinal comparison of two such strings is chronological.
        string current = now.ToString("yyyyMM", CultureInfo.InvariantCulture);
        if (_decisionsMonth.Length == 0)
        {
            // Il mese del primo record del file esistente; senza file, quello
            // della riga che si sta scrivendo.
            _decisionsMonth = File.Exists(DecisionsPath) ? MonthOfFirstLine() ?? current : current;
        }
        // Equal or earlier months return without change. For example, an open month M and a write
        // stamped M+1 rotate; a write stamped M-1 appends to M's file.
        if (string.CompareOrdinal(current, _decisionsMonth) <= 0) { return; }
        // The writer is closed before the move so no open handle of this process blocks it, and
        // the next write reopens a fresh decisions.jsonl.
        _decisions?.Dispose();
        _decisions = null;
        if (File.Exists(DecisionsPath))
        { File.Move(DecisionsPath, FreeAside(_decisionsMonth)); }
        // Set even when no file existed, so the next write this month does not re-check.
        _decisionsMonth = current;
    }

    private string FreeAside(string month)
    {
        string candidate = Path.Combine(_directory, "decisions_" + month + ".jsonl");
        // Suffixes start at 2 and are zero-padded to two digits (_02, _03, ...); past 99 they grow
        // to three digits.
        int suffix = 2;
        while (File.Exists(candidate))
        {
            // Il nome è già preso: non si sovrascrive nulla.
            candidate = Path.Combine(_directory, string.Create(CultureInfo.InvariantCulture,
                $"decisions_{month}_{suffix:00}.jsonl"));
            ++suffix;
        }
        return candidate;
    }

    private string? MonthOfFirstLine()
    {
        try
        {
            using StreamReader reader = new(DecisionsPath);
            // Only the first record is read, on the rule that the current file holds a single
            // month.
            string? line = reader.ReadLine();
            if (line is null) { return null; }
            using JsonDocument doc = JsonDocument.Parse(line);
            // A missing ts throws KeyNotFoundException, which the catch turns into null like an
            // empty file or bad JSON.
            string ts = doc.RootElement.GetProperty("ts").GetString() ?? string.Empty;
            return DateTime.TryParse(ts, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime at)
                ? at.ToString("yyyyMM", CultureInfo.InvariantCulture) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException)
        { return null; }
    }

    /// <summary>
    /// UTF-8 without a BOM, so byte-level readers such as CorrectionScan see the first record's
    /// opening brace as the file's first byte. FileShare.ReadWrite lets readers open the file while
    /// it is held.
    /// </summary>
    private static StreamWriter Open(string path) => new(
        new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 16 * 1024),
        new UTF8Encoding(false)) { AutoFlush = false };

    /// <summary>
    /// La riga JSONL di una decisione: nomi fissi per ogni campo.
    /// </summary>
    public static string Serialize(string runId, string mode, string preset, string configHash,
        BasketContext ctx, BasketDecision d, string evento, string basketId, string? extra)
    {
        void Num(Utf8JsonWriter w, string name, double v)
        {
            // JSON has no NaN or infinity, so non-finite values become null. Finite values are
            // rounded to 8 decimals to keep lines short.
            if (double.IsFinite(v)) { w.WriteNumber(name, Math.Round(v, 8)); }
            else { w.WriteNull(name); }
        }
        void IntOrNull(Utf8JsonWriter w, string name, int v)
        {
            // int.MaxValue is the "no value" sentinel for the minute counters and is written as
            // null.
            if (v == int.MaxValue) { w.WriteNull(name); } else { w.WriteNumber(name, v); }
        }
        BasketEvaluation e = d.Evaluation;
        using MemoryStream memory = new();
        // The writer is disposed before ToArray so its buffered bytes reach memory.
        using (Utf8JsonWriter w = new(memory))
        {
            w.WriteStartObject();
            w.WriteString("ts", ctx.TimeUtc.ToString("O", CultureInfo.InvariantCulture));
            w.WriteString("run_id", runId);
            w.WriteString("config_hash", configHash);
            w.WriteString("basket", ctx.Name);
            // A null basket id is written as an empty string, so the property is always present.
            w.WriteString("basket_id", basketId ?? string.Empty);
            w.WriteString("cross", ctx.Cross.Symbol);
            w.WriteString("mode", mode);
            w.WriteString("preset", preset);
            w.WriteString("evento", evento);
            w.WriteString("decision", d.Kind.ToString());
            w.WriteBoolean("buy_cross", d.BuyCross);
            Num(w, "z", e.Z);
            Num(w, "z_in_eff", e.ZInEffective);
            Num(w, "D_pips", e.DPips);
            Num(w, "rho_W", e.RhoW);
            Num(w, "rho_20", e.RhoShort);
            Num(w, "halfLife", e.HalfLife);
            Num(w, "atrA", e.AtrPipsA);
            Num(w, "atrB", e.AtrPipsB);
            Num(w, "sigmaX", e.SigmaX);
            Num(w, "ewmaVolX", e.EwmaVolX);
            Num(w, "sigmaForecast", ctx.SigmaForecast);
            Num(w, "sigmaAverage30d", ctx.SigmaAverage30d);
            Num(w, "costPips", e.CostPips);
            Num(w, "breakEvenWinRate", e.BreakEvenWinRate);
            Num(w, "spreadA", e.SpreadPipsA);
            Num(w, "spreadB", e.SpreadPipsB);
            Num(w, "markupA", ctx.MarkupPipsA);
            Num(w, "markupB", ctx.MarkupPipsB);
            Num(w, "hourSin", e.HourSin);
            Num(w, "hourCos", e.HourCos);
            w.WriteNumber("dow", e.DayOfWeek);
            IntOrNull(w, "minutesToNextHigh", ctx.MinutesToNextHigh);
            IntOrNull(w, "minutesSinceLastHigh", ctx.MinutesSinceLastHigh);
            Num(w, "surpriseLast", ctx.SurpriseLast);
            Num(w, "netSentDiff_1h", ctx.NetSentimentDiff1h);
            Num(w, "netSentDiff_4h", ctx.NetSentimentDiff4h);
            Num(w, "netSentDiff_24h", ctx.NetSentimentDiff24h);
            Num(w, "hawkishDiff", ctx.HawkishDiff);
            Num(w, "riskOff", ctx.RiskOff);
            w.WriteNumber("newsCount", ctx.NewsCount);
            Num(w, "regimeTrend", e.TrendStrength);
            Num(w, "lastNOutcomes", ctx.LastOutcomes);
            Num(w, "p_ML", ctx.PMl);
            w.WriteBoolean("mlActive", ctx.MlActive);
            Num(w, "equity", ctx.Equity);
            w.WriteNumber("openBaskets", ctx.OpenBaskets);
            Num(w, "priceA", e.PriceA);
            Num(w, "priceB", e.PriceB);
            Num(w, "pipsOpen", e.PipsOpen);
            Num(w, "pnlOpenUsd", e.PnlOpenUsd);
            w.WriteNumber("barsHeld", e.BarsHeld);
            // Sizing fields appear only for successful sizing. Otherwise they are absent
            // altogether, which ReadEntrySignatures reads as zero units.
            if (d.Sizing is { Ok: true } s)
            {
                Num(w, "unitsA", s.UnitsA);
                Num(w, "unitsB", s.UnitsB);
                // The notional is the sum of both legs' USD notionals.
                Num(w, "notionalUsd", s.NotionalUsdA + s.NotionalUsdB);
                Num(w, "lossAtStopUsd", s.LossAtStopUsd);
                Num(w, "effectiveLeverage", s.EffectiveLeverage);
                Num(w, "marginUsd", s.MarginUsd);
                w.WriteString("sizing_bound", s.Bound);
            }
            w.WriteStartArray("reasonCodes");
            foreach (string code in d.ReasonCodes) { w.WriteStringValue(code); }
            w.WriteEndArray();
            // Extra text is appended after an em dash. With no extra text, the decision's own
            // explanation is written unchanged.
            w.WriteString("motivazione", extra is null ? d.Motivazione : d.Motivazione + " — " + extra);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(memory.ToArray());
    }

    public void Dispose()
    {
        // Taking the lock waits for any write in progress. Nulling the fields means a later write
        // reopens its file instead of using a closed writer.
        lock (_gate)
        {
            _decisions?.Dispose();
            _baskets?.Dispose();
            _orders?.Dispose();
            _decisions = null;
            _baskets = null;
            _orders = null;
        }
    }


    /// <summary>
    /// Lettura incrementale delle correzioni di PnL e delle maschere di feature
    /// di un giornale. I giornali sono solo accodati: per ogni file si tengono
    /// i risultati già estratti, l'offset fin dove si è letto e i primi byte del
    /// file. A ogni lettura si analizzano solo le righe complete aggiunte dopo
    /// l'offset; se il file si è accorciato o i primi byte non coincidono più
    /// (file riscritto o sostituito) si riparte da zero.
    /// </summary>
    private static class CorrectionScan
    {
        // I primi HeadBytes byte del file ne fanno da impronta: se cambiano, il
        // giornale non è più quello già letto.
        private sealed class Entry
        {
            /// <summary>
            /// Byte offset just past the last newline parsed, so it always points at the start of a
            /// line not yet read.
            /// </summary>
            public long Offset;
            /// <summary>
            /// A per-file lock, so scans of different journals run in parallel while two scans of
            /// one file do not race on its lists.
            /// </summary>
            public readonly Lock Gate = new();
            public readonly List<PnlCorrectionRecord> Items = [];
            public readonly List<(string Feature, DateTime Until)> Masks = [];
            /// <summary>
            /// The first bytes seen last time; it may be shorter than HeadBytes when the file was
            /// smaller.
            /// </summary>
            public byte[] Head = [];
        }

        private const int HeadBytes = 256;
        /// <summary>
        /// Static, so the cache is shared by every Ledger in the process and outlives them. Keys
        /// are full paths compared case-insensitively.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Entry> Files =
            new(StringComparer.OrdinalIgnoreCase);

        public static List<PnlCorrectionRecord> Read(string path)
            => Scan<List<PnlCorrectionRecord>>(path, e => [.. e.Items]);

        public static List<(string Feature, DateTime Until)> ReadMasks(string path)
            => Scan<List<(string Feature, DateTime Until)>>(path, e => [.. e.Masks]);

        private static T Scan<T>(string path, Func<Entry, T> take)
        {
            // GetOrAdd may build a spare Entry under contention, but only one is stored and used.
            Entry entry = Files.GetOrAdd(Path.GetFullPath(path), _ => new Entry());
            using Lock.Scope guard = entry.Gate.EnterScope();
            try
            {
                using FileStream file = new(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                // Head length is capped at the file size, so an empty file yields an empty head.
                byte[] head = ReadAt(file, 0, (int)Math.Min(HeadBytes, file.Length));
                // Only the shared prefix is compared. For example, a 100-byte file read earlier
                // and now 300 bytes long is matched on its first 100 bytes, which append-only
                // growth leaves unchanged.
                int common = Math.Min(head.Length, entry.Head.Length);
                // A shorter file, or a different start, means the file was replaced or rewritten,
                // so the cached results are dropped and it is parsed again from byte 0.
                if (file.Length < entry.Offset
                    || !head.AsSpan(0, common).SequenceEqual(entry.Head.AsSpan(0, common)))
                {
                    entry.Offset = 0;
                    entry.Items.Clear();
                    entry.Masks.Clear();
                }
                // The head is refreshed on every scan, so it grows up to HeadBytes as the file
                // does.
                entry.Head = head;
                if (file.Length > entry.Offset)
                {
                    byte[] rest = ReadAt(file, entry.Offset,
                        (int)Math.Min(int.MaxValue, file.Length - entry.Offset));
                    // Everything after the last newline is a line still being written and is left
                    // for the next scan. For example, "a\nb" gives end = 1, and only "a" is
                    // parsed.
                    int end = rest.Length == 0 ? -1 : Array.LastIndexOf(rest, (byte)'\n');
                    if (end >= 0)
                    {
                        foreach (string raw in Encoding.UTF8.GetString(rest, 0, end + 1).Split('\n'))
                        {
                            // TrimEnd('\r') also accepts CRLF line endings.
                            string line = raw.TrimEnd('\r');
                            PnlCorrectionRecord? c = PnlCorrectionRecord.TryParse(line);
                            // A line is counted as at most one thing: a PnL correction takes
                            // priority over a feature mask.
                            if (c is not null) { entry.Items.Add(c); continue; }
                            if (LedgerMarkers.TryParseFeatureMask(line, out string name,
                                out DateTime at))
                            { entry.Masks.Add((name, at)); }
                        }
                        // Advances only past the complete lines consumed. If the tail has no
                        // newline, the offset stays put and the same bytes are read again next
                        // time.
                        entry.Offset += end + 1;
                    }
                }
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            { /* nessun giornale di decisioni: niente correzioni finora */ }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Log.Warn($"ledger: correzioni non lette da {Path.GetFileName(path)} ({ex.Message})"); }
            // Runs under the entry lock even after a caught failure, returning whatever the entry
            // holds.
            return take(entry);
        }

        /// <summary>
        /// Legge <paramref name="count"/> byte da <paramref name="offset"/>:
        /// FileStream.Read può restituire meno del richiesto, quindi si ripete
        /// fino al conteggio. Meno di <paramref name="count"/> byte solo a fine file.
        /// </summary>
        private static byte[] ReadAt(FileStream stream, long offset, int count)
        {
            byte[] buffer = new byte[count];
            // Every call seeks explicitly, so the stream's previous position does not matter.
            stream.Seek(offset, SeekOrigin.Begin);
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, total, count - total);
                // A read of zero means end of file, so the loop stops early instead of spinning.
                if (read == 0) { break; }   // il file si è accorciato
                total += read;
            }
            // A short read returns only the bytes actually read, so callers never parse trailing
            // zeros.
            return total == count ? buffer : buffer[..total];
        }
    }
}
