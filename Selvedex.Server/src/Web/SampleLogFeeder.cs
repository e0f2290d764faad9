/*
 * Start writes the backlog into the shared LogBuffer and then returns at once, while a detached
 * task appends one more scripted line every four seconds, indexed from 150 so stream and seed form
 * one numbered sequence.
 */
using Selvedex.Engine;

namespace Selvedex.Server.Web;

/// <summary>
///     Sample mode: seed the Log page with back-dated lines (ending at the engine's epoch)
///     and stream a new line every few seconds — so the page shows the awaken/heal narrative
///     even though nothing is running. The seed is only added while the log is still empty.
/// </summary>
internal static class SampleLogFeeder {
    public static void Start(LogBuffer log, SampleReadModel sample, CancellationToken stopping) {
        // Checking Count first means calling Start against an already populated buffer adds no
        // second copy of the backlog.
        if (log.Count == 0) {
            foreach (SampleData.LogLine l in SampleData.LogBacklog(sample.EpochUtc, 150))
                log.Add(l.TimeUtc, l.Level, l.Source, l.Message);
        }

        _ = Task.Run(async () => {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(4));
            long tick = 150; // continue the script where the 150-line backlog left off
            try {
                // Cancelling stopping ends the wait with OperationCanceledException, which the
                // empty catch swallows so the discarded task finishes without an unobserved fault.
                while (await timer.WaitForNextTickAsync(stopping).ConfigureAwait(false)) {
                    SampleData.LogLine line = SampleData.NextLogLine(tick++, DateTime.UtcNow);
                    log.Add(line.TimeUtc, line.Level, line.Source, line.Message);
                }
            }
            catch (OperationCanceledException) { }
        });
    }
}
