/*
 * MainViewModel holds the dashboard's bindable state and refreshes it from a BotSnapshot passed to
 * Apply, which its summary says must run on the UI thread. Scalar properties go through Set, which
 * raises PropertyChanged only when the value really changes. Computed properties such as
 * CanToggle, HasAccount, PositionsDisplay and TradesDisplay have no field of their own, so Apply
 * and the IsBusy setter raise their names by hand. Row collections are reconciled in place by
 * index, charts are matched by symbol, and events are appended after the last row already shown,
 * then trimmed to StatusLines.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Selvedex.Bot.Engine;

namespace Selvedex.Bot.Ui;

/// <summary>Stato osservabile della dashboard, aggiornabile con uno <see cref="BotSnapshot"/>.</summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    private string _mode = "PAPER";
    /// <summary>
    /// Apply sets this to "dry", "paper" or "live". It is kept apart from the free-text Mode
    /// string.
    /// </summary>
    private string _modeKind = "paper";
    private string _stateText = "fermo";
    /// <summary>
    /// Apply sets this to the lowercased BotState name. CanToggle compares it against "starting"
    /// and "stopping".
    /// </summary>
    private string _stateKind = "stopped";
    private bool _isRunning;
    /// <summary>
    /// This is the only field written from outside, through the public IsBusy setter.
    /// </summary>
    private bool _isBusy;
    private string _powerText = "AVVIA";
    private bool _hasBanner;
    private bool _bannerIsWarning;
    private string _banner = string.Empty;
    private double _equity;
    private double _cash;
    private double _pnlToday;
    private double _pnlTodayPct;
    private double _pnlSession;
    private double _pnlSessionPct;
    private double _pnlAllTime;
    private double _pnlAllTimePct;
    private bool _hasAllTime;
    private double _unrealized;
    private double _exposurePct;
    private int _openPositions;
    private int _maxOpenPositions;
    private int _tradesToday;
    private int _maxTradesPerDay;
    private double _maxDailyLossPct;
    private double _riskPerTradePct;
    private string _sessionStatus = "—";
    private string _marketData = "—";
    private string _tradeStream = "—";
    private string _uptime = "—";
    private string _latency = string.Empty;
    private string _counters = string.Empty;
    /// <summary>
    /// It starts as an empty array, so bindings never see null before the first snapshot.
    /// </summary>
    private IReadOnlyList<double> _equityCurve = Array.Empty<double>();
    private AccountRow? _account;

    public AccountRow? Account { get => _account; private set => Set(ref _account, value); }

    /// <summary>
    /// This is computed from _account, so Set never notifies it. Apply raises it right after
    /// assigning Account.
    /// </summary>
    public bool HasAccount => _account is not null;

    public ObservableCollection<PositionRow> Positions { get; } = new();
    public ObservableCollection<SymbolRow> Symbols { get; } = new();

    /// <summary>
    /// Because it is a required init property, the object cannot be built without a LogViewModel.
    /// Apply never touches it.
    /// </summary>
    public required LogViewModel Log { get; init; }

    // ---------------- intestazione / modalita -------------------------

    public string Mode { get => _mode; private set => Set(ref _mode, value); }
    public string ModeKind { get => _modeKind; private set => Set(ref _modeKind, value); }
    public string StateText { get => _stateText; private set => Set(ref _stateText, value); }
    public string StateKind { get => _stateKind; private set => Set(ref _stateKind, value); }

    public bool IsRunning { get => _isRunning; private set => Set(ref _isRunning, value); }
    /// <summary>
    /// The toggle is blocked while an outside operation is busy or the bot is mid-transition. This
    /// works because StateKind is the lowercased enum name; for example, BotState.Stopping becomes
    /// "stopping".
    /// </summary>
    public bool CanToggle => !_isBusy
        && !string.Equals(_stateKind, "starting", StringComparison.Ordinal)
        && !string.Equals(_stateKind, "stopping", StringComparison.Ordinal);

    public bool IsBusy
    {
        get => _isBusy;
        // This setter is written by hand instead of using Set, because CanToggle depends on it and
        // must be re-raised together with it.
        set
        {
            if (_isBusy == value) return;
            _isBusy = value;
            Raise(nameof(IsBusy));
            Raise(nameof(CanToggle));
        }
    }

    /// <summary>Etichetta del pulsante AVVIA / FERMA.</summary>
    public string PowerText { get => _powerText; private set => Set(ref _powerText, value); }

    // ---------------- banner ------------------------------------------

    public string Banner { get => _banner; private set => Set(ref _banner, value); }
    public bool HasBanner { get => _hasBanner; private set => Set(ref _hasBanner, value); }
    public bool BannerIsWarning { get => _bannerIsWarning; private set => Set(ref _bannerIsWarning, value); }

    // ---------------- numeri ------------------------------------------

    public double Equity { get => _equity; private set => Set(ref _equity, value); }
    public double Cash { get => _cash; private set => Set(ref _cash, value); }
    public double PnlToday { get => _pnlToday; private set => Set(ref _pnlToday, value); }
    public double PnlTodayPct { get => _pnlTodayPct; private set => Set(ref _pnlTodayPct, value); }
    public double PnlSession { get => _pnlSession; private set => Set(ref _pnlSession, value); }
    public double PnlSessionPct { get => _pnlSessionPct; private set => Set(ref _pnlSessionPct, value); }
    public double PnlAllTime { get => _pnlAllTime; private set => Set(ref _pnlAllTime, value); }
    public double PnlAllTimePct { get => _pnlAllTimePct; private set => Set(ref _pnlAllTimePct, value); }
    public bool HasAllTime { get => _hasAllTime; private set => Set(ref _hasAllTime, value); }
    public double Unrealized { get => _unrealized; private set => Set(ref _unrealized, value); }
    public double ExposurePct { get => _exposurePct; private set => Set(ref _exposurePct, value); }
    public int OpenPositions { get => _openPositions; private set => Set(ref _openPositions, value); }
    public int MaxOpenPositions { get => _maxOpenPositions; private set => Set(ref _maxOpenPositions, value); }
    public int TradesToday { get => _tradesToday; private set => Set(ref _tradesToday, value); }
    public int MaxTradesPerDay { get => _maxTradesPerDay; private set => Set(ref _maxTradesPerDay, value); }
    /// <summary>
    /// Apply raises this and TradesDisplay after updating the four counter fields they read.
    /// </summary>
    public string PositionsDisplay => Counter(_openPositions, _maxOpenPositions);
    public string TradesDisplay => Counter(_tradesToday, _maxTradesPerDay);

    /// <summary>
    /// With value 2 and limit 3 the result is "2 / 3". With a limit of zero or less only the value
    /// shows, for example "2".
    /// </summary>
    private static string Counter(int value, int limit)
        => limit > 0 ? $"{value} / {limit}" : value.ToString(CultureInfo.CurrentCulture);
    public double MaxDailyLossPct { get => _maxDailyLossPct; private set => Set(ref _maxDailyLossPct, value); }
    public double RiskPerTradePct { get => _riskPerTradePct; private set => Set(ref _riskPerTradePct, value); }

    // ---------------- metodo ------------------------------------------

    public string SessionStatus { get => _sessionStatus; private set => Set(ref _sessionStatus, value); }
    public string MarketDataState { get => _marketData; private set => Set(ref _marketData, value); }
    public string TradeStreamState { get => _tradeStream; private set => Set(ref _tradeStream, value); }
    public string Uptime { get => _uptime; private set => Set(ref _uptime, value); }
    public string Latency { get => _latency; private set => Set(ref _latency, value); }
    public string Counters { get => _counters; private set => Set(ref _counters, value); }

    public IReadOnlyList<double> EquityCurve { get => _equityCurve; private set => Set(ref _equityCurve, value); }

    /// <summary>Ultimi eventi, in ordine di arrivo.</summary>
    public ObservableCollection<EventRow> Events { get; } = new();

    /// <summary>Ultimi ordini eseguiti.</summary>
    public ObservableCollection<OrderRow> Orders { get; } = new();

    /// <summary>
    /// Each symbol gets one chart, matched case-insensitively. SyncCharts only adds charts and
    /// never removes them.
    /// </summary>
    public ObservableCollection<SymbolChartViewModel> Charts { get; } = new();

    /// <summary>Numero massimo di eventi mantenuti.</summary>
    public int StatusLines { get; init; } = 200;

    // ---------------------------------------------------------------

    /// <summary>Applica uno snapshot. Da chiamare sul thread UI.</summary>
    public void Apply(BotSnapshot s)
    {
        ArgumentNullException.ThrowIfNull(s);

        Mode = s.Mode;
        // DryRun is checked before Paper, so a snapshot that has both flags set is reported as
        // "dry".
        ModeKind = s.DryRun ? "dry" : s.Paper ? "paper" : "live";

        // Starting counts as running, so the button reads FERMA as soon as startup begins.
        IsRunning = s.State is BotState.Running or BotState.Starting;
        PowerText = IsRunning ? "FERMA" : "AVVIA";
        StateKind = s.State.ToString().ToLowerInvariant();
        // CanToggle reads StateKind but has no setter, so it has to be raised explicitly here.
        Raise(nameof(CanToggle));

        StateText = s.State switch
        {
            BotState.Running => "in esecuzione",
            BotState.Starting => "avvio…",
            BotState.Stopping => "arresto…",
            BotState.Faulted => "errore",
            _ => "fermo",
        };

        // Il banner dice subito all'utente se sta operando sul serio o no,
        // e mostra in grande un eventuale kill switch.
        if (s.Halted)
        {
            // The branches are checked in priority order: halt, then stream rejection, then error,
            // then dry-run while running. Only the first match shows. Halt and error clear
            // BannerIsWarning; stream rejection and dry-run set it.
            Banner = "KILL SWITCH — " + s.HaltReason;
            HasBanner = true;
            BannerIsWarning = false;
        }
        else if (!string.IsNullOrEmpty(s.StreamRejection))
        {
            Banner = "DATI DI MERCATO — " + s.StreamRejection;
            HasBanner = true;
            BannerIsWarning = true;
        }
        else if (!string.IsNullOrEmpty(s.Error))
        {
            Banner = s.Error;
            HasBanner = true;
            BannerIsWarning = false;
        }
        else if (s.DryRun && IsRunning)
        {
            Banner = "DRY-RUN attivo: le decisioni vengono calcolate e mostrate, ma nessun ordine viene inviato.";
            HasBanner = true;
            BannerIsWarning = true;
        }
        else
        {
            // Only the visibility flag is cleared. The previous Banner text stays in place until a
            // later branch overwrites it.
            HasBanner = false;
        }

        Equity = s.Equity;
        Cash = s.Cash;
        PnlToday = s.PnlToday;
        PnlTodayPct = s.PnlTodayPct;
        PnlSession = s.PnlSession;
        PnlSessionPct = s.PnlSessionPct;
        PnlAllTime = s.PnlAllTime;
        PnlAllTimePct = s.PnlAllTimePct;
        HasAllTime = s.HasAllTime;
        Unrealized = s.UnrealizedPnl;
        ExposurePct = s.ExposurePct;
        OpenPositions = s.OpenPositions;
        MaxOpenPositions = s.MaxOpenPositions;
        TradesToday = s.TradesToday;
        MaxTradesPerDay = s.MaxTradesPerDay;
        MaxDailyLossPct = s.MaxDailyLossPct;
        RiskPerTradePct = s.RiskPerTradePct;
        // The underlying counters were assigned through Set above, but the derived strings need
        // their own notifications.
        Raise(nameof(PositionsDisplay));
        Raise(nameof(TradesDisplay));

        SessionStatus = s.SessionStatus;
        MarketDataState = s.MarketDataState;
        TradeStreamState = s.TradeStreamState;
        // A zero or negative uptime shows the same dash placeholder as the initial field value.
        Uptime = s.Uptime > TimeSpan.Zero ? FormatUptime(s.Uptime) : "—";
        // The two latency values go on separate lines. Their text form comes from the snapshot's
        // own types.
        Latency = $"{s.BarToSignal}\n{s.SignalToOrder}";

        Counters =
            $"barre {s.Bars}   segnali {s.Signals}   ordini {s.Orders}   fill {s.Fills}   " +
            $"uscite {s.Exits}   blocchi risk {s.RiskRejects}   errori {s.Errors}";

        // This copies the equity points into plain doubles. A new array is built on every
        // snapshot, so Set sees a different reference and raises EquityCurve each time, even when
        // the values are unchanged.
        var curve = new double[s.EquityCurve.Count];
        for (var i = 0; i < curve.Length; i++)
        {
            curve[i] = s.EquityCurve[i].Equity;
        }

        EquityCurve = curve;

        Account = s.Account;
        Raise(nameof(HasAccount));

        // Le righe vengono aggiornate sul posto, cosi le tabelle non
        // lampeggiano a ogni snapshot.
        Sync(Positions, s.Positions, (a, b) => a.Symbol == b.Symbol);
        // Symbols are keyed by Symbol like positions, while orders below are keyed by OrderId.
        Sync(Symbols, s.Symbols, (a, b) => a.Symbol == b.Symbol);
        Sync(Orders, s.OrderHistory, (a, b) => a.OrderId == b.OrderId);
        SyncCharts(s.Prices);
        SyncEvents(s.Events);
    }

    /// <summary>
    /// This does a linear search of Charts for each incoming series. A chart whose symbol is
    /// missing from the snapshot keeps showing its last data.
    /// </summary>
    private void SyncCharts(IReadOnlyList<PriceSeriesRow> source)
    {
        foreach (PriceSeriesRow row in source)
        {
            SymbolChartViewModel? chart = null;
            foreach (SymbolChartViewModel candidate in Charts)
            {
                if (!string.Equals(candidate.Symbol, row.Symbol, StringComparison.OrdinalIgnoreCase)) continue;
                chart = candidate;
                break;
            }

            if (chart is null)
            {
                chart = new SymbolChartViewModel(row.Symbol);
                Charts.Add(chart);
            }

            chart.Apply(row);
        }
    }

    /// <summary>Allinea una <see cref="ObservableCollection{T}"/> a una sequenza, aggiornando i posti gia esistenti.</summary>
    private static void Sync<T>(ObservableCollection<T> target, IReadOnlyList<T> source, Func<T, T, bool> sameKey)
    {
        // The target is aligned to the source by index. For example, target [A, B, C] with source
        // [A, B2] replaces slot 1 with B2 and then removes C from the end.
        for (var i = 0; i < source.Count; i++)
        {
            if (i < target.Count)
            {
                // A slot is overwritten when the keys differ or the rows are not equal by Equals.
                // An unchanged row is left alone, so no Replace notification fires for it.
                if (!sameKey(target[i], source[i]) || !Equals(target[i], source[i]))
                {
                    target[i] = source[i];
                }
            }
            else
            {
                target.Add(source[i]);
            }
        }

        // Surplus rows are removed from the tail, one at a time, until the counts match.
        while (target.Count > source.Count)
        {
            target.RemoveAt(target.Count - 1);
        }
    }

    private void SyncEvents(IReadOnlyList<EventRow> source)
    {
        // The supervisor keeps a ring of events, whose count stops changing once it is full: the
        // rows after the last one shown (found by reference) are appended. A last row no longer in
        // the snapshot (a new session, or more new events than the ring holds) rebuilds the list.
        var last = Events.Count == 0 ? -1 : source.ToList().FindLastIndex(e => ReferenceEquals(e, Events[^1]));
        // When Events is empty, last is -1 and the whole source is appended. When the shown tail
        // is found at index 7 of a 10-row source, only rows 8 and 9 are added.
        if (last < 0)
        {
            Events.Clear();
        }

        for (var i = last + 1; i < source.Count; i++)
        {
            Events.Add(source[i]);
        }

        // Oldest entries are trimmed from the front to keep at most StatusLines rows.
        while (Events.Count > StatusLines)
        {
            // Each excess row costs one front removal. With StatusLines at 200 and 203 rows, three
            // removals happen.
            Events.RemoveAt(0);
        }
    }

    /// <summary>
    /// Whole days fold into hours because TotalHours is used. For example, 26h 5m 3s gives "26h
    /// 5m", 90 seconds gives "1m 30s", and 45 seconds gives "45s".
    /// </summary>
    private static string FormatUptime(TimeSpan t)
        => t.TotalHours >= 1
            ? $"{(int)t.TotalHours}h {t.Minutes}m"
            : t.TotalMinutes >= 1
                ? $"{t.Minutes}m {t.Seconds}s"
                : $"{t.Seconds}s";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The comparison uses the default equality for T, so reference types without overridden
    /// equality compare by reference. CallerMemberName fills in the calling property's name.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        // Every caller is a property setter that relies on CallerMemberName, so name is not null
        // here.
        Raise(name!);
    }

    /// <summary>
    /// Each call creates new event args. This method is also the only path that notifies the
    /// derived properties.
    /// </summary>
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
