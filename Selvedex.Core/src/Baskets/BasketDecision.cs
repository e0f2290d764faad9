using System.Collections.Generic;

namespace Selvedex.Core.Baskets;

/// <summary>
/// Decisione del basket trader per la barra corrente.
/// </summary>
public sealed record BasketDecision(
    DecisionKind Kind,
    bool BuyCross,
    SizingResult Sizing,
    IReadOnlyList<string> ReasonCodes,
    string Motivazione,
    BasketEvaluation Evaluation,
    CostGateResult Cost);
