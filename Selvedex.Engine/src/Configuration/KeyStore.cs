/*
 * persists API and user keys per account mode in one encrypted file. Save and Clear read the whole
 * map through LoadAll, change one entry and rewrite everything through Write, so every write
 * re-derives the key. The file layout is header, salt, nonce, tag and ciphertext, with offsets
 * computed from the same constants on both sides. Every read failure degrades to an empty map
 * instead of throwing.
 */
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selvedex.Engine.Configuration;

/// <summary>
///     chiave API e chiave utente di eToro, salvate per modalità (demo o reale).
/// </summary>
public sealed record EtoroKeys(string ApiKey, string UserKey, DateTime SavedUtc)
{
    /// <summary>
    /// complete only when both keys are non-empty; the saved time plays no part.
    /// </summary>
    public bool IsComplete => ApiKey.Length > 0 && UserKey.Length > 0;
}

/// <summary>
///     keystore a file cifrato per le chiavi eToro, una voce per modalità ("demo"/"real").
///
///       - chiave derivata dalla passphrase con PBKDF2-SHA256 (200k iterazioni) e un salt
///         casuale a ogni scrittura;
///       - payload JSON cifrato con AES-GCM: una passphrase sbagliata o un file manomesso
///         danno un keystore vuoto, non un errore;
///       - senza passphrase non si legge e il salvataggio non riesce;
///       - scrittura tramite file temporaneo e rename; fuori da Windows il file resta leggibile
///         e scrivibile solo dal proprietario.
/// </summary>
public sealed class EncryptedFileKeyStore
{
    const int SaltSize = 16;
    const int NonceSize = 12; // AesGcm.NonceByteSizes.MaxSize
    const int TagSize = 16;
    /// <summary>
    /// part of the file contract: a different count derives a different key, so existing files fail
    /// authentication and read as empty.
    /// </summary>
    const int Iterations = 200_000;
    /// <summary>
    /// written first and checked on read, so files without this header are ignored rather than
    /// decrypted.
    /// </summary>
    static readonly byte[] Magic = "ENC1"u8.ToArray();

    readonly string passphrase;

    public EncryptedFileKeyStore(string path, string passphrase)
    {
        Path = path ?? throw new ArgumentNullException(nameof(path));
        // may be empty; then CanSave is false and LoadAll returns nothing without touching the
        // file.
        this.passphrase = passphrase;
    }

    public string Path { get; }

    public bool CanSave => passphrase.Length > 0;

    public bool Exists => File.Exists(Path);

    public EtoroKeys? Load(bool demo) => LoadAll().TryGetValue(Key(demo), out var keys) ? keys : null;

    public void Save(bool demo, EtoroKeys keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        if (!CanSave)
            throw new InvalidOperationException("nessuna passphrase (SELVEDEX_KEY_PASSPHRASE): le chiavi non possono essere salvate su file");

        // reloading the full map first keeps the other mode's entry; only this mode's entry is
        // replaced.
        var all = LoadAll();
        all[Key(demo)] = keys;
        Write(all);
    }

    public bool Clear(bool demo)
    {
        var all = LoadAll();
        if (!all.Remove(Key(demo))) return false;

        if (all.Count == 0) // niente contenitori vuoti su disco
        {
            try { File.Delete(Path); }
            catch (IOException) { /* se non si riesce, sovrascritto al prossimo salvataggio */ }
        }
        else
            Write(all);
        return true;
    }

    static string Key(bool demo) => demo ? "demo" : "real";

    Dictionary<string, EtoroKeys> LoadAll()
    {
        // mode names compare case-insensitively, so "Demo" read from the file still matches
        // Key(true).
        var result = new Dictionary<string, EtoroKeys>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(Path) || passphrase.Length == 0) return result;

