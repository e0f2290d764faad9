using System.Globalization;

using Selvedex.Core.Market;

namespace Selvedex.Core.Backtest;

/// <summary>Loads historical 1-minute bars from a CSV file.</summary>
public static class CsvBarSource
{
    /// <summary>
    /// Integer times at or above this value are read as Unix milliseconds, below it as Unix
    /// seconds.
    /// </summary>
    private const long MillisecondThreshold = 100_000_000_000L;
    /// <summary>
    /// The first header cell matching any of these names becomes the time column, and later matches
    /// are ignored.
    /// </summary>
    private static readonly string[] TimeNames = ["timestamp", "time", "open_time", "opentime", "date", "datetime"];

    /// <summary>Reads a file into bars, streaming it rather than slurping it.</summary>
    public static IReadOnlyList<Bar> Load(string path, CancellationToken ct = default)
    {
        // The capacity guess assumes about 60 bytes per row, plus 16 spare, clamped so the cast to
        // int cannot overflow. A 6,000,000-byte file starts at 100,016 slots.
        var bars = new List<Bar>((int)Math.Min(int.MaxValue, Measure(path) / 60) + 16);

        // Read checks the path again, so Measure above is what throws on a missing file before any
        // allocation.
        foreach (var bar in Read(path, ct))
            bars.Add(bar);

        // A file with a valid header but no parsable rows is treated as an error, not as an empty
        // result.
        if (bars.Count == 0)
            throw new InvalidDataException("The CSV contained no parsable rows.");

        // A sorted feed passes through without a sort.
        for (var i = 1; i < bars.Count; i++)
            if (bars[i].TimeUtc < bars[i - 1].TimeUtc)
            {
                // The sort runs at most once, on the first out-of-order pair found. Rows with
                // equal times keep no guaranteed order.
                bars.Sort(static (a, b) => a.TimeUtc.CompareTo(b.TimeUtc));
                break;
            }

        return bars;
    }

    /// <summary>Reads and aggregates in one pass.</summary>
    /// <remarks>
    /// Each bucket keeps running totals (see <see cref="Aggregate"/>), so the full-resolution list is never
    /// materialised.
    /// </remarks>
    public static IReadOnlyList<Bar> LoadAggregated(string path, TimeSpan bucket, CancellationToken ct = default)
    {
        // A zero or negative width would make the modulo below divide by zero or give meaningless
        // bucket keys.
        if (bucket <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(bucket), bucket, "The bar width must be positive.");

        var width = bucket.Ticks;
        var groups = new Dictionary<DateTime, Aggregate>();

        foreach (var bar in Read(path, ct))
        {
            // The key floors the time to a multiple of the width counted from DateTime.MinValue.
            // With a 5-minute width, 10:07:30 maps to 10:05:00.
            var key = new DateTime(bar.TimeUtc.Ticks - bar.TimeUtc.Ticks % width, DateTimeKind.Utc);
            // The slot is added or found with one hash lookup, and the struct is updated in place
            // through the ref. No call may touch the dictionary while the ref is live.
            ref var group = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrAddDefault(groups, key, out var exists);

            // A new slot holds a default Aggregate, so it must be seeded by Start, not Add, or its
            // low and open would start at zero.
            if (exists)
                group.Add(in bar);
            else
                group = Aggregate.Start(in bar);
        }

        if (groups.Count == 0)
            throw new InvalidDataException("The CSV contained no parsable rows.");

        var bars = new List<Bar>(groups.Count);

        foreach (var pair in groups)
            bars.Add(pair.Value.ToBar(pair.Key));

        // Dictionary enumeration order is not chronological, so this sort is always needed.
        bars.Sort(static (a, b) => a.TimeUtc.CompareTo(b.TimeUtc));
        return bars;
    }

    /// <summary>Checks that the file exists and returns its length.</summary>
    private static long Measure(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        if (!File.Exists(path))
            throw new FileNotFoundException($"CSV not found: {path}", path);

        return new FileInfo(path).Length;
    }

