/*
 * Data shapes for the admin panel and its reports. Each is a mutable class with public get/set
 * properties, so a JSON serializer can fill it from a reply or write it as a body. Nothing here
 * calls the server or checks values; the classes only carry data between the client and the API.
 * Required strings default to string.Empty and lists to empty collections, so a reply that omits
 * them still gives non-null values. Optional fields are nullable and stay null when absent.
 * Timestamps are kept as the server's text, except in SupervisionTask, which uses DateTimeOffset.
 */
namespace VelteLin.Core.Models;

/// <summary>A user as the admin panel lists them: roles by name and by reference.</summary>
public sealed class AdminUser
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so an entry that omits the flag reads as an active user.
    /// </summary>
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// A 64-bit byte count, since one user's total can pass the int limit of about 2.1 billion
    /// bytes.
    /// </summary>
    public long StorageBytes { get; set; }
    /// <summary>
    /// Roles holds role names, and RoleRefs holds roles as RoleSimple Id and Name pairs. The class
    /// does not keep the two lists in step; the server fills both.
    /// </summary>
    public List<string> Roles { get; set; } = [];
    public List<RoleSimple> RoleRefs { get; set; } = [];
    /// <summary>
    /// Server timestamp kept as text; parse it before sorting or reformatting.
    /// </summary>
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>
/// Reply to creating an invite: the token, and its expiry as server text, which is null when none
/// is sent.
/// </summary>
public sealed class AdminInviteCreateResponse
{
    public string Token { get; set; } = string.Empty;
    public string? ExpiresAt { get; set; }
}

/// <summary>A permission key a role can allow or deny.</summary>
public sealed class AdminPermission
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Description { get; set; }
}

/// <summary>
/// Body for creating a role. Permissions starts as an empty list, so a role sent without setting it
/// carries no permission effects.
/// </summary>
public sealed class AdminRoleCreateRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Icon { get; set; }
    public string? Color { get; set; }
    public string? DepartmentId { get; set; }
    public List<AdminPermissionEffect> Permissions { get; set; } = [];
}

/// <summary>Partial update: null fields are not sent; Permissions, when sent, is the full set.</summary>
public sealed class AdminRoleUpdateRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Icon { get; set; }
    public string? Color { get; set; }
    /// <summary>
    /// Null keeps the field out of the body, but an empty list is sent. Because a sent list is the
    /// full set, sending an empty list replaces the role's permissions with none.
    /// </summary>
    public List<AdminPermissionEffect>? Permissions { get; set; }
    /// <summary>
    /// Nullable like Permissions, so leaving it null keeps it out of the body.
    /// </summary>
    public List<string>? ControlledRoleIds { get; set; }
}

/// <summary>
/// A scoring rule and the points it is worth. Points is a signed int, so the type allows negative
/// values.
/// </summary>
public sealed class AdminScoringRule
{
    public string Key { get; set; } = string.Empty;
    public string? Label { get; set; }
    public int Points { get; set; }
}

