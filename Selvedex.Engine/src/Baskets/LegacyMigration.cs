/*
 * Works out which mode and account owned older saved state from its mode and environment strings;
 * LegacyMigration carries a message and whether that state was taken.
 */
using Selvedex.Core.Baskets;

namespace Selvedex.Engine.Baskets;

public sealed record LegacyStateOwner(string Mode, ExecutionMode? Account)
{
    public static LegacyStateOwner? Of(string? mode, string? environment)
    {
        bool paper = IsPaper(mode);
        if (!paper && string.IsNullOrWhiteSpace(environment)) return null;

        if (paper) return new LegacyStateOwner("Paper", null);
        // A null mode is parsed as Demo; only a live result is labelled Live, and the account
        // comes from the non-blank environment text.
        ExecutionModeExtensions.TryParse(mode ?? "Demo", out var requested);
        var account = environment.Trim().Equals("real", StringComparison.OrdinalIgnoreCase) ? ExecutionMode.Live : ExecutionMode.Demo;
        return new LegacyStateOwner(requested.IsLive() ? "Live" : "Demo", account);
    }

    public static bool IsPaper(string? mode) => (mode ?? string.Empty).Trim().Equals("paper", StringComparison.OrdinalIgnoreCase);
}

public sealed record LegacyMigration(string Message, bool Taken);
