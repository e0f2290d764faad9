/*
 * The body of a settings save, run under the runtime's semaphore. The edits are planned on a
 * fresh catalogue read from disk; any rejected field stops the save with its reason. The plan is
 * then proven on throwaway copies, and the checks that need no writing come next: a restart in
 * Live needs the phrase, a change of account needs that account's keys, and a change of account
 * or of the basket pairs is refused while the account still holds something. Only then are the
 * files written (and put back if a write fails), the memory refreshed, and the engine told.
 */
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Engine.Configuration;

namespace Selvedex.Engine.Settings;

public sealed partial class SettingsRuntime
{
    /// <summary>
    /// Salvataggio vero e proprio (già nel perimetro di <see cref="_lock"/>): piano, prova su
    /// copie, controlli sul conto, scrittura e applicazione al motore.
    /// </summary>
    private async Task<SettingsResult> ApplyCoreAsync(
        IReadOnlyDictionary<string, string> edits, string? confirm, CancellationToken ct)
    {
        bool confirmed = LiveConfirmation.IsConfirmed(confirm);
        // The catalogue is built from the file on disk, like the one the page shows, so Initial
        // is what is saved now and only real changes count as dirty.
        IReadOnlyList<SettingGroup> groups = SettingsCatalogue.Build(ConfigFromFileOrMemory(), Strategy.Current());
        SettingsPlan plan = SettingsService.Plan(groups, edits);
        if (plan.Errors.Count > 0)
        {
            return new SettingsResult(false,
                $"{plan.Errors.Count} {(plan.Errors.Count == 1 ? "valore non valido" : "valori non validi")}: niente è stato salvato",
                Array.Empty<SettingsPathResult>(), SettingsResult.RestartNone, plan.Errors);
        }
        if (plan.Changed.Count == 0)
        {
            return new SettingsResult(true, "nessun valore cambiato",
                Array.Empty<SettingsPathResult>(), SettingsResult.RestartNone, new Dictionary<string, string>());
        }

        (BotConfig? fresh, BasketStrategyConfig? _, string? invalid) =
            SettingsService.Validate(ConfigPath, Strategy.Path, plan);
        if (invalid is not null || fresh is null)
        {
            return Failure(invalid ?? "la configurazione non sarebbe leggibile");
        }

        bool running = Supervisor.IsRunning;
        List<SettingField> restartFields = plan.Changed.Values.Where(f => f.Scope == SettingScope.Restart).ToList();
        ExecutionMode from = Config.Run.Mode;
        ExecutionMode to = fresh.Run.Mode;
        bool accountChange = from.IsLive() != to.IsLive();
        // The basket pair codes change the engine's instruments: like the account, they are
        // refused while something is still open on the account.
        bool pairChange = plan.Changed.Keys.Any(p =>
            p.StartsWith("strategy:baskets[", StringComparison.OrdinalIgnoreCase)
            && (p.EndsWith("].a", StringComparison.OrdinalIgnoreCase) || p.EndsWith("].b", StringComparison.OrdinalIgnoreCase)));

        // A restart in Live needs the phrase now: asked before anything is written.
        if (running && restartFields.Count > 0 && to.IsLive() && !confirmed)
        {
            return new SettingsResult(false,
                "questo cambio riavvia il motore sul conto reale: scrivi CONFERMO LIVE per confermare (niente è stato salvato)",
                Array.Empty<SettingsPathResult>(), SettingsResult.RestartNeedsPhrase, new Dictionary<string, string>());
        }
        // Il cambio di conto richiede le chiavi del conto scelto.
        if (accountChange && Secrets.Etoro(demo: !to.IsLive()) is null)
        {
            return Failure($"nessuna chiave eToro per il conto {Label(to)}: inseriscile da Impostazioni ▸ Conto prima di cambiare conto (niente è stato salvato)");
        }

        bool truce = false;
        if (accountChange || pairChange)
        {
            string what = accountChange ? "il cambio di conto" : "il cambio delle coppie";
            CommandResult? check;
            if (Supervisor.State is BotState.Stopped or BotState.Faulted)
            {
                // Motore fermo: quel che resta in sospeso si legge dal disco del conto in uso.
                string? pending = StoppedAccountActivity(from);
                check = pending is null ? null
                    : new CommandResult(false, pending) { Code = CommandResult.Refused, Payload = DiskActivity(from) };
            }
            else
            {
                // Motore acceso: la tregua blocca le entrate fino al riavvio, o dice perché no.
                check = await Supervisor.PrepareAccountSwitchAsync(what, ct).ConfigureAwait(false);
            }
            if (check is { Ok: false } refusedCheck)
            {
                return Refused(SwitchRefusal(accountChange ? "Il cambio di conto" : "Il cambio delle coppie", from, refusedCheck));
            }
            truce = check is { Ok: true };
        }

        FilesBefore before = plan.TouchesConfig || plan.TouchesStrategy
            ? FilesBefore.Read(ConfigPath, Strategy.Path) : FilesBefore.None;
        try
        {
            if (plan.TouchesConfig)
            {
                var (changes, deletions) = SettingsService.ConfigWrite(ConfigPath, plan);
                ConfigWriter.Apply(ConfigPath, changes, deletions);
            }
            if (plan.TouchesStrategy)
            {
                ConfigWriter.Apply(Strategy.Path, plan.StrategyChanges, plan.StrategyDeletions);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidOperationException or JsonException)
        {
            string? putBack = before.PutBack(ConfigPath, Strategy.Path);
            if (truce)
            {
                await Supervisor.CancelAccountSwitchAsync("impostazioni non salvate").ConfigureAwait(false);
            }
            return Failure(putBack is null
                ? $"impostazioni non salvate: {e.Message} (i file sono tornati com'erano)"
                : $"impostazioni non salvate: {e.Message}; i file non sono tornati com'erano: {putBack}");
        }

        await RefreshMemoryAsync(plan.Changed.Keys.ToList(), accountChange).ConfigureAwait(false);
        return await ApplyAfterWriteAsync(plan, restartFields, running, confirmed, ct).ConfigureAwait(false);
    }
}
