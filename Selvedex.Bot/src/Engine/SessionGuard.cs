using System;
using System.Threading;
using System.Threading.Tasks;
using Selvedex.Alpaca.Rest;
using Selvedex.Bot.Configuration;
using Selvedex.Bot.Logging;
using Selvedex.Core.Market;

namespace Selvedex.Bot.Engine;

/// <summary>
/// Tracks when trading is open and produces the countdown the flatten window
/// keys off.
///
/// Every open-dependent rule elsewhere in the engine goes through here, so
/// "can this market be traded right now" has exactly one answer.
/// </summary>
public sealed class SessionGuard
{
    public SessionGuard(AlpacaTradingClient client, EngineOptions options)
    {
        _client = client;
        _options = options;
        // Crypto trades around the clock, so no broker clock is fetched and every open check
        // short-circuits.
        _alwaysOpen = options.ResolvedAssetClass == Core.Market.AssetClass.Crypto;
    }

    /// <summary>
    /// Fired when a new trading session begins, which is when
    /// DayLossLimit and the local stop log should clear.
    /// </summary>
    public Action<DateOnly>? OnNewSession { get; set; }

    public DateOnly SessionDate { get; private set; }

    /// <summary>
    /// Until the first successful refresh the market reads as closed for non-crypto.
    /// </summary>
    public bool IsOpen => _alwaysOpen || (_clock?.IsOpen ?? false);

    public DateTime NextCloseUtc => _clock?.NextCloseUtc ?? DateTime.MaxValue;

    public DateTime NextOpenUtc => _clock?.NextOpenUtc ?? DateTime.MaxValue;

    /// <summary>
    /// MaxValue keeps the flatten window from ever triggering when the close is unknown or never
    /// comes.
    /// </summary>
    public TimeSpan TimeToClose =>
        _alwaysOpen || _clock is null
            ? TimeSpan.MaxValue
            : _clock.NextCloseUtc - DateTime.UtcNow;

    /// <summary>
    /// True once we are inside the window where new positions are no longer
    /// permitted and existing ones must be cut. Evaluated on every status
    /// pass so it holds regardless of which strategy is running.
    /// </summary>
    public bool InFlattenWindow =>
        !_alwaysOpen &&
        _options.FlattenBeforeCloseMinutes > 0 &&
        IsOpen &&
        TimeToClose <= TimeSpan.FromMinutes(_options.FlattenBeforeCloseMinutes);

    /// <summary>
    /// New entries are permitted only while the market is open and we are
    /// outside the flatten window. This is the single gate strategies pass
    /// through.
    /// </summary>
    public bool CanOpenNewPositions => IsOpen && !InFlattenWindow;

    public async Task RefreshAsync(CancellationToken ct)
    {
        if (_alwaysOpen)
        {
            // Crypto sessions roll at UTC midnight, firing OnNewSession once per calendar day.
            var day = DateOnly.FromDateTime(DateTime.UtcNow);
            if (day != SessionDate)
            {
                SessionDate = day;
                OnNewSession?.Invoke(day);
            }
            return;
        }

        try
        {
            var clock = await _client.GetClockAsync(ct).ConfigureAwait(false);
            _clock = clock;

            // The session is keyed by the date of the next close, so the whole open period through
            // to its close maps to one date.
            var session = DateOnly.FromDateTime(clock.NextCloseUtc);
            if (session != SessionDate)
            {
                SessionDate = session;
                OnNewSession?.Invoke(session);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed refresh keeps the previous clock, so the gates keep answering from the last
            // known state instead of flipping closed.
            Log.Warn($"clock refresh failed: {ex.Message}");
        }
    }

    public string Describe()
    {
        if (_alwaysOpen)
            return "24/7 session";

        if (_clock is null)
            return "clock unknown";

        if (!IsOpen)
            return $"closed, opens {_clock.NextOpenUtc:yyyy-MM-dd HH:mm}Z";

        // The hh specifier shows hours of the day part only, so a gap of a day or more prints
        // without its days.
        return $"open, closes in {TimeToClose:hh\\:mm\\:ss}" +
               (InFlattenWindow ? " (FLATTEN WINDOW)" : string.Empty);
    }

    private readonly AlpacaTradingClient _client;
    private readonly EngineOptions _options;
    private readonly bool _alwaysOpen;
    private AlpacaClock? _clock;
}
