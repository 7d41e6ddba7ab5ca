using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>
/// In-memory cache entry for the Calendar page.
/// </summary>
public sealed record CalendarPageSnapshot(
    string Scope,
    string RangeKey,
    DateTimeOffset FetchedAt,
    DateTimeOffset OverviewFetchedAt,
    IReadOnlyList<CalendarEvent> Events,
    IReadOnlyList<Project> Projects,
    IReadOnlyList<UserSummary> Users,
    IReadOnlyList<ProjectTask> Tasks);
