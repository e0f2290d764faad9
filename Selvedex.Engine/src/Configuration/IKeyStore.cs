namespace Selvedex.Engine.Configuration;

/// <summary>
/// Archivio delle chiavi API eToro.
/// Separato per ambiente: le chiavi Demo e Real sono indipendenti.
/// </summary>
public interface IKeyStore
{
    /// <summary>Descrizione per l'utente.</summary>
    string Description { get; }

    /// <summary>Indica se è possibile salvare.</summary>
    bool CanSave { get; }

    /// <summary>Legge le chiavi di un ambiente.</summary>
    EtoroKeys Load(bool demo);

    /// <summary>Salva le chiavi di un ambiente.</summary>
    void Save(bool demo, EtoroKeys keys);

    /// <summary>Cancella le chiavi salvate di un ambiente.</summary>
    /// <returns>Se è stato effettivamente rimosso qualcosa.</returns>
    bool Clear(bool demo);
}
