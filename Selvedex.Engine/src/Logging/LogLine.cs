namespace Selvedex.Engine.Logging;

/// <summary>A line of the activity log.</summary>
/// <param name="Level">Importance of the line.</param>
/// <param name="TimeUtc">Moment of the line, UTC.</param>
/// <param name="Source">Where it was written.</param>
/// <param name="Message">The text of the line.</param>
public readonly record struct LogLine(LogLevel Level, DateTime TimeUtc, string Source, string Message);
