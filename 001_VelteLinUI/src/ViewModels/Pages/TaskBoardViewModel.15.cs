/*
 * Holds the observable state for part of the task board page. That state covers the title dialog
 * and chat panel flags, viewport size, dashboard counts and labels, and the selected project
 * section with its start date. Each change to the dashboard's width, filter, person or period
 * calls RefreshDashboard, so the figures follow whichever input moved. Selecting a section syncs
 * the start date, closes the rail panel, and either starts the embedded project chat or tears it
 * down. Changing the start date writes it back into the selected section as a copy and rebuilds
 * the schedule label.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml.Math;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Controls;
using VelteLin.UI.Localization;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
{
    [ObservableProperty]
    private bool _showEditTitleDialog;

    [ObservableProperty]
    private string? _preferredCreateColumnId;

    private string? _pendingReopenTaskId;

    [ObservableProperty]
    private bool _isLoadingChat = true;

    [ObservableProperty]
    private string _chatStatusMessage = L.Get(Loc.LoadingEllipsis);

    [ObservableProperty]
    private string? _projectChatChannelId;

    [ObservableProperty]
    private bool _showProjectChatPanel;

    partial void OnShowProjectChatPanelChanged(bool value)
    {
        // Showing or hiding the chat panel changes the space left for the embedded scene board, so
        // its timeline layout is asked to recompute. Nothing happens while no board is embedded.
        EmbeddedSceneBoard?.NotifyTimelineLayoutChanged();
    }

    [ObservableProperty]
    private SceneBoardViewModel? _embeddedSceneBoard;

    [ObservableProperty]
    private ChannelStreamViewModel? _embeddedProjectChat;

    public IRelayCommand<MoveTaskRequest> MoveTaskRequestCommand { get; }

    [ObservableProperty]
    private double _viewportWidth;

    [ObservableProperty]
    private double _viewportHeight;

    [ObservableProperty]
    private string _projectScheduleLabel = L.Get(Loc.NoSchedule);

    [ObservableProperty]
    private IReadOnlyList<ProgressSegment> _dashboardSegments = Array.Empty<ProgressSegment>();

    [ObservableProperty]
    private double _dashboardWidth;

    /// <summary>
    /// The dashboard segments depend on the available width, so each width change rebuilds the
    /// dashboard.
    /// </summary>
    partial void OnDashboardWidthChanged(double value) => RefreshDashboard();

    [ObservableProperty]
    private int _dashboardTotalTasks;

    [ObservableProperty]
    private int _dashboardCompletedCount;

    [ObservableProperty]
    private int _dashboardIncompleteCount;

    [ObservableProperty]
    private int _dashboardOverdueCount;

    [ObservableProperty]
    private int _dashboardUnassignedCount;

    [ObservableProperty]
    private int _dashboardSectionCount;

    [ObservableProperty]
    private int _dashboardPendingCount;

    [ObservableProperty]
    private int _dashboardUpcomingCount;

    [ObservableProperty]
    private int _dashboardPercent;

    [ObservableProperty]
    private string _dashboardCompletionLabel = L.Get(Loc.Done0);

    [ObservableProperty]
    private string _dashboardCompletionHint = "";

    [ObservableProperty]
    private string _dashboardApprovalHint = "";

    [ObservableProperty]
    private string _dashboardDueHint = "";

    [ObservableProperty]
    private string _dashboardActivityMessage = L.Get(Loc.DashboardNoRecentActivity);

    [ObservableProperty]
    private string _dashboardAttentionTitle = L.Get(Loc.NeedsAttention);

    [ObservableProperty]
    private string _dashboardFilter = DashboardFilterLabels.KeyAll;

    partial void OnDashboardFilterChanged(string value) => RefreshDashboard();

    [ObservableProperty]
    private DashboardPerson? _dashboardPerson;

    partial void OnDashboardPersonChanged(DashboardPerson? value) => RefreshDashboard();

    [ObservableProperty]
    private string _dashboardPeriod = DashboardPeriodLabels.KeyAll;

    partial void OnDashboardPeriodChanged(string value) => RefreshDashboard();

    [ObservableProperty]
    private MoveColumnItemViewModel? _selectedStatusColumn;

    partial void OnSelectedStatusColumnChanged(MoveColumnItemViewModel? value)
    {
        // A null selection leaves the edit row's column unchanged. Otherwise EnsureEditableRow
        // supplies the row that receives the column id.
        if (value is not null)
            EnsureEditableRow().ColumnId = value.ColumnId;
    }

    [ObservableProperty]
    private ProjectSection? _selectedDetailSection;

    [ObservableProperty]
    private DateTime? _detailStartDate;

    partial void OnSelectedDetailSectionChanged(ProjectSection? value)
    {
        // Any pending debounced edit on the current row is cancelled before the selection change
        // is processed.
        CurrentTaskEditRow?.CancelPendingDebounce();
        DetailStartDate = ToLocalDate(value?.StartDate);
        CloseRailPanel();

        if (value is not null)
        {
            ProjectScheduleLabel = BuildProjectScheduleLabel(value);
            // The chat is created only when none exists, so later section changes keep the
            // existing chat. The returned task is discarded, so loading goes on without being
            // awaited here.
            if (EmbeddedProjectChat is null)
                _ = EnsureEmbeddedProjectChatAsync(value);
        }
        else
        {
            // Clearing the selection resets the schedule label, channel id and chat status to
            // their starting values. The chat is disposed before its reference is dropped.
            ProjectScheduleLabel = L.Get(Loc.NoSchedule);
            ProjectChatChannelId = null;
            EmbeddedProjectChat?.Dispose();
            EmbeddedProjectChat = null;
            ChatStatusMessage = L.Get(Loc.LoadingEllipsis);
        }
    }

    partial void OnDetailStartDateChanged(DateTime? value)
    {
        // The inequality check skips reassigning when the date already matches. A reassignment
        // reruns OnSelectedDetailSectionChanged, which cancels the debounce again, closes the rail
        // panel and writes DetailStartDate back.
        if (SelectedDetailSection is { } section && section.StartDate != value)
            SelectedDetailSection = section with { StartDate = value };
        // The label is rebuilt even with no section selected. In that case it receives the new
        // date and a null due date.
        ProjectScheduleLabel = BuildProjectScheduleLabel(value, SelectedDetailSection?.DueDate);
    }
}
