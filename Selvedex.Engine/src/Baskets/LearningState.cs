/*
 * Keeps the basket learning state: an online logistic model, an optional small MLP, a
 * three-context Thompson bandit over presets, and the features of still-open baskets. The flow is
 * RememberEntry at opening, Predict or Score for the decision, and Observe at closing, which
 * updates the models, the bandit and the rolling AUC. A weekly cycle runs in three steps:
 * BeginCycle, then training outside the lock, then Apply. Apply swaps in the new models and
 * replays onto them any closures that arrived meanwhile. All mutable state sits behind one lock,
 * and every change is persisted as JSON and CSV files under the data and knowledge directories.
 */
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Baskets.Learning;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// Stato del meta-apprendimento di SOLO il basket: un modello logistico online sulle feature d'ingresso, un bandit sul preset, la
/// memoria in RAM degli ingressi aperti (per l'aggiornamento a ogni chiusura) e il bootstrap dal ledger che si fa la prima volta.
/// </summary>
/// <remarks>
/// Il contratto di thread-safety: un solo lock copre sia le letture che le modifiche.
/// </remarks>
public sealed class LearningState : IDisposable
{
    /// <summary>Coppie (p all'ingresso, esito) conservate in RAM per l'AUC mobile: capacità fissa, le più vecchie scartate.</summary>
    public const int RecentCapacity = 200;
    /// <summary>Campioni dell'AUC mobile conservati per la curva del grafico.</summary>
    public const int AucHistoryCapacity = 300;

    /// <summary>
    /// The single lock guarding every field below. Public members take it, and private helpers
    /// assume the caller already holds it.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly string _dataDir;
    private readonly string _modelsDir;
    private readonly string _knowledgeDir;
    private readonly string _ledgerDir;
    private readonly BasketStrategyConfig _cfg;
    /// <summary>
    /// Open baskets keyed by id with ordinal comparison. An entry stays here from RememberEntry
    /// until Observe or Forget removes it, and it is persisted in the state file so it survives a
    /// restart.
    /// </summary>
    private readonly Dictionary<string, EntryMemory> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Pairs of entry-time probability and 0/1 outcome that feed the rolling AUC. Trim keeps at
    /// most RecentCapacity of them, dropping the oldest first.
    /// </summary>
    private readonly List<(double P, int Label)> _recent = [];
    private readonly List<AucPoint> _aucHistory = [];
    /// <summary>
    /// Raw closing labels, capped at 100 by Observe. LastOutcomesLocked averages only the last 10
    /// of them.
    /// </summary>
    private readonly List<int> _lastOutcomes = [];
    /// <summary>
    /// Closures seen while a cycle is training. Apply replays them onto the freshly trained models,
    /// because the old models that Observe updated are about to be replaced.
    /// </summary>
    private readonly List<(string BasketId, double[] Features, int Label, double PAtEntry)> _observedDuringCycle = [];

    /// <summary>
    /// Champion tag. Only the value "mlp16" routes predictions to the challenger; any other value
    /// uses the logistic model.
    /// </summary>
    private string _champion = "logistica";
    private OnlineLogistic _logistic;
    private SmallMlp? _challenger;
    private ThompsonBandit _bandit;
    private bool _active;
    private int _version;
    /// <summary>
    /// MinValue means no cycle has ever run. Getters and the state file turn it into null, and
    /// CycleDue treats it as overdue.
    /// </summary>
    private DateTime _lastCycleUtc = DateTime.MinValue;
    private string _lastReport = "nessun ciclo eseguito";
    private BanditProposal? _lastProposal;
    /// <summary>
    /// The default value means labels were never fixed. RetireAndReplay sets it, which makes that
    /// method run only once.
    /// </summary>
    private DateTime _labelsFixedUtc;
    private double _rollingAuc = double.NaN;
    private int _labelledRows;
    private CycleSummary? _lastCycle;
    private DatasetSummary? _lastDataset;
    private IReadOnlyList<string> _datasetWarnings = [];
    /// <summary>
    /// True between BeginCycle and either Apply or AbortCycle. While it is set, Observe also
    /// records each closure for replay.
    /// </summary>
    private bool _cycleInFlight;
    private bool _disposed;

    /// <summary>
    /// Lazy summary caches for Capture. Every change to the underlying model sets the matching
    /// cache to null so the next Capture rebuilds it.
    /// </summary>
    private LogisticSummary? _logisticSummary;
    private MlpSummary? _mlpSummary;
    private BanditSummary? _banditSummary;
    private RollingPerformance? _rolling;

    public LearningState(string dataDir, string knowledgeDir, Ledger ledger, BasketStrategyConfig cfg)
    {
        // Argument checks run before any directory is created or any file is read.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(knowledgeDir);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(cfg);
        _dataDir = dataDir;
        _modelsDir = Path.Combine(dataDir, "models");
        _knowledgeDir = knowledgeDir;
        // Uses the directory that holds the ledger's decisions file. The dataDir/ledger path is
        // only the fallback when that path has no directory part.
        _ledgerDir = Path.GetDirectoryName(ledger.DecisionsPath) ?? Path.Combine(dataDir, "ledger");
        _cfg = cfg;
        Directory.CreateDirectory(_modelsDir);
        Directory.CreateDirectory(knowledgeDir);
        // Fresh models are built first so the fields are never null. Load replaces them only when
        // the saved files exist and parse.
        _logistic = new OnlineLogistic(LearningFeatures.Count);
        _bandit = new ThompsonBandit(3);
        Load();
        // Seeding runs without the lock because no other thread can hold a reference to this
        // object yet. It overwrites the outcomes and the labelled count with what the ledger says.
        SeedFromLedger();
    }

