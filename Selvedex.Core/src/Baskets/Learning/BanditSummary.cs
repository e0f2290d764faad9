namespace Selvedex.Core.Baskets.Learning;

/// <summary>Dashboard snapshot of the bandit: every context's arms plus the last proposal.</summary>
public sealed record BanditSummary(
    int Contexts,
    double ExplorationCap,
    int Choices,
    int Explorations,
    double ExplorationShare,
    string CurrentPreset,
    bool Applied,
    bool RewardsSuspect,
    IReadOnlyList<BanditArm> Arms,
    BanditProposal? LastProposal);