    /// <summary>Streams parsed rows one at a time. Nothing is buffered beyond the current line.</summary>
    private static IEnumerable<Bar> Read(string path, CancellationToken ct)
    {
        // The file is checked before the reader opens, so missing files fail with
        // FileNotFoundException.
        Measure(path);

        using var stream = new StreamReader(path);
        var header = stream.ReadLine() ?? throw new InvalidDataException("The CSV is empty.");
        var layout = Layout.Detect(header);
        // Starts at 1 to count the header, so the cancellation stride counts every line read.
        var rows = 1;
        string? line;

        while ((line = stream.ReadLine()) is not null)
        {
            // Cancellation is checked every 65536 rows rather than every row.
            if ((++rows & 0xFFFF) == 0)
                ct.ThrowIfCancellationRequested();

            // Blank lines are skipped and never reach TryParse. Other unparsable lines are dropped
            // silently by TryParse.
            if (line.Length == 0)
                continue;

            if (layout.TryParse(line, out var bar))
                yield return bar;
        }
    }

    /// <summary>Splits a line on , or ; into ranges, without allocating per-cell strings.</summary>
    private static IEnumerable<Range> Split(string line)
    {
        var start = 0;

        for (var i = 0; i < line.Length; i++)
            if (line[i] is ',' or ';')
            {
                // Quotes are not honoured, so a quoted cell containing a comma or semicolon splits
                // into two cells.
                yield return start..i;
                start = i + 1;
            }

        // The final cell is always yielded, so an empty line still gives one empty range and a
        // trailing separator gives an empty last cell.
        yield return start..line.Length;
    }

    /// <summary>
    /// Running totals for one aggregation bucket.
    /// </summary>
    /// <remarks>
    /// Volume, taker-buy volume, trade count and notional are summed over the bucket; VWAP is the notional divided
    /// by the volume when the bucket is closed.
    /// </remarks>
    private struct Aggregate
    {
        private double _open, _high, _low, _close, _volume, _takerBuy, _notional;
        private int _trades;
        /// <summary>
        /// Open and close follow these bar times, so bars that arrive out of order within a bucket
        /// still give the right open and close.
        /// </summary>
        private long _firstTicks, _lastTicks; // the stored instants, not the bucket key -- see Add

        /// <summary>Opens a bucket seeded from its first bar.</summary>
        public static Aggregate Start(in Bar bar) => new()
        {
            _open = bar.Open, _high = bar.High, _low = bar.Low, _close = bar.Close, _volume = bar.Volume,
            _takerBuy = bar.TakerBuyVolume, _notional = Typical(in bar) * bar.Volume,
            _trades = bar.TradeCount,
            _firstTicks = bar.TimeUtc.Ticks, _lastTicks = bar.TimeUtc.Ticks
        };

        /// <summary>Folds in every bar after the first.</summary>
        /// <remarks>
        /// Open is taken from the earliest bar and close from the latest, judged by the bars' own times, so the
        /// order in which bars arrive does not decide them.
        /// </remarks>
        public void Add(in Bar bar)
        {
            if (bar.High > _high) _high = bar.High;
            if (bar.Low < _low) _low = bar.Low;

            var ticks = bar.TimeUtc.Ticks;

            // On equal times the first bar seen keeps both open and close, because the comparisons
            // are strict.
            if (ticks > _lastTicks)
            {
                _close = bar.Close;
                _lastTicks = ticks;
            }

            if (ticks < _firstTicks)
            {
                _open = bar.Open;
                _firstTicks = ticks;
            }

            _volume += bar.Volume;
            _takerBuy += bar.TakerBuyVolume;
            _notional += Typical(in bar) * bar.Volume;
            _trades += bar.TradeCount;
        }

        /// <summary>Closes the bucket into a bar stamped at its key, which is the left edge of the bucket.</summary>
        public readonly Bar ToBar(DateTime time) => new(time,
            _open, _high, _low, _close, _volume,
            // Typical-price VWAP, or 0 when the bucket traded no volume.
            _volume > 0 ? _notional / _volume : 0,
            _trades, _takerBuy);

        /// <summary>
        /// Each bar's notional uses its typical price, so the bucket VWAP is only as good as this
        /// approximation.
        /// </summary>
        private static double Typical(in Bar bar) => (bar.High + bar.Low + bar.Close) / 3.0;
    }

    /// <summary>Column layout auto-detected from the header row.</summary>
    private sealed class Layout
    {
        /// <summary>
        /// A value of -1 marks a column absent from the header. Volume, trades and taker-buy are
        /// optional and default to 0 on each row.
        /// </summary>
        private int _time = -1, _open = -1, _high = -1, _low = -1, _close = -1, _volume = -1, _trades = -1, _takerBuy = -1;
        private int _columns;

