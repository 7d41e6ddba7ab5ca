namespace VelteLin.Core.Models;

public sealed class ProjectTask
{
    public string Id { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? AssigneeId { get; set; }
    public string? AssigneeName { get; set; }
    public string Status { get; set; } = "todo";
    public string? Priority { get; set; }
    public string? TaskType { get; set; }
    public string? SectionId { get; set; }
    // Scheduling: duration-in-days + predecessor links.
    // Nullable where the server accepts it, so an old server still deserialises.
    public double? Weight { get; set; }
    public int? DurationDays { get; set; }
    public List<string> DependencyTaskIds { get; set; } = [];
    public string? StartDate { get; set; }
    public string? DueDate { get; set; }
    public string? Color { get; set; }
    public bool IsPrivate { get; set; }
    public List<string> NotificationRecipientIds { get; set; } = [];
    /// <summary>
    /// Only "approved" counts as completed, and only "pending_supervisor" or "pending_director"
    /// count as pending. Null or any other value is neither.
    /// </summary>
    public string? DoneApprovalStatus { get; set; }
    public int SortOrder { get; set; }
    public List<string> AttachmentIds { get; set; } = [];
    // Lets an app show an upload control so teammates can attach files.
    public bool CanUploadFiles { get; set; }
    /// <summary>
    /// Defaults to 1 when the payload omits it.
    /// </summary>
    public int VideoPriority { get; set; } = 1;
    // Nullable where the server accepts null, so a non-null decoder doesn't
    // throw on the (now legal) null value.
    public string? ParentTaskId { get; set; }
    /// <summary>
    /// These counts are stored values, and nothing in this model checks them against SubtaskIds.
    /// </summary>
    public int SubtaskCount { get; set; }
    public int CompletedSubtaskCount { get; set; }
    public List<string> SubtaskIds { get; set; } = [];
    public string CreatedAt { get; set; } = string.Empty;
    public string StatusChangedAt { get; set; } = string.Empty;

    /// <summary>A subtask whose parent is among the given tasks.</summary>
    public bool IsSubtask(IReadOnlyDictionary<string, ProjectTask> tasksById) =>
        !string.IsNullOrWhiteSpace(ParentTaskId) && tasksById.ContainsKey(ParentTaskId);
}

public sealed class TaskDoneApprovalRequest
{
    public string Action { get; set; } = "approve";
}

public sealed class BreakdownStatus
{
    public bool IsBreakdownTask { get; set; }
    public bool RequirementsMet { get; set; }
    public string? EpisodeCode { get; set; }
    public string? FilenameExample { get; set; }
    public List<string> AllowedExtensions { get; set; } = [];
    public int ValidAttachmentCount { get; set; }
    public List<string> MissingPreviewRows { get; set; } = [];
}

public sealed class UpdateTaskRequest
{
    public string? ParentTaskId { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Status { get; set; }
    public string? Priority { get; set; }
    public string? AssigneeId { get; set; }
    public string? SectionId { get; set; }
    public string? StartDate { get; set; }
    public string? DueDate { get; set; }
    public int? SortOrder { get; set; }
    public bool? IsPrivate { get; set; }
    // Video & upload toggle + priority
    public bool? EnableVideoUpload { get; set; }
    public int? VideoPriority { get; set; }
    // Persisted scheduling fields. Server ignores unknown/absent
    // ones; old clients simply never send them.
    public List<string>? DependencyTaskIds { get; set; }
    public List<string>? NotificationRecipientIds { get; set; }
}

public sealed class TaskCommentAttachment
{
    public string FileId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? MimeType { get; set; }
}

public sealed class TaskAttachment
{
    public string FileId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? MimeType { get; set; }
    public string TaskId { get; set; } = string.Empty;
    public string TaskTitle { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "none" when the payload omits it.
    /// </summary>
    public string PreviewStatus { get; set; } = "none";
    // Default "none" against an old server that doesn't send it.
    public string VideoStatus { get; set; } = "none";

    // CanonicalFileId is the published identity for versioned task files;
    // default both to null against an old server.
    public string? CanonicalFileId { get; set; }

    /// <summary>
    /// Defaults to "default" when the payload omits it.
    /// </summary>
    public string OutputKey { get; set; } = "default";
    public string? ReviewState { get; set; }

    /// <summary>
    /// Only "draft", "review" and "published" have labels. Null or any other state gives an empty
    /// string, so callers should treat empty as no label.
    /// </summary>
    public string DeliveryLabel =>
        ReviewState switch
        {
            "draft" => "Çalışma alanında",
            "review" => "İncelemede",
            "published" => "Onaylandı",
            _ => string.Empty
        };
}

public sealed class AddTaskAttachmentRequest
{
    public string FileId { get; set; } = string.Empty;
}

public sealed class TaskAttachmentsFolder
{
    public string FolderId { get; set; } = string.Empty;
}

public sealed class CreateTaskReminderRequest
{
    public string RemindAt { get; set; } = string.Empty;
    public string? Note { get; set; }
}
