namespace Selvedex.Engine;

/// <summary>
/// Cross-rate snapshot the trading engine pushes to listeners (broadcaster, UI)
/// after every tick. <paramref name="UsdPerUnit"/> is the Bid/Ask midpoint of
/// <c>{Currency}USD</c>; for USD itself the value is exactly <c>1.0</c>.
/// Aggregated locally so the UI never has to recompute cross-rates on every
/// repaint (which would cost a snapshot allocation per cell).
/// </summary>
/// <param name="Currency">ISO 4217 currency code, e.g. <c>"EUR"</c>.</param>
/// <param name="UsdPerUnit">Bid/Ask midpoint of <c>{Currency}USD</c> (or 1.0 for USD).</param>
/// <param name="TimeUtc">UTC timestamp of the last contributing leg.</param>
public sealed record FxRate(string Currency, double UsdPerUnit, DateTime TimeUtc);

/// <summary>
/// Read-only snapshot of an open application position. <paramref name="PositionId"/>
/// is the local journal id. IsBuy derives from the eToro operation
/// (Buy = true, Sell = false). <paramref name="Reason"/> is the free-text
/// justification recorded by the journal at write time when the wallet
/// integration is active; empty for legacy rows or rows recorded while the
/// integration is disabled.
/// </summary>
/// <param name="PositionId">Local journal id.</param>
/// <param name="Symbol">Instrument code, e.g. <c>"GBPUSD"</c> or <c>"BTC"</c>.</param>
/// <param name="IsBuy">True for a Buy position, false for Sell.</param>
/// <param name="Units">Unit (or coin) quantity of the position.</param>
/// <param name="OpenedUtc">UTC instant the position was opened.</param>
/// <param name="UnrealizedPnl">Current unrealised P&amp;L in USD.</param>
/// <param name="Origin">Entry origin recorded by the journal (e.g. "manual", or the strategy name).</param>
/// <param name="Basket">Basket id the position belongs to; empty for standalone positions.</param>
/// <param name="Reason">Free-text justification; empty when unknown.</param>
public sealed record PositionInfo(
    long PositionId,
    string Symbol,
    bool IsBuy,
    double Units,
    DateTime OpenedUtc,
    double UnrealizedPnl,
    string Origin,
    string Basket,
    string Reason);

/// <summary>
/// Canonical result of a Web command-channel dispatch. Both the Web channel
/// happy path and the error path serialise this same shape — the former by
/// returning it from <c>EngineCommandDispatcher.DispatchAsync</c>, the latter
/// by the pipe handler's top-level <c>catch</c>. Clients (CLI exit codes,
/// Terminal HTTP consumers) can therefore discriminate on <see cref="Code"/>
/// instead of parsing human-readable <see cref="Message"/> strings.
/// </summary>
/// <param name="Ok">True on a successful dispatch.</param>
/// <param name="Message">Human-readable result or error text.</param>
public readonly record struct CommandResult(
    bool Ok,
    string Message)
{
    /// <summary>
    /// Stable Code value that clients match instead of parsing Message, alongside RestartRequired,
    /// Refused and Timeout. These values are literal consts, so the compiler copies each string
    /// into every assembly that references it. If a value is changed here, a client built against
    /// the old string keeps comparing to that old string until it is recompiled, and its mapping
    /// from Code to exit code then stops matching.
    /// </summary>
    public const string NeedsPhrase = "needsPhrase";

    /// <summary>
    /// Code for results that carry a restart-only TOON status line. Set by the
    /// <c>serviceStatus</c> command on a not-installed or stopped Launchd-{env} unit.
    /// </summary>
    public const string RestartRequired = "restart";

    /// <summary>
    /// Code for results where the engine refused a state-changing command
    /// (validation-trusted path, wallet/trading preconditions).
    /// </summary>
    public const string Refused = "refused";

    /// <summary>
    /// Code for results that carry the "Timeout since the engine did not respond
    /// correctly" TOON status line. Set by the Web pipe handler's
    /// <c>TimeoutException</c> catch when a <c>dispatchCommand</c> run trips the
    /// per-command wall-clock budget.
    /// </summary>
    public const string Timeout = "timeout";

    /// <summary>Optional structured payload (report object, history rows, logs, etc.).</summary>
    public object? Payload { get; init; } = null;

    /// <summary>
    /// Optional stable toolbox-entry key — one of <see cref="NeedsPhrase" />,
    /// <see cref="RestartRequired" />, <see cref="Refused" />, or
    /// <see cref="Timeout" />. Empty on a generic (uncategorised) failure or on
    /// any successful result; clients fall their exit-code mapping back to
    /// generic failure when this is empty.
    /// </summary>
    public string Code { get; init; } = string.Empty;
}

/// <summary>
/// Operator-relevant configuration warnings the engine discovered during
/// startup — currently the names of <c>SELVEDEX_*</c> environment variables
/// that are ignored as unknown. The CLI uses <see cref="IgnoredEnv"/> to emit
/// a warning line per offending process-env key, distinguishing them from keys
/// that live only in <c>secrets.env</c>.
/// </summary>
public sealed record HostStatus(
    string SecretsState,
    IReadOnlyList<string> IgnoredEnv)
{
    /// <summary>Empty placeholder used before the configuration check has run.</summary>
    public static readonly HostStatus Unknown = new("empty", Array.Empty<string>());
}

/// <summary>
/// Result of a restart request. <see cref="Stopped"/> is true when
/// Launchd-{env} stopped cleanly before the timeout.
/// </summary>
/// <param name="Stopped">True when Launchd-{env} stopped cleanly before the timeout.</param>
/// <param name="Result">The result carrying message, payload, and code.</param>
public sealed record RestartResult(bool Stopped, CommandResult Result);
