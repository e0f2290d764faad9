namespace Selvedex.Core.Baskets.Learning;

/// <summary>How the basket did on decisions that were actually followed (on paper).</summary>
public sealed record ForwardSummary(int Rows, double PnlNetUsd);
