using System.Text.Json.Serialization;

namespace VelteLin.Core.Models;

/// <summary>POST /api/presence result: user id → online | away | offline.</summary>
public sealed class PresenceResponse
{
    /// <summary>
    /// An absent key leaves an empty dictionary. The values are the raw status strings, not an
    /// enum.
    /// </summary>
    public Dictionary<string, string> Presences { get; set; } = [];
}

/// <summary>JSON body of an API error response ({"detail": "..."}).</summary>
public sealed class ApiErrorDetail
{
    public string? Detail { get; set; }
}

/// <summary>Announcement: a department-wide message pinned in the messages
/// screen.</summary>
public sealed class Announcement
{
    public string Id { get; set; } = string.Empty;
    public string? Title { get; set; }
    public string? Body { get; set; }
    public string? FileId { get; set; }
    public string? MimeType { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
}

/// <summary>Leaderboard window + ranked entries. Scores are backend-computed;
/// the client does no scoring of its own. <see cref="Enabled"/> is false when
/// the module is not configured.</summary>
public sealed class UserScoreLeaderboard
{
    public bool Enabled { get; set; }
    public string Period { get; set; } = string.Empty;
    public List<UserScoreLeaderboardEntry> Entries { get; set; } = [];
}

/// <summary>Per-rule_key contribution breakdown (one row of the rule list
/// on the profile's points tab). Points are backend-computed.</summary>
public sealed class UserScoreBreakdownItem
{
    public string RuleKey { get; set; } = string.Empty;
    public int Points { get; set; }
    public int EventCount { get; set; }
}

/// <summary>The signed-in user's own profile standing: lifetime total, rank in
/// the current leaderboard window (null = not yet placed), the window's label,
/// and the per-rule breakdown.</summary>
public sealed class UserScoreMe
{
    public bool Enabled { get; set; }
    public int TotalPoints { get; set; }
    /// <summary>
    /// Null means not yet placed; it does not mean rank zero.
    /// </summary>
    public int? Rank { get; set; }
    public string Period { get; set; } = string.Empty;
    public List<UserScoreBreakdownItem> Breakdown { get; set; } = [];
}

/// <summary>PUT /api/admin/departments/{id}/apps body — the full desired set
/// (the server diffs it against the current features).</summary>
public sealed class SetDepartmentFeaturesRequest
{
    /// <summary>
    /// The list is the full desired state, so sending the default empty list asks for no features
    /// rather than no change.
    /// </summary>
    public List<string> EnabledFeatures { get; set; } = [];
}

/// <summary>GET /api/admin/departments/{id}/naming-rules: one dept's accepted
/// name patterns, plus the placeholder glossary (<see cref="Tokens"/>) the
/// client renders as a token reference.</summary>
public sealed class AdminNamingRuleList
{
    public string DepartmentId { get; set; } = string.Empty;
    public List<AdminNamingRule> Rules { get; set; } = [];
    public List<AdminNamingRuleToken> Tokens { get; set; } = [];
}

/// <summary>PUT /api/admin/naming-rules/{rule_id} body — only fields the admin
/// actually edits. <see cref="IsEnabled"/> is nullable so the enable toggle
/// can be sent on its own.</summary>
public sealed class UpdateNamingRuleRequest
{
    public string? Extensions { get; set; }
    public string? Pattern { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Null leaves the flag as it is, so a text-only edit does not flip the toggle.
    /// </summary>
    public bool? IsEnabled { get; set; }
}

/// <summary>One row of the per-department upload-archive mapping screen:
/// a section's identity plus the folder currently assigned to it (null when
/// unmapped).</summary>
public sealed class AdminArchiveMappingItem
{
    public string SectionId { get; set; } = string.Empty;
    public string? FolderNodeId { get; set; }
}

/// <summary>POST /api/admin/upload-archive/{deptId} body — the complete new
/// mapping set for this dept.</summary>
public sealed class AdminArchiveMappingsUpdateRequest
{
    /// <summary>
    /// This is the complete set for the department, so every section to keep must be included. An
    /// entry with a null FolderNodeId marks that section unmapped.
    /// </summary>
    public List<AdminArchiveMappingItem> Mappings { get; set; } = [];
}

/// <summary>GET /api/admin/departments/{id}/nav-labels: the effective
/// per-section nav label rows for one dept, plus the server-owned character
/// limit.</summary>
public sealed class AdminNavLabelList
{
    public string DepartmentId { get; set; } = string.Empty;
    public List<AdminNavLabel> Entries { get; set; } = [];
    public int MaxLength { get; set; }
}

/// <summary>PUT /api/admin/departments/{id}/nav-labels/{section_id} body —
/// send null/empty to remove the dept-local override.</summary>
public sealed class UpdateNavLabelRequest
{
    /// <summary>
    /// Null and empty string both remove the override rather than saving a blank label.
    /// </summary>
    public string? Label { get; set; }
}

public sealed class DirectorChoice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// List and combo controls that show items through ToString display Name, not Id.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class DirectorOverview
{
    public List<DirectorChoice> Projects { get; set; } = [];
    public List<DirectorItem> Approvals { get; set; } = [];
    public List<DirectorItem> Decisions { get; set; } = [];
    public List<DirectorItem> Upcoming { get; set; } = [];
    public List<DirectorItem> Risks { get; set; } = [];
    public List<DirectorItem> Videos { get; set; } = [];
}

public sealed class DeliveryMeasurement
{
    public int Count { get; set; }
    public int OnTime { get; set; }
    /// <summary>
    /// Nullable, so a missing rate stays distinct from 0. OnTime over Count is not recomputed here.
    /// </summary>
    public double? Rate { get; set; }
    public double? Deviation { get; set; }
}

public sealed class SeasonMeasurement
{
    public int? Season { get; set; }
    public int EpisodeCount { get; set; }
    public bool Complete { get; set; }
    public double? FirstPass { get; set; }
    public double? Revisions { get; set; }
    public double? DeliveryRate { get; set; }
}

public sealed class DirectorMeasurements
{
    public string Month { get; set; } = "";
    public double? FirstPassRate { get; set; }
    public List<MeasurementValue> FirstPass { get; set; } = [];
    public double? ApprovalWaitDays { get; set; }
    public int ApprovalCount { get; set; }
    public List<MeasurementValue> Stops { get; set; } = [];
    public List<MeasurementValue> WaitTrend { get; set; } = [];
    public double? RevisionsPerEpisode { get; set; }
    public int RevisionEpisodeCount { get; set; }
    public int RevisionTotal { get; set; }
    public List<RevisionMeasurement> Revisions { get; set; } = [];
    public List<MeasurementValue> RevisionSources { get; set; } = [];
    public List<MeasurementValue> RevisionOrigins { get; set; } = [];
    public List<MeasurementValue> RevisionEpisodes { get; set; } = [];
    /// <summary>
    /// Starts as an empty measurement so readers need no null check when the key is absent. An
    /// explicit JSON null still replaces it.
    /// </summary>
    public DeliveryMeasurement Delivery { get; set; } = new();
    public List<int> Seasons { get; set; } = [];
    public List<SeasonMeasurement> Comparison { get; set; } = [];
    public string Coverage { get; set; } = "";
    public List<DirectorChoice> Departments { get; set; } = [];
}

/// <summary>Folder: id/name/parent_id (null = department root). CreatedAt is
/// ISO text.</summary>
public sealed class Folder
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ParentId { get; set; }
    /// <summary>
    /// "normal" applies only when the JSON carries no folder_type.
    /// </summary>
    public string FolderType { get; set; } = "normal";
    public string? OwnerId { get; set; }
    public bool? IsReadOnly { get; set; }
    public bool? IsLibraryFolder { get; set; }
    public bool? AllowShareLinks { get; set; }
    public bool? IsHidden { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
    public List<string> AllowedUserIds { get; set; } = [];
    /// <summary>
    /// Keeps true when the JSON omits the field, so a payload without can_write is treated as
    /// writable.
    /// </summary>
    public bool CanWrite { get; set; } = true;
    public bool IsLink { get; set; }
    public string? LinkTargetFolderId { get; set; }
    public string? LinkTargetPath { get; set; }
    public bool IsShared { get; set; }
    /// <summary>
    /// Null and an empty list can both arrive. IsShared is the flag that says whether sharing is
    /// on.
    /// </summary>
    public List<string>? SharedDepartmentIds { get; set; }
    public string? SharedFromDepartmentId { get; set; }
    public string? SharedFromDepartmentName { get; set; }
}

/// <summary>PUT /api/folders/{id}/permissions body; null fields are left
/// unset.</summary>
public sealed class FolderPermissionsUpdate
{
    public bool? IsReadOnly { get; set; }
    /// <summary>
    /// Null leaves the current list unchanged. An empty list is a real value, not "unset".
    /// </summary>
    public List<string>? AllowedUserIds { get; set; }
    public bool? AllowShareLinks { get; set; }
    public bool? IsHidden { get; set; }
}

/// <summary>PUT /api/folders/{id}/sharing body — toggles whole-folder
/// cross-department sharing.</summary>
public sealed class FolderSharingUpdate
{
    public bool IsShared { get; set; }
    /// <summary>The departments the folder is shared with.</summary>
    public List<string>? SharedDepartmentIds { get; set; }
}

/// <summary>File: PreviewStatus defaults "none"; VideoStatus is
/// "none"/"pending"/"ready"/"unsupported"/"failed".</summary>
public sealed class AppFile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? FolderId { get; set; }
    public string? FolderName { get; set; }
    public string? UploaderId { get; set; }
    public string? UploaderName { get; set; }
    public string? MimeType { get; set; }
    public long SizeBytes { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
    public string? UpdatedAt { get; set; }
    /// <summary>
    /// These defaults apply only when the key is absent. An explicit JSON null in a non-nullable
    /// string property overrides the default with null.
    /// </summary>
    public string PreviewStatus { get; set; } = "none";
    public string VideoStatus { get; set; } = "none";
    public string OutputKey { get; set; } = "default";
    public string? ReviewState { get; set; }
    /// <summary>ReferenceId is null for a normal file; SourceFileId names the
    /// real file.</summary>
    public bool IsReference { get; set; }
    public string? ReferenceId { get; set; }
    public string? SourceFileId { get; set; }
    public List<Tag> Tags { get; set; } = [];
    public bool IsFavorite { get; set; }
    /// <summary>Stored image pixel dims; null when unknown or not an
    /// image.</summary>
    public int? ImageWidth { get; set; }
    public int? ImageHeight { get; set; }
    /// <summary>Latest version id and number; null when the file has no
    /// version information.</summary>
    public string? VersionId { get; set; }
    public int? VersionNumber { get; set; }
    /// <summary>Reference preview: the source file has a newer version than
    /// the one this reference points to.</summary>
    public bool UpdateAvailable { get; set; }
    /// <summary>
    /// This is sent by the server and is not derived from UpdateAvailable or any other field here.
    /// </summary>
    public bool ReferenceLocked { get; set; }
}

/// <summary>Body for adding a tag to a file; TagId is the only field.</summary>
public sealed class AddFileTagRequest
{
    public string TagId { get; set; } = string.Empty;
}

/// <summary>One row of a file's version list. IsCurrent marks the current
/// version; ContentAvailable tells whether the version's content is still
/// available.</summary>
public sealed class FileVersion
{
    public string Id { get; set; } = string.Empty;
    public int VersionNumber { get; set; }
    public long SizeBytes { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
    public string? CreatedBy { get; set; }
    public bool IsCurrent { get; set; }
    /// <summary>
    /// Keeps true when the JSON omits the field. Only an explicit false marks a version's content
    /// as gone.
    /// </summary>
    public bool ContentAvailable { get; set; } = true;
}

/// <summary>POST body for a user-driven file rename (`{ name }`).</summary>
public sealed class RenameRequest
{
    public string Name { get; set; } = string.Empty;
}

/// <summary>POST /api/upload/sessions body.</summary>
public sealed class CreateUploadSessionRequest
{
    public string FileName { get; set; } = string.Empty;
    public long TotalBytes { get; set; }
    public string? MimeType { get; set; }
    public string? FolderId { get; set; }
    public string? ChannelId { get; set; }
    public string? DmWithUserId { get; set; }
}

/// <summary>POST /api/share-links body. ExpiresHours defaults to 24;
/// ResourceType defaults "file".</summary>
public sealed class CreateShareLinkRequest
{
    public string ResourceType { get; set; } = "file";
    public string ResourceId { get; set; } = string.Empty;
    /// <summary>
    /// Sent as a whole number of hours. Zero or negative values are passed through as given.
    /// </summary>
    public int ExpiresHours { get; set; } = 24;
    /// <summary>Optional custom password; null by default.</summary>
    public string? Password { get; set; }
}

/// <summary>One export-target folder: <see cref="OutputKey"/> is the
/// operator's configurable key; <see cref="Label"/> shows it with the folder
/// name.</summary>
public sealed class DeliveryTarget
{
    public string OutputKey { get; set; } = "default";
    public string FolderName { get; set; } = string.Empty;
    public string? FolderId { get; set; }
    public string? FolderNodeId { get; set; }
    public string? ResolvedFolderId { get; set; }
    /// <summary>
    /// Computed on every read and never serialized from the server. For example, OutputKey
    /// "default" and FolderName "Masters" give "default → Masters". An empty FolderName still
    /// leaves the arrow: "default → ".
    /// </summary>
    public string Label => OutputKey + " → " + FolderName;
}

/// <summary>POST /api/me/mcp request body.</summary>
public sealed class McpKeyCreateRequest
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Nullable so the request can omit the scope list. A list built by McpScopeOptions.ForKey is
    /// never empty.
    /// </summary>
    public List<string>? Scopes { get; set; }
    public bool AllowWrite { get; set; }
    public bool AllowAdmin { get; set; }
    public int ExpireDays { get; set; }
}

/// <summary>Permissions available for a new MCP key: the granted scopes and
/// which of them are write scopes.</summary>
public sealed class McpScopeOptions
{
    public List<string> Granted { get; set; } = [];
    public List<string> WriteScopes { get; set; } = [];

