/*
 * Shapes for projects and for the requests that create and update them and add members and allowed
 * roles, plus section updates. Project is the full read model. CreateProjectRequest holds a
 * smaller starting set of fields. UpdateProjectRequest makes every editable field nullable, so a
 * request can carry any subset of them. All of these are data only, with no logic of their own.
 */
namespace VelteLin.Core.Models;

public sealed class AddProjectAllowedRoleRequest
{
    public string RoleId { get; set; } = string.Empty;
}

public sealed class Project
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? OwnerId { get; set; }
    public string? OwnerName { get; set; }
    public string? FolderId { get; set; }
    public string? CoverFileId { get; set; }
    /// <summary>
    /// Season and episode both default to 1, the same defaults that CreateProjectRequest uses.
    /// </summary>
    public int SeasonNumber { get; set; } = 1;
    public int EpisodeNumber { get; set; } = 1;
    public string? TaskStartDate { get; set; }
    public string? TaskEndDate { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public bool IsPrivate { get; set; }
    public bool IsPassive { get; set; }
    public bool IsCompleted { get; set; }
    public bool IsFavorite { get; set; }
    /// <summary>
    /// Collections start empty rather than null, both here and in BoardColumns, Sections and
    /// Members.
    /// </summary>
    public List<string> EnabledFeatures { get; set; } = [];
    public bool RoleBasedTaskVisibility { get; set; }
    public string? ActiveScriptFileId { get; set; }
    public string? ActiveSubtitleFileId { get; set; }
    public string? ActiveMusicFileId { get; set; }
    public string? RevisionVideoFileId { get; set; }
    // Optionally-assigned workflow tasks.
    public string? ScriptsTaskId { get; set; }
    public string? SubtitlesTaskId { get; set; }
    public string? MusicTaskId { get; set; }
    /// <summary>
    /// ProjectDashboard.DoneColumn picks from these columns in order: the first column flagged
    /// IsDoneColumn, else the column with the highest SortOrder, else "done" when the list is
    /// empty. For example, with no flags and SortOrders 0, 1 and 2, it picks the column at 2.
    /// </summary>
    public List<BoardColumn> BoardColumns { get; set; } = [];
    public List<ProjectSection> Sections { get; set; } = [];
    public List<ProjectMember> Members { get; set; } = [];
    /// <summary>
    /// Per-area approval flags that run alongside the Active*FileId fields and the three optional
    /// workflow task ids.
    /// </summary>
    public bool ScriptsApproved { get; set; }
    public bool SubtitlesApproved { get; set; }
    public bool MusicApproved { get; set; }
    public string? DepartmentId { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

public sealed class CreateProjectRequest
{
    public string Name { get; set; } = string.Empty;
    public int SeasonNumber { get; set; } = 1;
    public int EpisodeNumber { get; set; } = 1;
    public string? DepartmentId { get; set; }
    public string? Description { get; set; }
    public bool IsPrivate { get; set; }
    public string? CoverFileId { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public List<string>? MemberIds { get; set; }
}

/// <summary>
/// Every property is nullable and starts null, unlike Project, whose fields have defaults such as
/// SeasonNumber 1.
/// </summary>
public sealed class UpdateProjectRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool? IsPrivate { get; set; }
    public bool? IsPassive { get; set; }
    public bool? IsCompleted { get; set; }
    public bool? RoleBasedTaskVisibility { get; set; }
    public int? SeasonNumber { get; set; }
    public int? EpisodeNumber { get; set; }
    public string? CoverFileId { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public string? ActiveScriptFileId { get; set; }
    public string? ActiveSubtitleFileId { get; set; }
    public string? ActiveMusicFileId { get; set; }
    public string? RevisionVideoFileId { get; set; }
    public bool? ScriptsApproved { get; set; }
    public bool? SubtitlesApproved { get; set; }
    public bool? MusicApproved { get; set; }
}

public sealed class AddProjectMemberRequest
{
    public string UserId { get; set; } = string.Empty;
}

/// <summary>
/// Both fields are nullable, so either one can be left unset.
/// </summary>
public sealed class UpdateSectionRequest
{
    public string? Name { get; set; }
    public int? SortOrder { get; set; }
}
