namespace Selvedex.Core.Strategies;

/// <summary>Builds strategies by their configuration name.</summary>
public static class StrategyFactory
{
    private static readonly Dictionary<string, Func<StrategyParameters, IStrategy>> Builders =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [TrendFilterStrategy.StrategyName] = p => new TrendFilterStrategy(p),
            [EmaCrossStrategy.StrategyName] = p => new EmaCrossStrategy(p),
        };

    /// <summary>The names <see cref="Create"/> accepts.</summary>
    public static IEnumerable<string> Available => Builders.Keys;

    public static bool IsKnown(string name) => !string.IsNullOrWhiteSpace(name) && Builders.ContainsKey(name.Trim());

    /// <summary>A fresh strategy; <see cref="ArgumentException"/> for an unknown name or an unusable parameter.</summary>
    public static IStrategy Create(string name, StrategyParameters parameters)
    {
        if (string.IsNullOrWhiteSpace(name) || !Builders.TryGetValue(name.Trim(), out var build))
        {
            throw new ArgumentException(
                $"Unknown strategy '{name}'. Available: {string.Join(", ", Available)}.", nameof(name));
        }

        return build(parameters ?? new StrategyParameters([]));
    }
}
