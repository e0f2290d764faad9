/*
 * Possible states of the secret store, one value for each.
 */
namespace Selvedex.Engine.Configuration;

/// <summary>The state of the secret store.</summary>
public enum SecretStoreState
{
    Empty,
    Open,
    Locked,
    LocalKey,
}
