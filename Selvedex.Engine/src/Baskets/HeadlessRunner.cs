/*
 * Runs the operator console for the engine: it reads standard input line by line, turns each
 * command word into an EngineCommand for BotSupervisor.ExecuteAsync, and prints the returned
 * CommandResult. The loop and the prompts all observe the same stopping source, so the stop
 * command and host shutdown both end them. Kill asks one more question before it runs. Bonifica
 * sends a fixed sequence: list, then close for each approved orphan, then done. PrintStatus only
 * formats a BotSnapshot and never changes engine state.
 */
using System.Globalization;
using Selvedex.Core.Baskets;

namespace Selvedex.Engine.Baskets;

/// <summary>Semplice console di stato e comandi per il motore headless.</summary>
public static class HeadlessRunner
{
    /// <summary>Legge i comandi da standard input finché la console non viene chiusa (EOF) o esce l'host.</summary>
    public static async Task ReadCommandsAsync(BotSupervisor supervisor, CancellationTokenSource stopping)
    {
        // The stop command below cancels this same source, so the loop ends at its next check.
        while (!stopping.IsCancellationRequested)
        {
            string? line;
            try
            {
                // Passing the token lets shutdown interrupt a pending read; the resulting
                // OperationCanceledException leaves the loop.
                line = await Console.In.ReadLineAsync(stopping.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (IOException)
            {
                // input non disponibile (servizio, no console): il bot continua senza comandi
                try
                {
                    // With no readable input the loop waits a minute and tries again instead of
                    // spinning, and this wait can be cancelled too.
                    await Task.Delay(TimeSpan.FromMinutes(1), stopping.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                continue;
            }

            // A null line means end of input; the loop returns without cancelling stopping.
            if (line is null)
                break;
            // Splits into at most two parts, the command word and the rest, so "close EUR USD"
            // gives argument "EUR USD". The remainder can keep leading spaces, which is why
            // argument is trimmed.
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                continue;
            string argument = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            // Command words match case-insensitively; the argument keeps its original case.
            switch (parts[0].ToLowerInvariant())
            {
                case "stop" or "quit" or "exit":
                    stopping.Cancel();
                    break;
                case "status":
                    PrintStatus(supervisor.Snapshot());
                    break;
                case "close":
                    // The argument is passed on as given and may be empty; the supervisor decides
                    // what an empty target means.
                    PrintResult(await supervisor.ExecuteAsync(
                        new EngineCommand(EngineCommandKind.Close, argument, "chiusura manuale da console"), stopping.Token).ConfigureAwait(false));
                    break;
                case "kill":
                    var snapKill = supervisor.Snapshot();
                    string kScope = "solo-bot";
                    // The question is asked only when the account holds foreign positions;
                    // otherwise the scope stays "solo-bot".
                    if (snapKill.ForeignPositions > 0)
                    {
                        // The default answer comes from the strategy's Risk.CloseForeignOnKill;
                        // with no provider it is false.
                        bool defaultYes = supervisor.StrategyProvider?.Invoke().Risk.CloseForeignOnKill == true;
                        Console.Write($"sul conto ci sono {snapKill.ForeignPositions} posizioni esterne: chiudere anche quelle? {(defaultYes ? "[S/n]" : "[s/N]")} ");
                        string yesNo;
                        try
                        {
                            yesNo = (await Console.In.ReadLineAsync(stopping.Token).ConfigureAwait(false))?.Trim().ToLowerInvariant() ?? string.Empty;
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                        // An empty reply takes the default. Otherwise only s, si, sì, y or yes
                        // select "esterne". For example, with defaultYes true, Enter gives
                        // "esterne" and "n" gives "solo-bot".
                        kScope = yesNo is "" ? (defaultYes ? "esterne" : "solo-bot") : (yesNo is "s" or "si" or "sì" or "y" or "yes" ? "esterne" : "solo-bot");
                    }
                    var kill = await supervisor.ExecuteAsync(
                        new EngineCommand(EngineCommandKind.KillSwitch, kScope, "kill-switch da console"), stopping.Token).ConfigureAwait(false);
                    PrintResult(kill);
                    // The payload lists positions the kill switch could not close; they are
                    // printed so the operator can retry them with residuo.
                    if (kill.Payload is IReadOnlyList<PositionInfo> unresolved && unresolved.Count > 0)
                    {
                        foreach (var r in unresolved)
                            Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"   RESIDUO {r.PositionId} {r.Symbol} {(r.IsBuy ? "long" : "short")} {r.Units:0.##} ({r.Origin}): 'residuo' per riprovare a chiuderli"));
                    }
                    break;
                case "residuo":
                    PrintResult(await supervisor.ExecuteAsync(
                        new EngineCommand(EngineCommandKind.CloseResidue, argument.Length > 0 ? argument : "all",
                            "chiusura dei residui da console"), stopping.Token).ConfigureAwait(false));
                    break;
                case "reset":
                    PrintResult(await supervisor.ExecuteAsync(
                        new EngineCommand(EngineCommandKind.ResetEquityStop, string.Empty, argument), stopping.Token).ConfigureAwait(false));
                    break;
                case "bonifica":
                    await BonificaAsync(supervisor, stopping.Token).ConfigureAwait(false);
                    break;
                default:
                    Console.WriteLine("comandi: status, close <basket>, kill, residuo [id], reset <motivazione>, bonifica, stop (il preset si sceglie in Impostazioni ▸ Strategia)");
                    break;
            }
        }
    }

    /// <summary>
    /// Prefixes "ok: " or "NO: " so success and refusal can be told apart at a glance.
    /// </summary>
    private static void PrintResult(CommandResult result) =>
        Console.WriteLine((result.Ok ? "ok: " : "NO: ") + result.Message);

    /// <summary>
    /// Bonifica interattiva: elenca le posizioni; su ogni orfana del bot chiede se
    /// chiuderla, poi scrive il rapporto CSV.
    /// </summary>
    public static async Task BonificaAsync(BotSupervisor supervisor, CancellationToken ct)
    {
        // The supervisor must receive list first and done last; done is sent on every path below,
        // even when there is nothing to list.
        var first = await supervisor.ExecuteAsync(
            new EngineCommand(EngineCommandKind.Bonifica, "list", string.Empty), ct).ConfigureAwait(false);
        Console.WriteLine();
        Console.WriteLine($"── bonifica: {first.Message}");
        // A missing or empty payload skips the prompts but still sends done.
        if (first.Payload is not IReadOnlyList<PositionInfo> rows || rows.Count == 0)
        {
            Console.WriteLine("   niente da bonificare");
            await supervisor.ExecuteAsync(
                new EngineCommand(EngineCommandKind.Bonifica, "done", string.Empty), ct).ConfigureAwait(false);
            return;
        }

        // Every position is listed, but only bot orphans are offered for closing below.
        foreach (var r in rows)
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"   {r.Origin,-11} {r.PositionId} {r.Symbol} {(r.IsBuy ? "long" : "short"),-5} {r.Units,14:0.##} aperta {r.OpenedUtc:yyyy-MM-dd HH:mm:ss} UTC  P&L {r.UnrealizedPnl,9:+0.00;-0.00}  {r.Reason}"));
        // Only rows with Origin "orfana-bot" get a prompt; every other origin is shown for
        // information only.
        foreach (var orphan in rows.Where(r => r.Origin == "orfana-bot"))
        {
            Console.Write(string.Create(CultureInfo.InvariantCulture, $"   chiudere la posizione {orphan.PositionId} ({orphan.Symbol} {(orphan.IsBuy ? "long" : "short")} {orphan.Units:0.##}, P&L {orphan.UnrealizedPnl:+0.00;-0.00})? [s/N] "));
            string? answer;
            try
            {
                answer = await Console.In.ReadLineAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation or end of input only leaves the prompt loop, so the done call below
                // is still reached.
                break;
            }
            if (answer is null)
            {
                Console.WriteLine("(nessuna console: la bonifica si ferma qui; le orfane restano da chiudere a mano o con il prossimo avvio senza --bonifica)");
                break;
            }
            // Any reply outside the yes words, including an empty line, leaves the position open.
            bool yes = answer.Trim().ToLowerInvariant() is "s" or "si" or "sì" or "y" or "yes";
            if (yes)
            {
                var closed = await supervisor.ExecuteAsync(
                    new EngineCommand(EngineCommandKind.Bonifica, $"close:{orphan.PositionId.ToString(CultureInfo.InvariantCulture)}", string.Empty), ct).ConfigureAwait(false);
                Console.WriteLine($"   {(closed.Ok ? "ok: " : "NO: ")}{closed.Message}");
            }
            else
            {
                Console.WriteLine("   lasciata aperta");
            }
        }

        var second = await supervisor.ExecuteAsync(
            new EngineCommand(EngineCommandKind.Bonifica, "done", string.Empty), ct).ConfigureAwait(false);
        // The path printed here is built from the current UTC date; it is not read from the
        // supervisor's reply.
        Console.WriteLine($"── {second.Message}: rapporto in reports/bonifica_{DateTime.UtcNow:yyyyMMdd}.csv");
    }

    /// <summary>Valore con segno a due decimali, "—" se non finito.</summary>
    private static string Signed(double v) =>
        !double.IsFinite(v) ? "—" : v.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture);

