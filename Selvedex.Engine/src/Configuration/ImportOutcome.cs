namespace Selvedex.Engine.Configuration;

/// <summary>
/// What an import command actually did, as opposed to what the user selected.
/// </summary>
public sealed record ImportOutcome(
    bool Ran,
    bool Deferred,
    IReadOnlyList<string> Imported,
    IReadOnlyList<string> Ignored,
    IReadOnlyList<string> Notes,
    bool ConfigChanged)
{
    public static readonly ImportOutcome Nothing = new(false, false, [], [], [], false);

    public string Note => string.Join(" · ", Notes);
}
