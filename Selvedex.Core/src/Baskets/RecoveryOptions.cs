/*
 * Holds recovery timing, with defaults of 10 minutes, 15 minutes and a 30-second heartbeat.
 * Validate throws InvalidOperationException at the first value outside its inclusive range.
 */
namespace Selvedex.Core.Baskets;

/// <summary>
/// La sezione "Recovery" di strategy.json.
/// </summary>
public sealed class RecoveryOptions
{
    /// <summary>
    /// Soglia in minuti, fra 1 e 1440.
    /// </summary>
    public int ThresholdMinutes { get; set; } = 10;

    /// <summary>
    /// Minuti di warmup, fra 0 e 1440.
    /// </summary>
    public int WarmupMinutes { get; set; } = 15;

    /// <summary>Intervallo in secondi fra due heartbeat, fra 5 e 600.</summary>
    public int HeartbeatSeconds { get; set; } = 30;

    public void Validate()
    {
        if (ThresholdMinutes is < 1 or > 1440)
            throw new InvalidOperationException("strategy.json: 'recovery.thresholdMinutes' deve essere fra 1 e 1440.");
        // Warmup may be 0, while the threshold must be at least 1 minute.
        if (WarmupMinutes is < 0 or > 1440)
            throw new InvalidOperationException("strategy.json: 'recovery.warmupMinutes' deve essere fra 0 e 1440.");
        if (HeartbeatSeconds is < 5 or > 600)
            throw new InvalidOperationException("strategy.json: 'recovery.heartbeatSeconds' deve essere fra 5 e 600.");
    }
}
