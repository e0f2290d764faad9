/*
 * Keeps broker API keys per account and a bot token in one AES-256-GCM file, keyed either from the
 * interface password through PBKDF2-SHA256 or from a random 32-byte key file beside it. The
 * constructor loads the file and sorts it into a state: Empty, Open, LocalKey or Locked. Readers
 * return data only in Open or LocalKey, while writers change the in-memory payload and rewrite the
 * whole file. Unlock re-encrypts a locked file that opens with an older password, and Reset
 * renames both files to timestamped backups. Every state change runs under _gate, and the private
 * helpers assume the caller already holds it.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selvedex.Engine.Configuration;

/// <summary>
/// Deposito delle chiavi eToro e del token Telegram: un file
/// cifrato con AES-256-GCM in data/secrets.enc, chiave derivata con PBKDF2-SHA256 da una password.
/// </summary>
/// <remarks>
/// Regole: (1) senza password dell'interfaccia il deposito è cifrato con una chiave casuale locale in
/// data/secrets.key leggibile solo dall'utente; (2) se la password manca o è errata, i segreti restano cifrati e
/// inaccessibili (mai scartati); solo RICOMINCIA li rimette in uso, mettendoli da parte col nome
/// secrets.enc.yyyyMMdd-HHmmss.bak.
/// </remarks>
public sealed class SecretStore
{
    /// Nome del file del deposito dentro la cartella dati.
    public const string FileName = "secrets.enc";

    /// Nome della chiave locale usata senza password dell'interfaccia.
    public const string LocalKeyFileName = "secrets.key";

    /// Iterazioni PBKDF2 di default; il file le registra e si riapre con le sue anche se cambiano qui.
    public const int DefaultIterations = 600_000;

    /// Soglia minima di iterazioni accettata leggendo un deposito protetto da password.
    public const int MinIterations = 100_000;

    /// <summary>
    /// Upper bound on the iteration count read from a password-protected file; a larger value makes
    /// TryReadFile reject the file.
    /// </summary>
    public const int MaxIterations = 10_000_000;

    /// <summary>
    /// Origin byte stored at offset 4 of the file, recording which kind of key encrypted it.
    /// </summary>
    const byte SourcePassword = 1;
    const byte SourceLocalKey = 2;

    static readonly byte[] Magic = "ENC2"u8.ToArray();
    const int SaltSize = 16;
    const int NonceSize = 12;
    const int TagSize = 16;
    const int KeySize = 32;
    /// <summary>
    /// 4 + 1 + 4 + 16 = 25 bytes. After it come the 12-byte nonce at offset 25, the 16-byte tag at
    /// offset 37 and the ciphertext from offset 53, so 53 bytes is the smallest readable file. The
    /// header is passed as associated data, so a changed origin, count or salt makes decryption
    /// fail.
    /// </summary>
    const int HeaderSize = 4 + 1 + 4 + SaltSize; // magic + origine + iterazioni + salt

    readonly string _password;
    readonly int _iterations;

    byte[] _key;              // chiave AES in uso; null se il deposito non è decifrabile con le info attuali
    byte _source;             // come è derivata la chiave attuale (SourcePassword | SourceLocalKey)
    int _fileIterations;      // 0 per la chiave locale
    Payload _payload = new();
    byte[] _salt = [];        // salt PBKDF2 del file (o azzerato per la chiave locale)

    /// <summary>
    /// Guards all mutable fields below; public members take it and the private helpers run inside
    /// it.
    /// </summary>
    readonly Lock _gate = new();
    SecretStoreState _state;
    /// <summary>
    /// Reason reported while Locked; it is cleared whenever the store becomes readable again or is
    /// reset.
    /// </summary>
    string _problem = string.Empty;

    /// <param name="directory">Cartella dati ({app}/data): dentro vivono secrets.enc e, se serve, secrets.key.</param>
    /// <param name="password">Password dell'interfaccia; vuota se non impostata.</param>
    /// <param name="iterations">Iterazioni solo per leggere/creare depositi protetti da password dell'interfaccia.</param>
    public SecretStore(string directory, string password, int iterations = DefaultIterations)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        Directory = directory;
        FilePath = Path.Combine(directory, FileName);
        KeyPath = Path.Combine(directory, LocalKeyFileName);
        _password = password ?? string.Empty;
        // A count of zero or less becomes 1, so PBKDF2 always gets a positive count.
        _iterations = Math.Max(1, iterations);
        // Loading runs in the constructor, so a local-key file that must move under the password
        // is rewritten here, and an IO exception from that rewrite escapes the constructor.
        lock (_gate) LoadLocked();
    }

    /// <summary>Cartella dati in cui vivono secrets.enc e secrets.key.</summary>
    public string Directory { get; }

    /// <summary>Percorso del file cifrato.</summary>
    public string FilePath { get; }

    /// <summary>Percorso della chiave locale (usata solo senza password dell'interfaccia).</summary>
    public string KeyPath { get; }

    /// <summary>True se l'interfaccia proteggerà le nuove scritture con la password dell'interfaccia.</summary>
    public bool HasPassword => _password.Length > 0;

    /// <summary>Stato del deposito: vuoto, aperto, aperto con chiave locale oppure bloccato.</summary>
    public SecretStoreState State { get { lock (_gate) return _state; } }

    /// <summary>Stato scritto lato browser: open, locked, localKey oppure empty.</summary>
    public string StateName => State switch
    {
        SecretStoreState.Open => "open",
        SecretStoreState.Locked => "locked",
        SecretStoreState.LocalKey => "localKey",
        _ => "empty",
    };

    /// <summary>Cosa impedisce la decifratura (vuoto se il deposito è aperto o non esiste).</summary>
    public string Problem { get { lock (_gate) return _problem; } }

    /// <summary>Nota da loggare una volta all'avvio (null se nulla da segnalare).</summary>
    public string? OpenNote { get; private set; }

    /// <summary>Chiavi eToro salvate per l'ambiente; null se assenti o il deposito non è decifrabile/aperto.</summary>
    public EtoroKeys? Etoro(bool demo)
    {
        // Only entries holding both keys are returned, and a store that is neither Open nor
        // LocalKey yields null even if its payload holds data.
        lock (_gate)
            return _state is SecretStoreState.Open or SecretStoreState.LocalKey
                && _payload.Etoro.TryGetValue(Account(demo), out var keys) && keys.IsComplete ? keys : null;
    }

    /// <summary>Token Telegram salvato; vuoto se assente o il deposito non è decifrabile/aperto.</summary>
    public string? TelegramToken
    {
        get
        {
            lock (_gate)
                return _state is SecretStoreState.Open or SecretStoreState.LocalKey ? _payload.TelegramToken : string.Empty;
        }
    }

    /// <summary>Descrizione sicura (mascherata) delle chiavi eToro dell'ambiente, per il browser.</summary>
    public SecretInfo DescribeEtoro(bool demo)
    {
        var keys = Etoro(demo);
        // Parse fills a missing savedUtc with DateTime.MinValue, which equals default, so such
        // entries report no save time instead of the year 1.
        return keys is null ? SecretInfo.None : new SecretInfo(true, KeyStores.Mask(keys.ApiKey), keys.SavedUtc == default ? null : keys.SavedUtc);
    }

    /// <summary>Descrizione sicura del token Telegram, per il browser.</summary>
    public SecretInfo DescribeTelegram()
    {
        lock (_gate)
        {
            // Same state check as TelegramToken, and an empty token also counts as absent.
            return _state is SecretStoreState.Open or SecretStoreState.LocalKey && _payload.TelegramToken.Length > 0
                ? new SecretInfo(true, KeyStores.Mask(_payload.TelegramToken), _payload.TelegramSavedUtc)
                : SecretInfo.None;
        }
    }

    /// <summary>Salva le chiavi eToro di un ambiente nel file cifrato (le altre voci restano intatte).</summary>
    public void SaveEtoro(bool demo, EtoroKeys keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Checked before taking the lock, so an incomplete pair is never written.
        if (!keys.IsComplete) throw new ArgumentException("servono entrambe le chiavi (x-api-key e x-user-key)", nameof(keys));
        lock (_gate)
        {
            // Throws while Locked, so a write cannot overwrite secrets still encrypted under a key
            // that is not known. In Empty state it creates the first key, which may write
            // secrets.key.
            EnsureWritable();
            // The account key is "demo" or "real", and the dictionary ignores case, so an entry
            // parsed as "Demo" is replaced as well.
            _payload.Etoro[Account(demo)] = keys;
            WriteLocked();
        }
    }

    /// <summary>Rimuove le chiavi eToro di un ambiente; false se non c'erano.</summary>
    public bool ClearEtoro(bool demo)
    {
        lock (_gate)
        {
            EnsureWritable();
            // Returns false without rewriting the file when the entry is absent.
            if (!_payload.Etoro.Remove(Account(demo))) return false;
            WriteLocked();
            return true;
        }
    }

    /// <summary>Salva il token Telegram nel file cifrato (le altre voci restano intatte).</summary>
    public void SaveTelegramToken(string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        lock (_gate)
        {
            EnsureWritable();
            // The whitespace-only case is rejected above, so the trimmed token is not empty.
            _payload.TelegramToken = token.Trim();
            _payload.TelegramSavedUtc = DateTime.UtcNow;
            WriteLocked();
        }
    }

    /// <summary>Rimuove il token Telegram; false se non c'era.</summary>
    public bool ClearTelegramToken()
    {
        lock (_gate)
        {
            EnsureWritable();
            if (_payload.TelegramToken.Length == 0) return false;
            _payload.TelegramToken = string.Empty;
            _payload.TelegramSavedUtc = null;
            WriteLocked();
            return true;
        }
    }

    /// <summary>
    /// Sblocca un deposito cifrato con una password precedente: lo decifra con quella password e lo
    /// ricifra con una chiave nuova, derivata dalla password dell'interfaccia attuale oppure, se non
    /// c'è, con una chiave locale.
    /// </summary>
    public bool Unlock(string? previousPassword, out string message)
    {
        lock (_gate)
        {
            // Only a Locked store can be unlocked; an open or empty one is left as it is.
            if (_state != SecretStoreState.Locked) { message = "il deposito dei segreti non è bloccato"; return false; }
            if (string.IsNullOrEmpty(previousPassword)) { message = "serve la password precedente"; return false; }
            // Only a well-formed password-origin file can be opened with a password. A failed read
            // leaves source at 0 and selects the damaged-file message, while a valid local-key
            // file selects the message about secrets.key.
            if (!TryReadFile(out var raw, out var source, out var iterations, out var salt) || source != SourcePassword)
            {
                message = source == SourceLocalKey
                    ? "il deposito è cifrato con la chiave locale (secrets.key), che non c'è più: solo «ricomincia» lo rimette in uso"
                    : "il file dei segreti è danneggiato: solo «ricomincia» lo rimette in uso";
                return false;
            }
            // La password precedente deve aprire il deposito; le chiavi vengono poi ricifrate con una chiave nuova.
            byte[] previous = DeriveKey(previousPassword, salt, iterations);
            try
            {
                // A wrong password fails GCM authentication, so the store stays Locked and
                // _payload is unchanged.
                if (!TryDecrypt(raw, previous, out var loaded)) { message = "la password precedente non apre il deposito dei segreti"; return false; }
                _payload = loaded;
            }
            finally { CryptographicOperations.ZeroMemory(previous); }
            // Dropping the key and marking the store Empty makes PrepareNewKey produce fresh
            // material: a new salt with the current password, or a new secrets.key when no
            // password is set. WriteLocked then moves the state to Open or LocalKey.
            _key = null;
            _state = SecretStoreState.Empty;
            PrepareNewKey();
            WriteLocked();
            _problem = string.Empty;
            message = HasPassword ? "segreti sbloccati e cifrati con la password attuale" : "segreti sbloccati e cifrati con la chiave locale";
            return true;
        }
    }

    /// <summary>
    /// Mette da parte il file così com'è e riparte da un deposito vuoto. Restituisce il nome del
    /// backup creato, o null se non c'era nessun file.
    /// </summary>
    public string? Reset()
    {
        lock (_gate)
        {
            // One UTC stamp names both backups, so a store file and its key file moved together
            // share the same suffix.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            string? backup = null;
            if (File.Exists(FilePath))
            {
                backup = FilePath + "." + stamp + ".bak";
                // With overwrite set, a second reset within the same second replaces the earlier
                // backup.
                File.Move(FilePath, backup, overwrite: true);
            }
            // The key file is moved too, so no old secrets.key stays beside the fresh store.
            if (File.Exists(KeyPath)) File.Move(KeyPath, KeyPath + "." + stamp + ".bak", overwrite: true);
            _payload = new Payload();
            _key = null;
            _salt = [];
            _state = SecretStoreState.Empty;
            _problem = string.Empty;
            // The value is the full backup path, since FilePath already includes the directory.
            return backup;
        }
    }

    // ───────────────────────────── interni (sotto _gate) ─────────────────────────────

    static string Account(bool demo) => demo ? "demo" : "real";

    void EnsureWritable()
    {
        if (_state == SecretStoreState.Locked)
            throw new InvalidOperationException("deposito dei segreti bloccato (" + _problem + "): sbloccalo con la password precedente o ricomincia da Impostazioni");
        // In Empty state there is no key yet, so the first write creates one.
        if (_key is null) PrepareNewKey();
    }

    /// <summary>
    /// Chooses the key for the next write. With an interface password it draws a new random salt
    /// and runs PBKDF2 at the configured count; otherwise it makes a random 32-byte key.
    /// </summary>
    void PrepareNewKey()
    {
        if (HasPassword)
        {
            _source = SourcePassword;
            _fileIterations = _iterations;
            _salt = RandomNumberGenerator.GetBytes(SaltSize);
            _key = DeriveKey(_password, _salt, _fileIterations);
            return;
        }
        _source = SourceLocalKey;
        _fileIterations = 0;
        // The header salt field is zero-filled because no derivation uses it.
        _salt = new byte[SaltSize];
        _key = RandomNumberGenerator.GetBytes(KeySize);
        // The key file is written right away, before the store file that it will encrypt.
        WriteAtomically(KeyPath, _key);
    }

    void LoadLocked()
    {
        // Starts from an empty payload and no key, so each failure branch below leaves nothing
        // readable.
        _payload = new Payload();
        _key = null;
        _problem = string.Empty;
        // A missing file means Empty, not Locked; the first save creates it.
        if (!File.Exists(FilePath)) { _state = SecretStoreState.Empty; return; }
        if (!TryReadFile(out var raw, out var source, out var iterations, out var salt))
        {
            Lock("il file secrets.enc non è leggibile o è danneggiato");
            return;
        }
        if (source == SourcePassword)
        {
            // A password-origin file with no current password stays Locked, and its bytes on disk
            // are left untouched.
            if (!HasPassword) { Lock("i segreti sono cifrati con una password dell'interfaccia, ma ora non ce n'è nessuna"); return; }
            var key = DeriveKey(_password, salt, iterations);
            if (!TryDecrypt(raw, key, out var loaded))
            {
                CryptographicOperations.ZeroMemory(key);
                Lock("i segreti sono cifrati con un'altra password dell'interfaccia");
                return;
            }
            _payload = loaded;
            // The derived key and the file's salt and count are kept, so later writes reuse them
            // instead of deriving again.
            _key = key;
            _salt = salt;
            _source = SourcePassword; _fileIterations = iterations;
            _state = SecretStoreState.Open;
            return;
        }

        // Deposito con chiave locale: serve il file secrets.key integro.
        var localKey = ReadLocalKey();
        if (localKey is null)
        {
            Lock("i segreti sono cifrati con la chiave locale secrets.key, che manca o è danneggiata");
            return;
        }
        // A key file of the right length that fails authentication also locks the store and leaves
        // both files as they are.
        if (!TryDecrypt(raw, localKey, out var localPayload)) { Lock("la chiave locale secrets.key non apre i segreti"); return; }

        _payload = localPayload;
        if (!HasPassword)
        {
            // The salt read here is the zero-filled field written by PrepareNewKey for local-key
            // files.
            _key = localKey; _salt = salt; _source = SourceLocalKey; _fileIterations = 0;
            _state = SecretStoreState.LocalKey;
            return;
        }
        // Riparte da una nuova chiave protetta dall'interfaccia, poi rimuove il file con chiave locale.
        // Finché il deposito non viene chiuso con un salvataggio riuscito, la chiave locale va conservata.
        CryptographicOperations.ZeroMemory(localKey);
        _state = SecretStoreState.Empty;
        PrepareNewKey();
        WriteLocked();
        // Runs only after WriteLocked has returned. Delete errors are ignored: the store now has
        // the password origin, and that load path does not read secrets.key.
        try { File.Delete(KeyPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // OpenNote is set only on this migration path.
        OpenNote = "segreti cifrati di nuovo con la password dell'interfaccia; la chiave locale secrets.key è stata eliminata";
    }

    void Lock(string why)
    {
        // Locking keeps the file as it is and records the reason that Problem and EnsureWritable
        // report.
        _state = SecretStoreState.Locked;
        _problem = why;
    }

    byte[]? ReadLocalKey()
    {
        try
        {
            var bytes = File.Exists(KeyPath) ? File.ReadAllBytes(KeyPath) : [];
            // Any length other than 32 bytes, including an empty or missing file, counts as
            // missing.
            return bytes.Length == KeySize ? bytes : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    bool TryReadFile(out byte[] raw, out byte source, out int iterations, out byte[] salt)
    {
        source = 0; iterations = 0; salt = [];
        try { raw = File.ReadAllBytes(FilePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { raw = []; return false; }
        // A file shorter than 53 bytes or with the wrong magic is not treated as a store.
        if (raw.Length < HeaderSize + NonceSize + TagSize || !raw.AsSpan(0, Magic.Length).SequenceEqual(Magic)) return false;
        source = raw[4];
        // Little-endian 32-bit count at offsets 5 to 8, followed by the salt at offsets 9 to 24.
        iterations = BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(5, 4));
        salt = raw.AsSpan(9, SaltSize).ToArray();
        return source switch
        {
            SourcePassword => iterations >= Math.Min(MinIterations, _iterations) && iterations <= MaxIterations,
            SourceLocalKey => true,
            _ => false,
        };
    }

    static bool TryDecrypt(byte[] raw, byte[] key, out Payload payload)
    {
        payload = new Payload();
        var header = raw.AsSpan(0, HeaderSize);
        var nonce = raw.AsSpan(HeaderSize, NonceSize);
        var tag = raw.AsSpan(HeaderSize + NonceSize, TagSize);
        var cipher = raw.AsSpan(HeaderSize + NonceSize + TagSize);
        // GCM ciphertext has the same length as the plaintext, so the buffer matches exactly.
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            // A wrong key or any altered header, nonce, tag or ciphertext byte throws, and the
            // catch below turns that into false.
            aes.Decrypt(nonce, cipher, tag, plain, header);
            payload = Payload.Parse(plain);
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException or JsonException) { return false; }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    void WriteLocked()
    {
        if (_key is null) PrepareNewKey();
        var plain = _payload.Serialize();
        var raw = new byte[HeaderSize + NonceSize + TagSize + plain.Length];
        Magic.CopyTo(raw, 0);
        // Header fields are filled before encryption because the whole header is authenticated as
        // associated data.
        raw[4] = _source;
        BinaryPrimitives.WriteInt32LittleEndian(raw.AsSpan(5, 4), _fileIterations);
        _salt.CopyTo(raw, 9);
        // A fresh random 12-byte nonce is drawn on every write, since GCM needs a unique nonce per
        // key.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        nonce.CopyTo(raw, HeaderSize);
        try
        {
            using var aes = new AesGcm(_key!, TagSize);
            aes.Encrypt(nonce, plain, raw.AsSpan(HeaderSize + NonceSize + TagSize), raw.AsSpan(HeaderSize + NonceSize, TagSize),
                raw.AsSpan(0, HeaderSize));
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
        WriteAtomically(FilePath, raw);
        // A completed write is what makes an Empty store readable, with the state taken from the
        // key's origin.
        _state = _source == SourcePassword ? SecretStoreState.Open : SecretStoreState.LocalKey;
    }

    /// <summary>Scrittura per file temporaneo + sostituzione, leggibile e scrivibile solo dall'utente.</summary>
    static void WriteAtomically(string path, byte[] content)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
        // The temporary file sits next to the target under a random name, so the final Move
        // renames it over the old file within one directory.
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(tmp, content);
        if (!OperatingSystem.IsWindows())
        {
            // Permissions are narrowed to owner read/write before the rename, so the replaced file
            // carries them. Failures are ignored, and Windows keeps its default permissions.
            try { File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException) { }
        }
        try
        {
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(tmp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    static byte[] DeriveKey(string password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, KeySize);

    /// <summary>Contenuto cifrato: etoro → { ambiente → (apiKey, userKey, savedUtc) }, telegram → token.</summary>
    sealed class Payload
    {
        /// <summary>
        /// Keys ignore case, so "demo" and "Demo" are the same entry.
        /// </summary>
        public Dictionary<string, EtoroKeys> Etoro { get; } = new(StringComparer.OrdinalIgnoreCase);
        public string TelegramToken { get; set; } = string.Empty;
        public DateTime? TelegramSavedUtc { get; set; }

        public byte[] Serialize()
        {
            var output = new System.Buffers.ArrayBufferWriter<byte>(512);
            using (var json = new Utf8JsonWriter(output))
            {
                json.WriteStartObject();
                json.WriteStartObject("etoro");
                foreach (var (profile, keys) in Etoro)
                {
                    json.WriteStartObject(profile);
                    json.WriteString("apiKey", keys.ApiKey);
                    json.WriteString("userKey", keys.UserKey);
                    // The round-trip "O" format is read back by Time as UTC.
                    json.WriteString("savedUtc", keys.SavedUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                    json.WriteEndObject();
                }
                json.WriteEndObject();
                json.WriteStartObject("telegram");
                json.WriteString("botToken", TelegramToken);
                // A missing time is written as an empty string, which Time turns back into null.
                json.WriteString("savedUtc", TelegramSavedUtc?.ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
                json.WriteEndObject();
                json.WriteEndObject();
            }
            return output.WrittenSpan.ToArray();
        }

        public static Payload Parse(byte[] json)
        {
            var payload = new Payload();
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.TryGetProperty("etoro", out var profiles) && profiles.ValueKind == JsonValueKind.Object)
                foreach (var profile in profiles.EnumerateObject())
                {
                    var apiKey = Get(profile.Value, "apiKey");
                    var userKey = Get(profile.Value, "userKey");
                    // Entries missing either key are dropped while parsing, so readers only see
                    // complete pairs from the file.
                    if (apiKey.Length > 0 && userKey.Length > 0)
                        payload.Etoro[profile.Name] = new EtoroKeys(apiKey, userKey, Time(Get(profile.Value, "savedUtc")) ?? DateTime.MinValue);
                }
            if (root.TryGetProperty("telegram", out var telegram) && telegram.ValueKind == JsonValueKind.Object)
            {
                payload.TelegramToken = Get(telegram, "botToken");
                payload.TelegramSavedUtc = Time(Get(telegram, "savedUtc"));
            }
            return payload;
        }

        static string Get(JsonElement element, string name)
            => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;

        static DateTime? Time(string text)
            => DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var value) ? value : null;
    }
}
