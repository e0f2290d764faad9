using System.Buffers;
using System.Net.WebSockets;
using System.Text.Json;

namespace Selvedex.Alpaca.Streaming;

/// <summary>
/// One long-lived WebSocket channel: connect, receive in a loop, and reconnect with
/// exponential backoff when the server drops the socket.
/// <para>
/// This is the low-level layer. The stream classes subclass it; the authentication state
/// machine lives in those subclasses rather than here.
/// </para>
/// </summary>
public abstract class WebSocketChannel : IAsyncDisposable
{
    /// <summary>
    /// The receive buffer doubles from 64 KiB (64, 128, 256 KiB … 8 MiB). A message that fills 8
    /// MiB throws, faults the connection and triggers a reconnect.
    /// </summary>
    private const int InitialBufferSize = 64 * 1024;
    private const int MaxBufferSize = 8 * 1024 * 1024;

    private readonly SemaphoreSlim _sendGate = new(1, 1);

    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private int _consecutiveFailures;
    private int _rejections;
    private volatile string? _rejection;

    /// <summary>Called once each time the underlying socket opens, before the receive loop starts.</summary>
    protected abstract ValueTask OnOpenAsync(CancellationToken ct);

    /// <summary>Called for each complete (reassembled) message. Text frames decode as UTF-8.</summary>
    protected abstract void OnMessage(ReadOnlySpan<byte> payload, bool isText);

    protected WebSocketChannel(Uri uri, string name)
    {
        Name = name;
        Uri = uri;
    }

    public string Name { get; }
    public Uri Uri { get; }
    public ChannelState State { get; private set; }
    public bool IsLive => State == ChannelState.Live;
    public int ConnectCount { get; private set; }
    public DateTime LastMessageUtc { get; private set; }

    /// <summary>Connection lifecycle diagnostics. <c>ex</c> is the failure, or null for informational lines.</summary>
    public Action<string, Exception?>? OnLog { get; set; }

    /// <summary>Invoked on the channel's own task when <see cref="IsLive"/> changes.</summary>
    public Action<bool>? OnLiveChanged { get; set; }

    /// <summary>The reason the server last refused the connection, or null.</summary>
    public string? RejectionReason => _rejection;

