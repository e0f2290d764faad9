/*
 * Reads a trading bot's learning files (models, learning state, last cycle, knowledge tables,
 * decision ledger) without ever writing them, and turns them into the report objects the terminal
 * screens show. Each public reader computes a signature from file names, sizes and last-write
 * times and passes it with a cache key to Cached or CachedNoWait, which rebuild only when the
 * signature changes. All builds share one global semaphore, so two readers never hit the disk at
 * once. Model parts carry their last good read into the next load, so one unreadable file shows
 * old values plus a warning instead of failing the whole screen.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Baskets.Learning;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// Letture su disco dello stato di apprendimento per il demone: schermo dei modelli, pagina
/// apprendimento, dataset e striscia del titolo. Solo lettura, senza riaprire i file se non servono:
/// ogni risultato resta in cache per chiave finché la firma dei file (nomi, taglie, istanti di
/// modifica) non cambia.
/// </summary>
public static class LearningDiskReader
{
    /// <summary>Tetto della lettura dei rapporti: il demone non consegna più di questo per giro.</summary>
    public const int InsightsMaxBytes = 65_536;

    /// <summary>Righe massime delle tabelle della pagina apprendimento.</summary>
    public const int KnowledgeRowsMax = 100;
    /// <summary>
    /// Size of the tail read from decisions.jsonl by LastRows: a 200,000-byte file is read from
    /// offset 134,464, so only the last 65,536 bytes are scanned.
    /// </summary>
    private const int TailBytes = 64 * 1024;

    /// <summary>
    /// Seriale dei dati in disco: cambia se e solo se cambiano i loro nomi, taglia o istanti di
    /// modifica, mai una volta per riga. Così il TUI non riconsegna al disegno centinaia di
    /// migliaia di righe giorno per giorno e il demone niente a ogni domanda del kernel.
    /// </summary>
    public static string Stamp(LearningPaths p, DateTime nowUtc)
    {
        // The throttle key joins the three paths, so each data, knowledge and strategy combination
        // keeps its own two-second window in Stamps.
        ArgumentNullException.ThrowIfNull(p);
        var key = p.DataDir + "|" + p.KnowledgeDir + "|" + p.StrategyFile;
        // Una firma calcolata da meno di 2 s si riconsegna così com'è, invece di rileggere le stat
        // di tutti i file a ogni domanda. Se l'orologio torna indietro si ricalcola.
        if (Stamps.TryGetValue(key, out var lastStamp) && nowUtc - lastStamp.Utc < TimeSpan.FromSeconds(2) && nowUtc >= lastStamp.Utc)
        {
            // Reused only when under 2 s old and not in the future: a stamp taken at 10:00:00.0 is
            // returned at 10:00:01.5, but at 10:00:02.0 the difference is exactly 2 s, not less,
            // and it is recomputed.
            return lastStamp.Hash;
        }
        // An empty strategy path adds nothing, so a missing configuration does not add an empty
        // file name to the signature.
        var strategyPath = p.StrategyFile.Length > 0 ? [p.StrategyFile] : Array.Empty<string>();
        var names = new List<string>();
        // The order of names matters, because StampOf hashes one concatenated string; Files sorts
        // ordinally, so the same set of files always gives the same hash.
        names.AddRange(Files(p.ModelsDir, "*.json"));
        names.AddRange(Files(p.KnowledgeDir, "*"));
        // Added even when absent: StampOf then writes only the name, so the file appearing or
        // disappearing still changes the hash.
        names.Add(Path.Combine(p.LedgerDir, "baskets.csv"));
        names.AddRange(Ledger.DecisionFiles(p.LedgerDir));
        names.AddRange(strategyPath);
        var hash = StampOf(names);
        // Concurrent callers may both recompute and overwrite this entry; the last write wins, and
        // both hashes come from the same file stats.
        Stamps[key] = (nowUtc, hash);
        return hash;
    }

    /// <summary>
    /// Returns full paths sorted ordinally, without *.tmp files, and an empty list when the folder
    /// is missing or unreadable.
    /// </summary>
    private static IEnumerable<string> Files(string dir, string pattern)
    {
        try
        {
            // ToList forces the enumeration inside the try, so I/O errors raised while listing are
            // caught here and not later by the caller.
            return Directory.Exists(dir)
                ? Directory.EnumerateFiles(dir, pattern)
                    .Where(static f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                    .Order(StringComparer.Ordinal).ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Builds "name:length:ticks;" for each file, or "name:;" when the file is absent, and hashes
    /// the whole string. Only the file name is used, not the directory, so the order of the list is
    /// what tells apart equal names in different folders.
    /// </summary>
    private static string StampOf(IEnumerable<string> files)
    {
        var sb = new StringBuilder();
        foreach (var path in files)
        {
            // Una sola stat per file: FileInfo dà esistenza, taglia e ora di modifica in una volta.
            var fi = new FileInfo(path);
            sb.Append(fi.Name).Append(':');
            if (fi.Exists)
            {
                sb.Append(fi.Length.ToString(CultureInfo.InvariantCulture)).Append(':')
                    .Append(fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture));
            }
            sb.Append(';');
        }
        // SHA-256 gives 64 hex characters; the first 16 (8 bytes) are kept in lower case as the
        // signature.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())))[..16].ToLowerInvariant();
    }

    // Ogni schermo legge solo ciò che gli serve, con la sua chiave di cache; una sola costruzione
    // per volta, così due richieste concorrenti non leggono il disco insieme.
    private static readonly SemaphoreSlim Refresh = new(1, 1);
    /// <summary>
    /// Per key, the signature the value was built for and the value itself. Values of different
    /// types share the dictionary, so every read checks the type as well as the signature.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Stamp, object Value)> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Per throttle key, when Stamp last computed its hash and what it was.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime Utc, string Hash)> Stamps = new(StringComparer.Ordinal);

    /// <summary>
    /// Memoizza `build()` per chiave, invalidata dalla firma del disco: ricalcola solo quando
    /// <paramref name="stamp"/> cambia. Thread-safe: un solo «build» globale a tempo (la
    /// lettura del disco NON deve correre contemporanea a un'altra della stessa), così una richiesta
    /// non legge mai un contenuto mescolato.
    /// </summary>
    private static T Cached<T>(string key, string stamp, Func<T> build) where T : class
    {
        // Fast path without the semaphore: a matching signature and type returns the cached value
        // with no disk access.
        if (Cache.TryGetValue(key, out var hit) && hit.Stamp == stamp && hit.Value is T t)
        {
            return t;
        }
        // The semaphore is global, not per key: a slow dataset build also delays the models screen
        // until it finishes.
        Refresh.Wait();
        try
        {
            // Checked again after waiting, because the thread that held the semaphore may already
            // have built this key for the same signature.
            if (Cache.TryGetValue(key, out hit) && hit.Stamp == stamp && hit.Value is T u)
            {
                return u;
            }
            // If build throws, nothing is cached, the old entry stays, and the finally block still
            // releases the semaphore.
            var value = build();
            Cache[key] = (stamp, value);
            return value;
        }
        finally
        {
            Refresh.Release();
        }
    }

    /// <summary>
    /// Come <see cref="Cached{T}"/>, ma se un'altra lettura è già in corso restituisce subito l'ultimo
    /// valore in cache per la chiave, anche se di firma vecchia; aspetta solo quando non ce n'è nessuno.
    /// </summary>
    private static T CachedNoWait<T>(string key, string stamp, Func<T> build) where T : class
    {
        // Same fast path as Cached: matching signature and type return at once.
        if (Cache.TryGetValue(key, out var hit) && hit.Stamp == stamp && hit.Value is T hit2)
        {
            return hit2;
        }
        // Wait(0) takes the semaphore only if it is free right now, and never blocks.
        if (!Refresh.Wait(0))
        {
            // With the semaphore busy, an entry under an older signature is returned stale. When
            // the key has no entry yet, or holds another type, the cast gives null and the call
            // falls back to Cached, which blocks.
            return hit.Value as T ?? Cached(key, stamp, build);
        }
        try
        {
            // Builds right away without a second cache check, since the semaphore was free at the
            // moment it was asked for.
            var value = build();
            Cache[key] = (stamp, value);
            return value;
        }
        finally
        {
            Refresh.Release();
        }
    }

    // Anche dal passato vale solo volentieri, mai per partire: mostrare i valori di un altro mercato
    // o di una vista diversa sarebbe peggio dei null.
    private static T? Last<T>(string key) where T : class =>
        Cache.TryGetValue(key, out var hit) ? hit.Value as T : null;

    /// <summary>
    /// Legge <paramref name="path"/> per intero; null se il file non c'è. Un IOException (file
    /// occupato da chi scrive) si ritenta fino a tre volte, con 50 ms tra un tentativo e l'altro
    /// (stesso schema in <see cref="ReadJson{T}"/>).
    /// </summary>
    private static string? ReadText(string path)
    {
        // Attempts 0, 1 and 2; the filter lets only the first two IOExceptions be retried, so a
        // third one reaches the caller.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // A null stream from OpenShared is treated as an absent file and returns null at
                // once, with no retry.
                using var fs = Ledger.OpenShared(path);
                if (fs is null)
                {
                    return null;
                }
                using var reader = new StreamReader(fs, Encoding.UTF8);
                return reader.ReadToEnd();
            }
            catch (IOException) when (attempt < 2)
            {
                // At most two pauses of 50 ms, so a file that is always busy costs about 100 ms
                // before the exception escapes.
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Returns (null, null) when the file is absent, (value, null) on success, and (null, message)
    /// after three failed attempts. Parse errors are retried too, as a file caught mid-write may
    /// parse on the next try. Each attempt calls ReadText, which has its own retries, so one call
    /// may open the file up to nine times.
    /// </summary>
    private static (T? Value, string? Error) ReadJson<T>(string path, Func<string, T?> parse) where T : class
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var text = ReadText(path);
                return (text is null ? null : parse(text), null);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException
                or FormatException or IOException or IndexOutOfRangeException or UnauthorizedAccessException)
            {
                // The third failure (attempt 2) ends the loop and turns the exception into an
                // error message.
                if (attempt >= 2)
                {
                    return (null, ex.Message);
                }
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>Ultima lettura buona per parte: un file spezzato non le costa il resto.</summary>
    private sealed record GoodPart<T>(T Value) where T : class;

    /// <summary>
    /// Everything one load of the models folder produced. The Good* parts and CycleReadWell are
    /// passed to the next load through Last, so that a file that later breaks can fall back to this
    /// read.
    /// </summary>
    private sealed record DiskModels(LearningCapture Capture, OnlineLogistic Logistic, SmallMlp? Mlp, ThompsonBandit Bandit,
        LearningStateData State, CycleSummary? LastCycle, DatasetSummary? CycleDataset,
        IReadOnlyDictionary<string, DecisionLine> LastRows, IReadOnlyList<string> Warnings)
    {
        public GoodPart<OnlineLogistic>? GoodLogistic { get; init; }
        public GoodPart<SmallMlp>? GoodMlp { get; init; }
        public GoodPart<ThompsonBandit>? GoodBandit { get; init; }
        public GoodPart<LearningStateData>? GoodState { get; init; }
        /// <summary>
        /// Tells the next LastCycle whether this summary, even a null one from an absent file, came
        /// from a good read and can be shown again.
        /// </summary>
        public bool CycleReadWell { get; init; }
    }

    /// <summary>
    /// Returns a new good part on success and the previous one on failure. A missing file counts as
    /// success with a null Value, so the caller uses the default model and no warning is added.
    /// </summary>
    private static GoodPart<T>? Part<T>(string path, Func<string, T?> parse, GoodPart<T>? lastGood, List<string> warnings)
        where T : class
    {
        var (value, error) = ReadJson(path, parse);
        if (error is null)
        {
            return new GoodPart<T>(value!);
        }
        // The warning differs depending on whether any earlier good read exists, because without
        // one the screen shows the initial defaults.
        warnings.Add(lastGood is null
            ? Path.GetFileName(path) + " non leggibile (" + error + "): nessuna lettura buona prima, mostro i valori iniziali"
            : Path.GetFileName(path) + " non leggibile (" + error + "): mostro l'ultima lettura buona");
        return lastGood;
    }

    /// <summary>Stato appreso dal disco per lo schermo: modelli, stato, ciclo — soli file piccoli.</summary>
    public static LearningLiveReport ReadModels(LearningPaths p, BasketStrategyConfig strategy, CycleRunStatus offline,
        DateTime nowUtc)
    {
        // All three inputs are required; the strategy and the offline status feed the schedule and
        // the per-basket rows.
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(strategy);
        ArgumentNullException.ThrowIfNull(offline);
        var dir = p.ModelsDir;
        // This signature covers the models JSON, baskets.csv and the single decisions.jsonl, but
        // not the knowledge folder, so editing the knowledge tables does not reload the models.
        var decisionsPath = Path.Combine(p.LedgerDir, "decisions.jsonl");
        var files = new List<string>();
        files.AddRange(Files(dir, "*.json"));
        files.Add(Path.Combine(p.LedgerDir, "baskets.csv"));
        files.Add(decisionsPath);
        var stamp = StampOf(files);
        // Last reads the previous DiskModels of the same key inside the build, so LoadModels can
        // fall back part by part; the lambda runs under the semaphore.
        var knowledge = Cached(
            "models|" + p.DataDir, stamp,
            () => LoadModels(p, Last<DiskModels>("models|" + p.DataDir)));
        var capture = knowledge.Capture;
        var enabled = strategy.Learning.Enabled;
        // The schedule counts the weekly cycle only when learning is enabled and WeeklyCycle is
        // set.
        var schedule = LearningSchedule.Build(capture.LastCycleUtc, enabled && strategy.Learning.WeeklyCycle, offline,
            capture.LastCycle, nowUtc);
        var rows = new List<BasketLearningRow>();
        var minProbability = strategy.MlMinProbability;
        // One row per configured basket, in configuration order, whether or not the basket is
        // enabled.
        foreach (var def in strategy.Baskets)
        {
            // "?" stands in for the symbol when SyntheticCross cannot derive a cross from the two
            // legs.
            var crossSymbol = SyntheticCross.TryDerive(def.A, def.B, out var cross) ? cross.Symbol : "?";
            // Looked up by basket name, case-insensitively; with no decision row, line is null and
            // Score gives NaN.
            knowledge.LastRows.TryGetValue(def.Name, out var line);
            var (p0, at, basis, explanation) = Score(knowledge, line);
            BasketVolRow? vol = null;
            // A volatility row is built only when the logged forecast is finite; otherwise vol
            // stays null.
            if (line is not null && double.IsFinite(line.SigmaForecast))
            {
                // Example: forecast 0.012 over a 30-day average of 0.008 gives ratio 1.5, then
                // clamped into [VolScaleMin, VolScaleMax]; a zero or non-finite average gives NaN
                // and no clamped value.
                var ratio = double.IsFinite(line.SigmaAverage30d) && line.SigmaAverage30d > 0
                    ? line.SigmaForecast / line.SigmaAverage30d
                    : double.NaN;
                // Fields that need the running engine are filled with zero, empty or NaN
                // placeholders, and the note says the value is unavailable while the engine is
                // stopped.
                vol = new BasketVolRow(0, string.Empty, double.NaN, double.NaN,
                    line.SigmaForecast, line.SigmaAverage30d, ratio,
                    double.IsFinite(ratio) ? Math.Clamp(ratio, strategy.VolScaleMin, strategy.VolScaleMax) : double.NaN,
                    double.NaN, double.NaN, 0, 0, null, -1, "n/d a motore fermo");
            }
            // The state comes only from the configuration: "Idle" for enabled baskets, "Disabled"
            // for the rest.
            rows.Add(LearningRows.Basket(def.Name, crossSymbol, def.Enabled, def.Enabled ? "Idle" : "Disabled",
                p0, at, basis, minProbability, explanation, vol));
        }
        // The counts and flags come from the saved capture, not from a live engine, and effective
        // activity requires both enabled and capture.Active.
        var status = new LearningStatus(LearningStatus.ModeOf(enabled, capture.Active), enabled,
            strategy.Learning.WeeklyCycle, strategy.Learning.Challenger, capture.Active, enabled && capture.Active,
            capture.Champion, capture.Version, capture.Logistic.Seen, minProbability, 0.52, capture.LastReport,
            LearningStatus.ReasonOf(enabled, capture.Active, minProbability, capture.LastCycle), capture.TrackedIds.Count);
        // Schedule warnings are computed with an empty list for the live input.
        var warnings = LearningWarnings.For(capture, schedule, enabled, [], nowUtc);
        // The file-read warnings from LoadModels come first, then the schedule ones, so disk
        // problems head the list.
        return new LearningLiveReport
        {
            Version = 0,
            BuiltUtc = nowUtc,
            Status = status,
            Dataset = capture.Dataset,
            Logistic = capture.Logistic,
            Challenger = capture.Challenger,
            LastCycle = capture.LastCycle,
            Rolling = capture.Rolling,
            Baskets = rows,
            Bandit = capture.Bandit with { CurrentPreset = strategy.Preset.ToString(), RewardsSuspect = LearningWarnings.RewardsSuspect(capture) },
            // A motore fermo non c'è un contesto di volatilità da mostrare.
            Volatility = null,
            Schedule = schedule,
            Warnings = [.. knowledge.Warnings, .. warnings],
            LabelsFixedUtc = capture.LabelsFixedUtc,
            LabelledRows = capture.LabelledRows,
            VolModel = "EWMA",
        };
    }

    /// <summary>
    /// Reads each model part with its own fallback, then the last cycle, then the ledger, and packs
    /// them with the good parts for the next load.
    /// </summary>
    private static DiskModels LoadModels(LearningPaths p, DiskModels? previous)
    {
        var warnings = new List<string>();
        var dir = p.ModelsDir;

        // The four parts are read on their own: a broken file costs only its own part, and each
        // warning names the file.
        var modelPath = Path.Combine(dir, "logreg_current.json");
        var good = Part(modelPath, OnlineLogistic.FromJson, previous?.GoodLogistic, warnings);
        var mlpPath = Path.Combine(dir, "mlp_current.json");
        var mlpGood = Part(mlpPath, SmallMlp.FromJson, previous?.GoodMlp, warnings);
        var bandPath = Path.Combine(dir, "bandit.json");
        // The bandit parser takes a fixed extra argument, the same one passed when a default
        // bandit is created below.
        var banditGood = Part(bandPath, static t => ThompsonBandit.FromJson(t, 42), previous?.GoodBandit, warnings);
        var statePath = Path.Combine(dir, "learning_state.json");
        var stateGood = Part(statePath, LearningStateFile.Read, previous?.GoodState, warnings);

        // Senza alcuna lettura buona si parte dai modelli vuoti.
        var logistic = good?.Value
            ?? new OnlineLogistic(LearningFeatures.Count, 0.01, 0.001);
        // No default network is made: with no good read the MLP stays null, so the challenger
        // summary is null and Score treats the champion as the logistic one.
        var mlp = mlpGood?.Value;
        // With no good read, the bandit is a new one built with the same fixed arguments each
        // time.
        var bandit = banditGood?.Value ?? new ThompsonBandit(3, 42);
        var state = stateGood?.Value ?? new LearningStateData();

        // The last cycle has its own three-way logic, since "never run" and "unreadable" must not
        // look the same.
        var (last, cycleDataset, cycleReadWell) = LastCycle(Path.Combine(dir, "last_cycle.json"), previous, warnings);

        // Stays empty if the ledger read fails, which makes the baseline NaN.
        var history = new List<BasketOutcomeRow>();
        // Se il ledger non si legge vale il conteggio dello stato salvato.
        var labelled = state.LabelledRows;
        try
        {
            // Only labelled rows that are not lone legs count for the baseline.
            history = [.. Ledger.ReadBasketsCorrected(p.LedgerDir).Where(static r => r.HasLabel && !r.IsLoneLeg)];
            // Rebuilding the dataset replaces the saved count with the live one; only I/O and
            // access errors are caught, any other exception leaves LoadModels, and Cached stores
            // nothing.
            labelled = LearningDataset.Build(p.LedgerDir, DateTime.UtcNow).Summary.LabelledRows;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The count from learning_state.json stays in use and the screen says so.
            warnings.Add("ledger non leggibile (" + ex.Message + "): basket etichettati dallo stato salvato");
        }
        // Mean label of the last ten labelled baskets: labels 1,0,1,1,0,1,1,1,0,1 give 0.7; with
        // fewer than ten, all of them are used; with none, NaN.
        var baseline = history.Count == 0 ? double.NaN : history.TakeLast(10).Average(static r => r.Label);
        // The rolling metrics come from the saved recent scores and AUC history, compared with the
        // baseline above.
        var rolling = RollingMetrics.Compute(state.Recent, state.AucHistory, baseline, 42);
        // An empty saved report is shown as "nessun ciclo eseguito"; tracked ids are the keys of
        // the saved open entries.
        var capture = new LearningCapture(state.Active, state.Champion, state.Version, state.LastCycleUtc,
            state.LastReport.Length > 0 ? state.LastReport : "nessun ciclo eseguito",
            state.LabelsFixedUtc, labelled, [.. state.Entries.Keys],
            logistic.Summarize(), mlp?.Summarize(last?.ChallengerWins ?? false), bandit.Summarize(string.Empty, state.LastProposal, false),
            rolling, last, cycleDataset, []);
        // The latest decision per basket comes from the tail of decisions.jsonl and is read again
        // on each load.
        return new DiskModels(capture, logistic, mlp, bandit, state, last, cycleDataset,
            LastRows(Path.Combine(p.LedgerDir, "decisions.jsonl")), warnings)
        {
            // Passes on the good parts, even old ones reused after a failure, so a file that stays
            // broken keeps showing the same last good values.
            GoodLogistic = good, GoodMlp = mlpGood, GoodBandit = banditGood, GoodState = stateGood, CycleReadWell = cycleReadWell,
        };
    }

    /// <summary>
    /// Ultimo ciclo dalle righe del file stesso, perché il berretto dello schermo è quello che conta.
    /// Tre casi diversi non vanno schiacciati in uno: non c'è mai stato un ciclo (la riga busta da sé),
    /// oppure c'è stato ma ora il file non si legge. Prima il secondo finiva nella stessa busta del
    /// primo e proprio quando il file era rotto mostrava la busta del berretto senza avviso.
    /// </summary>
    private static (CycleSummary? Summary, DatasetSummary? Dataset, bool ReadWell) LastCycle(string path, DiskModels? previous,
        List<string> warnings)
    {
        // Only an I/O or access error fills in the detail; a file that reads but fails to parse
        // gives a warning with no detail.
        var detail = string.Empty;
        try
        {
            var json = ReadText(path);
            if (json is null)
            {
                // An absent file means no cycle has ever run: a good read with nothing to show,
                // and no warning.
                return (null, null, true);
            }
            // A parse failure falls through to the fallback below, like an I/O error.
            if (LearningJson.TryReadCycleFile(json, out var cycle, out var dataset))
            {
                return (cycle, dataset, true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            detail = " (" + ex.Message + ")";
        }
        // The previous summary is reused only if it came from a good read, and the flag stays
        // true, so each later failure reuses it again.
        if (previous is not null && previous.CycleReadWell)
        {
            warnings.Add("last_cycle.json non leggibile" + detail + ": mostro l'ultima lettura buona");
            return (previous.LastCycle, previous.CycleDataset, true);
        }
        // Returning false stops the next load from treating this empty result as a good read to
        // reuse.
        warnings.Add("last_cycle.json non leggibile" + detail + ": l'ultimo ciclo non è mostrato");
        return (null, null, false);
    }

    /// <summary>
    /// Il probabile (%) che piazza sulla casella, con da dove viene: la spiegazione salvata
    /// all'ingresso o la decisione della cornice all'ultima barra. Domina ciò che il demone
    /// registra di sé; la ricalcolo con il modello di oggi solo se non coincide né con l'uno
    /// né con l'altro (modello aggiornato dopo l'ingresso) — più in là non si va: ricomputare un
    /// postfattuo vecchio è guardare il passato.
    /// </summary>
    private static (double P, DateTime? At, string Basis, ScoreExplanation Explanation) Score(
        DiskModels read, DecisionLine? line)
    {
        // No decision row for the basket: no probability, time or explanation.
        if (line is null)
        {
            return (double.NaN, null, string.Empty, ScoreExplanation.None);
        }
        // Only the logistic model can be broken down, so this is false just when the champion is
        // "mlp16" and an MLP is loaded.
        var explainable = read.State.Champion != "mlp16" || read.Mlp is null;
        // A row with a basket id belongs to an open position, so the probability saved at entry
        // wins over the bar's.
        if (line.BasketId.Length > 0)
        {
            // With no saved entry, or a non-finite entry probability, the row's own probability is
            // shown without an explanation.
            if (!read.State.Entries.TryGetValue(line.BasketId, out var entry) || !double.IsFinite(entry.PAtEntry))
            {
                return (line.PMl, line.Ts, "all'ingresso", ScoreExplanation.None);
            }
            var its = entry.Explained();
            // If the saved breakdown does not reproduce the entry probability, the current
            // logistic model is tried on the saved features, and used only when it does. The
            // probability shown stays the entry one either way.
            if (explainable && !its.Explains(entry.PAtEntry))
            {
                var now = read.Logistic.Score(entry.Features);
                if (now is not null && now.Explains(entry.PAtEntry))
                {
                    its = now;
                }
            }
            // A default entry time falls back to the row timestamp.
            return (entry.PAtEntry, entry.Utc == default ? line.Ts : entry.Utc, "all'ingresso", its);
        }
        // Without an open basket, the current logistic model explains the bar's features, except
        // when the MLP is champion, which gets no explanation.
        var expl = explainable ? read.Logistic.Score(line.Features) : ScoreExplanation.None;
        // The logged probability stays when the explanation matches it or has no finite P; only a
        // finite, different P replaces it below.
        if (expl.Explains(line.PMl) || !double.IsFinite(expl.P))
        {
            return (line.PMl, line.Ts, "ultima barra", expl);
        }
        // The current model's probability is shown, labelled as recomputed, because the model
        // changed after the row was written.
        return (expl.P, line.Ts, "ricalcolata con il modello di oggi", expl);
    }

    /// <summary>
    /// L'ultima decisione di ogni casella dalla coda del file, una volta sola per giro. Una riga
    /// corrotta o a mezzo file non ammazza lo schermo.
    /// </summary>
    private static IReadOnlyDictionary<string, DecisionLine> LastRows(string path)
    {
        // Keys are basket names, compared without regard to case, like the lookup in ReadModels.
        var rows = new Dictionary<string, DecisionLine>(StringComparer.OrdinalIgnoreCase);
        string? text = null;
        var skipFirst = false;
        try
        {
            using var fs = Ledger.OpenShared(path);
            if (fs is not null)
            {
                // Seek to the last TailBytes; smaller files are read from the start.
                var start = Math.Max(0, fs.Length - TailBytes);
                // After a seek into the middle, the first line is probably cut, so the loop below
                // ignores it.
                skipFirst = start > 0;
                fs.Seek(start, SeekOrigin.Begin);
                using var reader = new StreamReader(fs, Encoding.UTF8);
                text = reader.ReadToEnd();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file gives an empty dictionary, so every basket shows no score and the
            // screen stays up.
            return rows;
        }
        if (text is null)
        {
            return rows;
        }
        var lines = text.Split('\n');
        // Walking back from the end, the first row found for a basket is its latest; index 0 is
        // skipped when the read started mid-file.
        for (var i = lines.Length - 1; i >= (skipFirst ? 1 : 0); i--)
        {
            var row = lines[i].TrimEnd('\r');
            // Cheap filter before parsing: only lines that contain the "config_hash" key are
            // decision rows.
            if (row.Length == 0 || !row.Contains("\"config_hash\"", StringComparison.Ordinal))
            {
                continue;
            }
            try
            {
                // A null result or an empty basket name is skipped, and an already seen basket
                // keeps its later row; only JsonException is swallowed.
                if (LearningFeatures.ReadDecisionLine(row) is { Basket.Length: > 0 } line && !rows.ContainsKey(line.Basket))
                {
                    rows[line.Basket] = line;
                }
            }
            catch (JsonException)
            {
            }
        }
        return rows;
    }

    /// <summary>
    /// La pagina apprendimento, con ciò che appartiene alla pagina e <b>niente del resto</b>: è il
    /// pezzo che ora chiede il demone (`learning_board`), perché un aggiornamento di mercato manda in
    /// coda lo schermo del mercato e così alla pagina apprendimento non ci arriva mai il giro.
    /// </summary>
    public static KnowledgeSnapshot ReadKnowledge(LearningPaths p, DateTime nowUtc)
    {
        // The signature covers every knowledge file and the models JSON, because the page also
        // lists model files and their row counts.
        ArgumentNullException.ThrowIfNull(p);
        var files = new List<string>();
        files.AddRange(Files(p.KnowledgeDir, "*"));
        files.AddRange(Files(p.ModelsDir, "*.json"));
        // The key includes both folders, so two configurations with the same data folder but
        // different knowledge folders do not share an entry.
        var key = "knowledge|" + p.DataDir + "|" + p.KnowledgeDir;
        return Cached(key, StampOf(files), () => LoadKnowledge(p));
    }

    private static KnowledgeSnapshot LoadKnowledge(LearningPaths p)
    {
        var dir = p.KnowledgeDir;

        // Calibration rows are all kept with no KnowledgeRowsMax cap; a row whose third field is
        // not an integer is dropped.
        var calibration = new List<CalibrationTableRow>();
        foreach (var f in CsvRows(Path.Combine(dir, "calibration.csv"), 7))
        {
            if (int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            {
                calibration.Add(new CalibrationTableRow(f[0], f[1], n, Num(f[3]), Num(f[4]), Num(f[5]), f[6]));
            }
        }
        // Only the last 100 proposals, in file order; the final flag is always false here.
        var proposals = CsvRows(Path.Combine(dir, "proposals.csv"), 8)
            .TakeLast(KnowledgeRowsMax)
            .Select(static f => new ProposalRow(Time(f[0]), f[1], f[2], f[3], f[4], f[5], f[6], f[7], false)).ToList();
        var registry = new List<RegistryRow>();
        // Last 100 registry rows; a version field that is not an integer becomes 0 instead of
        // dropping the row.
        foreach (var f in CsvRows(Path.Combine(dir, "models_registry.csv"), 9).TakeLast(KnowledgeRowsMax))
        {
            registry.Add(new RegistryRow(f[0], Time(f[1]), f[2], int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0,
                Num(f[4]), Num(f[5]), Num(f[6]), f[7], f[8]));
        }
        ForwardSummary? forward = null;
        // The fifth column is read as PnL and non-numeric values are dropped: 12.5, "x", -3 give
        // count 2 and sum 9.5.
        var pnl = CsvRows(Path.Combine(dir, "forward_registry.csv"), 9).Select(static f => Num(f[4])).Where(double.IsFinite).ToArray();
        // With no finite PnL the forward summary stays null rather than a zero count.
        if (pnl.Length > 0)
        {
            forward = new ForwardSummary(pnl.Length, pnl.Sum());
        }
        // The insights document, the model list and the folder listing are read here, under the
        // same signature.
        return new KnowledgeSnapshot(calibration, proposals, registry, Insights(dir), ModelFiles(p.ModelsDir), FileList(dir)) { Forward = forward };
    }

    /// <summary>
    /// A lazy iterator: the file is read only as the caller enumerates it, and the first line is
    /// always taken as the header.
    /// </summary>
    private static IEnumerable<string[]> CsvRows(string path, int columns)
    {
        var header = true;
        foreach (var raw in Ledger.EnumerateLines(path))
        {
            if (header)
            {
                header = false;
                continue;
            }
            var f = raw.TrimEnd('\r').Split(';');
            // Rows with fewer fields than expected are dropped without notice.
            if (f.Length < columns)
            {
                continue;
            }
            // Campi in più: l'ultimo campo conteneva «;», e si ricompone unendo il resto con «,».
            if (f.Length > columns)
            {
                // With columns = 3, "a;b;c;d" becomes ["a", "b", "c,d"]: the extra separators come
                // back as commas, not semicolons.
                f = [.. f.Take(columns - 1), string.Join(',', f.Skip(columns - 1))];
            }
            yield return f;
        }
    }
    private static InsightsDoc? Insights(string dir)
    {
        // Only the most recently written insights_*.md file is shown; with none, the page gets no
        // document.
        var f = Files(dir, "insights_*.md").Select(static f => new FileInfo(f)).Where(static f => f.Exists)
            .OrderByDescending(static f => f.LastWriteTimeUtc).FirstOrDefault();
        if (f is null)
        {
            return null;
        }
        try
        {
            using var fs = Ledger.OpenShared(f.FullName);
            if (fs is null)
            {
                return null;
            }
            // The buffer never exceeds InsightsMaxBytes, so a large file is cut to the first
            // 65,536 bytes.
            var buffer = new byte[(int)Math.Min(fs.Length, InsightsMaxBytes)];
            var read = 0;
            // Read can return fewer bytes than asked, so it loops until the buffer is full or the
            // stream ends.
            while (read < buffer.Length)
            {
                var n = fs.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    break;
                }
                read += n;
            }
            // Judged from the file length, so a file that shrinks during the read may still be
            // reported as cut.
            var truncated = fs.Length > InsightsMaxBytes;
            // When the file is cut, a trailing incomplete UTF-8 sequence is held back by the decoder
            // instead of being turned into a replacement character.
            var decoder = Encoding.UTF8.GetDecoder();
            var chars = new char[decoder.GetCharCount(buffer, 0, read, !truncated)];
            var text = new string(chars, 0, decoder.GetChars(buffer, 0, read, chars, 0, !truncated));
            // Se il testo tagliato finisce con un surrogato alto monco, lo si toglie prima di
            // spedirlo al terminale.
            if (truncated && text.Length > 0 && char.IsHighSurrogate(text[^1]))
            {
                text = text[..^1];
            }
            return new InsightsDoc(f.Name, f.LastWriteTimeUtc, text, truncated);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Any I/O or access error hides the document rather than breaking the page.
            return null;
        }
    }

    private static List<ModelFileRow> ModelFiles(string dir)
    {
        var shown = new List<ModelFileRow>();
        foreach (var path in Files(dir, "*.json"))
        {
            var fi = new FileInfo(path);
            var name = fi.Name;
            var (kind, version) = Kind(name);
            // The row count is read only for archived versions; current and other files get null
            // and are not opened.
            shown.Add(new ModelFileRow(name, fi.Length, fi.LastWriteTimeUtc, kind, version, version is null ? null : RowsOf(path)));
        }
        return shown;
    }

    /// <summary>
    /// Example: "logreg_v12.json" has prefix length 8 and leaves "12", giving ("logistica", 12);
    /// "logreg_vx.json" fails to parse and falls to the switch as "altro".
    /// </summary>
    private static (string Label, int? Version) Kind(string name)
    {
        // Le versioni archiviate si chiamano «logreg_v<n>.json» e «mlp_v<n>.json».
        foreach (var (prefix, label) in new[] { ("logreg_v", "logistica"), ("mlp_v", "mlp") })
        {
            // The span drops the prefix and the 5 characters of ".json" before parsing the
            // version.
            if (name.StartsWith(prefix, StringComparison.Ordinal) && name.EndsWith(".json", StringComparison.Ordinal)
                && int.TryParse(name.AsSpan(prefix.Length, name.Length - prefix.Length - 5), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
            {
                return (label, v);
            }
        }
        // Files that are not archived are matched by exact name; anything else is "altro" with no
        // version.
        return name switch
        {
            "logreg_current.json" => ("logistica corrente", (int?)null),
            "mlp_current.json" => ("mlp corrente", (int?)null),
            "bandit.json" => ("bandit", (int?)null),
            "learning_state.json" => ("stato", (int?)null),
            "last_cycle.json" => ("ultimo ciclo", (int?)null),
            _ => ("altro", (int?)null),
        };
    }

    /// <summary>
    /// Returns the root "rows" number of a model file, or null when it is absent, not a number or
    /// unreadable.
    /// </summary>
    private static int? RowsOf(string path)
    {
        try
        {
            var json = ReadText(path);
            if (json is null)
            {
                return null;
            }
            using var doc = JsonDocument.Parse(json);
            // A non-integer or out-of-range number makes GetInt32 throw FormatException, and a
            // root that is not an object throws InvalidOperationException; both are caught and
            // give null.
            return doc.RootElement.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Number
                ? rows.GetInt32() : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every file of the knowledge folder except *.tmp, in ordinal name order, with size and write
    /// time.
    /// </summary>
    private static List<FileRow> FileList(string dir) =>
        Files(dir, "*").Select(static f => new FileInfo(f)).Where(static f => f.Exists)
            .Select(static f => new FileRow(f.Name, f.Length, f.LastWriteTimeUtc)).ToList();

    /// <summary>
    /// Il dataset da solo, costruito come lo costruisce il ciclo di apprendimento
    /// (<c>LearningDataset.Build</c>); nessun dataset se la cartella del ledger non c'è.
    /// </summary>
    public static (DatasetSummary? Dataset, IReadOnlyList<string> Warnings) ReadDataset(LearningPaths p, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(p);
        // No ledger folder means no dataset and no warnings, and nothing is cached.
        if (!Directory.Exists(p.LedgerDir))
        {
            return (null, []);
        }
        var basketsPath = Path.Combine(p.LedgerDir, "baskets.csv");
        // Only the number of corrections enters the key, so an edit that keeps the count the same
        // does not rebuild.
        var corrections = Ledger.ReadPnlCorrections(p.LedgerDir).Count;
        var cutover = Ledger.ReadFeatureMaskUntil(p.LedgerDir, LearningFeatures.Names[LearningFeatures.LastOutcomesIndex]);
        // The file signature covers baskets.csv alone; the decision files enter the key only by
        // name.
        var stamp = StampOf([basketsPath]);
        // Nella firma entrano i file delle decisioni, le correzioni, il taglio delle feature e l'ora
        // corrente: il campione dipende da «ora», quindi si ricostruisce almeno una volta l'ora.
        var key = "dataset|" + p.LedgerDir;
        // The clock part changes on each UTC hour: 14:59 gives "…14" and 15:00 gives "…15", so the
        // dataset is rebuilt at least once an hour.
        var stampHour = string.Join(',', Ledger.DecisionFiles(p.LedgerDir).Select(Path.GetFileName))
            + $"|{corrections}|{cutover.Ticks}|" + nowUtc.ToString("yyyyMMddHH", CultureInfo.InvariantCulture);
        // The build receives nowUtc, the same time the key was made from.
        var result = Cached(key, stamp + "|" + stampHour, () => LearningDataset.Build(p.LedgerDir, nowUtc));
        return (result.Summary, result.Warnings);
    }

    /// <summary>
    /// La striscia del titolo condivisa tra schermi diversi: modo, righe etichettate, AUC recente e
    /// ultima proposta, dal solo stato salvato. Se un'altra lettura è in corso mostra l'ultima in cache.
    /// </summary>
    /// <param name="cycleRunning">true se il ciclo di apprendimento è in corso.</param>
    public static LearningHeadline Headline(LearningPaths p, BasketStrategyConfig strategy, bool cycleRunning, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(strategy);
        // CachedNoWait keeps the shared strip from waiting behind a long build, at the cost of
        // possibly showing a stale state.
        var read = CachedNoWait(
            "headline|" + p.DataDir,
            StampOf([Path.Combine(p.ModelsDir, "learning_state.json")]),
            () =>
            {
                var (state, error) = ReadJson(Path.Combine(p.ModelsDir, "learning_state.json"), LearningStateFile.Read);
                // An absent file gives a fresh state; a read error reuses the state last cached
                // under this key, or a fresh one if there is none.
                return state ?? (error is null ? new LearningStateData() : Last<LearningStateData>("headline|" + p.DataDir) ?? new LearningStateData());
            });
        // KnowledgeRowsMax doubles as the window for the rolling AUC, so at most the last 100
        // recent scores count.
        var auc = ModelEvaluator.RollingAuc(read.Recent, KnowledgeRowsMax);
        return new LearningHeadline(LearningStatus.ModeOf(strategy.Learning.Enabled, read.Active), read.LabelledRows,
            300, auc, read.LastProposal?.Preset ?? string.Empty, "EWMA", cycleRunning, 0);
    }

    /// <summary>
    /// Invariant culture with a dot as the decimal separator; anything unparsable becomes NaN,
    /// which later filters drop.
    /// </summary>
    private static double Num(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;

    /// <summary>
    /// Times without a zone are taken as UTC and returned in UTC; unparsable text gives null.
    /// </summary>
    private static DateTime? Time(string s) => DateTime.TryParse(s, CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var v) ? v : null;
}