    /// <summary>Builds the key's scope list from the selected write/admin
    /// options; throws when admin is requested without being granted or when
    /// no scope remains.</summary>
    public List<string> ForKey(bool allowWrite, bool allowAdmin)
    {
        // Checked before any filtering, so asking for admin without "admin:access" in Granted
        // throws even when other scopes would remain.
        if (allowAdmin && !Granted.Contains("admin:access"))
            throw new InvalidOperationException("Hesabınızda Admin yetkisi bulunmuyor.");
        // A set makes each Contains check constant-time inside the filter below; duplicates in
        // WriteScopes do no harm.
        HashSet<string> writeScopes = WriteScopes.ToHashSet();
        // A scope is kept only if it passes both gates. Write scopes are dropped unless allowWrite
        // is set, and "admin:access" is dropped unless allowAdmin is set. Granted's order and any
        // duplicates carry through. For example, with Granted ["files:read", "files:write",
        // "admin:access"], WriteScopes ["files:write"] and both flags false, the result is
        // ["files:read"].
        List<string> scopes = Granted
            .Where(scope => (allowWrite || !writeScopes.Contains(scope))
                && (allowAdmin || scope != "admin:access"))
            .ToList();
        // An empty result throws instead of returning an empty list. With both flags false and
        // every granted scope being a write or admin scope, nothing is left to assign to the key.
        return scopes.Count > 0
            ? scopes
            : throw new InvalidOperationException("API anahtarına atanabilecek yetki bulunmuyor.");
    }
}

/// <summary>POST /api/me/mcp response: the key, its secret (returned once) and
/// the MCP endpoint path.</summary>
public sealed class McpKeyCreated
{
    public McpKey Token { get; set; } = new();
    /// <summary>
    /// The response is the only place the secret appears, so it must be shown or stored before this
    /// object is dropped.
    /// </summary>
    public string Secret { get; set; } = string.Empty;
    public string Endpoint { get; set; } = "/mcp";
}

/// <summary>A department-scoped meeting, including the user's role and
/// invitation state and the runtime start/end timestamps.</summary>
public sealed class Meeting
{
    public string Id { get; set; } = "";
    public string DepartmentId { get; set; } = "";
    public string? ProjectId { get; set; }
    public string? ChannelId { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Status { get; set; } = "planned";
    /// <summary>
    /// A non-nullable DateTimeOffset has a default of 0001-01-01 at offset zero when the key is
    /// missing. StartedAt and EndedAt stay null until the meeting actually runs.
    /// </summary>
    public DateTimeOffset StartsAt { get; set; }
    public DateTimeOffset EndsAt { get; set; }
    /// <summary>
    /// An IANA zone id, applied only when the server omits the field.
    /// </summary>
    public string Timezone { get; set; } = "Europe/Istanbul";
    /// <summary>
    /// Reminder lead time in minutes. It defaults to 15 when absent.
    /// </summary>
    public int ReminderMinutes { get; set; } = 15;
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public int Version { get; set; }
    public string Notes { get; set; } = "";
    public string Role { get; set; } = "participant";
    public string Invitation { get; set; } = "pending";
    public int UnreadCount { get; set; }
    public List<MeetingAgendaItem> Agenda { get; set; } = [];
    public List<MeetingDecision> Decisions { get; set; } = [];
    public List<string> PinnedMessageIds { get; set; } = [];
}

/// <summary>A meeting decision, optionally with an assignee, due date and
/// linked task.</summary>
public sealed class MeetingDecision
{
    public string Id { get; set; } = "";
    public string? MessageId { get; set; }
    public string Content { get; set; } = "";
    public string? ActorId { get; set; }
    public string? AssigneeId { get; set; }
    public DateTimeOffset? DueAt { get; set; }
    public string? TaskId { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
