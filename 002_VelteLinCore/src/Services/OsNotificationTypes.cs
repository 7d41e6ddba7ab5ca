namespace VelteLin.Core.Services;

public enum OsNotificationPermissionStatus
{
    NotDetermined,
    Denied,
    Granted,
    /// <summary>The settings page reads Granted and the start prompt Authorized: one status.</summary>
    Authorized = Granted,
    Unsupported,
}

/// <summary>What a clicked OS notification opens: a chat (ChannelId or SenderId), a task
/// (ProjectId and TaskId) or a tab.</summary>
public sealed class OsNotificationPayload
{
    public string Kind { get; set; } = string.Empty;
    public string? Tab { get; set; }
    public string? ChannelId { get; set; }
    public string? MessageId { get; set; }
    public string? NotificationId { get; set; }
    public string? ProjectId { get; set; }
    public string? SenderId { get; set; }
    public string? TaskId { get; set; }
}

/// <summary>One native toast. Tag lets a later toast replace an earlier one of the same
/// subject.</summary>
public sealed class OsNotificationRequest
{
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string? Tag { get; set; }
    public OsNotificationPayload Payload { get; set; } = new();
}

/// <summary>A "notification" frame of the user-events socket: a stored notification or a DM
/// (SenderId/SenderName) pushed live.</summary>
public sealed class UserEventNotification
{
    public string? Id { get; set; }
    public string? Kind { get; set; }
    public string? Title { get; set; }
    public string? Body { get; set; }
    public string? ActorId { get; set; }
    public string? ActorName { get; set; }
    public string? SenderId { get; set; }
    public string? SenderName { get; set; }
    public string? ChannelId { get; set; }
    public string? MessageId { get; set; }
    public string? ProjectId { get; set; }
    public string? TaskId { get; set; }
    public string? CreatedAt { get; set; }
}
