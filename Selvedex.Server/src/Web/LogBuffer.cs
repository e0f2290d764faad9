/*
 * Holds recent log rows in a fixed-size circular array behind one lock and numbers each row. Add
 * gives each row the next sequence number, appends it until the array is full, then overwrites the
 * oldest row and advances the head. The ring therefore always holds consecutive sequence numbers
 * _seq - _count + 1 through _seq, oldest at _head. After uses that to jump straight to a sequence
 * number, Read walks back from the newest row, and Resize rebuilds the array while keeping the
 * same order.
 */
namespace Selvedex.Server.Web;

/// <summary>One log line as the Cockpit sees it.</summary>
/// <param name="Seq">Strictly increasing per buffer; the polling cursor.</param>
/// <param name="TimeUtc">UTC instant.</param>
/// <param name="Time">Wall time in the UI time zone, HH:mm:ss.</param>
/// <param name="Level">trace, debug, info, warn or error.</param>
/// <param name="Source">Layer and instance, e.g. "agent 3".</param>
/// <param name="Message">One line, no newlines.</param>
public sealed record LogRow(long Seq, DateTime TimeUtc, string Time, string Level, string Source, string Message);

/// <summary>
/// The ring the Cockpit's log page filters and pages through. The engine log file
/// remains the complete record; this is the recent slice the UI asks about
/// ("more events per page", "display more events", level and text filters) and the
/// API answers from. Oldest drops first once full, like the engine log itself.
/// </summary>
public sealed class LogBuffer
{
    private readonly Lock _gate = new();
    /// <summary>
    /// The i-th oldest row sits at (_head + i) % _ring.Length.
    /// </summary>
    private LogRow[] _ring;
    private int _head;
    private int _count;
    /// <summary>
    /// It is 0 before any Add, so the first row gets 1.
    /// </summary>
    private long _seq;

    /// <summary>Creates a buffer holding up to <paramref name="capacity"/> lines.</summary>
    public LogBuffer(int capacity) => _ring = new LogRow[Math.Max(100, capacity)];

    /// <summary>How many lines the buffer can hold.</summary>
    public int Capacity { get { using (_gate.EnterScope()) return _ring.Length; } }

    /// <summary>How many lines it holds now.</summary>
    public int Count { get { using (_gate.EnterScope()) return _count; } }

    /// <summary>The newest sequence number handed out.</summary>
    public long LastSeq { get { using (_gate.EnterScope()) return _seq; } }

    /// <summary>Resizes the ring, keeping the newest lines if the buffer shrinks.</summary>
    public void Resize(int capacity)
    {
        using (_gate.EnterScope())
        {
            // The same floor of 100 as the constructor, so capacity never drops below 100.
            int newCap = Math.Max(100, capacity);
            if (newCap == _ring.Length)
                return;
            // A full ring of 500 resized to 200 copies offsets 300 to 499 from the head, the
            // newest 200, into next[0..199].
            int keep = Math.Min(_count, newCap);
            var next = new LogRow[newCap];
            for (int i = 0; i < keep; i++)
                next[i] = _ring[(_head + _count - keep + i) % _ring.Length];
            _ring = next;
            // Rows are copied oldest first, so the head starts at 0; a larger ring keeps its free
            // slots after them.
            _head = 0;
            _count = keep;
        }
    }

    /// <summary>Adds one line from an engine row.</summary>
    public void Add(Selvedex.Engine.EventRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // An engine row without a time is stamped with the current time.
        Add(row.TimeUtc == default ? DateTime.UtcNow : row.TimeUtc, row.Level, row.Source, row.Message);
    }

