/*
 * Reports whether the data directory accepts writes and how much space its drive has, and caches
 * each reading for a set interval. Check reads the last reading under the lock and returns it
 * while it is younger than the interval. Otherwise it runs Probe outside the lock and stores the
 * new result. Probing can take disk time, so the lock guards only the field.
 */
namespace Selvedex.Server.Web;

/// <summary>
/// Measures the data directory on demand. The health endpoint and the setup wizard both need
/// the facts behind <c>setup.disk_ok</c>; computing it in one place keeps them agreeing.
/// </summary>
internal sealed class DiskProbe
{
    private readonly TimeSpan _cacheFor;
    private readonly Lock _gate = new();
    private Reading? _last;
    private string _directory;

    public DiskProbe(string directory, TimeSpan? cacheFor = null)
    {
        _directory = directory;
        // Without a value, a reading is kept for 60 seconds, so a health endpoint polled every few
        // seconds touches the disk about once a minute.
        _cacheFor = cacheFor ?? TimeSpan.FromSeconds(60);
    }

    /// <summary>The directory being measured.</summary>
    public string Directory => _directory;

    /// <summary>
    /// Reads the directory now, or from cache if the last reading is still fresh. Never
    /// throws: an unreadable directory is a negative reading, not a 500.
    /// </summary>
    public Reading Check()
    {
        DateTime now = DateTime.UtcNow;

        Reading? reading;
        using (_gate.EnterScope())
        {
            reading = _last;
        }

        // Age is measured from the reading's own timestamp: with the default, a reading taken at
        // second 0 is reused through second 59.999 and is replaced by a new probe from second 60.
        if (reading is not null && now - reading.CheckedUtc < _cacheFor)
            return reading;

        reading = Probe(now);

        using (_gate.EnterScope())
        {
            _last = reading;
        }

        return reading;
    }

    private Reading Probe(DateTime now)
    {
        bool writable;
        try
        {
            // The directory is created first, so a missing folder that can be made counts as
            // writable instead of failing the probe.
            System.IO.Directory.CreateDirectory(_directory);

            // Create-and-delete rather than reading an ACL: it reflects what actually
            // happens at the next write, including a read-only flag or a full disk.
            string probe = Path.Combine(_directory, ".selvedex-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            writable = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            writable = false;
        }

        // Space is queried separately from the write test, so an unwritable directory can still
        // report free space, and a writable one may report none.
        long? free = null, total = null;
        try
        {
            var drive = new DriveInfo(Path.GetFullPath(_directory));
            free = drive.AvailableFreeSpace;
            total = drive.TotalSize;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                    or ArgumentException)
        {
            // UNC shares and some mapped paths have no drive to ask; the boolean is enough.
        }

        // The reading carries the time that Check passed in, and the cache age is compared against
        // that time.
        return new Reading(writable, free, total, now);
    }

    /// <summary>One measurement of the data directory.</summary>
    /// <param name="Writable">A probe write and delete both succeeded.</param>
    /// <param name="FreeBytes">Bytes available to this process; null when the drive could not be asked.</param>
    /// <param name="TotalBytes">Total drive size; null when the drive could not be asked.</param>
    /// <param name="CheckedUtc">When this was measured, so a caller can judge its age.</param>
    public sealed record Reading(
        bool Writable,
        long? FreeBytes,
        long? TotalBytes,
        DateTime CheckedUtc);
}
