/*
 * Holds immutable status records for the learning entry filter, and helpers that derive the mode
 * string and the reason text from two switches: enabled and active. ModeOf and ReasonOf check
 * enabled first, so an active flag with learning off still gives the disabled mode and message.
 * Numbers are formatted with the invariant culture so decimals always use a dot.
 */
using System.Globalization;

namespace Selvedex.Core.Baskets.Learning;

public sealed record LearningStatus(
    string Mode,
    bool Enabled,
    bool WeeklyCycle,
    bool ChallengerEnabled,
    bool ActiveFlag,
    bool GateEffective,
    string Champion,
    int ModelVersion,
    int Seen,
    double PMin,
    double DeactivationAuc,
    string LastReport,
    string Reason,
    int TrackedEntries)
{
    public const string ShadowDisabled = "ombra-disabilitato";
    public const string Shadow = "ombra";
    public const string Active = "attivo";

    /// <summary>
    /// Il «modo apprendimento»: una vista sui due interruttori, non un terzo
    /// flag. <c>ombra</c> è l'apprendimento acceso con il filtro ancora spento;
    /// <c>attivo</c> esiste solo con l'apprendimento acceso e la decisione
    /// <see cref="ActiveFlag" /> presa; <c>ombra-disabilitato</c> è lo
    /// spegnimento totale.
    /// </summary>
    public static string ModeOf(bool enabled, bool active)
        => !enabled ? ShadowDisabled : active ? Active : Shadow;

    /// <summary>
    /// La ragione dello stato, riportata al vocabolario del modo: con il filtro
    /// in ombra è la motivazione dell'ultimo ciclo letto.
    /// </summary>
    public static string ReasonOf(bool enabled, bool active, double pMin, CycleSummary? lastCycle)
    {
        if (!enabled) {
            return "apprendimento spento in Impostazioni ▸ Strategia (ADR-0006): la logistica resta in ombra, impara a ogni chiusura ma non filtra mai gli ingressi";
        }

        // Active wins over any last cycle. For example, a pMin of 0.6 renders as "0.60". The AUC
        // figure in this text is a fixed literal, not a parameter.
        if (active) {
            return $"attivazione superata all'ultimo ciclo: gli ingressi con p_ML sotto {pMin.ToString("0.00", CultureInfo.InvariantCulture)} vengono rifiutati; torna in ombra se l'AUC mobile su 100 basket scende sotto {ModelEvaluator.DeactivationAuc.ToString("0.00", CultureInfo.InvariantCulture)}";
        }

        // In shadow, a null lastCycle means no cycle has run yet. Otherwise the reason quotes the
        // logistic model's Motivazione.
        return lastCycle is not null
            ? $"resta in ombra: {lastCycle.Logistic.Motivazione}"
            : "nessun ciclo eseguito: l'attivazione si valuta al ciclo (settimanale nel bot o «Esegui ciclo»)";
    }
}

public sealed record KeyCount(string Key, int Count);

/// <summary>
/// Holds the per-key aggregate rows used in reports.
/// </summary>
public sealed record GroupStats(string Key, int Count, double WinRate, double PnlNetUsd, double MeanPnlUsd);