    /// <summary>Starts the channel. Idempotent; the task returns immediately.</summary>
    public Task StartAsync(CancellationToken ct)
    {
        // A second call while the loop exists returns without starting another loop. StopAsync
        // clears _loop, so the channel can be started again.
        if (_loop is not null)
        {
            return Task.CompletedTask;
        }

        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // CancellationToken.None lets the task always start. RunAsync watches the linked token
        // itself.
        _loop = Task.Run(() => RunAsync(_cts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <summary>Stops the channel and waits for the loop to exit.</summary>
    public async Task StopAsync()
    {
        if (_cts is { } cts)
        {
            await cts.CancelAsync().ConfigureAwait(false);
        }

        if (_loop is not null)
        {
            // Waits for RunAsync to exit, so the socket is already disposed when State becomes
            // Disconnected.
            try { await _loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
            _loop = null;
        }
        SetState(ChannelState.Disconnected);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                SetState(ChannelState.Connecting);
                _socket = new ClientWebSocket();
                // Keep-alive pings help keep idle connections from being dropped between order
                // events.
                _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                ConfigureSocket(_socket.Options);

                await _socket.ConnectAsync(Uri, ct).ConfigureAwait(false);
                OnLog?.Invoke($"[{Name}] socket open -> {Uri}", null);

                SetState(ChannelState.Authenticating);
                await OnOpenAsync(ct).ConfigureAwait(false);

                // Counted only after OnOpenAsync completes without throwing.
                ConnectCount++;

                await ReceiveLoopAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this channel's token ends the loop. Other cancellations
                // fall through and are treated as failures.
                break;
            }
            catch (Exception ex)
            {
                _consecutiveFailures++;
                SetState(ChannelState.Faulted);
                // While a refusal is recorded, the retry line below reports the reason instead.
                if (_rejection is null)
                {
                    OnLog?.Invoke($"[{Name}] connection failed ({_consecutiveFailures}): {ex.Message}", ex);
                }
            }
            finally
            {
                // Runs after a clean server close too, so every pass disposes its socket before
                // the delay.
                SetState(ChannelState.Disconnected);
                DisposeSocket();

                // A refused connection counts as a failure too, so that we do not reconnect
                // in a tight loop.
                if (_rejection is not null)
                {
                    // A refusal that also threw is counted twice in one pass, which pushes the
                    // backoff up faster.
                    _consecutiveFailures++;
                }
            }

            if (ct.IsCancellationRequested)
            {
                break;
            }

            // A clean server close leaves _consecutiveFailures unchanged, so a drop after Live
            // retries in about 1 s.
            var delay = BackoffDelay(_consecutiveFailures);
            var rejection = _rejection;
            if (rejection is not null)
            {
                OnLog?.Invoke($"[{Name}] rifiutato dal server ({_rejections}x): {rejection} — nuovo tentativo fra {delay.TotalSeconds:F0}s", null);
            }
            else
            {
                OnLog?.Invoke($"[{Name}] reconnecting in {delay.TotalSeconds:F1}s", null);
            }
            try
            {
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(InitialBufferSize);
        try
        {
            while (!ct.IsCancellationRequested && _socket is { State: WebSocketState.Open })
            {
                int offset = 0;
                ValueWebSocketReceiveResult result;

                // A message may span several frames; grow until we have all of it.
                do
                {
                    // The buffer grows only when the previous receive filled it exactly.
                    if (offset == buffer.Length)
                    {
                        if (buffer.Length >= MaxBufferSize)
                        {
                            throw new InvalidOperationException($"[{Name}] message exceeded {MaxBufferSize >> 20} MB.");
                        }
                        // Rent may return a larger array than asked. The next growth doubles from
                        // the actual length.
                        var bigger = ArrayPool<byte>.Shared.Rent(buffer.Length * 2);
                        Buffer.BlockCopy(buffer, 0, bigger, 0, offset);
                        ArrayPool<byte>.Shared.Return(buffer);
                        buffer = bigger;
                    }

                    result = await _socket.ReceiveAsync(buffer.AsMemory(offset), ct).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        OnLog?.Invoke($"[{Name}] server closed: {_socket.CloseStatus} {_socket.CloseStatusDescription}", null);
                        // Ends this connection. RunAsync then disposes the socket and reconnects
                        // after the backoff delay.
                        return;
                    }
                    offset += result.Count;
                }
                while (!result.EndOfMessage);

                LastMessageUtc = DateTime.UtcNow;
                try
                {
                    // The span is only valid during this call. The same buffer is overwritten by
                    // the next message.
                    OnMessage(buffer.AsSpan(0, offset), result.MessageType == WebSocketMessageType.Text);
                }
                catch (Exception ex)
                {
                    // A bad message must not kill the connection.
                    OnLog?.Invoke($"[{Name}] message handler threw: {ex.Message}", ex);
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    protected async ValueTask SendAsync(ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // Taken once into a local because DisposeSocket can clear the field from another thread
        // mid-call.
        var socket = _socket;
        if (socket is null || socket.State != WebSocketState.Open)
        {
            throw new InvalidOperationException($"[{Name}] cannot send: socket is {socket?.State.ToString() ?? "null"}.");
        }

        // ClientWebSocket permits one outstanding send at a time.
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(payload, WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>Hook for subclasses that need to set headers or TLS options before connecting.</summary>
    protected virtual void ConfigureSocket(ClientWebSocketOptions socketOptions) { }

    protected void SetState(ChannelState state)
    {
        // Repeating the same state raises no events and does not clear the refusal.
        if (State == state)
        {
            return;
        }
        var wasLive = State == ChannelState.Live;
        State = state;
        var isLive = state == ChannelState.Live;
        if (isLive)
        {
            // A completed handshake means the server accepted us: forget the refusal so that
            // a later transient drop does not inherit the backoff of an old one.
            Accept();
        }
        if (wasLive != isLive)
        {
            OnLiveChanged?.Invoke(isLive);
        }
    }

    protected void Log(string message, Exception? ex = null) => OnLog?.Invoke(message, ex);

    /// <summary>The text frame as JSON; null, and logged, when it does not parse.</summary>
    protected JsonDocument? ParseFrame(ReadOnlySpan<byte> payload)
    {
        try
        {
            var reader = new Utf8JsonReader(payload);
            return JsonDocument.ParseValue(ref reader);
        }
        catch (JsonException ex)
        {
            Log($"[{Name}] undecodable frame: {ex.Message}");
            return null;
        }
    }

    /// <param name="failures">
    /// Consecutive drops since the last *accepted* connection — not the total open count.
    /// </param>
    private TimeSpan BackoffDelay(int failures)
    {
        // Zero failures, such as after a clean close, gives 1 s plus jitter.
        if (failures <= 0)
        {
            return TimeSpan.FromSeconds(1);
        }

        // 2,4,8,16,32,60 — and never faster than the server's own auth window allows,
        // because a refusal means we are hammering a budget we have demonstrably tripped.
        var exponential = Math.Min(60.0, Math.Pow(2, Math.Min(failures, 6)));
        // While refused, the delay is at least 15 s (10 s × 1.5). For example, failures=1 gives
        // max(2, 15) = 15 s, then 0–1.5 s of jitter.
        if (_rejection is not null)
        {
            exponential = Math.Max(exponential, ServerAuthTimeout.TotalSeconds * 1.5);
        }
        // Random jitter keeps several channels from reconnecting at the same instant.
        return TimeSpan.FromSeconds(exponential + Random.Shared.NextDouble() * 1.5);
    }

    // How long after an open the server may still drop on us.
    private static readonly TimeSpan ServerAuthTimeout = TimeSpan.FromSeconds(10);

    private void DisposeSocket()
    {
        // The exchange ensures only one caller disposes a given socket, even when called
        // concurrently.
        var socket = Interlocked.Exchange(ref _socket, null);
        socket?.Dispose();
    }

    // ---- failure reporting ---------------------------------------------

    /// <summary>
    /// Records that the server refused the connection, so the log can say *why* instead of
    /// repeating "socket open" on every attempt.
    /// </summary>
    protected void Reject(string reason)
    {
        _rejection = reason;
        Interlocked.Increment(ref _rejections);
        try
        {
            // Abort makes the pending receive throw, which sends RunAsync through its failure path
            // and into backoff.
            _socket?.Abort();
        }
        catch (ObjectDisposedException) { }
    }

    private void Accept()
    {
        _rejection = null;
        Interlocked.Exchange(ref _rejections, 0);
        // Called when the channel goes Live, so a later drop starts again from the shortest
        // backoff.
        Interlocked.Exchange(ref _consecutiveFailures, 0);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // Disposed only after StopAsync has waited for the loop, so the loop never sees a disposed
        // token source.
        _cts?.Dispose();
        _sendGate.Dispose();
        DisposeSocket();
        GC.SuppressFinalize(this);
    }
}
