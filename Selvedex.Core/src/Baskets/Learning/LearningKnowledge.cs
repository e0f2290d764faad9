/*
 * Builds the text of a weekly learning cycle's outputs: a Markdown insights page, a calibration
 * CSV, and rows for the model registry and the parameter proposals. Nothing is written to disk
 * here; each method returns strings to its caller. CSV rows are semicolon-separated in the column
 * order of the two header constants. Free-text motivations pass through Clean so they cannot add
 * columns or lines.
 */
using Selvedex.Core.Ml;
using System.Globalization;
using System.Text;

namespace Selvedex.Core.Baskets.Learning;

/// <summary>
/// Produzione dei <b>file di apprendimento</b> di un ciclo settimanale:
/// conoscenza, registro versioni, tabelle di calibrazione e proposta di parametri.
/// </summary>
/// <remarks>
/// Sono funzioni pure: il chiamante scrive i risultati. Nessun percorso qui cambia
/// un parametro live — le proposte passano dal forward test pre-registrato.
/// </remarks>
public static class LearningKnowledge
{
    /// <summary>Intestazione di <c>model_registry.csv</c>.</summary>
    public const string RegistryHeader =
        "versione;data;tipo;n_train;auc_wf;brier;logloss;stato;motivazione";

    /// <summary>Intestazione di <c>proposals.csv</c>.</summary>
    public const string ProposalsHeader =
        "data;origine;parametro;valore_attuale;valore_proposto;evidenza;stato;motivazione";

    /// <summary>Nome dei file di insight: una pagina per settimana ISO.</summary>
    public static string InsightsFileName(DateTime nowUtc) =>
        string.Create(CultureInfo.InvariantCulture,
            $"insights_{ISOWeek.GetYear(nowUtc)}{ISOWeek.GetWeekOfYear(nowUtc):00}.md");

    /// <summary>Tabelle di calibrazione in CSV, completo di colonna motivazione.</summary>
    public static string CalibrationCsv(IReadOnlyList<CalibrationTables.Row> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        StringBuilder builder = new();
        // The header is written first, and every row then renders itself through ToCsv, so the
        // column layout depends on the row type matching this header.
        builder.AppendLine("dimensione;bucket;n;win_rate;pnl_medio;pnl_totale;motivazione");
        foreach (CalibrationTables.Row row in rows)
        {
            builder.AppendLine(row.ToCsv());
        }

        return builder.ToString();
    }

    /// <summary>
    /// Il file <c>insights_YYYYWW.md</c>: che cosa ha funzionato e cosa no, quali
    /// modelli erano attivi, quali parametri sono stati proposti.
    /// </summary>
    public static string Insights(
        DateTime nowUtc,
        IReadOnlyList<LabelledBasket> rows,
        ModelReport l1,
        ModelReport? l2,
        IReadOnlyList<CalibrationTables.Row> calibration,
        IReadOnlyList<string> banditLines)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(l1);
        ArgumentNullException.ThrowIfNull(calibration);
        ArgumentNullException.ThrowIfNull(banditLines);
        // The heading shows the ISO week and ISO year next to the calendar date, so in the days
        // around New Year the two years shown can differ.
        int week = ISOWeek.GetWeekOfYear(nowUtc);
        StringBuilder builder = new();
        builder.AppendLine(CultureInfo.InvariantCulture,
            $"# Insight settimanali — {nowUtc:yyyy-MM-dd} (settimana {week} del {ISOWeek.GetYear(nowUtc)})");
        builder.AppendLine();
        // Skipped on an empty ledger, where Average would throw. The mean label is shown as the
        // win rate.
        if (rows.Count > 0)
        {
            builder.AppendLine(CultureInfo.InvariantCulture,
                $"Basket chiusi nel ledger: **{rows.Count}**, win rate {rows.Average(r => r.Label):P0}, P&L netto {rows.Sum(r => r.PnlNetUsd):F2} USD.");
        }

        builder.AppendLine();
        builder.AppendLine("## Cosa ha funzionato e cosa no (calibrazione, livello 0)");
        builder.AppendLine();
        builder.AppendLine("| dimensione | bucket | n | win rate | P&L medio |");
        builder.AppendLine("|---|---|---|---|---|");
        // Only buckets with at least 5 baskets enter the Markdown table; CalibrationCsv keeps them
        // all.
        foreach (CalibrationTables.Row row in calibration.Where(r => r.Count >= 5))
        {
            builder.AppendLine(CultureInfo.InvariantCulture,
                $"| {row.Dimension} | {row.Bucket} | {row.Count} | {row.WinRate:P0} | {row.MeanPnl:F2} |");
        }

