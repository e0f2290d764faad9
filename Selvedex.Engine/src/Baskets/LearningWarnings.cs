/*
 * Builds the list of learning-state warnings that the report and the preview print. It starts from
 * the dataset's own warnings and adds one message for each condition found in the capture, the
 * cycle schedule, the untracked entries and the enabled flag. RewardsSuspect is one of those
 * conditions and is also public on its own. No check does I/O, and numbers are formatted with the
 * invariant culture so decimals always use a dot.
 */
using System.Globalization;
using Selvedex.Core.Baskets.Learning;

namespace Selvedex.Engine.Baskets;

/// <summary>Le anomalie dell'apprendimento che il rapporto deve pubblicare e che LearningCollector
/// condivide (le ha a portata: i dati li ha già letti). Basse, niente I/O.</summary>
public static class LearningWarnings
{
    /// <summary>Il bandit si è addestrato su P&L sbagliati oppure la logistica ha avuto righe corrette e
    /// non sono ancora state ritirate. Il bug è corretto (28 maggio): la condizione resta per la memoria
    /// già scritta, e sparirà da sola appena il primo riordino si appoggia sui fix (che avviene la sera).</summary>
    public static bool RewardsSuspect(LearningCapture c)
    {
        ArgumentNullException.ThrowIfNull(c);
        // Once labels have been fixed, rewards are no longer suspect, whatever the dataset and the
        // arms say.
        if (c.LabelsFixedUtc != null)
        {
            return false;
        }
        // The property pattern also fails when Dataset is null, so a missing dataset gives false.
        if (c.Dataset is not { CorrectedRows: > 0 })
        {
            return false;
        }
        // Rewards are suspect only if some arm was actually pulled; with every N at zero, the
        // bandit learned nothing.
        return c.Bandit.Arms.Any(a => a.N > 0);
    }

    /// <summary>Ciò che il rapporto (riga A) e l'anteprima devono stampare.</summary>
    public static IReadOnlyList<string> For(LearningCapture c, CycleSchedule schedule, bool enabled,
        IReadOnlyList<string> untracked, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(c);
        ArgumentNullException.ThrowIfNull(schedule);
        ArgumentNullException.ThrowIfNull(untracked);
        // Copies the dataset warnings so that adding to the result never changes the capture's
        // list.
        var list = c.DatasetWarnings.ToList();
        var rolling = c.Rolling;
        // Needs at least 100 rolling samples and a finite value: an Auc100 of 0.51 over 120
        // samples warns, 0.51 over 80 samples does not, and NaN never warns.
        if (rolling.Count >= 100 && double.IsFinite(rolling.Auc100) && rolling.Auc100 < 0.52)
        {
            list.Add(string.Create(CultureInfo.InvariantCulture,
                $"AUC mobile {rolling.Auc100.Dec("0.000")} sotto {0.52.Dec("0.00")}: "
                + $"le probabilità all'ingresso non distinguono i basket vincenti"));
        }
        if (schedule.RunsInBot)
        {
            // A null LastCycleUtc gives no warning, and neither does a cycle that is running now.
            // The comparison is strict: a last cycle nine days ago warns, exactly eight does not.
            if (c.LastCycleUtc is { } last && now - last > TimeSpan.FromDays(8)
                && !schedule.Running)
            {
                list.Add(string.Create(CultureInfo.InvariantCulture,
                    $"ultimo ciclo settimanale il {last:yyyy-MM-dd}: più di otto giorni fa"));
            }
        }
        // Unlike the staleness check, this is reported even when the cycle does not run in the
        // bot.
        if (schedule.LastError.Length > 0)
        {
            list.Add("ultimo ciclo non riuscito: " + schedule.LastError);
        }
        if (RewardsSuspect(c))
        {
            list.Add("il bandit e la logistica hanno imparato da P&L sbagliati (proceeds della 4.0-5.0) "
                + "e non sono ancora stati ritirati");
        }
        if (untracked.Count > 0)
        {
            // The count covers every untracked entry, but only the first five are named.
            list.Add(string.Create(CultureInfo.InvariantCulture,
                $"{untracked.Count} ingressi in memoria senza un basket aperto né una chiusura in attesa "
                + $"dello storico (chiusi mentre il bot era fermo?): {string.Join(", ", untracked.Take(5))}"));
        }
        // Flags an active model that has no recorded cycle behind it, and only when learning is
        // enabled.
        if (enabled && c.Active && c.LastCycle == null)
        {
            list.Add("attivazione presente senza un ciclo registrato: verifica models_registry.csv");
        }
        return list;
    }
}
