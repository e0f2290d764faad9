/*
 * shared names for the passphrase variable and the key file, a helper that masks secrets, and
 * SecretInfo, which pairs the masked text with presence and save time.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Selvedex.Engine.Configuration;

/// <summary>
///     costanti e utilità comuni dei keystore: la variabile d'ambiente della passphrase, il nome
///     del file delle chiavi eToro e il mascheramento dei segreti per la visualizzazione.
/// </summary>
public static class KeyStores
{
    public const string PassphraseVariable = "SELVEDEX_KEY_PASSPHRASE";

    public const string FileName = "etoro.keys.enc";

    /// <summary>Il valore senza spazi ai bordi; null se manca o è vuoto.</summary>
    public static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public static string Mask(string value) =>
        string.IsNullOrEmpty(value) ? "(vuota)" : value.Length <= 6 ? new string('*', value.Length) : value[..6] + new string('*', Math.Min(12, value.Length - 6));
}

/// <summary>
///     presenza di un segreto nel keystore: il valore mascherato e la data di salvataggio, se nota.
/// </summary>
public sealed record SecretInfo(bool Present, string Masked, DateTime? SavedUtc)
{
    public static readonly SecretInfo None = new(false, string.Empty, null);
}
