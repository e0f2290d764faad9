/*
 * Holds one symbol's chart state for binding and fills it from a PriceSeriesRow through Apply.
 * Every property has a private setter that goes through Set, so a property raises PropertyChanged
 * only when its value actually changes. A row that repeats the previous figures therefore sends no
 * notifications. The four bar lists are replaced together, and only when the closes list is a
 * different instance. The live list is offered on every Apply.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Selvedex.Bot.Engine;

namespace Selvedex.Bot.Ui;

/// <summary>
/// Bindable state of one symbol's price chart: session figures, historical bars and live prices.
/// </summary>
public sealed class SymbolChartViewModel(string symbol) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private double _lastPrice;
    private double _sessionOpen;
    private double _sessionHigh;
    private double _sessionLow;
    private double _changePct;
    private bool _hasBars;
    private bool _hasLive;
    /// <summary>
    /// Empty lists as defaults mean bound charts always read a non-null series, even before the
    /// first Apply.
    /// </summary>
    private IReadOnlyList<double> _opens = [];
    private IReadOnlyList<double> _highs = [];
    private IReadOnlyList<double> _lows = [];
    private IReadOnlyList<double> _closes = [];
    private IReadOnlyList<double> _live = [];

    public string Symbol { get; } = symbol;

    public double LastPrice
    {
        get => _lastPrice;
        private set => Set(ref _lastPrice, value);
    }

    public double SessionOpen
    {
        get => _sessionOpen;
        private set => Set(ref _sessionOpen, value);
    }

    public double SessionHigh
    {
        get => _sessionHigh;
        private set => Set(ref _sessionHigh, value);
    }

    public double SessionLow
    {
        get => _sessionLow;
        private set => Set(ref _sessionLow, value);
    }

    public double ChangePct
    {
        get => _changePct;
        private set => Set(ref _changePct, value);
    }

    public bool HasBars
    {
        get => _hasBars;
        private set => Set(ref _hasBars, value);
    }

    public bool HasLive
    {
        get => _hasLive;
        private set => Set(ref _hasLive, value);
    }

    public IReadOnlyList<double> Opens
    {
        get => _opens;
        private set => Set(ref _opens, value);
    }

    public IReadOnlyList<double> Highs
    {
        get => _highs;
        private set => Set(ref _highs, value);
    }

    public IReadOnlyList<double> Lows
    {
        get => _lows;
        private set => Set(ref _lows, value);
    }

    public IReadOnlyList<double> Closes
    {
        get => _closes;
        private set => Set(ref _closes, value);
    }

    public IReadOnlyList<double> Live
    {
        get => _live;
        private set => Set(ref _live, value);
    }

    /// <summary>
    /// Applies one refresh row, exchanging the historical collections only when the provider published a
    /// new bar set.
    /// </summary>
    public void Apply(PriceSeriesRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        LastPrice = row.LastPrice;
        SessionOpen = row.SessionOpen;
        SessionHigh = row.SessionHigh;
        SessionLow = row.SessionLow;
        ChangePct = row.SessionChangePct;
        HasBars = row.HasBars;
        HasLive = row.HasLive;
        // This compares identity, not contents. A row that reuses the same closes instance leaves
        // Opens, Highs and Lows as they are, even if the row's own open, high or low lists are
        // different objects.
        if (!ReferenceEquals(_closes, row.BarCloses))
        {
            Opens = row.BarOpens;
            Highs = row.BarHighs;
            Lows = row.BarLows;
            Closes = row.BarCloses;
        }

        // This runs on every row, but Set still raises no notification when the default comparer
        // finds the new list equal to the current one.
        Live = row.LivePrices;
    }

    /// <summary>Writes a field, notifying only when the value changes.</summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // For doubles the default comparer treats NaN as equal to NaN, so a value that stays NaN
        // from row to row does not notify again.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        // CallerMemberName fills in the calling property's name, so the LastPrice setter raises
        // "LastPrice" without passing it explicitly.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
