using System.Text.Json.Serialization;

namespace VelteLin.Core.Models;

/// <summary>Response for admin security summary (failed logins, bans, audit events).</summary>
public sealed class AdminSecuritySummary
{
    public int FailedLogins24H { get; set; }
    public int SuccessfulLogins24H { get; set; }
    public int RoleChanges7D { get; set; }
    public int DeactivatedUsers30D { get; set; }
    public int BannedIpsCount { get; set; }
    public List<AdminEvent> RecentEvents { get; set; } = new();
}

public sealed class AdminIpBanCreateRequest
{
    public string IpAddress { get; set; } = string.Empty;
    /// <summary>
    /// This is nullable, so a ban may be created without a duration.
    /// </summary>
    public int? DurationMinutes { get; set; }
    public string? Reason { get; set; }
}

public sealed class SystemHealth
{
    public string Status { get; set; } = string.Empty;
    public int? HealthPercent { get; set; }
    public int? Passed { get; set; }
    public int? Failed { get; set; }
    public int? Total { get; set; }
    public string? LastRunAt { get; set; }
    public string? CurrentStep { get; set; }
}

public sealed class AdminDefaultProjectTemplateTask
{
    public string Id { get; set; } = string.Empty;
    public string SectionId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// This defaults to 1, unlike the nullable priority in the create and update requests.
    /// </summary>
    public int VideoPriority { get; set; } = 1;
    public string? StartDate { get; set; }
    public string? DueDate { get; set; }
    public int SortOrder { get; set; }
    public string? TaskType { get; set; }
    /// <summary>
    /// This starts empty rather than null, so callers can add to it without a null check.
    /// </summary>
    public List<string> DependencyTaskIds { get; set; } = new();
    public bool EnableArchive { get; set; }
    public string? AssigneeId { get; set; }
    public string? AssigneeName { get; set; }
    public string? UploadFolderNodeId { get; set; }
}

public sealed class AdminDefaultProjectTemplateSectionUpdateRequest
{
    public string? Name { get; set; }
    public string? Color { get; set; }
    public int? SortOrder { get; set; }
}

/// <summary>Request for creating a new task in admin default project template.</summary>
public sealed class AdminDefaultProjectTemplateTaskCreateRequest
{
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// This is nullable, so a request can omit it entirely.
    /// </summary>
    public bool? EnableVideoUpload { get; set; }
    public int? VideoPriority { get; set; }

    public string? StartDate { get; set; }
    public string? DueDate { get; set; }
    public string? AssigneeId { get; set; }
    public bool EnableArchive { get; set; }
    public string? UploadFolderNodeId { get; set; }
}

/// <summary>Request for updating a task in admin default project template.</summary>
public sealed class AdminDefaultProjectTemplateTaskUpdateRequest
{
    public bool? EnableVideoUpload { get; set; }
    public int? VideoPriority { get; set; }

    public string? StartDate { get; set; }
    public string? DueDate { get; set; }
    public string? Title { get; set; }
    public int? SortOrder { get; set; }
    /// <summary>
    /// Null differs from an empty list here. An empty list is a real value, while null leaves the
    /// field unset in the request.
    /// </summary>
    public List<string>? DependencyTaskIds { get; set; }
    public string? AssigneeId { get; set; }
    public bool? EnableArchive { get; set; }
    public string? UploadFolderNodeId { get; set; }
}

/// <summary>Request to create a board column (plugin version filter) in the admin default project template.</summary>
public sealed class AdminDefaultBoardColumnCreateRequest
{
    /// <summary>Unique identifier within the template (e.g. releasePhasePackaging). Immutable after creation.</summary>
    public string ColumnId { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Accent { get; set; }
    public string? HeaderBg { get; set; }
    public int? SortOrder { get; set; }
    public bool IsDoneColumn { get; set; }
    public string? DepartmentId { get; set; }
}

/// <summary>Request to update a board column in the admin default project template.</summary>
public sealed class AdminDefaultBoardColumnUpdateRequest
{
    public string? ColumnId { get; set; }
    public string? Label { get; set; }
    public string? Accent { get; set; }
    public string? HeaderBg { get; set; }
    public int? SortOrder { get; set; }
    public bool? IsDoneColumn { get; set; }
}

/// <summary>Single node in the default project folder structure template.</summary>
public sealed class AdminDefaultFolderTemplateNode
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public List<AdminDefaultFolderTemplateNode> Children { get; set; } = new();
    public string? SystemRole { get; set; }
    /// <summary>
    /// The default scope is "project" when none is given.
    /// </summary>
    public string LayoutScope { get; set; } = "project";
    public string? NamingStageCode { get; set; }
}

/// <summary>Request to update a naming pipeline step.</summary>
public sealed class NamingStageUpdateRequest
{
    public string? Code { get; set; }
    public string? Label { get; set; }
    public string? Department { get; set; }
    public bool? IsPlanLevel { get; set; }
    public string? QualifierHint { get; set; }
    public bool? IsEnabled { get; set; }
    public int? SortOrder { get; set; }
}

