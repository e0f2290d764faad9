namespace Selvedex.Core.News;

/// <summary>
/// Impact class of a calendar event as the calendar feed labels it; None covers labels the feed
/// uses for non-economic entries.
/// </summary>
public enum EventImpact
{
    None,
    Low,
    Medium,
    High,
    Holiday
}
