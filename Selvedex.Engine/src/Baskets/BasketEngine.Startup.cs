/*
 * Runs the basket engine's startup in a fixed order and then settles broker orders that are still
 * waiting for an outcome. The startup sequence takes the instance lock and creates the learning
 * state before it runs checks, loads instruments, warms up, loads saved state and reads equity.
 * Only after that does it settle pending orders, reconcile, roll the session and rebuild today's
 * realized results. It then saves state, publishes the view and notification, and hands control to
 * the polling loop. Both methods share the order tracker and the basket slots.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Broker;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

public sealed partial class BasketEngine : IEngine, IAsyncDisposable
{
	private async Task RunCoreAsync(CancellationToken ct)
	{
		Log.Info($"motore basket: {_mode} su {_broker.Name}, preset {PresetLabel}, strategia {_configHash}, run {_runId}");
		_startedUtc = DateTime.UtcNow;
		_runToken = ct;
		AcquireInstanceLock();
		_learning = new LearningState(_dataDir, _config.Run.KnowledgePath, _ledger, _strategy);
		CheckInactivityAtStartup();
		PublishView();
		await StartupChecksAsync(ct).ConfigureAwait(false);
		await LoadInstrumentsAsync(ct).ConfigureAwait(false);
		PublishView();
		await WarmupAsync(ct).ConfigureAwait(false);
		LoadState();
		await StartupEquityAsync(ct).ConfigureAwait(false);
		PublishView();
		int pending = _tracker.PendingCount;
		if (pending > 0)
		{
			Log.Warn($"registro ordini: {pending} ordine/i senza esito dal run precedente: li risolvo prima di qualsiasi decisione");
			await ResolvePendingOrdersAsync(ct, force: true).ConfigureAwait(false);
		}
		int otherAccount = _tracker.OtherAccountPendingCount;
		if (otherAccount > 0)
		{
			Log.Info($"registro ordini: {otherAccount} ordine/i senza esito del conto {(_mode.IsLive() ? "demo" : "reale")} restano nel registro: li risolve il motore di quel conto");
		}
		await ReconcileAsync(ct).ConfigureAwait(false);
		RollSessionIfNeeded(DateTime.UtcNow);
		// Zero, negative and NaN all pass this test, and a non-MinValue account time shows an
		// account snapshot exists, so the day's starting equity is filled in only when a usable
		// value is available.
		if (!(_dayStartEquity > 0) && _account.TimeUtc != DateTime.MinValue)
		{
			_dayStartEquity = _equity.NetEquity(_account.Equity);
		}
		await BackfillRealizedAsync(ct).ConfigureAwait(false);
		// After the day roll, every queued settlement is added back as provisional, so today's
		// totals still count closes whose final result is not settled yet.
		_today.Roll(DateTime.UtcNow);
		foreach (var settlement in _settlements.Queue.Items)
		{
			_today.AddProvisional(settlement.Key, settlement.Ids, settlement.Estimate, settlement.ClosedUtc, settlement.IsLoneLeg);
		}
		await RefreshRealizedAsync(DateTime.UtcNow, ct, true).ConfigureAwait(false);
		SaveState();
		WriteHeartbeat(DateTime.UtcNow, "avvio", true);
		_contextRefresher.Tick(DateTime.UtcNow, ct, true);
		PublishLearning(DateTime.UtcNow);
		PublishView();
		Log.Info($"in ascolto: {_slots.Count(s => s.Enabled)} basket attivi su {_slots.Count}, {_series.Count} strumenti, polling ogni {_config.Run.PollSeconds} s");
		_notifier.Notify(NotificationKind.Info, "Bot avviato", string.Create(CultureInfo.InvariantCulture,
			$"{_mode} su {TelegramEscape(_broker.Name)}, preset {PresetLabel}, equity {_account.Equity:N2}, {_slots.Count(s => s.Position is not null)} basket aperti, {_orphanCount} orfane, {_foreignCount} esterne{(_haltReason != null ? ", BLOCCO: " + TelegramEscape(_haltReason) : string.Empty)}"));
		await LoopAsync(ct).ConfigureAwait(false);
	}

	// Ordini senza esito: all'avvio (force) e a ogni ciclo. Quelli rimasti senza esito oltre la finestra
	// di abbinamento del registro (OrderTracker.MatchWindow) vengono segnalati al massimo ogni dieci minuti e il loro basket resta in attesa.
	public async Task ResolvePendingOrdersAsync(CancellationToken ct, bool force = false)
	{
		var now = DateTime.UtcNow;
		// This prunes at most once per hour: a call 30 minutes after the last prune skips pruning,
		// while one 61 minutes after prunes and resets the timestamp.
		if (now - _lastPruneUtc > TimeSpan.FromHours(1))
		{
			_lastPruneUtc = now;
			_tracker.Prune(now);
		}
		// A late leg answer that found no quotes (none are read before the first poll) is handled
		// again, from the registry that settled it, once both quotes are in.
		foreach (var slot in _slots.Where(s => s.Pending is not null && s.State.IsPending() && s.A.HasQuote && s.B.HasQuote).ToList())
		{
			var legA = slot.State == BasketState.PendingA;
			var clientRef = legA ? slot.Pending!.ClientRefA : slot.Pending!.ClientRefB;
			if (_tracker.All.FirstOrDefault(o => o.ClientRef == clientRef) is not { IsPending: false } late)
				continue;
			try
			{
				await (legA ? HandleLegAResolvedAsync(slot, slot.Pending, late.ToOutcome(), ct)
					: HandleLegBResolvedAsync(slot, slot.Pending, late.ToOutcome(), ct)).ConfigureAwait(false);
			}
			catch (Exception exception) when (exception is not OperationCanceledException)
			{
				Log.Error($"registro ordini: gestione dell'esito di {late.Describe()} fallita", exception);
			}
		}
		if (_tracker.PendingCount == 0)
			return;
		List<(TrackedOrder Order, OrderOutcome outcome)> settled;
		try
		{
			// Clearing LastCheckUtc makes every pending order look never checked, so a forced pass
			// rechecks all of them at once.
			if (force)
				foreach (var order in _tracker.Pending)
					order.LastCheckUtc = default;
			// The predicate reports whether a position id is a leg held by any basket slot.
			settled = await _tracker.ResolveAsync(_broker, now, id => _slots.Any(s => s.LegPositionIds().Contains(id)), ct)
				.ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			Log.Warn($"registro ordini: verifica non riuscita ({exception.Message})");
			return;
		}
		foreach (var (order, outcome) in settled)
		{
			// Each outcome is handled in its own try, so one failing handler does not stop the
			// rest.
			try { await OnOrderResolvedAsync(order, outcome, ct).ConfigureAwait(false); }
			catch (Exception exception) when (exception is not OperationCanceledException)
			{
				Log.Error($"registro ordini: gestione dell'esito di {order.Describe()} fallita", exception);
			}
		}
		var stuck = _tracker.Pending
			.Where(o => o.Age(now) > OrderTracker.MatchWindow)
			.ToList();
		// If the last warning was 5 minutes ago, stuck orders are not logged; if it was 11 minutes
		// ago, each one is logged again.
		if (stuck.Count > 0 && now - _lastPendingWarnUtc > TimeSpan.FromMinutes(10))
		{
			_lastPendingWarnUtc = now;
			foreach (var order in stuck)
				Log.Warn(string.Create(CultureInfo.InvariantCulture, $"registro ordini: {order.Describe()} senza esito da {order.Age(now).TotalMinutes:0} minuti ({order.Checks} verifiche); il basket {order.Basket} resta in attesa"));
		}
	}
}
