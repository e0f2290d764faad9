/*
 * Condenses a live learning report into one immutable record for the window title, copying fields
 * as they are, or supplies a fixed Unknown placeholder before any report exists.
 */
using Selvedex.Core.Baskets.Learning;
using System;

namespace Selvedex.Engine;

/// <summary>
/// Riassunto dell'apprendimento per il titolo della finestra: abilitazione,
/// righe etichettate verso il target, AUC rolling 100, preset selezionato dal
/// bandit, modello di volatilità e cicli in corso. <see cref="Unknown"/>
/// riempie il campo finché non arriva un report vero.
/// </summary>
public sealed record LearningHeadline(
    string Mode,
    int LabelledRows,
    int Target,
    double RollingAuc,
    string BanditPreset,
    string VolModel,
    bool CycleRunning,
    int Warnings)
{
    /// <summary>Da un report vivo, senza ricalcoli né segni inventati.</summary>
    public static LearningHeadline From(LearningLiveReport r)
    {
        // A null report throws here, before any nested field is read.
        ArgumentNullException.ThrowIfNull(r);
        // The target is always the constant 300, matching Unknown, never taken from the report.
        // With no bandit proposal the preset becomes empty rather than null, and warnings are
        // reduced to their count.
        return new(r.Status.Mode, r.LabelledRows, 300, r.Rolling.Auc100,
                   r.Bandit.LastProposal?.Preset ?? string.Empty,
                   r.VolModel, r.Schedule.Running, r.Warnings.Count);
    }

    /// <summary>Stato sconosciuto: AUC NaN, nessun preset.</summary>
    public static readonly LearningHeadline Unknown =
        new("ombra-disabilitato", 0, 300, double.NaN, string.Empty, "EWMA", false, 0);
}
