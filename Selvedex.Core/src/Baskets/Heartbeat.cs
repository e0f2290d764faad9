/*
 * Status snapshot of a running engine; Inactivity is the time elapsed since Utc.
 */
using System.Text.Json;

namespace Selvedex.Core.Baskets;

public sealed record Heartbeat(
    DateTime Utc, string RunId, string Mode, int OpenBaskets, int PendingBaskets, int Pid, string Note = "")
{
    public TimeSpan Inactivity(DateTime nowUtc) => nowUtc - Utc;
}
