/*
 * Reacts to changes of the admin page's observable properties. Each handler raises change
 * notifications for the computed flags that depend on the changed value, and some start loads for
 * the current section or tab. Section selection flows both ways: SelectedSection picks a sidebar
 * item, and SelectedSectionItem writes back to SelectedSection, with equality checks ending the
 * cycle. Most tab handlers reload data only while a matching section is open.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public partial class AdminViewModel : ViewModelBase
{
    partial void OnSelectedSectionChanged(AdminSection value)
    {
        // The new MCP key secret is cleared once the user leaves both security views, which also
        // updates HasNewMcpKeySecret through its own change handler.
        if (value != AdminSection.Security
            && value != AdminSection.LoginSecurity)
            NewMcpKeySecret = string.Empty;

        OnPropertyChanged(nameof(ShowOverview));
        OnPropertyChanged(nameof(ShowUsers));
        OnPropertyChanged(nameof(ShowDepartments));
        OnPropertyChanged(nameof(ShowStorage));
        OnPropertyChanged(nameof(ShowWorkers));
        OnPropertyChanged(nameof(ShowReports));
        OnPropertyChanged(nameof(ShowSecurity));
        OnPropertyChanged(nameof(ShowNotifications));
        OnPropertyChanged(nameof(ShowVisibility));
        OnPropertyChanged(nameof(ShowContact));
        OnPropertyChanged(nameof(ShowScoring));

        // Logs and activity are subsections of the Reports sidebar item.
        AdminSection navSection = value switch
        {
            AdminSection.ErrorLogs
            or AdminSection.Activity
            or AdminSection.Server => AdminSection.Reports,
            AdminSection.Security
            or AdminSection.LoginSecurity => AdminSection.Security,
            AdminSection.Storage
            or AdminSection.Trash
            or AdminSection.StoragePath
            or AdminSection.StorageCleanup => AdminSection.Storage,
            AdminSection.ProjectViews
            or AdminSection.SidebarNav => AdminSection.ProjectViews,
            AdminSection.Announcements
            or AdminSection.Presence => AdminSection.Notifications,
            AdminSection.Users
            or AdminSection.Branding => AdminSection.Users,
            _ => value
        };
        // Subsections map to their parent sidebar item. For example, choosing ErrorLogs gives
        // navSection Reports, so the Reports item is the one highlighted.
        AdminSectionItem? current = SelectedSectionItem;
        // The item is reassigned only when it differs from the mapped parent. If the parent is
        // already selected, SelectedSection keeps the subsection value.
        if (current is null
            || current.Section != navSection)
        {
            // FirstOrDefault yields null when no sidebar item carries that section.
            SelectedSectionItem = Sections.FirstOrDefault(
                s => s.Section == navSection);
        }

        // Leaving Workers drops the worker selection, which switches the worker view back to the
        // list through OnSelectedWorkerChanged.
        if (value != AdminSection.Workers)
            SelectedWorker = null;
        RefreshSectionSelection();
        // This call is not awaited, so the handler returns before loading finishes.
        LoadSectionAsync();
    }

    partial void OnSelectedSectionItemChanged(
        AdminSectionItem? value)
    {
        OnPropertyChanged(nameof(SectionDescription));
        // Writing back only on a mismatch stops the two selection handlers from calling each other
        // endlessly.
        if (value is not null && SelectedSection != value.Section)
            SelectedSection = value.Section;
        RefreshSectionSelection();
    }

    partial void OnShowAdminNavChanged(bool value)
    {
        NotifyLayout();
    }

    partial void OnSelectedUserChanged(AdminUserRowViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelectedUser));
        RebuildUserRoleOptions();
    }

    partial void OnStorageTabChanged(string value)
    {
        OnPropertyChanged(nameof(ShowStorageOverviewTab));
        OnPropertyChanged(nameof(ShowTrashTab));
        // Switching storage tabs reloads data only while one of the four storage subsections is
        // open.
        if (SelectedSection is AdminSection.Storage or AdminSection.Trash
            or AdminSection.StoragePath or AdminSection.StorageCleanup)
            LoadSectionAsync();
    }

    partial void OnSelectedAnnouncementChanged(Announcement? value)
    {
        OnPropertyChanged(nameof(HasSelectedAnnouncement));
        // Selecting an announcement fills the edit fields, and deselecting it resets both fields
        // to empty.
        AnnouncementTitle = value?.Title ?? string.Empty;
        AnnouncementBody = value?.Body ?? string.Empty;
    }

    partial void OnNewDepartmentCodeChanged(string value)
    {
        OnPropertyChanged(nameof(CanCreateDepartment));
    }

    partial void OnNewDepartmentNameChanged(string value)
    {
        OnPropertyChanged(nameof(CanCreateDepartment));
    }

    partial void OnVisibilityTabChanged(string value)
    {
        OnPropertyChanged(nameof(ShowProjectViewsTab));
        OnPropertyChanged(nameof(ShowSidebarNavTab));
        if (SelectedSection is AdminSection.ProjectViews
            or AdminSection.SidebarNav)
            LoadSectionAsync();
    }

    partial void OnOpsTabChanged(string value)
    {
        OnPropertyChanged(nameof(ShowReportsTab));
        OnPropertyChanged(nameof(ShowErrorLogsTab));
        OnPropertyChanged(nameof(ShowActivityTab));
        OnPropertyChanged(nameof(ShowServerTab));
    }

    partial void OnWorkspaceTabChanged(string value)
    {
        OnPropertyChanged(nameof(ShowNotificationsTab));
        OnPropertyChanged(nameof(ShowPresenceTab));
        OnPropertyChanged(nameof(ShowAnnouncementsTab));

        if (SelectedSection is AdminSection.Notifications
            or AdminSection.Presence or AdminSection.Announcements)
            LoadSectionAsync();
    }

    partial void OnNewMcpKeySecretChanged(string value)
    {
        OnPropertyChanged(nameof(HasNewMcpKeySecret));
    }

    partial void OnErrorLogCategoryFilterChanged(string value)
    {
        OnPropertyChanged(nameof(ClearErrorLogsButtonLabel));
    }

    partial void OnSelectedErrorLogChanged(AdminErrorLog? value)
    {
        OnPropertyChanged(nameof(HasSelectedErrorLog));
        // Detail is fetched by the log's Id on each selection. Clearing the selection empties the
        // text, which also refreshes CanCopyErrorLogDetail.
        if (value is not null)
            LoadErrorLogDetailAsync(value.Id);
        else
            ErrorLogDetail = string.Empty;
    }

    partial void OnErrorLogDetailChanged(string value)
    {
        OnPropertyChanged(nameof(CanCopyErrorLogDetail));
    }

    partial void OnSelectedWorkerChanged(WorkerStatusItem? value)
    {
        OnPropertyChanged(nameof(ShowWorkerList));
        OnPropertyChanged(nameof(ShowWorkerDetail));
        ApplyWorkerDetail(value);
    }

    partial void OnWorkerDetailErrorChanged(string value)
    {
        OnPropertyChanged(nameof(WorkerDetailHasError));
    }

    partial void OnTrashTabChanged(string value)
    {
        OnPropertyChanged(nameof(ShowTrashFiles));
        // Trash is reloaded only while the Trash section itself is shown.
        if (SelectedSection == AdminSection.Trash)
            LoadTrashAsync();
    }

    partial void OnSelectedTrashItemChanged(TrashItemViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelectedTrashItem));
    }

    partial void OnSelectedContactChanged(ContactMessage? value)
    {
        OnPropertyChanged(nameof(HasSelectedContact));
    }

    partial void OnScoringTabChanged(string value)
    {
        OnPropertyChanged(nameof(ShowScoringRulesTab));
        OnPropertyChanged(nameof(ShowScoringAdjustTab));
        OnPropertyChanged(nameof(ShowScoringBoardTab));
        // Unlike the other tab handlers, this one loads on every scoring tab change regardless of
        // the selected section.
        LoadScoringTabAsync();
    }

    partial void OnSelectedScoringPeriodChanged(
        AdminLeaderboardPeriod? value)
    {
        // The leaderboard is fetched only when the board tab is visible and a period is chosen.
        if (!ShowScoringBoardTab || value is null)
            return;

        // The load is wrapped in RunBusyAsync and not awaited, so the handler returns at once.
        RunBusyAsync(async () =>
        {
            await LoadSelectedScoringLeaderboardAsync();
        });
    }
}
