/*
 * Holds the learning state that is persisted across restarts, plus a per-entry memory of the
 * features and probability used at entry. Of copies the features and keeps per-feature z values,
 * contributions and intercept only when the explanation is non-empty and Explains accepts the
 * entry probability within 1e-6. Explained rebuilds a full explanation through
 * OnlineLogistic.Rebuild only when both arrays match the feature count and the intercept is
 * finite. In every other case it returns the probability alone with a NaN intercept. The state
 * record defaults to an inactive champion named "logistica", an empty last report and empty
 * windows, history and entry map.
 */
using Selvedex.Core.Baskets.Learning;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// Memoria de los features y la probabilidad con que se tomó cada entrada de la champion,
/// con la aportación exacta por feature cuando se conoce.
/// </summary>
public sealed record EntryMemory(
    double[] Features,
    double PAtEntry,
    DateTime Utc,
    // Aportación exacta a log-odds(PAtEntry) por feature; nula en memorias previas a esta
    // extensión, con intercepto NaN.
    double[]? Z = null,
    double[]? Contributions = null,
    double Intercept = double.NaN)
{
    /// <summary>
    /// Crea la memoria de una entrada; guarda la aportación por feature solo si la explicación
    /// cuadra con la probabilidad de entrada.
    /// </summary>
    public static EntryMemory Of(double[] features, double pAtEntry, DateTime utc, ScoreExplanation? explained)
    {
        // The features are copied with ToArray, so later changes to the caller's array do not
        // alter the memory.
        ArgumentNullException.ThrowIfNull(features);
        // This path is taken in three cases: no explanation, an explanation with no features, or
        // one that Explains rejects for this probability.
        if (explained is null || explained.Features is not { Count: > 0 } || !explained.Explains(pAtEntry, 1e-6))
        {
            // Z and Contributions stay null and the intercept stays NaN, so Explained later yields
            // only the probability.
            return new EntryMemory(features.ToArray(), pAtEntry, utc);
        }
        // Z and contributions keep the explanation's feature order. If that count differs from the
        // features length (say 4 against 5), the values are stored but Explained ignores them.
        return new EntryMemory(features.ToArray(), pAtEntry, utc,
            explained.Features.Select(f => f.Z).ToArray(),
            explained.Features.Select(f => f.Contribution).ToArray(),
            explained.Intercept);
    }

    /// <summary>
    /// Reconstruye la explicación de la puntuación guardada; sin aportación exacta devuelve solo la probabilidad.
    /// </summary>
    public ScoreExplanation Explained() =>
        Z is not null && Contributions is not null &&
        Z.Length == Features.Length && Contributions.Length == Features.Length &&
        double.IsFinite(Intercept)
            ? new ScoreExplanation(PAtEntry, Intercept,
                OnlineLogistic.Rebuild(Features, Z, Contributions))
            // Entrada previa a la aportación exacta: solo la probabilidad,
            // nunca un catálogo parcial con ceros disfrazados de pesos medidos.
            : new ScoreExplanation(PAtEntry, double.NaN, []);
}

/// <summary>
/// Estado persistido de aprendizaje que debe sobrevivir a reinicios.
/// </summary>
public sealed record LearningStateData
{
    /// <summary>
    /// Indica si el aprendizaje está activo.
    /// </summary>
    public bool Active { get; init; }
    /// <summary>
    /// Nombre del modelo champion.
    /// </summary>
    public string? Champion { get; init; } = "logistica";
    /// <summary>
    /// Versión del estado.
    /// </summary>
    public int Version { get; init; }
    /// <summary>
    /// Instante UTC del último ciclo de aprendizaje.
    /// </summary>
    public DateTime? LastCycleUtc { get; init; }
    /// <summary>
    /// Último informe generado.
    /// </summary>
    public string? LastReport { get; init; } = string.Empty;
    /// <summary>
    /// Instante UTC de la última reparación de etiquetas en disco.
    /// Las propuestas anteriores a él se marcan como basadas en datos sospechosos.
    /// </summary>
    public DateTime? LabelsFixedUtc { get; init; }
    /// <summary>
    /// Número de filas etiquetadas.
    /// </summary>
    public int LabelledRows { get; init; }
    /// <summary>
    /// Ventana móvil reciente de pares probabilidad y etiqueta.
    /// </summary>
    public IReadOnlyList<(double P, int Y)> Recent { get; init; } = [];
    /// <summary>
    /// Indica si la ventana móvil reciente se descartó al cerrar.
    /// </summary>
    public bool DiscardedRecentAtClose { get; init; }
    /// <summary>
    /// Historia del AUC.
    /// </summary>
    public IReadOnlyList<AucPoint> AucHistory { get; init; } = [];
    /// <summary>
    /// Memoria por clave de entrada de los features usados en cada entrada.
    /// </summary>
    public IReadOnlyDictionary<string, EntryMemory> Entries { get; init; } =
        new Dictionary<string, EntryMemory>();
    /// <summary>
    /// Última propuesta emitida por el bandido.
    /// </summary>
    public BanditProposal? LastProposal { get; init; }
}
