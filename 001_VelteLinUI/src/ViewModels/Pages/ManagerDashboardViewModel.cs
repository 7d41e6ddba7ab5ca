/*
 * Loads a manager's operational dashboard for the active department and turns it into bindable
 * counts and row collections. `RefreshAsync` fetches projects, tasks, calendar events and meetings
 * in parallel, stores them in private lists and then calls `Rebuild`. `Rebuild` derives every
 * count and collection from those lists, filtered by the selected project and the `Filter` key.
 * Refreshes start from the constructor, a one-minute timer, department-change events and the
 * refresh command. Changing the selected project or the filter rebuilds without refetching.
 * `DisposeAsync` sets `_disposed` and cancels `_lifetime`, so late continuations stop touching
 * state.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Components;
using System.Collections.ObjectModel;
using System.Globalization;

namespace VelteLin.UI.ViewModels.Pages;

public partial class ManagerDashboardViewModel : ViewModelBase, IAsyncDisposable
{
    private readonly AppServices _services;
    private readonly Action<Modules.OpenTaskBoardIntent> _openTask;
    private readonly Action<string> _openMeeting;
    private readonly Action _openCalendar;
    /// <summary>
    /// Cancelled only in `DisposeAsync`; every request in `RefreshAsync` uses its token, so
    /// disposal aborts in-flight loads.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(1) };
    private bool _disposed;
    /// <summary>
    /// Department whose data is currently held in the lists; compared in `RefreshAsync` to drop
    /// stale data before reloading another department.
    /// </summary>
    private string? _loadedDepartment;
    
    public PeopleAuditTableViewModel PeopleAudit { get; }

    /// <summary>
    /// Raw data from the last successful refresh; `Rebuild` reads only these, so filter changes
    /// need no network call.
    /// </summary>
    private List<Project> _projects = [];
    private List<ProjectTask> _tasks = [];
    private List<Meeting> _meetings = [];
    private List<CalendarEvent> _events = [];
    /// <summary>
    /// Reset on each `Rebuild` so date comparisons follow the clock across midnight while the page
    /// stays open.
    /// </summary>
    private DateTime _today = DateTime.Today;

    public ObservableCollection<ManagerProjectOption> Projects { get; } = [];
    public ObservableCollection<ManagerActionRow> Attention { get; } = [];
    public ObservableCollection<ManagerActionRow> Approvals { get; } = [];
    public ObservableCollection<ManagerActionRow> Agenda { get; } = [];
    public ObservableCollection<ManagerActionRow> Meetings { get; } = [];
    public ObservableCollection<ManagerActionRow> Team { get; } = [];
    public ObservableCollection<ManagerScheduleRow> Schedule { get; } = [];

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private string _calendarMessage = "";
    [ObservableProperty] private string _meetingsMessage = "";
    [ObservableProperty] private ManagerProjectOption? _selectedProject;
    /// <summary>
    /// Holds the key matched in `Visible` and `AttentionTitle`; an unknown key behaves like
    /// "overdue" in the list while the title falls back to the default.
    /// </summary>
    [ObservableProperty] private string _filter = "overdue";
    [ObservableProperty] private int _dueTodayCount;
    [ObservableProperty] private int _completedCount;
    [ObservableProperty] private int _riskCount;
    [ObservableProperty] private int _approvalCount;
    [ObservableProperty] private int _overdueCount;
    [ObservableProperty] private int _stalledCount;
    [ObservableProperty] private int _unassignedCount;
    [ObservableProperty] private string _lastUpdated = "";

    public string DateLabel =>
        _today.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("tr-TR")) + " · Bugünün operasyon özeti";

    public string OverdueLabel => $"Gecikmiş {OverdueCount}";
    public string StalledLabel => $"Duran {StalledCount}";
    public string UnassignedLabel => $"Sahipsiz {UnassignedCount}";
    public bool IsOverdue => Filter == "overdue";
    public bool IsStalled => Filter == "stalled";
    public bool IsUnassigned => Filter == "unassigned";

    public string AttentionTitle => Filter switch
    {
        "today" => "Bugün teslim edilecekler",
        "completed" => "Onaylı tamamlananlar",
        "risk" => "Riskli görevler",
        _ => "Kovalama listesi"
    };

    public bool CanOpenCalendar => _services.DepartmentContext.HasFeature("workspace.calendar");

    public ManagerDashboardViewModel(
        AppServices services,
        Action<Modules.OpenTaskBoardIntent> openTask,
        Action<string> openMeeting,
        Action openCalendar,
        bool embedded = true)
    {
        _services = services;
        PeopleAudit = new PeopleAuditTableViewModel(services, "Proje yöneticisi / Kısıtlı ekip");
        _openTask = openTask;
        _openMeeting = openMeeting;
        _openCalendar = openCalendar;
        _services.DepartmentContext.ActiveDepartmentChanged += DepartmentChanged;
        _timer.Tick += Tick;
        // When `embedded` is false, nothing loads until the host calls the refresh command,
        // although the event handlers are already attached.
        if (embedded)
        {
            _timer.Start();
            _ = RefreshAsync();
        }
    }

    [RelayCommand] private void SetFilter(string value) => Filter = value;

    /// <summary>
    /// Both hooks rebuild from cached lists only; no fetch happens here.
    /// </summary>
    partial void OnSelectedProjectChanged(ManagerProjectOption? value) => Rebuild();
    partial void OnFilterChanged(string value) => Rebuild();

    [RelayCommand]
    private void OpenCalendar()
    {
        if (CanOpenCalendar)
            _openCalendar();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Re-entry guard: a timer tick or department change arriving mid-load is dropped, and the
        // `finally` block makes up for a missed department change.
        if (IsLoading || _disposed) return;
        IsLoading = true; ErrorMessage = "";
        // The department is captured once; later checks compare against it to discard results that
        // belong to a department the user has since left.
        string? department = _services.DepartmentContext.ActiveDepartmentId;
        CancellationToken ct = _lifetime.Token;
        try
        {
            // The early return still runs `finally`, which resets `IsLoading`.
            if (string.IsNullOrWhiteSpace(department)) { ClearData(); return; }
            if (_loadedDepartment != department) ClearData();
            var projectsRequest = _services.ApiClient.ListProjectsAsync(department, ct);
            var tasksRequest = _services.ApiClient.ListTasksAsync(null, null, department, ct);
            // The calendar and meetings loaders turn their own failures into messages, so only
            // project or task failures make `WhenAll` throw into the outer catch.
            var calendarRequest = LoadCalendarAsync(department, ct);
            var meetingsRequest = LoadMeetingsAsync(department, ct);
            await Task.WhenAll(projectsRequest, tasksRequest, calendarRequest, meetingsRequest);
            // Results are discarded if the page was disposed or the department switched during the
            // awaits.
            if (_disposed || department != _services.DepartmentContext.ActiveDepartmentId) return;
            // Passive projects are removed here, so their tasks, schedule rows and meetings also
            // drop out in `Rebuild`.
            _projects = (await projectsRequest).Where(p => !p.IsPassive).ToList();
            _tasks = await tasksRequest;
            (_events, CalendarMessage) = await calendarRequest;
            (_meetings, MeetingsMessage) = await meetingsRequest;
            _loadedDepartment = department;
            // The selection is restored by id onto the new option objects; if that project
            // vanished or became passive, "all projects" (empty id) is selected instead.
            string? previousId = SelectedProject?.Id;
            Projects.Clear(); Projects.Add(new("", "Tüm projeler"));
            foreach (Project p in _projects.OrderBy(p => p.Name)) Projects.Add(new(p.Id, p.Name));
            SelectedProject = Projects.FirstOrDefault(p => p.Id == previousId) ?? Projects[0];
            // Loaded before rebuilding so that `Resolve` calls in `Rebuild` can map assignee ids
            // to directory users.
            await Services.UserDirectory.Shared(_services).EnsureLoadedAsync(ct);
            if (_disposed || department != _services.DepartmentContext.ActiveDepartmentId) return;
            LastUpdated = $"Son güncelleme {DateTime.Now:HH:mm}"; Rebuild();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (!_disposed && department == _services.DepartmentContext.ActiveDepartmentId)
                ErrorMessage = "Panel yenilenemedi. " + ex.Message;
        }
        finally
        {
            IsLoading = false;
            // A department change during the load was rejected by the `IsLoading` guard, so a
            // fresh refresh for the new department starts here after `IsLoading` is cleared.
            if (!_disposed && department != _services.DepartmentContext.ActiveDepartmentId) _ = RefreshAsync();
        }
    }

    private async Task<(List<CalendarEvent> items, string message)> LoadCalendarAsync(
        string? department, CancellationToken ct)
    {
        // A department without the calendar feature gets an empty list and an explanatory message
        // instead of a request.
        if (!CanOpenCalendar)
            return ([], "Bu departmanda takvim kapalı.");
        try
        {
            // The second argument is tomorrow's local midnight converted to UTC in round-trip
            // ("O") format.
            return (await _services.ApiClient.ListCalendarEventsAsync(
                null, DateTime.Today.AddDays(1).ToUniversalTime().ToString("O"),
                null, department, ct), "");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch
        {
            return ([], "Takvim yüklenemedi. Yenile ile tekrar deneyin.");
        }
    }

    private async Task<(List<Meeting> items, string message)> LoadMeetingsAsync(
        string? department, CancellationToken ct)
    {
        if (!_services.DepartmentContext.HasFeature("meetings"))
            return ([], "Bu departmanda toplantılar kapalı.");
        try
        {
            var result = new List<Meeting>();
            // Pages of 100 are fetched until a short page arrives. For example, 230 meetings take
            // offsets 0, 100 and 200, stopping on the 30-item page; exactly 200 needs a third,
            // empty request.
            for (int offset = 0; ; offset += 100)
            {
                var page = await _services.ApiClient.ListMeetingsAsync(department, "", offset, ct);
                result.AddRange(page);
                if (page.Count < 100) return (result, "");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch
        {
            return ([], "Toplantılar yüklenemedi. Yenile ile tekrar deneyin.");
        }
    }

    private void Rebuild()
    {
        if (_disposed) return;
        _today = DateTime.Today;
        // An empty selected id means all projects; otherwise the dictionary holds at most the one
        // matching project.
        Dictionary<string, Project> projects = _projects
            .Where(p => string.IsNullOrEmpty(SelectedProject?.Id) || p.Id == SelectedProject.Id)
            .ToDictionary(p => p.Id);
        // Tasks are restricted to projects in the dictionary; this is what lets
        // `projects[t.ProjectId]` below never miss.
        List<ProjectTask> tasks = _tasks.Where(t => projects.ContainsKey(t.ProjectId)).ToList();
        // Used by `IsBlocked` to resolve dependencies; `ToDictionary` throws if two tasks share an
        // id.
        var byId = tasks.ToDictionary(t => t.Id);
        // Local functions such as `IsDone` are declared at the end of the method but are callable
        // here.
        DueTodayCount = tasks.Count(t => ProjectDashboard.Date(t.DueDate) == _today && !IsDone(t));
        CompletedCount = tasks.Count(t => ProjectDashboard.Completed(t, DoneColumn(t)));
        OverdueCount = tasks.Count(t => ProjectDashboard.Overdue(t, DoneColumn(t), _today));
        StalledCount = tasks.Count(t => Stalled(t));
        UnassignedCount = tasks.Count(t => Unassigned(t));
        RiskCount = tasks.Count(Risk);
        ApprovalCount = tasks.Count(t => ProjectDashboard.Pending(t, DoneColumn(t)));

        UserDirectory directory = Services.UserDirectory.Shared(_services);
        // Tasks without a due date sort last via `DateTime.MaxValue`; ties are ordered by title.
        var ordered = tasks.Where(Visible)
            .OrderBy(t => ProjectDashboard.Date(t.DueDate) ?? DateTime.MaxValue).ThenBy(t => t.Title);
        Replace(Attention, ordered.Select(t => Row(t)));
        Replace(Approvals, tasks.Where(t => ProjectDashboard.Pending(t, DoneColumn(t)))
            .OrderBy(t => t.StatusChangedAt).Select(t => Row(t, true)));

        var schedule = projects.Values.Select(p =>
        {
            // Only open tasks with a due date count toward a project's schedule delay.
            List<ProjectTask> open = tasks.Where(t => t.ProjectId == p.Id && !IsDone(t)
                && ProjectDashboard.Date(t.DueDate) != null).ToList();
            // The delay is the worst overdue day count among them; for example, tasks due 2 and 5
            // days ago give 5 and the label "+5 gün".
            int delay = Math.Max(0, open.Select(Delay).DefaultIfEmpty(0).Max());
            return new ManagerScheduleRow(p.Name, delay,
                open.Count > 0 ? $"{(delay > 0 ? "+" + delay + " gün" : "Gecikme yok")}" : "Açık teslim tarihi yok",
                $"{open.Count(t => ProjectDashboard.Overdue(t, DoneColumn(t), _today))} geciken / {open.Count} tarihli açık görev",
                new RelayCommand(() => _openTask(new(p.Id, p.Name, null, "timeline")))); })
            .OrderByDescending(r => r.Days).ThenBy(r => r.Title).ToList();
        // Gives every bar a shared scale of at least 7 days; delays 3 and 0 give 7, while a 12-day
        // delay gives 12.
        int maximum = Math.Max(7, schedule.Select(s => s.Days).DefaultIfEmpty(0).Max());
        foreach (var row in schedule) row.Maximum = maximum;
        Replace(Schedule, schedule);

        // With all projects selected, meetings with no project, or in a non-passive project, are
        // shown; otherwise the project id must match exactly.
        bool MeetingProject(string? projectId) => string.IsNullOrEmpty(SelectedProject?.Id)
            ? projectId is null || projects.ContainsKey(projectId)
            : projectId == SelectedProject.Id;
        // Keeps planned or live meetings that have not yet ended, earliest start first.
        var activeMeetings = _meetings
            .Where(m => MeetingProject(m.ProjectId) && m.Status is "planned" or "live" && m.EndsAt > DateTimeOffset.Now)
            .OrderBy(m => m.StartsAt).ToList();
        Replace(Meetings, activeMeetings.Select(m =>
            new ManagerActionRow(m.Title,
                $"{m.StartsAt.LocalDateTime:dd MMM HH:mm} · {(m.EndsAt - m.StartsAt).TotalMinutes:0} dk",
                "Aç", m.Status == "live" ? "Canlı" : "Planlandı",
                new RelayCommand(() => _openMeeting(m.Id)), null, false, false, m.Status == "live")));

        // A calendar event is on today's agenda when its date range covers today; a missing end
        // date means a single-day event. Today's active meetings are merged in, and both are
        // sorted by local start time.
        var agenda = _events
            .Where(e => MeetingProject(e.ProjectId)
                && ProjectDashboard.Date(e.StartDate) <= _today
                && (ProjectDashboard.Date(e.EndDate) ?? ProjectDashboard.Date(e.StartDate)) >= _today)
            .Select(e => (Time: LocalTime(e.StartDate),
                Row: new ManagerActionRow(e.Title,
                    e.ProjectId is not null && projects.TryGetValue(e.ProjectId, out var p) ? p.Name : "Departman takvimi",
                    LocalTime(e.StartDate).ToString("HH:mm"), "", new RelayCommand(_openCalendar))))
            .Concat(activeMeetings.Where(m => m.StartsAt.LocalDateTime.Date <= _today && m.EndsAt.LocalDateTime.Date >= _today)
                .Select(m => (Time: m.StartsAt.LocalDateTime, Row: new ManagerActionRow(m.Title, "Toplantı",
                    m.StartsAt.LocalDateTime.ToString("HH:mm"), "", new RelayCommand(() => _openMeeting(m.Id))))))
            .OrderBy(x => x.Time).Select(x => x.Row);
        Replace(Agenda, agenda);

        // Groups open, assigned tasks by assignee and keeps only people with at least one risky
        // task, most risky tasks first.
        Replace(Team, tasks.Where(t => !IsDone(t) && !ProjectDashboard.Unassigned(t)).GroupBy(t => t.AssigneeId!)
            .Select(g => (Tasks: g.ToList(), User: directory.Resolve(g.Key, g.First().AssigneeName))).Where(g => g.Tasks.Any(Risk))
            .OrderByDescending(g => g.Tasks.Count(Risk)).Select(g => new ManagerActionRow(g.User.DisplayName,
                $"{g.Tasks.Count} açık görev · {g.Tasks.Count(t => ProjectDashboard.Overdue(t, DoneColumn(t), _today))} gecikmiş · {g.Tasks.Count(t => Stalled(t))} duran",
                "İncele", $"{g.Tasks.Count(Risk)} riskli", new RelayCommand(() =>
                {
                    // The review action opens that person's risky task with the earliest due date,
                    // undated ones last; `First` cannot fail because the group passed `Any(Risk)`.
                    ProjectTask t = g.Tasks.Where(Risk).OrderBy(x => ProjectDashboard.Date(x.DueDate) ?? DateTime.MaxValue).First();
                    _openTask(new(t.ProjectId, projects[t.ProjectId].Name, t.Id));
                }), g.User, g.Tasks.Any(t => ProjectDashboard.Overdue(t, DoneColumn(t), _today)),
                !g.Tasks.Any(t => ProjectDashboard.Overdue(t, DoneColumn(t), _today)), false)));
        
        // Passes only resolved users from the team rows; the returned task is not awaited, so
        // `Rebuild` does not wait for it.
        PeopleAudit.SetPeopleAsync(
            Team
                .Where(r => r.User != null)
                .Select(r => r.User)!, 
            SelectedProject?.Id);
        
        // These computed properties have no generated notifications of their own, so they are
        // raised manually after the counts, filter and `_today` have changed.
        foreach (string p in new[] { nameof(DateLabel), nameof(OverdueLabel), nameof(StalledLabel),
            nameof(UnassignedLabel), nameof(IsOverdue), nameof(IsStalled), nameof(IsUnassigned),
            nameof(AttentionTitle), nameof(CanOpenCalendar) }) OnPropertyChanged(p);

        // The done column comes from the task's own project board; a project with no columns is
        // treated as an empty list.
        string DoneColumn(ProjectTask t) => ProjectDashboard.DoneColumn(projects[t.ProjectId].BoardColumns ?? []);

        ManagerActionRow Row(ProjectTask t, bool approval = false)
        {
            // Positive when overdue; for example, due two days ago gives 2 and the pill "2 gün
            // gecikmiş".
            int delay = ProjectDashboard.Date(t.DueDate) is { } due ? (_today - due).Days : 0;
            // Pill precedence for non-approval rows: done, overdue, blocked, stalled, unassigned,
            // otherwise "due today".
            string pill = approval ? t.DoneApprovalStatus == "pending_director" ? "Yönetmen onayı" : "Süpervizör onayı"
                : IsDone(t) ? "Onaylandı" : delay > 0 ? $"{delay} gün gecikmiş"
                : IsBlocked(t) ? "Bağımlılık bekliyor" : Stalled(t) ? "3+ gün aynı durumda" : ProjectDashboard.Unassigned(t) ? "Sahipsiz" : "Bugün teslim";
            string assignee = ProjectDashboard.Unassigned(t) ? "Sahipsiz" : t.AssigneeName ?? "Ekip üyesi";
            return new ManagerActionRow(t.Title, projects[t.ProjectId].Name + " · " + assignee, approval ? "İncele" : "", pill,
                new RelayCommand(() => _openTask(new(t.ProjectId, projects[t.ProjectId].Name, t.Id))),
                directory.Resolve(t.AssigneeId, assignee),
                !approval && Overdue(t), approval || (!Overdue(t) && Stalled(t)), IsDone(t));
        }

        bool Visible(ProjectTask t) => Filter switch
        {
            "today" => DueToday(t), "completed" => IsDone(t), "risk" => Risk(t),
            "overdue" => Overdue(t), "stalled" => Stalled(t), "unassigned" => Unassigned(t), _ => Overdue(t)
        };

        bool IsDone(ProjectTask t) => ProjectDashboard.Completed(t, DoneColumn(t));
        bool Pending(ProjectTask t) => ProjectDashboard.Pending(t, DoneColumn(t));
        bool Unfinished(ProjectTask t) => !IsDone(t) && !Pending(t);
        bool Overdue(ProjectTask t) => ProjectDashboard.Overdue(t, DoneColumn(t), _today);
        // Blocked means not done or pending, and either flagged blocked/on hold or waiting on a
        // dependency task that is known and not done; unknown dependency ids are ignored.
        bool IsBlocked(ProjectTask t) => Unfinished(t)
            && (t.Status is "blocked" or "on_hold" || t.DependencyTaskIds.Any(id =>
                byId.TryGetValue(id, out var d) && !IsDone(d)));
        // Stalled means blocked, or unfinished in a working state with its status unchanged for at
        // least three days. A working state is a non-done board column other than the first, or an
        // in-progress status. With today on the 10th, a change on the 7th counts; on the 8th it
        // does not.
        bool Stalled(ProjectTask t) => IsBlocked(t) || (Unfinished(t)
            && (projects[t.ProjectId].BoardColumns?.OrderBy(c => c.SortOrder).Skip(1).Any(c => !c.IsDoneColumn && c.ColumnId != DoneColumn(t) && c.ColumnId == t.Status) == true
                || t.Status is "in_progress" or "in-progress" or "doing")
            && ProjectDashboard.Date(t.StatusChangedAt) is { } at && at <= _today.AddDays(-3));
        bool Risk(ProjectTask t) => Overdue(t) || Stalled(t) || (!IsDone(t) && ProjectDashboard.Unassigned(t));
        bool DueToday(ProjectTask t) => !IsDone(t) && ProjectDashboard.Date(t.DueDate) == _today;
        bool Unassigned(ProjectTask t) => !IsDone(t) && ProjectDashboard.Unassigned(t);
        // The null-forgiving operator holds because this is called only on the schedule's open
        // list, which keeps dated tasks only.
        int Delay(ProjectTask t) => Math.Max(0, (_today - ProjectDashboard.Date(t.DueDate)!.Value).Days);
    }

    /// <summary>
    /// Strings without an offset are read as local time; unparseable values become today's midnight
    /// and so sort first in the agenda.
    /// </summary>
    private static DateTime LocalTime(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var t) ? t.LocalDateTime : DateTime.Today;
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    { target.Clear(); foreach (T item in source) target.Add(item); }
    private void ClearData()
    {
        _projects = []; _tasks = []; _events = []; _meetings = []; _loadedDepartment = null;
        // `Rebuild` runs on the emptied lists so counts drop to zero and stale rows disappear
        // before the next load.
        Projects.Clear(); SelectedProject = null; LastUpdated = ""; CalendarMessage = ""; MeetingsMessage = ""; Rebuild();
    }
    /// <summary>
    /// Posted to the UI dispatcher so the collections and properties change on the UI thread.
    /// </summary>
    private void DepartmentChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() => { ClearData(); _ = RefreshAsync(); });
    private void Tick(object? sender, EventArgs e) => _ = RefreshAsync();

    public ValueTask DisposeAsync()
    {
        PeopleAudit.Dispose();
        // Set before cancelling so that continuations woken by the cancellation see the page as
        // disposed and stop updating it.
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= Tick;
        _services.DepartmentContext.ActiveDepartmentChanged -= DepartmentChanged;
        _lifetime.Cancel();
        _lifetime.Dispose();
        return ValueTask.CompletedTask;
    }
}
