/*
 * Keeps a capped, time-ordered history of bid/ask bars in three lists (bars, log mid closes, log
 * returns) that Append and Trim keep index-aligned. Append refuses bars that are out of order or
 * invalid, and records the latest gap or jump in QualityIssue while still keeping the bar. OnQuote
 * builds a bar per time bucket from live quotes and returns the closed bar, which the caller must
 * then pass to Append. CloseFormingBar does the same when no quote arrives. The span accessors and
 * statistics read the newest entries.
 */
using System.Runtime.InteropServices;
using Selvedex.Core.Baskets.Data;
using Selvedex.Core.Broker;

namespace Selvedex.Core.Baskets;

/// <summary>
/// Serie locale di barre bid/ask con salute dei dati e aggiornamento in tempo
/// reale dalle quotazioni. Le barre in corso si costruiscono dalle quotazioni.
/// </summary>
public sealed class SymbolSeries
{
    private readonly List<BidAskBar> _bars;
    private readonly List<double> _logClose;  // ln del prezzo mid di chiusura
    private readonly List<double> _returns;   // rendimenti logaritmici tra chiusure
    private readonly int _capacity;

    public SymbolSeries(Instrument instrument, TimeSpan interval, int capacity = 4000)
    {
        ArgumentNullException.ThrowIfNull(instrument);
        Instrument = instrument;
        Interval = interval;
        // Capacity is never below 500; the extra 16 slots let each list hold one entry past the
        // cap before Trim runs, without growing.
        _capacity = Math.Max(500, capacity);
        _bars = new List<BidAskBar>(_capacity + 16);
        _logClose = new List<double>(_capacity + 16);
        _returns = new List<double>(_capacity + 16);
    }

    public Instrument Instrument { get; }
    public string Symbol => Instrument.Symbol;
    public TimeSpan Interval { get; }
    public int Count => _bars.Count;
    public IReadOnlyList<BidAskBar> Bars => _bars;
    /// <summary>
    /// Throws when the series is empty, so check Count first.
    /// </summary>
    public BidAskBar Last => _bars[^1];
    public DateTime LastTimeUtc => _bars.Count > 0 ? _bars[^1].TimeUtc : DateTime.MinValue;

    /// <summary>
    /// Ultima quotazione valida dalla piattaforma: se presente, prezzo mid e
    /// spread la preferiscono alle barre, che restano come storia.
    /// </summary>
    public QuoteSnapshot Quote { get; private set; }

    /// <summary>Istante dell'ultima quotazione ricevuta, anche se non valida.</summary>
    public DateTime QuoteSeenUtc { get; private set; }
    public bool HasQuote => Quote.IsValid;
    /// <summary>
    /// Prefers the live quote, falls back to the last bar's close, and gives NaN when there is
    /// neither.
    /// </summary>
    public double Mid => Quote.IsValid ? Quote.Mid : (_bars.Count > 0 ? _bars[^1].MidClose : double.NaN);
    /// <summary>
    /// Uses the same fallback order as Mid, turned from price into pips by dividing by the
    /// instrument's pip size.
    /// </summary>
    public double SpreadPips => Quote.IsValid ? Quote.Spread / Instrument.Pip : (_bars.Count > 0 ? _bars[^1].SpreadClose / Instrument.Pip : double.NaN);

    /// <summary>Ultima anomalia rilevata (null = serie sana).</summary>
    public string? QualityIssue { get; private set; }

