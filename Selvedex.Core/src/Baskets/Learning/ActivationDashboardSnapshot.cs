using System;
using System.Collections.Generic;

namespace Selvedex.Core.Baskets.Learning;

/// <summary>Checklist — tutti i criteri per attivare il filtro ML in convivenza.</summary>
public sealed record ActivationChecklist(
    bool PassesWalkForward,
    bool PassesDemoForward,
    bool OperatorEnabled,
    string? Motivazione,
    IReadOnlyList<ActivationItem> Items);
/// <summary>Peso di una feature leader del logistico.</summary>
public sealed record FeatureWeight(int Index, string Name, string Label, double Weight, double Mean, double StdDev);
/// <summary>Riepilogo del modello logistico corrente.</summary>
public sealed record LogisticSummary(
    int Inputs, int Seen, double LearningRate0, double CurrentLearningRate,
    double L2, double Bias, double WeightNorm,
    long StandardizerRows, double StandardizerHalfLifeRows,
    IReadOnlyList<FeatureWeight> Weights);
/// <summary>Riepilogo del modello MLP corrente.</summary>
public sealed record MlpSummary(
    int Hidden, int Seed, int Seen, double OutputBias, double W1Norm, double W2Norm,
    int SilentUnits, long StandardizerRows, bool ChallengerWins);
