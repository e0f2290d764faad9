namespace Selvedex.Engine;

/// <summary>
/// Una consegna non-taken consecutiva del basket, così come serve al ciclo seguente: istante,
/// evento, z e motivazione. Conservata nel basket (<see cref="BasketView.Recent"/>).
/// </summary>
public sealed record RecentDecision(DateTime AtUtc, string Evento, double Z, string Motivazione);
