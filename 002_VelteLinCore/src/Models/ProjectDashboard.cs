using System.Globalization;

namespace VelteLin.Core.Models;

/// <summary>
/// Dashboard math: which board column counts as Done, task completion, and
/// due-date buckets. Every surface must use these so "completed" and "overdue"
/// mean the same thing everywhere.
///
/// Column membership is explicit: user-defined columns may be named anything, so
/// deciding completion by column name is unsafe. A task counts as done when its
/// status is the Done column and its approval says so; a pending approval keeps
/// it out of the completed count and puts it in the awaiting-approval bucket.
/// </summary>
public static class ProjectDashboard
{
    public const string ApprovedStatus = "approved";

    /// <summary>The supervisor has approved; the director's approval is still to come.</summary>
    public const string SupervisorApprovedStatus = "pending_director";

    /// <summary>
    /// An explicitly flagged column wins, and if several are flagged the first one listed is used.
    /// Otherwise the column with the highest SortOrder is used, and ties go to the first listed. An
    /// empty list falls back to "done". For example, columns with SortOrder 0, 1 and 2 and no flag
    /// give the column with SortOrder 2.
    /// </summary>
    public static string DoneColumn(IEnumerable<BoardColumn> columns) =>
        columns.FirstOrDefault(c => c.IsDoneColumn)?.ColumnId
        is { } flagged ? flagged
        : columns.OrderByDescending(c => c.SortOrder).FirstOrDefault()?.ColumnId ?? "done";

    /// <summary>
    /// Status matches the Done column case-insensitively, but the approval value must be exactly
    /// "approved". A null approval never counts as completed.
    /// </summary>
    public static bool Completed(ProjectTask task, string done) =>
        string.Equals(task.Status, done, StringComparison.OrdinalIgnoreCase)
        && task.DoneApprovalStatus == "approved";

    // Awaiting sign-off: moved to Done but not yet approved. Distinct from
    // overdue and from incomplete-in-progress — this is work waiting on a
    // person, which the dashboard surfaces as its own bucket.
    public static bool Pending(ProjectTask task, string done) =>
        string.Equals(task.Status, done, StringComparison.OrdinalIgnoreCase)
        && task.DoneApprovalStatus is "pending_supervisor" or "pending_director";

    // Calendar date of a due-date value. Timestamps arrive as UTC (trailing
    // "Z"); comparing the raw date prefix against local "today" misclassifies
    // tasks in the hours around local midnight. Convert to local first.
    public static DateTime? Date(string? value)
    {
        // A null or unparseable value gives null, so the task is neither overdue nor upcoming.
        // RoundtripKind keeps a trailing "Z" as UTC. A value with no offset stays as written and
        // is read as a local calendar date.
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var parsed))
            return null;

        var local = parsed.Kind == DateTimeKind.Utc ? parsed.ToLocalTime() : parsed;
        return local.Date;
    }

    /// <summary>
    /// The comparison is strict, so a task due today is not overdue. A pending-approval task is not
    /// completed, so it can be overdue as well.
    /// </summary>
    public static bool Overdue(ProjectTask task, string done, DateTime today) =>
        !Completed(task, done) && Date(task.DueDate) is { } due && due < today.Date;

    /// <summary>
    /// The window is half-open, from today up to but not including today plus days. With days = 7
    /// and today a Monday, it covers Monday to Sunday. If days is zero or less, nothing is
    /// upcoming.
    /// </summary>
    public static bool Upcoming(ProjectTask task, string done, DateTime today, int days) =>
        !Completed(task, done) && Date(task.DueDate) is { } due
        && due >= today.Date && due < today.Date.AddDays(days);

    /// <summary>
    /// An empty or whitespace-only id counts as unassigned, the same as null.
    /// </summary>
    public static bool Unassigned(ProjectTask task) => string.IsNullOrWhiteSpace(task.AssigneeId);

    /// <summary>
    /// The dashboard's default bucket: overdue, awaiting approval, or open and unassigned.
    /// </summary>
    public static bool NeedsAttention(ProjectTask task, string done, DateTime today) =>
        Overdue(task, done, today) || Pending(task, done) || (Unassigned(task) && !Completed(task, done));
}
