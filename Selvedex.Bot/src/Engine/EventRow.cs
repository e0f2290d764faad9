using System.Text.Json.Serialization;

namespace Selvedex.Bot.Engine;

/// <summary>
/// One row of the event log.
/// </summary>
public sealed record EventRow(
    [property: JsonPropertyName("time")]    string Time,
    [property: JsonPropertyName("level")]   string Level,
    [property: JsonPropertyName("message")] string Message)
{
    /// <summary>What a list shows for the row: time, level and message.</summary>
    public override string ToString() => $"{Time}  {Level}  {Message}";
}