    /// <summary>Adds one line.</summary>
    public LogRow Add(DateTime timeUtc, string level, string source, string message)
    {
        // A non-UTC time is relabelled rather than converted, so a Local value keeps its clock
        // digits.
        DateTime utc = timeUtc.Kind == DateTimeKind.Utc ? timeUtc : DateTime.SpecifyKind(timeUtc, DateTimeKind.Utc);
        // Text and clock are formatted before taking the lock, so the lock covers only the insert.
        string text = Selvedex.Engine.Logging.Log.SingleLine(message);
        string clock = Selvedex.Engine.Settings.UiClock.Format(utc, "HH:mm:ss");
        using (_gate.EnterScope())
        {
            // The number is taken inside the lock, so sequence order always matches ring order; a
            // null level becomes "info" and a null source becomes an empty string.
            var row = new LogRow(++_seq, utc, clock, level ?? "info", source ?? string.Empty, text);
            if (_count < _ring.Length)
            {
                // Not full yet: write just past the newest row.
                _ring[(_head + _count) % _ring.Length] = row;
                _count++;
            }
            else
            {
                // Full: overwrite the oldest row and move the head; the count stays at capacity.
                _ring[_head] = row;
                _head = (_head + 1) % _ring.Length;
            }
            return row;
        }
    }

    /// <summary>Up to <paramref name="max"/> lines after <paramref name="afterSeq"/>, oldest first, and the newest number.</summary>
    /// <remarks>
    /// "What happened since the number I last heard of", for the live pane - an
    /// unfiltered tail. <see cref="Read"/> is the filtered shape of the same question.
    /// </remarks>
    public (long Seq, List<LogRow> Rows) After(long afterSeq, int max)
    {
        using var _ = _gate.EnterScope();
        List<LogRow> rows = new();
        // An empty ring, a caller already up to date, or a max of zero or less gives no rows, only
        // the current number.
        if (_count == 0 || afterSeq >= _seq || max <= 0)
            return (_seq, rows);
        long firstSeq = _seq - _count + 1;  // > 0: Add starts at 1
        // The start is the latest of the cursor, the oldest row held, and the max-th newest. With
        // rows 51 to 150, afterSeq 20 and max 30, from is max(21, 51, 121) = 121. The returned
        // rows then do not begin at afterSeq + 1.
        long from = Math.Max(Math.Max(afterSeq + 1, firstSeq), _seq - max + 1);
        for (long s = from; s <= _seq; s++)
            rows.Add(_ring[(_head + (int)(s - firstSeq)) % _ring.Length]);
        return (_seq, rows);
    }

    /// <summary>
    /// The newest lines at or above <paramref name="level"/> (blank or "tutti"
    /// keeps all), newest <paramref name="limit"/> of them, oldest first.
    /// <paramref name="afterSeq"/> stops the reading at the lines already seen, so a
    /// poller only walks the lines that came since instead of the whole ring.
    /// Optionally filtered by substring over message and source.
    /// </summary>
    public (long Seq, List<LogRow> Rows) Read(string? level, string? search, int limit, long afterSeq = 0)
    {
        using (_gate.EnterScope())
        {
            // Any level other than the five known names ranks 0 here, the same as trace.
            int min = string.IsNullOrEmpty(level) || level == "tutti"
                ? int.MinValue : Rank(level);
            // A limit of zero or less still returns up to one row; a limit above capacity is cut
            // to it.
            int take = Math.Clamp(limit, 1, _ring.Length);
            bool filter = !string.IsNullOrWhiteSpace(search);
            List<LogRow> chosen = new();
            // Walk from the newest back: a page of latest events stays cheap, and
            // walking stops the moment it has what was asked.
            for (int i = _count - 1; i >= 0 && chosen.Count < take; i--)
            {
                LogRow row = _ring[(_head + i) % _ring.Length];
                // Sequence numbers fall as the walk goes back, so the first row at or below
                // afterSeq ends it; the default of 0 never stops it, since numbering starts at 1.
                if (row.Seq <= afterSeq)
                    break;  // everything older was already sent
                if (Rank(row.Level) < min)
                    continue;
                // Case-insensitive substring match; a match in either message or source keeps the
                // row.
                if (filter && !row.Message.Contains(search!, StringComparison.OrdinalIgnoreCase)
                    && !row.Source.Contains(search!, StringComparison.OrdinalIgnoreCase))
                    continue;
                chosen.Add(row);
            }
            // Rows were collected newest first; reversing gives oldest first.
            chosen.Reverse();
            return (_seq, chosen);
        }
    }

    /// <summary>
    /// Unknown level names rank 0, so they show only when no minimum is set or the minimum is
    /// trace.
    /// </summary>
    private static int Rank(string level) => level switch
    {
        "trace" => 0, "debug" => 1, "info" => 2, "warn" => 3, "error" => 4, _ => 0,
    };
}
