/*
 * Refreshes market context from a caller's periodic Tick. When the long interval has passed, or
 * force is set, and no refresh is running, Tick starts the provider's RefreshAsync on the thread
 * pool. Otherwise, once the short interval has passed, it calls RefreshSentiment on the caller's
 * thread. Starting a full refresh also resets the sentiment clock. Failures on both paths are
 * logged as warnings, not thrown.
 */
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

/// <summary>Il contesto (calendario, notizie) si rinfresca a intervalli senza bloccare chi chiama:
/// la rete del provider è un task a parte, e il sentiment viene ricalcolato sul posto a un
/// intervallo più breve.</summary>
public sealed class ContextRefresher
{
    private readonly IContextProvider _provider;
    private readonly TimeSpan _interval;
    private readonly TimeSpan _sentimentInterval;
    private Task? _running;
    /// <summary>
    /// Both clocks start at DateTime.MinValue, so the first Tick starts a full refresh.
    /// </summary>
    private DateTime _lastStartUtc, _lastSentimentUtc;

    public ContextRefresher(IContextProvider provider, TimeSpan interval, TimeSpan sentimentInterval)
    {
        _provider = provider;
        _interval = interval;
        _sentimentInterval = sentimentInterval;
    }

    /// <summary>
    /// Defaults to a full refresh every ten minutes and sentiment every minute.
    /// </summary>
    public ContextRefresher(IContextProvider provider)
        : this(provider, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(1))
    {
    }

    /// <summary>Un aggiornamento è in corso.</summary>
    public bool IsRunning => _running is { IsCompleted: false };

    /// <summary>Il task in corso, o uno già concluso: awaitabile in ogni caso.</summary>
    public Task Completion => _running ?? Task.CompletedTask;

    /// <summary>
    /// Counts the full refreshes Tick has launched.
    /// </summary>
    public int Started { get; private set; }

    /// <summary>Il rinfresco di mercato se è scaduto e non ce n'è già uno in corso (e in tal caso
    /// riparte anche il conto del sentiment); altrimenti il sentiment, se è scaduto il suo intervallo.
    /// <paramref name="force"/> fa partire il rinfresco subito se non ce n'è uno in corso.</summary>
    public void Tick(DateTime nowUtc, CancellationToken ct, bool force = false)
    {
        // A running task blocks even force. For example, with a last start at 10:00, a tick at
        // 10:10 starts again only if the earlier task has finished.
        if (!IsRunning && (force || nowUtc - _lastStartUtc >= _interval))
        {
            _lastStartUtc = nowUtc;
            _lastSentimentUtc = nowUtc;
            Started++;
            // Task.Run keeps even the synchronous start of RefreshAsync off the caller's thread.
            _running = Task.Run(() => RunAsync(nowUtc, ct));
            // Returning here skips the sentiment step for this tick.
            return;
        }
        if (nowUtc - _lastSentimentUtc >= _sentimentInterval)
        {
            _lastSentimentUtc = nowUtc;
            try
            {
                _provider.RefreshSentiment(nowUtc);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                Log.Warn("sentiment non ricalcolato: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Cancellation by the caller's token ends the task quietly, with no warning, so awaiting Completion does not surface
    /// it.
    /// </summary>
    private async Task RunAsync(DateTime nowUtc, CancellationToken ct)
    {
        try
        {
            await _provider.RefreshAsync(nowUtc, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Warn("contesto (calendario/notizie) non aggiornato: " + ex.Message);
        }
    }
}
