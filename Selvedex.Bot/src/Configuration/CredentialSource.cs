namespace Selvedex.Bot.Configuration;

/// <summary>Origine delle credenziali in uso.</summary>
public enum CredentialSource
{
    /// <summary>
    /// The default value, used when no keys were found.
    /// </summary>
    None = 0,
    ConfigFile = 1,
    Environment = 2,
    SavedStore = 3,
    Interactive = 4,
}
