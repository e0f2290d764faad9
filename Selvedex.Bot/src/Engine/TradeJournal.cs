using System;
using System.Buffers;
using System.IO;
using System.Text.Json;
using System.Threading;
using Selvedex.Core.Market;

namespace Selvedex.Bot.Engine;

/// <summary>
/// JSON-lines journal of every order the engine submits and every fill it sees.
/// </summary>
/// <remarks>
/// This is the forward record. It complements the broker's activity endpoint,
/// which can tell you what filled but not why, and it survives the broker's
/// own history retention running out.
/// </remarks>
public sealed class TradeJournal : IDisposable
{
    /// <summary>
    /// The constructor returns early, leaving _stream null, which every method checks.
    /// </summary>
    public TradeJournal(string path)
    {
        // An empty path disables journaling without turning any of the call
        // sites below into null checks.
        if (string.IsNullOrWhiteSpace(path))
            return;

        var full = Path.GetFullPath(path);
        // Creates the folder if missing; GetFullPath guarantees a directory part for a file path.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);

        // JSON-lines rather than CSV, deliberately. The keys are written once
        // per line this way and every column is optional, so a line that gains
        // a field later no longer silently shifts every column after it the
        // way a fixed positional row would.
        _stream = new FileStream(
            full,
            FileMode.Append,
            FileAccess.Write,
            FileShare.ReadWrite,
            bufferSize: 4096);
    }

    public bool IsEnabled => _stream is not null;

    public void Record(
        string @event,
        string symbol,
        Side side,
        double quantity,
        double price,
        string reason,
        string? orderId = null,
        double? stopPrice = null,
        double? targetPrice = null,
        double? equity = null,
        double? realizedPnl = null)
    {
        if (_stream is null)
            return;

        // Each line is built off-lock so the lock only covers the write to disk.
        var buffer = new ArrayBufferWriter<byte>(320);
        using (var json = new Utf8JsonWriter(buffer))
        {
            json.WriteStartObject();
            json.WriteString("ts", DateTime.UtcNow.ToString("O"));
            json.WriteString("event", @event);
            json.WriteString("symbol", symbol);
            // Any side value other than Buy or Sell is written as "none".
            json.WriteString("side", side == Side.Buy ? "buy" : side == Side.Sell ? "sell" : "none");
            json.WriteNumber("qty", Round(quantity));
            json.WriteNumber("price", Round(price));

            // NaN stop or target means none set, so the key is left out rather than written as
            // zero.
            if (stopPrice is { } stop && !double.IsNaN(stop))
                json.WriteNumber("stop", Round(stop));

            if (targetPrice is { } target && !double.IsNaN(target))
                json.WriteNumber("target", Round(target));

            if (equity is { } eq)
                json.WriteNumber("equity", Round(eq));

            if (realizedPnl is { } pnl)
                json.WriteNumber("realizedPnl", Round(pnl));

            if (!string.IsNullOrEmpty(orderId))
                json.WriteString("orderId", orderId);

            json.WriteString("reason", reason);
            json.WriteEndObject();
        }

        // The lock keeps lines from concurrent callers from interleaving within the file.
        lock (_gate)
        {
            if (_disposed)
                return;

            _stream.Write(buffer.WrittenSpan);
            _stream.WriteByte((byte)'\n');

            // Every record reaches the file the moment it is written. The
            // journal is the last thing that has to answer "what did it do"
            // after something has gone wrong, and a record that is only in a
            // buffer cannot do that. Trades are rare enough that flushing here
            // costs nothing measurable.
            _stream.Flush();
        }
    }

    /// <summary>
    /// Full double precision is noise in this file: prices arrive as doubles
    /// off the wire and nothing downstream needs more than a cent or so of
    /// resolution on a money figure.
    /// </summary>
    private static double Round(double value) =>
        double.IsNaN(value) || double.IsInfinity(value) ? 0 : Math.Round(value, 6);

    public void Dispose()
    {
        // Taken under the lock so a Record already writing finishes before the stream closes.
        lock (_gate)
        {
            _disposed = true;
            _stream?.Dispose();
        }
    }

    private readonly FileStream? _stream;
    private readonly Lock _gate = new();
    private bool _disposed;
}
