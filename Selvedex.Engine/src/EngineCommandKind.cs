/*
 * Requests another thread can pass to the supervisor; the chat handler sends six of them.
 */
namespace Selvedex.Engine;

/// <summary>What another thread can ask the supervisor to do.</summary>
public enum EngineCommandKind
{
    Close,
    KillSwitch,
    ResetEquityStop,
    CloseResidue,
    History,
    Pause,
    Resume,
    Bonifica,
    ApplySettings,
    Learn,
    Shutdown,
    PrepareAccountSwitch,
    CancelAccountSwitch,
}
