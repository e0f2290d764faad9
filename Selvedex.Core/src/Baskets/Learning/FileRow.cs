namespace Selvedex.Core.Baskets.Learning;

/// <summary>One file under the learning folder (telemetry, propositions, registry).</summary>
public sealed record FileRow(string Name, long Bytes, DateTime ModifiedUtc);
