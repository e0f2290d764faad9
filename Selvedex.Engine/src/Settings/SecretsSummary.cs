using Selvedex.Engine.Configuration;

namespace Selvedex.Engine.Settings;

/// <summary>What the settings page is given about the encrypted credentials — never a value.</summary>
public sealed record SecretsSummary(string State, SecretInfo Demo, SecretInfo Live, SecretInfo Telegram,
    string PasswordSource, IReadOnlyList<string> IgnoredEnv, string? ImportNote, string? Problem);
