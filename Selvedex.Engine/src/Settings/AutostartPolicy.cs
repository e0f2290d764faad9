/*
 * Decides at process start whether the engine starts by itself. The checks run in a fixed order:
 * sample mode, the --no-autostart flag, run.autostart switched off, then the live account, which
 * never starts without the confirmation phrase. Only when none applies is the answer Start.
 */
using Selvedex.Core.Baskets;
using Selvedex.Engine.Configuration;

namespace Selvedex.Engine.Settings;

/// <summary>La scelta dell'avvio automatico del motore all'accensione del processo.</summary>
public static class AutostartPolicy
{
    /// <summary>
    /// <see cref="AutostartDecision.Start"/> solo se nessun motivo lo trattiene: modalità
    /// dimostrativa, flag <c>--no-autostart</c>, <c>run.autostart</c> spento, conto Live (che
    /// aspetta AVVIA con CONFERMO LIVE).
    /// </summary>
    public static AutostartDecision Decide(bool noAutostartFlag, bool sample, BotConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (sample) return AutostartDecision.SyntheticData;
        if (noAutostartFlag) return AutostartDecision.ByFlag;
        if (!config.Run.Autostart) return AutostartDecision.Disabled;
        if (config.Run.Mode.IsLive()) return AutostartDecision.Suppressed;
        return AutostartDecision.Start;
    }
}