    public bool Append(in BidAskBar bar)
    {
        // A bar that is not strictly newer than the last one is dropped without touching
        // QualityIssue, so a duplicate timestamp is ignored silently.
        if (_bars.Count > 0 && bar.TimeUtc <= _bars[^1].TimeUtc) return false;
        // The reset makes QualityIssue describe only the most recent bar that reached this point.
        QualityIssue = null;
        if (!bar.IsValid) { QualityIssue = "barra con prezzi non validi"; return false; }

        double ln = Math.Log(bar.MidClose);
        if (_bars.Count > 0)
        {
            double r = ln - _logClose[^1];
            // Buco oltre due ore rispetto alla barra precedente (esclusi i fine
            // settimana, che formano il gap naturale).
            TimeSpan gap = bar.TimeUtc - _bars[^1].TimeUtc;
            // A gap from Friday to Sunday or Monday counts as the market close and is never
            // flagged.
            bool weekend = _bars[^1].TimeUtc.DayOfWeek == DayOfWeek.Friday &&
                           bar.TimeUtc.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Monday;
            if (gap > TimeSpan.FromHours(2) && !weekend)
                QualityIssue = $"buco di {gap.TotalMinutes:F0} minuti prima di {bar.TimeUtc:HH:mm}";
            // Salto anomalo rispetto alla volatilità recente
            if (_returns.Count >= 50)
            {
                // The jump check runs once 50 returns exist and uses the standard deviation of the
                // newest 200 at most; it overwrites any gap message.
                Span<double> tail = CollectionsMarshal.AsSpan(_returns);
                double std = BasketMath.StdDev(tail[^Math.Min(200, _returns.Count)..]);
                // Both tests must hold. With std 0.0004, r = 0.005 is above 8σ (0.0032) and above
                // 0.4 %, so it is flagged at about 12σ. A 0.003 move is never flagged.
                if (std > 0 && Math.Abs(r) > 8 * std && Math.Abs(r) > 4e-3)
                    QualityIssue = $"salto di {r * 100:F2} % in una barra ({Math.Abs(r) / std:F0} σ)";
            }
            // The first bar gets a return of 0 so that _returns stays aligned with _bars.
            _returns.Add(r);
        }
        else _returns.Add(0);

        _bars.Add(bar);
        _logClose.Add(ln);
        Trim();
        return true;
    }

    private void Trim()
    {
        if (_bars.Count <= _capacity) return;
        // Removes the same count from the front of all three lists, so index i still means the
        // same bar in each.
        int cut = _bars.Count - _capacity;
        _bars.RemoveRange(0, cut);
        _logClose.RemoveRange(0, cut);
        _returns.RemoveRange(0, cut);
    }

    // ------------------------------------------------------------------
    // Serie come vettori densi, senza valori mancanti
    // ------------------------------------------------------------------

    /// <summary>Ultime N ln(mid di chiusura), in ordine cronologico.</summary>
    public ReadOnlySpan<double> LogCloses(int count)
    {
        // The span points at the list's own storage, so it must be used before the next Append or
        // Trim changes the list. A count above Count is capped.
        Span<double> s = CollectionsMarshal.AsSpan(_logClose);
        int n = Math.Min(count, _logClose.Count);
        return s[^n..];
    }

    /// <summary>Ultimi N rendimenti logaritmici.</summary>
    public ReadOnlySpan<double> Returns(int count)
    {
        Span<double> s = CollectionsMarshal.AsSpan(_returns);
        int n = Math.Min(count, _returns.Count);
        return s[^n..];
    }

    /// <summary>Ultime N barre, in ordine cronologico.</summary>
    public ReadOnlySpan<BidAskBar> LastBars(int count)
    {
        Span<BidAskBar> s = CollectionsMarshal.AsSpan(_bars);
        int n = Math.Min(count, _bars.Count);
        return s[^n..];
    }

    // ------------------------------------------------------------------
    // Statistiche di supporto
    // ------------------------------------------------------------------
    public double AtrPips(int period) => BasketMath.AtrSmoothed(LastBars(4 * period + 1), period) / Instrument.Pip;

    /// <summary>Volatilità EWMA corrente (rendimenti logaritmici per barra).</summary>
    public double EwmaVolatility(int span) => BasketMath.EwmaVolatility(Returns(4 * span), span);

    /// <summary>Spread mediano delle ultime 24 ore, in pip.</summary>
    public double SpreadMedianPips24h()
    {
        // Gives the number of bars in 24 hours: 288 for a 5-minute interval, 24 for an hourly one.
        // An interval longer than a day gives 0 and so NaN.
        int n = (int)(TimeSpan.FromHours(24).Ticks / Interval.Ticks);
        ReadOnlySpan<BidAskBar> recent = LastBars(n);
        var spreads = new List<double>(recent.Length);
        foreach (BidAskBar b in recent) if (b.SpreadMean > 0) spreads.Add(b.SpreadMean / Instrument.Pip);
        // Bars with no positive spread are skipped, and fewer than 8 usable values give NaN.
        return spreads.Count >= 8 ? BasketMath.Median(spreads) : double.NaN;
    }

