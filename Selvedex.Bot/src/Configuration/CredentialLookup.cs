namespace Selvedex.Bot.Configuration;

/// <summary>Esito della ricerca di credenziali <b>senza</b> chiavi in chiaro.</summary>
/// <remarks>
/// Porta solo la parte pubblica della chiave, mascherata, mai il segreto.
/// </remarks>
public readonly record struct CredentialLookup(
    /// <summary>True se c'è almeno un record con chiave e segreto validi.</summary>
    bool Found,
    /// <summary>Dove il record valido è stato trovato; <see cref="CredentialSource.None"/> se nessuno.</summary>
    CredentialSource Source,
    /// <summary>Chiave API mascherata (<c>PK8IO…XYZ</c>); vuota se non trovata.</summary>
    string MaskedKey)
{
    /// <summary>
    /// Only the masked key is ever placed in the text; any source without a case, including None,
    /// reads as no credentials.
    /// </summary>
    public string Describe() => Source switch
    {
        CredentialSource.ConfigFile => $"file di configurazione ({MaskedKey})",
        CredentialSource.Environment => $"variabili d'ambiente ({MaskedKey})",
        CredentialSource.SavedStore => $"chiavi salvate ({MaskedKey})",
        CredentialSource.Interactive => $"inserite a mano ({MaskedKey})",
        _ => "nessuna credenziale",
    };
}