        builder.AppendLine();
        builder.AppendLine("## Meta-modello (livelli 1 e 2, walk-forward)");
        builder.AppendLine();
        builder.AppendLine("- " + l1.Summary);
        // A null challenger report is stated explicitly instead of leaving the bullet out.
        builder.AppendLine("- " + (l2?.Summary ?? "challenger MLP non addestrato (learning.challenger spento)"));
        // The calibration line appears only when the logistic report has bins to describe.
        if (l1.Calibration.Count > 0)
        {
            builder.AppendLine("- calibrazione logistica: " +
                ModelEvaluator.DescribeCalibration(l1.Calibration));
        }

        builder.AppendLine();
        builder.AppendLine("## Bandit (livello 3)");
        builder.AppendLine();
        // Bandit lines are printed verbatim as bullets, one per entry, in the order given.
        foreach (string line in banditLines)
        {
            builder.AppendLine("- " + line);
        }

        builder.AppendLine();
        builder.AppendLine("## Parametri suggeriti");
        builder.AppendLine();
        builder.AppendLine("Nessun parametro live viene cambiato da questo file: le proposte sono in `proposals.csv` e passano dal forward test pre-registrato.");
        return builder.ToString();
    }

    /// <summary>
    /// Righe di <c>proposals.csv</c> di un ciclo. Tutte le proposte nascono
    /// <c>proposta</c> e restano lì finché il forward test non le valida.
    /// </summary>
    public static IReadOnlyList<string> Proposals(
        DateTime nowUtc, IReadOnlyList<LabelledBasket> rows, ModelReport l1, bool wasActive)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(l1);
        // The gate proposal is always the first line. Its current value comes from the caller's
        // wasActive, its proposed value from the logistic report's activation result, and its
        // state is always proposta.
        List<string> lines = [string.Create(CultureInfo.InvariantCulture,
            $"{nowUtc:O};ciclo settimanale;mlMinProbability gate;{(wasActive ? "attivo" : "ombra")};{(l1.PassesActivation ? "attivo" : "ombra")};AUC {l1.Auc:F3} su {rows.Count} basket, P&L filtrato {l1.PnlFiltered:F0} contro {l1.PnlAll:F0};" +
            $"proposta;{Clean(l1.Motivazione)}")];
        // Grouped by basket name in ordinal order, so the same ledger always yields the same line
        // order.
        foreach (IGrouping<string, LabelledBasket> group in rows.GroupBy(r => r.Basket)
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            int count = group.Count();
            double pnl = group.Sum(r => r.PnlNetUsd);
            // Only baskets with 30 or more closed trades and strictly negative net P&L get a
            // disable proposal. 40 trades at -120 USD qualify; 29 trades at -500 USD, or 40 trades
            // at exactly 0, do not.
            if (count >= 30 && pnl < 0)
            {
                lines.Add(string.Create(CultureInfo.InvariantCulture,
                    $"{nowUtc:O};ciclo settimanale;baskets[{group.Key}].enabled;true;false;" +
                    $"{count} basket, P&L netto {pnl:F0} USD, win rate {group.Average(r => r.Label):P0};" +
                    $"proposta;il basket perde in modo persistente: da valutare nel forward test prima di disattivarlo"));
            }
        }

        return lines;
    }

    /// <summary>Riga di <c>model_registry.csv</c> per un esito di valutazione.</summary>
    public static IReadOnlyList<string> Registry(
        int version, DateTime nowUtc, int rows, ModelReport l1, bool active, ModelReport? l2, bool challengerWins)
    {
        ArgumentNullException.ThrowIfNull(l1);
        // The logistic champion row is always written, labelled active or shadow from the caller's
        // flag. The timestamp uses the round-trip O format.
        List<string> lines = [string.Create(CultureInfo.InvariantCulture,
            $"v{version};{nowUtc:O};logistica;{rows};{l1.Auc:F3};{l1.Brier:F3};{l1.LogLoss:F3};{(active ? "champion attivo" : "champion in ombra")};{Clean(l1.Motivazione)}")];
        // The MLP row exists only when a challenger report was produced. When the challenger wins,
        // a fixed text replaces the model's own motivation.
        if (l2 is not null)
        {
            lines.Add(string.Create(CultureInfo.InvariantCulture,
                $"v{version};{nowUtc:O};mlp16;{rows};{l2.Auc:F3};{l2.Brier:F3};{l2.LogLoss:F3};challenger;{(challengerWins ? "batte la logistica per AUC di almeno 0,01: promozione solo con il P&L del forward test" : Clean(l2.Motivazione))}"));
        }

        return lines;
    }

    /// <summary>Le motivazioni sono testo libero: niente punto e virgola né a capo.</summary>
    public static string Clean(string text) =>
        (text ?? string.Empty).Replace(';', ',').Replace('\n', ' ').Replace('\r', ' ');
}
