/*
 * Local stand-in code for tests and local runs, shared by the stand-ins in stubs/: the simulated clock.
 */
namespace Selvedex.Stubs;

/// <summary>Simulated time: runs <see cref="Scale"/> times faster than real time from the start of the stand-in.</summary>
public sealed class SimClock(double scale)
{
    public DateTime Anchor { get; } = DateTime.UtcNow;
    public double Scale { get; } = scale;
    public DateTime Now => Sim(DateTime.UtcNow);
    public DateTime Sim(DateTime real) => Anchor + TimeSpan.FromTicks((long)((real - Anchor).Ticks * Scale));
    public DateTime Real(DateTime sim) => Anchor + TimeSpan.FromTicks((long)((sim - Anchor).Ticks / Scale));
}