    public static void PrintStatus(BotSnapshot s)
    {
        Console.WriteLine();
        // Latency is shown in whole milliseconds when finite, otherwise "—"; clock skew always
        // carries a sign.
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"── {DateTime.UtcNow:HH:mm:ss} UTC · {s.Mode} · preset {s.Preset} · API {s.ApiState} {(double.IsFinite(s.ApiLatencyMs) ? s.ApiLatencyMs.ToString("0") + " ms" : "—")} · skew {s.ClockSkewSeconds:+0.0;-0.0} s"));
        Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"   BALANCE {s.Balance,9:N2}  EQUITY {s.Equity,9:N2}  APERTO {s.AccountOpenPnl,9:+0.00;-0.00} (basket {s.OpenPnl,9:+0.00;-0.00}, {s.OpenPnlPct,7:P2})  TODAY {Signed(s.TodayPnl)} ({(double.IsFinite(s.TodayPnlPct) ? s.TodayPnlPct.ToString("P2", CultureInfo.InvariantCulture) : "—")}){(s.TodayPnlProvisional ? " stima" : string.Empty)}  EQUITY NETTA DA 00:00 {Signed(s.TodayEquityChange)}  DD {s.DrawdownPct,7:P2}  basket {s.OpenBaskets}/{s.MaxBaskets}  attesa {s.PendingBaskets}  orfane {s.OrphanLegs}  esterne {s.ForeignPositions}  margine {s.UsedMargin,8:N0}/{s.AvailableBalance,8:N0}")
            + (s.DailyLossLatched
                ? "  PERDITA GIORNALIERA: NIENTE ENTRATE FINO ALLE 00:00 UTC"
                : s.DailyLossHit ? "  PERDITA GIORNALIERA: ENTRATE SOSPESE (CALO DEL SALDO DA CHIARIRE)" : string.Empty)
            + (s.Unreconciled ? "  NON RICONCILIATO: " + s.UnreconciledReason : string.Empty)
            + (s.Halted ? "  BLOCCO: " + s.HaltReason : string.Empty)
            + (!string.IsNullOrEmpty(s.EntriesBlockedReason) ? "  entrate bloccate: " + s.EntriesBlockedReason : string.Empty));
        // The header widths match the per-basket row format below, so columns line up.
        Console.WriteLine($"   {"Coppie",-14} {"(n)",3} {"$",9} {"%",7} {"Pips",6} {"TP",3} {"ρ",6} {"z",6} {"HL",4} {"Costo",5} {"p_ML",6}  Stato");
        foreach (var b in s.Baskets)
            Console.WriteLine($"   {b.Name,-14} {b.OpenLegs,3} {b.PnlDisplay,9} {b.PnlPctDisplay,7} {b.PipsDisplay,6} {b.TpDisplay,3} {b.RhoDisplay,6} {b.ZDisplay,6} {b.HalfLifeDisplay,4} {b.CostDisplay,5} {b.PMlDisplay,6}  {(b.Enabled ? b.State : "OFF")}  {b.Tooltip}");
        // The quote line is printed only when the snapshot has quotes.
        if (s.Quotes.Count > 0)
            Console.WriteLine("   " + string.Join("  ", s.Quotes.Select(q => $"{q.Symbol} {q.BidDisplay}/{q.AskDisplay} ({q.SpreadDisplay})")));
        // Context is optional; when present, at most five upcoming events are printed.
        if (s.Context is { } c)
        {
            Console.WriteLine($"   vol: {c.VolForecast} · ML: {c.MlState} · bandit: {c.BanditProposal} · calendario: {c.CalendarState} · notizie: {c.NewsState}");
            foreach (var ev in c.NextEvents.Take(5))
                Console.WriteLine($"   evento {ev.TimeLocal} {ev.Currency} {ev.Title} ({ev.InMinutes})");
        }
    }
}
