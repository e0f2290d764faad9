using System.Threading.Tasks;
using Selvedex.Engine.Configuration;
using Selvedex.Etoro;

namespace Selvedex.Engine.Settings;

/// <summary>
/// Injection points by which the host plugs in the live side effects of a
/// settings change. Each hook is optional and may be left null.
/// </summary>
public sealed class SettingsHooks
{
    /// <summary>
    /// Reconfigures the running process. Called with the applied <c>BotConfig</c>.
    /// </summary>
    public System.Action<BotConfig>? ReconfigureProcess { get; init; }

    /// <summary>
    /// Reconfigures the notifier after a settings change.
    /// </summary>
    public System.Func<Task>? ReconfigureNotifier { get; init; }

    /// <summary>Invalidates the recorded history.</summary>
    public System.Action? InvalidateHistory { get; init; }

    /// <summary>Optional credential verifier for the eToro API/user keys.</summary>
    public System.Func<EtoroOptions, System.Threading.CancellationToken, Task<string>>? VerifyEtoroKeys { get; init; }

    /// <summary>Optional Telegram token verifier.</summary>
    public System.Func<string, System.Threading.CancellationToken, Task<string>>? VerifyTelegramToken { get; init; }

    /// <summary>Sends a test message through the configured Telegram channel.</summary>
    public System.Func<System.Threading.CancellationToken, Task<(bool Ok, string Message)>>? SendTelegramTest { get; init; }
}
