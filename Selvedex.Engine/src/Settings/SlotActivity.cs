using Selvedex.Core.Baskets;

namespace Selvedex.Engine.Settings;

/// <summary>L'attività di uno slot: fase del cestino, posizione, gambe e lavoro in corso.</summary>
/// <param name="State">Dove sta il cestino nel suo protocollo di uscita.</param>
/// <param name="HasPosition">Almeno una gamba residua a mercato.</param>
/// <param name="HasLegs">Almeno una gamba circolante.</param>
/// <param name="Busy">Ordini in corso o conciliazione non completata.</param>
public readonly record struct SlotActivity(
    BasketState State,
    bool HasPosition,
    bool HasLegs,
    bool Busy);
