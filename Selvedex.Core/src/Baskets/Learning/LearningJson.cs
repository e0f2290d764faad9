/*
 * Turns a learning report into JSON members inside an object the caller has already opened, and
 * writes or reads back standalone cycle files holding one cycle evaluation and one dataset
 * summary. All writers share helpers that round doubles, turn non-finite numbers into null and
 * write empty timestamps as null, so every key is always present. Reading parses with JsonDocument
 * and rebuilds the records through lenient getters that map missing or mistyped fields to an empty
 * string, zero, NaN, false or null. The writers turn those same values back into the same JSON.
 * WriteCycle and WriteDataset emit unnamed objects, so a caller writes the property name first.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Selvedex.Core.Ml;

namespace Selvedex.Core.Baskets.Learning;

/// <summary>
/// JSON reader/writer for the learning report and for the weekly cycle files.
/// A cycle file stores two parts:
/// <para><b>Cycle</b> - the written metrics plus both evaluations;</para>
/// <para><b>Dataset</b> - the summary of the labelled dataset.</para>
/// Numbers are emitted already rounded and non-finite doubles as (null).
/// </summary>
public static class LearningJson
{
    /// <summary>
    /// Written as "schema" both in the report members and at the top of every cycle file; the
    /// readers in this class do not look at it.
    /// </summary>
    public const int CycleFileSchema = 1;

    private static readonly JsonWriterOptions Opts = new()
    {
        Indented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>Writes the members of the report into an object that is already open.</summary>
    public static void WriteMembers(Utf8JsonWriter w, LearningReport r, bool allFeatures)
    {
        // Only the writer and report are checked; the sub-objects Status, Activation, Logistic,
        // Rolling, Bandit, Knowledge and Schedule are dereferenced without checks, so they must be
        // non-null.
        ArgumentNullException.ThrowIfNull(w);
        ArgumentNullException.ThrowIfNull(r);
        w.WriteNumber("schema", CycleFileSchema);
        TimeOrNull(w, "generatedUtc", r.GeneratedUtc);
        w.WriteString("source", r.Source == LearningSource.Disk ? "disk" : "engine");
        w.WriteString("engineState", r.EngineState);
        WriteStatus(w, "status", r.Status);
        // Optional sections are written as an explicit JSON null rather than left out, so the
        // consumer can rely on every key existing.
        if (r.Dataset is null)
            w.WriteNull("dataset");
        else
        {
            // WriteDataset opens an unnamed object, so the name has to be written separately here
            // first.
            w.WritePropertyName("dataset");
            WriteDataset(w, r.Dataset);
        }
        WriteActivation(w, r.Activation);
        WriteLogistic(w, r.Logistic);
        // Challenger details are written inline rather than through a helper; the shown code does
        // not read them back.
        var ch = r.Challenger;
        if (ch is not null)
        {
            w.WriteStartObject("challenger");
            w.WriteNumber("hidden", ch.Hidden);
            w.WriteNumber("seed", ch.Seed);
            w.WriteNumber("seen", ch.Seen);
            Num(w, "outputBias", ch.OutputBias);
            Num(w, "w1Norm", ch.W1Norm);
            Num(w, "w2Norm", ch.W2Norm);
            w.WriteNumber("silentUnits", ch.SilentUnits);
            w.WriteNumber("standardizerRows", ch.StandardizerRows);
            w.WriteBoolean("challengerWins", ch.ChallengerWins);
            w.WriteEndObject();
        }
        else
            w.WriteNull("challenger");
        if (r.LastCycle is null)
            w.WriteNull("lastCycle");
        else
        {
            w.WritePropertyName("lastCycle");
            WriteCycle(w, r.LastCycle);
        }
        WriteRolling(w, r.Rolling);
        // Basket order follows r.Baskets; allFeatures is passed through to decide whether each
        // basket carries its full feature list.
        w.WriteStartArray("baskets");
        foreach (var b in r.Baskets)
            WriteBasket(w, b, allFeatures);
        w.WriteEndArray();
        WriteBandit(w, r.Bandit);
        var v = r.Volatility;
        if (v is not null)
        {
            w.WriteStartObject("volatility");
            w.WriteNumber("historyCount", v.HistoryCount);
            // Ten decimals keep very small values from collapsing: 0.00001234 rounded to the
            // default six decimals would become 0.000012, while ten keep it whole.
            Num(w, "tercileLow", v.TercileLow, 10);
            Num(w, "tercileHigh", v.TercileHigh, 10);
            w.WriteEndObject();
        }
        else
            w.WriteNull("volatility");
        WriteKnowledge(w, r.Knowledge);
        WriteSchedule(w, r.Schedule);
        w.WriteStartArray("warnings");
        foreach (var msg in r.Warnings)
            w.WriteStringValue(msg);
        w.WriteEndArray();
    }

    /// <summary>
    /// Writes a named object, unlike WriteDataset and WriteCycle, so it can only be used as a
    /// property of an open object.
    /// </summary>
    private static void WriteStatus(Utf8JsonWriter w, string name, LearningStatus s)
    {
        w.WriteStartObject(name);
        w.WriteString("mode", s.Mode);
        w.WriteBoolean("enabled", s.Enabled);
        w.WriteBoolean("weeklyCycle", s.WeeklyCycle);
        w.WriteBoolean("challengerEnabled", s.ChallengerEnabled);
        w.WriteBoolean("activeFlag", s.ActiveFlag);
        w.WriteBoolean("gateEffective", s.GateEffective);
        w.WriteString("champion", s.Champion);
        w.WriteNumber("modelVersion", s.ModelVersion);
        w.WriteNumber("seen", s.Seen);
        Num(w, "pMin", s.PMin, 4);
        Num(w, "deactivationAuc", s.DeactivationAuc, 4);
        w.WriteString("lastReport", s.LastReport);
        w.WriteString("reason", s.Reason);
        w.WriteNumber("trackedEntries", s.TrackedEntries);
        w.WriteEndObject();
    }

    /// <summary>
    /// Public and writes an unnamed object so both WriteMembers and CycleFile can share it; the
    /// caller writes the property name or uses it as an array item.
    /// </summary>
    public static void WriteDataset(Utf8JsonWriter w, DatasetSummary d)
    {
        ArgumentNullException.ThrowIfNull(w);
        ArgumentNullException.ThrowIfNull(d);
        w.WriteStartObject();
        TimeOrNull(w, "computedUtc", d.ComputedUtc);
        w.WriteString("datasetHash", d.DatasetHash);
        w.WriteNumber("closedRows", d.ClosedRows);
        w.WriteNumber("labelledRows", d.LabelledRows);
        w.WriteNumber("withoutEntryRow", d.WithoutEntryRow);
        w.WriteNumber("entryRowsWithoutFeatures", d.EntryRowsWithoutFeatures);
        w.WriteNumber("loneLegRows", d.LoneLegRows);
        w.WriteNumber("correctedRows", d.CorrectedRows);
        w.WriteNumber("unverifiedRows", d.UnverifiedRows);
        w.WriteNumber("wins", d.Wins);
        w.WriteNumber("losses", d.Losses);
        Num(w, "winRate", d.WinRate, 4);
        // Unlike the other doubles, a non-finite total is written as 0 rather than null, so
        // ReadDataset gets back 0 and not NaN; for example -12.3456 is written as -12.35.
        w.WriteNumber("pnlNetUsd", Math.Round(double.IsFinite(d.PnlNetUsd) ? d.PnlNetUsd : 0, 2));
        Num(w, "meanPnlUsd", d.MeanPnlUsd, 2);
        Num(w, "medianPnlUsd", d.MedianPnlUsd, 2);
        Num(w, "p5PnlUsd", d.P5PnlUsd, 2);
        TimeOrNull(w, "firstOpenedUtc", d.FirstOpenedUtc);
        TimeOrNull(w, "lastClosedUtc", d.LastClosedUtc);
        w.WriteNumber("demoClosed", d.DemoClosed);
        w.WriteNumber("activationTarget", d.ActivationTarget);
        Num(w, "activationProgress", d.ActivationProgress, 4);
        // Mode counts carry only key and count, unlike the basket, preset and exit-reason groups
        // below, which also carry win rate and P&L.
        w.WriteStartArray("byMode");
        foreach (var kv in d.ByMode)
        {
            w.WriteStartObject();
            w.WriteString("key", kv.Key);
            w.WriteNumber("count", kv.Count);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        Groups(w, "byBasket", d.ByBasket);
        Groups(w, "byPreset", d.ByPreset);
        Groups(w, "byExitReason", d.ByExitReason);
        w.WriteBoolean("labelsSuspect", d.LabelsSuspect);
        w.WriteString("labelsSuspectReason", d.LabelsSuspectReason);
        w.WriteEndObject();

        // The writer is passed as a parameter and the local function sees no outer state; inside
        // WriteDataset the name Groups binds to this local function, not to the static reader of
        // the same name.
        void Groups(Utf8JsonWriter c, string name, IReadOnlyList<GroupStats> groups)
        {
            c.WriteStartArray(name);
            foreach (var g in groups)
            {
                c.WriteStartObject();
                c.WriteString("key", g.Key);
                c.WriteNumber("count", g.Count);
                Num(c, "winRate", g.WinRate, 4);
                c.WriteNumber("pnlNetUsd", Math.Round(double.IsFinite(g.PnlNetUsd) ? g.PnlNetUsd : 0, 2));
                Num(c, "meanPnlUsd", g.MeanPnlUsd, 2);
                c.WriteEndObject();
            }
            c.WriteEndArray();
        }
    }

    private static void WriteActivation(Utf8JsonWriter w, ActivationChecklist a)
    {
        w.WriteStartObject("activation");
        w.WriteBoolean("passesWalkForward", a.PassesWalkForward);
        w.WriteBoolean("passesAdr0006", a.PassesDemoForward);
        w.WriteBoolean("operatorEnabled", a.OperatorEnabled);
        w.WriteString("motivazione", a.Motivazione);
        w.WriteStartArray("items");
        foreach (var it in a.Items)
        {
            w.WriteStartObject();
            w.WriteString("key", it.Key);
            w.WriteString("label", it.Label);
            w.WriteString("current", it.Current);
            w.WriteString("required", it.Required);
            // Ok is tri-state: true, false, or null when the item could not be judged, and null is
            // written explicitly so the key is always present.
            if (it.Ok is { } ok)
                w.WriteBoolean("ok", ok);
            else
                w.WriteNull("ok");
            w.WriteString("source", it.Source);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }

    private static void WriteLogistic(Utf8JsonWriter w, LogisticSummary l)
    {
        w.WriteStartObject("logistic");
        w.WriteNumber("inputs", l.Inputs);
        w.WriteNumber("seen", l.Seen);
        // Learning rates and L2 get eight decimals because values like 0.0001 would lose their
        // significant digits at fewer places.
        Num(w, "learningRate0", l.LearningRate0, 8);
        Num(w, "currentLearningRate", l.CurrentLearningRate, 8);
        Num(w, "l2", l.L2, 8);
        Num(w, "bias", l.Bias);
        Num(w, "weightNorm", l.WeightNorm);
        w.WriteNumber("standardizerRows", l.StandardizerRows);
        Num(w, "standardizerHalfLifeRows", l.StandardizerHalfLifeRows, 3);
        w.WriteStartArray("weights");
        foreach (var wt in l.Weights)
        {
            w.WriteStartObject();
            w.WriteNumber("index", wt.Index);
            w.WriteString("name", wt.Name);
            w.WriteString("label", wt.Label);
            Num(w, "weight", wt.Weight);
            Num(w, "mean", wt.Mean, 8);
            Num(w, "stdDev", wt.StdDev, 8);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>
    /// Writes an unnamed object in the layout ReadCycle expects; the key names here and in
    /// ReadCycle and ReadEvaluation must change together or saved files stop reading back.
    /// </summary>
    public static void WriteCycle(Utf8JsonWriter w, CycleSummary c)
    {
        ArgumentNullException.ThrowIfNull(w);
        ArgumentNullException.ThrowIfNull(c);
        w.WriteStartObject();
        w.WriteNumber("version", c.Version);
        TimeOrNull(w, "utc", c.Utc);
        w.WriteNumber("durationMs", c.DurationMs);
        w.WriteString("trigger", c.Trigger);
        w.WriteNumber("rows", c.Rows);
        w.WriteString("datasetHash", c.DatasetHash);
        TimeOrNull(w, "trainedOnUntilUtc", c.TrainedOnUntilUtc);
        // The logistic evaluation is always written and must be non-null; ReadCycle treats it as
        // mandatory while mlp may be null on both sides.
        w.WritePropertyName("logistic");
        WriteEvaluation(w, c.Logistic);
        if (c.Mlp is null)
            w.WriteNull("mlp");
        else
        {
            w.WritePropertyName("mlp");
            WriteEvaluation(w, c.Mlp);
        }
        w.WriteBoolean("challengerWins", c.ChallengerWins);
        w.WriteEndObject();
    }

    /// <summary>
    /// Mirrors ReadEvaluation field by field; the two P&amp;L totals follow the same
    /// 0-instead-of-null rule as pnlNetUsd in WriteDataset.
    /// </summary>
    private static void WriteEvaluation(Utf8JsonWriter w, ModelEvaluation e)
    {
        w.WriteStartObject();
        w.WriteString("model", e.Model);
        w.WriteNumber("rows", e.Rows);
        w.WriteNumber("burnIn", e.BurnIn);
        Num(w, "auc", e.Auc);
        Num(w, "aucLow", e.AucLow);
        Num(w, "aucHigh", e.AucHigh);
        Num(w, "brier", e.Brier);
        Num(w, "logLoss", e.LogLoss);
        Calibration(w, "calibration", e.Calibration);
        w.WriteNumber("pnlAllUsd", Math.Round(double.IsFinite(e.PnlAllUsd) ? e.PnlAllUsd : 0, 2));
        w.WriteNumber("pnlFilteredUsd", Math.Round(double.IsFinite(e.PnlFilteredUsd) ? e.PnlFilteredUsd : 0, 2));
        w.WriteNumber("filteredCount", e.FilteredCount);
        Num(w, "sharpeAll", e.SharpeAll);
        Num(w, "sharpeFiltered", e.SharpeFiltered);
        Num(w, "dsrFiltered", e.DsrFiltered);
        w.WriteBoolean("passesActivation", e.PassesActivation);
        w.WriteString("motivazione", e.Motivazione);
        w.WriteEndObject();
    }

    /// <summary>
    /// Shared by the per-cycle evaluations and the rolling block; bin bounds get four decimals, the
    /// measured values the default six.
    /// </summary>
    private static void Calibration(Utf8JsonWriter w, string name, IReadOnlyList<CalibrationBin> bins)
    {
        w.WriteStartArray(name);
        foreach (var b in bins)
        {
            w.WriteStartObject();
            Num(w, "lower", b.Lower, 4);
            Num(w, "upper", b.Upper, 4);
            w.WriteNumber("count", b.Count);
            Num(w, "meanPredicted", b.MeanPredicted);
            Num(w, "observedRate", b.ObservedRate);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    private static void WriteRolling(Utf8JsonWriter w, RollingPerformance r)
    {
        w.WriteStartObject("rolling");
        w.WriteNumber("count", r.Count);
        w.WriteString("pAt", r.PAt);
        Num(w, "auc100", r.Auc100);
        Num(w, "auc200", r.Auc200);
        Num(w, "auc100Low", r.Auc100Low);
        Num(w, "auc100High", r.Auc100High);
        Num(w, "brier100", r.Brier100);
        Num(w, "logLoss100", r.LogLoss100);
        Num(w, "hitRate100", r.HitRate100);
        Num(w, "meanP100", r.MeanP100);
        Num(w, "lastOutcomes10", r.LastOutcomes10);
        w.WriteStartArray("recentP");
        // Each probability is rounded to four decimals, and a non-finite one becomes a null array
        // item, so positions in the array stay aligned.
        foreach (var p in r.RecentP) NumValue(w, p, 4);
        w.WriteEndArray();
        w.WriteStartArray("recentLabel");
        // Labels are integers and are written unrounded.
        foreach (var l in r.RecentLabel) w.WriteNumberValue(l);
        w.WriteEndArray();
        w.WriteStartArray("aucHistory");
        foreach (var a in r.AucHistory)
        {
            w.WriteStartObject();
            TimeOrNull(w, "utc", a.Utc);
            Num(w, "auc100", a.Auc100, 4);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        Calibration(w, "calibration", r.Calibration);
        w.WriteEndObject();
    }

    /// <summary>
    /// Writes one unnamed object per basket into the "baskets" array opened by WriteMembers.
    /// </summary>
    private static void WriteBasket(Utf8JsonWriter w, BasketLearningRow b, bool allFeatures)
    {
        w.WriteStartObject();
        w.WriteString("basket", b.Basket);
        w.WriteString("cross", b.Cross);
        w.WriteBoolean("enabled", b.Enabled);
        w.WriteString("state", b.State);
        Num(w, "pMl", b.PMl, 4);
        TimeOrNull(w, "pMlUtc", b.PMlUtc);
        w.WriteString("pMlKind", b.PMlKind);
        Num(w, "intercept", b.Intercept);
        w.WriteBoolean("wouldBeFiltered", b.WouldBeFiltered);
        // Top contributions are always written, while the full feature list can be large and is
        // sent only when allFeatures is true; otherwise "features" is null.
        Features(w, "topContributions", b.TopContributions);
        if (allFeatures)
            Features(w, "features", b.Features);
        else
            w.WriteNull("features");
        var v = b.Vol;
        if (v is not null)
        {
            w.WriteStartObject("vol");
            w.WriteNumber("bars", v.Bars);
            w.WriteString("activeModel", v.ActiveModel);
            Num(w, "ewmaSigma", v.EwmaSigma, 10);
            Num(w, "harSigma", v.HarSigma, 10);
            Num(w, "forecastSigma", v.ForecastSigma, 10);
            Num(w, "average30dSigma", v.Average30dSigma, 10);
            Num(w, "volRatio", v.VolRatio, 4);
            Num(w, "zInScale", v.ZInScale, 4);
            Num(w, "rmseEwma", v.RmseEwma, 10);
            Num(w, "rmseHar", v.RmseHar, 10);
            w.WriteNumber("scored", v.Scored);
            w.WriteNumber("pending", v.Pending);
            TimeOrNull(w, "lastHarFitUtc", v.LastHarFitUtc);
            w.WriteNumber("context", v.Context);
            w.WriteString("contextLabel", v.ContextLabel);
            w.WriteEndObject();
        }
        else
            w.WriteNull("vol");
        w.WriteEndObject();

        // Its parameter w shadows the outer one but receives the same writer, so both feature
        // arrays land in the current basket object.
        void Features(Utf8JsonWriter w, string name, IReadOnlyList<FeatureValue> values)
        {
            w.WriteStartArray(name);
            foreach (var f in values)
            {
                w.WriteStartObject();
                w.WriteNumber("index", f.Index);
                w.WriteString("name", f.Name);
                w.WriteString("label", f.Label);
                Num(w, "value", f.Value);
                Num(w, "z", f.Z, 4);
                Num(w, "contribution", f.Contribution);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
    }

    /// <summary>
    /// Arm statistics and the last proposal's means are rounded to four decimals; means holds one
    /// value per item with nulls for non-finite ones.
    /// </summary>
    private static void WriteBandit(Utf8JsonWriter w, BanditSummary b)
    {
        w.WriteStartObject("bandit");
        w.WriteNumber("contexts", b.Contexts);
        Num(w, "explorationCap", b.ExplorationCap, 4);
        w.WriteNumber("choices", b.Choices);
        w.WriteNumber("explorations", b.Explorations);
        Num(w, "explorationShare", b.ExplorationShare, 4);
        w.WriteString("currentPreset", b.CurrentPreset);
        w.WriteBoolean("applied", false);
        w.WriteBoolean("rewardsSuspect", b.RewardsSuspect);
        w.WriteStartArray("arms");
        foreach (var a in b.Arms)
        {
            w.WriteStartObject();
            w.WriteNumber("context", a.Context);
            w.WriteString("contextLabel", a.ContextLabel);
            w.WriteString("preset", a.Preset);
            Num(w, "alpha", a.Alpha, 4);
            Num(w, "beta", a.Beta, 4);
            w.WriteNumber("successes", a.Successes);
            w.WriteNumber("failures", a.Failures);
            w.WriteNumber("n", a.N);
            Num(w, "mean", a.Mean, 4);
            Num(w, "low95", a.Low95, 4);
            Num(w, "high95", a.High95, 4);
            w.WriteBoolean("bestInContext", a.BestInContext);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        var p = b.LastProposal;
        if (p is not null)
        {
            w.WriteStartObject("lastProposal");
            TimeOrNull(w, "utc", p.Utc);
            w.WriteNumber("context", p.Context);
            w.WriteString("preset", p.Preset);
            w.WriteBoolean("explored", p.Explored);
            w.WriteStartArray("means");
            foreach (var m in p.Means) NumValue(w, m, 4);
            w.WriteEndArray();
            w.WriteString("text", p.Text);
            w.WriteEndObject();
        }
        else
            w.WriteNull("lastProposal");
        w.WriteEndObject();
    }

    /// <summary>
    /// Every list is always written, empty if there is nothing; only insights is optional and
    /// becomes null when absent.
    /// </summary>
    private static void WriteKnowledge(Utf8JsonWriter w, KnowledgeSnapshot k)
    {
        w.WriteStartObject("knowledge");
        w.WriteStartArray("calibration");
        foreach (var c in k.Calibration)
        {
            w.WriteStartObject();
            w.WriteString("dimension", c.Dimension);
            w.WriteString("bucket", c.Bucket);
            w.WriteNumber("count", c.Count);
            Num(w, "winRate", c.WinRate, 4);
            Num(w, "meanPnl", c.MeanPnl, 2);
            Num(w, "totalPnl", c.TotalPnl, 2);
            w.WriteString("motivazione", c.Motivazione);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("proposals");
        foreach (var pr in k.Proposals)
        {
            w.WriteStartObject();
            TimeOrNull(w, "utc", pr.Utc);
            w.WriteString("origin", pr.Origin);
            w.WriteString("parameter", pr.Parameter);
            w.WriteString("currentValue", pr.CurrentValue);
            w.WriteString("proposedValue", pr.ProposedValue);
            w.WriteString("evidence", pr.Evidence);
            w.WriteString("state", pr.State);
            w.WriteString("motivazione", pr.Motivazione);
            w.WriteBoolean("basedOnSuspectData", pr.BasedOnSuspectData);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("registry");
        foreach (var m in k.Registry)
        {
            w.WriteStartObject();
            w.WriteString("version", m.Version);
            TimeOrNull(w, "utc", m.Utc);
            w.WriteString("type", m.Type);
            w.WriteNumber("nTrain", m.NTrain);
            Num(w, "aucWf", m.AucWf, 4);
            Num(w, "brier", m.Brier, 4);
            Num(w, "logLoss", m.LogLoss, 4);
            w.WriteString("state", m.State);
            w.WriteString("motivazione", m.Motivazione);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        if (k.Insights is { } d)
        {
            w.WriteStartObject("insights");
            w.WriteString("fileName", d.FileName);
            TimeOrNull(w, "modifiedUtc", d.ModifiedUtc);
            w.WriteString("markdown", d.Markdown);
            w.WriteBoolean("truncated", d.Truncated);
            w.WriteEndObject();
        }
        else
            w.WriteNull("insights");
        w.WriteStartArray("modelFiles");
        foreach (var m in k.ModelFiles)
        {
            w.WriteStartObject();
            w.WriteString("name", m.Name);
            w.WriteNumber("bytes", m.Bytes);
            TimeOrNull(w, "modifiedUtc", m.ModifiedUtc);
            w.WriteString("kind", m.Kind);
            // Version and row counts are nullable and written as null when unknown rather than as
            // zero.
            IntOrNull(w, "version", m.Version);
            IntOrNull(w, "rows", m.Rows);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("files");
        foreach (var f in k.Files)
        {
            w.WriteStartObject();
            w.WriteString("name", f.Name);
            w.WriteNumber("bytes", f.Bytes);
            TimeOrNull(w, "modifiedUtc", f.ModifiedUtc);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>
    /// Only lastDurationMs, via its nullable check, and the time fields can be null; the strings
    /// are written as given.
    /// </summary>
    private static void WriteSchedule(Utf8JsonWriter w, CycleSchedule s)
    {
        w.WriteStartObject("schedule");
        TimeOrNull(w, "lastCycleUtc", s.LastCycleUtc);
        TimeOrNull(w, "nextDueUtc", s.NextDueUtc);
        w.WriteBoolean("runsInBot", s.RunsInBot);
        w.WriteBoolean("due", s.Due);
        w.WriteBoolean("running", s.Running);
        TimeOrNull(w, "runningSinceUtc", s.RunningSinceUtc);
        w.WriteString("runningPhase", s.RunningPhase);
        // A missing duration becomes null instead of 0, so "not known" stays distinct from a
        // zero-length run.
        if (s.LastDurationMs is { } ms)
            w.WriteNumber("lastDurationMs", ms);
        else
            w.WriteNull("lastDurationMs");
        w.WriteString("lastError", s.LastError);
        w.WriteString("lastTrigger", s.LastTrigger);
        w.WriteEndObject();
    }

    // ------------------------------------------------------------------ cycle files

    /// <summary>Cycle file serialisation. <paramref name="cycle"/> or <paramref name="dataset"/> may be (null).</summary>
    public static string CycleFile(CycleSummary? cycle, DatasetSummary? dataset, DateTime savedUtc)
    {
        // The writer sits in its own using block because disposing it flushes buffered bytes into
        // the stream; reading ms before that would return incomplete JSON.
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, Opts))
        {
            w.WriteStartObject();
            w.WriteNumber("schema", CycleFileSchema);
            // savedUtc goes through TimeOrNull, so DateTime.MinValue is written as null.
            TimeOrNull(w, "savedUtc", savedUtc);
            if (cycle is null)
                w.WriteNull("cycle");
            else
            {
                w.WritePropertyName("cycle");
                WriteCycle(w, cycle);
            }
            if (dataset is null)
                w.WriteNull("dataset");
            else
            {
                w.WritePropertyName("dataset");
                WriteDataset(w, dataset);
            }
            w.WriteEndObject();
        }
        // The stream holds UTF-8 bytes from Utf8JsonWriter, decoded back into a string for the
        // caller to store.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Reads either of the two parts of a file. Missing fields fall back to defaults;
    /// returns false when neither part can be read or the file is damaged.
    /// </summary>
    public static bool TryReadCycleFile(string json, out CycleSummary? cycle, out DatasetSummary? dataset)
    {
        // Outputs start null so that every early return leaves them in a defined state.
        cycle = null;
        dataset = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A root that is not an object, such as [] or a bare number, is treated as a damaged
            // file.
            if (root.ValueKind != JsonValueKind.Object) return false;
            // The cycle is read before the dataset; if ReadCycle throws, the catch clears both, so
            // a cycle lacking its logistic evaluation makes the whole file unreadable even when
            // the dataset part is intact.
            if (root.TryGetProperty("cycle", out var cyc) && cyc.ValueKind == JsonValueKind.Object)
                cycle = ReadCycle(cyc);
            if (root.TryGetProperty("dataset", out var ds) && ds.ValueKind == JsonValueKind.Object)
                dataset = ReadDataset(ds);
            // Success needs at least one part: a file with both parts null or missing returns
            // false.
            return cycle is not null || dataset is not null;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            cycle = null;
            dataset = null;
            return false;
        }
    }

    /// <summary>Rebuilds the cycle; throws <see cref="KeyNotFoundException"/> when the logistic evaluation is missing.</summary>
    public static CycleSummary ReadCycle(JsonElement c)
    {
        // GetProperty throws KeyNotFoundException when the key is missing, which TryReadCycleFile
        // catches and reports as an unreadable file.
        var logistic = ReadEvaluation(c.GetProperty("logistic"));
        ModelEvaluation? mlp = null;
        if (c.TryGetProperty("mlp", out var m) && m.ValueKind == JsonValueKind.Object)
            mlp = ReadEvaluation(m);
        // Arguments are positional and must stay in the order of the CycleSummary constructor,
        // since swapped ints or strings would compile and silently mislabel fields.
        return new CycleSummary(
            I(c, "version"),
            T(c, "utc") ?? DateTime.MinValue,
            L(c, "durationMs"),
            S(c, "trigger"),
            I(c, "rows"),
            S(c, "datasetHash"),
            T(c, "trainedOnUntilUtc"),
            logistic,
            mlp,
            B(c, "challengerWins"));
    }

    /// <summary>
    /// Every field is optional here: missing numbers come back as NaN or 0, strings as empty, and
    /// the calibration list as empty.
    /// </summary>
    private static ModelEvaluation ReadEvaluation(JsonElement e)
    {
        return new ModelEvaluation(
            S(e, "model"),
            I(e, "rows"),
            I(e, "burnIn"),
            D(e, "auc"),
            D(e, "aucLow"),
            D(e, "aucHigh"),
            D(e, "brier"),
            D(e, "logLoss"),
            Bins(e, "calibration"),
            D(e, "pnlAllUsd"),
            D(e, "pnlFilteredUsd"),
            I(e, "filteredCount"),
            D(e, "sharpeAll"),
            D(e, "sharpeFiltered"),
            D(e, "dsrFiltered"),
            B(e, "passesActivation"),
            S(e, "motivazione"));
    }

    /// <summary>
    /// Same positional rule as ReadCycle: the argument order must match the DatasetSummary
    /// constructor.
    /// </summary>
    public static DatasetSummary ReadDataset(JsonElement d)
    {
        return new DatasetSummary(
            T(d, "computedUtc") ?? DateTime.MinValue,
            S(d, "datasetHash"),
            I(d, "closedRows"),
            I(d, "labelledRows"),
            I(d, "withoutEntryRow"),
            I(d, "entryRowsWithoutFeatures"),
            I(d, "loneLegRows"),
            I(d, "correctedRows"),
            I(d, "unverifiedRows"),
            I(d, "wins"),
            I(d, "losses"),
            D(d, "winRate"),
            D(d, "pnlNetUsd"),
            D(d, "meanPnlUsd"),
            D(d, "medianPnlUsd"),
            D(d, "p5PnlUsd"),
            T(d, "firstOpenedUtc"),
            T(d, "lastClosedUtc"),
            I(d, "demoClosed"),
            I(d, "activationTarget"),
            D(d, "activationProgress"),
            Items(d, "byMode").Select(k => new KeyCount(S(k, "key"), I(k, "count"))).ToArray(),
            Groups(d, "byBasket"),
            Groups(d, "byPreset"),
            Groups(d, "byExitReason"),
            B(d, "labelsSuspect"),
            S(d, "labelsSuspectReason"));
    }

    /// <summary>
    /// Each group object is rebuilt through the lenient getters, so a group missing its win rate
    /// gets NaN rather than failing the read.
    /// </summary>
    private static List<GroupStats> Groups(JsonElement e, string name) =>
        Items(e, name).Select(g => new GroupStats(S(g, "key"), I(g, "count"), D(g, "winRate"), D(g, "pnlNetUsd"), D(g, "meanPnlUsd"))).ToList();

    private static List<CalibrationBin> Bins(JsonElement e, string name) =>
        Items(e, name).Select(b => new CalibrationBin(D(b, "lower"), D(b, "upper"), I(b, "count"), D(b, "meanPredicted"), D(b, "observedRate"))).ToList();

    /// <summary>
    /// A missing key or a non-array value yields an empty sequence, so callers always get an empty
    /// list rather than null.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement e, string name) =>
        e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray() : Enumerable.Empty<JsonElement>();

    // ------------------------------------------------------------------ primitives

    /// <summary>Number -> JSON null if not finite (unknown, NaN); keeps the contract "absent = null".</summary>
    public static void Num(Utf8JsonWriter w, string name, double v, int decimals = 6)
    {
        ArgumentNullException.ThrowIfNull(w);
        // Math.Round uses midpoint-to-even by default; with six decimals 0.123456789 is written as
        // 0.123457.
        if (double.IsFinite(v)) w.WriteNumber(name, Math.Round(v, decimals));
        else w.WriteNull(name);
    }

    /// <summary>
    /// Array-item form of Num, used where values have no property name.
    /// </summary>
    private static void NumValue(Utf8JsonWriter w, double v, int decimals)
    {
        if (double.IsFinite(v)) w.WriteNumberValue(Math.Round(v, decimals));
        else w.WriteNullValue();
    }

    private static void IntOrNull(Utf8JsonWriter w, string name, int? v)
    {
        if (v.HasValue) w.WriteNumber(name, v.Value);
        else w.WriteNull(name);
    }

    /// <summary>
    /// Nullable input so callers can pass optional timestamps directly; null and MinValue both mean
    /// no time.
    /// </summary>
    public static void TimeOrNull(Utf8JsonWriter w, string name, DateTime? t)
    {
        ArgumentNullException.ThrowIfNull(w);
        if (t.HasValue && t.Value != default && t.Value != DateTime.MinValue)
            w.WriteString(name, DateTime.SpecifyKind(t.Value, DateTimeKind.Utc).ToString("O", CultureInfo.InvariantCulture));
        else
            w.WriteNull(name);
    }

    /// <summary>
    /// Missing, null or non-string values become an empty string, never null.
    /// </summary>
    private static string S(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// NaN marks absence, matching Num, which writes non-finite values as null.
    /// </summary>
    private static double D(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN;

    /// <summary>
    /// Missing values, non-numbers and numbers that do not fit an Int32, such as 3.5 or 3000000000,
    /// all become 0.
    /// </summary>
    private static int I(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

    private static long L(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var i) ? i : 0;

    /// <summary>
    /// Only a literal JSON true gives true; the string "true", 1, or a missing key all give false.
    /// </summary>
    private static bool B(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Strings without an offset are taken as UTC and strings with one are converted to UTC, so the
    /// result always has Kind Utc; unparseable text gives null.
    /// </summary>
    private static DateTime? T(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
        && DateTime.TryParse(v.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
        ? t
        : null;
}
