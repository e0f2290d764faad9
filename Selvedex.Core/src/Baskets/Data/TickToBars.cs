/*
 * Streams a tab-separated tick file line by line and parses each line into a timestamp plus bid
 * and ask. It groups the ticks into fixed-width UTC buckets and passes each finished bar to the
 * caller's sink. Emit keeps running counts of gaps and spikes and samples each bar's mean spread.
 * Only the open bar's builder and the spread samples stay in memory. TryParseTick and BarBuilder
 * do the per-tick work, and the summary is returned after the last bar has been flushed.
 */
using System.Globalization;
using System.Text;

namespace Selvedex.Core.Baskets.Data;

/// <summary>
/// Converts a raw MetaTrader 5 tick file (*.tsv, the format MT5 itself
/// exports) into bid/ask OHLC bars. Runs in bounded memory and O(n).
/// Gaps longer than one hour and return spikes larger than 2% are
/// counted, never silently imputed.
/// </summary>
public static class TickToBars
{
    /// <summary>
    /// The bar is passed by readonly reference, so the sink receives the struct without a copy.
    /// </summary>
    public delegate void BarSink(in BidAskBar bar);

    public static TickConversionSummary Convert(string symbol, string tickFile,
        TimeSpan interval, BarSink sink, double pip, Action<long>? progress = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(symbol);
        ArgumentException.ThrowIfNullOrWhiteSpace(tickFile);
        ArgumentNullException.ThrowIfNull(sink);
        // The interval must be positive, because zero makes the bucket division below throw
        // DivideByZeroException. For 15 minutes this value is 9,000,000,000 ticks of 100 ns.
        var ticks = interval.Ticks;
        long totalTicks = 0, badTicks = 0;
        int bars = 0, gaps = 0, spikes = 0;
        var first = default(DateTime); var last = default(DateTime);
        var spreadSamples = new List<double>(1 << 16);
        double bid = 0, ask = 0;
        // long.MinValue means no bar is open yet, so the first valid tick starts a bucket without
        // emitting anything.
        long bucket = long.MinValue;
        var builder = default(BarBuilder);
        double previousClose = 0;

        void Emit(in BidAskBar bar)
        {
            // Gaps are measured between consecutive bar opens. With 15-minute bars, a jump from
            // 10:00 to 11:30 counts as one gap. A Friday-to-Sunday or Friday-to-Monday jump
            // shorter than 60 hours is excused as the weekend. Spikes use the absolute log return
            // of mid closes: 1.1000 to 1.1230 gives about 0.0207, which is above 0.02, so it
            // counts.
            if (bars == 0) first = bar.TimeUtc;
            else
            {
                if (bar.TimeUtc - last > TimeSpan.FromHours(1) &&
                    !IsWeekendGap(last, bar.TimeUtc)) gaps++;
                if (previousClose > 0 &&
                    Math.Abs(Math.Log(bar.MidClose / previousClose)) > 0.02) spikes++;
            }
            last = bar.TimeUtc; previousClose = bar.MidClose; bars++;
            // Sampling stops after 2,000,000 bars, so on longer runs the median covers only the
            // earliest bars.
            if (spreadSamples.Count < 2_000_000) spreadSamples.Add(bar.SpreadMean);
            sink(bar);
        }

        using var reader = new StreamReader(tickFile, Encoding.ASCII,
            detectEncodingFromByteOrderMarks: false, bufferSize: 1 << 20);
        // The first line is treated as a header and skipped without parsing.
        reader.ReadLine();   // sorgente: formato noto, intestazione attesa
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            totalTicks++;
            // Fires every 1,048,576 lines, tested through the low 20 bits, and bad lines are
            // counted too.
            if ((totalTicks & 0xFFFFF) == 0) progress?.Invoke(totalTicks);
            // bid and ask persist across lines, so a line carrying only one side reuses the other
            // side from an earlier tick. Until both sides have been seen, one of them stays 0 and
            // the next check rejects the tick.
            if (!TryParseTick(line.AsSpan(), ref bid, ref ask, out var t)) { badTicks++; continue; }
            if (bid <= 0 || ask <= 0) { badTicks++; continue; }
            // Integer division floors the non-negative tick count to a bucket index. With
            // 15-minute bars, 10:07:30 falls in the bucket that opens at 10:00.
            var b = t / ticks;
            if (b != bucket)
            {
                if (bucket != long.MinValue)
                    Emit(builder.Build(new DateTime(bucket * ticks, DateTimeKind.Utc), "tick MT5"));
                bucket = b;
                builder = BarBuilder.Start(bid, ask);
            }
            else builder.Add(bid, ask);
        }
        // Flushes the last open bar, because no later bucket change will emit it.
        if (bucket != long.MinValue)
            Emit(builder.Build(new DateTime(bucket * ticks, DateTimeKind.Utc), "tick MT5"));