        byte[] file;
        try { file = File.ReadAllBytes(Path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return result; }

        // minimum length is header plus salt, nonce and tag: 4+16+12+16 = 48 bytes, and a 48-byte
        // file has an empty ciphertext.
        if (file.Length < Magic.Length + SaltSize + NonceSize + TagSize || !Magic.AsSpan().SequenceEqual(file.AsSpan(0, Magic.Length)))
            return result; // non leggibile come nostro file: niente cancellazioni di autorità

        var salt = file.AsSpan(Magic.Length, SaltSize);
        var nonce = file.AsSpan(Magic.Length + SaltSize, NonceSize);
        var tag = file.AsSpan(Magic.Length + SaltSize + NonceSize, TagSize);
        // everything after the tag is ciphertext, as long as the plaintext because GCM adds no
        // padding.
        var cipher = file.AsSpan(Magic.Length + SaltSize + NonceSize + TagSize);

        var plain = new byte[cipher.Length];
        var key = Derive(salt);
        try
        {
            using var gcm = new AesGcm(key, TagSize);
            // the tag is checked before plaintext is produced; a wrong passphrase derives another
            // key and the check throws.
            gcm.Decrypt(nonce, cipher, tag, plain);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            return result; // passphrase sbagliata (o file manomesso)
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        try
        {
            using var doc = JsonDocument.Parse(plain);
            foreach (var entry in doc.RootElement.EnumerateObject())
            {
                var obj = entry.Value;
                var apiKey = Get(obj, "apiKey");
                var userKey = Get(obj, "userKey");
                // a missing or unparseable timestamp leaves saved at DateTime.MinValue; the entry
                // is still kept.
                DateTime.TryParse(Get(obj, "savedUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var saved);
                if (apiKey.Length > 0 && userKey.Length > 0)
                    result[entry.Name] = new EtoroKeys(apiKey, userKey, saved);
            }
        }
        catch (JsonException)
        {
            // payload autenticato ma non leggibile: nessuna chiave, il prossimo salvataggio lo sovrascrive
            return new Dictionary<string, EtoroKeys>();
        }
        finally
        {
            // decrypted bytes are wiped after parsing, whether or not it succeeded.
            CryptographicOperations.ZeroMemory(plain);
        }
        return result;

        // absent or non-string properties read as empty, which the completeness check above then
        // drops.
        static string Get(JsonElement obj, string name) =>
            obj.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : string.Empty;
    }

    void Write(Dictionary<string, EtoroKeys> all)
    {
        // one object keyed by mode, each holding apiKey, userKey and savedUtc, exactly the shape
        // LoadAll parses.
        var buffer = new ArrayBufferWriter<byte>(512);
        using (var json = new Utf8JsonWriter(buffer))
        {
            json.WriteStartObject();
            foreach (var (mode, keys) in all)
            {
                json.WriteStartObject(mode);
                json.WriteString("apiKey", keys.ApiKey);
                json.WriteString("userKey", keys.UserKey);
                // round-trip format; AssumeUniversal and AdjustToUniversal in LoadAll turn it back
                // into UTC.
                json.WriteString("savedUtc", keys.SavedUtc.ToString("O", CultureInfo.InvariantCulture));
                json.WriteEndObject();
            }
            json.WriteEndObject();
        }

        // a fresh random salt and nonce on each write, so successive saves use a different derived
        // key.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[buffer.WrittenCount];

        var key = Derive(salt);
        try
        {
            using var gcm = new AesGcm(key, TagSize);
            gcm.Encrypt(nonce, buffer.WrittenSpan, cipher, tag);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        var file = new byte[Magic.Length + SaltSize + NonceSize + TagSize + cipher.Length];
        Magic.CopyTo(file, 0);
        salt.CopyTo(file, Magic.Length);
        nonce.CopyTo(file, Magic.Length + SaltSize);
        tag.CopyTo(file, Magic.Length + SaltSize + NonceSize);
        cipher.CopyTo(file, Magic.Length + SaltSize + NonceSize + TagSize);

        var directory = System.IO.Path.GetDirectoryName(Path);
        // GetDirectoryName is empty for a bare file name, and then the current directory is used.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        var temporary = Path + ".tmp"; // stesso filesystem del file vero: il rename resta atomico
        File.WriteAllBytes(temporary, file);
        // overwrite replaces the previous keystore in one step, so a reader sees either the old
        // file or the new one.
        File.Move(temporary, Path, overwrite: true);

        if (!OperatingSystem.IsWindows())
        {
            try { File.SetUnixFileMode(Path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
            { /* solo umask del processo: la cifratura resta la barriera vera */ }
        }
    }

    /// <summary>
    /// 32 bytes gives an AES-256 key; the passphrase's UTF-8 bytes are used untrimmed, so trailing
    /// spaces change the key.
    /// </summary>
    byte[] Derive(ReadOnlySpan<byte> salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, Iterations, HashAlgorithmName.SHA256, 32);
}