/// <summary>One scoring event; an admin adjustment carries its note.</summary>
public sealed class AdminScoreEvent
{
    public string Id { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string? UserDisplayName { get; set; }
    public string RuleKey { get; set; } = string.Empty;
    /// <summary>
    /// Signed, so an event's points can lower a total as well as raise it.
    /// </summary>
    public int Points { get; set; }
    public string? Note { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>A leaderboard window between two resets; IsCurrent marks the open one.</summary>
public sealed class AdminLeaderboardPeriod
{
    public string Id { get; set; } = string.Empty;
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public bool IsCurrent { get; set; }
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Anything that formats the period as text, such as a list item bound to the object, shows its
    /// Label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// A tag as the admin panel lists it; DepartmentId stays null when the server sends none.
/// </summary>
public sealed class AdminTag
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? DepartmentId { get; set; }
}

/// <summary>
/// Body for creating a tag; DepartmentId may be left null.
/// </summary>
public sealed class AdminTagCreateRequest
{
    public string Name { get; set; } = string.Empty;
    public string? DepartmentId { get; set; }
}

/// <summary>
/// One server-side error record. The HTTP, client and user fields are nullable, so any of them may
/// be absent from a record.
/// </summary>
public sealed class AdminErrorLog
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "error" when the record carries no level.
    /// </summary>
    public string Level { get; set; } = "error";
    public string Category { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? Context { get; set; }
    public string? Traceback { get; set; }
    public string? HttpMethod { get; set; }
    public string? HttpPath { get; set; }
    /// <summary>
    /// Nullable, so a record with no status code reads as null rather than 0.
    /// </summary>
    public int? StatusCode { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? UserId { get; set; }
    public string? UserDisplayName { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>
/// One page of error logs: Items holds this page's records, Total counts all matching records, and
/// Page and Pages give the position and page count as the server reports them.
/// </summary>
public sealed class AdminErrorLogListPage
{
    public List<AdminErrorLog> Items { get; set; } = [];
    public int Total { get; set; }
    public int Page { get; set; }
    public int Pages { get; set; }
}

/// <summary>An audit event: who did what, and whether it succeeded.</summary>
public sealed class AdminEvent
{
    public string Id { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "success" when the event omits an outcome.
    /// </summary>
    public string Outcome { get; set; } = "success";
    /// <summary>
    /// Both actor fields are nullable, so an event may name no actor.
    /// </summary>
    public string? ActorIdentifier { get; set; }
    public string? ActorName { get; set; }
    public string OccurredAt { get; set; } = string.Empty;
}

/// <summary>
/// A banned IP address with an optional reason; ExpiresAt is null when the server sends no expiry.
/// </summary>
public sealed class AdminIpBan
{
    public string IpAddress { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public string? ExpiresAt { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>
/// A snapshot of server load. The percent values arrive from the server next to the raw byte
/// counts; this class derives none of them.
/// </summary>
public sealed class ServerMetrics
{
    public double CpuPercent { get; set; }
    public long MemoryUsedBytes { get; set; }
    public long MemoryTotalBytes { get; set; }
    public double MemoryPercent { get; set; }
    public long DiskUsedBytes { get; set; }
    public long DiskTotalBytes { get; set; }
    public double DiskPercent { get; set; }
}

/// <summary>
/// Time spent in one app, with the window title when one is known.
/// </summary>
public sealed class AdminFocusStat
{
    public string App { get; set; } = string.Empty;
    public string? Title { get; set; }
    /// <summary>
    /// Whole seconds as an int; for example, 5400 means 90 minutes.
    /// </summary>
    public int DurationSeconds { get; set; }
}

/// <summary>
/// Per-user storage totals: number of files and bytes used.
/// </summary>
public sealed class AdminStorageUser
{
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public int FileCount { get; set; }
    public long StorageBytes { get; set; }
}

/// <summary>
/// A stored file as the storage view lists it; UploaderName may be null.
/// </summary>
public sealed class AdminStorageFile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string? UploaderName { get; set; }
}

/// <summary>
/// A folder in the trash. DeletedAt and ExpiresAt are nullable server text.
/// </summary>
public sealed class TrashFolder
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? DeletedAt { get; set; }
    public string? ExpiresAt { get; set; }
}

/// <summary>
/// One task change in an activity report. OldValue and NewValue are nullable, so either side of the
/// change may be absent.
/// </summary>
public sealed class TaskActivityReport
{
    public string TaskId { get; set; } = string.Empty;
    public string TaskTitle { get; set; } = string.Empty;
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>
/// One uploaded file in an activity report, with its size as a 64-bit byte count.
/// </summary>
public sealed class FileUploadReport
{
    public string FileId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>
/// One channel message in an activity report; ChannelName may be null even though ChannelId is
/// always set.
/// </summary>
public sealed class ChannelMessageReport
{
    public string ChannelId { get; set; } = string.Empty;
    public string? ChannelName { get; set; }
    public string Content { get; set; } = string.Empty;
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>A board column of the department's default project template.</summary>
public sealed class AdminDefaultBoardColumn
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// ColumnId is held apart from the record's own Id. SortOrder is the value the columns are
    /// ordered by.
    /// </summary>
    public string ColumnId { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Accent { get; set; }
    public string? HeaderBg { get; set; }
    public bool IsDoneColumn { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>A section of the default project template with its template tasks.</summary>
public sealed class AdminDefaultProjectTemplateSection
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Color { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// Starts as an empty list, so a section with no tasks still reads as a non-null list.
    /// </summary>
    public List<AdminDefaultProjectTemplateTask> Tasks { get; set; } = [];
}

/// <summary>
/// Body for adding a section to the default project template.
/// </summary>
public sealed class AdminDefaultProjectTemplateSectionCreateRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Color { get; set; }
    public string? DepartmentId { get; set; }
}

/// <summary>
/// Body for adding a folder template node. ParentId may be left null, and LayoutScope defaults to
/// "project" unless set.
/// </summary>
public sealed class AdminDefaultFolderTemplateNodeCreateRequest
{
    public string Name { get; set; } = string.Empty;
    public string? ParentId { get; set; }
    public string LayoutScope { get; set; } = "project";
    public string? DepartmentId { get; set; }
}

/// <summary>PATCH body for a folder template node's role and naming stage. Both are always
/// sent, so null clears them.</summary>
public sealed class AdminDefaultFolderTemplateNodeSettingsRequest
{
    /// <summary>
    /// JsonIgnoreCondition.Never overrides any serializer-wide rule that skips null values, such as
    /// WhenWritingNull, for this property alone.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
    public string? SystemRole { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
    public string? NamingStageCode { get; set; }
}

/// <summary>A stage of the naming standard (e.g. "LAY" for layout).</summary>
public sealed class NamingStage
{
    public string Id { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Department { get; set; }
    public bool IsPlanLevel { get; set; }
    public string? QualifierHint { get; set; }
    /// <summary>
    /// Defaults to true, so a stage reads as enabled unless the server says otherwise.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public int SortOrder { get; set; }
}

/// <summary>
/// Body for creating a naming stage; IsPlanLevel defaults to false.
/// </summary>
public sealed class NamingStageCreateRequest
{
    public string Code { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? DepartmentId { get; set; }
    public bool IsPlanLevel { get; set; }
}

/// <summary>An accepted file-name pattern for some extensions in one department.</summary>
public sealed class AdminNamingRule
{
    public string Id { get; set; } = string.Empty;
    public string DepartmentId { get; set; } = string.Empty;
    public string Pattern { get; set; } = string.Empty;
    /// <summary>
    /// Extensions is one string, not a list, so the client and server must share its format.
    /// </summary>
    public string Extensions { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsEnabled { get; set; } = true;
}

/// <summary>A placeholder usable in naming patterns, with what it stands for.</summary>
public sealed class AdminNamingRuleToken
{
    public string Token { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// Body for creating a naming rule: the fields of AdminNamingRule without Id or IsEnabled.
/// </summary>
public sealed class CreateNamingRuleRequest
{
    public string DepartmentId { get; set; } = string.Empty;
    public string Pattern { get; set; } = string.Empty;
    public string Extensions { get; set; } = string.Empty;
    public string? Description { get; set; }
}

/// <summary>A nav item's label in one department: its default and the local override (null
/// when none is set).</summary>
public sealed class AdminNavLabel
{
    public string NavId { get; set; } = string.Empty;
    public string DefaultLabel { get; set; } = string.Empty;
    public string? Label { get; set; }
}

/// <summary>An MCP access key (its secret is only shown once, at creation).</summary>
public sealed class McpKey
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Scopes starts empty. LastUsedAt is nullable, so it may be absent.
    /// </summary>
    public List<string> Scopes { get; set; } = [];
    public string CreatedAt { get; set; } = string.Empty;
    public string? LastUsedAt { get; set; }
}

/// <summary>One row of a director list (approval, decision, risk, video...).</summary>
public sealed class DirectorItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Label { get; set; }
    public string? ProjectId { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public string Assignee { get; set; } = string.Empty;
    /// <summary>
    /// Date is nullable text, kept as the server sent it.
    /// </summary>
    public string? Date { get; set; }
}

/// <summary>
/// A labelled measurement. Value is nullable, so an entry can carry a Count with no value; Unit is
/// optional.
/// </summary>
public sealed class MeasurementValue
{
    public string Label { get; set; } = string.Empty;
    public double? Value { get; set; }
    public int Count { get; set; }
    public string? Unit { get; set; }
}

/// <summary>
/// A revision measurement entry; Source and OriginDepartmentId are optional.
/// </summary>
public sealed class RevisionMeasurement
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Source { get; set; }
    public string? OriginDepartmentId { get; set; }
}

/// <summary>
/// A supervised task. Unlike the other types here, its dates are DateTimeOffset values, so the JSON
/// must hold timestamps the serializer can parse. ChangedAt is required, while DueDate may be null.
/// </summary>
public sealed class SupervisionTask
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? ProjectName { get; set; }
    public string? StatusLabel { get; set; }
    public string? ApprovalStatus { get; set; }
    public string? ScheduleState { get; set; }
    public DateTimeOffset? DueDate { get; set; }
    public DateTimeOffset ChangedAt { get; set; }
}

/// <summary>
/// A leaderboard row. Rank arrives with the row and is not computed from Points here.
/// </summary>
public sealed class UserScoreLeaderboardEntry
{
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? AvatarPath { get; set; }
    public int Points { get; set; }
    public int Rank { get; set; }
}
