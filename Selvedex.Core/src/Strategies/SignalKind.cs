namespace Selvedex.Core.Strategies;

/// <summary>What a strategy asks for on a bar.</summary>
public enum SignalKind : byte
{
    /// <summary>
    /// None is the default value and asks for no action.
    /// </summary>
    None,
    EnterLong,
    EnterShort,
    Exit
}
