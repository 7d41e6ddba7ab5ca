/*
 * Reacts to property changes on the task board view model, most of them through the partial change
 * hooks that the CommunityToolkit generates for observable properties. Switching the view layout
 * is the central path: it starts or stops the dashboard timer, raises change notifications for the
 * derived view flags, releases or tears down resources that belong to other layouts, and starts
 * the loads the new layout needs without awaiting them. Edits to task detail and list dates are
 * saved as soon as they change unless the matching suppress flag is set. Filter, grouping and
 * timeline settings rebuild their collections right away.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LibVLCSharp.Shared;
using Material.Icons;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using SkiaSharp;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using Markdig;
using DocumentFormat.OpenXml.Packaging;
using DocDrawing = DocumentFormat.OpenXml.Drawing;
using Wp = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
{
    partial void OnStatusMessageChanged(string? value)
    {
        // Every new message resets the success flag to true, so code reporting a failure must set
        // StatusMessageIsSuccess to false after it sets the message.
        StatusMessageIsSuccess = true;
    }

    partial void OnViewLayoutChanged(string value)
    {
        // The dashboard timer runs only while the dashboard layout is shown; any other layout
        // stops it.
        if (value == "dashboard")
        {
            RefreshDashboardStats();
            _dashboardTimer.Start();
            _ = LoadDashboardActivityAsync();
        }
        else
            _dashboardTimer.Stop();

        // These flags are derived from the layout, so the UI is told to re-read them on every
        // layout change.
        OnPropertyChanged(nameof(IsBoardView));
        OnPropertyChanged(nameof(IsListView));
        OnPropertyChanged(nameof(IsTaskListLayout));
        OnPropertyChanged(nameof(BoardColumnBodyHeight));
        OnPropertyChanged(nameof(IsTimelineView));
        OnPropertyChanged(nameof(IsDashboardView));
        OnPropertyChanged(nameof(ShowBoardTools));
        OnPropertyChanged(nameof(ShowVisibleBoardFilterPanel));
        OnPropertyChanged(nameof(IsFilesView));
        OnPropertyChanged(nameof(IsCalendarView));
        OnPropertyChanged(nameof(IsChatView));
        OnPropertyChanged(nameof(IsCanvaView));
        OnPropertyChanged(nameof(IsContentView));
        OnPropertyChanged(nameof(IsRevisionView));
        OnPropertyChanged(nameof(IsSettingsView));
        OnPropertyChanged(nameof(ShowOpenChatButton));
        if (value is "board" or "list" or "timeline") RefreshSectionThemeColors();
        if (value != "revision") ReleaseRevisionPlayer();
        // The else branch also runs for the content layout when IsContentOnly is true, so in that
        // mode music playback is stopped rather than content being loaded.
        if (value == "content" && !IsContentOnly) _ = LoadContentAsync();
        else StopContentMusicPlayback(true);
        // Each load is fire-and-forget; the files layout also loads settings.
        if (value == "files")
        {
            _ = LoadFilesAsync();
            _ = LoadSettingsAsync();
        }
        else if (value == "calendar")
            _ = LoadCalendarAsync();
        else if (value == "revision")
        {
            NotifyViewportDrivenLayout();
            _ = LoadRevisionAsync();
        }
        else if (value == "settings")
        {
            _ = LoadSettingsAsync();
        }
        else if (value == "canva")
            EnsureEmbeddedSceneBoard();
        else if (value is "list" or "board")
        {
            _ = EnsureRevisionTaskIdsLoadedAsync();
            RebuildBoardColumns();
        }
        else if (value == "timeline")
        {
            AutoFitTimelineRange();
            RebuildTimelineTasks();
        }
        // Every layout except canva tears down the embedded scene board, so it exists only while
        // canva is shown.
        if (value != "canva")
            _ = TearDownEmbeddedSceneBoardAsync();
    }

    partial void OnShowProjectChatPanelChanged(bool value)
    {
        // Opening the chat panel hides the task detail pane, while closing it leaves the detail
        // pane as it was.
        if (value)
            ShowTaskDetail = false;
        NotifyPaneVisibility();
    }

    partial void OnDashboardWidthChanged(double value)
    {
        OnPropertyChanged(nameof(DashboardMetricColumns));
        OnPropertyChanged(nameof(DashboardPanelColumns));
    }

    partial void OnDashboardFilterChanged(string value) => RefreshDashboardStats();
    partial void OnDashboardPersonChanged(DashboardPerson? value) => RefreshDashboardStats();
    partial void OnDashboardPeriodChanged(string value) => RefreshDashboardStats();

    partial void OnSelectedStatusColumnChanged(MoveColumnItemViewModel? value)
    {
        // While _suppressDetailSave is set, selection changes are not saved, and a null selection
        // is ignored.
        if (_suppressDetailSave || value is null) return;
        _ = SaveDetailStatusAsync();
    }

    partial void OnSelectedDetailSectionChanged(ProjectSection? value)
    {
        if (_suppressDetailSave || value is null) return;
        _ = SaveDetailSectionAsync();
    }

    partial void OnDetailStartDateChanged(DateTime? value)
    {
        if (_suppressDetailSave) return;
        // Unlike the selection hooks, a null date is still saved, so clearing a date is persisted.
        _ = SaveDetailDatesAsync();
    }

    partial void OnDetailDueDateChanged(DateTime? value)
    {
        if (_suppressDetailSave) return;
        _ = SaveDetailDatesAsync();
    }

    partial void OnDetailIsPrivateChanged(bool value)
    {
        if (_suppressDetailSave) return;
        _ = SaveDetailPrivacyAsync();
    }

    partial void OnGroupListByStopChanged(bool value)
    {
        // Setting the property back to false runs this hook again with false, which rebuilds the
        // ungrouped list; the return stops the rebuild from running twice.
        if (value && !CanGroupListByStop)
        {
            GroupListByStop = false;
            return;
        }
        CloseInlineComposers(null);
        OnPropertyChanged(nameof(ListGroups));
        OnPropertyChanged(nameof(CanCreateInListGroup));
        RebuildStopGroups();
        if (value)
            _ = LoadListStopsAsync();
    }

    partial void OnShowRevisionTasksChanged(bool value)
    {
        RebuildBoardColumns();
        // Columns are rebuilt in both directions, but revision task ids are loaded only when the
        // option is turned on.
        if (!value)
            return;
        _ = EnsureRevisionTaskIdsLoadedAsync();
    }

    partial void OnListAssigneeQueryChanged(string value)
    {
        RebuildListAssigneeOptions();
    }

    partial void OnListEditStartDateChanged(DateTime? value)
    {
        if (!_suppressListDateSave)
            _ = SaveListDatesAsync();
    }

    partial void OnListEditDueDateChanged(DateTime? value)
    {
        if (!_suppressListDateSave)
            _ = SaveListDatesAsync();
    }

    partial void OnIsLoadingRevisionChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowRevisionEmptyState));
    }

    partial void OnRevisionFilterChanged(string value)
    {
        OnPropertyChanged(nameof(IsRevisionFilterAll));
        OnPropertyChanged(nameof(IsRevisionFilterChannel));
        OnPropertyChanged(nameof(IsRevisionFilterFrame));
        // A new filter shows only the first page again instead of keeping the earlier paging
        // depth.
        _revisionVisibleLimit = RevisionPageSize;
        ApplyRevisionFilter();
    }

    partial void OnRevisionSearchChanged(string value)
    {
        // A new search also resets paging to one page before the filter is reapplied.
        _revisionVisibleLimit = RevisionPageSize;
        ApplyRevisionFilter();
    }

    partial void OnTimelineFocusDateChanged(DateTime value) => RebuildTimelineTasks();

    partial void OnTimelineScaleWeeksChanged(int value) => RebuildTimelineTasks();

    /// <summary>
    /// The day width and zoom label are derived from the week width, so both are raised before the
    /// timeline is rebuilt.
    /// </summary>
    partial void OnTimelineWeekWidthChanged(double value)
    {
        OnPropertyChanged(nameof(TimelineDayWidth));
        OnPropertyChanged(nameof(TimelineZoomLabel));
        RebuildTimelineTasks();
    }
}
