/*
 * Plain data shapes for project planning: board members, sections and columns, tasks with their
 * comments, reminders, videos and activity, department stops, subtitle languages, content
 * comments, calendar events and video review comments. Each class holds only settable properties
 * and no logic, apart from one display property on TaskComment. Required strings default to empty
 * and optional ones are nullable, so a reader can tell "not given" (null) from "given". Dates and
 * times are kept as strings throughout; in this file only TaskComment parses one. Create and
 * update bodies are separate classes from the shapes that come back.
 */
namespace VelteLin.Core.Models;

public sealed class ProjectMember
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? AvatarPath { get; set; }
    public bool IsOwner { get; set; }
}

/// <summary>A section (group of tasks) of a project board, with its planned dates.</summary>
public sealed class ProjectSection
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Color { get; set; }
    public int SortOrder { get; set; }
    public string? StartDate { get; set; }
    public string? DueDate { get; set; }
}

/// <summary>A board column. ColumnId is the task status the column stands for.</summary>
public sealed class BoardColumn
{
    public string Id { get; set; } = string.Empty;
    public string ColumnId { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Accent { get; set; }
    public string? HeaderBg { get; set; }
    public bool IsDoneColumn { get; set; }
    public int SortOrder { get; set; }
}

public sealed class CreateSectionRequest
{
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

public sealed class CreateTaskRequest
{
    public string ProjectId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Status, SectionId and AssigneeId are nullable, so a create body can leave any of them out.
    /// </summary>
    public string? Status { get; set; }
    public string? SectionId { get; set; }
    public string? AssigneeId { get; set; }
    public string? ParentTaskId { get; set; }
    public string? StartDate { get; set; }
    public string? DueDate { get; set; }
    /// <summary>
    /// Request lists are nullable and may be left out, while returned shapes such as TaskComment
    /// start their lists empty, so callers can enumerate them without a null check.
    /// </summary>
    public List<string>? AttachmentFileIds { get; set; }
    public bool EnableVideoUpload { get; set; }
    /// <summary>
    /// An int that defaults to zero when the request does not set it.
    /// </summary>
    public int VideoPriority { get; set; }
}

public sealed class CreateTaskCommentRequest
{
    public string Content { get; set; } = string.Empty;
    public List<string>? AttachmentFileIds { get; set; }
    public List<string>? MentionedUserIds { get; set; }
}

public sealed class TaskComment
{
    public string Id { get; set; } = string.Empty;
    public string TaskId { get; set; } = string.Empty;
    public string? AuthorId { get; set; }
    public string? AuthorName { get; set; }
    public string Content { get; set; } = string.Empty;
    /// <summary>
    /// CreatedAtText reads this text. Text that parses as a date and time is converted to the
    /// machine's local zone and formatted as day, abbreviated month name in the current culture,
    /// year, hours and minutes. Text that fails to parse, such as "yesterday", is shown as it
    /// stands.
    /// </summary>
    public string CreatedAt { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list and is never null unless a caller assigns null.
    /// </summary>
    public List<TaskCommentAttachment> Attachments { get; set; } = [];

    /// <summary>The posting time as the task board's comment rows show it.</summary>
    public string CreatedAtText => DateTimeOffset.TryParse(CreatedAt, out var at) ? at.ToLocalTime().ToString("dd MMM yyyy HH:mm") : CreatedAt;
}

public sealed class TaskReminder
{
    public string Id { get; set; } = string.Empty;
    public string TaskId { get; set; } = string.Empty;
    /// <summary>
    /// Kept as text; nothing in this file parses it.
    /// </summary>
    public string RemindAt { get; set; } = string.Empty;
    public string? Note { get; set; }
}

/// <summary>A video uploaded to a task (the episode's cut or a revision).</summary>
public sealed class TaskVideo
{
    public string Id { get; set; } = string.Empty;
    public string TaskId { get; set; } = string.Empty;
    public string? TaskTitle { get; set; }
    public string FileId { get; set; } = string.Empty;
    public string? FileName { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

public sealed class ProjectTaskActivity
{
    public string TaskId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string? ActorName { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>A department stop as it stands on one project: its tasks and whether it is done,
/// on time or overdue.</summary>
public sealed class ProjectStop
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Starts as "pending"; the other values come from whoever fills the stop.
    /// </summary>
    public string Status { get; set; } = "pending";
    public int SortOrder { get; set; }
    public string? LatestTaskDate { get; set; }
    /// <summary>
    /// A whole number of days, zero unless set.
    /// </summary>
    public int OverdueDays { get; set; }
    /// <summary>
    /// TaskIds and TaskTitles are two separate lists.
    /// </summary>
    public List<string> TaskIds { get; set; } = [];
    public List<string> TaskTitles { get; set; } = [];
}

public sealed class ProjectSubtitleLanguage
{
    public string Code { get; set; } = string.Empty;
    public string? FolderId { get; set; }
    public string? ActiveFileId { get; set; }
    /// <summary>
    /// A count of files, held apart from ActiveFileId, which names just one of them and may be
    /// null.
    /// </summary>
    public int FileCount { get; set; }
    public bool Approved { get; set; }
}

public sealed class ProjectContentComment
{
    public string Id { get; set; } = string.Empty;
    public string? FileId { get; set; }
    public string? AuthorId { get; set; }
    public string? AuthorName { get; set; }
    public string? AuthorAvatarPath { get; set; }
    public string Content { get; set; } = string.Empty;
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>A calendar entry; dates are ISO dates (yyyy-MM-dd).</summary>
public sealed class CalendarEvent
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// StartDate always holds text, empty when unset, while EndDate may be null.
    /// </summary>
    public string StartDate { get; set; } = string.Empty;
    public string? EndDate { get; set; }
    public string? DepartmentId { get; set; }
    public string? ProjectId { get; set; }
    public string? AssigneeId { get; set; }
    public string? AssigneeName { get; set; }
    public string? FileId { get; set; }
    public string? CreatedBy { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>
/// The create body carries a department but no project or assignee; the update body carries a
/// project and an assignee but no department.
/// </summary>
public sealed class CreateCalendarEventRequest
{
    public string Title { get; set; } = string.Empty;
    public string StartDate { get; set; } = string.Empty;
    public string? EndDate { get; set; }
    public string? DepartmentId { get; set; }
}

/// <summary>Partial update: null fields are not sent.</summary>
public sealed class UpdateCalendarEventRequest
{
    public string? Title { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public string? ProjectId { get; set; }
    public string? AssigneeId { get; set; }
}

/// <summary>A review comment on a task's video, optionally at a timecode.</summary>
public sealed class VideoComment
{
    public string Id { get; set; } = string.Empty;
    public string? TaskId { get; set; }
    public string? AuthorId { get; set; }
    public string? AuthorName { get; set; }
    public string Content { get; set; } = string.Empty;
    /// <summary>
    /// Seconds as a double, so fractions of a second are kept; null when the comment is not tied to
    /// a point in the video.
    /// </summary>
    public double? TimecodeSeconds { get; set; }
    public bool Resolved { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty, like the other returned lists in this file.
    /// </summary>
    public List<VideoCommentAttachment> Attachments { get; set; } = [];
    /// <summary>"frame" or "channel" for a comment made with a revision task.</summary>
    public string RevisionKind { get; set; } = "frame";
}
