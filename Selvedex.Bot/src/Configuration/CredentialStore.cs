using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Selvedex.Bot.Configuration;

/// <summary>Coppia di chiavi API Alpaca.</summary>
public readonly record struct StoredCredentials(string KeyId, string SecretKey);

/// <summary>
/// Deposito delle chiavi API nella cartella dati di Selvedex.
/// Su Windows il file è protetto dalla DPAPI dell'utente.
/// </summary>
public static class CredentialStore
{
    /// <summary>
    /// These are the JSON property names of the two slots; they are matched case-insensitively on
    /// load.
    /// </summary>
    private const string PaperKey = "paper";
    private const string LiveKey = "live";

    /// <summary>True se il file è protetto dal sistema operativo.</summary>
    public static bool IsEncrypted => OperatingSystem.IsWindows();

    /// <summary>Cartella che contiene il file delle credenziali.</summary>
    public static string DirectoryPath
    {
        get
        {
            // SELVEDEX_HOME, when set and non-empty, replaces the per-user local application data
            // folder.
            var root = Environment.GetEnvironmentVariable("SELVEDEX_HOME");
            return string.IsNullOrEmpty(root)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selvedex")
                : root;
        }
    }

    /// <summary>Percorso del file delle credenziali memorizzate.</summary>
    public static string FilePath => Path.Combine(DirectoryPath, "credentials.dat");

    public static bool Exists => File.Exists(FilePath);

    /// <summary>Carica le chiavi salvate per l'ambiente indicato, se presenti.</summary>
    public static StoredCredentials? Load(bool paper)
    {
        try
        {
            return LoadAll().TryGetValue(paper ? PaperKey : LiveKey, out var credentials)
                ? credentials
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Salva (o sostituisce) le chiavi per l'ambiente indicato, senza toccare l'altro.</summary>
    public static void Save(bool paper, string keyId, string secretKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        ArgumentException.ThrowIfNullOrWhiteSpace(secretKey);

        var all = LoadAll();
        // Keys are trimmed before saving; the other mode's entry is read and rewritten unchanged.
        all[paper ? PaperKey : LiveKey] = new StoredCredentials(keyId.Trim(), secretKey.Trim());
        Write(all);
    }

    /// <summary>Elimina le chiavi dell'ambiente indicato.</summary>
    public static bool Clear(bool paper)
    {
        Dictionary<string, StoredCredentials> all;
        try
        {
            all = LoadAll();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        // Returns false when that mode had nothing stored, and the file is then not touched.
        if (!all.Remove(paper ? PaperKey : LiveKey))
        {
            return false;
        }

        // When the last entry is removed, the file is deleted rather than left as an empty object.
        if (all.Count == 0)
        {
            Delete();
        }
        else
        {
            Write(all);
        }

        return all.Count > 0 || !Exists;
    }

    /// <summary>Elimina tutte le credenziali memorizzate.</summary>
    public static bool ClearAll()
    {
        if (!Exists)
        {
            return false;
        }

        Delete();
        return !Exists;
    }

    /// <summary>
    /// Chiave come digitata, senza spazi ai bordi; null se vuota o fatta solo di spazi.
    /// </summary>
    public static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Versione mascherata di una chiave, sicura da stampare nei log.
    /// </summary>
    public static string Mask(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "(empty)";
        }

        // Example: a 20-character key shows 4 characters and 12 stars; a 6-character key shows 4
        // and 2; a key of 3 shows "***".
        return value.Length <= 4
            ? new string('*', value.Length)
            : value[..4] + new string('*', Math.Min(12, value.Length - 4));
    }

    // ------------------------------------------------------------------
    // Interno
    // ------------------------------------------------------------------

    private static Dictionary<string, StoredCredentials> LoadAll()
    {
        // Any decryption or parse failure yields an empty result, so callers treat a broken file as
        // no saved keys. A file that cannot be read throws, so that it is never overwritten.
        var result = new Dictionary<string, StoredCredentials>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(FilePath))
        {
            return result;
        }

        var stored = File.ReadAllBytes(FilePath);

        byte[] json;
        try
        {
            json = Unprotect(stored);
        }
        catch (CryptographicException)
        {
            // File di un utente diverso o danneggiato: come se non esistesse.
            return result;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            foreach (var element in document.RootElement.EnumerateObject())
            {
                // Entries missing either field, or with a blank one, are skipped silently.
                var keyId = element.Value.TryGetProperty("keyId", out var k) ? k.GetString() : null;
                var secret = element.Value.TryGetProperty("secretKey", out var s) ? s.GetString() : null;
                if (!string.IsNullOrWhiteSpace(keyId) && !string.IsNullOrWhiteSpace(secret))
                {
                    result[element.Name] = new StoredCredentials(keyId, secret);
                }
            }
        }
        catch (JsonException)
        {
            // After a parse error the whole file is treated as empty, even entries that had
            // already been read.
            return new Dictionary<string, StoredCredentials>();
        }
        finally
        {
            // La JsonElement vive sul buffer del documento: azzerarlo dopo aver copiato le stringhe.
            CryptographicOperations.ZeroMemory(json);
        }

        return result;
    }

    private static void Write(Dictionary<string, StoredCredentials> all)
    {
        // The JSON is built in memory so that it can be encrypted before anything reaches disk.
        var buffer = new ArrayBufferWriter<byte>(256);
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            foreach (var (name, credentials) in all)
            {
                writer.WriteStartObject(name);
                writer.WriteString("keyId", credentials.KeyId);
                writer.WriteString("secretKey", credentials.SecretKey);
                writer.WriteEndObject();
            }

            writer.WriteEndObject();
        }

        // The folder is created on the first save, including under a custom SELVEDEX_HOME.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var protectedBytes = Protect(buffer.WrittenSpan);
        try
        {
            File.WriteAllBytes(FilePath, protectedBytes);
            // Outside Windows, permissions are narrowed only after the write, so the file exists
            // briefly with default mode.
            RestrictPermissions(FilePath);
        }
        finally
        {
            // Fuori da Windows questo buffer contiene le chiavi in chiaro: azzerarlo subito.
            CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    private static void Delete()
    {
        try
        {
            // A file that is locked or in use is left in place without any error.
            File.Delete(FilePath);
        }
        catch (IOException)
        {
        }
    }

    private static byte[] Protect(ReadOnlySpan<byte> plaintext)
    {
        if (OperatingSystem.IsWindows())
        {
            // DPAPI accetta soltanto byte[], quindi una copia va fatta comunque.
#pragma warning disable CA1416 // Availability guarded above by IsWindows.
            return ProtectedData.Protect(plaintext.ToArray(), null, DataProtectionScope.CurrentUser);
#pragma warning restore CA1416
        }

        // Niente DPAPI fuori da Windows: i permessi di file fanno da recinto.
        return plaintext.ToArray();
    }

    private static byte[] Unprotect(byte[] stored)
    {
        if (OperatingSystem.IsWindows())
        {
#pragma warning disable CA1416 // Availability guarded above by IsWindows.
            // CurrentUser scope means another user account cannot decrypt the file; that case
            // fails as CryptographicException.
            return ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser);
#pragma warning restore CA1416
        }

        return stored;
    }

    private static void RestrictPermissions(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // Only the owner may read or write the file.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // Migliore sforzo: su filesystem senza permessi il file resta com'è.
        }
    }
}
