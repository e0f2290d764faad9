namespace Selvedex.Core.Baskets.Learning;

/// <summary>One arm's posterior — Beta(Alpha, Beta), its 95% band over the win rate, and the raw counts behind it.</summary>
public sealed record BanditArm(
    int Context,
    string ContextLabel,
    string Preset,
    double Alpha,
    double Beta,
    int Successes,
    int Failures,
    int N,
    double Mean,
    double Low95,
    double High95,
    bool BestInContext);