    /// <summary>Il gate meta-modello ha il permesso di rifiutare gli ingressi. Default spento.</summary>
    public bool Active => _active;

    /// <summary>Versione del champion corrente (0 = mai addestrato).</summary>
    public int Version => _version;

    /// <summary>true se le probabilità dei basket sono state rifatte con il P&L corretto dallo storico eToro (il reseed).</summary>
    public bool LabelsFixed => _labelsFixedUtc != default;

    /// <summary>Addestra il challenger a ogni ciclo? (apprendimento accesso e challenger entrambi accesi).</summary>
    public bool TrainChallenger => _cfg.Learning.Enabled && _cfg.Learning.Challenger;

    /// <summary>Coda in JSON dello stato del bandit (la legge il provider per il grafico).</summary>
    public string BanditJson
    {
        get { using var _ = _gate.EnterScope(); return _bandit.ToJson(); }
    }

    /// <summary>Basket già visti dal logistico.</summary>
    public int LogisticSeen
    {
        get { using var _ = _gate.EnterScope(); return _logistic.Seen; }
    }

    /// <summary>Ingressi ancora aperti la cui chiusura attende l'aggiornamento.</summary>
    public int TrackedEntries
    {
        get { using var _ = _gate.EnterScope(); return _entries.Count; }
    }

    /// <summary>Media degli ultimi 10 esiti dei basket chiusi; <c>NaN</c> senza dati.</summary>
    public double LastOutcomes
    {
        get { using var _ = _gate.EnterScope(); return LastOutcomesLocked(); }
    }

    private double LastOutcomesLocked()
    {
        // Example: stored outcomes [1,0,1,1] average to 0.75. With 100 outcomes stored, only the
        // newest 10 count.
        return _lastOutcomes.Count == 0 ? double.NaN : _lastOutcomes.TakeLast(10).Average();
    }

    /// <summary>Probabilità di successo per le feature d'ingresso del basket; <c>NaN</c> se non si può calcolare.</summary>
    /// <remarks>
    /// Se il champion è l'MLP e c'è un challenger lo usa, altrimenti usa il logistico. Senza nessuno dei due modelli allenati torna <c>NaN</c>.
    /// </remarks>
    public double Predict(double[] features)
    {
        ArgumentNullException.ThrowIfNull(features);
        using var _ = _gate.EnterScope();
        // Nothing to score when the logistic model has never been updated and no MLP is loaded.
        // NaN lets callers tell this case apart from a real probability.
        if (_logistic.Seen == 0 && _challenger is null)
        {
            return double.NaN;
        }
        // The MLP is used only when it is the champion and actually loaded. Otherwise the logistic
        // model answers, even with a zero Seen count if a challenger exists.
        return _champion == "mlp16" && _challenger is not null ? _challenger.Predict(features) : _logistic.Predict(features);
    }

    /// <summary>I contributi delle feature d'ingresso alla probabilità di successo secondo il logistico.</summary>
    public IReadOnlyList<FeatureValue> Explain(double[] features)
    {
        ArgumentNullException.ThrowIfNull(features);
        using var _ = _gate.EnterScope();
        return _logistic.Explain(features);
    }

    /// <summary>Spiegazione della previsione per lo snapshot d'ingresso (il pannello e il ledger): probabilità, bias e, sul logistico, i contributi. <see cref="ScoreExplanation.None"/> finché nessuno dei due modelli conosce un basket.</summary>
    public ScoreExplanation Score(double[] features)
    {
        ArgumentNullException.ThrowIfNull(features);
        using var _ = _gate.EnterScope();
        // Checks run in order: an MLP champion gives its probability with a NaN bias and no
        // contributions, because only the logistic model has per-feature terms. Next, no trained
        // model gives None. Otherwise the logistic model gives probability, bias and
        // contributions.
        return _champion == "mlp16" && _challenger is not null
            ? new ScoreExplanation(_challenger.Predict(features), double.NaN, [])
            : _logistic.Seen == 0 && _challenger is null ? ScoreExplanation.None : new ScoreExplanation(_logistic.Predict(features), _logistic.Bias, _logistic.Explain(features));
    }

    /// <summary>Registra un basket appena aperto (feature d'ingresso, p all'ingresso, spiegazione). È la memoria da cui si chiude l'aggiornamento.</summary>
    public void RememberEntry(string basketId, double[] features, double pAtEntry = double.NaN, DateTime? utc = null, ScoreExplanation? explained = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(basketId);
        ArgumentNullException.ThrowIfNull(features);
        using var _ = _gate.EnterScope();
        // A repeated basket id overwrites the earlier memory. When utc is omitted the current time
        // is stored.
        _entries[basketId] = EntryMemory.Of(features, pAtEntry, utc ?? DateTime.UtcNow, explained);
        // Only the state file is written, because opening a basket leaves the model weights
        // unchanged.
        SaveStateFileSafe();
    }

