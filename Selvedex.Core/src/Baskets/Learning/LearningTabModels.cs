using System;

namespace Selvedex.Core.Baskets.Learning;

/// <summary>Una riga della tabella di calibrazione per dimensione/bucket.</summary>
public sealed record CalibrationTableRow(
    string Dimension,
    string Bucket,
    int Count,
    double WinRate,
    double MeanPnl,
    double TotalPnl,
    string Motivazione);

/// <summary>Una riga del registro delle proposte di ottimizzazione.</summary>
public sealed record ProposalRow(
    DateTime? Utc,
    string Origin,
    string Parameter,
    string CurrentValue,
    string ProposedValue,
    string Evidence,
    string State,
    string Motivazione,
    bool BasedOnSuspectData);

/// <summary>Versione del modello di confidenza nel registro, con metriche e stato.</summary>
public sealed record RegistryRow(
    string Version,
    DateTime? Utc,
    string Type,
    int NTrain,
    double AucWf,
    double Brier,
    double LogLoss,
    string State,
    string Motivazione);

/// <summary>Documento Markdown read-only.</summary>
public sealed record InsightsDoc(
    string FileName,
    DateTime ModifiedUtc,
    string Markdown,
    bool Truncated);
