namespace Selvedex.Core.Baskets.Learning;

/// <summary>Una riga della tabella delle statistiche: uno standard o un cluster, C o G.</summary>
public sealed record BasketLearningRow(
    string Basket,
    string Cross,
    bool Enabled,
    string State,
    double PMl,
    DateTime? PMlUtc,
    string PMlKind,
    bool WouldBeFiltered,
    IReadOnlyList<FeatureValue> TopContributions,
    IReadOnlyList<FeatureValue> Features,
    BasketVolRow Vol)
{
    /// <summary>ultima barra</summary>
    public const string KindLastBar = "ultima barra";
    /// <summary>all'ingresso</summary>
    public const string KindAtEntry = "all'ingresso";
    /// <summary>ricalcolata con il modello di oggi</summary>
    public const string KindRecomputed = "ricalcolata con il modello di oggi";

    /// <summary>
    /// Intercetta della sigmoide di questo cluster. Il motivo per cui un numero che vale per l&apos;intero
    /// cluster finisce in questa riga e' nel commento sulla trasposizione di <see cref="OnlineLogistic.Rehydrate"/>.
    /// <see cref="double.NaN"/> significa &quot;non so&quot;, e l&apos;intestazione allora non lo mostra.
    /// </summary>
    public double Intercept { get; init; } = double.NaN;
}
