/*
 * Each IAppSettings value is a plain get/set property that starts as an empty string, false or an
 * empty list, so a test assigns only the values it needs and reads back exactly what it set.
 */
using VelteLin.Core.Services;

namespace VelteLin.Tests;

/// <summary>In-memory settings for ApiClient tests that need no server.</summary>
public sealed class TestSettings : IAppSettings
{
    public string BackendBaseUrl { get; set; } = string.Empty;
    public string FilesBaseUrl { get; set; } = string.Empty;
    public string PublicWebBaseUrl { get; set; } = string.Empty;
    public string LanHost { get; set; } = string.Empty;
    public string WanBaseUrl { get; set; } = string.Empty;
    public bool AutoSelectRoute { get; set; }
    public string LastResolvedRoute { get; set; } = string.Empty;
    public string ThemeVariant { get; set; } = string.Empty;
    public bool RememberEmail { get; set; }
    public string SavedLoginEmail { get; set; } = string.Empty;
    public string DefaultProjectView { get; set; } = string.Empty;
    public bool ProductionOverviewLatestVideo { get; set; }
    public bool SidebarPeopleNamesVisible { get; set; }
    public string CanvasNavigation { get; set; } = string.Empty;
    public bool OsNotificationsEnabled { get; set; }
    public bool OsNotificationPromptMuted { get; set; }
    public IList<string> CollapsedNavIds { get; set; } = [];
    public string ActiveDepartmentId { get; set; } = string.Empty;
    /// <summary>
    /// Loading and saving finish at once and do nothing, so whatever a test assigns lives only in
    /// this object and no settings file is read or written.
    /// </summary>
    public Task LoadAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task SaveAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
