/*
 * Turns chat text into a command word and an optional argument, then dispatches it. Read-only
 * commands render the supervisor's snapshot through TelegramReports. Acting commands are wrapped
 * in an EngineCommand, awaited on the supervisor, and their CommandResult is shown as a marked,
 * escaped line. Closing, killing and resetting are guarded before anything reaches the supervisor:
 * closing needs a basket, killing needs the exact phrase, resetting needs a reason of at least ten
 * characters. TelegramReports composes every answer as HTML text, using the invariant culture and
 * escaping all free text through E.
 */
using System.Globalization;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Logging;
namespace Selvedex.Engine.Baskets;

/// <summary>
/// Answers the commands written to the Selvedex chat. The handler only reads the snapshot and asks
/// the supervisor to act. The equity stop reset requires a written reason.
/// </summary>
public sealed class TelegramCommands
{
    /// <summary>The exact phrase that makes /kill act; anything else only explains.</summary>
    public const string KillPhrase = "CONFERMO";

    /// <summary>
    /// Neither field is null-checked; a null only fails when a command actually uses it.
    /// </summary>
    private BotSupervisor _supervisor;
    private Func<string> _notifierStatus;

    /// <summary>Binds the supervisor and the notifier status line.</summary>
    public TelegramCommands(BotSupervisor supervisor, Func<string> notifierStatus)
    {
        _supervisor = supervisor;
        _notifierStatus = notifierStatus;
    }

    /// <summary>Runs one chat command and returns the HTML answer.</summary>
    public async Task<string> HandleAsync(string text, CancellationToken ct)
    {
        // The text splits on the first space into at most two parts, so "/kill   CONFERMO" gives
        // the argument "CONFERMO" once trimmed. Null or blank text gives no parts and returns the
        // help text.
        var parts = (text ?? string.Empty).Trim().Split(
            ' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            return TelegramReports.Help;
        }

        // Only the command word is lowercased; the argument keeps its case, so the kill phrase
        // still compares exactly.
        var command = parts[0].ToLowerInvariant();
        // Strips a trailing "@name" suffix, so "/stato@x" becomes "/stato"; a word that starts
        // with "@" is left unchanged because at must be above zero.
        var at = command.IndexOf('@', StringComparison.Ordinal);
        if (at > 0)
        {
            command = command[..at];
        }

        var argument = parts.Length > 1 ? parts[1] : string.Empty;
        // The argument is logged verbatim, including reset reasons.
        Log.Info($"Telegram: comando {command}{(argument.Length > 0 ? " " + argument : string.Empty)}");
        switch (command)
        {
#pragma warning disable S6819 // the commands are the chat API, fixed in Italian like the messages next to them
            case "/stato":
            case "/status":
                // Status and positions only read the snapshot and never send a command to the
                // supervisor.
                return TelegramReports.Hourly(_supervisor.Snapshot(), _notifierStatus());
            case "/posizioni":
                return TelegramReports.Positions(_supervisor.Snapshot());
            case "/storico":
                // Without an argument the history request defaults to "7d". The engine's period
                // report is HTML already (TelegramReports.Period), so only a refusal is escaped.
                var history = await _supervisor.ExecuteAsync(new EngineCommand(EngineCommandKind.History, argument.Length > 0 ? argument : "7d", "telegram"), ct).ConfigureAwait(false);
                return history.Ok ? "✅ " + history.Message : Text(history);
            case "/pausa":
                return Text(await _supervisor.ExecuteAsync(new EngineCommand(EngineCommandKind.Pause, string.Empty, "pausa da Telegram"), ct).ConfigureAwait(false));
            case "/riprendi":
                return Text(await _supervisor.ExecuteAsync(new EngineCommand(EngineCommandKind.Resume, string.Empty, "ripresa da Telegram"), ct).ConfigureAwait(false));
            case "/chiudi":
                if (argument.Length == 0)
                {
                    return "indica il basket: /chiudi EURUSD/USDCHF";
                }

                return Text(await _supervisor.ExecuteAsync(new EngineCommand(EngineCommandKind.Close, argument, "chiusura da Telegram"), ct).ConfigureAwait(false));
            case "/kill":
                // The comparison is ordinal and case-sensitive, so "confermo" only returns the
                // explanation.
                if (!argument.Equals(KillPhrase, StringComparison.Ordinal))
                {
                    return "il kill-switch chiude tutte le posizioni del bot e blocca le entrate: scrivi <b>/kill CONFERMO</b> per confermare";
                }

                return Text(await _supervisor.ExecuteAsync(new EngineCommand(EngineCommandKind.KillSwitch, string.Empty, "kill-switch da Telegram"), ct).ConfigureAwait(false));
            case "/reset":
                // "ok" is refused; "verificato ok" (13 characters) passes, and it travels as the
                // command's reason while the command's argument stays empty.
                if (argument.Trim().Length < 10)
                {
                    return "serve una motivazione di almeno dieci caratteri: /reset verificato il conto, riparto";
                }

                return Text(await _supervisor.ExecuteAsync(new EngineCommand(EngineCommandKind.ResetEquityStop, string.Empty, argument), ct).ConfigureAwait(false));
            case "/start":
            case "/aiuto":
            case "/help":
                return TelegramReports.Help;
            default:
                return "comando non riconosciuto. " + TelegramReports.Help;
#pragma warning restore S6819
        }
    }

