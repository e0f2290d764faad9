namespace Selvedex.Core.Indicators;

/// <summary>An online technical indicator that processes a single value at a time.</summary>
public interface IIndicator
{
    /// <summary>Reports whether the indicator has received enough data to return a meaningful value.</summary>
    bool IsReady { get; }

    /// <summary>The current indicator value.</summary>
    double Value { get; }

    /// <summary>Clears accumulated state before reusing the same indicator instance.</summary>
    void Reset();
}