public sealed class NamingSettings
{
    public string DepartmentId { get; set; } = string.Empty;
    /// <summary>
    /// The default episode prefix is "KU".
    /// </summary>
    public string EpisodeCodePrefix { get; set; } = "KU";
    public bool Enforced { get; set; }
}

public sealed class NamingSettingsUpdateRequest
{
    public bool? Enforced { get; set; }
    public string? EpisodeCodePrefix { get; set; }
}

public sealed class NamingCheckRequest
{
    public string FileName { get; set; } = string.Empty;
    public string? DepartmentId { get; set; }
    public string? EpisodeCode { get; set; }
}

public sealed class NamingCheckResult
{
    public string FileName { get; set; } = string.Empty;
    public bool IsValid { get; set; }
    public string? Level { get; set; }
    public string? Stage { get; set; }
    /// <summary>
    /// The scene is numeric, while plan and version stay strings.
    /// </summary>
    public int? Scene { get; set; }
    public string? Plan { get; set; }
    public string? Version { get; set; }
    public bool IsLite { get; set; }
    public bool IsAi { get; set; }
    public string? Reason { get; set; }
    public string? ExpectedExample { get; set; }
}

public sealed class AdminFolderWriteRoleItem
{
    public string NodeId { get; set; } = string.Empty;
    public List<string> RoleIds { get; set; } = [];
}

public sealed class AdminFolderWriteRolesUpdateRequest
{
    public List<AdminFolderWriteRoleItem> Items { get; set; } = [];
}

/// <summary>Request to rename or renumber a default folder template node.</summary>
public sealed class AdminDefaultFolderTemplateNodeUpdateRequest
{
    public string? Name { get; set; }
    public int? SortOrder { get; set; }
    public string? ParentId { get; set; }
}

/// <summary>Request to move a node to a new parent.</summary>
public sealed class AdminDefaultFolderTemplateNodeMoveRequest
{
    /// <summary>Target parent node id, or null to move to the root.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? ParentId { get; set; }
}

public sealed class AdminStats
{
    public int TotalUsers { get; set; }
    public int ActiveUsers { get; set; }
    public int TotalFiles { get; set; }
    public long TotalStorageBytes { get; set; }
}

public sealed class AdminUserRoleUpdate
{
    public List<string> RoleIds { get; set; } = [];
}

/// <summary>Request to update a user's username (display name), email, and/or set a new password.</summary>
public sealed class AdminUserUpdateRequest
{
    /// <summary>New email address.</summary>
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
    /// <summary>New password.</summary>
    public string? NewPassword { get; set; }
}

/// <summary>Request to create an invite.</summary>
public sealed class AdminInviteCreateRequest
{
    /// <summary>Invite validity in hours.</summary>
    public int ExpiresInHours { get; set; } = 24;
}

public sealed class AdminPermissionEffect
{
    public string Key { get; set; } = string.Empty;
    /// <summary>"allow" or "deny"</summary>
    public string Effect { get; set; } = "allow";
}

public sealed class AdminRole
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Icon { get; set; }
    public string? Color { get; set; } = "slate";
    public int SortOrder { get; set; } = 0;
    public List<string> ControlledRoleIds { get; set; } = new();
    public List<AdminPermissionEffect> Permissions { get; set; } = new();

    /// <summary>Department where this role is defined. Used to assign roles to users.</summary>
    public string? DepartmentId { get; set; }

    /// <summary>This role bypasses all permission checks.</summary>
    public bool IsSystemAdmin { get; set; }

    /// <summary>
    /// This is true if any entry for the key allows it, even when another entry with the same key
    /// denies it. Keys and effects compare case-insensitively.
    /// </summary>
    public bool HasAllow(string key) =>
        Permissions.Any(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase) &&
                             string.Equals(p.Effect, "allow", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// This returns the effect of the first entry with a matching key, or null when the role has no
    /// entry for it.
    /// </summary>
    public string? EffectFor(string key) =>
        Permissions.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))?.Effect;
}

public sealed class AdminRoleOrderUpdateRequest
{
    /// <summary>All roles to update (must include every role in the department). Order = display order.</summary>
    public List<string> RoleIds { get; set; } = [];

    /// <summary>If null/empty, applies to all roles; otherwise only roles in this department.</summary>
    public string? DepartmentId { get; set; }
}

/// <summary>Admin-configurable settings.</summary>
public sealed class AdminSettings
{
    public bool RegistrationEnabled { get; set; } = false;
    /// <summary>Trash retention window in days. Files older than this are purged.</summary>
    public int TrashRetentionDays { get; set; } = 30;

    // ── Branding ──
    public string? SiteName { get; set; }
    public string? MetaTitle { get; set; }
    public string? MetaDescription { get; set; }
    public string? FaviconUrl { get; set; }
    public string? LogoUrl { get; set; }
    public string? FooterText { get; set; }

