namespace VelteLin.Core.Models;

/// <summary>An agenda line of a meeting; Status is "open", "active" or "done".</summary>
public sealed class MeetingAgendaItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Status { get; set; } = "open";
    public int Position { get; set; }
}

/// <summary>One attendance session of the signed-in user in a meeting room.</summary>
public sealed class MeetingAttendance
{
    public string Id { get; set; } = string.Empty;
    public DateTimeOffset JoinedAt { get; set; }
    public DateTimeOffset? LeftAt { get; set; }
}

/// <summary>Invitation is "pending", "accepted" or "declined"; Role "host" or "participant".</summary>
public sealed class MeetingParticipant
{
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Role { get; set; } = "participant";
    public string Invitation { get; set; } = "pending";
    public bool InRoom { get; set; }
}

/// <summary>Create (no id) or update body of a meeting. Version guards against overwriting a
/// newer save.</summary>
public sealed class MeetingSaveRequest
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string DepartmentId { get; set; } = string.Empty;
    public string? ProjectId { get; set; }
    public DateTimeOffset StartsAt { get; set; }
    public DateTimeOffset EndsAt { get; set; }
    public string Timezone { get; set; } = "Europe/Istanbul";
    public int ReminderMinutes { get; set; } = 15;
    public List<string> ParticipantIds { get; set; } = [];
    public bool? StartNow { get; set; }
    public int? Version { get; set; }
}
