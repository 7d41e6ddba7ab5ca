namespace VelteLin.Core.Models;

/// <summary>A chat channel as listed for the signed-in user. CanWrite is false in read-only
/// channels for everyone but their managers.</summary>
public sealed class Channel
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Icon { get; set; }
    public string? DepartmentId { get; set; }
    public string? FolderId { get; set; }
    public bool IsMember { get; set; } = true;
    public bool IsReadOnly { get; set; }
    public bool CanWrite { get; set; } = true;
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>POST /api/channels body.</summary>
public sealed class CreateChannelRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Icon { get; set; }
    public string? DepartmentId { get; set; }
}

/// <summary>A sidebar group that channels can be filed under.</summary>
public sealed class ChannelFolder
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

/// <summary>A channel or DM message. Kind is "text" unless the server says otherwise;
/// IsRead is only set on DMs.</summary>
public sealed class Message
{
    public string Id { get; set; } = string.Empty;
    public string? ChannelId { get; set; }
    public string? RecipientId { get; set; }
    public string? SenderId { get; set; }
    public string? SenderName { get; set; }
    public string Content { get; set; } = string.Empty;
    public string CreatedAt { get; set; } = string.Empty;
    public string? FileId { get; set; }
    public string? ParentId { get; set; }
    public string? Importance { get; set; }
    public string Kind { get; set; } = "text";
    public bool? IsRead { get; set; }
    public int ReplyCount { get; set; }
    public List<MessageReactionSummary> Reactions { get; set; } = [];
}

public sealed class MessageReactionSummary
{
    public string Emoji { get; set; } = string.Empty;
    public int Count { get; set; }
    public List<string> UserIds { get; set; } = [];
}

public sealed class MessageReceiptUser
{
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? At { get; set; }
}

public sealed class ChatSticker
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string FileId { get; set; } = string.Empty;
}

/// <summary>One frame from the channel socket. Which fields are set depends on Type: message,
/// message_updated, message_deleted, reaction_updated, typing, presence, meeting_updated.</summary>
public sealed class WsEvent
{
    public string Type { get; set; } = string.Empty;
    public string? Id { get; set; }
    public string? MessageId { get; set; }
    public string? ChannelId { get; set; }
    public string? RecipientId { get; set; }
    public string? SenderId { get; set; }
    public string? SenderName { get; set; }
    public string? Content { get; set; }
    public string? CreatedAt { get; set; }
    public string? FileId { get; set; }
    public string? ParentId { get; set; }
    public string? Importance { get; set; }
    public string? Kind { get; set; }
    public List<MessageReactionSummary>? Reactions { get; set; }
    public string? UserId { get; set; }
    public string? UserName { get; set; }
    public string? Status { get; set; }
    public bool? IsTyping { get; set; }
}

/// <summary>A stored notification. ReadAt stays null until it is marked read.</summary>
public sealed class Notification
{
    public string Id { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string? Title { get; set; }
    public string? Body { get; set; }
    public string? ActorId { get; set; }
    public string? ActorName { get; set; }
    public string? ChannelId { get; set; }
    public string? MessageId { get; set; }
    public string? ProjectId { get; set; }
    public string? TaskId { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
    public string? ReadAt { get; set; }
}

/// <summary>A message sent through the public contact form, read in the admin panel.</summary>
public sealed class ContactMessage
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? Subject { get; set; }
    public string Message { get; set; } = string.Empty;
    public bool IsRead { get; set; }
    public string? ReadAt { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}
