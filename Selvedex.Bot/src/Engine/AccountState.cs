/*
 * Keeps the latest brokerage account figures in separate fields that Update overwrites from an
 * Alpaca account object and any thread reads through Volatile loads. Update writes the fields one
 * at a time without a lock, so a concurrent reader can see some new and some previous values until
 * Update finishes.
 */
using System;
using System.Threading;

namespace Selvedex.Bot.Engine;

/// <summary>
/// Lock-free account snapshot.
/// Hot-path reads are atomic field loads; no allocation, no locking.
/// </summary>
public sealed class AccountState
{
    private double _equity;
    private double _buyingPower;
    private double _cash;
    private int _daytradeCount;
    private bool _patternDayTrader;
    private bool _canTrade;
    private bool _shortingEnabled;
    private Alpaca.Rest.AlpacaAccount _raw;

    public double Equity => Volatile.Read(ref _equity);
    public double BuyingPower => Volatile.Read(ref _buyingPower);
    public double Cash => Volatile.Read(ref _cash);
    public int DaytradeCount => Volatile.Read(ref _daytradeCount);
    public bool PatternDayTrader => Volatile.Read(ref _patternDayTrader);
    public bool CanTrade => Volatile.Read(ref _canTrade);
    public bool ShortingEnabled => Volatile.Read(ref _shortingEnabled);
    public DateTime LastUpdateUtc { get; private set; }

    /// <summary>
    /// Equity stays 0 until the first Update, so this is false before any data arrives, and also
    /// for an account whose equity is zero or negative.
    /// </summary>
    public bool HasData => Equity > 0;

    public Alpaca.Rest.AlpacaAccount Raw => Volatile.Read(ref _raw);

    public void Update(Alpaca.Rest.AlpacaAccount account)
    {
        // A null account throws before any write, leaving the previous values in place.
        ArgumentNullException.ThrowIfNull(account);
        // The whole account object is stored first, so Raw can serve any field that has no copy of
        // its own here.
        Volatile.Write(ref _raw, account);
        Volatile.Write(ref _equity, (double)account.Equity);
        Volatile.Write(ref _buyingPower, (double)account.BuyingPower);
        Volatile.Write(ref _cash, (double)account.Cash);
        Volatile.Write(ref _daytradeCount, account.DaytradeCount);
        Volatile.Write(ref _patternDayTrader, account.PatternDayTrader);
        Volatile.Write(ref _canTrade, account.CanTrade);
        Volatile.Write(ref _shortingEnabled, account.ShortingEnabled);
        LastUpdateUtc = DateTime.UtcNow;
    }

    /// <summary>True while the account is locked from opening new day trades.</summary>
    public bool IsDayTradeBlocked => PatternDayTrader && Equity < 25_000.0;
}
