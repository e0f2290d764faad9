/*
 * Loads the interface's 32-byte session key from the config directory, or creates and stores a
 * fresh random one, and reports anything the caller should tell the user through the out string.
 * Reading never fails the caller: a wrong-length file is replaced, and a folder that cannot be
 * read or written yields a key kept only in memory. New keys reach disk through Write. Write fills
 * a uniquely named temporary file, restricts it to the owner on non-Windows systems, then moves it
 * over the final path.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Selvedex.Server.Web;

/// <summary>
/// La chiave di sessione dell'interfaccia: 32 byte casuali in <c>session.key</c>, a
/// fianco di master.key e phrase.key — onesta rispetto a questi ("sigilla, non protegge da chi ha
/// account locale").
/// </summary>
internal static class SessionKey
{
    /// <summary>Il nome del file, nella cartella di configurazione.</summary>
    public const string FileName = "session.key";

    /// <summary>La lunghezza della chiave: 32 byte (256 bit).</summary>
    public const int Size = 32;

    /// <summary>
    /// Legge la chiave di sessione di <paramref name="configDirectory"/>, o ne genera una nuova
    /// (rotazione: invalida le sessioni aperte, quindi serve un nuovo accesso). Una chiave
    /// esistente di lunghezza diversa vale una rotazione, con la nota restituita in
    /// <paramref name="problem"/>. Se il file non si può leggere né scrivere, la chiave
    /// resta in memoria per il solo avvio corrente.
    /// </summary>
    public static byte[] LoadOrCreate(string configDirectory, out string? problem)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configDirectory);
        problem = null;
        var path = Path.Combine(configDirectory, FileName);
        try
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllBytes(path);
                // Only an exact 32-byte file is accepted. A 0-byte or 31-byte file falls through
                // to generation, so every session signed with the old key ends.
                if (existing.Length == Size)
                {
                    return existing;
                }
                problem = $"{FileName} danneggiato: ne creo uno nuovo, le sessioni aperte si chiudono (serve un nuovo accesso)";
            }
            var fresh = RandomNumberGenerator.GetBytes(Size);
            Write(path, fresh);
            return fresh;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Reached only for IO or permission errors. The returned key is never persisted, so
            // the next start makes another one and sessions end again.
            problem = $"{FileName} non leggibile né scrivibile in {configDirectory} ({ex.Message}): le sessioni valgono fino al prossimo riavvio";
            return RandomNumberGenerator.GetBytes(Size);
        }
    }

    private static void Write(string path, byte[] key)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // atomico: un file dimezzato non è un file a 32 byte — non esiste più una chiave e le
        // sessioni crollerebbero al riavvio
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        // The GUID suffix keeps the temporary name unique, so two writers never share one file.
        File.WriteAllBytes(temporary, key);
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                // Permissions are narrowed before the move, so the final path never holds the key
                // with broader rights. If this step fails, the file keeps the default mode.
                File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                // un chmod mancato non blocca il servizio
            }
        }
        try
        {
            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }
}
