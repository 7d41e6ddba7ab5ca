/*
 * Data-only shapes for a project's subtitle, script and music content, its revision videos,
 * content comments and content tasks. Non-nullable strings and lists start empty or with a default
 * value. Nullable members let a request leave some values unset.
 */
using System.Text.Json.Serialization;

namespace VelteLin.Core.Models;

public sealed class ProjectContentFolders
{
    public string SubtitlesFolderId { get; set; } = string.Empty;
    public string ScriptsFolderId { get; set; } = string.Empty;
    public string MusicFolderId { get; set; } = string.Empty;
}

public sealed class UpdateProjectSubtitleLanguageRequest
{
    public string? ActiveFileId { get; set; }
    public bool? Approved { get; set; }
}

public sealed class CreateProjectContentCommentRequest
{
    public string Content { get; set; } = string.Empty;
    public string? FileId { get; set; }
    public List<string>? AttachmentFileIds { get; set; }
}

public sealed class ProjectRevisionVideo
{
    public string Id { get; set; } = string.Empty;
    public string FileId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string? MimeType { get; set; }
    public long SizeBytes { get; set; }
    /// <summary>
    /// Starts as "ready", and a deserialised payload keeps that value when it omits this field.
    /// </summary>
    public string VideoStatus { get; set; } = "ready";
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public bool IsLocked { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

public sealed class AddProjectRevisionVideoRequest
{
    public string FileId { get; set; } = string.Empty;
}

public sealed class RevisionsFolderResponse
{
    /// <summary>
    /// Binds the snake-case JSON key "revisions_folder_id", so the property name here differs from
    /// the key on the wire.
    /// </summary>
    [JsonPropertyName("revisions_folder_id")]
    public string FolderId { get; set; } = string.Empty;
}

public sealed class SetProjectRevisionVideoLockRequest
{
    public bool Locked { get; set; }
}

public sealed class SetContentTaskRequest
{
    public List<string>? NotificationRecipientIds { get; set; }
    public string? AssigneeId { get; set; }
    public string? DueDate { get; set; }
}

public sealed class ContentTaskResponse
{
    /// <summary>
    /// Task and Project start as new instances rather than null, so a freshly constructed response
    /// can be read without null checks.
    /// </summary>
    public ProjectTask Task { get; set; } = new();
    public Project Project { get; set; } = new();
}
