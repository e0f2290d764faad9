namespace Selvedex.Core.Baskets.Learning;

/// <summary>One decision the bandit made — what it proposed (and why) or kept (and why)—next cycle.</summary>
public sealed record BanditProposal(DateTime Utc, int Context, string Preset, bool Explored, IReadOnlyList<double> Means, string Text);
