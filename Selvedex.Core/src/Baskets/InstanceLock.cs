/*
 * Uses an exclusively opened file as a per-folder lock that lives as long as the object. Acquire
 * opens the file exclusively (on Windows shared for reading only), overwrites it with the owner's pid, run id, start time and
 * machine, and keeps the handle. Dispose closes and deletes it. A second Acquire on the same path
 * fails while the handle is open, and its error quotes whatever Describe can read of the file.
 */
using System.Globalization;
using System.Text;

namespace Selvedex.Core.Baskets;

/// <summary>
/// Un solo motore per cartella dati. Il lock e' il file stesso, aperto
/// esclusivo: chi arriva dopo legge cosa dice il file. Se il processo
/// muore il lock cade da solo, non c'e' niente da ripulire.
/// </summary>
public sealed class InstanceLock : IDisposable
{
    private readonly FileStream _stream;

    private InstanceLock(FileStream stream, string path)
    {
        _stream = stream;
        Path = path;
    }

    public string Path { get; }

    public static InstanceLock Acquire(string path, string runId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var dir = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        FileStream stream;
        try
        {
            // Su Windows FileShare.Read: esclusiva in scrittura a livello di file, niente race su lock +
            // handle separato; chi arriva dopo puo' solo leggere il contenuto. Altrove FileShare diventa
            // un flock e solo FileShare.None resta esclusivo.
            stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                OperatingSystem.IsWindows() ? FileShare.Read : FileShare.None);
        }
        catch (IOException ex)
        {
            // An IOException on open is taken to mean that another instance holds the file.
            throw new InvalidOperationException(
                $"un'altra istanza di Selvedex sta usando questa cartella dati ({Describe(path)}): fermala prima di avviarne un'altra",
                ex);
        }

        try
        {
            // The file may be left over from a run whose Dispose could not delete it, so old
            // content is cut before writing.
            stream.SetLength(0);
            var payload = $"{{\"pid\":{Environment.ProcessId},\"runId\":\"{runId}\",\"sinceUtc\":\"{DateTime.UtcNow:O}\",\"machine\":\"{Environment.MachineName}\"}}";
            var bytes = Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture, $"{payload}"));
            stream.Write(bytes, 0, bytes.Length);
            // flushToDisk writes through the OS cache, so the owner details are on disk before
            // Acquire returns.
            stream.Flush(flushToDisk: true);
        }
        catch (IOException)
        {
            // Il file e' gia' stato aperto: se non riusciamo a scriverci sopra
            // non possiamo tenerlo aperto.
            stream.Dispose();
            throw;
        }

        return new InstanceLock(stream, path);
    }

    private static string Describe(string path)
    {
        try
        {
            // Opened read-only with full sharing so the probe does not itself contend for the
            // file; any IOException yields "file bloccato".
            using var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(probe, Encoding.UTF8);
            var content = reader.ReadToEnd();
            return content.Length > 0 ? content : "contenuto non leggibile";
        }
        catch (IOException)
        {
            return "file bloccato";
        }
    }

    public void Dispose()
    {
        try
        {
            // The handle is closed first because an open handle can prevent deletion; a file left
            // behind is truncated by the next Acquire.
            _stream.Dispose();
            File.Delete(Path);
        }
        catch (IOException)
        {
            // Il file non si lascia cancellare: lo lasciamo dov'e'.
        }
    }
}
