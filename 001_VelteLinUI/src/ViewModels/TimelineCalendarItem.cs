/*
 * Turns a project into a calendar item grouped under itself, with its dates cut to whole days.
 */
using System.Globalization;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels;

// A read-only calendar cell derived from an existing episode (project).
public sealed record TimelineCalendarItem(
    string Id,
    string GroupId,
    string GroupTitle,
    string Title,
    DateTime? StartDate,
    DateTime? EndDate,
    string? Subtitle = null,
    string? Color = null)
{
    public static TimelineCalendarItem FromEpisode(Project project) => new(
        project.Id,
        project.Id,
        project.Name,
        $"Sezon {project.SeasonNumber} · Bölüm {project.EpisodeNumber}",
        ParseDate(project.StartDate),
        ParseDate(project.EndDate));

    /// <summary>
    /// Uses the invariant culture and keeps only the date part; an empty or unparseable string
    /// yields null rather than an exception.
    /// </summary>
    private static DateTime? ParseDate(string value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.Date
            : null;
}
