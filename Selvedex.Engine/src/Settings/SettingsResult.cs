/*
 * Result records for settings saves and credential actions, each carrying a success flag, a
 * message and a restart state; SettingsResult derives its HTTP status, while SecretActionResult
 * stores one, defaulting to 200.
 */
using System.Collections.Generic;

namespace Selvedex.Engine.Settings;

/// <summary>Outcome of writing one settings path.</summary>
/// <param name="Path">The settings path, e.g. <c>Notifier:CadenceMinutes</c>.</param>
/// <param name="Applied">The value now in effect.</param>
/// <param name="Message">An optional message for this path.</param>
public sealed record SettingsPathResult(
    string Path,
    string Applied,
    string Message);

/// <summary>Result of a bulk settings save.</summary>
/// <param name="Ok">False when any path failed validation.</param>
/// <param name="Message">The result message.</param>
/// <param name="Results">One entry per changed path.</param>
/// <param name="Restart">"none" | "needsPhrase" | "done" | "refused".</param>
/// <param name="Errors">Map of path -> message for every invalid field.</param>
public sealed record SettingsResult(
    bool Ok,
    string Message,
    IReadOnlyList<SettingsPathResult> Results,
    string Restart,
    IReadOnlyDictionary<string, string> Errors)
{
    public const string RestartNone = "none";

    public const string RestartDone = "done";

    public const string RestartNeedsPhrase = "needsPhrase";

    public const string RestartRefused = "refused";

    /// <summary>
    /// Restart is checked before Ok, so needsPhrase or refused gives 409 even when Ok is false;
    /// otherwise Ok false gives 400, e.g. Restart "none" with a failed field, and success gives
    /// 200.
    /// </summary>
    public int HttpStatus => Restart switch
    {
        RestartNeedsPhrase or RestartRefused => 409,
        _ when !Ok => 400,
        _ => 200,
    };
}

/// <summary>Result of a credential/test action such as rotation or a service test.</summary>
public sealed record SecretActionResult(
    bool Ok,
    string Message,
    string Restart = SettingsResult.RestartNone,
    int HttpStatus = 200)
{
    /// <summary>
    /// Outside the positional parameters, so it is set only by an object initializer and defaults
    /// to empty.
    /// </summary>
    public string Detail { get; init; } = string.Empty;
}
