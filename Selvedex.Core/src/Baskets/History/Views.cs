using System;

namespace Selvedex.Core.Baskets.History;

/// <summary>
/// Un gambo monco: un'uscita senza entrata corrispondente, annotata nel
/// diario storico.
/// </summary>
public sealed record LoneLegNote(
    DateTime Ts, string Evento, string BasketId, long PositionId, string Symbol, string ExitReason);

/// <summary>I prezzi d'ingresso ottenuti sulle due gambe di un basket.</summary>
public sealed record EntryFill(string BasketId, DateTime Ts, double PriceA, double PriceB);
