/*
 * Contract for the client's settings: connection endpoints and route choice, theme, remembered
 * login email, view and sidebar preferences, notification flags, collapsed navigation entries and
 * the active department. All values are plain get/set properties. LoadAsync and SaveAsync are the
 * asynchronous calls for reading and writing the whole set.
 */
namespace VelteLin.Core.Services;

public interface IAppSettings
{
    string BackendBaseUrl { get; set; }
    string FilesBaseUrl { get; set; }
    string PublicWebBaseUrl { get; set; }
    string LanHost { get; set; }
    string WanBaseUrl { get; set; }
    bool AutoSelectRoute { get; set; }
    string LastResolvedRoute { get; set; }
    string ThemeVariant { get; set; }
    bool RememberEmail { get; set; }
    string SavedLoginEmail { get; set; }
    string DefaultProjectView { get; set; }
    bool ProductionOverviewLatestVideo { get; set; }
    bool SidebarPeopleNamesVisible { get; set; }
    string CanvasNavigation { get; set; }
    bool OsNotificationsEnabled { get; set; }
    bool OsNotificationPromptMuted { get; set; }
    IList<string> CollapsedNavIds { get; set; }
    string ActiveDepartmentId { get; set; }
    Task LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(CancellationToken cancellationToken = default);
}