    /// <summary>l'ingresso ricordato (<see cref="EntryMemory"/> completo: feature, p all'ingresso, spiegazione), <c>null</c> se ignoto: lo legge il pannello per mostrare il perché caso per caso.</summary>
    public EntryMemory? EntryOf(string basketId)
    {
        using var _ = _gate.EnterScope();
        return _entries.TryGetValue(basketId, out var e) ? e : null;
    }

    /// <summary>Dimentica le feature di un ingresso senza aggiornare i modelli. <c>false</c> se l'ingresso non c'era più.</summary>
    public bool Forget(string basketId)
    {
        using var _ = _gate.EnterScope();
        if (!_entries.Remove(basketId))
        {
            return false;
        }
        // Persists only when something was actually removed, so an unknown id causes no disk
        // write.
        SaveStateFileSafe();
        return true;
    }

    /// <summary>Un basket si è chiuso: etichetta in arrivo per il logistico e per il bandit, con gli indici d'ingresso rimasti in RAM.</summary>
    public void Observe(string basketId, int label, int volContext, PresetName preset, DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        using var _ = _gate.EnterScope();
        // Outcome history and bandit reward are recorded before the entry lookup. A basket with no
        // remembered entry, for example one opened before a state reset, still counts for them.
        _lastOutcomes.Add(label);
        if (_lastOutcomes.Count > 100)
        {
            _lastOutcomes.RemoveAt(0);
        }
        _bandit.Reward(volContext, preset, label == 1);
        _banditSummary = null;
        _rolling = null;
        // Without entry features the models cannot learn. Save still runs so the bandit reward and
        // outcome history are persisted.
        if (!_entries.Remove(basketId, out var e))
        {
            Save();
            return;
        }
        _labelledRows++;
        // Pairs are added only for a finite entry probability. An entry remembered with NaN trains
        // the models but is left out of the AUC.
        if (double.IsFinite(e.PAtEntry))
        {
            _recent.Add((e.PAtEntry, label));
            Trim(_recent, RecentCapacity);
        }
        _logistic.Update(e.Features, label);
        _logisticSummary = null;
        // The MLP is updated online only while learning and the challenger are both enabled in
        // configuration.
        if (TrainChallenger && _challenger is not null)
        {
            _challenger.Update(e.Features, label);
            _mlpSummary = null;
        }
        if (_cycleInFlight)
        {
            // The features are recorded for replay in Apply. Without this, the update just made
            // would be lost when Apply swaps in the newly trained model.
            _observedDuringCycle.Add((basketId, e.Features, label, e.PAtEntry));
        }
        RefreshRollingAuc(now);
        // Demotion needs three things: the gate is on, the AUC is computable, and there are at
        // least 100 pairs. Example: AUC 0.50 with 120 pairs turns the gate off, while AUC 0.50
        // with 80 pairs leaves it on.
        if (_active && double.IsFinite(_rollingAuc) && _rollingAuc < 0.52 && _recent.Count >= 100)
        {
            // AUC mobile sotto 0.52 su almeno 100 basket: il champion torna in shadow mode.
            _active = false;
            Log.Warn(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"meta-modello: AUC mobile {_rollingAuc:F3} sotto {0.52:F2}: torna in shadow mode"));
            // The row follows the registry's semicolon layout. Training count and AUC are filled
            // in, and the brier and logloss columns are left empty.
            string line = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"v{_version};{now:O};{_champion};{_logistic.Seen};{_rollingAuc:F3};;;shadow;AUC mobile su 100 basket sotto {0.52:F2}");
            Try("models_registry.csv", () => AppendKnowledge("models_registry.csv",
                "versione;data;tipo;n_train;auc_wf;brier;logloss;stato;motivazione", [line]));
        }
        Save();
    }

    /// <summary>Il bandit propone il preset per un nuovo basket; il campionamento si registra nel resoconto dell'ultima proposta.</summary>
    public (PresetName Preset, string Text) Propose(int volContext, DateTime? nowUtc = null)
    {
        using var _ = _gate.EnterScope();
        // The bandit returns the chosen preset, whether the choice was exploration, and the
        // per-preset means in the order CONS, MOD, AGG used in the text below.
        var (p, explored, means) = _bandit.Propose(volContext);
        string text = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"propone {p.ToString().ToUpperInvariant()}{(explored ? " (esplorazione)" : string.Empty)} nel terzile di vol {volContext} — medie CONS {means[0]:0.00}, MOD {means[1]:0.00}, AGG {means[2]:0.00}; {_bandit.Choices} scelte");
        // The stored context is clamped to 0..2, while the text shows the raw value passed in.
        _lastProposal = new BanditProposal(nowUtc ?? DateTime.UtcNow, Math.Clamp(volContext, 0, 2), p.ToString(), explored, means.ToArray(), text);
        _banditSummary = null;
        // A full Save runs because the bandit's sampling state may have changed along with the
        // proposal.
        Save();
        return (p, text);
    }

    /// <summary>Testo dell'ultima proposta del bandit (per il pannello).</summary>
    public string BanditText
    {
        get { using var _ = _gate.EnterScope(); return _lastProposal?.Text ?? "—"; }
    }

    /// <summary>Riepilogo in italiano per la voce «Modello attivo» del pannello.</summary>
    public string Describe()
    {
        using var _ = _gate.EnterScope();
        string auc = double.IsFinite(_rollingAuc) ? _rollingAuc.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "n/d";
        return $"{_champion} v{_version} {(_active ? "ATTIVA (gate)" : "in ombra")}: {_logistic.Seen} basket visti, AUC mobile {auc}; {_lastReport}";
    }

    /// <summary>La fotografia completa dello stato per la vista Apprendimento (un lock solo, letture di dominio).</summary>
    public LearningCapture Capture()
    {
        using var _ = _gate.EnterScope();
        // Each cache is rebuilt only if a change has set it to null, so repeated captures with no
        // change in between cost no recomputation.
        _logisticSummary ??= _logistic.Summarize();
        // Stays null when there is no challenger. The flag says whether the last cycle declared
        // the MLP the winner.
        _mlpSummary ??= _challenger?.Summarize(_lastCycle?.ChallengerWins ?? false);
        _banditSummary ??= _bandit.Summarize(string.Empty, _lastProposal, false);
        _rolling ??= RollingMetrics.Compute(_recent, _aucHistory, LastOutcomesLocked());
        return new LearningCapture(
            _active, _champion, _version, _lastCycleUtc > DateTime.MinValue ? _lastCycleUtc : null, _lastReport,
            LabelsFixed ? _labelsFixedUtc : null, _labelledRows,
            [.. _entries.Keys],
            _logisticSummary, _mlpSummary, _banditSummary, _rolling, _lastCycle, _lastDataset, _datasetWarnings);
    }

    /// <summary>Quando è stato eseguito l'ultimo ciclo (<c>null</c> senza dati).</summary>
    public DateTime? LastCycleUtc
    {
        get { using var _ = _gate.EnterScope(); return _lastCycleUtc > DateTime.MinValue ? _lastCycleUtc : null; }
    }

    // ==== Ciclo settimanale ==================================================

    /// <summary>Il ciclo settimanale è in arretrato? (mai eseguito o l'ultimo è più vecchio di 7 giorni).</summary>
    public bool CycleDue(DateTime nowUtc)
    {
        // Reads _lastCycleUtc without taking the lock. With MinValue the difference is huge, so
        // the cycle is due. Exactly 7 days after the last cycle it already counts as due.
        return nowUtc - _lastCycleUtc >= TimeSpan.FromDays(7);
    }

    /// <summary>Il ciclo sta per partire (anche a mano): da qui le chiusure intercorrenti si annotano per l'applicazione sotto lock.</summary>
    public void BeginCycle()
    {
        using var _ = _gate.EnterScope();
        _cycleInFlight = true;
        // Clearing here drops leftovers from a cycle that ended without Apply or AbortCycle.
        _observedDuringCycle.Clear();
    }

    /// <summary>Il ciclo non può partire (fetch o ledger falliti): via la nota, gli ingressi aperti restano in memoria.</summary>
    public void AbortCycle()
    {
        using var _ = _gate.EnterScope();
        _cycleInFlight = false;
        // Open entries are left alone, so closures after an aborted cycle still update the current
        // models through Observe.
        _observedDuringCycle.Clear();
    }

    /// <summary>Applica il frutto del ciclo allo stato.</summary>
    /// <remarks>
    /// I basket chiusi DURANTE il ciclo e assenti dal dataset si riapplicano sul modello appena addestrato.
    /// </remarks>
    public CycleApplied Apply(CycleResult result, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(result);
        using var _ = _gate.EnterScope();
        // The previous gate state is captured before any change so the result and the cycle files
        // can report a switch on or off.
        bool wasActive = _active;
        _cycleInFlight = false;
        _lastCycleUtc = nowUtc;
        _lastDataset = result.Dataset.Summary;
        _datasetWarnings = result.Dataset.Warnings;
        var inDataset = new HashSet<string>(result.Dataset.Rows.Select(r => r.BasketId), StringComparer.Ordinal);
        // Example: the dataset has 120 labelled rows, and 3 closures came in during training, 1 of
        // them already in the dataset. The count is 120 + 2 = 122.
        _labelledRows = result.Dataset.Summary.LabelledRows + _observedDuringCycle.Count(o => !inDataset.Contains(o.BasketId));
        var t = result.Training;
        // Without a training result the current models, bandit and version are kept. Only the
        // report, the dataset summary and the cycle file change.
        if (t is null)
        {
            // Dataset senza righe da addestrare: il bandit resta com'era, gli ingressi aperti restano in memoria.
            _observedDuringCycle.Clear();
            _lastReport = "ledger senza basket chiusi con le feature d'ingresso: niente da addestrare";
            Try("last_cycle.json", () => AtomicFile.Write(Path.Combine(_modelsDir, "last_cycle.json"),
                LearningJson.CycleFile(_lastCycle, _lastDataset, nowUtc)));
            SaveStateFileSafe();
            return new CycleApplied(_version, _active, wasActive, 0, _lastReport);
        }
        var rows = result.Dataset.Rows;
        var dsIds = new HashSet<string>(rows.Select(r => r.BasketId), StringComparer.Ordinal);
        var logistic = t.Logistic.Model;
        // A trained MLP is kept only when the challenger is enabled now. Otherwise the challenger
        // becomes null below and its files are removed.
        SmallMlp? mlp = TrainChallenger ? t.Mlp : null;
        var recentRefills = new List<(double P, int Label)>();
        foreach (var (id, feats, lab, pAt) in _observedDuringCycle)
        {
            // Closures the dataset already covers were trained on, so they are skipped to avoid
            // counting the same basket twice.
            if (dsIds.Contains(id))
            {
                continue;
            }
            logistic.Update(feats, lab);
            mlp?.Update(feats, lab);
            if (double.IsFinite(pAt))
            {
                recentRefills.Add((pAt, lab));
            }
        }
        _observedDuringCycle.Clear();
        _version += 1;
        _logistic = logistic;
        _challenger = mlp;
        // The gate follows the new logistic report's activation test, whatever its state before
        // the cycle.
        _active = t.Logistic.Report.PassesActivation;
        _lastReport = t.Logistic.Report.Summary;
        // Rolling pairs are rebuilt from the report's entry pairs, then the replayed closures are
        // appended. The 200-pair cap keeps the newest.
        _recent.Clear();
        foreach (var (p, label, _, _) in t.Logistic.EntryPairs(30))
        {
            _recent.Add((p, label));
        }
        _recent.AddRange(recentRefills);
        Trim(_recent, RecentCapacity);
        RefreshRollingAuc(nowUtc);
        // A challenger win counts only if the MLP was kept.
        bool wins = t.ChallengerWins && mlp is not null;
        _lastCycle = new CycleSummary(
            _version, nowUtc, result.DurationMs, result.Inputs.Trigger, rows.Count, result.Dataset.Summary.DatasetHash,
            result.TrainedOnUntilUtc, ModelEvaluation.From(t.Logistic.Report, 30),
            mlp is null || t.MlpReport is null ? null : ModelEvaluation.From(t.MlpReport, 0), wins);
        // Every summary cache is cleared because models, pairs and cycle data have all changed.
        _logisticSummary = null;
        _mlpSummary = null;
        _banditSummary = null;
        _rolling = null;
        // Cycle files are written before Save, so the versioned snapshots and Save's current-model
        // files come from the same models.
        WriteCycleFiles(result, t, mlp, wins, wasActive, nowUtc);
        Save();
        return new CycleApplied(_version, _active, wasActive, rows.Count, _lastReport);
    }

    /// <summary>Esegue un ciclo completo dal ledger e ne applica il frutto allo stato; restituisce il riassunto.</summary>
    public CycleApplied RunCycle(DateTime nowUtc, string trigger = "manuale", CancellationToken ct = default)
    {
        BeginCycle();
        try
        {
            // Training runs outside the lock. Closures arriving meanwhile go through Observe and
            // land in the replay list that BeginCycle opened.
            CycleResult result = LearningCycle.Train(new CycleInputs(_dataDir, _knowledgeDir, _cfg.MlMinProbability, TrainChallenger, trigger, nowUtc), null, ct);
            CycleApplied applied = Apply(result, nowUtc);
            Log.Info($"ciclo di apprendimento ({trigger}) eseguito su {applied.Rows} basket: {applied.Summary}");
            return applied;
        }
        catch
        {
            // On any failure, including cancellation, the cycle flag and replay list are reset
            // before the exception propagates.
            AbortCycle();
            throw;
        }
    }

    private void WriteCycleFiles(CycleResult result, CycleTraining t, SmallMlp? mlp, bool wins, bool wasActive, DateTime nowUtc)
    {
        var rows = result.Dataset.Rows;
        var l1 = t.Logistic.Report;
        var l2 = mlp is null ? null : t.MlpReport;
        // Each file goes through Try, so one failed write is logged and the rest are still
        // attempted.
        Try($"logreg_v{_version}.json", () => AtomicFile.Write(Path.Combine(_modelsDir, $"logreg_v{_version}.json"), Wrap(_logistic.ToJson(), rows, result, nowUtc)));
        if (mlp is not null)
        {
            Try($"mlp_v{_version}.json", () => AtomicFile.Write(Path.Combine(_modelsDir, $"mlp_v{_version}.json"), Wrap(mlp.ToJson(), rows, result, nowUtc)));
        }
        else
        {
            // Removing the current MLP file when there is no challenger stops Load from bringing
            // back an old model after a restart. Save writes that file only when a challenger
            // exists.
            Try("mlp_current.json", () => File.Delete(Path.Combine(_modelsDir, "mlp_current.json")));
        }
        Try("models_registry.csv", () => AppendKnowledge("models_registry.csv",
            "versione;data;tipo;n_train;auc_wf;brier;logloss;stato;motivazione",
            LearningKnowledge.Registry(_version, nowUtc, rows.Count, l1, _active, l2, wins)));
        Try("calibration.csv", () => AtomicFile.Write(Path.Combine(_knowledgeDir, "calibration.csv"), LearningKnowledge.CalibrationCsv(t.Calibration)));
        Try("insights", () =>
        {
            // One description line per volatility context, for contexts 0, 1 and 2.
            var banditLines = Enumerable.Range(0, 3).Select(_bandit.Describe).ToArray();
            AtomicFile.Write(Path.Combine(_knowledgeDir, LearningKnowledge.InsightsFileName(nowUtc)),
                LearningKnowledge.Insights(nowUtc, rows, l1, l2, t.Calibration, banditLines));
        });
        Try("proposals.csv", () => AppendKnowledge("proposals.csv",
            "data;origine;parametro;valore_attuale;valore_proposto;evidenza;stato;motivazione",
            LearningKnowledge.Proposals(nowUtc, rows, l1, wasActive)));
        Try("last_cycle.json", () => AtomicFile.Write(Path.Combine(_modelsDir, "last_cycle.json"), LearningJson.CycleFile(_lastCycle, _lastDataset, nowUtc)));
        // A change of gate state is logged only when the cycle flips it.
        if (_active != wasActive)
        {
            Log.Warn(_active
                ? "meta-modello ATTIVATO come gate degli ingressi (vale solo con learning.enabled)"
                : "meta-modello in shadow mode");
        }
    }

    private static string Wrap(string modelJson, IReadOnlyList<LabelledBasket> rows, CycleResult result, DateTime nowUtc)
    {
        // The model's own JSON is parsed so it can be nested as an object under "model" rather
        // than embedded as a string.
        using var doc = JsonDocument.Parse(modelJson);
        using var ms = new MemoryStream();
        // The inner using disposes the writer, which flushes it into the stream before ToArray
        // reads the bytes. Without it the output could be cut short.
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            // With no training cutoff the field is written as an empty string, not null.
            w.WriteString("trained_on_until", result.TrainedOnUntilUtc?.ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
            w.WriteString("trained_at", nowUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            w.WriteNumber("rows", rows.Count);
            w.WriteString("dataset_hash", result.Dataset.Summary.DatasetHash);
            w.WriteString("trigger", result.Inputs.Trigger);
            w.WriteStartArray("features");
            foreach (string n in LearningFeatures.Names) w.WriteStringValue(n);
            w.WriteEndArray();
            w.WritePropertyName("model");
            doc.RootElement.WriteTo(w);
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>Il dataset del ledger corrente come lo costruisce il ciclo.</summary>
    public List<LabelledBasket> BuildDataset() => LearningDataset.Build(_ledgerDir, DateTime.UtcNow).Rows;

    private void AppendKnowledge(string file, string header, IEnumerable<string> lines)
    {
        AtomicFile.AppendCsv(Path.Combine(_knowledgeDir, file), header, lines);
    }

    /// <summary>
    /// Only IO and access errors are swallowed and logged. Any other exception still propagates to
    /// the caller.
    /// </summary>
    private static void Try(string what, Action write)
    {
        try
        {
            write();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"apprendimento: {what} non scritto ({ex.Message})");
        }
    }

    private void RefreshRollingAuc(DateTime nowUtc)
    {
        // Called after every change to the pairs. A non-finite result, such as too few pairs or a
        // single class, leaves the history unchanged.
        _rollingAuc = ModelEvaluator.RollingAuc(_recent, 100);
        _rolling = null;
        if (double.IsFinite(_rollingAuc))
        {
            _aucHistory.Add(new AucPoint(nowUtc, _rollingAuc));
            // Example: at 301 points the oldest one is dropped, leaving 300.
            Trim(_aucHistory, AucHistoryCapacity);
        }
    }

    private static void Trim<T>(List<T> list, int capacity)
    {
        if (list.Count > capacity)
        {
            // Removes from the front, where the oldest items sit. Example: 205 items with capacity
            // 200 drops indices 0 to 4.
            list.RemoveRange(0, list.Count - capacity);
        }
    }

    // ==== Persistenza ========================================================

    private string StatePath => Path.Combine(_modelsDir, "learning_state.json");

    private void Save()
    {
        try
        {
            // Writes run in this order and stop at the first IO error, so a failure can leave the
            // later files, including the state file, at their previous contents.
            AtomicFile.Write(Path.Combine(_modelsDir, "logreg_current.json"), _logistic.ToJson());
            if (_challenger is not null)
            {
                AtomicFile.Write(Path.Combine(_modelsDir, "mlp_current.json"), _challenger.ToJson());
            }
            AtomicFile.Write(Path.Combine(_modelsDir, "bandit.json"), _bandit.ToJson());
            AtomicFile.Write(StatePath, LearningStateFile.Write(StateData()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"stato dell'apprendimento non salvato: {ex.Message}");
        }
    }

    /// <summary>Scrive solo il file di stato (gli ingressi aperti cambiano spesso, i pesi solo ai cicli).</summary>
    private void SaveStateFileSafe()
    {
        try
        {
            // Writes only the state file, so the saved weights stay as they were.
            AtomicFile.Write(StatePath, LearningStateFile.Write(StateData()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"stato dell'apprendimento non salvato: {ex.Message}");
        }
    }

    private LearningStateData StateData() => new()
    {
        Active = _active,
        Champion = _champion,
        Version = _version,
        LastCycleUtc = _lastCycleUtc > DateTime.MinValue ? _lastCycleUtc : null,
        LastReport = _lastReport,
        LabelsFixedUtc = LabelsFixed ? _labelsFixedUtc : null,
        LabelledRows = _labelledRows,
        Recent = [.. _recent],
        AucHistory = [.. _aucHistory],
        Entries = new Dictionary<string, EntryMemory>(_entries, StringComparer.Ordinal),
        LastProposal = _lastProposal,
    };

    private void Load()
    {
        try
        {
            string logistic = Path.Combine(_modelsDir, "logreg_current.json");
            // Each file is optional. When a file is missing, the default the constructor built
            // stays in place.
            if (File.Exists(logistic))
            {
                _logistic = OnlineLogistic.FromJson(File.ReadAllText(logistic));
            }
            string mlp = Path.Combine(_modelsDir, "mlp_current.json");
            if (File.Exists(mlp))
            {
                _challenger = SmallMlp.FromJson(File.ReadAllText(mlp));
            }
            string bandit = Path.Combine(_modelsDir, "bandit.json");
            if (File.Exists(bandit))
            {
                _bandit = ThompsonBandit.FromJson(File.ReadAllText(bandit));
            }
            if (File.Exists(StatePath))
            {
                var s = LearningStateFile.Read(File.ReadAllText(StatePath));
                _active = s.Active;
                _champion = s.Champion;
                _version = s.Version;
                // Nulls from the file go back to the sentinels the rest of the class checks:
                // MinValue for the cycle time and default for the labels date.
                _lastCycleUtc = s.LastCycleUtc ?? DateTime.MinValue;
                _lastReport = s.LastReport;
                _labelsFixedUtc = s.LabelsFixedUtc ?? default;
                _lastProposal = s.LastProposal;
                _recent.AddRange(s.Recent);
                _aucHistory.AddRange(s.AucHistory);
                foreach (var (k, e) in s.Entries)
                {
                    _entries[k] = e;
                }
                if (s.DiscardedRecentAtClose)
                {
                    Log.Info("apprendimento: le coppie (p, esito) della 5.0 avevano la p ricalcolata alla chiusura: scartate, l'AUC mobile riparte dalle p all'ingresso");
                }
                // The rolling AUC is recomputed from the restored pairs without adding a history
                // point, so a restart leaves the chart curve unchanged.
                _rollingAuc = ModelEvaluator.RollingAuc(_recent, 100);
            }
            string cycle = Path.Combine(_modelsDir, "last_cycle.json");
            // A cycle file that fails to parse is ignored, leaving the last cycle and dataset
            // null.
            if (File.Exists(cycle) && LearningJson.TryReadCycleFile(File.ReadAllText(cycle), out var cs, out var ds))
            {
                _lastCycle = cs;
                _lastDataset = ds;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // File illeggibili: si riparte da zero.
            Log.Warn($"stato dell'apprendimento non leggibile ({ex.Message}): riparto da zero");
            // The recovery resets the models, the bandit and the gate. The gate returns to shadow
            // mode because the models it relied on are gone.
            _logistic = new OnlineLogistic(LearningFeatures.Count);
            _challenger = null;
            _bandit = new ThompsonBandit(3);
            _active = false;
        }
    }

    /// <summary>Rilegge dal ledger gli esiti recenti e il numero di basket etichettati, poi salva il file di stato.</summary>
    public void Reseed()
    {
        // Reads the ledger under the lock, so other callers wait until reseeding and saving are
        // done.
        using var _ = _gate.EnterScope();
        SeedFromLedger();
        SaveStateFileSafe();
    }

    /// <summary>Carica dal ledger gli ultimi esiti e ricalcola il numero di basket etichettati; senza esiti leggibili lascia tutto com'è.</summary>
    private void SeedFromLedger()
    {
        var outcomes = RecentOutcomes(_ledgerDir);
        // An unreadable ledger leaves the count and the outcomes untouched rather than clearing
        // them.
        if (outcomes is null)
        {
            return;
        }
        try
        {
            // A failure to recount is only logged, and the outcome history below is still
            // replaced.
            _labelledRows = LearningDataset.Build(_ledgerDir, DateTime.UtcNow).Summary.LabelledRows;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"apprendimento: basket etichettati non ricontati ({ex.Message})");
        }
        _lastOutcomes.Clear();
        _lastOutcomes.AddRange(outcomes);
        _rolling = null;
    }

    /// <summary>Gli esiti degli ultimi 100 basket etichettati del ledger (escluse le gambe isolate); <c>null</c> se il ledger non si legge.</summary>
    private static List<int>? RecentOutcomes(string ledgerDir)
    {
        try
        {
            // Lone legs and unlabelled rows are excluded before taking the last 100, so the list
            // can be shorter when the ledger is small.
            return Ledger.ReadBasketsCorrected(ledgerDir)
                .Where(r => r.HasLabel && !r.IsLoneLeg)
                .TakeLast(100)
                .Select(r => r.Label)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"apprendimento: esiti recenti non letti dal ledger ({ex.Message})");
            return null;
        }
    }

    /// <summary>
    /// Ritira i modelli addestrati sulle etichette sbagliate: copia o sposta i file dei modelli nel sotto-albero <c>ritirati/</c>,
    /// rifà il logistico sul dataset corrente e fa ripartire il bandit dal prior. Avviene una sola volta.
    /// </summary>
    /// <returns><c>true</c> se lo stato è stato scartato e rifatto.</returns>
    public bool RetireAndReplay(DateTime nowUtc, string reason)
    {
        // Dataset and ledger are read before the lock is taken, so the slow disk reads do not
        // block predictions and closures.
        var all = BuildDataset();
        var recentBefore = RecentOutcomes(_ledgerDir);
        using var _ = _gate.EnterScope();
        // Runs only once: once the labels date is set and saved, later calls return false without
        // touching anything.
        if (LabelsFixed)
        {
            return false;
        }
        string kept = Path.Combine(_modelsDir, "ritirati", nowUtc.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + "-etichette-proceeds");
        Directory.CreateDirectory(kept);
        // The current files are copied, not moved, because Save at the end overwrites them in
        // place.
        foreach (string file in new[] { "logreg_current.json", "mlp_current.json", "bandit.json", "learning_state.json" })
        {
            string p = Path.Combine(_modelsDir, file);
            if (File.Exists(p))
            {
                File.Copy(p, Path.Combine(kept, file), overwrite: true);
            }
        }
        // Versioned snapshots and the cycle file are moved into the folder, so the models
        // directory no longer lists models trained on the old labels.
        foreach (string p in Directory.GetFiles(_modelsDir, "logreg_v*.json").Concat(Directory.GetFiles(_modelsDir, "mlp_v*.json")).Append(Path.Combine(_modelsDir, "last_cycle.json")))
        {
            if (File.Exists(p))
            {
                File.Move(p, Path.Combine(kept, Path.GetFileName(p)), overwrite: true);
            }
        }
        string mlpCurrent = Path.Combine(_modelsDir, "mlp_current.json");
        if (File.Exists(mlpCurrent))
        {
            // Deleted because the challenger is dropped and Save writes this file only when one
            // exists. Otherwise Load would bring the old MLP back.
            File.Delete(mlpCurrent);
        }
        var fresh = new OnlineLogistic(LearningFeatures.Count);
        // Rows are replayed in dataset order onto fresh weights, so the result depends only on the
        // current labels.
        foreach (var row in all)
        {
            fresh.Update(row.Features, row.Label);
        }
        _logistic = fresh;
        _challenger = null;
        _champion = "logistica";
        _bandit = new ThompsonBandit(3);
        _lastProposal = null;
        _recent.Clear();
        _aucHistory.Clear();
        _active = false;
        _rollingAuc = double.NaN;
        _lastCycle = null;
        _lastDataset = null;
        _datasetWarnings = [];
        // The version number is kept, and the registry row below uses it with status "ritirato".
        _labelledRows = all.Count;
        _lastOutcomes.Clear();
        // The ledger's last 100 outcomes are used when readable. Otherwise the labels of the last
        // 100 dataset rows stand in.
        _lastOutcomes.AddRange(recentBefore ?? [.. all.TakeLast(100).Select(b => b.Label)]);
        _logisticSummary = null;
        _mlpSummary = null;
        _banditSummary = null;
        _rolling = null;
        _lastReport = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"modelli ritirati il {nowUtc:yyyy-MM-dd HH:mm} UTC (etichette dai proceeds): logistica rifatta su {all.Count} basket con le etichette corrette, bandit dal prior");
        // Set last, just before Save, so the once-only flag is persisted together with the rebuilt
        // state.
        _labelsFixedUtc = nowUtc;
        string line = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"v{_version};{nowUtc:O};logistica+bandit;{all.Count};;;;ritirato;{LearningKnowledge.Clean(reason)}");
        Try("models_registry.csv", () => AppendKnowledge("models_registry.csv",
            "versione;data;tipo;n_train;auc_wf;brier;logloss;stato;motivazione", [line]));
        Save();
        Log.Warn($"apprendimento: modelli addestrati sulle etichette sbagliate ritirati e rifatti ({all.Count} basket con il P&L dello storico eToro); il bandit riparte dal prior");
        return true;
    }

    /// <summary>Rifà il solo logistico sul dataset corrente del disco, partendo da pesi nuovi.</summary>
    /// <remarks>Il bandit resta dov'è; la riga nel registro dei modelli porta il motivo.</remarks>
    /// <param name="nowUtc">Quando è avvenuto il ricalcolo.</param>
    /// <param name="reason">Il motivo, per la riga nel registro dei modelli e per il log.</param>
    public void ReplayLogistic(DateTime nowUtc, string reason)
    {
        // Read outside the lock, as in RetireAndReplay. Unlike that method there is no once-only
        // guard, so this can run any number of times.
        var all = BuildDataset();

        using var _ = _gate.EnterScope();
        var online = new OnlineLogistic(LearningFeatures.Count);
        foreach (var row in all)
        {
            online.Update(row.Features, row.Label);
        }
        // Only the logistic model and its cache change. Challenger, bandit, rolling pairs, gate
        // and version stay as they were.
        _logistic = online;
        _logisticSummary = null;
        _labelledRows = all.Count;
        string line = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"v{_version};{nowUtc:O};logistica;{all.Count};;;;rifatta;{LearningKnowledge.Clean(reason)}");
        Try("models_registry.csv", () => AppendKnowledge("models_registry.csv",
            "versione;data;tipo;n_train;auc_wf;brier;logloss;stato;motivazione", [line]));
        Save();
        Log.Warn($"apprendimento: logistica rifatta su {all.Count} basket con le etichette corrette dallo storico eToro ({reason})");
    }

    /// <summary>Salva lo stato allo spegnimento.</summary>
    public void Dispose()
    {
        using var _ = _gate.EnterScope();
        // Later calls return without saving again.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Save();
    }
}