        spreadSamples.Sort();
        // For an even count this takes the upper middle element. Dividing by pip reports the
        // spread in pips: 0.00012 with a pip of 0.0001 gives 1.2.
        var medianSpread = spreadSamples.Count > 0 ? spreadSamples[spreadSamples.Count / 2] / pip : 0;
        return new TickConversionSummary(symbol, totalTicks, badTicks, bars, first, last,
            gaps, spikes, medianSpread);
    }

    private static bool IsWeekendGap(DateTime from, DateTime to)
        => from.DayOfWeek == DayOfWeek.Friday &&
           to.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Monday &&
           to - from < TimeSpan.FromHours(60);

    /// <summary>
    /// Parses one MT5 tick line: "yyyy.MM.dd HH:mm:ss[.fff]\tbid\task\tlast\tvol\tflags" (UTC).
    /// A missing or non-positive side leaves the previous value of bid or ask untouched.
    /// </summary>
    public static bool TryParseTick(ReadOnlySpan<char> line, ref double bid, ref double ask, out long timeTicks)
    {
        timeTicks = 0;
        // Shorter lines cannot hold the 19-character timestamp, a tab and the price fields.
        if (line.Length < 24) return false;
        // Fixed offsets read year, month, day, hour, minute and second. The separator characters
        // between them are not checked, and NumberStyles.None rejects signs and spaces.
        if (!TryInt(line[..4], out var y) || !TryInt(line[5..7], out var mo) ||
            !TryInt(line[8..10], out var d) || !TryInt(line[11..13], out var h) ||
            !TryInt(line[14..16], out var mi) || !TryInt(line[17..19], out var s)) return false;
        int ms = 0; int i = 20;
        // A dot at index 19 starts the fraction, which is read as whole milliseconds up to the
        // next tab. Either way, i ends on the tab before the bid.
        if (line.Length > 20 && line[19] == '.')
        {
            var end = line[20..].IndexOf('\t');
            if (end < 0) return false;
            if (!TryInt(line.Slice(20, end), out ms)) return false;
            i = 20 + end;
        }
        else if (line[19] == '\t') i = 19;
        else return false;
        // Out-of-range fields, such as month 13 or more than 999 milliseconds, make DateTime
        // throw, and the line is rejected.
        try { timeTicks = new DateTime(y, mo, d, h, mi, s, ms, DateTimeKind.Utc).Ticks; }
        catch (ArgumentOutOfRangeException) { return false; }

        var rest = line[(i + 1)..];
        var f1 = rest.IndexOf('\t');
        var bidTok = f1 < 0 ? rest : rest[..f1];
        // If no tab follows the bid, afterBid is empty and ask keeps its previous value.
        var afterBid = f1 < 0 ? default : rest[(f1 + 1)..];
        var f2 = afterBid.IndexOf('\t');
        var askTok = f2 < 0 ? afterBid : afterBid[..f2];
        var parsed = false;
        if (bidTok.Length > 0 &&
            double.TryParse(bidTok, NumberStyles.Float, CultureInfo.InvariantCulture, out var bv) && bv > 0)
        {
            bid = bv;
            parsed = true;
        }
        if (askTok.Length > 0 &&
            double.TryParse(askTok, NumberStyles.Float, CultureInfo.InvariantCulture, out var av) && av > 0)
        {
            ask = av;
            parsed = true;
        }
        // Returns true when at least one side was updated, even if the other side kept an older or
        // zero value.
        return parsed;
    }

    private static bool TryInt(ReadOnlySpan<char> s, out int value)
        => int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);

    private struct BarBuilder
    {
        /// <summary>
        /// Holds the bid and ask open, high, low and close, plus a running spread sum for the mean.
        /// </summary>
        private double _bo, _bh, _bl, _bc, _ao, _ah, _al, _ac, _spreadSum;
        private int _n;

        public static BarBuilder Start(double bid, double ask) => new()
        {
            _bo = bid, _bh = bid, _bl = bid, _bc = bid, _ao = ask, _ah = ask, _al = ask, _ac = ask,
            _spreadSum = ask - bid, _n = 1,
        };

        public void Add(double bid, double ask)
        {
            if (bid > _bh) _bh = bid;
            if (bid < _bl) _bl = bid;
            _bc = bid;
            if (ask > _ah) _ah = ask;
            if (ask < _al) _al = ask;
            _ac = ask;
            _spreadSum += ask - bid;
            _n++;
        }

        /// <summary>
        /// The _n guard matters only for a default builder that has seen no tick, because Start
        /// always sets _n to 1.
        /// </summary>
        public readonly BidAskBar Build(DateTime time, string source)
            => new(time, _bo, _bh, _bl, _bc, _ao, _ah, _al, _ac, _n > 0 ? _spreadSum / _n : 0, _n, source);
    }
}