    // ------------------------------------------------------------------
    // Aggiornamento in tempo reale dalle quotazioni
    // ------------------------------------------------------------------

    /// <summary>
    /// Bucket costruito al volo dalle quotazioni recenti. Quando il tempo
    /// supera il bucket, la barra chiusa viene restituita a chi la aggiunge
    /// con Append.
    /// </summary>
    private BarBuilder? _forming;

    /// <summary>
    /// Registra una quotazione nel bucket del tempo in corso. Se l'intervallo è
    /// cambiato saltando un bucket, il vecchio viene chiuso e restituito.
    /// </summary>
    public BidAskBar? OnQuote(in QuoteSnapshot quote, DateTime nowUtc)
    {
        {
            // Set before the validity check, so it shows that quotes still arrive even when none
            // can be used.
            QuoteSeenUtc = nowUtc;
            if (!quote.IsValid) return null;
            Quote = quote;
            // La barra prende il tempo della piattaforma, non quello dell'orologio
            // locale, così apertura e chiusura corrispondono a quelle viste dal
            // broker.
            DateTime stamp = quote.TimeUtc == default ? nowUtc : quote.TimeUtc;
            // The bucket index counts whole intervals since tick zero. With 5-minute bars, a quote
            // at 10:07:30 falls in the bucket starting at 10:05.
            long bucket = stamp.Ticks / Interval.Ticks;

            // The first quote of a new bucket closes the old builder and starts the next one, so
            // no quote is lost. The closed bar is not appended here.
            if (_forming is not null && _forming.Bucket != bucket)
            {
                BidAskBar closed = _forming.Build(Interval, "barra locale dalle quotazioni");
                _forming = new BarBuilder(bucket, in quote);
                return closed;
            }
            if (_forming is null) _forming = new BarBuilder(bucket, in quote);
            else _forming.Add(in quote);
            return null;
        }
    }

    /// <summary>Chiude il bucket in corso se il tempo è passato, senza nuove quotazioni.</summary>
    public BidAskBar? CloseFormingBar(DateTime nowUtc)
    {
        // Uses the local clock, not platform time, and closes only once nowUtc is in a later
        // bucket. The builder is then cleared so the next quote starts a new one.
        if (_forming is null) return null;
        long bucket = nowUtc.Ticks / Interval.Ticks;
        if (bucket <= _forming.Bucket) return null;
        BidAskBar closed = _forming.Build(Interval, "barra locale dalle quotazioni");
        _forming = null;
        return closed;
    }

    /// <summary>
    /// Collects one bucket: the open from the first quote, a running high and low, the close from
    /// the latest quote, and the summed spread with a quote count.
    /// </summary>
    private sealed class BarBuilder
    {
        public readonly long Bucket;
        private double _bo, _bh, _bl, _bc, _ao, _ah, _al, _ac, _spread;
        private int _n;

        public BarBuilder(long bucket, in QuoteSnapshot q)
        {
            Bucket = bucket;
            _bo = _bh = _bl = _bc = q.Bid;
            _ao = _ah = _al = _ac = q.Ask;
            _spread = q.Spread;
            _n = 1;
        }

        public void Add(in QuoteSnapshot q)
        {
            if (q.Bid > _bh) _bh = q.Bid;
            if (q.Bid < _bl) _bl = q.Bid;
            _bc = q.Bid;
            if (q.Ask > _ah) _ah = q.Ask;
            if (q.Ask < _al) _al = q.Ask;
            _ac = q.Ask;
            // Spreads of 0.0001 and 0.0003 give a mean of 0.0002 in Build, with a count of 2.
            _spread += q.Spread;
            _n++;
        }

        /// <summary>
        /// The bar time is the bucket start, marked as UTC; pass the same interval that produced
        /// Bucket.
        /// </summary>
        public BidAskBar Build(TimeSpan interval, string source) =>
            new(new DateTime(Bucket * interval.Ticks, DateTimeKind.Utc),
                _bo, _bh, _bl, _bc, _ao, _ah, _al, _ac, _spread / _n, _n,
                source);
    }
}