    /// <summary>
    /// Prefixes a check mark on success and a cross otherwise; the message is escaped because the
    /// answer is HTML.
    /// </summary>
    private static string Text(CommandResult r) => (r.Ok ? "✅ " : "❌ ") + TelegramNotifier.Escape(r.Message);
}

/// <summary>
/// The messages of the Selvedex chat, pure text composition over a snapshot.
/// </summary>
public static class TelegramReports
{
    /// <summary>The chat's command list, shown for /start and for anything unrecognised.</summary>
    public const string Help =
        "Comandi: /stato, /posizioni, /storico 7d, /pausa, /riprendi, /chiudi &lt;basket&gt;, /kill CONFERMO, /reset &lt;motivazione&gt;";

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator whatever the host culture is.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>The hourly line: account, open baskets, anomalies, next event.</summary>
    public static string Hourly(BotSnapshot s, string notifierStatus)
    {
        ArgumentNullException.ThrowIfNull(s);
        var b = new System.Text.StringBuilder();
        // Halted with residue wins over plain halted; any state other than Running, including
        // Starting or Faulted, shows as stopped.
        var state = s.HaltedWithResidue ? "BLOCCATO CON RESIDUO"
            : s.Halted ? "BLOCCATO" : s.State == BotState.Running ? "attivo" : "fermo";
        b.Append(FormattableString.Invariant($"<b>{E(state)}</b> · {E(s.Mode)} · {E(s.ExecutionMode)} · preset {E(s.Preset)} · attivo da {E(Uptime(s.Uptime))}\n"));
        b.Append(FormattableString.Invariant($"Equity <b>{s.Equity:N2}</b> · saldo {s.Balance:N2} · disponibile {s.AvailableBalance:N2} · margine usato {s.UsedMargin:N2}\n"));
        b.Append(FormattableString.Invariant($"P&amp;L oggi <b>{Signed(s.TodayPnl)}</b> ({Pct(s.TodayPnlPct)}){(s.TodayPnlProvisional ? " stima" : string.Empty)} · equity netta da mezzanotte {Signed(s.TodayEquityChange)} · aperto (conto) {Signed(s.AccountOpenPnl)} · di cui basket {Signed(s.OpenPnl)}\n"));
        // The latched daily-loss message takes precedence; the unlatched message appears only when
        // the loss was hit without a latch.
        if (s.DailyLossLatched)
        {
            b.Append("⚠ Perdita giornaliera raggiunta: niente nuove entrate fino alle 00:00 UTC, anche se l'equity recupera\n");
        }
        else if (s.DailyLossHit)
        {
            b.Append("⚠ Perdita giornaliera raggiunta con un calo del saldo che lo storico eToro non spiega ancora (forse un prelievo): entrate sospese finché non si chiarisce; se è una perdita, blocco fino alle 00:00 UTC\n");
        }
        // DrawdownPct is a fraction: 0.0523 prints as "5.23 %".
        b.Append(FormattableString.Invariant($"Drawdown {s.DrawdownPct:P2} dal picco {s.PeakEquity:N2} (stop a {s.EquityStopPct:P0})\n"));
        b.Append(FormattableString.Invariant($"Basket aperti {s.OpenBaskets}/{s.MaxBaskets} · in attesa {s.PendingBaskets} · ordini pendenti {s.PendingOrders} · orfane <b>{s.OrphanLegs}</b> · esterne {s.ForeignPositions}\n"));
        // Only open baskets get a detail line.
        foreach (var row in s.Baskets.Where(b => b.IsOpen))
        {
            b.Append(FormattableString.Invariant($"  • {E(row.Name)} ({E(row.Cross)}) z {row.Z:+0.00;-0.00} · {row.Pips:+0.0;-0.0} pip · {row.PnlUsd:+0.00;-0.00} USD · {row.BarsHeld} barre · TP {row.TpPips:0}\n"));
        }

        if (s.HaltReason is { Length: > 0 } halt)
        {
            b.Append(FormattableString.Invariant($"Blocco: {E(halt)}\n"));
        }

        if (s.EntriesBlockedReason is { Length: > 0 } blocked)
        {
            b.Append(FormattableString.Invariant($"Entrate bloccate: {E(blocked)}\n"));
        }

        if (s.Unreconciled)
        {
            b.Append(FormattableString.Invariant($"⚠ Posizioni non riconciliate: {E(s.UnreconciledReason)}\n"));
        }

        // Takes the first listed event not yet past by the current clock; a null context shows
        // that no event is in sight.
        var next = s.Context?.NextEvents.FirstOrDefault(e => e.TimeUtc >= DateTime.UtcNow);
        b.Append(FormattableString.Invariant($"Prossimo evento: {(next is null ? "nessuno in vista" : E(FormattableString.Invariant($"{next.Currency} {next.Title} {next.TimeUtc:dd/MM HH:mm} UTC")))}\n"));
        // A non-finite latency prints as a dash instead of milliseconds.
        b.Append(FormattableString.Invariant($"API {E(s.ApiState)} {(double.IsFinite(s.ApiLatencyMs) ? s.ApiLatencyMs.ToString("0", Invariant) + " ms" : "—")} · {E(s.Counters)}\n"));
        if (!string.IsNullOrEmpty(s.Error))
        {
            b.Append(FormattableString.Invariant($"Ultimo errore: {E(s.Error)}\n"));
        }

        // The notifier status comes last, with no trailing newline.
        b.Append(E(notifierStatus));
        return b.ToString();
    }

