namespace Selvedex.Core.Baskets.Learning;

/// <summary>One file in the models folder.</summary>
/// <param name="Version">Registry version for *_latest_vN.json pointers; <c>null</c> for any other file.</param>
/// <param name="Rows">Training-data row count carried in the pointer's <c>data.n</c>; <c>null</c> when unknown.</param>
public sealed record ModelFileRow(string Name, long Bytes, DateTime ModifiedUtc, string Kind, int? Version, int? Rows);
