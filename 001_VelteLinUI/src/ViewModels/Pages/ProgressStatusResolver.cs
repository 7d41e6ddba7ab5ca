/*
 * Maps a section's tasks to one display status: no tasks means not required, all done and approved
 * means completed, approved only once the project itself is completed, all done means completed
 * pending, any mix or unrecognized status means in progress, and otherwise not started.
 */
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public static class ProgressStatusResolver
{
    public static ProgressStatusInfo Resolve(
        IReadOnlyList<ProjectTask> sectionTasks,
        bool isProjectCompleted,
        bool dark)
    {
        if (sectionTasks.Count == 0)
            return ProgressStatusInfo.NotRequired(dark);
        // Both fields are compared case-insensitively but untrimmed here, unlike the normalized
        // list below.
        if (sectionTasks.All(t =>
                string.Equals(t.Status, "done", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(t.DoneApprovalStatus, "approved", StringComparison.OrdinalIgnoreCase)))
        {
            return isProjectCompleted
                ? ProgressStatusInfo.CompletedApproved(dark)
                : ProgressStatusInfo.CompletedPending(dark);
        }
        if (sectionTasks.All(t => string.Equals(t.Status, "done", StringComparison.OrdinalIgnoreCase)))
            return ProgressStatusInfo.CompletedPending(dark);

        var statuses = sectionTasks
            .Select(t => (t.Status ?? string.Empty).Trim().ToLowerInvariant())
            .ToList();
        // A null status becomes "" and counts as unknown, which yields InProgress.
        var hasUnknown = statuses.Any(s =>
            s is not ("todo" or "done"));
        var hasMixed =
            statuses.Any(s => s == "todo") &&
            statuses.Any(s => s == "done");
        if (hasUnknown || hasMixed)
            return ProgressStatusInfo.InProgress(dark);

        return ProgressStatusInfo.NotStarted(dark);
    }
}
