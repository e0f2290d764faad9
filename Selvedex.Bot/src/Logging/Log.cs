using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Channels;

namespace Selvedex.Bot.Logging
{
    /// <summary>
    /// Asynchronous logging with two sinks: the console and a rotating file.
    ///
    ///   - logging must not slow the trading loop, so writes go through an unbounded
    ///     <see cref="Channel{T}"/> and are written by one background task;
    ///   - entries offered after shutdown are counted as dropped rather than written;
    ///   - the file rotates by size and keeps a bounded number of archives.
    /// </summary>
    public static class Log
    {
        private const string AnsiReset = "\u001b[0m";

        /// <summary>
        /// Unbounded so TryWrite from the trading loop never waits for space; many threads write,
        /// only WriteLoopAsync reads.
        /// </summary>
        private static readonly Channel<Entry> Queue = Channel.CreateUnbounded<Entry>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
        });

        /// <summary>
        /// Set once; later Initialize calls reconfigure the sinks but reuse this task.
        /// </summary>
        private static Task? _writerTask;
        private static StreamWriter? _file;

        /// <summary>
        /// Serialises every use of <see cref="_file"/> between the writer task and callers.
        /// </summary>
        private static readonly SemaphoreSlim FileGate = new(1, 1);

        private static LogLevel _minimum = LogLevel.Info;
        private static bool _console = true;
        private static bool _colors;

        private static int _maxFiles = 10;
        /// <summary>
        /// Counts entries refused after shutdown plus lines the writer failed on; reported once by
        /// ShutdownAsync.
        /// </summary>
        private static long _dropped;

        /// <summary>
        /// Entries accepted by <see cref="Write"/> on a caller's thread, and entries the writer
        /// task has finished with (written, or dropped). The difference between the two is
        /// what <see cref="FlushAsync"/> waits on: a caller that has just logged is often on a
        /// different thread to the one writing the file, and returning before that write has
        /// landed makes the line look missing until the process exits.
        /// </summary>
        private static long _enqueued;
        private static long _processed;

        // File sink bookkeeping.
        private static string? _path;
        private static long _maxBytes;
        private static long _written;

        /// <summary>The level below which nothing is emitted.</summary>
        public static LogLevel Minimum => _minimum;

        /// <summary>
        /// Whether a line at this level would be written by any sink. Lets a caller skip the
        /// formatting of a rejection reason it is only going to discard anyway.
        /// </summary>
        public static bool IsEnabled(LogLevel level) => level >= _minimum;

        /// <summary>
        /// One tap on every line that passes the level gate, with its level, timestamp and
        /// text. Exists for the desktop shell's in-window log viewer. Called on the caller's
        /// thread, not the writer task's.
        /// </summary>
        public static Action<LogLevel, DateTime, string>? Sink { get; set; }

        /// <summary>
        /// Configures the sinks. May be called more than once (for example to switch the
        /// file path or level); the writer task is started only once.
        /// </summary>
        public static void Initialize(Configuration.LoggingOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);

            _minimum = ParseLevel(options.Level);
            _console = options.Console;
            // Colours only when the console is on and output goes to a terminal, so redirected
            // logs carry no escape codes.
            _colors = _console && !Console.IsOutputRedirected;
            // Megabytes to bytes, e.g. 5 gives 5 × 1024 × 1024 = 5,242,880; zero or less disables
            // rotation.
            _maxBytes = options.MaxFileSizeMb > 0 ? options.MaxFileSizeMb * 1024L * 1024L : 0;
            _maxFiles = options.MaxFiles;

            FileGate.Wait();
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

                _path = options.ResolvePath(options.File);
                // Reopens the file on each Initialize call, so a changed path takes effect at once.
                OpenFile();
            }
            finally
            {
                FileGate.Release();
            }

            _writerTask ??= Task.Run(WriteLoopAsync);
        }

        /// <summary>The resolved path of the current log file, or null when file logging is off.</summary>
        public static string? FilePath => _path;

        private static void OpenFile()
        {
            if (string.IsNullOrWhiteSpace(_path))
                return;

            try
            {
                var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                // Append keeps earlier runs' lines; ReadWrite sharing lets a viewer read the file
                // while it is being written.
                var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 8192);
                // Starts the size count at the existing length, so a file already near the limit
                // rotates soon after a restart.
                _written = stream.Length;
                _file = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = false };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Logging must never take the bot down; fall back to the console only.
                Console.Error.WriteLine($"[log] cannot open {_path}: {ex.Message}");
                _file = null;
            }
        }

        private static void RotateIfNeeded()
        {
            // Rotation needs an open file, a positive limit and a written count at or past that
            // limit; otherwise nothing is moved.
            if (_file == null || _maxBytes <= 0 || _written < _maxBytes || string.IsNullOrWhiteSpace(_path))
                return;

            try
            {
                // The writer is closed before any move, because the renames need the file
                // released.
                _file.Flush();
                _file.Dispose();
                _file = null;

                var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
                var name = Path.GetFileNameWithoutExtension(_path);
                var extension = Path.GetExtension(_path);

                // Archive names put the index before the extension, e.g. bot.log becomes
                // bot.1.log, bot.2.log and so on.
                string Slot(int index) => Path.Combine(directory!, $"{name}.{index}{extension}");

                // Shift .9 -> .10 ... so the oldest file falls off the end.
                var oldest = Slot(_maxFiles);
                if (File.Exists(oldest))
                    File.Delete(oldest);

                // Runs from the highest index down so no move lands on a file not yet shifted.
                // With MaxFiles 3, bot.3.log is deleted, then 2→3, 1→2, and the live file→1.
                for (var index = _maxFiles - 1; index >= 1; index--)
                {
                    if (File.Exists(Slot(index)))
                        File.Move(Slot(index), Slot(index + 1), overwrite: true);
                }

                File.Move(_path, Slot(1), overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine($"[log] rotation failed: {ex.Message}");
            }
            finally
            {
                // Always reopens, so after a failed rotation logging continues into the current
                // file rather than stopping.
                OpenFile();
            }
        }

        // ------------------------------------------------------------------ write API ---

        public static void Trace(string message) => Write(LogLevel.Trace, message, null);
        public static void Debug(string message) => Write(LogLevel.Debug, message, null);
        public static void Info(string message) => Write(LogLevel.Info, message, null);
        public static void Warn(string message) => Write(LogLevel.Warn, message, null);
        public static void Error(string message, Exception? exception = null) => Write(LogLevel.Error, message, exception);

        private static void Write(LogLevel level, string message, Exception? exception)
        {
            // Checked before the timestamp and allocation, so disabled levels cost only a
            // comparison.
            if (level < _minimum)
                return;

            // Taken on the caller's thread, so the line shows when it was logged, not when the
            // writer got to it.
            var timestamp = DateTime.Now;

            // TryWrite never blocks; after shutdown it fails and the entry is counted as
            // dropped.
            if (Queue.Writer.TryWrite(new Entry(timestamp, level, message, exception)))
                Interlocked.Increment(ref _enqueued);
            else
                Interlocked.Increment(ref _dropped);

            // Delivered whether or not the writer task accepted it. A failing subscriber must
            // not take the trading loop down, so its exception is contained here.
            if (Sink is { } sink)
            {
                try
                {
                    // The tap receives only the exception's message, not its type name as the file
                    // line does.
                    sink(level, timestamp, exception is null ? message : message + " | " + exception.Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Waits until everything accepted before this call has been written — or
        /// <paramref name="timeout"/> passes, whichever comes first — then flushes the file.
        ///
        /// Compares the writer task's progress with the accepted count rather than looking at
        /// the queue: an entry taken off the queue may not have been written yet.
        /// </summary>
        public static async Task FlushAsync(TimeSpan timeout)
        {
            // The deadline in Stopwatch ticks; e.g. a 2 s timeout at 10,000,000 ticks/s is
            // 20,000,000 ticks ahead.
            var deadline = Stopwatch.GetTimestamp() + (long)(timeout.TotalSeconds * Stopwatch.Frequency);

            // Polls every 5 ms; on timeout it returns without flushing the file.
            while (Interlocked.Read(ref _processed) < Interlocked.Read(ref _enqueued))
            {
                if (Stopwatch.GetTimestamp() >= deadline)
                    return;

                await Task.Delay(5).ConfigureAwait(false);
            }

            await FileGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_file != null)
                    await _file.FlushAsync().ConfigureAwait(false);
            }
            catch (IOException)
            {
            }
            finally
            {
                FileGate.Release();
            }
        }

        // --------------------------------------------------------------- writer loop ----

        private static async Task WriteLoopAsync()
        {
            var sb = new StringBuilder(256);
            var lastFlush = Stopwatch.GetTimestamp();

            // Ends when the writer is completed and the queue is drained, which is what
            // ShutdownAsync waits for.
            await foreach (var entry in Queue.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                await FileGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    sb.Clear();
                    // Invariant culture keeps the time format fixed regardless of the machine's
                    // regional settings.
                    sb.Append(entry.Timestamp.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture))
                      .Append(' ')
                      .Append(Tag(entry.Level))
                      .Append(' ')
                      .Append(entry.Message);

                    if (entry.Exception != null)
                        sb.Append(" | ").Append(entry.Exception.GetType().Name).Append(": ").Append(entry.Exception.Message);

                    var line = sb.ToString();

                    if (_console)
                    {
                        if (_colors)
                        {
                            Console.Out.Write(Color(entry.Level));
                            Console.Out.Write(line);
                            Console.Out.WriteLine(AnsiReset);
                        }
                        else
                        {
                            Console.Out.WriteLine(line);
                        }
                    }

                    if (_file != null)
                    {
                        await _file.WriteLineAsync(line).ConfigureAwait(false);
                        // Counts the line's characters plus the newline's, which is the figure
                        // rotation compares with the limit.
                        _written += line.Length + Environment.NewLine.Length;

                        // Flush immediately for warnings and errors, otherwise at most twice a
                        // second or when the queue runs empty, so a crash does not lose the tail of the log.
                        if (entry.Level >= LogLevel.Warn ||
                            Stopwatch.GetElapsedTime(lastFlush) >= TimeSpan.FromMilliseconds(500) ||
                            !Queue.Reader.TryPeek(out _))
                        {
                            await _file.FlushAsync().ConfigureAwait(false);
                            lastFlush = Stopwatch.GetTimestamp();
                            // Rotation is only checked after a flush, so a file can pass the limit
                            // by up to half a second of lines before it moves.
                            RotateIfNeeded();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing sink must not kill the writer task.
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
                    // Counted whether or not the write landed: a line that could not be
                    // written is still one the writer has dealt with, and a flush that
                    // waited on it would only wait out its own timeout.
                    FileGate.Release();
                    Interlocked.Increment(ref _processed);
                }
            }
        }

        /// <summary>
        /// Stops accepting new entries, drains the queue and closes the file. Safe to
        /// call once at shutdown; further writes are discarded.
        /// </summary>
        public static async Task ShutdownAsync()
        {
            // After completion TryWrite fails, so later Write calls count as dropped instead of
            // queuing.
            Queue.Writer.TryComplete();

            if (_writerTask != null)
            {
                try
                {
                    // Waits at most five seconds for the drain; lines still queued after that are
                    // not written.
                    await _writerTask.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                }
                catch (OperationCanceledException)
                {
                }

                // Cleared so a later Initialize would start a new writer task.
                _writerTask = null;
            }

            await FileGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_file != null)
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
                FileGate.Release();
            }

            // Printed to stderr because the file may already be closed at this point.
            var dropped = Interlocked.Read(ref _dropped);
            if (dropped > 0)
                Console.Error.WriteLine($"[log] {dropped} entries were dropped.");
        }

        /// <summary>
        /// Accepts the common aliases operators actually type, and falls back to
        /// <see cref="LogLevel.Info"/> rather than throwing, because a config typo
        /// should not take the bot down.
        /// </summary>
        public static LogLevel ParseLevel(string? text) => text?.Trim().ToLowerInvariant() switch
        {
            "trace" or "verbose" => LogLevel.Trace,
            "debug" => LogLevel.Debug,
            "info" or "information" => LogLevel.Info,
            "warning" or "warn" => LogLevel.Warn,
            "error" => LogLevel.Error,
            "none" or "off" => LogLevel.None,
            _ => LogLevel.Info,
        };

        /// <summary>
        /// Fixed three-character tags keep the message column aligned; None and unknown levels get
        /// three spaces.
        /// </summary>
        private static string Tag(LogLevel level) => level switch
        {
            LogLevel.Trace => "TRC",
            LogLevel.Debug => "DBG",
            LogLevel.Info => "INF",
            LogLevel.Warn => "WRN",
            LogLevel.Error => "ERR",
            _ => "   ",
        };

        private static string Color(LogLevel level) => level switch
        {
            LogLevel.Trace => "\u001b[90m",
            LogLevel.Debug => "\u001b[36m",
            LogLevel.Info => AnsiReset,
            LogLevel.Warn => "\u001b[33m",
            LogLevel.Error => "\u001b[31m",
            _ => AnsiReset,
        };

        /// <summary>
        /// A value type, so each queued entry carries its fields without a separate heap object for
        /// the entry itself.
        /// </summary>
        private readonly record struct Entry(DateTime Timestamp, LogLevel Level, string Message, Exception? Exception);
    }
}
