namespace Selvedex.Core.Baskets.Learning;

/// <summary>Cifre di sintesi del dataset + stato di attivazione.
/// Caricato dalla vista Apprendimento: numeri e basta, nessuna logica trading.</summary>
public sealed record DatasetSummary(
    DateTime ComputedUtc,
    string DatasetHash,

    int ClosedRows,                     // op non demo, chiuse con motivo verificato
    int LabelledRows,                   // con Win valorizzata
    int WithoutEntryRow,                // esclusa dal modello
    int EntryRowsWithoutFeatures,
    int LoneLegRows,
    int CorrectedRows,                  // etichetta corretta a posteriori
    int UnverifiedRows,                 // in attesa di estratto

    int Wins,
    int Losses,

    double WinRate,
    double PnlNetUsd,
    double MeanPnlUsd,
    double MedianPnlUsd,
    double P5PnlUsd,                    // 5° percentile del PnL (coda sinistra)

    DateTime? FirstOpenedUtc,
    DateTime? LastClosedUtc,

    int DemoClosed,
    int ActivationTarget,
    double ActivationProgress,          // per la barra

    IReadOnlyList<KeyCount> ByMode,
    IReadOnlyList<GroupStats> ByBasket,
    IReadOnlyList<GroupStats> ByPreset,
    IReadOnlyList<GroupStats> ByExitReason,

    bool LabelsSuspect,

    string? LabelsSuspectReason);

/// <summary>Riga di controllo preparazione demo.</summary>
public sealed record ActivationItem(
    string Key,
    string Label,
    string Current,
    string Required,
    bool? Ok,                           // null: non determinabile
    string Source);
