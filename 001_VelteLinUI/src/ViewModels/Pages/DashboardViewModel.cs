/*
 * Builds the dashboard page state: a summary of the user's tasks, notifications, announcements,
 * score leaderboard, task calendar and next meeting. LoadAsync fetches notifications,
 * announcements, projects and tasks in parallel. It then fills the observable collections,
 * rebuilds the calendar, and chains the score and meeting loads. Navigation goes out only through
 * the optional callbacks given to the constructor, so a null callback makes its command do
 * nothing. Live notification and unread-count events are posted to the UI thread, and StopRefresh
 * must be called to detach them. Computed properties have no backing field, so handlers raise
 * their change notifications by hand.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Components;

namespace VelteLin.UI.ViewModels.Pages;

public partial class DashboardViewModel : ViewModelBase
{
    private readonly AppServices _services;
    /// <summary>
    /// Navigation callbacks supplied by the host; each is optional, and commands invoke them with
    /// ?. so a missing one silently does nothing.
    /// </summary>
    private readonly Action<string>? _openChannel;
    private readonly Action<string>? _openDm;
    private readonly Action? _openPlanner;
    private readonly Action? _openChat;
    private readonly Action<string, string?>? _openTaskBoard;
    /// <summary>
    /// Maps calendar item ids back to the full task so a calendar click can recover the project and
    /// task ids; rebuilt on every RefreshTaskCalendar.
    /// </summary>
    private readonly Dictionary<string, ProjectTask> _calendarTasks = new(StringComparer.Ordinal);
    /// <summary>
    /// Project id to display name, refilled on each load and shared by the task list labels and
    /// calendar click handling.
    /// </summary>
    private readonly Dictionary<string, string> _projectNames = new(StringComparer.Ordinal);

    /// <summary>
    /// Assigned once in the constructor through InitializeTaskCalendar, so it is non-null for the
    /// lifetime of the view model.
    /// </summary>
    public TimelineCalendarViewModel TaskCalendar { get; private set; }

    private void InitializeTaskCalendar(Action<string, string, string>? openTask)
    {
        // Clicks on items not in _calendarTasks are ignored; otherwise the task-level callback is
        // preferred and the project board is the fallback.
        TaskCalendar = new TimelineCalendarViewModel(item =>
        {
            if (!_calendarTasks.TryGetValue(item.Id, out var task)) return;
            // A missing project leaves projectName null, and it is passed on as null.
            _projectNames.TryGetValue(task.ProjectId, out var projectName);
            if (openTask is { }) openTask(task.ProjectId, projectName, task.Id);
            else _openTaskBoard?.Invoke(task.ProjectId, projectName);
        });
    }

    /// <summary>
    /// Only tasks assigned to userId reach the calendar, even when the list shows department-wide
    /// tasks; a blank userId yields an empty calendar.
    /// </summary>
    private void RefreshTaskCalendar(IEnumerable<ProjectTask> tasks, IEnumerable<Project> projects, string? userId)
    {
        _calendarTasks.Clear();
        // ToDictionary throws on duplicate project ids, which LoadAsync's catch turns into an
        // error message.
        var projectMap = projects.ToDictionary(p => p.Id, StringComparer.Ordinal);
        var items = new List<TimelineCalendarItem>();
        if (!string.IsNullOrWhiteSpace(userId))
        {
            // Sorted by season, then episode, then the start date string (or due date when there
            // is no start), then title; tasks without a known project have null keys, which sort
            // first.
            foreach (var task in tasks
                         .Where(t => t.AssigneeId == userId)
                         .OrderBy(t => projectMap.GetValueOrDefault(t.ProjectId)?.SeasonNumber)
                         .ThenBy(t => projectMap.GetValueOrDefault(t.ProjectId)?.EpisodeNumber)
                         .ThenBy(t => t.StartDate ?? t.DueDate)
                         .ThenBy(t => t.Title))
            {
                var project = projectMap.GetValueOrDefault(task.ProjectId);
                // Tasks of passive projects are left off the calendar; tasks whose project is
                // unknown stay and get the generic group label.
                if (project?.IsPassive == true) continue;
                _calendarTasks[task.Id] = task;
                // For example, project "X" with season 2 and episode 5 gives the group "X · S02
                // B05".
                var group = project is null ? "Bölüm" : $"{project.Name} · S{project.SeasonNumber:00} B{project.EpisodeNumber:00}";
                items.Add(new TimelineCalendarItem(task.Id, task.ProjectId, group, task.Title, ParseCalendarDate(task.StartDate), ParseCalendarDate(task.DueDate)));
            }
        }
        TaskCalendar.SetItems(items);
    }

    /// <summary>
    /// Parses with the invariant culture and drops the time of day, so a timestamp becomes midnight
    /// of its day; null, blank or unparseable text gives null.
    /// </summary>
    private static DateTime? ParseCalendarDate(string? value) =>
        DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed) ? parsed.Date : null;

    public LayoutState Layout => _services.GetLayoutState();

    /// <summary>
    /// Phones get a single column for the bottom cards, all other layouts two.
    /// </summary>
    public int BottomCardColumns => Layout.IsPhone ? 1 : 2;
    public bool IsCompactToolbar => Layout.IsCompact;

    public bool HasNewAssignments => NewAssignmentsCount > 0;
    public bool HasUnreadMessages => UnreadMessagesCount > 0;

    /// <summary>
    /// Depends on the current filter through VisibleTasks, so NotifyOverview re-raises it when the
    /// filter or task list changes.
    /// </summary>
    public bool ShowEmptyAssignedTasks => !IsLoading && !VisibleTasks.Any();
    public string AssignedTasksTitle => ShowsDepartmentTasks ? "Departman görevleri" : "Görevlerim";
    public string EmptyAssignedTasksLabel => ShowsDepartmentTasks ? "Bu filtrede açık görev bulunmuyor." : "Bu filtrede size atanmış görev bulunmuyor.";
    public bool ShowEmptyAnnouncements => !IsLoading && Announcements.Count == 0;
    /// <summary>
    /// The empty leaderboard message is only wanted when scoring is on; when it is off,
    /// ScoresDisabledLabel applies instead.
    /// </summary>
    public bool ShowEmptyLeaderboard => !IsLoading && ScoresEnabled && Leaderboard.Count == 0;
    public string LeaderboardSubtitle => "Points from app time, approved tasks, rejections, and overdue work (UTC week).";
    public string ScoresDisabledLabel => "Puanlama şu anda kapalı.";
    /// <summary>
    /// These values match the cases in RankingTitle and ScorePeriodLabel; any other value falls to
    /// the weekly wording.
    /// </summary>
    public string[] ScorePeriodOptions { get; } = ["week", "month", "all"];

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _scorePeriod = "week";

    [ObservableProperty]
    private string _myScoreLabel = string.Empty;

    [ObservableProperty]
    private bool _scoresEnabled;

    [ObservableProperty]
    private int _newAssignmentsCount;

    [ObservableProperty]
    private int _unreadMessagesCount;

    /// <summary>
    /// Set by LoadAsync to whether the user holds admin:access, which also decides whether the task
    /// query is department-wide.
    /// </summary>
    [ObservableProperty]
    private bool _showsDepartmentTasks;
    public ObservableCollection<AssignedTaskItemViewModel> AssignedTasks { get; } = [];
    public ObservableCollection<Announcement> Announcements { get; } = [];
    public ObservableCollection<UserScoreLeaderboardEntry> Leaderboard { get; } = [];
    public ObservableCollection<NotificationItemViewModel> Notifications { get; } = [];
    public ObservableCollection<DirectoryUserViewModel> MeetingAvatars { get; } = [];
    /// <summary>
    /// Receives a meeting id to open one meeting, or null to open the meetings list.
    /// </summary>
    private readonly Action<string?>? _openMeeting;
    private readonly Action? _openNotifications;
    [ObservableProperty] private Meeting? _upcomingMeeting;

    /// <summary>
    /// Passing initialize false skips the first automatic load, leaving a call to RefreshCommand to
    /// populate the page.
    /// </summary>
    public DashboardViewModel(AppServices services,
        Action<string>? openChannel = null,
        Action<string>? openDm = null,
        Action? openPlanner = null,
        Action? openChat = null,
        Action<string, string?>? openTaskBoard = null,
        Action<string?>? openMeeting = null,
        Action? openNotifications = null,
        bool initialize = true,
        Action<string, string, string>? openCalendarTask = null)
    {
        _services = services;
        // Created before anything else so TaskCalendar exists before any load can call
        // RefreshTaskCalendar.
        InitializeTaskCalendar(openCalendarTask);
        _openChannel = openChannel;
        _openDm = openDm;
        _openPlanner = openPlanner;
        _openChat = openChat;
        _openTaskBoard = openTaskBoard;
        _openMeeting = openMeeting;
        _openNotifications = openNotifications;

        // Any change to these collections re-raises the empty-state flags, the new-assignment
        // count and the overview properties.
        AssignedTasks.CollectionChanged += OnCollectionChanged;
        Announcements.CollectionChanged += OnCollectionChanged;
        Leaderboard.CollectionChanged += OnCollectionChanged;
        Notifications.CollectionChanged += OnCollectionChanged;
        // These subscriptions live on shared services and stay attached until StopRefresh removes
        // them.
        _services.UserEvents.NotificationReceived += OnLiveNotification;
        _services.UnreadStore.Changed += OnUnreadChanged;
        Layout.PropertyChanged += OnLayoutChanged;
        // Seeds the unread badge from the store before any load or change event arrives.
        SyncUnreadMessages();

        if (initialize)
        {
            // Fire-and-forget; LoadAsync catches its own exceptions into ErrorMessage.
            _ = LoadAsync();
        }
    }

    /// <summary>
    /// The empty-state flags include !IsLoading, so they must be re-evaluated when loading starts
    /// and ends.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowEmptyAssignedTasks));
        OnPropertyChanged(nameof(ShowEmptyAnnouncements));
        OnPropertyChanged(nameof(ShowEmptyLeaderboard));
    }

    /// <summary>
    /// A period change reloads scores at once, unless a full load is running; that load calls
    /// LoadScoresAsync itself and reads the new period then.
    /// </summary>
    partial void OnScorePeriodChanged(string value)
    {
        if (!IsLoading)
        {
            _ = LoadScoresAsync();
        }
    }

    partial void OnScoresEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowEmptyLeaderboard));
    }

    partial void OnNewAssignmentsCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasNewAssignments));
    }

    partial void OnUnreadMessagesCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasUnreadMessages));
    }

    partial void OnShowsDepartmentTasksChanged(bool value)
    {
        OnPropertyChanged(nameof(AssignedTasksTitle));
        OnPropertyChanged(nameof(EmptyAssignedTasksLabel));
    }

    partial void OnTaskFilterChanged(string value)
    {
        NotifyOverview();
    }

    partial void OnUpcomingMeetingChanged(Meeting? value)
    {
        // Each of these three computed properties reads UpcomingMeeting, so all are raised
        // together.
        foreach (var p in new[] { nameof(HasUpcomingMeeting), nameof(UpcomingTime), nameof(UpcomingReminder) })
            OnPropertyChanged(p);
    }

    private void OnLayoutChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the layout flags that BottomCardColumns and IsCompactToolbar can depend on trigger
        // a re-raise.
        if (e.PropertyName is nameof(LayoutState.IsCompact) or nameof(LayoutState.IsWide) or nameof(LayoutState.Mode) or nameof(LayoutState.IsPhone))
        {
            OnPropertyChanged(nameof(BottomCardColumns));
            OnPropertyChanged(nameof(IsCompactToolbar));
        }
    }

    private void OnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(ShowEmptyAssignedTasks));
        OnPropertyChanged(nameof(ShowEmptyAnnouncements));
        OnPropertyChanged(nameof(ShowEmptyLeaderboard));
        RefreshNewAssignmentsCount();
        NotifyOverview();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadAsync();
    }

    [RelayCommand]
    private void OpenPlanner()
    {
        _openPlanner?.Invoke();
    }

    [RelayCommand]
    private void OpenChat()
    {
        _openChat?.Invoke();
    }

    [RelayCommand]
    private void OpenAssignedTask(AssignedTaskItemViewModel? item)
    {
        // Items without a project id cannot open a board and are ignored.
        if (item is null || string.IsNullOrWhiteSpace(item.ProjectId))
        {
            return;
        }

        _openTaskBoard?.Invoke(item.ProjectId, item.ProjectName);
    }

    /// <summary>
    /// An unread notification is marked read on the server first. If that call throws, the
    /// navigation below is skipped and the message goes to ErrorMessage.
    /// </summary>
    [RelayCommand]
    private async Task OpenNotificationAsync(NotificationItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        try
        {
            if (string.IsNullOrWhiteSpace(item.Notification.ReadAt) && !string.IsNullOrWhiteSpace(item.Notification.Id))
            {
                await _services.ApiClient.MarkNotificationReadAsync(item.Notification.Id);
                item.MarkRead();
                RefreshNewAssignmentsCount();
            }

            // Navigation target priority: a project board, then a channel, then a direct message
            // with the actor.
            if (!string.IsNullOrWhiteSpace(item.Notification.ProjectId))
            {
                _openTaskBoard?.Invoke(item.Notification.ProjectId, null);
            }
            else if (!string.IsNullOrWhiteSpace(item.Notification.ChannelId))
            {
                _openChannel?.Invoke(item.Notification.ChannelId);
            }
            else if (!string.IsNullOrWhiteSpace(item.Notification.ActorId))
            {
                _openDm?.Invoke(item.Notification.ActorId);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task MarkAllReadAsync()
    {
        try
        {
            // Local read flags are updated only after the server call succeeds, so a failure
            // leaves the list as it was.
            await _services.ApiClient.MarkAllNotificationsReadAsync();
            foreach (var n in Notifications)
            {
                n.MarkRead();
            }

            RefreshNewAssignmentsCount();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    private async Task LoadAsync()
    {
        // Re-entrancy guard: a refresh while a load is in flight returns immediately instead of
        // running a second load.
        if (IsLoading)
        {
            return;
        }

        IsLoading = true;
        ErrorMessage = string.Empty;

        try
        {
            var me = _services.AuthService.CurrentUser;
            var meId = me?.Id;
            // The admin:access permission widens the task list from the user's own tasks to the
            // whole active department.
            var canSeeDepartmentTasks = me is not null && me.Permissions.Contains("admin:access", StringComparer.Ordinal);
            var departmentId = _services.DepartmentContext.ActiveDepartmentId;
            ShowsDepartmentTasks = canSeeDepartmentTasks;

            var notificationsTask = _services.ApiClient.ListNotificationsAsync();
            var announcementsTask = _services.ApiClient.ListAnnouncementsAsync();
            var projectsTask = _services.ApiClient.ListProjectsAsync(departmentId);
            // With no known user id the unfiltered department query is used too, since there is no
            // assignee to filter by.
            var tasksTask = canSeeDepartmentTasks || string.IsNullOrWhiteSpace(meId)
                ? _services.ApiClient.ListTasksAsync(null, null, departmentId)
                : _services.ApiClient.ListTasksAsync(null, meId, departmentId);

            // If any request fails, the exception skips everything below, so the previous contents
            // of the collections stay in place.
            await Task.WhenAll(notificationsTask, announcementsTask, projectsTask, tasksTask);
            await _services.UserEvents.RefreshUnreadAsync();
            SyncUnreadMessages();

            var projects = await projectsTask;
            _projectNames.Clear();
            foreach (var project in projects)
            {
                _projectNames[project.Id] = project.Name;
            }

            Notifications.Clear();
            // Keeps the 40 newest notifications, the same cap OnLiveNotification enforces.
            foreach (var notification in (await notificationsTask).OrderByDescending(n => n.CreatedAt).Take(40))
            {
                Notifications.Add(new NotificationItemViewModel(notification));
            }

            RefreshNewAssignmentsCount();

            AssignedTasks.Clear();
            var tasks = await tasksTask;
            // The assignee filter is applied again on the client for non-admin users.
            if (!canSeeDepartmentTasks && !string.IsNullOrWhiteSpace(meId))
            {
                tasks = tasks.Where(t => t.AssigneeId == meId).ToList();
            }

            RefreshTaskCalendar(tasks, projects, meId);

            // Shows open tasks plus completed ones still awaiting done-approval. Due dates compare
            // as strings, and a missing due date becomes "9999", which sorts after ISO-style
            // dates.
            foreach (var task in tasks
                         .Where(t => !IsCompletedStatus(t.Status) || t.DoneApprovalStatus == "pending")
                         .OrderBy(t => t.DueDate ?? "9999")
                         .ThenBy(t => t.Title))
            {
                _projectNames.TryGetValue(task.ProjectId, out var projectName);
                AssignedTasks.Add(new AssignedTaskItemViewModel(task, projectName ?? "Project"));
            }

            Announcements.Clear();
            // Takes the first six announcements in the order the API returned them.
            foreach (var item in (await announcementsTask).Take(6))
            {
                Announcements.Add(item);
            }

            // The shared user directory is loaded before scores and meetings so TopScores,
            // activity and avatar lookups can resolve users.
            await UserDirectory.Shared(_services).EnsureLoadedAsync();
            await LoadScoresAsync();
            await LoadUpcomingMeetingAsync();
            // The subtitle reads the active department, which may have changed since the last
            // load.
            OnPropertyChanged(nameof(OverviewSubtitle));
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Fetches the top 10 and the user's own score for the current period. Scoring counts as
    /// enabled if either response says so, and any failure hides the leaderboard without setting
    /// ErrorMessage.
    /// </summary>
    private async Task LoadScoresAsync()
    {
        try
        {
            var period = ScorePeriod;
            var leaderboardTask = _services.ApiClient.GetUserScoreLeaderboardAsync(period, 10);
            var meTask = _services.ApiClient.GetUserScoreMeAsync(period);
            await Task.WhenAll(leaderboardTask, meTask);

            var leaderboard = await leaderboardTask;
            var me = await meTask;
            ScoresEnabled = leaderboard.Enabled || me.Enabled;

            Leaderboard.Clear();
            if (ScoresEnabled)
            {
                foreach (var entry in leaderboard.Entries)
                {
                    Leaderboard.Add(entry);
                }

                // For example, rank 3 with 120 points gives "Sen · 3. sıra · 120 puan"; without a
                // rank only the points are shown.
                MyScoreLabel = me.Rank is { } rank
                    ? $"Sen · {rank}. sıra · {me.TotalPoints} puan"
                    : $"Sen · {me.TotalPoints} puan";
            }
            else
            {
                MyScoreLabel = string.Empty;
            }
        }
        catch
        {
            ScoresEnabled = false;
            Leaderboard.Clear();
            MyScoreLabel = string.Empty;
        }
    }

    private void OnUnreadChanged()
    {
        // The store may raise Changed off the UI thread, so the count update is posted to the
        // dispatcher.
        Dispatcher.UIThread.Post(SyncUnreadMessages);
    }

    private void SyncUnreadMessages()
    {
        UnreadMessagesCount = _services.UnreadStore.TotalUnread;
    }

    private void RefreshNewAssignmentsCount()
    {
        // Counts only unread task_assigned notifications that point to a task; other kinds and
        // already-read items do not add to the badge.
        NewAssignmentsCount = Notifications.Count(n =>
            n.IsUnread
            && string.Equals(n.Notification.Kind, "task_assigned", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(n.Notification.TaskId));
    }

    private void OnLiveNotification(UserEventNotification evt)
    {
        // Events may arrive off the UI thread; the notification is built and inserted on the
        // dispatcher.
        Dispatcher.UIThread.Post(() =>
        {
            // Missing fields get fallbacks: a fresh GUID id, kind "notification", the sender name
            // or "Notification" as title, and the current UTC time in round-trip format.
            var n = new Notification
            {
                Id = evt.Id ?? Guid.NewGuid().ToString(),
                Kind = evt.Kind ?? "notification",
                Title = evt.Title ?? evt.SenderName ?? "Notification",
                Body = evt.Body,
                ChannelId = evt.ChannelId,
                MessageId = evt.MessageId,
                ActorId = evt.SenderId,
                ActorName = evt.ActorName ?? evt.SenderName,
                ProjectId = evt.ProjectId,
                TaskId = evt.TaskId,
                CreatedAt = evt.CreatedAt ?? DateTimeOffset.UtcNow.ToString("O"),
            };

            // The newest item goes to the top, and the tail is trimmed back to 40 to match the cap
            // used when loading.
            Notifications.Insert(0, new NotificationItemViewModel(n));
            while (Notifications.Count > 40)
            {
                Notifications.RemoveAt(Notifications.Count - 1);
            }

            RefreshNewAssignmentsCount();
        });
    }

    private static bool IsCompletedStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status)) return false;
        // Case-insensitive substring match, so values like "Done", "completed" or "closed" count
        // as finished, while "in_progress" does not.
        return status.Contains("done", StringComparison.OrdinalIgnoreCase)
               || status.Contains("complete", StringComparison.OrdinalIgnoreCase)
               || status.Contains("closed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Detaches the handlers on shared services; the collection handlers are left alone because the
    /// collections belong to this object.
    /// </summary>
    public void StopRefresh()
    {
        _services.UserEvents.NotificationReceived -= OnLiveNotification;
        _services.UnreadStore.Changed -= OnUnreadChanged;
        Layout.PropertyChanged -= OnLayoutChanged;
    }

    /// <summary>
    /// The active department name (or a generic label) plus today's local date formatted with the
    /// tr-TR culture as day, month name and weekday.
    /// </summary>
    public string OverviewSubtitle =>
        (_services.DepartmentContext.ActiveDepartment?.Name ?? "Çalışma alanı") +
        " · " + DateTime.Now.ToString("d MMMM dddd", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));

    public int DueTodayCount => AssignedTasks.Count(t => t.IsDueToday);

    /// <summary>
    /// Applies the selected filter, then caps the list at eight tasks; an unknown filter value
    /// shows every task.
    /// </summary>
    public IEnumerable<AssignedTaskItemViewModel> VisibleTasks => AssignedTasks
        .Where(t => TaskFilter switch
        {
            "progress" => t.IsInProgress,
            "review" => t.IsAwaitingApproval,
            "today" => t.IsDueToday,
            _ => true,
        })
        .Take(8);

    [ObservableProperty]
    private string _taskFilter = "all";

    public bool AllTasksSelected => TaskFilter == "all";
    public bool ProgressSelected => TaskFilter == "progress";
    public bool ReviewSelected => TaskFilter == "review";
    public bool TodaySelected => TaskFilter == "today";

    /// <summary>
    /// The first three notifications, which are newest-first, each paired with its resolved actor.
    /// </summary>
    public IEnumerable<ActivityPerson> RecentActivity => Notifications.Take(3).Select(n => new ActivityPerson(n, ResolveActor(n)));

    public bool HasActivity => Notifications.Count > 0;

    public bool MeetingsEnabled => _services.DepartmentContext.HasFeature("meetings");

    public bool HasUpcomingMeeting => UpcomingMeeting is not null;

    public string UpcomingTime => UpcomingMeeting is { } meeting
        ? $"{MeetingsViewModel.Local(meeting.StartsAt, meeting.Timezone).ToString("d MMM, HH:mm", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))}–{MeetingsViewModel.Local(meeting.EndsAt, meeting.Timezone):HH:mm}"
        : string.Empty;

    public string UpcomingReminder => UpcomingMeeting is { ReminderMinutes: > 0 } meeting
        ? $"{meeting.ReminderMinutes} dakika önce hatırlatılacak"
        : "Hatırlatma kapalı";

    /// <summary>
    /// The top three leaderboard entries, with users resolved through the shared directory and the
    /// entry's display name as fallback.
    /// </summary>
    public IEnumerable<ScorePerson> TopScores => Leaderboard.Take(3).Select(s => new ScorePerson(s, UserDirectory.Shared(_services).Resolve(s.UserId, s.DisplayName)));

    public DirectoryUserViewModel ResolveActor(NotificationItemViewModel item)
        => UserDirectory.Shared(_services).Resolve(item.Notification.ActorId ?? "", item.Notification.ActorName ?? "Sistem");

    public string RankingTitle => ScorePeriod switch { "month" => "Aylık sıralama", "all" => "Genel sıralama", _ => "Haftalık sıralama" };

    public string ScorePeriodLabel => ScorePeriod switch { "month" => "Bu ay", "all" => "Tüm zamanlar", _ => "Bu hafta" };

    [RelayCommand]
    private void SetScorePeriod(string value)
    {
        // Setting ScorePeriod runs OnScorePeriodChanged, which reloads scores; the two label
        // properties are raised here by hand.
        ScorePeriod = value;
        OnPropertyChanged(nameof(ScorePeriodLabel));
        OnPropertyChanged(nameof(RankingTitle));
    }

    [RelayCommand]
    private void SetTaskFilter(string value)
    {
        TaskFilter = value;
    }

    [RelayCommand]
    private void OpenUpcomingMeeting() => _openMeeting?.Invoke(UpcomingMeeting?.Id);

    [RelayCommand]
    private void OpenMeetings() => _openMeeting?.Invoke(null);

    [RelayCommand]
    private void OpenActivity() => _openNotifications?.Invoke();

    /// <summary>
    /// These properties all derive from TaskFilter, AssignedTasks, Notifications or Leaderboard and
    /// have no change notification of their own.
    /// </summary>
    private void NotifyOverview()
    {
        foreach (var p in new[] { nameof(VisibleTasks), nameof(DueTodayCount), nameof(AllTasksSelected), nameof(ProgressSelected),
            nameof(ReviewSelected), nameof(TodaySelected), nameof(ShowEmptyAssignedTasks), nameof(RecentActivity), nameof(HasActivity), nameof(TopScores) })
            OnPropertyChanged(p);
    }

    private async Task LoadUpcomingMeetingAsync()
    {
        // Old state is cleared first so a stale meeting never stays visible when meetings are
        // disabled, no department is active, or the request fails.
        UpcomingMeeting = null;
        MeetingAvatars.Clear();
        OnPropertyChanged(nameof(MeetingsEnabled));
        if (!MeetingsEnabled || _services.DepartmentContext.ActiveDepartmentId is not { } department) return;
        try
        {
            var rooms = new List<Meeting>();
            var offset = 0;
            // Reads pages of 100 until a short page arrives. With 230 meetings it requests offsets
            // 0, 100 and 200 and stops after the page of 30; with exactly 100 it makes one more
            // request, which returns an empty page.
            while (true)
            {
                var page = await _services.ApiClient.ListMeetingsAsync(department, "", offset);
                rooms.AddRange(page);
                if (page.Count < 100) break;
                offset += 100;
            }
            // Picks the earliest planned meeting that starts in the future and that the user has
            // accepted.
            UpcomingMeeting = rooms.Where(m => m.Status == "planned" && m.StartsAt > DateTimeOffset.UtcNow && m.Invitation == "accepted").OrderBy(m => m.StartsAt).FirstOrDefault();
            // Shows up to four participants who accepted, resolved through the shared user
            // directory.
            if (UpcomingMeeting is { } meeting)
                foreach (var participant in (await _services.ApiClient.GetMeetingParticipantsAsync(meeting.Id)).Where(p => p.Invitation == "accepted").Take(4))
                    MeetingAvatars.Add(UserDirectory.Shared(_services).Resolve(participant.UserId, participant.DisplayName));
        }
        catch (Exception ex) { ErrorMessage = "Toplantılar yüklenemedi: " + ex.Message; }
    }
}