    /// <summary>The open baskets with direction, z, P&amp;L and held bars, plus anything needing attention.</summary>
    public static string Positions(BotSnapshot s)
    {
        ArgumentNullException.ThrowIfNull(s);
        var b = new System.Text.StringBuilder();
        var any = 0;
        foreach (var row in s.Baskets)
        {
            if (!row.IsOpen)
            {
                // Pending baskets get a short line but are not counted as open; every other closed
                // row is skipped.
                if (row.State is "PendingA" or "PendingB")
                {
                    b.Append(FormattableString.Invariant($"• {E(row.Name)} {E(row.StateLabel)}\n"));
                }

                continue;
            }

            any++;
            b.Append(FormattableString.Invariant($"• <b>{E(row.Name)}</b> {E(row.StateLabel)} · {row.OpenLegs} gambe · z {row.Z:+0.00;-0.00} (entrata {row.EntryZ:+0.00;-0.00}) · {row.Pips:+0.0;-0.0} pip · <b>{row.PnlUsd:+0.00;-0.00}</b> USD · {row.BarsHeld} barre\n"));
        }

        // The count covers open baskets only, so a list holding only pending rows still says none
        // are open.
        if (any == 0)
        {
            b.Append("Nessun basket aperto.\n");
        }

        b.Append(FormattableString.Invariant($"Orfane {s.OrphanLegs} · esterne {s.ForeignPositions} · ordini pendenti {s.PendingOrders}\n"));
        // Residue lines appear only when the kill-switch left positions behind; units print as
        // "2.5" or "1000", without trailing zeros.
        if (s.HaltResidue.Count > 0)
        {
            b.Append("Residui del kill-switch:\n");
            foreach (var loose in s.HaltResidue)
            {
                b.Append(FormattableString.Invariant($"  {loose.PositionId} {E(loose.Symbol)} {(loose.IsBuy ? "long" : "short")} {loose.Units:0.##} ({E(loose.Origin)})\n"));
            }
        }

        return b.ToString();
    }