    public bool CleanupVersionRetentionEnabled { get; set; }
    /// <summary>
    /// The default keeps 10 versions when version retention is switched on.
    /// </summary>
    public int CleanupVersionRetentionCount { get; set; } = 10;
    public bool CleanupUnusedFilesEnabled { get; set; }
    /// <summary>
    /// This is measured in days. The default of 365 pairs with the 100 MB minimum size below.
    /// </summary>
    public int CleanupUnusedFilesDays { get; set; } = 365;
    /// <summary>
    /// This is a double, so fractional thresholds such as 0.5 MB are possible.
    /// </summary>
    public double CleanupUnusedFilesMinSizeMb { get; set; } = 100;
    public string? StorageRoot { get; set; }
    public StorageMigrationState? StorageMigration { get; set; }

    // Login bruteforce protection
    public bool LoginBruteforceProtectionEnabled { get; set; }
    public int LoginMaxAttempts { get; set; } = 5;
    public int LoginLockoutWindowMinutes { get; set; } = 15;
    /// <summary>
    /// This is nullable, so leaving it unset stores no ban duration while attempts and window keep
    /// their defaults.
    /// </summary>
    public int? LoginBanDurationMinutes { get; set; }

    /// <summary>
    /// ไอคอนเมนู Sidebar ที่ต้องใช้สิทธิ์ Admin เท่านั้น (ล็อกในเมนูลอย + /settings/browser)
    /// </summary>
    public List<string> SidebarAdminOnlyNavIds { get; set; } = [];

    /// <summary>
    /// มุมมองโปรเจกต์ (id ตรงกับ layout) ที่ล็อก Admin — เทมเพลตงาน / ตำแหน่ง / บอร์ด / ไฟล์
    /// </summary>
    public List<string> ProjectViewAdminOnlyIds { get; set; } = [];

    /// <summary>เตือนเมื่อยังเปิดกล่องอ่านอยู่เมื่อครบรอบเท่านี้ (วินาที)</summary>
    public bool MessageUnreadReminderEnabled { get; set; }
    public int MessageUnreadReminderSeconds { get; set; } = 300;

    /// <summary>พักจอเมื่อผู้ใช้ไม่ขยับเมาส์/แป้น ภายในรอบเท่านี้</summary>
    public bool BreakIdleEnabled { get; set; }
    public int BreakIdleSeconds { get; set; } = 300;
    public bool BreakSuppressNotifications { get; set; }

    /// <summary>If true, desktop client only sends activity data during configured work hours.</summary>
    public bool WorkHoursEnabled { get; set; } = true;
    /// <summary>HH:mm in local time.</summary>
    public string WorkHoursStart { get; set; } = "09:00";
    /// <summary>HH:mm in local time (exclusive end).</summary>
    public string WorkHoursEnd { get; set; } = "18:00";

    /// <summary>Enable/disable score tracking globally.</summary>
    public bool UserScoringEnabled { get; set; } = true;
    /// <summary>Minimum active hours required to earn daily points.</summary>
    public int UserScoringMinSessionHours { get; set; } = 8;
    /// <summary>Points per day if user meets session goal.</summary>
    public int UserScoringPointsSessionDailyGoal { get; set; } = 3;
    /// <summary>Points per task approval.</summary>
    public int UserScoringPointsTaskApproved { get; set; } = 1;
    /// <summary>Points penalty per task rejection.</summary>
    public int UserScoringPointsTaskRejected { get; set; } = -1;
    /// <summary>Points penalty per overdue task per day.</summary>
    public int UserScoringPointsTaskOverdueDaily { get; set; } = -2;
}

public sealed class AdminSettingsUpdateRequest
{
    public bool? RegistrationEnabled { get; set; }
    public string? SiteName { get; set; }
    public string? MetaTitle { get; set; }
    public string? MetaDescription { get; set; }
    public string? FooterText { get; set; }
    public int? TrashRetentionDays { get; set; }

    public bool? CleanupVersionRetentionEnabled { get; set; }
    public int? CleanupVersionRetentionCount { get; set; }
    public bool? CleanupUnusedFilesEnabled { get; set; }
    public int? CleanupUnusedFilesDays { get; set; }
    public double? CleanupUnusedFilesMinSizeMb { get; set; }
    public string? StorageRoot { get; set; }

    public bool? LoginBruteforceProtectionEnabled { get; set; }
    public int? LoginMaxAttempts { get; set; }
    public int? LoginLockoutWindowMinutes { get; set; }
    public int? LoginBanDurationMinutes { get; set; }

    public List<string>? SidebarAdminOnlyNavIds { get; set; }
    public List<string>? ProjectViewAdminOnlyIds { get; set; }

    public bool? MessageUnreadReminderEnabled { get; set; }
    public int? MessageUnreadReminderSeconds { get; set; }
    public bool? BreakIdleEnabled { get; set; }
    public int? BreakIdleSeconds { get; set; }
    public bool? BreakSuppressNotifications { get; set; }
    public bool? WorkHoursEnabled { get; set; }
    public string? WorkHoursStart { get; set; }
    public string? WorkHoursEnd { get; set; }

    // User scoring
    public bool? UserScoringEnabled { get; set; }
    public int? UserScoringMinSessionHours { get; set; }
    public int? UserScoringPointsSessionDailyGoal { get; set; }
    public int? UserScoringPointsTaskApproved { get; set; }
    public int? UserScoringPointsTaskRejected { get; set; }
    public int? UserScoringPointsTaskOverdueDaily { get; set; }
}
