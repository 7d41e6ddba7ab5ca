/*
 * Drives a calendar page that shows one set of loaded calendar events, projects, users and tasks
 * in several views: a week or month grid, a day agenda, a project-by-day due-date matrix, a
 * progress matrix and a Gantt timeline. LoadAsync fetches everything for the current access scope
 * and a window around the visible month, builds a CalendarPageSnapshot, and hands it to
 * ApplySnapshot. ApplySnapshot updates the bound collections in place and then triggers the grid,
 * side-panel, stats, progress and timeline rebuilds. The snapshot is also passed out through the
 * save callback, and a snapshot passed in at construction can paint the page before the first
 * fetch. Changes to zoom, visible date, selected date and panel mode go through the generated
 * partial change hooks, which re-raise the derived properties and rebuild the affected views. A
 * snapshot fetched less than 30 seconds ago, for the same scope, is reused rather than fetched
 * again.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Api;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages
{
    public partial class CalendarViewModel : ViewModelBase
    {
        /// <summary>
        /// Freshness window for cached data: LoadAsync skips or reuses a fetch only while both
        /// snapshot timestamps are younger than 30 seconds, and LoadProgressMatrixAsync applies the
        /// same test to the event timestamp alone.
        /// </summary>
        private static readonly TimeSpan OverviewRefreshInterval = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Source of the API client, auth state, department context, settings and layout state that
        /// every load and every scope check reads.
        /// </summary>
        private readonly AppServices _services;
        /// <summary>
        /// Optional callback that receives a project id and name, invoked from OpenGanttItem and
        /// OpenProgressProject; with no callback those commands do nothing for projects.
        /// </summary>
        private readonly Action<string, string>? _openProject;
        /// <summary>
        /// Optional callback that receives each newly loaded or locally patched snapshot, for the
        /// owner to keep and pass back into a later instance.
        /// </summary>
        private readonly Action<CalendarPageSnapshot>? _saveSnapshot;
        /// <summary>
        /// Last snapshot applied to the page. Its Scope and RangeKey decide whether cached data may
        /// be shown, reused or must be cleared.
        /// </summary>
        private CalendarPageSnapshot? _snapshot;
        /// <summary>
        /// Set while a LoadAsync fetch is running. A call that arrives during a fetch only records
        /// itself in the two queue flags below instead of starting a second fetch.
        /// </summary>
        private bool _overviewRefreshInProgress;
        /// <summary>
        /// Records that at least one load was requested or became needed while a fetch was running;
        /// the finally block of LoadAsync drains it with one follow-up call.
        /// </summary>
        private bool _overviewRefreshQueued;
        /// <summary>
        /// Records whether any of the queued requests asked for a forced refresh, so that several
        /// queued calls collapse into one load that still forces if any of them did.
        /// </summary>
        private bool _overviewForceRefreshQueued;

        /// <summary>
        /// Optional arguments let the page run without navigation or persistence. A passed snapshot
        /// is applied at once only when it has the same scope and month window; otherwise it is
        /// kept in _snapshot for LoadAsync to judge.
        /// </summary>
        public CalendarViewModel(
            AppServices services,
            Action<string, string>? openProject = null,
            CalendarPageSnapshot? snapshot = null,
            Action<CalendarPageSnapshot>? saveSnapshot = null)
        {
            _services = services;
            _openProject = openProject;
            _saveSnapshot = saveSnapshot;
            _snapshot = snapshot;
            // Layout changes only affect pane visibility, so the handler re-raises the dependent
            // properties rather than rebuilding any data.
            Layout.PropertyChanged += OnLayoutChanged;

            // Palette chips/highlights are resolved in code and therefore snapshot a
            // concrete color. Rebuild them from cached data when the OS/manual theme
            // changes, otherwise calendar accents leave their previous theme behind.
            if (global::Avalonia.Application.Current is { } app)
                app.ActualThemeVariantChanged += OnActualThemeVariantChanged;

            // Paint from a cached snapshot of the same scope synchronously, before the
            // first frame.
            if (snapshot is not null && SnapshotMatchesCurrentScope(snapshot))
                ApplySnapshot(snapshot);

            // Starts the first load without awaiting it; with a fresh matching snapshot LoadAsync
            // returns immediately and the synchronous paint above is all that happens.
            LoadAsync();
        }

        /// <summary>
        /// Theme changes re-resolve colours from cached data only; nothing is fetched.
        /// </summary>
        private void OnActualThemeVariantChanged(object? sender, EventArgs e) => RefreshProgressThemeColors();

        /// <summary>
        /// Only the compact and wide flags feed the pane properties, so other layout property
        /// changes are ignored.
        /// </summary>
        private void OnLayoutChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(LayoutState.IsCompact) or nameof(LayoutState.IsWide))
                NotifyPaneVisibility();
        }

        /// <summary>
        /// Raises change notifications for every property derived from layout or edit-pane state,
        /// because those getters compute on demand and have no backing change events of their own.
        /// </summary>
        private void NotifyPaneVisibility()
        {
            OnPropertyChanged(nameof(IsCompactLayout));
            OnPropertyChanged(nameof(IsWideLayout));
            OnPropertyChanged(nameof(ShowSidePanel));
            OnPropertyChanged(nameof(ShowEditPane));
            OnPropertyChanged(nameof(ShowCompactBack));
        }

        /// <summary>
        /// Stays false during the first load, so an empty state is not shown before data arrives.
        /// LoadAsync and ApplySnapshot raise its change event explicitly because it depends on both
        /// IsLoading and Events.
        /// </summary>
        public bool IsEmpty => !IsLoading && Events.Count == 0;
        public bool HasSelectedDayEvents => SelectedDayEvents.Count > 0;
        public bool HasUpcomingEvents => UpcomingEvents.Count > 0;
        /// <summary>
        /// Each access asks AppServices for the layout state; the constructor subscribes to the
        /// instance it returns at construction time.
        /// </summary>
        public LayoutState Layout => _services.GetLayoutState();
        public bool IsCompactLayout => Layout.IsCompact;
        public bool IsWideLayout => Layout.IsWide;
        /// <summary>
        /// The side panel needs all three: timeline mode, a non-matrix zoom and a wide layout. For
        /// example, timeline mode in matrix zoom on a wide window hides it.
        /// </summary>
        public bool ShowSidePanel => IsTimelinePanel && !IsMatrixZoom && Layout.IsWide;
        public bool ShowEditPane => ShowEditPanel;
        /// <summary>
        /// The back affordance appears only on compact layouts while the edit pane is open, since
        /// compact layouts show the pane in place of the main view.
        /// </summary>
        public bool ShowCompactBack => Layout.IsCompact && ShowEditPanel;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string _errorMessage = string.Empty;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private string _newTitle = string.Empty;

        /// <summary>
        /// New events default to starting today; CreateEventAsync refuses to run while this is
        /// null.
        /// </summary>
        [ObservableProperty]
        private DateTime? _newStart = DateTime.Today;

        [ObservableProperty]
        private DateTime? _newEnd;

        /// <summary>
        /// Shows the fetch window of the last load attempt, which is wider than the visible grid.
        /// </summary>
        [ObservableProperty]
        private string _rangeLabel = string.Empty;

        [ObservableProperty]
        private string _editTitle = string.Empty;
        /// <summary>
        /// Event view models in ascending ordinal order of their StartDate strings. ApplySnapshot
        /// reorders this collection in place rather than replacing it, so bindings and the selected
        /// instance survive a reload.
        /// </summary>
        public ObservableCollection<CalendarEventItemViewModel> Events { get; } = [];
        public ObservableCollection<Project> Projects { get; } = [];
        public ObservableCollection<UserSummary> Users { get; } = [];
        /// <summary>
        /// Timeline copies of projects (only those with non-blank ids, sorted by name, ignoring
        /// case) and of tasks. ApplyProgressSnapshot compares against them to decide whether the
        /// Gantt needs new source data.
        /// </summary>
        private List<Project> _timelineProjects = [];
        private List<ProjectTask> _timelineTasks = [];
        public ObservableCollection<GanttDayHeaderViewModel> GanttDayHeaders { get; } = [];
        public ObservableCollection<GanttRowViewModel> GanttRows { get; } = [];
        /// <summary>
        /// Either "matrix" or "timeline"; SetPanelMode ignores any other value, and
        /// OnPanelModeChanged loads or rebuilds the panel that becomes visible.
        /// </summary>
        [ObservableProperty]
        private string _panelMode = "matrix";

        [ObservableProperty]
        private string _progressSummarySubtitle = string.Empty;
        /// <summary>
        /// Gantt geometry in pixels: each day column is 96 wide, and the item and navigation
        /// columns sit to the left of the day columns in GanttCanvasWidth.
        /// </summary>
        public const double GanttColumnWidth = 96d;
        public const double GanttItemColumnWidth = 288d;
        public const double GanttNavColumnWidth = 72d;

        [ObservableProperty]
        private CalendarEventItemViewModel? _selectedEvent;

        [ObservableProperty]
        private bool _showEditPanel;

        [ObservableProperty]
        private DateTime? _editStart;

        [ObservableProperty]
        private DateTime? _editEnd;

        [ObservableProperty]
        private Project? _selectedEditProject;

        [ObservableProperty]
        private UserSummary? _selectedEditUser;

        [ObservableProperty]
        private bool _showCreateForm;

        /// <summary>
        /// Detail pane for one progress row. It is re-resolved by _progressDetailProjectId after
        /// each progress update, so it points at the newest row object or becomes null if the
        /// project is gone.
        /// </summary>
        [ObservableProperty]
        private ProductionDetailViewModel? _progressDetail;
        /// <summary>
        /// Project id of the open progress detail, kept apart from the detail object because
        /// rebuilding the matrix replaces the row objects.
        /// </summary>
        private string? _progressDetailProjectId;

        [ObservableProperty]
        private bool _showFullProgressMatrix;
        private ProgressMatrixViewModel? _matrix;
        /// <summary>
        /// Created on first access and wired to this page's generated commands, so row actions in
        /// the matrix reach OpenProgressDetail and OpenProgressProject.
        /// </summary>
        public ProgressMatrixViewModel Matrix => _matrix ??= new()
        {
            OpenProgressDetailCommand = OpenProgressDetailCommand,
            OpenProgressProjectCommand = OpenProgressProjectCommand,
        };
        /// <summary>
        /// Pass-through views of the matrix collections; their change events come from the matrix,
        /// while the two scalar properties below are re-raised by ApplyProgressSnapshot.
        /// </summary>
        public ObservableCollection<ProgressSectionHeaderViewModel> ProgressSections => Matrix.ProgressSections;
        public ObservableCollection<ProgressMatrixRowViewModel> ProgressRows => Matrix.ProgressRows;

        public bool IsProgressPanel => PanelMode == "matrix";
        public bool IsTimelinePanel => PanelMode == "timeline";

        public bool HasProgressRows => Matrix.HasProgressRows;
        public string ProgressProjectCountLabel => Matrix.ProgressProjectCountLabel;

        public const int MaxChipsPerCell = 3;

        [ObservableProperty]
        private bool _isLoadingMatrix;

        /// <summary>
        /// A user refresh always forces, so no cached part of the snapshot is reused.
        /// </summary>
        [RelayCommand]
        private async Task RefreshAsync()
        {
            await LoadAsync(true);
        }

        [RelayCommand]
        private void ToggleCreateForm()
        {
            ShowCreateForm = !ShowCreateForm;
        }

        [RelayCommand]
        private void CloseCreateForm()
        {
            ShowCreateForm = false;
        }

        /// <summary>
        /// Needs a non-blank title and a start; otherwise it returns without any message. Start and
        /// end are taken as local wall-clock times and sent as UTC round-trip strings, so 09:00
        /// picked in a UTC+3 zone is sent as 06:00Z.
        /// </summary>
        [RelayCommand]
        private async Task CreateEventAsync()
        {
            if (string.IsNullOrWhiteSpace(NewTitle) || !NewStart.HasValue)
                return;

            try
            {
                await _services.ApiClient.CreateCalendarEventAsync(new CreateCalendarEventRequest
                {
                    Title = NewTitle.Trim(),
                    StartDate = DateTime.SpecifyKind(NewStart.Value, DateTimeKind.Local).ToUniversalTime().ToString("o"),
                    EndDate = NewEnd.HasValue
                        ? DateTime.SpecifyKind(NewEnd.Value, DateTimeKind.Local).ToUniversalTime().ToString("o")
                        : null,
                    DepartmentId = _services.DepartmentContext.ActiveDepartmentId,
                });

                // The form is reset and closed only after the API call succeeds; on failure the
                // entered values stay for another try and the error is shown.
                NewTitle = string.Empty;
                StatusMessage = "Event created.";
                ShowCreateForm = false;
                // Forced reload so the new event is fetched even when the cached snapshot is still
                // inside the 30-second window.
                await LoadAsync(true);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// A null item closes the edit pane. Otherwise the edit fields are copied from the item so
        /// that typing does not alter the item until SaveEventAsync succeeds.
        /// </summary>
        [RelayCommand]
        private void SelectEvent(CalendarEventItemViewModel? item)
        {
            SelectedEvent = item;
            ShowEditPanel = item is not null;
            if (item is null)
                return;

            // Moving the selected date to the event's day rebuilds the grid highlight and the side
            // panel through OnSelectedDateChanged.
            if (item.StartLocal is { } start)
                SelectedDate = start.Date;

            EditTitle = item.Title;
            EditStart = item.StartLocal;
            EditEnd = item.EndLocal;
            // An event without a project or assignee, or with one not in the lists, falls back to
            // the first entry, which ApplySnapshot makes the "(No project)" or "(Unassigned)"
            // placeholder with an empty id.
            SelectedEditProject = Projects.FirstOrDefault(p => p.Id == (item.ProjectId ?? string.Empty)) ?? Projects.FirstOrDefault();
            SelectedEditUser = Users.FirstOrDefault(u => u.Id == (item.AssigneeId ?? string.Empty)) ?? Users.FirstOrDefault();
        }

        [RelayCommand]
        private void CloseEdit()
        {
            ShowEditPanel = false;
            SelectedEvent = null;
        }

        /// <summary>
        /// Returns silently without a selected event, a non-blank title or a start. Placeholder
        /// selections with blank ids are sent as null, which is how an event is detached from its
        /// project or assignee.
        /// </summary>
        [RelayCommand]
        private async Task SaveEventAsync()
        {
            if (SelectedEvent is null || string.IsNullOrWhiteSpace(EditTitle) || !EditStart.HasValue)
                return;

            ErrorMessage = string.Empty;
            try
            {
                var updated = await _services.ApiClient.UpdateCalendarEventAsync(SelectedEvent.Id, new UpdateCalendarEventRequest
                {
                    Title = EditTitle.Trim(),
                    StartDate = DateTime.SpecifyKind(EditStart.Value, DateTimeKind.Local).ToUniversalTime().ToString("o"),
                    EndDate = EditEnd.HasValue
                        ? DateTime.SpecifyKind(EditEnd.Value, DateTimeKind.Local).ToUniversalTime().ToString("o")
                        : null,
                    ProjectId = string.IsNullOrWhiteSpace(SelectedEditProject?.Id) ? null : SelectedEditProject!.Id,
                    AssigneeId = string.IsNullOrWhiteSpace(SelectedEditUser?.Id) ? null : SelectedEditUser!.Id,
                });

                // The server response is applied to the selected item at once, so the list shows
                // the saved values even if the following reload fails.
                SelectedEvent.Apply(updated);
                StatusMessage = "Event updated.";
                await LoadAsync(true);

                // The event is looked up again by id after the reload and re-selected, so the edit
                // fields show the values the reload produced.
                var refreshed = Events.FirstOrDefault(e => e.Id == updated.Id);
                if (refreshed is not null)
                    SelectEvent(refreshed);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Deletes on the server first. Local state is changed only after that call returns, so a
        /// failed delete leaves the event in place and shows the error.
        /// </summary>
        [RelayCommand]
        private async Task DeleteEventAsync(CalendarEventItemViewModel? item)
        {
            if (item is null)
                return;

            try
            {
                await _services.ApiClient.DeleteCalendarEventAsync(item.Id);
                // The edit pane is closed only if it shows the deleted event.
                if (SelectedEvent?.Id == item.Id)
                    CloseEdit();

                Events.Remove(item);
                // The event is removed from the cached snapshot instead of reloading. The new
                // FetchedAt makes the patched event list count as freshly fetched for the next 30
                // seconds.
                if (_snapshot is { } snapshot && SnapshotMatchesCurrentScope(snapshot))
                {
                    _snapshot = snapshot with
                    {
                        Events = snapshot.Events.Where(evt => evt.Id != item.Id).ToList(),
                        FetchedAt = DateTimeOffset.UtcNow,
                    };
                    _saveSnapshot?.Invoke(_snapshot);
                }

                // Every view built from Events is refreshed by hand, because Events.Remove alone
                // does not rebuild the grid, timeline, side panel or stats.
                RebuildGrid();
                RebuildGanttTimeline();
                RefreshSidePanel();
                RefreshStats();
                OnPropertyChanged(nameof(IsEmpty));
                StatusMessage = "Event deleted.";
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Identity of the data source: backend URL, current user id and active department joined
        /// by colons. Cached data from a different scope is never shown and is cleared by
        /// LoadAsync.
        /// </summary>
        private string CurrentScope =>
            $"{_services.AppSettings?.BackendBaseUrl}:{_services.AuthService.CurrentUser?.Id}:{_services.DepartmentContext.ActiveDepartmentId}";

        /// <summary>
        /// The fetch window depends only on the visible year and month: it runs from 14 days before
        /// the first of the visible month to 7 days past the first of the month two months later.
        /// Day or week navigation inside one month therefore keeps the same key and the same data.
        /// </summary>
        private string CurrentRangeKey
        {
            get
            {
                var monthStart = new DateTime(VisibleDate.Year, VisibleDate.Month, 1);
                return $"{monthStart.AddDays(-14):yyyy-MM-dd}:{monthStart.AddMonths(2).AddDays(7):yyyy-MM-dd}";
            }
        }

        /// <summary>
        /// A snapshot can be painted as-is only when both the access scope and the month window
        /// match.
        /// </summary>
        private bool SnapshotMatchesCurrentScope(CalendarPageSnapshot snapshot) =>
            snapshot.Scope == CurrentScope && snapshot.RangeKey == CurrentRangeKey;

        /// <summary>
        /// Scope-only match: the projects, users and tasks of such a snapshot stay valid after the
        /// visible month changes, even though its events do not cover the new window.
        /// </summary>
        private bool SnapshotHasCurrentAccessScope(CalendarPageSnapshot snapshot) =>
            snapshot.Scope == CurrentScope;

        /// <summary>
        /// Central loader. It queues itself while a fetch runs, clears data from another scope,
        /// skips work when the cache is fresh, fetches only the stale parts, discards results for a
        /// scope or window that changed meanwhile, and finally drains any queued request.
        /// </summary>
        private async Task LoadAsync(bool forceRefresh = false)
        {
            // Re-entrant calls are merged instead of run in parallel; the force flag is OR-ed so a
            // queued forced request is not lost to a later plain one.
            if (_overviewRefreshInProgress)
            {
                _overviewRefreshQueued = true;
                _overviewForceRefreshQueued |= forceRefresh;
                return;
            }

            // A snapshot from another user, department or backend is dropped and every collection
            // built from it is emptied, so nothing from the previous scope stays on screen while
            // the new data loads.
            if (_snapshot is { } stale && !SnapshotHasCurrentAccessScope(stale))
            {
                _snapshot = null;
                Events.Clear();
                Projects.Clear();
                Users.Clear();
                Matrix.ProgressRows.Clear();
                Matrix.ProgressSections.Clear();
                MatrixRows.Clear();
                MatrixDayHeaders.Clear();
                _timelineProjects.Clear();
                _timelineTasks.Clear();
                ProgressDetail = null;
                _progressDetailProjectId = null;
                ShowFullProgressMatrix = false;
                SelectedEvent = null;
                ShowEditPanel = false;
            }

            // Nothing to do when not forced and both the events and the overview data of a
            // matching snapshot are younger than the refresh interval.
            if (!forceRefresh
                && _snapshot is { } cached
                && SnapshotMatchesCurrentScope(cached)
                && DateTimeOffset.UtcNow - cached.FetchedAt < OverviewRefreshInterval
                && DateTimeOffset.UtcNow - cached.OverviewFetchedAt < OverviewRefreshInterval)
            {
                return;
            }

            // The loading indicator shows only when there is no snapshot of this access scope;
            // otherwise the cached content stays visible during a background refresh.
            IsLoading = _snapshot is null || !SnapshotHasCurrentAccessScope(_snapshot);
            ErrorMessage = string.Empty;
            _overviewRefreshInProgress = true;
            // Scope and window are captured before the await so that results can be checked
            // against what was requested once the fetch ends.
            var requestScope = CurrentScope;
            var requestRange = CurrentRangeKey;
            try
            {
                var monthStart = new DateTime(VisibleDate.Year, VisibleDate.Month, 1);
                var from = monthStart.AddDays(-14);
                var to = monthStart.AddMonths(2).AddDays(7);
                RangeLabel = $"{from:yyyy-MM-dd} → {to:yyyy-MM-dd}";

                // Events and the overview lists age separately: events are reused only for the
                // same scope and window, while projects, users and tasks are reused for the same
                // scope in any month. After a month change within 30 seconds of the last load,
                // only the events are fetched again.
                var priorSnapshot = _snapshot;
                var now = DateTimeOffset.UtcNow;
                var reuseEvents = !forceRefresh
                                  && priorSnapshot is not null
                                  && priorSnapshot.Scope == requestScope
                                  && priorSnapshot.RangeKey == requestRange
                                  && now - priorSnapshot.FetchedAt < OverviewRefreshInterval;
                var reuseOverview = !forceRefresh
                                    && priorSnapshot is not null
                                    && priorSnapshot.Scope == requestScope
                                    && now - priorSnapshot.OverviewFetchedAt < OverviewRefreshInterval;

                // Reused parts become completed tasks over copies of the cached lists, so the four
                // results below are gathered the same way whether fetched or reused.
                var eventsTask = reuseEvents
                    ? Task.FromResult(priorSnapshot!.Events.ToList())
                    : _services.ApiClient.ListCalendarEventsAsync(from.ToString("o"), to.ToString("o"), null, _services.DepartmentContext.ActiveDepartmentId);
                var projectsTask = reuseOverview
                    ? Task.FromResult(priorSnapshot!.Projects.ToList())
                    : _services.ApiClient.ListProjectsAsync(_services.DepartmentContext.ActiveDepartmentId);
                var usersTask = reuseOverview
                    ? Task.FromResult(priorSnapshot!.Users.ToList())
                    : _services.ApiClient.ListUsersAsync(_services.DepartmentContext.ActiveDepartmentId);
                var tasksTask = reuseOverview
                    ? Task.FromResult(priorSnapshot!.Tasks.ToList())
                    : _services.ApiClient.ListTasksAsync(null, null, _services.DepartmentContext.ActiveDepartmentId);

                // The four requests run concurrently. If any fails, WhenAll throws, the catch
                // shows the message and no partial snapshot is applied.
                await Task.WhenAll(eventsTask, projectsTask, usersTask, tasksTask);

                // Reused parts keep their original timestamps, so their age keeps counting from
                // the real fetch instead of being renewed by the reuse.
                var loaded = new CalendarPageSnapshot(
                    requestScope,
                    requestRange,
                    reuseEvents ? priorSnapshot!.FetchedAt : DateTimeOffset.UtcNow,
                    reuseOverview ? priorSnapshot!.OverviewFetchedAt : DateTimeOffset.UtcNow,
                    await eventsTask,
                    await projectsTask,
                    await usersTask,
                    await tasksTask);

                // The user moved to another month or scope during the fetch; the result is
                // dropped, and the finally block sees the mismatch and queues a new load.
                if (!SnapshotMatchesCurrentScope(loaded))
                    return;

                ApplySnapshot(loaded);
                _snapshot = loaded;
                _saveSnapshot?.Invoke(loaded);

                // Matrix zoom derives its rows from the snapshot just stored, so it is rebuilt
                // only after _snapshot has been updated.
                if (IsMatrixZoom)
                    await LoadMatrixAsync();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                // The in-progress flag is cleared before the queued load starts; otherwise that
                // load would queue itself again instead of running.
                _overviewRefreshInProgress = false;
                IsLoading = false;
                OnPropertyChanged(nameof(IsEmpty));

                // Covers navigation during the fetch even when no LoadAsync call arrived, as in
                // day or week steps that cross no month boundary but change the scope.
                if (requestScope != CurrentScope || requestRange != CurrentRangeKey)
                    _overviewRefreshQueued = true;

                // Runs at most one follow-up load, forced if any queued request was forced; it is
                // not awaited, so this call completes first.
                if (_overviewRefreshQueued)
                {
                    var queuedForce = _overviewForceRefreshQueued;
                    _overviewRefreshQueued = false;
                    _overviewForceRefreshQueued = false;
                    _ = LoadAsync(queuedForce);
                }
            }
        }

        /// <summary>
        /// Merges a snapshot into the bound collections without replacing them. eventsChanged
        /// decides whether the grid, side panel and stats are rebuilt, and it is passed on so the
        /// timeline can rebuild for event changes alone.
        /// </summary>
        private void ApplySnapshot(CalendarPageSnapshot snapshot)
        {
            if (!SnapshotMatchesCurrentScope(snapshot))
                return;

            // Event view models are matched by id with ordinal comparison; ToDictionary throws if
            // two view models share an id.
            var existing = Events.ToDictionary(item => item.Id, StringComparer.Ordinal);
            // Events are ordered by an ordinal compare of the raw StartDate strings rather than by
            // parsed dates.
            var ordered = snapshot.Events.OrderBy(item => item.StartDate, StringComparer.Ordinal).ToList();
            // Changes are detected against the previous snapshot's raw events, not the view
            // models, because SaveEventAsync may already have applied server values to an item.
            var oldEvents = _snapshot?.Events.ToDictionary(item => item.Id, StringComparer.Ordinal);

            // A rebuild is needed when the grid is still empty, the month window moved, the set or
            // order of ids differs, or any event's fields differ from the previous snapshot; with
            // no previous snapshot every event counts as changed.
            var eventsChanged = GridCells.Count == 0
                                || _snapshot?.RangeKey != snapshot.RangeKey
                                || Events.Count != ordered.Count
                                || !Events.Select(item => item.Id).SequenceEqual(ordered.Select(item => item.Id))
                                || ordered.Any(evt => oldEvents is null
                                                      || !oldEvents.TryGetValue(evt.Id, out var old)
                                                      || !SameCalendarEvent(old, evt));

            // Walks the target order: new ids get a fresh view model at the target index, known
            // ones are updated only if their fields changed and are then moved into place. After
            // the loop the first positions hold exactly the ordered events, and any leftovers sit
            // at the tail.
            for (var index = 0; index < ordered.Count; index++)
            {
                var evt = ordered[index];
                if (!existing.TryGetValue(evt.Id, out var item))
                {
                    Events.Insert(index, new CalendarEventItemViewModel(evt));
                    continue;
                }

                var previous = oldEvents?.GetValueOrDefault(evt.Id);
                if (previous is null || !SameCalendarEvent(previous, evt))
                    item.Apply(evt);

                // IndexOf is a linear search, so reordering costs quadratic time in the event
                // count.
                var currentIndex = Events.IndexOf(item);
                if (currentIndex != index)
                    Events.Move(currentIndex, index);
            }

            // Trims view models whose ids are no longer in the snapshot; the moves above pushed
            // them past the last ordered position.
            while (Events.Count > ordered.Count)
                Events.RemoveAt(Events.Count - 1);

            // The placeholder with an empty id always comes first, ahead of the projects sorted by
            // name, so SelectEvent's fallback and SaveEventAsync's blank-id check both resolve to
            // "no project".
            var projects = new List<Project> { new() { Id = string.Empty, Name = "(No project)" } };
            projects.AddRange(snapshot.Projects.OrderBy(project => project.Name));
            ReconcileItems(
                Projects,
                projects,
                project => project.Id,
                (old, current) => old.Name == current.Name
                                  && old.IsCompleted == current.IsCompleted
                                  && old.StartDate == current.StartDate
                                  && old.EndDate == current.EndDate);

            // Inactive users are left out of the assignee list, and the "(Unassigned)" placeholder
            // heads it in the same way as the project placeholder.
            var users = new List<UserSummary> { new() { Id = string.Empty, DisplayName = "(Unassigned)" } };
            users.AddRange(snapshot.Users.Where(user => user.IsActive).OrderBy(user => user.DisplayName));
            ReconcileItems(
                Users,
                users,
                user => user.Id,
                (old, current) => old.DisplayName == current.DisplayName
                                  && old.Email == current.Email
                                  && old.AvatarPath == current.AvatarPath
                                  && old.ManualStatus == current.ManualStatus
                                  && old.RoleName == current.RoleName
                                  && old.RoleColor == current.RoleColor
                                  && old.RoleIcon == current.RoleIcon);

            OnPropertyChanged(nameof(IsEmpty));
            // Rebuilds are skipped when only projects or users changed, since the grid and stats
            // read events alone.
            if (eventsChanged)
            {
                RebuildGrid();
                RefreshSidePanel();
                RefreshStats();
            }

            // Progress and timeline data are refreshed on every apply; that method does its own
            // change checks before touching the timeline.
            ApplyProgressSnapshot(snapshot, eventsChanged);
        }

        /// <summary>
        /// Generic in-place merge of a bound list with a desired list, keyed by id. Unchanged items
        /// keep their old instance, changed items are replaced at their old slot and then moved,
        /// new items are inserted, and the tail beyond the desired count is removed. Duplicate ids
        /// in the target make ToDictionary throw.
        /// </summary>
        private static void ReconcileItems<T>(ObservableCollection<T> target, IReadOnlyList<T> desired, Func<T, string> id, Func<T, T, bool> same)
            where T : class
        {
            var existing = target.ToDictionary(id, StringComparer.Ordinal);
            for (var index = 0; index < desired.Count; index++)
            {
                var item = desired[index];
                // The dictionary is built before the loop, so an id that is new to the target is
                // inserted at its desired index without a lookup.
                if (!existing.TryGetValue(id(item), out var old))
                {
                    target.Insert(index, item);
                }
                else if (!same(old, item))
                {
                    // Assigning through the indexer raises a replace notification, so bound views
                    // swap in the new object instead of keeping the stale one.
                    var oldIndex = target.IndexOf(old);
                    if (oldIndex < 0)
                    {
                        target.Insert(index, item);
                    }
                    else
                    {
                        target[oldIndex] = item;
                        if (oldIndex != index)
                            target.Move(oldIndex, index);
                    }
                }
                else
                {
                    // The old instance is kept when the comparison reports no change, so equal
                    // data never causes a replace notification.
                    var oldIndex = target.IndexOf(old);
                    if (oldIndex < 0)
                        target.Insert(index, old);
                    else if (oldIndex != index)
                        target.Move(oldIndex, index);
                }
            }

            // The insert and move steps above have already pushed every item that is not in the
            // desired list past the desired count.
            while (target.Count > desired.Count)
                target.RemoveAt(target.Count - 1);
        }

        /// <summary>
        /// Field-by-field comparison of the event fields that this page compares; any difference
        /// makes ApplySnapshot call Apply on the item and rebuild the views.
        /// </summary>
        private static bool SameCalendarEvent(CalendarEvent a, CalendarEvent b) =>
            a.Title == b.Title
            && a.StartDate == b.StartDate
            && a.EndDate == b.EndDate
            && a.ProjectId == b.ProjectId
            && a.AssigneeId == b.AssigneeId
            && a.AssigneeName == b.AssigneeName
            && a.FileId == b.FileId
            && a.CreatedBy == b.CreatedBy
            && a.CreatedAt == b.CreatedAt;

        /// <summary>
        /// The timeline is never narrower than one column. For a 30-day month it is 30 × 96 = 2880,
        /// and the canvas adds 288 + 72 for 3240 in total.
        /// </summary>
        public double GanttTimelineWidth => Math.Max(GanttColumnWidth, GanttDayHeaders.Count * GanttColumnWidth);
        public double GanttCanvasWidth => GanttItemColumnWidth + GanttNavColumnWidth + GanttTimelineWidth;
        public bool HasGanttRows => GanttRows.Count > 0;
        public bool ShowEmptyGantt => IsTimelinePanel && !IsLoading && GanttRows.Count == 0;

        /// <summary>
        /// Only non-zero kinds are listed, joined with a middle dot: for 3 events, 0 tasks and 2
        /// projects the label reads "Events: 3 · Projects: 2".
        /// </summary>
        public string GanttItemCountLabel
        {
            get
            {
                var eventCount = GanttRows.Count(r => r.Source == GanttItemSource.Event);
                var taskCount = GanttRows.Count(r => r.Source == GanttItemSource.Task);
                var projectCount = GanttRows.Count(r => r.Source == GanttItemSource.Project);
                var parts = new List<string>();
                if (eventCount > 0)
                    parts.Add($"Events: {eventCount}");
                if (taskCount > 0)
                    parts.Add($"Tasks: {taskCount}");
                if (projectCount > 0)
                    parts.Add($"Projects: {projectCount}");

                return parts.Count != 0 ? string.Join(" · ", parts) : "No items in this range";
            }
        }

        /// <summary>
        /// Stores the timeline's own copies of projects and tasks and rebuilds the Gantt at once;
        /// projects without an id are dropped because rows and name lookup are keyed by id.
        /// </summary>
        private void CacheTimelineSourceData(IEnumerable<Project> projects, IEnumerable<ProjectTask> tasks)
        {
            _timelineProjects = projects
                .Where(p => !string.IsNullOrWhiteSpace(p.Id))
                .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            _timelineTasks = tasks.ToList();
            RebuildGanttTimeline();
        }

        /// <summary>
        /// Rebuilds the whole Gantt from Events, cached tasks and cached projects. It is skipped
        /// outside timeline mode, so OnPanelModeChanged must call it when the timeline becomes
        /// visible.
        /// </summary>
        private void RebuildGanttTimeline()
        {
            if (!IsTimelinePanel)
                return;

            // The dates are materialised once because the header loop, the range bounds and every
            // bar computation all index into them.
            var dates = GetGanttDates().ToList();
            GanttDayHeaders.Clear();
            foreach (var date in dates)
            {
                var isToday = date.Date == DateTime.Today;
                var isWeekend = date.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;
                // With a week or a single day every column shows its weekday; in month mode only
                // the first of the month carries a label, the month abbreviation, and other
                // columns show just the day number.
                var label = dates.Count <= 7
                    ? date.ToString("ddd").ToUpperInvariant()
                    : date.Day == 1 ? date.ToString("MMM").ToUpperInvariant() : string.Empty;
                GanttDayHeaders.Add(new GanttDayHeaderViewModel(date, label, date.Day.ToString(), isToday, isWeekend, GanttColumnWidth));
            }

            // With no dates both bounds fall back to today; in that case ComputeGanttBar returns
            // zero-size bars.
            var rangeStart = dates.Count > 0 ? dates[0].Date : DateTime.Today;
            var rangeEnd = dates.Count > 0 ? dates[^1].Date : DateTime.Today;
            var projectNames = _timelineProjects.ToDictionary(p => p.Id, p => p.Name, StringComparer.Ordinal);
            var items = new List<GanttSourceItem>();

            foreach (var evt in Events)
            {
                // Events without a parsed start cannot be placed and are left out; an event
                // without an end is shown as a single day.
                if (!evt.StartLocal.HasValue)
                    continue;

                var start = evt.StartLocal.Value.Date;
                var end = (evt.EndLocal ?? evt.StartLocal).Value.Date;
                // Overlap test on whole dates: an item is kept if any of its days falls inside the
                // visible dates, including items that start before or end after them.
                if (end < rangeStart || start > rangeEnd)
                    continue;

                items.Add(new GanttSourceItem(
                    GanttItemSource.Event,
                    evt.Id,
                    evt.Title,
                    start,
                    end,
                    evt.ProjectId,
                    evt.ProjectId != null && projectNames.TryGetValue(evt.ProjectId, out var projectName) ? projectName : null,
                    evt.AssigneeName,
                    null,
                    evt,
                    null,
                    null));
            }

            foreach (var task in _timelineTasks)
            {
                var taskStart = DateOnlyPart(task.StartDate);
                var taskDue = DateOnlyPart(task.DueDate);
                // A task with only a start date or only a due date becomes a one-day bar on that
                // date, and one with neither is skipped.
                var start = taskStart ?? taskDue;
                var end = taskDue ?? taskStart;
                if (!start.HasValue || !end.HasValue || end.Value < rangeStart || start.Value > rangeEnd)
                    continue;

                projectNames.TryGetValue(task.ProjectId, out var taskProjectName);
                items.Add(new GanttSourceItem(
                    GanttItemSource.Task,
                    task.Id,
                    task.Title,
                    start.Value,
                    end.Value,
                    task.ProjectId,
                    taskProjectName,
                    task.AssigneeName,
                    FormatTaskStatusLabel(task.Status),
                    null,
                    task,
                    null));
            }

            // Projects are given bars of their own, placed after tasks, using the same
            // one-sided-date rule as tasks.
            foreach (var project in _timelineProjects)
            {
                var start = DateOnlyPart(project.StartDate) ?? DateOnlyPart(project.EndDate);
                var end = DateOnlyPart(project.EndDate) ?? DateOnlyPart(project.StartDate);
                if (!start.HasValue || !end.HasValue || end.Value < rangeStart || start.Value > rangeEnd)
                    continue;

                items.Add(new GanttSourceItem(
                    GanttItemSource.Project,
                    project.Id,
                    project.Name,
                    start.Value,
                    end.Value,
                    project.Id,
                    project.Name,
                    null,
                    null,
                    null,
                    null,
                    project));
            }

            // Rows are ordered only by start date, mixing events, tasks and projects; the row
            // index feeds each row's vertical position.
            items.Sort((a, b) => a.Start.CompareTo(b.Start));

            GanttRows.Clear();
            var rowIndex = 0;
            foreach (var item in items)
            {
                // Bars are clipped to the visible columns; continuesAfter marks items ending after
                // the last visible date.
                var (left, width, continuesAfter) = ComputeGanttBar(item.Start, item.End, dates, rangeEnd);
                GanttRows.Add(new GanttRowViewModel(item, left, width, continuesAfter, rowIndex));
                rowIndex++;
            }

            OnPropertyChanged(nameof(GanttTimelineWidth));
            OnPropertyChanged(nameof(GanttCanvasWidth));
            OnPropertyChanged(nameof(HasGanttRows));
            OnPropertyChanged(nameof(ShowEmptyGantt));
            OnPropertyChanged(nameof(GanttItemCountLabel));
        }

        /// <summary>
        /// Columns of the timeline: one day in day zoom, Monday through Sunday in week zoom, and
        /// every day of the visible month in month and matrix zoom.
        /// </summary>
        private IEnumerable<DateTime> GetGanttDates()
        {
            if (IsDayZoom)
            {
                yield return VisibleDate.Date;
                yield break;
            }

            if (IsWeekZoom)
            {
                var monday = StartOfWeek(VisibleDate);
                for (var i = 0; i < 7; i++)
                    yield return monday.AddDays(i);
                yield break;
            }

            var monthStart = new DateTime(VisibleDate.Year, VisibleDate.Month, 1);
            var monthEnd = monthStart.AddMonths(1).AddDays(-1);
            for (var day = monthStart; day <= monthEnd; day = day.AddDays(1))
                yield return day;
        }

        /// <summary>
        /// Converts a date span into pixel offsets on the day columns, inset by 8 on each side. In
        /// a 7-day week, an item from two days before the first column to the third column gets
        /// startIndex 0, endIndex 2, span 3, left 8 and width 3 × 96 − 16 = 272.
        /// </summary>
        private static (double Left, double Width, bool ContinuesAfter) ComputeGanttBar(DateTime start, DateTime end, IReadOnlyList<DateTime> dates, DateTime rangeEnd)
        {
            if (dates.Count == 0)
                return (0d, 0d, false);

            var first = dates[0].Date;
            var lastIndex = dates.Count - 1;
            // Starts before the first column clamp to 0 and ends after the last column clamp to
            // the last index; fractional days are truncated by the int cast.
            var startIndex = Math.Max(0, (int)(start.Date - first).TotalDays);
            var endIndex = Math.Min(lastIndex, (int)(end.Date - first).TotalDays);
            if (endIndex < startIndex)
                endIndex = startIndex;

            // A one-day item computes 96 − 16 = 80, the same as the 80 minimum that keeps short
            // bars readable.
            var span = Math.Max(1, endIndex - startIndex + 1);
            var left = startIndex * GanttColumnWidth + 8d;
            var width = Math.Max(80d, span * GanttColumnWidth - 16d);
            // Only the end side is flagged, when the item's end date lies after the last visible
            // date.
            return (left, width, end.Date > rangeEnd.Date);
        }

        /// <summary>
        /// Takes the date portion before any 'T' and parses it with the current culture, so a time
        /// or offset in the string never shifts the day. Blank or unparsable input yields null.
        /// </summary>
        private static DateTime? DateOnlyPart(string? iso)
        {
            if (string.IsNullOrWhiteSpace(iso))
                return null;

            return DateTime.TryParse(iso.Split('T')[0], out var parsed) ? parsed.Date : null;
        }

        /// <summary>
        /// Known status codes are matched after trimming and lower-casing; any other non-blank
        /// status is shown as given, and null or blank becomes an empty label.
        /// </summary>
        private static string FormatTaskStatusLabel(string? status) =>
            (status ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "todo" => "Todo",
                "in_progress" => "In Progress",
                "done" => "Done",
                "blocked" => "Blocked",
                _ => string.IsNullOrWhiteSpace(status) ? string.Empty : status,
            };

        /// <summary>
        /// Event rows open the inline edit pane; task and project rows navigate to their project
        /// through the callback when one was given and the row has a project id.
        /// </summary>
        [RelayCommand]
        private void OpenGanttItem(GanttRowViewModel? row)
        {
            if (row is null)
                return;

            if (row.Source == GanttItemSource.Event && row.EventItem is not null)
            {
                SelectEvent(row.EventItem);
                return;
            }

            if (row.ProjectId != null && _openProject != null && row.Source is GanttItemSource.Task or GanttItemSource.Project)
                _openProject(row.ProjectId, row.ProjectName);
        }

        [RelayCommand]
        private void CloseProgressDetail()
        {
            ProgressDetail = null;
            _progressDetailProjectId = null;
        }

        /// <summary>
        /// A null row, or a row without detail, clears the pane. Opening a detail closes the full
        /// matrix so the two overlays are not shown together.
        /// </summary>
        [RelayCommand]
        private void OpenProgressDetail(ProgressMatrixRowViewModel? row)
        {
            _progressDetailProjectId = row?.ProjectId;
            ProgressDetail = row?.Detail;
            if (ProgressDetail is not null)
                ShowFullProgressMatrix = false;
        }

        /// <summary>
        /// Unknown modes are ignored, so PanelMode stays one of the two values that the rest of the
        /// page tests for.
        /// </summary>
        [RelayCommand]
        private void SetPanelMode(string mode)
        {
            if (mode is "matrix" or "timeline")
                PanelMode = mode;
        }

        [RelayCommand]
        private void OpenFullProgressMatrix()
        {
            if (ProgressRows.Count == 0)
                return;

            ShowFullProgressMatrix = true;
        }

        [RelayCommand]
        private void CloseFullProgressMatrix()
        {
            ShowFullProgressMatrix = false;
        }

        [RelayCommand]
        private void OpenProgressProject(ProgressMatrixRowViewModel? row)
        {
            if (row is null || !row.CanOpenSettings || _openProject is null)
                return;

            _openProject(row.ProjectId, row.ProjectName);
        }

        /// <summary>
        /// Re-applies cached progress data so colours resolved in code pick up the new theme, and
        /// rebuilds the Gantt if it is visible; nothing is fetched.
        /// </summary>
        private void RefreshProgressThemeColors()
        {
            if (IsProgressPanel && ProgressRows.Count > 0 && _snapshot is { } snapshot && SnapshotMatchesCurrentScope(snapshot))
                ApplyProgressSnapshot(snapshot);

            if (IsTimelinePanel)
                RebuildGanttTimeline();
        }

        /// <summary>
        /// Paints the progress matrix from a matching cached snapshot at once and fetches only if
        /// that snapshot's events are older than the refresh interval. Without a matching snapshot
        /// it goes straight to LoadAsync.
        /// </summary>
        private async Task LoadProgressMatrixAsync()
        {
            if (_snapshot is { } snapshot && SnapshotMatchesCurrentScope(snapshot))
            {
                ApplyProgressSnapshot(snapshot);
                if (DateTimeOffset.UtcNow - snapshot.FetchedAt < OverviewRefreshInterval)
                    return;
            }

            await LoadAsync();
        }

        /// <summary>
        /// Feeds the progress matrix and refreshes the timeline's cached sources only when they
        /// really differ, so a poll with unchanged data causes no Gantt rebuild.
        /// </summary>
        private void ApplyProgressSnapshot(CalendarPageSnapshot snapshot, bool eventsChanged = false)
        {
            var projects = snapshot.Projects.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            var me = _services.AuthService.CurrentUser;
            // A project counts as editable for a user holding the "admin:access" permission or
            // when its OwnerId equals the current user's id; without a signed-in user no project
            // qualifies.
            var isAdmin = me is not null && me.Permissions.Contains("admin:access", StringComparer.Ordinal);
            var userId = me?.Id;
            Matrix.SetProjects(
                projects,
                snapshot.Tasks,
                project => isAdmin || (!string.IsNullOrWhiteSpace(userId) && string.Equals(project.OwnerId, userId, StringComparison.Ordinal)));

            // The open detail is re-bound to the row with the same project id; if that project is
            // gone the detail closes.
            if (ProgressDetail is not null)
                ProgressDetail = ProgressRows.FirstOrDefault(row => row.ProjectId == _progressDetailProjectId)?.Detail;

            ProgressSummarySubtitle = "Tüm projeler için bölüm bazlı durum özeti";
            OnPropertyChanged(nameof(HasProgressRows));
            OnPropertyChanged(nameof(ProgressProjectCountLabel));

            var timelineProjects = projects.Where(project => !string.IsNullOrWhiteSpace(project.Id)).ToList();
            // Both sides are filtered to non-blank ids and sorted by name ignoring case in the
            // same way, so the sequence comparison only sees real changes in id, name or dates.
            var projectsChanged = !_timelineProjects
                .Select(project => (project.Id, project.Name, project.StartDate, project.EndDate))
                .SequenceEqual(timelineProjects.Select(project => (project.Id, project.Name, project.StartDate, project.EndDate)));
            var tasksChanged = !_timelineTasks
                .Select(task => (task.Id, task.ProjectId, task.Title, task.StartDate, task.DueDate, task.Status, task.AssigneeName))
                .SequenceEqual(snapshot.Tasks.Select(task => (task.Id, task.ProjectId, task.Title, task.StartDate, task.DueDate, task.Status, task.AssigneeName)));

            // New project or task data recaches and rebuilds the timeline; otherwise changed
            // events alone still rebuild it, because Gantt event rows come from Events.
            if (projectsChanged || tasksChanged)
                CacheTimelineSourceData(projects, snapshot.Tasks);
            else if (eventsChanged)
                RebuildGanttTimeline();

            // The matrix loading flag is cleared after every apply, whether the data came from
            // cache or from a fetch.
            Matrix.IsLoadingProgress = false;
        }

        /// <summary>
        /// One of "day", "week", "month" or "matrix"; SetZoom ignores other values, and the hook
        /// rebuilds every view that depends on the zoom.
        /// </summary>
        [ObservableProperty]
        private string _zoomLevel = "week";

        [ObservableProperty]
        private DateTime _visibleDate = DateTime.Today;

        [ObservableProperty]
        private DateTime _selectedDate = DateTime.Today;
        public ObservableCollection<CalendarGridCellViewModel> GridCells { get; } = [];
        public ObservableCollection<CalendarEventItemViewModel> SelectedDayEvents { get; } = [];
        public ObservableCollection<CalendarEventItemViewModel> UpcomingEvents { get; } = [];
        public ObservableCollection<CalendarMatrixRowViewModel> MatrixRows { get; } = [];
        public ObservableCollection<CalendarMatrixDayHeaderViewModel> MatrixDayHeaders { get; } = [];
        /// <summary>
        /// Fixed Monday-first labels, matching the week start used by StartOfWeek.
        /// </summary>
        public ObservableCollection<string> WeekdayHeaders { get; } = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];

        public bool IsDayZoom => ZoomLevel == "day";
        public bool IsWeekZoom => ZoomLevel == "week";
        public bool IsMonthZoom => ZoomLevel == "month";
        public bool IsMatrixZoom => ZoomLevel == "matrix";
        public bool ShowGrid => IsWeekZoom || IsMonthZoom;
        public bool ShowDayAgenda => IsDayZoom;
        public bool ShowMatrixPanel => IsMatrixZoom;
        public bool ShowCalendarMain => !IsMatrixZoom;
        public string MonthTitle => VisibleDate.ToString("MMMM yyyy");
        public string SelectedDayLabel => SelectedDate.ToString("dddd, MMMM d");

        /// <summary>
        /// Month and matrix zoom show the month title; day zoom shows the single day; week zoom
        /// shows Monday to Sunday from GetVisibleRange.
        /// </summary>
        public string VisibleRangeLabel
        {
            get
            {
                if (IsMatrixZoom || IsMonthZoom)
                    return MonthTitle;

                var (start, end) = GetVisibleRange();
                return IsDayZoom ? start.ToString("dddd, MMM d yyyy") : $"{start:MMM d} → {end:MMM d, yyyy}";
            }
        }

        public int StatTotal => Events.Count;
        public int StatDeadline => Events.Count(e => e.Kind == CalendarEventKind.Deadline);
        public int StatTask => Events.Count(e => e.Kind == CalendarEventKind.Task);
        public int StatMeeting => Events.Count(e => e.Kind == CalendarEventKind.Meeting);
        /// <summary>
        /// Counts events whose local start is in the visible month, among those loaded for the
        /// wider fetch window.
        /// </summary>
        public int StatThisMonth => Events.Count(e => e.StartLocal is { } d && d.Year == VisibleDate.Year && d.Month == VisibleDate.Month);

        /// <summary>
        /// The zoom flags and labels are computed getters, so one zoom change must re-raise all of
        /// them, including ShowSidePanel, which also depends on zoom.
        /// </summary>
        private void NotifyZoomVisibility()
        {
            OnPropertyChanged(nameof(IsDayZoom));
            OnPropertyChanged(nameof(IsWeekZoom));
            OnPropertyChanged(nameof(IsMonthZoom));
            OnPropertyChanged(nameof(IsMatrixZoom));
            OnPropertyChanged(nameof(ShowGrid));
            OnPropertyChanged(nameof(ShowDayAgenda));
            OnPropertyChanged(nameof(ShowMatrixPanel));
            OnPropertyChanged(nameof(ShowCalendarMain));
            OnPropertyChanged(nameof(ShowSidePanel));
            OnPropertyChanged(nameof(VisibleRangeLabel));
            OnPropertyChanged(nameof(MonthTitle));
        }

        /// <summary>
        /// The stat getters count Events on each read, so they are re-raised whenever events or the
        /// visible month change.
        /// </summary>
        private void RefreshStats()
        {
            OnPropertyChanged(nameof(StatTotal));
            OnPropertyChanged(nameof(StatDeadline));
            OnPropertyChanged(nameof(StatTask));
            OnPropertyChanged(nameof(StatMeeting));
            OnPropertyChanged(nameof(StatThisMonth));
        }

        /// <summary>
        /// Values outside the four known zooms are ignored, keeping ZoomLevel within what the
        /// getters and switch statements handle.
        /// </summary>
        [RelayCommand]
        private void SetZoom(string zoom)
        {
            if (zoom is not ("day" or "week" or "month" or "matrix"))
                return;

            ZoomLevel = zoom;
        }

        /// <summary>
        /// Steps by a day, a week or a month depending on zoom. Setting VisibleDate first rebuilds
        /// the views from the events already loaded, and the load below then follows only when the
        /// month window may have moved.
        /// </summary>
        [RelayCommand]
        private void NavigatePrevious()
        {
            var monthBefore = VisibleDate.Month;
            VisibleDate = ZoomLevel switch
            {
                "day" => VisibleDate.AddDays(-1),
                "week" => VisibleDate.AddDays(-7),
                "matrix" => VisibleDate.AddMonths(-1),
                _ => VisibleDate.AddMonths(-1),
            };

            if (IsDayZoom)
                SelectedDate = VisibleDate.Date;

            // A week step that stays in the same month keeps the same range key, so no load is
            // needed; month and matrix steps always cross a month.
            if (VisibleDate.Month != monthBefore || ZoomLevel is "month" or "matrix")
                _ = LoadAsync();
        }

        [RelayCommand]
        private void NavigateNext()
        {
            var monthBefore = VisibleDate.Month;
            VisibleDate = ZoomLevel switch
            {
                "day" => VisibleDate.AddDays(1),
                "week" => VisibleDate.AddDays(7),
                "matrix" => VisibleDate.AddMonths(1),
                _ => VisibleDate.AddMonths(1),
            };

            if (IsDayZoom)
                SelectedDate = VisibleDate.Date;

            if (VisibleDate.Month != monthBefore || ZoomLevel is "month" or "matrix")
                _ = LoadAsync();
        }

        /// <summary>
        /// Jumps both dates to today and loads; LoadAsync returns at once if today's month is
        /// already cached and fresh.
        /// </summary>
        [RelayCommand]
        private void NavigateToday()
        {
            VisibleDate = DateTime.Today;
            SelectedDate = DateTime.Today;
            _ = LoadAsync();
        }

        /// <summary>
        /// Selecting a day highlights it and updates the side panel; in day zoom it also moves the
        /// visible day.
        /// </summary>
        [RelayCommand]
        private void SelectGridDay(CalendarGridCellViewModel? cell)
        {
            if (cell is null)
                return;

            SelectedDate = cell.Date;
            if (IsDayZoom)
                VisibleDate = cell.Date;
        }

        /// <summary>
        /// Prefills the create form with the selected day at midnight and no end, then opens it.
        /// </summary>
        [RelayCommand]
        private void OpenCreateForSelectedDay()
        {
            NewStart = SelectedDate.Date;
            NewEnd = null;
            ShowCreateForm = true;
        }

        /// <summary>
        /// Switches to the day agenda for the selected date and loads in case that date lies in
        /// another month window.
        /// </summary>
        [RelayCommand]
        private void ViewAllEvents()
        {
            ZoomLevel = "day";
            VisibleDate = SelectedDate;
            _ = LoadAsync();
        }

        /// <summary>
        /// Dates covered by the grid: one day, a Monday-to-Sunday week, or for month and matrix
        /// zoom whole weeks from the Monday on or before the first to the Sunday on or after the
        /// last day, which gives 4 to 6 rows.
        /// </summary>
        private (DateTime Start, DateTime End) GetVisibleRange()
        {
            if (ZoomLevel == "day")
                return (VisibleDate.Date, VisibleDate.Date);

            if (ZoomLevel == "week")
            {
                var start = StartOfWeek(VisibleDate);
                return (start, start.AddDays(6));
            }

            var monthStart = new DateTime(VisibleDate.Year, VisibleDate.Month, 1);
            var monthEnd = monthStart.AddMonths(1).AddDays(-1);
            var gridStart = StartOfWeek(monthStart);
            var gridEnd = StartOfWeek(monthEnd).AddDays(6);
            return (gridStart, gridEnd);
        }

        /// <summary>
        /// Monday-based offset: Sunday (0) gives (0 + 6) % 7 = 6 days back, Monday gives 0 and
        /// Saturday gives 5. The time of day is dropped.
        /// </summary>
        private static DateTime StartOfWeek(DateTime date)
        {
            var delta = ((int)date.DayOfWeek + 6) % 7;
            return date.Date.AddDays(-delta);
        }

        /// <summary>
        /// Rebuilds all cells from scratch. Outside week and month zoom the grid is just emptied,
        /// so day and matrix zoom leave it empty.
        /// </summary>
        private void RebuildGrid()
        {
            GridCells.Clear();
            if (!ShowGrid)
                return;

            var (start, end) = GetVisibleRange();
            for (var day = start; day <= end; day = day.AddDays(1))
            {
                // In week zoom every cell counts as in-month; in month zoom the days padded in
                // from the neighbouring months are marked out of month.
                var inMonth = ZoomLevel != "month" || day.Month == VisibleDate.Month;
                // An event appears only on the day it starts, even when its end lies on a later
                // day.
                var events = Events
                    .Where(e => e.StartLocal is { } d && d.Date == day)
                    .OrderBy(e => e.StartLocal)
                    .ToList();

                GridCells.Add(new CalendarGridCellViewModel(day, events, inMonth, day == DateTime.Today, day == SelectedDate.Date));
            }
        }

        /// <summary>
        /// Lists the selected day's events by start time, and up to 8 upcoming events that start on
        /// later days.
        /// </summary>
        private void RefreshSidePanel()
        {
            SelectedDayEvents.Clear();
            foreach (var evt in Events.Where(e => e.StartLocal is { } d && d.Date == SelectedDate.Date).OrderBy(e => e.StartLocal))
                SelectedDayEvents.Add(evt);

            // Upcoming means a start date strictly after the selected day, so events later on the
            // selected day itself are not listed here.
            UpcomingEvents.Clear();
            foreach (var evt in Events
                         .Where(e => e.StartLocal is { } d && d.Date > SelectedDate.Date)
                         .OrderBy(e => e.StartLocal)
                         .Take(8))
            {
                UpcomingEvents.Add(evt);
            }

            OnPropertyChanged(nameof(SelectedDayLabel));
            OnPropertyChanged(nameof(HasSelectedDayEvents));
            OnPropertyChanged(nameof(HasUpcomingEvents));
        }

        /// <summary>
        /// Builds the project-by-day due-date matrix for the visible month from the cached
        /// snapshot. Without a matching snapshot it starts a load instead, unless one is already
        /// running; LoadAsync calls this method again after it stores the new snapshot.
        /// </summary>
        private async Task LoadMatrixAsync()
        {
            if (!IsMatrixZoom)
                return;

            var snapshot = _snapshot;
            if (snapshot is null || !SnapshotMatchesCurrentScope(snapshot))
            {
                if (!_overviewRefreshInProgress)
                    await LoadAsync();
                return;
            }

            // Flags the matrix as loading for the duration of the rebuild; the finally block
            // resets it whatever happens.
            IsLoadingMatrix = true;
            try
            {
                // Rows stay project-vertical and cells day-horizontal for the visible month.
                // Real task due dates render as one column per day of the month.
                var monthStart = new DateTime(VisibleDate.Year, VisibleDate.Month, 1);
                var monthEnd = monthStart.AddMonths(1).AddDays(-1);
                // Headers are kept when they already start at this month's first day. Otherwise
                // they are cleared, filled up to the month's day count and trimmed, so a 31-day
                // month followed by a 30-day month loses one header.
                if (MatrixDayHeaders.Count == 0 || MatrixDayHeaders[0].Date != monthStart)
                    MatrixDayHeaders.Clear();
                for (var day = monthStart; day <= monthEnd; day = day.AddDays(1))
                    if (MatrixDayHeaders.Count < day.Day)
                        MatrixDayHeaders.Add(new CalendarMatrixDayHeaderViewModel(day));
                while (MatrixDayHeaders.Count > monthEnd.Day)
                    MatrixDayHeaders.RemoveAt(MatrixDayHeaders.Count - 1);

                var oldRows = MatrixRows.ToDictionary(row => row.ProjectId, StringComparer.Ordinal);
                // At most 12 projects, in name order using the default comparer, so projects after
                // the twelfth get no row.
                var projects = snapshot.Projects.OrderBy(p => p.Name).Take(12).ToList();
                for (var rowIndex = 0; rowIndex < projects.Count; rowIndex++)
                {
                    var project = projects[rowIndex];
                    // Counts the project's tasks due on each day of the month. Due dates are
                    // compared as local dates, so a UTC due time near midnight can fall on the
                    // neighbouring local day.
                    var counts = snapshot.Tasks
                        .Where(task => task.ProjectId == project.Id)
                        .Where(t => !string.IsNullOrWhiteSpace(t.DueDate))
                        .Select(t => new { Due = ParseLocalDate(t.DueDate) })
                        .Where(x => x.Due.HasValue && x.Due.Value >= monthStart && x.Due.Value <= monthEnd)
                        .GroupBy(x => x.Due!.Value)
                        .ToDictionary(g => g.Key, g => g.Count());

                    var cells = new List<CalendarMatrixCellViewModel>();
                    for (var day = monthStart; day <= monthEnd; day = day.AddDays(1))
                    {
                        counts.TryGetValue(day, out var dueCount);
                        cells.Add(new CalendarMatrixCellViewModel(day, dueCount));
                    }

                    // Poll reuse keeps unchanged rows/cells.
                    if (oldRows.TryGetValue(project.Id, out var oldRow)
                        && oldRow.ProjectName == project.Name
                        && oldRow.Cells.Count == cells.Count
                        && oldRow.Cells.Zip(cells).All(pair => pair.First.Date == pair.Second.Date && pair.First.DueCount == pair.Second.DueCount))
                    {
                        // An unchanged row keeps its existing object and is only moved into
                        // position, so polling does not rebuild its cells.
                        var currentIndex = MatrixRows.IndexOf(oldRow);
                        if (currentIndex < 0)
                            MatrixRows.Insert(rowIndex, oldRow);
                        else if (currentIndex != rowIndex)
                            MatrixRows.Move(currentIndex, rowIndex);
                        continue;
                    }
                    // A changed or new row gets a new object that replaces the old one at its
                    // slot, or is inserted when the project had no row.
                    var row = new CalendarMatrixRowViewModel(project.Id, project.Name, cells);
                    var index = oldRows.TryGetValue(project.Id, out oldRow) ? MatrixRows.IndexOf(oldRow) : -1;
                    if (index < 0)
                        MatrixRows.Insert(rowIndex, row);
                    else
                    {
                        MatrixRows[index] = row;
                        if (index != rowIndex) MatrixRows.Move(index, rowIndex);
                    }
                }
                // Projects that fell out of the first 12 lose their rows, because every kept row
                // was moved to an index below projects.Count.
                while (MatrixRows.Count > projects.Count)
                    MatrixRows.RemoveAt(MatrixRows.Count - 1);
            }
            catch
            {
                // Project matrix data is best-effort; calendar content remains usable without it.
            }
            finally
            {
                IsLoadingMatrix = false;
            }
        }

        /// <summary>
        /// Parses a full date-time. Values whose parsed Kind is not Unspecified are converted to
        /// local time before the date is taken, while values without a zone keep their clock date;
        /// unparsable input yields null.
        /// </summary>
        private static DateTime? ParseLocalDate(string? iso)
        {
            if (!DateTime.TryParse(iso, out var parsed)) return null;
            return (parsed.Kind == DateTimeKind.Unspecified ? parsed : parsed.ToLocalTime()).Date;
        }

        /// <summary>
        /// Opening or closing the edit pane changes the pane visibility properties, so they are all
        /// re-raised.
        /// </summary>
        partial void OnShowEditPanelChanged(bool value)
        {
            NotifyPaneVisibility();
        }

        /// <summary>
        /// The newly shown panel is brought up to date: the progress panel from cache or a load,
        /// and the timeline, which is skipped while hidden, by a rebuild.
        /// </summary>
        partial void OnPanelModeChanged(string value)
        {
            OnPropertyChanged(nameof(IsProgressPanel));
            OnPropertyChanged(nameof(IsTimelinePanel));
            NotifyPaneVisibility();
            if (IsProgressPanel)
            {
                _ = LoadProgressMatrixAsync();
                return;
            }

            RebuildGanttTimeline();
        }

        /// <summary>
        /// Changing the zoom changes the grid shape, the Gantt columns and which panes are visible;
        /// matrix zoom also needs its rows built.
        /// </summary>
        partial void OnZoomLevelChanged(string value)
        {
            NotifyZoomVisibility();
            RebuildGrid();
            RefreshSidePanel();
            RebuildGanttTimeline();
            if (IsMatrixZoom)
                _ = LoadMatrixAsync();
        }

        /// <summary>
        /// Every view that depends on the visible date is rebuilt from the events already in
        /// memory; the navigation commands start any load needed for a new month window.
        /// </summary>
        partial void OnVisibleDateChanged(DateTime value)
        {
            OnPropertyChanged(nameof(VisibleRangeLabel));
            OnPropertyChanged(nameof(MonthTitle));
            RebuildGrid();
            RefreshSidePanel();
            RefreshStats();
            RebuildGanttTimeline();
            if (IsMatrixZoom)
                _ = LoadMatrixAsync();
        }

        /// <summary>
        /// A new selected day only moves the grid highlight and changes the side-panel lists.
        /// </summary>
        partial void OnSelectedDateChanged(DateTime value)
        {
            OnPropertyChanged(nameof(SelectedDayLabel));
            RebuildGrid();
            RefreshSidePanel();
        }
    }
}
