/*
 * Queues log records from any thread into an unbounded channel and drains them on one background
 * task, which prints each record to the console and appends a `;`-separated row to a file.
 * Initialize must run first: it sets the level, console and size settings, opens the file and
 * starts the writer loop. Reconfigure later changes only the level and rotation limits. Write
 * filters by level, stamps the record, queues it and hands a copy to the optional Sink on the
 * caller's thread. The writer keeps a running size count in _written, flushes on warnings, every
 * half second or when the queue runs empty, and rotates at those flush points. FlushAsync and ShutdownAsync use the enqueued
 * and processed counters to wait for the backlog.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Selvedex.Engine.Configuration;

namespace Selvedex.Engine.Logging;

/// <summary>
/// Levelled, asynchronous logger. Every call queues a record and returns immediately;
/// one background task writes formatted lines to the console and to a file in CSV form
/// (RFC 4180 <c>;</c>-separated, a header on the first line),
/// so the caller does not stall waiting for I/O. The minimum level is a single
/// volatile read, so silent levels cost almost nothing.
/// </summary>
public static class Log
{
    /// <summary>Column header written once at the top of the log; note the ';' delimiter.</summary>
    public const string Header = "timestamp;level;source;subject;event;message;exception;stack";

    /// <summary>
    /// Snapshot of one call, taken on the caller's thread so the writer can format it later; Source
    /// is already reduced to a bare file name by SourceOf.
    /// </summary>
    internal readonly record struct Entry(
        DateTime    Timestamp,
        LogLevel    Level,
        string      Message,
        Exception?  Exception,
        string?     EventCode,
        string      Source);

    /// <summary>
    /// Unbounded, so TryWrite fails only after ShutdownAsync has completed the writer. SingleReader
    /// matches the one WriteLoopAsync consumer, while any thread may write.
    /// </summary>
    private static readonly Channel<Entry> Queue = Channel.CreateUnbounded<Entry>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });

    /// <summary>Serialises use of _file between the writer loop, FlushAsync and Initialize.</summary>
    private static readonly SemaphoreSlim FileLock = new(1, 1);

    /// <summary>
    /// Set by Initialize; the `??=` there keeps a second Initialize from adding a second reader to
    /// the single-reader channel.
    /// </summary>
    private static Task? _writerTask;
    private static StreamWriter? _file;
    /// <summary>
    /// Volatile because callers on any thread read it in Write and IsEnabled while Initialize or
    /// Reconfigure may change it.
    /// </summary>
    private static volatile LogLevel _minimum = LogLevel.Info;
    private static bool _console = true;
    private static bool _colors;
    private static long _dropped;
    /// <summary>
    /// _enqueued counts records the channel accepted, and _processed counts records the writer
    /// finished, whether they succeeded or failed; FlushAsync waits for the second to catch up with
    /// the first.
    /// </summary>
    private static long _enqueued;
    private static long _processed;

    private const string AnsiReset = "\x1b[0m";

    /// <summary>Lowest level that is recorded; the level itself is always recorded.</summary>
    public static LogLevel Minimum => _minimum;
    /// <summary>
    /// Read with Interlocked so the 64-bit counter is never torn on 32-bit platforms.
    /// </summary>
    public static long Enqueued => Interlocked.Read(ref _enqueued);

    /// <summary>Number of records that could not be queued or written.</summary>
    public static long Dropped => Interlocked.Read(ref _dropped);
    /// <summary>
    /// Uses the same test as Write, so a caller can skip building a message that would be
    /// discarded.
    /// </summary>
    public static bool IsEnabled(LogLevel level) => level >= _minimum;

    // =========================================================================
    //  Optional sink
    // =========================================================================

    public static Action<LogLine>? Sink { get; set; }

    /// <summary>
    /// Must run before records can be written, because it starts the only reader of the queue.
    /// </summary>
    public static void Initialize(LoggingOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _minimum = ParseLevel(options.Level);
        _console = options.Console;
        // Colour codes are used only when console output is on and stdout is not redirected, so
        // escape sequences never land in a piped stream.
        _colors = _console && !System.Console.IsOutputRedirected;
        // The size is widened to long before multiplying, so 50 becomes 52,428,800 without int
        // overflow; zero or a negative value stores 0, which turns rotation off.
        Interlocked.Exchange(ref _maxBytes, options.MaxFileSizeMb > 0 ? options.MaxFileSizeMb * 1024L * 1024L : 0);
        _maxFiles = options.MaxFiles;
        _path = options.ResolvePath(options.File);

        // Opens the file before starting the writer. If opening fails, _file stays null and
        // records go to the console only.
        FileLock.Wait();
        try
        {
            try
            {
                _file?.Dispose();
            }
            catch (IOException)
            {
            }

            _file = null;
            OpenFile();
        }
        finally
        {
            FileLock.Release();
        }

        // `??=` keeps repeated Initialize calls from starting a second loop.
        _writerTask ??= Task.Run(WriteLoopAsync);
    }

    /// <summary>
    /// Applies the runtime-mutable settings (level, size, rotation count) without
    /// reopening the file or restarting the writer.
    /// </summary>
    public static void Reconfigure(LoggingOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _minimum = ParseLevel(options.Level);
        Interlocked.Exchange(ref _maxBytes, options.MaxFileSizeMb > 0 ? options.MaxFileSizeMb * 1024L * 1024L : 0);
        // Clamped here so at least one rotated file is kept.
        _maxFiles = Math.Max(1, options.MaxFiles);
    }

    public static long MaxBytes => Interlocked.Read(ref _maxBytes);
    public static int MaxFiles => _maxFiles;
    public static string? FilePath => _path;

    /// <summary>
    /// Called by Initialize and again after every rotation attempt; a blank path means no file
    /// output.
    /// </summary>
    private static void OpenFile()
    {
        if (string.IsNullOrWhiteSpace(_path))
        {
            return;
        }

        try
        {
            // Creates the parent folder on a first run; CreateDirectory does nothing when the
            // folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);

            // A file left over from the previous layout (no ';' header) would make
            // a Comma-Separated file unreadable; it is set aside once, on the first open.
            if (File.Exists(_path) && !HasHeader(_path))
            {
                // For logs/app.csv the aside name is logs/app.old.csv, and an earlier aside file
                // is overwritten.
                string aside = Path.ChangeExtension(_path, ".old" + Path.GetExtension(_path));
                File.Move(_path, aside, overwrite: true);
            }

            // Append mode continues an existing file across restarts, and FileShare.ReadWrite lets
            // other programs read the log while it is open.
            FileStream stream = new(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 8 * 1024);
            // Starts the size count at the existing length, so the rotation threshold includes
            // what earlier runs wrote.
            _written = stream.Length;
            _file = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = false };
            // Only an empty file gets the header, so reopening an existing log never repeats it.
            if (_written == 0)
            {
                _file.WriteLine(Header);
                _file.Flush();
                // Counts the header the same way as a row: its characters plus the platform
                // newline.
                _written = Header.Length + Environment.NewLine.Length;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"[log] cannot open {_path}: {ex.Message}");
            // A null _file makes the writer skip file output, while console output goes on.
            _file = null;
        }
    }

    /// <summary>
    /// True when the first line of an existing file is the current header
    /// (starts <c>timestamp;level;</c>); false for a file written in an older layout.
    /// </summary>
    private static bool HasHeader(string path)
    {
        try
        {
            using StreamReader reader = new(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            string? first = reader.ReadLine();
            // An empty file counts as having the header, since OpenFile will write one into it.
            return first is null || first.StartsWith("timestamp;level;", StringComparison.Ordinal);
        }
        catch (IOException)
        {
            return true; // Cannot be read: leave it alone.
        }
    }

    /// <summary>
    /// Rotates once the file reaches the size limit. Called at the flush boundary,
    /// so rotation never interleaves with a half-written line. The oldest rotated
    /// file beyond the retained count is deleted.
    /// </summary>
    private static void RotateIfNeeded()
    {
        // Read with Interlocked because Reconfigure can change the limit from another thread.
        long max = Interlocked.Read(ref _maxBytes);
        // With a 1 MB limit nothing happens until _written reaches 1,048,576.
        if (_file is null || max <= 0 || _written < max || string.IsNullOrWhiteSpace(_path))
        {
            return;
        }

        try
        {
            // The writer is flushed and closed before any move, so the active file is not held
            // open while it is renamed; _file stays null until OpenFile below.
            _file.Flush();
            _file.Dispose();
            _file = null;

            string directory = Path.GetDirectoryName(Path.GetFullPath(_path))!;
            string name = Path.GetFileNameWithoutExtension(_path);
            string extension = Path.GetExtension(_path);
            // For logs/app.csv, Slot(2) is logs/app.2.csv.
            string Slot(int k) => Path.Combine(directory, $"{name}.{k}{extension}");

            // name.N.ext out, name.(N-1).ext -> name.N.ext, ... name.ext -> name.1.ext
            int retained = _maxFiles;
            // With _maxFiles at 3, app.3.csv is deleted, then app.2 moves to app.3 and app.1 to
            // app.2, and finally app.csv becomes app.1.csv.
            string eldest = Slot(retained);
            if (File.Exists(eldest))
            {
                File.Delete(eldest);
            }

            for (int k = retained - 1; k >= 1; k--)
            {
                if (File.Exists(Slot(k)))
                {
                    File.Move(Slot(k), Slot(k + 1), overwrite: true);
                }
            }
            // After this move the path is free, so OpenFile creates a new file and writes the
            // header into it.
            File.Move(_path, Slot(1), overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"[log] rotation failed: {ex.Message}");
        }
        finally
        {
            // Runs even when rotation failed, so file logging resumes. If the move failed, the
            // same file is reopened with its full size and the check repeats at the next flush.
            OpenFile();
        }
    }

    // =========================================================================
    //  Recording
    // =========================================================================

    public static void Trace(string message, [System.Runtime.CompilerServices.CallerFilePath] string caller = "")
        => Write(LogLevel.Trace, message, null, null, caller);

    /// <summary>
    /// CallerFilePath is filled in at each call site, so callers pass only the message.
    /// </summary>
    public static void Debug(string message, [System.Runtime.CompilerServices.CallerFilePath] string caller = "")
        => Write(LogLevel.Debug, message, null, null, caller);

    public static void Info(string message, [System.Runtime.CompilerServices.CallerFilePath] string caller = "")
        => Write(LogLevel.Info, message, null, null, caller);

    public static void Warn(string message, [System.Runtime.CompilerServices.CallerFilePath] string caller = "")
        => Write(LogLevel.Warn, message, null, null, caller);

    public static void Error(string message, Exception? exception = null,
        [System.Runtime.CompilerServices.CallerFilePath] string caller = "")
        => Write(LogLevel.Error, message, exception, null, caller);

    /// <summary>
    /// The only entry point that sets an event code and takes any level; the code goes to the event
    /// column of the file.
    /// </summary>
    public static void Event(LogLevel level, string eventCode, string message, Exception? exception = null,
        [System.Runtime.CompilerServices.CallerFilePath] string caller = "")
        => Write(level, message, exception, eventCode, caller);

    private static void Write(LogLevel level, string message, Exception? exception, string? eventCode, string caller)
    {
        // A record below the minimum is not queued, not counted and not passed to Sink.
        if (level < _minimum)
        {
            return;
        }

        // Local time, which matches the console clock and the zzz offset in the file; the Sink
        // copy is converted to UTC below.
        DateTime timestamp = DateTime.Now;
        string source = SourceOf(caller);
        Entry entry = new(timestamp, level, message, exception, eventCode, source);

        // On an unbounded channel this fails only after completion, so records sent after
        // ShutdownAsync are counted as dropped.
        if (Queue.Writer.TryWrite(entry))
        {
            Interlocked.Increment(ref _enqueued);
        }
        else
        {
            Interlocked.Increment(ref _dropped);
        }

        // Copy for the in-process observer, timestamped in UTC.
        Action<LogLine>? sink = Sink;
        // The Sink is read into a local first, so a concurrent reset to null cannot cause a null
        // call. It runs synchronously on the caller's thread, even when queueing failed, and
        // receives the message with only the exception's message appended.
        if (sink is not null)
        {
            try
            {
                sink(new LogLine(level, timestamp.ToUniversalTime(), source,
                    exception is null ? message : message + " | " + exception.Message));
            }
            catch
            {
                // The observer is best-effort; a faulty sink must not break logging.
            }
        }
    }

    /// <summary>
    /// A single-line version of a message: line breaks are replaced by <c> ⏎ </c>.
    /// </summary>
    public static string SingleLine(string? message)
    {
        // Null and empty input both give an empty string.
        if (string.IsNullOrEmpty(message))
        {
            return string.Empty;
        }

        // Returns the same instance when the message has no line break. Otherwise each \r\n, \r or
        // \n becomes one marker, so "a\r\nb" turns into "a ⏎ b".
        return message.AsSpan().IndexOfAny('\r', '\n') < 0
            ? message
            : message.ReplaceLineEndings(" ⏎ ");
    }

    /// <summary>
    /// File name of the passed caller path, without its extension: the
    /// [CallerFilePath] is an absolute (build machine) path, but only the file
    /// name matters in a record.
    /// </summary>
    private static string SourceOf(string? callerPath)
    {
        if (string.IsNullOrEmpty(callerPath))
        {
            return string.Empty;
        }

        ReadOnlySpan<char> span = callerPath.AsSpan();
        int separator = span.LastIndexOfAny('\\', '/');
        if (separator >= 0)
        {
            span = span[(separator + 1)..];
        }

        // Cuts at the first dot, so Order.Book.cs gives Order, while a name that starts with a dot
        // is kept whole.
        int dot = span.IndexOf('.');
        return dot > 0 ? span[..dot].ToString() : span.ToString();
    }

    /// <summary>
    /// Waits, up to the given timeout, until the queued records have been written,
    /// then flushes the file.
    /// </summary>
    public static async Task FlushAsync(TimeSpan timeout)
    {
        // Converts the timeout to Stopwatch ticks once; 2 seconds at a frequency of 10,000,000 is
        // 20,000,000 ticks from now.
        long deadline = Stopwatch.GetTimestamp() + (long)(timeout.TotalSeconds * Stopwatch.Frequency);
        // Polls every 5 ms. On timeout it returns without flushing the file.
        while (Interlocked.Read(ref _processed) < Interlocked.Read(ref _enqueued))
        {
            if (Stopwatch.GetTimestamp() >= deadline)
            {
                return;
            }

            await Task.Delay(5).ConfigureAwait(false);
        }

        if (_file is not null)
        {
            await FileLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Flushed after the wait, because the writer flushes lower-level rows only in
                // batches.
                if (_file is not null)
                {
                    await _file.FlushAsync().ConfigureAwait(false);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                FileLock.Release();
            }
        }
    }

    // =========================================================================
    //  Writer
    // =========================================================================

    private static async Task WriteLoopAsync()
    {
        // A single builder is reused for every console line and file row, since only this loop
        // formats records.
        StringBuilder sb = new(512);
        long lastFlush = Stopwatch.GetTimestamp();

        // Ends only after ShutdownAsync completes the channel and the remaining records have been
        // read.
        await foreach (Entry entry in Queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            await FileLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_console)
                {
                    WriteConsole(in entry, sb);
                }

                if (_file is not null)
                {
                    string row = FormatRow(in entry, sb);
                    await _file.WriteLineAsync(row).ConfigureAwait(false);
                    // Adds the row's character length plus the newline; a 120-character row on
                    // Windows adds 122.
                    _written += row.Length + Environment.NewLine.Length;

                    // Individual flushes only for important levels; the rest in batches or when the queue runs empty.
                    if (entry.Level >= LogLevel.Warn || Stopwatch.GetElapsedTime(lastFlush) >= TimeSpan.FromMilliseconds(500) || !Queue.Reader.TryPeek(out _))
                    {
                        // Rotation is checked only at these flush points, after the batch has been
                        // written out.
                        await _file.FlushAsync().ConfigureAwait(false);
                        lastFlush = Stopwatch.GetTimestamp();
                        RotateIfNeeded();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed record is counted as dropped and the loop moves on to the next one, so
                // a single failure does not end the writer.
                Interlocked.Increment(ref _dropped);
                try
                {
                    Console.Error.WriteLine($"[log] writer failure: {ex.Message}");
                }
                catch (IOException)
                {
                }
            }
            finally
            {
                FileLock.Release();
                // Counted in finally, so FlushAsync's wait also ends for records that failed.
                Interlocked.Increment(ref _processed);
            }
        }
    }

    /// <summary>
    /// One entry as a RFC 4180 CSV record with ';' delimiters (instead of ','),
    /// matching the header written at the top of the file
    /// (timestamp; level; source; subject; event; message; exception; stack):
    /// fields containing the delimiter, a quote or a line break are quoted,
    /// embedded quotes are doubled, and line breaks are flattened. The source is the
    /// file name (without its extension) of the call site. The message's bracketed
    /// subject (<c>[...]</c>) goes to its own column and is stripped from it, once.
    /// </summary>
    internal static string FormatRow(in Entry entry, StringBuilder sb)
    {
        // The builder still holds the previous record, so it is cleared first.
        sb.Clear();

        (string subject, string body) = SplitSubject(entry.Message);

        // Millisecond precision with the zzz offset keeps rows from different machines comparable.
        sb.Append(entry.Timestamp.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture)).Append(';');
        sb.Append(Tag(entry.Level)).Append(';');
        Quote(sb, entry.Source).Append(';');
        Quote(sb, subject).Append(';');
        // An empty field appends nothing, which leaves two adjacent delimiters.
        Quote(sb, entry.EventCode ?? string.Empty).Append(';');
        Quote(sb, body).Append(';');

        // Without an exception, one extra `;` leaves both the exception and stack columns empty,
        // so every row has the header's eight fields.
        if (entry.Exception is { } ex)
        {
            Quote(sb, DescribeException(ex)).Append(';');
            Quote(sb, FlattenStack(ex));
        }
        else
        {
            sb.Append(';');
        }

        return sb.ToString();
    }

    /// <summary>
    /// The console line keeps the full message, bracketed subject included, and shows only the
    /// exception's type and message, without the stack.
    /// </summary>
    private static void WriteConsole(in Entry entry, StringBuilder sb)
    {
        sb.Clear();
        sb.Append(entry.Timestamp.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture))
          .Append(' ')
          .Append(Tag(entry.Level))
          .Append(' ')
          .Append(entry.Message);

        if (entry.Exception is not null)
        {
            sb.Append(" | ").Append(entry.Exception.GetType().Name).Append(": ").Append(entry.Exception.Message);
        }

        // The reset is written after the text, so the next output starts in the default colour.
        if (_colors)
        {
            Console.Out.Write(Color(entry.Level));
            Console.Out.Write(sb.ToString());
            Console.Out.WriteLine(AnsiReset);
        }
        else
        {
            Console.Out.WriteLine(sb.ToString());
        }
    }

    // =========================================================================
    //  Rendering
    // =========================================================================

    /// <summary>
    /// Splits leading [SUBJECT] from beginning of message; returns empty subject for unchanged message
    /// </summary>
    internal static (string Subject, string Message) SplitSubject(string message)
    {
        if (message.Length > 2 && message[0] == '[')
        {
            int close = message.IndexOf(']', StringComparison.Ordinal);
            // The subject must be 1 to 38 characters long. "[ORD] filled" gives ("ORD", "filled"),
            // while "[]x", a missing `]` or a `]` at index 40 or later leaves the message
            // unchanged.
            if (close is > 1 and < 40)
            {
                string subject = message.Substring(1, close - 1);
                string body = message[(close + 1)..].TrimStart();
                return (subject, body);
            }
        }
        return (string.Empty, message);
    }

    /// <summary>Quotes only when the field needs it; embedded quotes are doubled (RFC 4180).</summary>
    private static StringBuilder Quote(StringBuilder sb, string value)
    {
        // An empty value writes nothing, which is an empty CSV field.
        if (value.Length == 0)
        {
            return sb;
        }

        // Plain values pass through unquoted; only the delimiter, a quote, CR or LF force quoting.
        if (value.AsSpan().IndexOfAny(";\"\r\n".AsSpan()) < 0)
        {
            return sb.Append(value);
        }

        sb.Append('"');
        foreach (char c in value)
        {
            if (c == '"')
            {
                sb.Append('"');
            }
            // Line breaks become spaces so the record stays on one physical line; the value a;"b
            // is written as "a;""b".
            sb.Append(c is '\r' or '\n' ? ' ' : c);
        }

        return sb.Append('"');
    }

    /// <summary>Type: Message <- inner Type: Message, for the exception column.</summary>
    private static string DescribeException(Exception ex)
    {
        // Walks the InnerException chain from the outermost exception inward, so an
        // InvalidOperationException wrapping an IOException gives "InvalidOperationException: … <-
        // IOException: …".
        StringBuilder sb = new(128);
        for (Exception? cursor = ex; cursor is not null; cursor = cursor.InnerException)
        {
            if (sb.Length > 0)
            {
                sb.Append(" <- ");
            }

            sb.Append(cursor.GetType().Name).Append(": ").Append(cursor.Message);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Joins the stack frames into a single field, separated by <c> | </c>, so the
    /// ';'-delimited CSV row stays on one line. Falls back to the inner exception's
    /// stack when the exception itself has none.
    /// </summary>
    private static string FlattenStack(Exception ex)
    {
        // An exception that was created but never thrown has a null StackTrace; the inner
        // exception's stack is used then.
        string? stack = ex.StackTrace ?? ex.InnerException?.StackTrace;
        if (string.IsNullOrWhiteSpace(stack))
        {
            return string.Empty;
        }

        StringBuilder sb = new(stack.Length);
        // Splitting on \n and trimming each piece also removes the \r of Windows line endings and
        // the frame indentation; blank pieces are skipped.
        foreach (string raw in stack.Split('\n'))
        {
            string frame = raw.Trim();
            if (frame.Length == 0)
            {
                continue;
            }

            if (sb.Length > 0)
            {
                sb.Append(" | ");
            }

            sb.Append(frame);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Closes the queue, waits (within the timeout) until the records are written,
    /// and flushes the file.
    /// </summary>
    public static async Task ShutdownAsync()
    {
        // Completing the writer makes later Write calls count as dropped, and lets the read loop
        // end once it has drained the queue.
        Queue.Writer.TryComplete();

        if (_writerTask is not null)
        {
            try
            {
                // Waits at most five seconds; a timeout or cancellation is swallowed and shutdown
                // goes on.
                await _writerTask.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
            }
            catch (OperationCanceledException)
            {
            }

            _writerTask = null;
        }

        await FileLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_file is not null)
            {
                try
                {
                    await _file.FlushAsync().ConfigureAwait(false);
                    await _file.DisposeAsync().ConfigureAwait(false);
                }
                catch (IOException)
                {
                }

                _file = null;
            }
        }
        finally
        {
            FileLock.Release();
        }

        // The total is reported on stderr, and only when something was lost.
        long dropped = Interlocked.Read(ref _dropped);
        if (dropped > 0)
        {
            Console.Error.WriteLine($"[log] {dropped} entries were dropped.");
        }
    }

    /// <summary>
    /// Ignores case and surrounding spaces; " Warning " gives Warn, and null, empty or unknown text
    /// falls back to Info.
    /// </summary>
    public static LogLevel ParseLevel(string? text) => text?.Trim().ToLowerInvariant() switch
    {
        "trace" or "verbose"    => LogLevel.Trace,
        "debug"                 => LogLevel.Debug,
        "info" or "information" => LogLevel.Info,
        "warning" or "warn"     => LogLevel.Warn,
        "error"                 => LogLevel.Error,
        "none" or "off"         => LogLevel.None,
        _                       => LogLevel.Info,
    };

    /// <summary>
    /// Three-letter tags keep the console columns aligned; any other level, such as None, gets
    /// three spaces.
    /// </summary>
    private static string Tag(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Info  => "INF",
        LogLevel.Warn  => "WRN",
        LogLevel.Error => "ERR",
        _              => "   ",
    };

    /// <summary>
    /// ANSI codes for bright black, cyan, yellow and red; Info uses the reset code, so it prints in
    /// the default colour.
    /// </summary>
    private static string Color(LogLevel level) => level switch
    {
        LogLevel.Trace => "\x1b[90m",
        LogLevel.Debug => "\x1b[36m",
        LogLevel.Info  => AnsiReset,
        LogLevel.Warn  => "\x1b[33m",
        LogLevel.Error => "\x1b[31m",
        _              => AnsiReset,
    };

    /// <summary>
    /// Null until Initialize; a blank path turns file output off.
    /// </summary>
    private static string? _path;

    /// <summary>File size (bytes) at which it is rotated; 0 disables rotation.</summary>
    private static long _maxBytes;
    /// <summary>
    /// Running size of the current file, set by OpenFile and increased by the writer loop for each
    /// row.
    /// </summary>
    private static long _written;

    /// <summary>
    /// Number of retained rotated files; the oldest is deleted when the limit is reached.
    /// Read on the writer thread while Reconfigure may rewrite it.
    /// </summary>
    private static volatile int _maxFiles = 10;
}
