/*
 * Writes two append-only CSV journals for offline analysis of a run: one row per evaluated bar and
 * one row per order attempt. The constructor opens each file that the logging options name and
 * that can be opened. A file that cannot be opened stays absent, and its write method then does
 * nothing. Both write methods build each row in one shared StringBuilder under a single lock, so
 * calls from several threads produce whole lines that do not interleave. Writes are buffered and
 * flushed at most every five seconds as rows arrive, and after Dispose flushes and closes both
 * files, later writes are ignored.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Selvedex.Bot.Configuration;
using Selvedex.Bot.Logging;
using Selvedex.Core.Market;
using Selvedex.Core.Portfolio;
using Selvedex.Core.Strategies;

namespace Selvedex.Bot.Diagnostics;

/// <summary>
/// CSV journals for research:
///
/// <list type="bullet">
///   <item><description><c>decisions</c> — one row per closed bar per symbol: the bar itself,
///   every diagnostic the strategy exposed, the resulting signal and the position at the time.</description></item>
///   <item><description><c>executions</c> — one row per order attempt: side, quantity,
///   reference price, stops/targets, the risk verdict and the order outcome.</description></item>
/// </list>
///
/// <para>Both files are plain CSV with a header row and invariant decimals; an existing file is
/// appended to.</para>
/// </summary>
public sealed class AnalyticsLog : IDisposable
{
    /// <summary>
    /// Null when the file name is blank or the file could not be opened; every write path checks
    /// this first and returns early.
    /// </summary>
    private readonly StreamWriter? _decisions;
    private readonly StreamWriter? _executions;
    /// <summary>
    /// Guards the shared row buffer, both writers, the header state and the disposed flag.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Reused for every row of both journals, which works only because it is touched inside the
    /// gate.
    /// </summary>
    private readonly StringBuilder _row = new(512);
    private bool _decisionHeaderWritten;
    /// <summary>
    /// Metric column names fixed by the first decision row; every later row writes its metric
    /// values in this order.
    /// </summary>
    private string[] _metricNames = [];
    /// <summary>
    /// Starts at zero, so the first id handed out is 1.
    /// </summary>
    private long _nextId;
    /// <summary>
    /// Set at construction, so the first time-based flush happens no earlier than five seconds
    /// after the log is created.
    /// </summary>
    private DateTime _lastFlush = DateTime.UtcNow;
    private bool _disposed;

    public AnalyticsLog(LoggingOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var decisionPath = options.ResolvePath(options.DecisionLog);
        _decisions = Open(decisionPath);
        // Reports the path only when the file actually opened.
        DecisionPath = _decisions is null ? null : decisionPath;
        _executions = Open(options.ResolvePath(options.ExecutionLog));

        // A zero-length stream means a new or empty file, so the fixed execution header is written
        // now. The decision header waits for the first row, because its metric columns are not
        // known yet.
        if (_executions is not null && _executions.BaseStream.Length == 0)
        {
            _executions.WriteLine("timestampUtc,decisionId,symbol,side,phase,approved,riskReason,riskDetail,quantity,"
                + "referencePrice,stopPrice,targetPrice,notional,equity,buyingPower,grossExposure,openPositions,"
                + "orderId,error,latencyMs");
        }
    }

    public bool IsEnabled => _decisions is not null || _executions is not null;

    public string? DecisionPath { get; private init; }

    /// <summary>
    /// Interlocked, so callers on different threads get distinct ids that tie a decision row to the
    /// execution rows carrying the same id.
    /// </summary>
    public long NextDecisionId() => Interlocked.Increment(ref _nextId);

    /// <summary>
    /// One row per evaluated bar per symbol. The metric columns are fixed at first write: every
    /// strategy exposes its metrics once (<see cref="IStrategy.Diagnostics"/>), so the columns
    /// line up across the whole run and the file stays rectangular.
    /// </summary>
    public void Decision(
        long decisionId,
        string symbol,
        in Bar bar,
        IStrategy strategy,
        in PositionView position,
        in Signal signal,
        in Quote quote,
        double quoteAgeSeconds,
        double equity,
        bool sessionOpen,
        bool halted)
    {
        if (_decisions is null)
        {
            return;
        }

        // Read outside the lock; only the values matched by name below are written.
        var metrics = strategy.Diagnostics;

        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            // The first decision row also fixes the metric column set from this strategy's
            // diagnostics.
            if (!_decisionHeaderWritten)
            {
                WriteDecisionHeader(metrics);
            }

            _row.Clear();
            Add(bar.TimeUtc.ToString("O", CultureInfo.InvariantCulture));
            Add(decisionId);
            Add(symbol);
            Add(strategy.Name);
            Add(strategy.IsReady ? 1 : 0);

            Add(bar.Open);
            Add(bar.High);
            Add(bar.Low);
            Add(bar.Close);
            Add(bar.Volume);
            Add(bar.TakerBuyVolume);
            Add(bar.Delta);
            Add(bar.TradeCount);

            // Each header column is looked up by exact, case-sensitive name. A metric this
            // strategy lacks, or a non-finite value, is written as 0, and metrics not in the
            // header are dropped, so the row width never changes.
            foreach (var name in _metricNames)
            {
                double value = 0;
                foreach (var metric in metrics)
                {
                    if (metric.Name == name)
                    {
                        value = double.IsFinite(metric.Value) ? metric.Value : 0;
                        break;
                    }
                }

                Add(value);
            }

            Add(position.Quantity);
            Add(position.AverageEntryPrice);
            Add(position.UnrealizedPnl);
            Add(position.BarsHeld);
            Add(position.StopPrice);
            Add(position.TargetPrice);

            Add(signal.Kind.ToString());
            Add(signal.Strength);
            Add(signal.StopPrice);
            Add(signal.TargetPrice);

            // An invalid quote yields zeros rather than whatever its fields hold.
            Add(quote.IsValid ? quote.BidPrice : 0);
            Add(quote.IsValid ? quote.AskPrice : 0);
            Add(quote.IsValid ? quote.RelativeSpread : 0);
            Add(quoteAgeSeconds);

            Add(equity);
            Add(sessionOpen ? 1 : 0);
            Add(halted ? 1 : 0);

            // The reason goes last so the row ends without a trailing comma; it is quoted when it
            // contains a comma, quote or newline.
            Add(signal.Reason, last: true);

            _decisions.WriteLine(_row);
            MaybeFlush();
        }
    }

    /// <summary>
    /// One row per order attempt: the risk verdict plus, when the order was sent, its outcome.
    /// </summary>
    public void Execution(
        long decisionId,
        string symbol,
        Side side,
        string phase,
        bool approved,
        string riskReason,
        string riskDetail,
        double quantity,
        double referencePrice,
        double stopPrice,
        double targetPrice,
        double equity,
        double buyingPower,
        double grossExposure,
        int openPositions,
        string? orderId,
        string? error,
        double latencyMs)
    {
        if (_executions is null)
        {
            return;
        }

        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _row.Clear();
            // Execution rows carry the wall-clock write time, whereas decision rows carry the
            // bar's own timestamp.
            Add(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            Add(decisionId);
            Add(symbol);
            Add(side.ToString());
            Add(phase);
            Add(approved ? 1 : 0);
            Add(riskReason);
            Add(riskDetail);
            Add(quantity);
            Add(referencePrice);
            Add(stopPrice);
            Add(targetPrice);
            // Notional is derived here: 10 units at a reference price of 25.5 gives 255.
            Add(quantity * referencePrice);
            Add(equity);
            Add(buyingPower);
            Add(grossExposure);
            Add(openPositions);
            Add(orderId ?? string.Empty);
            Add(error ?? string.Empty);
            Add(latencyMs, last: true);

            _executions.WriteLine(_row);
            MaybeFlush();
        }
    }

    private void WriteDecisionHeader(IReadOnlyList<StrategyMetric> metrics)
    {
        var names = new string[metrics.Count];
        for (var i = 0; i < metrics.Count; i++)
        {
            names[i] = metrics[i].Name;
        }

        _metricNames = names;
        _decisionHeaderWritten = true;

        // The metric names are still captured above, so rows appended to an existing file follow
        // the current strategy's metric order.
        if (_decisions!.BaseStream.Length > 0)
        {
            // Appending to an existing file: its header is already there.
            return;
        }

        var sb = new StringBuilder(400);
        sb.Append("barTimeUtc,decisionId,symbol,strategy,ready,")
          .Append("open,high,low,close,volume,takerBuyVolume,delta,trades,");

        foreach (var name in names)
        {
            sb.Append(name).Append(',');
        }

        sb.Append("positionQty,positionEntry,positionPnl,barsHeld,positionStop,positionTarget,")
          .Append("signal,signalStrength,signalStop,signalTarget,")
          .Append("bid,ask,spreadPct,quoteAgeSec,equity,sessionOpen,halted,reason");

        _decisions.WriteLine(sb.ToString());
    }

    /// <summary>
    /// Non-finite values leave the cell empty. Finite ones use G10, so 1234.56789012345 is written
    /// as 1234.56789.
    /// </summary>
    private void Add(double value, bool last = false)
    {
        if (double.IsFinite(value))
        {
            _row.Append(value.ToString("G10", CultureInfo.InvariantCulture));
        }

        if (!last)
        {
            _row.Append(',');
        }
    }

    /// <summary>
    /// Also receives int arguments such as the 0/1 flags, because int converts to long ahead of
    /// double in overload resolution.
    /// </summary>
    private void Add(long value, bool last = false)
    {
        _row.Append(value.ToString(CultureInfo.InvariantCulture));
        if (!last)
        {
            _row.Append(',');
        }
    }

    /// <summary>Quotes the value when it would break the row (commas, quotes, newlines).</summary>
    private void Add(string? value, bool last = false)
    {
        if (!string.IsNullOrEmpty(value))
        {
            // A quoted value has each embedded quote doubled, so a"b is written as "a""b".
            if (value.AsSpan().IndexOfAny(',', '"', '\n') >= 0)
            {
                _row.Append('"').Append(value.Replace("\"", "\"\"", StringComparison.Ordinal)).Append('"');
            }
            else
            {
                _row.Append(value);
            }
        }

        if (!last)
        {
            _row.Append(',');
        }
    }

    /// <summary>
    /// Flushing is triggered only by writes, so rows written just before a quiet spell stay
    /// buffered until the next write, Flush or Dispose.
    /// </summary>
    private void MaybeFlush()
    {
        if (DateTime.UtcNow - _lastFlush < TimeSpan.FromSeconds(5))
        {
            return;
        }

        _lastFlush = DateTime.UtcNow;
        Flush();
    }

    /// <summary>
    /// Takes the gate itself, so it can be called from outside the write paths; an IOException is
    /// logged as a warning instead of propagating.
    /// </summary>
    public void Flush()
    {
        using (_gate.EnterScope())
        {
            try
            {
                _decisions?.Flush();
                _executions?.Flush();
            }
            catch (IOException ex)
            {
                Log.Warn("analytics flush failed: " + ex.Message);
            }
        }
    }

    private static StreamWriter? Open(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            // Creates the parent directory first, because the FileStream constructor does not.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // Append mode positions at the end of any existing file, and FileShare.ReadWrite lets
            // other processes read the file while it is being written.
            var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 16 * 1024);
            // Buffered; rows are flushed every few seconds by MaybeFlush rather than one by one.
            return new StreamWriter(stream, Encoding.UTF8) { AutoFlush = false };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors disable the journal; any other exception escapes the
            // constructor.
            Log.Warn($"cannot open analytics file {path}: {ex.Message}");
            return null;
        }
    }

    public void Dispose()
    {
        using (_gate.EnterScope())
        {
            // Set first, so any Decision or Execution that acquires the gate afterwards returns
            // without touching the closed writers.
            _disposed = true;
            try
            {
                _decisions?.Flush();
                _executions?.Flush();
            }
            catch (IOException)
            {
                // best-effort on the way out
            }

            _decisions?.Dispose();
            _executions?.Dispose();
        }
    }
}
