/*
 * Keeps the engine's account state across restarts and feeds it with quotes. SaveState writes one
 * JSON document per account (AccountStateFiles.PathFor) through AtomicFile: slots with their open
 * position or pending entry, halt flags and residue, the operator pause, a timed warmup block, the
 * trading day with its starting equity and daily-loss latch, the equity tracker, the settlement
 * queue and the id sets. LoadState reads the same document back once at start-up, after the legacy
 * import, and only then lets SaveState write, so a start that fails early never overwrites the
 * saved state with empty slots. AccountActivity.FromDisk reads the same format. PollQuotesAsync
 * turns each poll into live quotes, closed M15 bars and slot evaluations; the remaining methods
 * are the start-up equity read, the quote-freshness test, the shutdown command and the single
 * position close used by the flatten procedure.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.Data;
using Selvedex.Core.Broker;
using Selvedex.Engine.Configuration;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

public sealed partial class BasketEngine
{
    // ------------------------------------------------------------------ stato su disco

    /// <summary>
    /// Salva lo stato del conto. Non scrive nulla finché LoadState non ha letto quello salvato.
    /// </summary>
    private void SaveState()
    {
        // Before LoadState the slots are still empty: writing them would erase the baskets of the
        // previous run (a start that fails in the connection check disposes the engine, which
        // saves).
        if (!_stateLoaded) return;
        try
        {
            using var buffer = new MemoryStream();
            // The inner using disposes the writer, flushing it into the buffer before ToArray.
            using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                // mode and savedUtc are read by AccountStateFiles (ModeOf, SavedUtcOf, LegacyTarget).
                w.WriteString("mode", _mode.ToString());
                w.WriteString("savedUtc", StateUtc(DateTime.UtcNow));
                w.WriteString("sessionDate", StateDay(_sessionDate));
                WriteStateNum(w, "dayStartEquity", _dayStartEquity);
                w.WriteString("dailyLossDay", StateDay(_dailyLoss.Day));

                w.WriteStartObject("equity");
                WriteStateNum(w, "peakNetEquity", _equity.PeakNetEquity);
                WriteStateNum(w, "cumulativeCashFlow", _equity.CumulativeCashFlow);
                // NaN until the first observation: written as null and read back as NaN.
                WriteStateNum(w, "lastBalance", _equity.LastBalance);
                w.WriteString("lastObservedUtc", StateUtc(_equity.LastObservedUtc));
                w.WriteEndObject();

                w.WriteBoolean("killSwitched", _killSwitched);
                w.WriteBoolean("equityStopped", _equityStopped);
                if (_haltReason is null) w.WriteNull("haltReason");
                else w.WriteString("haltReason", _haltReason);
                w.WriteStartArray("haltResidue");
                foreach (var residue in _haltResidue) SnapshotJson.WritePosition(w, residue);
                w.WriteEndArray();

                w.WriteBoolean("pausedByOperator", _pausedByOperator);
                // Only a block with a deadline (the warmup after a recovery or a reset) survives
                // a restart; the other reasons are re-derived by the start-up checks.
                if (_entriesBlockedUntilUtc is { } until)
                {
                    w.WriteString("entriesBlockedUntilUtc", StateUtc(until));
                    w.WriteString("entriesBlocked", _entriesBlocked ?? string.Empty);
                }

                WriteStateIds(w, "knownPositions", _knownPositions);
                // The orphans of the last reconciliation plus the halt residue: the same set
                // CurrentActivity counts, read by AccountActivity.FromDisk while the engine is off.
                var orphans = new HashSet<long>(_classified
                    .Where(c => c.Origin == PositionOrigin.OrphanBot)
                    .Select(c => c.Position.PositionId));
                orphans.UnionWith(_haltResidue.Select(r => r.PositionId));
                WriteStateIds(w, "orphans", orphans);

                _settlements.Queue.Write(w, "pendingSettlements");

                w.WriteStartArray("slots");
                var now = DateTime.UtcNow;
                foreach (var slot in _slots)
                {
                    w.WriteStartObject();
                    w.WriteString("name", slot.Name);
                    w.WriteString("state", slot.State.ToString());
                    w.WriteString("positionBasketId", slot.PositionBasketId);
                    if (slot.DisabledUntilUtc > now)
                    {
                        w.WriteString("disabledUntilUtc", StateUtc(slot.DisabledUntilUtc));
                        w.WriteString("disabledReason", slot.DisabledReason);
                    }
                    if (slot.Position is { } position) WriteStatePosition(w, position);
                    // PendingEntry writes its own "pending" property.
                    slot.Pending?.Write(w);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            AtomicFile.Write(_statePath, buffer.ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // ArgumentException comes from a non-finite number inside a leg: the previous file
            // stays as it was.
            Log.Error("stato del conto non salvato: " + ex.Message);
        }
    }

    /// <summary>
    /// Riprende lo stato salvato del conto (dopo l'eventuale importazione di quello della versione
    /// precedente). Da qui in poi SaveState scrive.
    /// </summary>
    private void LoadState()
    {
        var now = DateTime.UtcNow;
        LegacyStateOwner? owner = EnvironmentImport.ReadLegacyStateOwner(_config.Run.BaseDirectory);
        try
        {
            var migration = AccountStateFiles.MigrateLegacy(_dataDir, _mode, owner);
            if (migration is not null)
            {
                if (migration.Taken) Log.Info(migration.Message);
                else Log.Warn(migration.Message);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("stato della versione precedente non importato: " + ex.Message);
        }

        string? path = AccountStateFiles.ReadablePathFor(_dataDir, _mode, owner);
        if (path is null)
        {
            Log.Info($"nessuno stato salvato per il conto {(_mode.IsLive() ? "reale" : "demo")}: i basket si ricostruiscono dalla riconciliazione con il conto");
            _stateLoaded = true;
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            RestoreState(document.RootElement, path, now);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or FormatException or InvalidOperationException)
        {
            // A file that cannot be moved aside would be overwritten by the next save: the start
            // stops instead.
            string aside = TryMoveAside(path, "illeggibile");
            if (aside.Length == 0)
                throw new InvalidOperationException($"stato salvato {path} illeggibile ({ex.Message}) e non spostabile: il motore non parte per non sovrascriverlo", ex);
            Log.Error($"stato salvato illeggibile ({ex.Message}): spostato in {Path.GetFileName(aside)}, il motore riparte dalla riconciliazione con il conto");
        }
        _stateLoaded = true;
    }

    /// <summary>
    /// Applica un documento di stato. Posizioni e pendenti sono letti tutti prima di toccare gli
    /// slot, così un documento illeggibile non lascia uno stato a metà.
    /// </summary>
    private void RestoreState(JsonElement root, string path, DateTime now)
    {
        var saved = new List<(string Name, BasketState State, string BasketId, BasketPosition? Position,
            PendingEntry? Pending, DateTime DisabledUntil, string DisabledReason)>();
        if (root.TryGetProperty("slots", out var slots) && slots.ValueKind == JsonValueKind.Array)
        {
            foreach (var s in slots.EnumerateArray())
            {
                BasketPosition? position = s.TryGetProperty("position", out var p) && p.ValueKind == JsonValueKind.Object
                    ? ReadStatePosition(p) : null;
                PendingEntry? pending = s.TryGetProperty("pending", out var pe) && pe.ValueKind == JsonValueKind.Object
                    ? PendingEntry.Read(pe) : null;
                var state = Enum.TryParse<BasketState>(StateText(s, "state"), true, out var parsed) ? parsed : BasketState.Idle;
                saved.Add((StateText(s, "name"), state, StateText(s, "positionBasketId"), position, pending,
                    StateTime(s, "disabledUntilUtc"), StateText(s, "disabledReason")));
            }
        }

        var today = DateOnly.FromDateTime(now);
        DateTime savedUtc = AccountStateFiles.SavedUtcOf(root);

        // Trading day: the starting equity counts only for the same UTC day.
        if (DateOnly.TryParseExact(StateText(root, "sessionDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var session))
        {
            _sessionDate = session;
            double dayStart = StateNum(root, "dayStartEquity");
            if (session == today && dayStart > 0) _dayStartEquity = dayStart;
        }
        if (DateOnly.TryParseExact(StateText(root, "dailyLossDay"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var lossDay))
            _dailyLoss.Restore(lossDay, today);

        if (root.TryGetProperty("equity", out var equity) && equity.ValueKind == JsonValueKind.Object)
            _equity.Restore(StateNum(equity, "peakNetEquity", 0), StateNum(equity, "cumulativeCashFlow", 0),
                StateNum(equity, "lastBalance"), StateTime(equity, "lastObservedUtc"));

        // The connection check may already have halted on a STOP file: the saved halt is added,
        // never cleared.
        _killSwitched |= StateFlag(root, "killSwitched");
        _equityStopped |= StateFlag(root, "equityStopped");
        if (root.TryGetProperty("haltReason", out var halt) && halt.ValueKind == JsonValueKind.String)
            _haltReason = halt.GetString();
        if (root.TryGetProperty("haltResidue", out var residue) && residue.ValueKind == JsonValueKind.Array)
            _haltResidue = [.. residue.EnumerateArray().Where(r => r.ValueKind == JsonValueKind.Object).Select(ReadStateResidue)];

        _pausedByOperator = StateFlag(root, "pausedByOperator");
        if (_pausedByOperator) _entriesBlocked ??= PauseReason;
        DateTime blockedUntil = StateTime(root, "entriesBlockedUntilUtc");
        if (blockedUntil > now)
        {
            _entriesBlockedUntilUtc = blockedUntil;
            string text = StateText(root, "entriesBlocked");
            if (text.Length > 0) _entriesBlocked ??= text;
        }

        _knownPositions.UnionWith(ReadIds(root, "knownPositions"));
        // Only reported: the start-up reconciliation classifies the account again.
        int orphansAtSave = ReadIds(root, "orphans").Count;
        if (root.TryGetProperty("pendingSettlements", out var queue))
            _settlements.Queue.Load(queue);

        foreach (var s in saved)
        {
            var slot = _slots.FirstOrDefault(x => x.Name.Equals(s.Name, StringComparison.OrdinalIgnoreCase));
            if (slot is null)
            {
                if (s.Position is not null || s.Pending is not null)
                    Log.Warn($"[{s.Name}] il basket dello stato salvato non è più nella strategia: le sue gambe sul conto saranno trattate dalla riconciliazione");
                continue;
            }
            slot.Position = s.Position;
            slot.Pending = s.Pending;
            slot.PositionBasketId = s.BasketId;
            // A transition cut short by the stop is resumed from where it is safe: an open
            // basket is Open (Error keeps its exit retry), a pending entry keeps its leg, and a
            // slot with neither is free again.
            slot.State = s.Position is not null
                ? s.State == BasketState.Error ? BasketState.Error : BasketState.Open
                : s.Pending is { } pending
                    ? s.State.IsPending() || s.State == BasketState.Error ? s.State
                        : pending.LegA is null ? BasketState.PendingA : BasketState.PendingB
                    : BasketState.Idle;
            if (s.DisabledUntil > now)
            {
                slot.DisabledUntilUtc = s.DisabledUntil;
                slot.DisabledReason = s.DisabledReason;
            }
            _knownPositions.UnionWith(slot.LegPositionIds());
            if (slot.Position is { } open)
            {
                slot.Intent = "IN POSIZIONE — " + open.Describe();
                RestoreEntryScore(slot);
            }
            else if (slot.Pending is not null)
            {
                slot.Intent = "IN ATTESA — ingresso ripreso dallo stato salvato";
            }
        }

        Log.Info(string.Create(CultureInfo.InvariantCulture,
            $"stato ripreso da {Path.GetFileName(path)} (salvato il {savedUtc:yyyy-MM-dd HH:mm:ss} UTC): {_slots.Count(x => x.Position is not null)} basket aperti, {_slots.Count(x => x.State.IsPending())} in attesa, {_settlements.Queue.Count} chiusure da regolare, {orphansAtSave} orfane all'ultimo salvataggio{(_haltReason is not null ? ", BLOCCO: " + _haltReason : string.Empty)}{(_pausedByOperator ? ", in pausa" : string.Empty)}"));
        ScheduleRecoveryForAnUnattendedAccount(savedUtc, now);
    }

    private static void WriteStatePosition(Utf8JsonWriter w, BasketPosition p)
    {
        w.WriteStartObject("position");
        w.WriteString("basketId", p.BasketId);
        w.WriteString("name", p.Name);
        w.WriteBoolean("buyCross", p.BuyCross);
        w.WriteString("openedUtc", StateUtc(p.OpenedUtc));
        WriteStateNum(w, "entryZ", p.EntryZ);
        WriteStateNum(w, "lastAddZ", p.LastAddZ);
        w.WriteNumber("adds", p.Adds);
        w.WriteNumber("barsHeld", p.BarsHeld);
        WriteStateNum(w, "entryCostPips", p.EntryCostPips);
        WriteStateNum(w, "tpPips", p.TpPips);
        WriteStateNum(w, "maxLossUsd", p.MaxLossUsd);
        WriteStateNum(w, "equityAtEntry", p.EquityAtEntry);
        WriteStateNum(w, "zStop", p.ZStop);
        w.WriteNumber("maxAdds", p.MaxAdds);
        w.WriteNumber("barsWithBrokenCorrelation", p.BarsWithBrokenCorrelation);
        w.WriteNumber("barsWithSpreadAnomaly", p.BarsWithSpreadAnomaly);
        WriteStateNum(w, "accruedFeesUsd", p.AccruedFeesUsd);
        w.WriteString("preset", p.Preset);
        w.WriteString("entryMotivazione", p.EntryMotivazione);
        BasketLeg.Write(w, "a", p.A);
        BasketLeg.Write(w, "b", p.B);
        w.WriteEndObject();
    }

    /// <summary>The legs are required: a position without them throws KeyNotFoundException.</summary>
    private static BasketPosition ReadStatePosition(JsonElement e) => new()
    {
        BasketId = StateText(e, "basketId"),
        Name = StateText(e, "name"),
        BuyCross = StateFlag(e, "buyCross"),
        A = BasketLeg.Read(e.GetProperty("a")),
        B = BasketLeg.Read(e.GetProperty("b")),
        OpenedUtc = StateTime(e, "openedUtc"),
        EntryZ = StateNum(e, "entryZ"),
        LastAddZ = StateNum(e, "lastAddZ"),
        Adds = (int)StateNum(e, "adds", 0),
        BarsHeld = (int)StateNum(e, "barsHeld", 0),
        EntryCostPips = StateNum(e, "entryCostPips"),
        TpPips = StateNum(e, "tpPips"),
        MaxLossUsd = StateNum(e, "maxLossUsd"),
        EquityAtEntry = StateNum(e, "equityAtEntry"),
        ZStop = StateNum(e, "zStop"),
        MaxAdds = (int)StateNum(e, "maxAdds", -1),
        BarsWithBrokenCorrelation = (int)StateNum(e, "barsWithBrokenCorrelation", 0),
        BarsWithSpreadAnomaly = (int)StateNum(e, "barsWithSpreadAnomaly", 0),
        AccruedFeesUsd = StateNum(e, "accruedFeesUsd", 0),
        Preset = StateText(e, "preset"),
        EntryMotivazione = StateText(e, "entryMotivazione"),
    };

    /// <summary>A residue row as SnapshotJson.WritePosition wrote it.</summary>
    private static PositionInfo ReadStateResidue(JsonElement e)
        => new(e.TryGetProperty("positionId", out var id) && id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out long v) ? v : 0,
            StateText(e, "symbol"), StateFlag(e, "isBuy"),
            StateNum(e, "units"), StateTime(e, "openedUtc"), StateNum(e, "unrealizedPnl"),
            StateText(e, "origin"), StateText(e, "basket"), StateText(e, "reason"));

    /// <summary>Non-finite numbers are written as null, which StateNum reads back as NaN.</summary>
    private static void WriteStateNum(Utf8JsonWriter w, string name, double value)
    {
        if (double.IsFinite(value)) w.WriteNumber(name, value);
        else w.WriteNull(name);
    }

    private static void WriteStateIds(Utf8JsonWriter w, string name, IEnumerable<long> ids)
    {
        // Read back by ReadIds, which keeps only positive ids.
        w.WriteStartArray(name);
        foreach (long id in ids.Where(id => id > 0).Order()) w.WriteNumberValue(id);
        w.WriteEndArray();
    }

    private static double StateNum(JsonElement e, string name, double missing = double.NaN)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : missing;

    private static string StateText(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;

    private static bool StateFlag(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>An empty or unreadable time is DateTime.MinValue; the others come back as UTC.</summary>
    private static DateTime StateTime(JsonElement e, string name)
        => DateTime.TryParse(StateText(e, name), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : DateTime.MinValue;

    /// <summary>DateTime.MinValue (never set) is written as an empty string.</summary>
    private static string StateUtc(DateTime t)
        => t == DateTime.MinValue ? string.Empty : t.ToString("O", CultureInfo.InvariantCulture);

    private static string StateDay(DateOnly d)
        => d == default ? string.Empty : d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // ------------------------------------------------------------------ avvio e quotazioni

    /// <summary>
    /// Prima lettura del conto. Con un saldo di riferimento salvato, le chiusure fatte mentre il
    /// motore era fermo vengono dallo storico, così un deposito o un prelievo nel frattempo resta
    /// un movimento di cassa; senza, il riferimento viene ribasato sul saldo di adesso.
    /// </summary>
    private async Task StartupEquityAsync(CancellationToken ct)
    {
        double closedNet = double.NaN;
        DateTime since = _equity.LastObservedUtc;
        if (double.IsFinite(_equity.LastBalance) && since > DateTime.MinValue)
        {
            try
            {
                var trades = await ClosedTradesSince(since, ct).ConfigureAwait(false);
                closedNet = trades.Where(t => t.ClosedUtc > since).Sum(t => t.NetUsd);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warn($"storico delle chiusure dal {since:yyyy-MM-dd HH:mm} UTC non letto ({ex.Message}): il saldo di riferimento riparte da quello di adesso");
            }
        }
        // RefreshAccountAsync rebases when closedNet is not finite and seeds the day's starting
        // equity when the saved one is not of today.
        await RefreshAccountAsync(closedNet, ct, rebase: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Un giro di quotazioni: aggiorna le serie, chiude le barre M15 finite e valuta gli slot, con
    /// le entrate di chiusura di barra eseguite in ordine di |z|.
    /// </summary>
    private async Task PollQuotesAsync(DateTime now, CancellationToken ct)
    {
        if (_seriesById.Count == 0) return;
        IReadOnlyList<QuoteSnapshot> quotes;
        long started = Stopwatch.GetTimestamp();
        try
        {
            quotes = await _broker.GetQuotesAsync([.. _seriesById.Keys], ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A timeout of the request is an error of the feed, not a stop of the engine.
            _consecutiveApiErrors++;
            _apiState = "errore";
            if (_consecutiveApiErrors == 1 || _consecutiveApiErrors % 20 == 0)
                Log.Warn($"quotazioni non lette ({_consecutiveApiErrors} errori di fila): {ex.Message}");
            return;
        }
        _apiLatencyMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        if (_consecutiveApiErrors > 0)
            Log.Info($"quotazioni di nuovo disponibili dopo {_consecutiveApiErrors} errori");
        _consecutiveApiErrors = 0;
        _apiState = "connesso";

        foreach (var quote in quotes)
        {
            if (!_seriesById.TryGetValue(quote.InstrumentId, out var series)) continue;
            if (series.OnQuote(quote, now) is { } closed) OnBarClosed(series, closed);
            if (quote.IsValid) _lastQuoteUtc = now;
        }
        // A bucket that ended without a new quote is closed on the local clock.
        foreach (var series in _seriesById.Values)
        {
            if (series.CloseFormingBar(now) is { } closed) OnBarClosed(series, closed);
        }

        var entries = new List<(BasketSlot Slot, BasketDecision Decision)>();
        foreach (var slot in _slots)
        {
            // A slot's bar closes once both legs hold a bar of a newer bucket. The first poll only
            // takes the bucket of the warmup, so the last historical bar is not traded again.
            long bucket = Math.Min(slot.A.LastTimeUtc.Ticks, slot.B.LastTimeUtc.Ticks) / BarInterval.Ticks;
            bool isBarClose = slot.LastBarBucket >= 0 && bucket > slot.LastBarBucket;
            if (slot.LastBarBucket < 0 || isBarClose) slot.LastBarBucket = bucket;

            // While a recovery waits, it is the recovery that evaluates the open baskets.
            if (_recoveryPending
                || !BasketSlotPolicy.Evaluates(slot.Enabled, slot.Position is not null || slot.Pending is not null))
                continue;
            try
            {
                await EvaluateAsync(slot, now, isBarClose, ct, entries).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Error($"[{slot.Name}] valutazione non riuscita", ex);
            }
        }
        if (entries.Count > 0)
            await ExecuteEntriesInOrderAsync(entries, ct).ConfigureAwait(false);
    }

    /// <summary>Entrambe le gambe quotate e nessuna quotazione più vecchia del limite.</summary>
    private bool QuotesFresh(BasketSlot slot, DateTime now)
        => slot.A.HasQuote && slot.B.HasQuote && StaleQuoteReason(slot, now) is null;

    // ------------------------------------------------------------------ arresto e chiusure

    /// <summary>
    /// Comando di arresto: da qui niente nuove entrate né aggiunte. Con l'argomento «chiudi» esce
    /// da ogni basket aperto entro il budget di arresto. I comandi critici accodati prima sono già
    /// conclusi, perché il motore esegue i comandi uno alla volta.
    /// </summary>
    private async Task<CommandResult> PrepareStopAsync(EngineCommand c, CancellationToken ct)
    {
        _stopping = true;
        if (!c.Argument.Equals(EngineCommand.CloseAll, StringComparison.OrdinalIgnoreCase))
        {
            Log.Info("arresto: nessuna nuova entrata; i basket aperti restano sul conto con i loro stop nativi");
            SaveState();
            return new CommandResult(true, "arresto pronto: i basket aperti restano sul conto");
        }

        string reason = c.Reason.Length > 0 ? c.Reason : "arresto del motore";
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(ShutdownCloseBudget);
        try
        {
            foreach (var slot in _slots)
            {
                // Like CloseAllAsync, a basket without quotes on both legs cannot be exited.
                if (slot.Position is null || !slot.A.HasQuote || !slot.B.HasQuote) continue;
                var context = await BuildContextAsync(slot, DateTime.UtcNow, false, budget.Token).ConfigureAwait(false);
                await ExecuteExitAsync(slot, context, null, reason, "shutdown", budget.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Log.Warn(string.Create(CultureInfo.InvariantCulture,
                $"chiusura dei basket all'arresto oltre {ShutdownCloseBudget.TotalSeconds:0} s: ciò che resta aperto ha solo gli stop nativi"));
        }
        SaveState();
        int open = _slots.Count(s => s.Position is not null);
        return open == 0
            ? new CommandResult(true, "basket chiusi: il motore si ferma")
            : new CommandResult(false, $"{open} basket restano aperti sul conto");
    }

    /// <summary>
    /// Chiude una posizione del flatten tramite l'executor, che registra l'ordine di chiusura e
    /// ritenta; la posizione vista all'ultima riconciliazione dà tasso e unità di riferimento.
    /// </summary>
    private Task<CloseOutcome> ClosePositionAsync(FlattenTarget target, CancellationToken ct)
    {
        BrokerPosition position = _classified.FirstOrDefault(c => c.Position.PositionId == target.PositionId)?.Position
            ?? new BrokerPosition(target.PositionId, target.InstrumentId, target.IsBuy, target.Units,
                0, default, 0, 0, 0, 0, 0, 0, 0);
        return _executor.ClosePositionAsync(position, target.Symbol, target.Basket,
            $"{target.Kind}: {_haltReason ?? "chiusura forzata"}", ct);
    }
}
