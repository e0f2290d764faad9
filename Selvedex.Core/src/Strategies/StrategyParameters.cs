namespace Selvedex.Core.Strategies;

/// <summary>A strategy's numeric settings by name, looked up ignoring letter case.</summary>
public sealed class StrategyParameters
{
    private readonly Dictionary<string, double> _values;

    /// <summary>Copies the values, so later edits to the source do not reach a built strategy.</summary>
    public StrategyParameters(Dictionary<string, double> values)
    {
        _values = new Dictionary<string, double>(values ?? [], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The value under <paramref name="name"/>, or <paramref name="fallback"/> when absent or not finite.</summary>
    public double Get(string name, double fallback) =>
        _values.TryGetValue(name, out var value) && double.IsFinite(value) ? value : fallback;
}
