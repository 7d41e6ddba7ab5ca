/*
 * Video comment request and result bodies: creating and updating timecoded comments and turning a
 * frame into a revision that returns a task id. Nullable fields let a client send only the parts
 * it sets.
 */
namespace VelteLin.Core.Models;

public sealed class VideoCommentAttachment
{
    public string FileId { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? MimeType { get; set; }
}

public sealed class CreateVideoCommentRequest
{
    public string Content { get; set; } = string.Empty;
    public double? TimecodeSeconds { get; set; }
    /// <summary>
    /// Unlike the scene comment request, this list has no initializer and is null when the JSON
    /// omits it.
    /// </summary>
    public List<string>? AttachmentFileIds { get; set; }
}

/// <summary>
/// Every field is nullable, so a body can carry any subset of them.
/// </summary>
public sealed class UpdateVideoCommentRequest
{
    public bool? Resolved { get; set; }
    public string? Content { get; set; }
    public double? TimecodeSeconds { get; set; }
    public string? TaskId { get; set; }
}

public sealed class CreateVideoFrameRevisionRequest
{
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Not nullable here, so a missing timecode reads as 0.
    /// </summary>
    public double TimecodeSeconds { get; set; }
    public string FrameFileId { get; set; } = string.Empty;
    public string RevisionKind { get; set; } = "frame";
    public string? SectionId { get; set; }
    public string? Content { get; set; }
    public string? AssigneeId { get; set; }
    public string? TargetRoleId { get; set; }
    public string? DueDate { get; set; }
}

public sealed class VideoFrameRevisionResult
{
    public string TaskId { get; set; } = string.Empty;
    public string FrameFileId { get; set; } = string.Empty;
    /// <summary>
    /// Starts as a new VideoComment rather than null.
    /// </summary>
    public VideoComment Comment { get; set; } = new();
}