        public static Layout Detect(string header)
        {
            var layout = new Layout();
            var index = 0;

            foreach (var range in Split(header))
            {
                // Matching ignores case, quotes and padding, so "Open" and " \"open\" " both map
                // to the open column.
                var name = header[range].Trim().Trim('"').ToLowerInvariant();

                // A later "time" or "date" column after the first one found falls into the switch
                // and is ignored.
                if (layout._time < 0 && Array.IndexOf(TimeNames, name) >= 0) layout._time = index;
                else
                    switch (name)
                    {
                        case "open" or "o": layout._open = index; break;
                        case "high" or "h": layout._high = index; break;
                        case "low" or "l": layout._low = index; break;
                        case "close" or "c": layout._close = index; break;
                        case "volume" or "base_asset_volume" or "v": layout._volume = index; break;
                        case "count" or "trades" or "number_of_trades" or "n": layout._trades = index; break;
                        case "taker_buy_volume" or "taker_buy_base_asset_volume" or "taker_buy_base": layout._takerBuy = index; break;
                    }

                index++;
            }

            // The header's cell count sizes the per-row stack buffer in TryParse.
            layout._columns = index;

            // Only the five required columns are checked here. Optional columns may be missing.
            if (layout._time < 0 || layout._open < 0 || layout._high < 0 || layout._low < 0 || layout._close < 0)
                throw new InvalidDataException("The CSV header must contain a time column plus open, high, low and close. Found: " + header);

            return layout;
        }

        /// <summary>Cells live in a stack buffer and parse from spans, with no per-cell strings.</summary>
        public bool TryParse(string line, out Bar bar)
        {
            bar = default;

            // At least 16 ranges are reserved on the stack. Cells past the buffer are ignored, not
            // an error.
            Span<Range> cells = stackalloc Range[Math.Max(_columns, 16)];
            var count = 0;

            foreach (var range in Split(line))
            {
                if (count == cells.Length)
                    break;

                cells[count++] = range;
            }

            // Rows too short to reach the close column are rejected. This assumes close is the
            // highest-indexed required column, so the other required cells are within count when
            // it holds.
            if (count <= _close)
                return false;

            if (!TryTime(line.AsSpan(cells[_time]), out var time) ||
                !TryDouble(line.AsSpan(cells[_open]), out var o) ||
                !TryDouble(line.AsSpan(cells[_high]), out var h) ||
                !TryDouble(line.AsSpan(cells[_low]), out var l) ||
                !TryDouble(line.AsSpan(cells[_close]), out var c))
                return false;

            // Rows with a non-positive price or a high below the low are dropped.
            if (o <= 0 || h <= 0 || l <= 0 || c <= 0 || h < l)
                return false;

            // An unparsable volume cell leaves volume at 0, because TryParse writes 0 on failure,
            // and the row is kept.
            var volume = 0.0;
            if (_volume >= 0 && _volume < count) TryDouble(line.AsSpan(cells[_volume]), out volume);

            var trades = 0;
            if (_trades >= 0 && _trades < count && TryDouble(line.AsSpan(cells[_trades]), out var parsedTrades))
                trades = (int)parsedTrades;

            var takerBuy = 0.0;
            if (_takerBuy >= 0 && _takerBuy < count) TryDouble(line.AsSpan(cells[_takerBuy]), out takerBuy);

            // VWAP is 0 for raw rows and is computed only when bars are aggregated.
            bar = new Bar(time, o, h, l, c, volume, 0, trades, takerBuy);
            return true;
        }

        private static bool TryTime(ReadOnlySpan<char> text, out DateTime time)
        {
            // Whitespace and surrounding quotes are stripped. A time that does not parse drops the whole row.
            text = text.Trim().Trim('"');

            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epoch))
            {
                // Integers at or above the threshold are Unix milliseconds, below it Unix seconds; 10^11 ms is 1973.
                // Values beyond the last representable millisecond drop the row.
                if (epoch > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
                {
                    time = default;
                    return false;
                }

                time = epoch >= MillisecondThreshold
                    ? DateTimeOffset.FromUnixTimeMilliseconds(epoch).UtcDateTime
                    : DateTimeOffset.FromUnixTimeSeconds(epoch).UtcDateTime;
                return true;
            }

            // Text without an offset is taken as UTC, and text with an offset is converted to UTC.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time))
            {
                // Forces the Kind to Utc so later tick arithmetic and day boundaries compare
                // consistently.
                time = DateTime.SpecifyKind(time, DateTimeKind.Utc);
                return true;
            }

            time = default;
            return false;
        }

        private static bool TryDouble(ReadOnlySpan<char> text, out double value) =>
            double.TryParse(text.Trim().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
