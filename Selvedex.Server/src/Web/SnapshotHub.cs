/*
 * Builds the live status JSON at most once per build under one lock and fans the same Frame out to
 * every subscribed window, using one-slot channels per subscriber. LoopAsync calls Publish on each
 * PeriodicTimer tick and skips ticks while nobody is subscribed; endpoints may call Publish or
 * Current between ticks. Subscribe registers and seeds a channel, and Subscription.Dispose removes
 * it. DisposeAsync cancels the loop, completes every channel so readers end, then awaits the loop.
 * Counters for frames built and sent, and for the last frame size, use Interlocked.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Selvedex.Engine.Logging;

namespace Selvedex.Server.Web;

/// <summary>
/// Un aggiornamento a tutte le finestre aperte: al posto di un ciclo per finestra che costruisce
/// lo snapshot ogni secondo, un unico ciclo costruisce lo snapshot vivo una volta per tick e lo
/// distribuisce — già avvolto nell'evento SSE, e con il solo JSON a disposizione dei WebSocket.
/// </summary>
public sealed class SnapshotHub : IAsyncDisposable
{
    // I byte dell'evento prima del JSON: preallocati e copiati, niente concatenazione per frame.
    private static readonly byte[] Prefix = "event: snapshot\ndata: "u8.ToArray();
    // La fine dell'evento SSE ("\n\n").
    private static readonly byte[] Suffix = "\n\n"u8.ToArray();
    // La riga di retry: il browser riprova dopo tre secondi se la linea cade.
    public static readonly byte[] RetryLine = "retry: 3000\n\n"u8.ToArray();

    private readonly Func<long, DateTime, byte[]> _build;
    private readonly TimeSpan _period;
    private readonly TimeSpan _fresh;
    private readonly Lock _buildGate = new();
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Keyed by an id from _nextId, so removal by id stays exact even when windows close out of
    /// order.
    /// </summary>
    private readonly ConcurrentDictionary<long, Channel<Frame>> _subscribers = [];

    private Task? _loop;
    private Frame? _latest;
    /// <summary>
    /// _frames is the sequence counter and changes only under _buildGate. _builds counts the same
    /// events but is read without the lock.
    /// </summary>
    private long _frames;
    private long _nextId;
    private long _builds;
    private long _sent;
    private long _lastBytes;

    /// <param name="build">Il costruttore del JSON per un frame: il numero di sequenza e l'istante UTC.</param>
    /// <param name="period">Il passo del tick (un secondo per default).</param>
    /// <param name="fresh">Entro quanto un'iscrizione si accontenta dell'ultimo frame già costruito (default: il passo).</param>
    public SnapshotHub(Func<long, DateTime, byte[]> build, TimeSpan? period = null, TimeSpan? fresh = null)
    {
        _build = build ?? throw new ArgumentNullException(nameof(build));
        _period = period ?? TimeSpan.FromSeconds(1);
        // fresh defaults to the period. With a one-second tick, a new subscriber reuses a frame
        // that is less than a second old.
        _fresh = fresh ?? _period;
    }

    /// <summary>Il numero di finestre attualmente iscritte.</summary>
    public int Subscribers => _subscribers.Count;
    /// <summary>I frame costruiti da quando il ciclo è partito.</summary>
    public long FramesBuilt => Interlocked.Read(ref _builds);
    /// <summary>I frame <em>inviati</em> alle finestre: con N finestre il rapporto con i costruiti dice quanto si è risparmiato.</summary>
    public long FramesSent => Interlocked.Read(ref _sent);
    /// <summary>La grandezza dell'ultimo frame, in byte.</summary>
    public long LastFrameBytes => Interlocked.Read(ref _lastBytes);

    /// <summary>L'ultimo frame costruito (<c>null</c> prima del primo).</summary>
    public Frame? Latest => Volatile.Read(ref _latest);

    /// <summary>Il segnale d'arresto del ciclo.</summary>
    public CancellationToken Stopping => _stopping.Token;

    /// <summary>
    /// Avvia il ciclo: un tick ogni <see cref="_period"/>. Una seconda chiamata non ne avvia un altro.
    /// </summary>
    public void Start()
    {
        lock (_buildGate)
        {
            // The lock plus ??= makes repeated or concurrent Start calls share one loop task.
            _loop ??= Task.Run(LoopAsync);
        }
    }

    private async Task LoopAsync()
    {
        using var timer = new PeriodicTimer(_period);
        try
        {
            // Cancelling _stopping ends the wait with OperationCanceledException, which is caught
            // below as normal shutdown.
            while (await timer.WaitForNextTickAsync(_stopping.Token).ConfigureAwait(false))
            {
                // con nessuno in ascolto non si costruisce nulla
                if (_subscribers.IsEmpty)
                {
                    continue;
                }
                try
                {
                    // Any failure except OutOfMemoryException is logged, and the loop waits for
                    // the next tick, so one failed build does not stop updates.
                    Publish();
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    Log.Warn("tick dell'interfaccia non costruito: " + ex.Message);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // fine
        }
    }

    /// <summary>
    /// Costruisce un frame e lo distribuisce a tutte le finestre iscritte. Si può chiamare anche
    /// fuori dal tick — è quello che fanno gli endpoint one-shot, così un comando si riflette
    /// subito invece di aspettare il prossimo secondo.
    /// </summary>
    public Frame Publish()
    {
        lock (_buildGate)
        {
            var utc = DateTime.UtcNow; // un istante solo per il frame
            var seq = ++_frames;
            // Building inside the lock keeps sequence numbers and _latest in step: a frame with
            // seq 5 is never replaced by seq 4.
            var json = _build(seq, utc);
            // The SSE bytes are prefix, then JSON, then suffix. With a 100-byte JSON and the
            // 22-byte prefix, the array is 124 bytes and JsonOffset is 22.
            var sse = new byte[Prefix.Length + json.Length + Suffix.Length];
            Prefix.CopyTo(sse, 0);
            json.CopyTo(sse, Prefix.Length);
            Suffix.CopyTo(sse, Prefix.Length + json.Length);
            var frame = new Frame(seq, utc, sse, Prefix.Length, json.Length);

            Volatile.Write(ref _latest, frame);
            Interlocked.Increment(ref _builds);
            Interlocked.Exchange(ref _lastBytes, sse.Length);

            // scrittura non bloccante per canale, con politica di scarto "il più vecchio"
            foreach (var channel in _subscribers.Values)
            {
                // TryWrite on a one-slot DropOldest channel accepts unless the channel is
                // completed, replacing any unread frame. A slow window therefore misses frames but
                // never blocks the build.
                channel.Writer.TryWrite(frame);
            }
            return frame;
        }
    }

    /// <summary>
    /// Il frame da servire a un'iscrizione: l'ultimo se è abbastanza fresco (lo scenario comune:
    /// più finestre che guardano lo stesso stato), altrimenti uno costruito al volo.
    /// </summary>
    public Frame Current(TimeSpan maxAge)
    {
        var latest = Latest;
        // Example: with maxAge of one second, a frame 0.6 s old is reused, while one 1.2 s old
        // triggers a new Publish that also reaches every subscriber.
        return latest is not null && DateTime.UtcNow - latest.Utc < maxAge ? latest : Publish();
    }

    /// <summary>Apre un'iscrizione: il canale tiene un solo frame, così una finestra lenta non può
    /// tenere memoria illimitata (politica di scarto il più vecchio, mai blocco del produttore).</summary>
    public Subscription Subscribe()
    {
        var channel = Channel.CreateBounded<Frame>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        });
        var id = Interlocked.Increment(ref _nextId);
        var latest = Latest; // il frame più recente, se è fresco: niente attesa del primo tick
        var fresh = latest is not null && DateTime.UtcNow - latest.Utc < _fresh;
        if (fresh)
        {
            // The seed is written before registration, so Publish cannot see this channel yet. If
            // a tick lands right after registration, DropOldest swaps the seed for the newer
            // frame.
            channel.Writer.TryWrite(latest!);
        }
        // Registration must come before the Publish below, or the new channel would miss the frame
        // built for it.
        _subscribers[id] = channel;
        if (!fresh)
        {
            // altrimenti il primo frame si costruisce subito, senza aspettare il tick
            try
            {
                Publish();
            }
            catch
            {
                // If the build throws, the half-opened subscription is removed and its channel
                // completed before the exception propagates.
                Unsubscribe(id);
                throw;
            }
        }
        return new Subscription(this, id, channel.Reader);
    }

    private void Unsubscribe(long id)
    {
        // TryRemove makes a second Dispose, or a Dispose after DisposeAsync, do nothing.
        if (_subscribers.TryRemove(id, out var channel))
        {
            // Completing the writer lets the reader finish after draining any frame still queued.
            channel.Writer.TryComplete();
        }
    }

    /// <summary>Conta un frame inviato a una finestra.</summary>
    public void CountSent() => Interlocked.Increment(ref _sent);

    /// <summary>Ferma il ciclo, spegne i canali e attende che il ciclo finisca.</summary>
    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the timer wait, so the loop starts no further ticks.
        await _stopping.CancelAsync().ConfigureAwait(false);
        foreach (var id in _subscribers.Keys)
        {
            Unsubscribe(id);
        }
        Task? loop;
        lock (_buildGate)
        {
            // _loop is read under the same lock that Start uses, so a concurrent Start is either
            // fully seen or not yet begun.
            loop = _loop;
        }
        if (loop is not null)
        {
            await loop.ConfigureAwait(false);
        }
    }

    /// <summary>Un frame costruito: il contenuto JSON dello snapshot, preavvolto nell'evento SSE.</summary>
    public sealed record Frame(long Seq, DateTime Utc, byte[] Sse, int JsonOffset, int JsonLength)
    {
        /// <summary>Il solo JSON (senza l'involucro SSE): per i frame WebSocket e per le misure di peso.</summary>
        public ReadOnlyMemory<byte> Json => Sse.AsMemory(JsonOffset, JsonLength);
    }

    /// <summary>Un'iscrizione aperta; liberarla spegne il canale e toglie la finestra dal conto.</summary>
    public sealed class Subscription : IDisposable
    {
        private readonly SnapshotHub _hub;
        private readonly long _id;

        public Subscription(SnapshotHub hub, long id, ChannelReader<Frame> reader)
        {
            _hub = hub;
            _id = id;
            Reader = reader;
        }
        public ChannelReader<Frame> Reader { get; }

        /// <summary>
        /// Besides hub disposal and a failed Subscribe, this is how a window's channel leaves the
        /// subscriber set.
        /// </summary>
        public void Dispose() => _hub.Unsubscribe(_id);
    }
}
