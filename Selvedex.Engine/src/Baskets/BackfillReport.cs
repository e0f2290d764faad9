namespace Selvedex.Engine.Baskets;

using System.Globalization;

/// <summary>
/// What the backfill pass did, one tally per run, surfaced in the cycle note and the activity log.
/// </summary>
/// <param name="Checked">Closed rows compared against the broker history.</param>
/// <param name="Agreeing">Rows whose stored P&amp;L already matched the broker's.</param>
/// <param name="Corrected">Rows reconciled by appending a correction record.</param>
/// <param name="Unverifiable">
/// Rows whose positions could not be rebuilt from the bot's own files or are not yet in the broker
/// history — nothing can be checked.
/// </param>
public sealed record BackfillReport(int Checked, int Agreeing, int Corrected, int Unverifiable)
{
    /// <summary>Nothing was checked — the standing report of a run with no reconcilable rows.</summary>
    public static readonly BackfillReport None = new(0, 0, 0, 0);

    /// <summary>
    /// Of <see cref="Corrected"/>, the rows examined for the first time whose text carried no
    /// "| P&amp;L:" marker.
    /// </summary>
    public int CorrectedLegacy { get; init; }

    /// <summary>An operator sentence for the cycle note and the log.</summary>
    public string Describe()
        => string.Create(CultureInfo.InvariantCulture,
            $"{Checked} righe: {Agreeing} concordi, {Corrected} corrette, {Unverifiable} non verificabili");
}
