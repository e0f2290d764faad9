/*
 * Maps each brokerage account to its own basket state file under dataPath/state and decides which
 * saved state an account may read. ReadablePathFor and MigrateLegacy both start from the account
 * file and the single older shared file. Both rely on LegacyTarget, which uses the document's
 * mode, its pendingSettlements key and an optional LegacyStateOwner to decide which account that
 * shared file belongs to. MigrateLegacy copies the shared file into the account file, keeping
 * whichever copy has the later savedUtc, and then renames the shared file with MoveAside.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selvedex.Core.Baskets;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// Dove ogni conto tiene il suo stato.
/// </summary>
public static class AccountStateFiles
{
    /// <summary>
    /// Il nome dello stato unico della versione precedente (fino alla 5.0), che l'avvio importa una volta.
    /// </summary>
    public const string LegacyName = "baskets_state.json";

    /// <summary>Costruisce il percorso del file di stato di un conto.</summary>
    /// <param name="dataPath">La cartella dei dati.</param>
    /// <param name="account">Il conto, di cui il nome viene costruito.</param>
    /// <returns>Il percorso del file di stato del <paramref name="account"/>.</returns>
    public static string PathFor(string dataPath, ExecutionMode account)
    {
        // A null or blank dataPath throws here before any path is built, and ReadablePathFor and
        // MigrateLegacy get this check through PathFor and LegacyPath.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataPath);

        // The file name carries account.Account(), so each account reads and writes its own file
        // beside the shared LegacyName one.
        return Path.Combine(dataPath, "state", "baskets_state." + account.Account() + ".json");
    }

    /// <summary>
    /// Il percorso del file dello stato unico della versione precedente.
    /// </summary>
    public static string LegacyPath(string dataPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataPath);

        return Path.Combine(dataPath, "state", LegacyName);
    }

    /// <summary>La modalità dichiarata in un documento di stato, o <c>null</c> se non dichiara nessun conto.</summary>
    public static ExecutionMode? ModeOf(JsonElement root)
    {
        // Any of the four failures gives null: the root is not an object, mode is missing, mode is
        // not a string, or mode does not parse. Callers therefore can't tell a missing mode from
        // an unknown one.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("mode", out JsonElement mode)
            || mode.ValueKind != JsonValueKind.String
            || !(ExecutionModeExtensions.TryParse(mode.GetString(), out ExecutionMode account)))
        {
            return null;
        }

        return account;
    }

    /// <summary>
    /// Quando lo stato è stato salvato; <see cref="DateTime.MinValue"/> se il documento non lo dice.
    /// </summary>
    public static DateTime SavedUtcOf(JsonElement root)
    {
        // AssumeUniversal reads a time without an offset as UTC, and AdjustToUniversal converts
        // one that has an offset, so a value ending in +02:00 comes back two hours earlier.
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("savedUtc", out JsonElement saved)
            && saved.ValueKind == JsonValueKind.String
            && DateTime.TryParse(
                saved.GetString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out DateTime moment))
        {
            return moment;
        }

        // MinValue sorts before every real time, so in MigrateLegacy's comparison an undated
        // document never counts as newer.
        return DateTime.MinValue;
    }

    /// <summary>
    /// Su quale conto un documento di stato della versione precedente va preso, e perché si è scelto così.
    /// </summary>
    public static ExecutionMode? LegacyTarget(JsonElement root, ExecutionMode running, LegacyStateOwner? owner, out string why)
    {
        // why stays empty whenever a target is returned, and only the null results fill it.
        why = string.Empty;

        // The raw text is kept rather than parsed, because IsPaper and the messages need it even
        // when TryParse rejects it.
        string? stated = root.ValueKind == JsonValueKind.Object
                         && root.TryGetProperty("mode", out JsonElement mode)
                         && mode.ValueKind == JsonValueKind.String
            ? mode.GetString()
            : null;

        // A state that IsPaper accepts is refused before anything else, even when
        // pendingSettlements or the owner would point to an account.
        if (LegacyStateOwner.IsPaper(stated))
        {
            why = "è del simulatore Paper della 5.0: i suoi basket non sono su nessun conto eToro";
            return null;
        }
        // With no usable mode the state goes to running. ReadablePathFor passes the account it
        // reads for as running, so such a file is readable by every account.
        if (string.IsNullOrWhiteSpace(stated) || !ExecutionModeExtensions.TryParse(stated, out ExecutionMode stateMode))
        {
            return running;
        }
        // A document with a pendingSettlements key is trusted to carry its own mode, which wins
        // over both the owner record and the running account.
        if (root.TryGetProperty("pendingSettlements", out _))
        {
            return stateMode;
        }
        // A recorded owner decides alone. Its Account is taken only when owner.Mode is exactly
        // "Live" or "Demo", compared ordinally, and matches stateMode.IsLive(). A null Account or
        // a mismatch gives null.
        if (owner is not null)
        {
            if (owner.Account is ExecutionMode account)
            {
                bool sameMode = owner.Mode.Equals(
                    stateMode.IsLive() ? "Live" : "Demo",
                    StringComparison.Ordinal);
                if (sameMode)
                {
                    return account;
                }
            }
            why = $"è stato scritto in modalità {stated}, ma la configurazione della 5.0 era in {owner.Mode}: "
                  + "di quale conto fosse non si può dire";
            return null;
        }
        // Without an owner only the live or demo side can be checked, and a match returns running,
        // not stateMode. For example, a stated mode whose IsLive() is false, read while the
        // running one is live, gives null.
        if (stateMode.IsLive() == running.IsLive())
        {
            return running;
        }
        why = $"è della 5.0 in modalità {stated}, che non dice su quale conto operava "
              + "(lo diceva etoro.environment), e l'importazione non l'ha registrato";
        return null;
    }

    /// <summary>
    /// Dove leggere lo stato per questo conto: il suo se c'è, altrimenti quello della versione precedente,
    /// <b>purché sia di quel conto</b>. Di un conto di un'altra modalità non è leggibile.
    /// </summary>
    /// <returns>
    /// Il percorso dello stato da leggere o <c>null</c> quando non c'è uno utilizzabile.
    /// </returns>
    public static string? ReadablePathFor(string dataPath, ExecutionMode account, LegacyStateOwner? owner = null)
    {
        // The account's own file wins without the shared one being opened.
        string current = AccountStateFiles.PathFor(dataPath, account);
        if (File.Exists(current))
        {
            return current;
        }

        string legacy = AccountStateFiles.LegacyPath(dataPath);
        if (!File.Exists(legacy))
        {
            return null;
        }

        bool account_ok;
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(legacy));
            // The shared file is readable only when LegacyTarget names a mode on the same live or
            // demo side as account. A null target, such as a paper state, makes it unreadable.
            account_ok = AccountStateFiles.LegacyTarget(document.RootElement, account, owner, out _) is ExecutionMode target
                         && target.IsLive() == account.IsLive();
        }
        catch (JsonException)
        {
            account_ok = true;
        }

        return account_ok ? legacy : null;
    }

    /// <summary>
    /// Riprende lo stato della versione precedente nel file del conto.
    /// </summary>
    public static LegacyMigration? MigrateLegacy(string dataPath, ExecutionMode running, LegacyStateOwner? owner = null)
    {
        string legacy = AccountStateFiles.LegacyPath(dataPath);
        if (!File.Exists(legacy))
        {
            return null;
        }

        // The bytes are read once and reused for parsing and, when the mode already matches, as
        // the exact copy written out.
        byte[] bytes = File.ReadAllBytes(legacy);
        ExecutionMode account;
        DateTime legacySaved;
        string why;
        string? stated;

        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes);
            // Without this check, a non-object root would pass LegacyTarget as having no mode and
            // be imported into running. Throwing sends it to the illeggibile branch instead.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException("non è un oggetto JSON");
            }
            ExecutionMode? target = AccountStateFiles.LegacyTarget(document.RootElement, running, owner, out why);
            legacySaved = AccountStateFiles.SavedUtcOf(document.RootElement);
            stated = document.RootElement.TryGetProperty("mode", out JsonElement declared)
                     && declared.ValueKind == JsonValueKind.String
                ? declared.GetString()
                : null;
            if (target is ExecutionMode known)
            {
                account = known;
            }
            else
            {
                // A state that can't be placed also leaves LegacyPath, so the next call returns
                // null at the File.Exists check and the message is produced once.
                string stale = AccountStateFiles.MoveAside(legacy, "migrato");
                return new LegacyMigration(
                    $"stato della versione precedente ({LegacyName}) non ripreso: {why}. "
                    + $"Resta com'è come {Path.GetFileName(stale)}; le posizioni del conto si riconciliano dal conto stesso",
                    false);
            }
        }
        catch (JsonException parse)
        {
            string corrupt = AccountStateFiles.MoveAside(legacy, "illeggibile");
            return new LegacyMigration(
                $"{LegacyName} non leggibile ({parse.Message}): spostato in {Path.GetFileName(corrupt)}, "
                + "il motore riparte dalla riconciliazione con il conto",
                false);
        }

        string destination = AccountStateFiles.PathFor(dataPath, account);
        // The bytes are copied unchanged when mode already equals the target's name; otherwise
        // WithMode stamps it. For example, a document with no mode that was attributed to running
        // gains mode set to running.
        byte[] content = string.Equals(stated, account.ToString(), StringComparison.Ordinal)
            ? bytes
            : AccountStateFiles.WithMode(bytes, account);

        string detail;
        // When both files exist the later savedUtc wins. If neither file has one, both are
        // MinValue, the comparison is false and the account file is kept.
        if (!File.Exists(destination))
        {
            AtomicFile.Write(destination, content);
            detail = $"diventa {Path.GetFileName(destination)}";
        }
        else if (legacySaved > AccountStateFiles.SavedUtcOfFile(destination))
        {
            // Lo stato precedente è più recente di quello del conto: lo sostituisce, e quello del conto resta da parte.
            string stale = AccountStateFiles.MoveAside(destination, "precedente");
            AtomicFile.Write(destination, content);
            detail = $"è più recente di {Path.GetFileName(destination)} e ne prende il posto "
                     + $"(il precedente resta come {Path.GetFileName(stale)})";
        }
        else
        {
            detail = $"è meno recente di {Path.GetFileName(destination)}, che resta com'è";
        }

        // The shared file is moved aside even when the account file was kept, so a later call
        // finds nothing to import.
        string kept = AccountStateFiles.MoveAside(legacy, "migrato");
        return new LegacyMigration(
            $"stato del conto {account.Account()} della versione precedente ({LegacyName}): {detail}; "
            + $"l'originale resta come {Path.GetFileName(kept)}",
            true);
    }

    private static byte[] WithMode(byte[] bytes, ExecutionMode account)
    {
        // Re-parsing as a mutable node lets mode be replaced while all other properties are kept.
        // The output is re-indented, so it is not the original bytes.
        JsonObject node = JsonNode.Parse(bytes) as JsonObject
                          ?? throw new JsonException("lo stato salvato non è un oggetto JSON");
        node["mode"] = account.ToString();
        return Encoding.UTF8.GetBytes(node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Sposta un file da una parte con il suo nome e un'etichetta; se quel nome c'è già, aggiunge l'istante,
    /// senza sovrascrivere nulla che c'era già.
    /// </summary>
    public static string MoveAside(string path, string tag)
    {
        // Example: if x.migrato is taken, the next name is x.migrato- plus a yyyyMMddHHmmss UTC
        // stamp. If that also exists, -2 and then -3 are appended, with the stamp recomputed each
        // time.
        string destination = $"{path}.{tag}";
        int attempt = 1;
        while (File.Exists(destination))
        {
            destination = string.Create(CultureInfo.InvariantCulture, $"{path}.{tag}-{DateTime.UtcNow:yyyyMMddHHmmss}{(attempt > 1 ? $"-{attempt}" : string.Empty)}");
            attempt++;
        }
        File.Move(path, destination);
        return destination;
    }

    private static DateTime SavedUtcOfFile(string path)
    {
        // Only JSON errors map to MinValue, so an unparseable account file is replaced by any
        // dated shared state. Read errors still propagate to MigrateLegacy.
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(path));
            return AccountStateFiles.SavedUtcOf(document.RootElement);
        }
        catch (JsonException)
        {
            return DateTime.MinValue;
        }
    }
}
