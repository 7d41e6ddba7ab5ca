/*
 * Snapshot of one user's activity and task load, stamped with a generation time and a timezone
 * name. The time counters are nullable, so an absent value stays distinct from zero. Presence
 * defaults to "offline", CanViewActivity defaults to true, and the task lists start empty.
 */
namespace VelteLin.Core.Models;

public sealed class SupervisionProfile
{
    public string UserId { get; set; } = "";
    public DateTimeOffset GeneratedAt { get; set; }
    public string Timezone { get; set; } = "";
    public string Presence { get; set; } = "offline";
    public int? ActiveSeconds { get; set; }
    public int? BreakSeconds { get; set; }
    public DateTimeOffset? FirstActivityAt { get; set; }
    /// <summary>
    /// Nothing here fixes how many entries this list has.
    /// </summary>
    public List<int> HourlyActiveSeconds { get; set; } = new();
    public int OpenTaskCount { get; set; }
    public int DeliveredFortnight { get; set; }
    public string? LeaveStatus { get; set; }
    public bool CanViewActivity { get; set; } = true;
    public string? CurrentTaskId { get; set; }
    /// <summary>
    /// Each of the four task lists starts as a new empty list, never null.
    /// </summary>
    public List<SupervisionTask> OpenTasks { get; set; } = new();
    public List<SupervisionTask> CompletedThisWeek { get; set; } = new();
    public List<SupervisionTask> PendingApprovals { get; set; } = new();
    public List<SupervisionTask> OngoingTasks { get; set; } = new();
}