    /// <summary>A summary of the settled outcomes for one period.</summary>
    public static string Period(string label, IReadOnlyList<BasketOutcomeRow> rows, double drawdownPct)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Rows without a label are left out of the counts and sums but reported as excluded.
        var labelled = rows.Where(r => r.HasLabel).ToList();
        var skipped = rows.Count - labelled.Count;
        var n = labelled.Count;
        var wins = labelled.Count(r => r.PnlNetUsd > 0);
        // Gross falls back to net when gross is not finite, and a non-finite cost counts as zero.
        var gross = labelled.Sum(r => double.IsFinite(r.PnlGrossUsd) ? r.PnlGrossUsd : r.PnlNetUsd);
        var net = labelled.Sum(r => r.PnlNetUsd);
        var costs = labelled.Sum(r => double.IsFinite(r.CostUsd) ? r.CostUsd : 0d);
        var b = new System.Text.StringBuilder();
        b.Append(FormattableString.Invariant($"<b>{E(label)}</b>: {n} basket chiusi"));
        // Ratios print only when n is positive, which avoids dividing by zero; 3 wins out of 4
        // prints "75 %".
        if (n > 0)
        {
            b.Append(FormattableString.Invariant($", {wins} vinti ({(double)wins / n:P0}), lordo {gross:+0.00;-0.00} USD, costi {costs:0.00}, netto <b>{net:+0.00;-0.00}</b> USD, media {net / n:+0.00;-0.00} per basket"));
        }

        if (skipped > 0)
        {
            b.Append(FormattableString.Invariant($" ({skipped} esclusi: P&amp;L non confermato dallo storico eToro)"));
        }

        b.Append(FormattableString.Invariant($"; drawdown attuale {drawdownPct:P2}"));
        // The exit breakdown counts every row, labelled or not, ordered by frequency.
        var byExit = rows.GroupBy(r => r.ExitReason).ToDictionary(g => g.Key, g => g.Count());
        if (byExit.Count > 0)
        {
            b.Append("\nUscite: " + E(string.Join(", ", byExit.OrderByDescending(k => k.Value).Select(k => $"{k.Key} {k.Value}"))));
        }

        return b.ToString();
    }

    private static string E(string s) => TelegramNotifier.Escape(s);
    private static string Signed(double v) => double.IsFinite(v)
        ? v.ToString("+0.00;-0.00;0.00", Invariant)
        : "—";

    private static string Pct(double v) => double.IsFinite(v)
        ? v.ToString("P2", Invariant)
        : "—";

    /// <summary>
    /// Days fold into hours: 26.5 hours prints "26h 30m", 90 seconds prints "1m".
    /// </summary>
    private static string Uptime(TimeSpan t) => t.TotalHours >= 1
        ? $"{(int)t.TotalHours}h {t.Minutes}m"
        : t.TotalMinutes >= 1 ? $"{t.Minutes}m" : "meno di un minuto";
}
