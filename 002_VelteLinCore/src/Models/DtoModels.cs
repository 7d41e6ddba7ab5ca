/*
 * Plain data classes with public get/set properties that carry requests and responses for admin,
 * backup, trash, reporting, session, site settings and chat features. None of them holds logic
 * apart from the one computed error check on worker status. Lists start as empty instances, so a
 * reader can iterate them without a null check; only `Metrics` is nullable among the collections.
 * Dates and timestamps are held as strings and are never parsed or validated in these classes.
 * Many request fields are nullable, which keeps "not given" apart from false, zero or empty.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace VelteLin.Core.Models;

public sealed class AdminScoringRulesResponse
{
    public bool Enabled { get; set; }
    public int MinSessionHours { get; set; }
    public string? CurrentFloor { get; set; }
    public List<AdminScoringRule> Rules { get; set; } = new();
}

public sealed class AdminScoreAdjustRequest
{
    public string UserId { get; set; } = string.Empty;
    /// <summary>
    /// No sign or range check is made, so negative values are accepted as readily as positive ones.
    /// </summary>
    public int Points { get; set; }
    public string? Note { get; set; }
}

public sealed class AdminLeaderboardResetRequest
{
    public string? Note { get; set; }
}

public sealed class AdminLeaderboardReset
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Both dates are free strings, and nothing here enforces a format or relates one to the other.
    /// </summary>
    public string ResetDate { get; set; } = string.Empty;
    public string? Note { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
    public string? CreatedById { get; set; }
}

public sealed class AdminPeriodLeaderboard
{
    public string? PeriodId { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public List<UserScoreLeaderboardEntry> Entries { get; set; } = new();
}

public sealed class BrandingUploadResponse
{
    public string Url { get; set; } = string.Empty;
}

/// <summary>
/// Create and update requests have the same three optional fields.
/// </summary>
public sealed class AdminAnnouncementCreateRequest
{
    public string? Title { get; set; }
    public string? Body { get; set; }
    public string? FileId { get; set; }
}

public sealed class AdminAnnouncementUpdateRequest
{
    public string? Title { get; set; }
    public string? Body { get; set; }
    public string? FileId { get; set; }
}

public sealed class AdminStorageInfo
{
    /// <summary>
    /// A long holds totals above the int limit of 2,147,483,647 bytes, while the file count stays
    /// an int.
    /// </summary>
    public long TotalStorageBytes { get; set; }
    public int TotalFiles { get; set; }
    public List<AdminStorageUser> TopUsers { get; set; } = new();
    public List<AdminStorageFile> LargestFiles { get; set; } = new();
}

public sealed class AdminErrorLogClearResult
{
    public int Deleted { get; set; }
    public string Category { get; set; } = string.Empty;
}

public sealed class WorkersStatus
{
    public bool RedisAvailable { get; set; }
    public List<WorkerStatusItem> Workers { get; set; } = new();
}

public sealed class WorkerStatusItem
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so "not reported" stays distinct from zero; no 0–100 clamp is applied to the
    /// percentage.
    /// </summary>
    public int? QueueDepth { get; set; }
    public int? ProgressPercent { get; set; }
    public string? CurrentStep { get; set; }
    public string? Error { get; set; }
    public string? LastRunAt { get; set; }
    /// <summary>
    /// Values stay as raw JsonElement, so a reader must check each ValueKind before reading a
    /// number or string; the dictionary itself may be null.
    /// </summary>
    public Dictionary<string, JsonElement>? Metrics { get; set; }

    /// <summary>
    /// True if Status matches "error" in any casing or Error has visible text. For example, Status
    /// "ERROR" with a null Error gives true, Status "running" with Error "  " gives false, and
    /// Status "done" with Error "timeout" gives true. A null Status makes the first test false
    /// instead of throwing.
    /// </summary>
    public bool HasError =>
        string.Equals(Status, "error", System.StringComparison.OrdinalIgnoreCase) ||
        !string.IsNullOrWhiteSpace(Error);
}

public sealed class S3BackupConfig
{
    public string? Bucket { get; set; }
    public string? Prefix { get; set; }
    public string? Region { get; set; }
    public string? EndpointUrl { get; set; }
    public string? AccessKeyId { get; set; }
    public string? SecretAccessKey { get; set; }
    /// <summary>
    /// This flag is separate from SecretAccessKey, so a secret can be reported as set while the key
    /// field itself stays null.
    /// </summary>
    public bool SecretConfigured { get; set; }
    public bool ScheduleEnabled { get; set; }
    /// <summary>
    /// Defaults to 24 when unset, and no lower bound is checked, so 0 or a negative value passes
    /// through.
    /// </summary>
    public int ScheduleIntervalHours { get; set; } = 24;
    public bool Configured { get; set; }
}

public sealed class S3BackupConfigUpdate
{
    public string? Bucket { get; set; }
    public string? Prefix { get; set; }
    public string? Region { get; set; }
    public string? EndpointUrl { get; set; }
    public string? AccessKeyId { get; set; }
    public string? SecretAccessKey { get; set; }
    /// <summary>
    /// Unlike the config class, these are nullable, so an update can leave the schedule settings
    /// unset rather than forcing false or zero.
    /// </summary>
    public bool? ScheduleEnabled { get; set; }
    public int? ScheduleIntervalHours { get; set; }
}

public sealed class S3BackupJobStatus
{
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Not nullable here, unlike the worker status type, so a missing value reads as 0.
    /// </summary>
    public int ProgressPercent { get; set; }
    public string? CurrentStep { get; set; }
    public string? Error { get; set; }
    public string? LastRunAt { get; set; }
}

public sealed class S3BackupItem
{
    public string BackupId { get; set; } = string.Empty;
    public string? StartedAt { get; set; }
    public string? CompletedAt { get; set; }
    /// <summary>
    /// All three sizes are optional, and SizeBytes is not computed from the database and storage
    /// parts.
    /// </summary>
    public long? SizeBytes { get; set; }
    public long? DatabaseSizeBytes { get; set; }
    public long? StorageSizeBytes { get; set; }
}

public sealed class OkResponse
{
    public bool Ok { get; set; }
}

public sealed class TrashListPage
{
    /// <summary>
    /// Tab defaults to "files". Pages is stored as given and is not derived from Total and Size
    /// here.
    /// </summary>
    public string Tab { get; set; } = "files";
    public List<TrashFile> Files { get; set; } = new();
    public List<TrashFolder> Folders { get; set; } = new();
    public int Page { get; set; }
    public int Size { get; set; }
    public int Total { get; set; }
    public int Pages { get; set; }
}

public sealed class TrashFile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? FolderId { get; set; }
    public string? MimeType { get; set; }
    public long SizeBytes { get; set; }
    public string? DeletedAt { get; set; }
    public string? ExpiresAt { get; set; }
    public string? UploaderId { get; set; }
    public string? UploaderName { get; set; }
}

public sealed class DailyReport
{
    public string Date { get; set; } = string.Empty;
    public List<DailyReportUser> Users { get; set; } = new();
    /// <summary>
    /// The ids and names are separate lists, and nothing here ties their lengths or order together.
    /// </summary>
    public List<string> DepartmentIds { get; set; } = new();
    public List<string> DepartmentNames { get; set; } = new();
}

public sealed class DailyReportUser
{
    public string UserId { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string? UserAvatar { get; set; }
    /// <summary>
    /// Each activity kind has its own list, so a user with no activity of a kind has an empty list
    /// rather than null.
    /// </summary>
    public List<TaskActivityReport> TasksCreated { get; set; } = new();
    public List<TaskActivityReport> TasksStatusChanged { get; set; } = new();
    public List<TaskActivityReport> TasksAssigned { get; set; } = new();
    public List<TaskActivityReport> TasksTitleUpdated { get; set; } = new();
    public List<TaskActivityReport> TasksMovedSection { get; set; } = new();
    public List<FileUploadReport> FilesUploaded { get; set; } = new();
    public List<ChannelMessageReport> MessagesSent { get; set; } = new();
}

public sealed class AdminDeviceSessionDetail
{
    public string StartedAt { get; set; } = string.Empty;
    public string? EndedAt { get; set; }
    /// <summary>
    /// Both end fields are optional, and the duration is never computed from the start and end
    /// timestamps in this class.
    /// </summary>
    public int? DurationSeconds { get; set; }
    public string? LogoutType { get; set; }
}

public sealed class AdminDevice
{
    public string? IpAddress { get; set; }
    public string? Platform { get; set; }
    /// <summary>
    /// The total is stored as given and is not summed from Sessions.
    /// </summary>
    public int TotalDurationSeconds { get; set; }
    public bool IsActive { get; set; }
    public List<AdminDeviceSessionDetail> Sessions { get; set; } = new();
    public List<AdminFocusStat> FocusStats { get; set; } = new();
}

public sealed class AdminSession
{
    public string UserId { get; set; } = string.Empty;
    public string? UserEmail { get; set; }
    public string? UserDisplayName { get; set; }
    public string Date { get; set; } = string.Empty;
    /// <summary>
    /// DeviceCount is a separate value and is not kept in step with Devices.Count.
    /// </summary>
    public int DeviceCount { get; set; }
    public int TotalDurationSeconds { get; set; }
    public List<AdminDevice> Devices { get; set; } = new();
}

public sealed class RefreshRequest
{
    public string RefreshToken { get; set; } = string.Empty;
}

public sealed class ActivityTrackingOptOutRequest
{
    public bool OptOut { get; set; }
}

public sealed class ActivityTrackingOptOutResponse
{
    public bool OptOut { get; set; }
}

public sealed class RegistrationEnabledResponse
{
    public bool RegistrationEnabled { get; set; }
    public bool BootstrapRequired { get; set; }
}

public sealed class SiteConfig
{
    public string? SiteName { get; set; }
    public string? MetaTitle { get; set; }
    public string? MetaDescription { get; set; }
    public string? FaviconUrl { get; set; }
    public string? LogoUrl { get; set; }
    public string? FooterText { get; set; }
    public List<string> SidebarAdminOnlyNavIds { get; set; } = new();

    /// <summary>
    /// Idle break detection defaults to on, with a threshold of 300 seconds, which is five minutes.
    /// </summary>
    public bool BreakIdleEnabled { get; set; } = true;
    public int BreakIdleSeconds { get; set; } = 300;
    public bool BreakSuppressNotifications { get; set; } = true;

    public bool WorkHoursEnabled { get; set; } = true;
    /// <summary>
    /// Times are "HH:mm"-shaped strings that are never parsed here, so an end earlier than the
    /// start is not rejected.
    /// </summary>
    public string WorkHoursStart { get; set; } = "09:00";
    public string WorkHoursEnd { get; set; } = "18:00";
}

public sealed class UpdateMeRequest
{
    public string? DisplayName { get; set; }
    public string? AvatarPath { get; set; }
    public bool? ListAutoExpandEnabled { get; set; }
}

public sealed class UpdateStatusRequest
{
    public string? ManualStatus { get; set; }
}

public sealed class DailyBreakTotal
{
    public string BreakDate { get; set; } = string.Empty;
    public int CompletedSeconds { get; set; }
}

public sealed class DailyBreakSessionRequest
{
    public string? BreakDate { get; set; }
    public int SessionSeconds { get; set; }
}

public sealed class UpdateChannelRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Icon { get; set; }
}

public sealed class CreateChannelFolderRequest
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// SortOrder is nullable, so a folder can be created without choosing a position.
    /// </summary>
    public int? SortOrder { get; set; }
}

public sealed class UpdateChannelFolderRequest
{
    public string? Name { get; set; }
    public int? SortOrder { get; set; }
}

public sealed class SetChannelFolderRequest
{
    /// <summary>
    /// Null is a permitted value here and is kept distinct from an empty string.
    /// </summary>
    public string? FolderId { get; set; }
}

public sealed class UpdateMessageRequest
{
    public string Content { get; set; } = string.Empty;
    /// <summary>
    /// Content is required with an empty default, while Importance may be left null.
    /// </summary>
    public string? Importance { get; set; }
}

public sealed class ToggleReactionRequest
{
    public string Emoji { get; set; } = string.Empty;
}

public sealed class MessageReceipts
{
    public List<MessageReceiptUser> DeliveredTo { get; set; } = new();
    public List<MessageReceiptUser> ReadBy { get; set; } = new();
}

public sealed class ChatPreference
{
    public bool Muted { get; set; }
    public bool Favorite { get; set; }
}

public sealed class UpdateChatPreferenceRequest
{
    public bool? Muted { get; set; }
    public bool? Favorite { get; set; }
}

public sealed class WsOutgoingMessage
{
    /// <summary>
    /// Type defaults to "message", and every other field is optional, so a bare instance carries
    /// only the type.
    /// </summary>
    public string Type { get; set; } = "message";
    public string? Content { get; set; }
    public string? FileId { get; set; }
    public string? ParentId { get; set; }
    public string? Importance { get; set; }
    public string? Kind { get; set; }
}

public sealed class StickerFromFileRequest
{
    public string FileId { get; set; } = string.Empty;
}

public sealed class FilesFolderOut
{
    public string FolderId { get; set; } = string.Empty;
}
