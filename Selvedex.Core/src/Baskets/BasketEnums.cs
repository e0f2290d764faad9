/*
 * The basket enums. The first member of each is its default: OrderTracker reads a leg it cannot
 * parse back as the first one. Leg, state and origin names are persisted and shown as text.
 */
namespace Selvedex.Core.Baskets;

public enum ExecutionMode { Backtest, Demo, Live }

public enum BasketState { Idle, Entering, PendingA, PendingB, Open, Adding, Exiting, Closed, Error }

public enum DecisionKind { Hold, Enter, Add, Exit, Skip }

public enum SignalMode { ZScoreSynthetic, PipDivergence }

public enum ExitMode { First, FixedPips, ZReturn }

public enum AveragingMode { Off, AddOnce, Grid }

public enum TpMode { Pips, AtrMultiple }

public enum SameCrossPolicy { Exclusive, Half, Block }

public enum PendingLeg { None, A, B }

public enum PositionOrigin { Basket, OrphanBot, Foreign }

public enum OrderLeg { A, B, Add, Close, Unwind, EntryClose }

public enum OrderResolution { Pending, Filled, Rejected, Canceled }
