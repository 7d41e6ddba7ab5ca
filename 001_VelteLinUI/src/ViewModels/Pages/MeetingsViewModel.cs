/*
 * Drives a meetings page: it loads the active department's meeting rooms into three status groups,
 * shows the selected meeting's participants, agenda, decisions and files, and hosts the meeting
 * chat through an embedded ChatViewModel. Most server work runs through Run, which lets only one
 * operation run at a time through IsBusy and turns exceptions into ErrorMessage; a forbidden or
 * not-found failure also wipes the selection and page state. A 30-second timer polls the room list
 * and the selected meeting again, and an accepted, active meeting registers attendance that later
 * loads keep alive with heartbeats. One EditorMode string chooses which editor form is shown and
 * which branch SaveEditorAsync runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class MeetingsViewModel : ViewModelBase, IAsyncDisposable
{
    private readonly AppServices _services;
    private readonly Action<string>? _openFile;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Token passed to most API calls; DisposeAsync cancels it so pending loads stop, and Run
    /// swallows the resulting OperationCanceledException once _disposed is set.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Replaced on every SearchText change; cancelling the previous source drops its pending
    /// delayed search, so only the last keystroke's search runs.
    /// </summary>
    private CancellationTokenSource? _searchDelay;
    /// <summary>
    /// Attendance id from JoinMeetingAsync, stored with the meeting it belongs to so
    /// LeaveAttendanceAsync leaves the right meeting even after Selected has changed.
    /// </summary>
    private string? _attendanceId;
    private string? _attendanceMeetingId;
    /// <summary>
    /// Decision being edited, or the source decision for a task; a fresh instance with an empty Id
    /// stands for a new decision.
    /// </summary>
    private MeetingDecision? _editingDecision;
    /// <summary>
    /// Meeting version captured when an editor opens and sent with edit, notes, agenda and decision
    /// saves.
    /// </summary>
    private int _editorVersion;
    /// <summary>
    /// Set by BeginLifecycle and sent verbatim to ChangeMeetingStateAsync; the labels treat any
    /// value other than "end", "cancel" or "reopen" as start.
    /// </summary>
    private string _lifecycleAction = "";
    private bool _disposed;
    /// <summary>
    /// Unsent chat drafts keyed by meeting id, stored when switching away from a meeting and
    /// restored when it is opened again.
    /// </summary>
    private readonly Dictionary<string, string> _drafts = [];
    [ObservableProperty] private Meeting? _selected;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _tab = "chat";
    [ObservableProperty] private bool _showRooms = true;
    [ObservableProperty] private bool _showSummary = true;
    [ObservableProperty] private bool _isNarrow;
    [ObservableProperty] private bool _hasMoreRooms;
    [ObservableProperty] private bool _hasMoreFiles;
    /// <summary>
    /// An empty string means no editor is open; the other values are the modes tested by the
    /// Is...Editor properties below.
    /// </summary>
    [ObservableProperty] private string _editorMode = "";
    [ObservableProperty] private string _editorTitle = "";
    [ObservableProperty] private string _editorContent = "";
    [ObservableProperty] private string _editorDescription = "";
    [ObservableProperty] private DateTimeOffset? _startDay = DateTimeOffset.Now;
    [ObservableProperty] private DateTimeOffset? _endDay = DateTimeOffset.Now;
    [ObservableProperty] private TimeSpan? _startTime = DateTimeOffset.Now.TimeOfDay;
    [ObservableProperty] private TimeSpan? _endTime = DateTimeOffset.Now.AddHours(1).TimeOfDay;
    [ObservableProperty] private string _editorTimezone = "Europe/Istanbul";
    [ObservableProperty] private int _reminderMinutes = 15;
    [ObservableProperty] private bool _startNow;
    [ObservableProperty] private Project? _editorProject;
    [ObservableProperty] private MeetingPerson? _editorAssignee;
    [ObservableProperty] private DateTimeOffset? _editorDueDay;
    [ObservableProperty] private ProjectSection? _editorSection;

    public ChatViewModel Chat { get; }
    public ObservableCollection<MeetingGroup> Groups { get; } = [];
    public ObservableCollection<MeetingPerson> Participants { get; } = [];
    public ObservableCollection<AgendaRow> Agenda { get; } = [];
    public ObservableCollection<DecisionRow> Decisions { get; } = [];
    public ObservableCollection<MeetingFile> Files { get; } = [];
    public ObservableCollection<UserChoice> Invitees { get; } = [];
    public ObservableCollection<Project> Projects { get; } = [];
    public ObservableCollection<ProjectSection> Sections { get; } = [];
    public ObservableCollection<AgendaEditRow> AgendaEditor { get; } = [];
    public bool HasSelection => Selected is not null;
    public bool Accepted => Selected?.Invitation == "accepted";
    public bool ShowInvitation => HasSelection && !Accepted;
    /// <summary>
    /// Needs both permissions; HasPermission also lets any user in the Admin role pass.
    /// </summary>
    public bool CanCreate => HasPermission("meetings:create") && HasPermission("meetings:write");
    public bool CanManage => Accepted && (Selected?.Role is "host" or "cohost") && HasPermission("meetings:write");
    /// <summary>
    /// Limited to accepted hosts or cohosts with write permission, and only while the meeting is
    /// planned or active.
    /// </summary>
    public bool CanEdit => CanManage && Selected?.Status is "planned" or "active";
    /// <summary>
    /// Unlike CanEdit, any accepted participant qualifies, not only hosts and cohosts.
    /// </summary>
    public bool CanTakeNotes => Accepted && Selected?.Status is "planned" or "active" && HasPermission("meetings:write");
    public bool CanStart => CanManage && Selected?.Status == "planned";
    public bool CanEnd => CanManage && Selected?.Status == "active";
    public bool CanReopen => CanManage && Selected?.Status is "ended" or "cancelled";
    public bool IsChatTab => Tab == "chat";
    public bool IsDecisionsTab => Tab == "decisions";
    public bool IsFilesTab => Tab == "files";
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool IsEditorOpen => !string.IsNullOrEmpty(EditorMode);
    public bool IsMeetingEditor => EditorMode is "create" or "edit";
    public bool IsCreateEditor => EditorMode == "create";
    public bool IsInviteEditor => EditorMode is "create" or "invite";
    public bool IsNotesEditor => EditorMode == "notes";
    public bool IsAgendaEditor => EditorMode == "agenda";
    public bool IsDecisionEditor => EditorMode == "decision";
    public bool IsTaskEditor => EditorMode == "task";
    public bool IsLifecycleEditor => EditorMode == "lifecycle";
    /// <summary>
    /// Falls back to LifecycleLabel for "lifecycle" and also for the empty, closed mode.
    /// </summary>
    public string EditorHeading => EditorMode switch
    {
        "create" => "Toplantı oluştur",
        "edit" => "Toplantıyı düzenle",
        "invite" => "Katılımcı davet et",
        "notes" => "Ortak toplantı notu",
        "agenda" => "Gündemi düzenle",
        "decision" => "Karar kaydet",
        "task" => "Karardan görev oluştur",
        _ => LifecycleLabel
    };
    public string LifecycleLabel => _lifecycleAction switch
    {
        "end" => "Toplantıyı bitir",
        "cancel" => "Toplantıyı iptal et",
        "reopen" => "Toplantıyı yeniden aç",
        _ => "Toplantıyı başlat"
    };
    /// <summary>
    /// End and cancel share the archive text; start and reopen share the activation text.
    /// </summary>
    public string LifecycleDescription => _lifecycleAction is "end" or "cancel"
        ? "Oda geçmişe taşınacak. Mesajlar, kararlar ve dosyalar korunacak; sohbet salt okunur olacak."
        : "Toplantı aktif olacak ve katılımcılar mesaj gönderebilecek.";
    public string StatusLabel => MeetingRow.StatusText(Selected?.Status);
    /// <summary>
    /// Project name with a separator, then the start as day, month name and hour in Turkish
    /// culture, then the end hour, both shown in the meeting's own time zone.
    /// </summary>
    public string MeetingSubtitle => Selected is null ? "" :
        $"{ProjectName(Selected.ProjectId)}{Local(Selected.StartsAt, Selected.Timezone).ToString("d MMMM, HH:mm", CultureInfo.GetCultureInfo("tr-TR"))}–{Local(Selected.EndsAt, Selected.Timezone):HH:mm}";
    /// <summary>
    /// Counts only participants whose invitation is accepted, not pending or declined ones.
    /// </summary>
    public string ParticipantLabel => $"{Participants.Count(p => p.Data.Invitation == "accepted")} katılımcı";
    /// <summary>
    /// Active agenda item first, then the first item, then a placeholder when the agenda is empty.
    /// </summary>
    public string AgendaSummary => Agenda.FirstOrDefault(a => a.IsActive)?.Title
        ?? Agenda.FirstOrDefault()?.Title ?? "Gündem henüz eklenmedi";
    public string StartedLabel => Selected?.StartedAt is { } start ? $"Toplantı başladı · {Local(start, Selected.Timezone):HH:mm}" : "Toplantı henüz başlamadı";
    public string NotesPreview => string.IsNullOrWhiteSpace(Selected?.Notes) ? "Toplantı notu ekle" : "Toplantı notlarını aç";
    public string RoomEmptyLabel => string.IsNullOrWhiteSpace(SearchText)
        ? "Henüz toplantı yok. İlk toplantıyı oluşturabilirsiniz."
        : "Aramanızla eşleşen toplantı bulunamadı.";
    public bool HasRooms => Groups.Any(g => g.Rooms.Count > 0);

    /// <summary>
    /// Returns false when no user is signed in, because the null-conditional comparisons yield
    /// false.
    /// </summary>
    private bool HasPermission(string key) => _services.AuthService.CurrentUser?.Permissions.Contains(key) == true
        || _services.AuthService.CurrentUser?.Roles.Contains("Admin") == true;
    /// <summary>
    /// Empty when the project is not in Projects, for example when the projects feature is off and
    /// the list was never loaded.
    /// </summary>
    private string ProjectName(string? id) => Projects.FirstOrDefault(p => p.Id == id) is { } p ? $"{p.Name} · " : "";
    /// <summary>
    /// Keeps the same instant and changes only its offset to the zone's wall clock; an id the
    /// system does not know makes FindSystemTimeZoneById throw.
    /// </summary>
    public static DateTimeOffset Local(DateTimeOffset date, string zone) =>
        TimeZoneInfo.ConvertTime(date, TimeZoneInfo.FindSystemTimeZoneById(zone));

    /// <summary>
    /// With initialize false nothing is loaded and the timer stays stopped, so the instance does no
    /// network work until a command runs.
    /// </summary>
    public MeetingsViewModel(AppServices services, Action<string>? openFile = null, bool initialize = true, string? initialMeetingId = null)
    {
        _services = services;
        _openFile = openFile;
        Chat = new ChatViewModel(services, null, null, null, openFile, openFile, null, true);
        // Decisions recorded from a chat message route into RecordMessageDecision, which checks
        // CanEdit itself.
        Chat.AnnotateMessageCommand = RecordMessageDecisionCommand;
        // A change to the chat room's metadata reloads the selected meeting without reopening its
        // channel.
        Chat.RoomMetadataChanged += OnRoomChanged;
        Chat.Messages.CollectionChanged += OnMessagesChanged;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _timer.Tick += OnTick;
        if (initialize)
        {
            _timer.Start();
            // Fire-and-forget; failures inside Run show up as ErrorMessage rather than as an
            // exception here.
            _ = InitializeAsync(initialMeetingId);
        }
    }

    private async Task InitializeAsync(string? meetingId)
    {
        await RefreshAsync();
        // A deep-linked meeting is opened only after the list loads without error.
        if (meetingId is null || _disposed || HasError)
        {
            return;
        }
        Meeting? meeting = null;
        // If Run fails, or skips the lambda because work is in progress, meeting stays null and
        // nothing opens.
        await Run(async () => meeting = await _services.ApiClient.GetMeetingAsync(meetingId, _lifetime.Token));
        if (meeting is not null)
        {
            // Wrapping the fetched meeting in a row sends it through the same OpenMeetingAsync
            // path as a click in the list.
            await OpenMeetingAsync(new MeetingRow(meeting));
        }
    }

    partial void OnSelectedChanged(Meeting? value) => NotifySelection();
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));
    partial void OnSearchTextChanged(string value)
    {
        // Each keystroke cancels the previous delay, so only a pause of 300 ms in typing triggers
        // a reload.
        _searchDelay?.Cancel();
        _searchDelay?.Dispose();
        _searchDelay = new CancellationTokenSource();
        _ = SearchLaterAsync(_searchDelay.Token);
    }
    partial void OnTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsChatTab));
        OnPropertyChanged(nameof(IsDecisionsTab));
        OnPropertyChanged(nameof(IsFilesTab));
    }
    partial void OnEditorModeChanged(string value)
    {
        // These names are computed from EditorMode and raise no change events themselves, so they
        // are raised by hand here.
        foreach (var name in new[] { "IsEditorOpen","IsMeetingEditor","IsCreateEditor","IsInviteEditor","IsNotesEditor","IsAgendaEditor","IsDecisionEditor","IsTaskEditor","IsLifecycleEditor","EditorHeading","LifecycleDescription" })
            OnPropertyChanged(name);
    }

    private void OnMessagesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        AnnotateMessages();
    private void OnRoomChanged()
    {
        // Reloads without opening the channel again; Run would also skip the reload while busy.
        if (!IsBusy) _ = Run(async () => await LoadSelectedAsync(false));
    }

    /// <summary>
    /// Async void because it handles a timer event; exceptions are caught inside Run.
    /// </summary>
    private async void OnTick(object? sender, EventArgs e)
    {
        if (IsBusy || _disposed) return;
        await Run(async () =>
        {
            // Every page the user already loaded is fetched again, so the poll keeps those rooms.
            var count = Groups.Sum(g => g.Rooms.Count);
            await LoadRoomsAsync(false);
            var rows = Groups.Sum(g => g.Rooms.Count);
            // Example: with 250 rows shown, the first page gives 100, then skip 100 gives 200,
            // then skip 200 gives up to 300, and the loop stops once rows reach 250 or a page adds
            // nothing new.
            while (HasMoreRooms && rows < count)
            {
                await LoadRoomsAsync(true);
                var now = Groups.Sum(g => g.Rooms.Count);
                if (now == rows) break;
                rows = now;
            }
            await LoadSelectedAsync(false);
        });
    }

    private async Task Run(Func<Task> action)
    {
        // A second command started while busy is dropped, not queued.
        if (IsBusy || _disposed) return;
        IsBusy = true;
        ErrorMessage = "";
        try
        {
            await action();
        }
        catch (OperationCanceledException) when (_disposed) { }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
            // Access loss is detected from the HTTP status code, or from "404" or "403" appearing
            // in the message for exceptions that carry no status.
            if (exception is HttpRequestException { StatusCode: HttpStatusCode.Forbidden or HttpStatusCode.NotFound }
                || exception.Message.Contains("404") || exception.Message.Contains("403"))
            {
                // On access loss the page resets completely: attendance is left, the editor
                // closes, the selection and all lists including the room groups are cleared, and
                // the chat channel is closed.
                await LeaveAttendanceAsync();
                EditorMode = "";
                EditorContent = "";
                Selected = null;
                Groups.Clear();
                _drafts.Clear();
                Participants.Clear();
                Agenda.Clear();
                Decisions.Clear();
                Files.Clear();
                await Chat.CloseExternalChannelAsync();
                // Raised again after the lists are cleared, so participant and agenda labels
                // update too.
                NotifySelection();
            }
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task RefreshAsync() => await Run(async () =>
    {
        // Without an active department this throws, and Run shows the message as the page error.
        var departmentId = _services.DepartmentContext.ActiveDepartmentId
            ?? throw new InvalidOperationException("Önce bir departman seçin.");
        // Projects are fetched only when the department has the projects feature.
        if (_services.DepartmentContext.HasFeature("projects"))
        {
            var projects = await _services.ApiClient.ListProjectsAsync(departmentId, _lifetime.Token);
            Projects.Clear(); foreach (var project in projects) Projects.Add(project);
        }
        await LoadRoomsAsync(false);
        // A meeting that stays selected is refreshed along with the list.
        if (Selected is not null) await LoadSelectedAsync(false);
    });

    private async Task LoadRoomsAsync(bool more)
    {
        // Paging offset is the total number of rows already shown across all three groups.
        var skip = more ? Groups.Sum(g => g.Rooms.Count) : 0;
        var loaded = await _services.ApiClient.ListMeetingsAsync(_services.DepartmentContext.ActiveDepartmentId, SearchText, skip, _lifetime.Token);
        // A first-page load rebuilds the three groups in fixed order: active, planned, past.
        if (!more)
        {
            Groups.Clear();
            foreach (var (key, title) in new[] { ("active", "DEVAM EDEN"), ("planned", "PLANLANAN"), ("past", "GEÇMİŞ") })
                Groups.Add(new MeetingGroup(key, title));
        }
        foreach (var room in loaded)
        {
            // Ended and cancelled meetings go to the past group, other statuses to the group with
            // the same key; a status with no group makes First throw, which Run reports.
            var group = Groups.First(g => g.Key == (room.Status is "ended" or "cancelled" ? "past" : room.Status));
            // Rows already present are skipped, so refetching overlapping pages does not duplicate
            // rooms.
            if (!group.Rooms.Any(r => r.Data.Id == room.Id))
                group.Rooms.Add(new MeetingRow(room) { IsSelected = room.Id == Selected?.Id });
        }
        // A full page of 100 means more may exist; 37 rows sets it false, while exactly 100 on the
        // last page costs one more request that returns nothing.
        HasMoreRooms = loaded.Count == 100;
        OnPropertyChanged(nameof(HasRooms));
        OnPropertyChanged(nameof(RoomEmptyLabel));
    }

    [RelayCommand]
    private Task LoadMoreRoomsAsync() => Run(() => LoadRoomsAsync(true));

    private async Task SearchLaterAsync(CancellationToken token)
    {
        try
        {
            // Throws OperationCanceledException when a newer keystroke cancels the token, ending
            // this search silently.
            await Task.Delay(300, token);
            // Runs on the UI thread because the bound collections are changed; the search uses
            // SearchText as it is when it runs.
            await Dispatcher.UIThread.InvokeAsync(() => Run(() => LoadRoomsAsync(false)));
        }
        catch (OperationCanceledException) { }
    }

    [RelayCommand]
    private Task OpenMeetingAsync(MeetingRow row) => Run(async () =>
    {
        if (row is null) return;
        // Order matters: the old meeting's draft is saved and its attendance and channel are
        // released before Selected switches to the new meeting.
        if (Selected != null) _drafts[Selected.Id] = Chat.MessageDraft;
        await LeaveAttendanceAsync();
        await Chat.CloseExternalChannelAsync();
        Files.Clear();
        Selected = row.Data;
        Tab = "chat";
        // Passing true opens the meeting's chat channel, which later polls do not do.
        await LoadSelectedAsync(true);
        // Restores this meeting's own draft, or an empty box if none was saved.
        Chat.MessageDraft = _drafts.GetValueOrDefault(row.Data.Id, "");
        // On narrow layouts the room list is hidden so the opened meeting has the space.
        if (IsNarrow) ShowRooms = false;
        foreach (var item in Groups.SelectMany(g => g.Rooms)) item.IsSelected = item.Data.Id == row.Data.Id;
    });

    private async Task LoadSelectedAsync(bool openChat)
    {
        if (Selected is null) return;
        var id = Selected.Id;
        var meeting = await _services.ApiClient.GetMeetingAsync(id, _lifetime.Token);
        // Drops a stale response when the selection changed or the page was disposed during the
        // request.
        if (_disposed || Selected?.Id != id) return;
        // Replacing Selected with the fresh copy raises OnSelectedChanged, updating all
        // selection-based properties.
        Selected = meeting;
        // Lists are cleared first, so a meeting not yet accepted shows no participants, agenda or
        // decisions.
        Participants.Clear(); Agenda.Clear(); Decisions.Clear();
        if (Accepted)
        {
            var people = await _services.ApiClient.GetMeetingParticipantsAsync(id, _lifetime.Token);
            foreach (var person in people) Participants.Add(new MeetingPerson(person,
                UserDirectory.Shared(_services).Resolve(person.UserId, person.DisplayName)));
            foreach (var item in meeting.Agenda.OrderBy(a => a.Position)) Agenda.Add(new AgendaRow(item));
            foreach (var decision in meeting.Decisions)
                Decisions.Add(new DecisionRow(decision, Participants.FirstOrDefault(p => p.Data.UserId == decision.ActorId)?.Data.DisplayName ?? "", meeting.Timezone));
            // Chat is writable only while the meeting is active; planned, ended and cancelled
            // meetings give a read-only chat.
            var canWrite = meeting.Status == "active" && HasPermission("meetings:write");
            if (openChat && meeting.ChannelId is not null)
                await Chat.ShowExternalChannelAsync(new Channel { Id = meeting.ChannelId, Name = meeting.Title, CanWrite = canWrite, IsMember = true });
            Chat.SetExternalWriteAccess(canWrite);
            Chat.CanAnnotateMessage = CanEdit;
            // Mentions are limited to participants who accepted.
            Chat.RestrictMentionUsers(people.Where(p => p.Invitation == "accepted").Select(p => p.UserId));
            AnnotateMessages();
            // Files are reloaded only when the files tab is visible; otherwise SetTabAsync loads
            // them on demand.
            if (Tab == "files") await LoadFilesAsync(false);
            await SyncAttendanceAsync();
        }
        else
        {
            // Declining or staying pending releases attendance and the chat channel.
            await LeaveAttendanceAsync();
            await Chat.CloseExternalChannelAsync();
        }
        NotifySelection();
    }

    private void AnnotateMessages()
    {
        // Each message gets the first non-revoked decision linked to its id; messages without one
        // have both annotation fields reset to empty.
        foreach (var message in Chat.Messages)
        {
            var decision = Decisions.FirstOrDefault(d => d.Data.MessageId == message.Id && !d.IsRevoked);
            message.AnnotationText = decision?.Data.Content ?? "";
            message.AnnotationCaption = decision?.Caption ?? "";
        }
    }

    private async Task SyncAttendanceAsync()
    {
        // Attendance exists only for accepted users in active meetings; any other state leaves.
        if (Selected?.Status != "active" || !Accepted) { await LeaveAttendanceAsync(); return; }
        if (_attendanceId is null)
        {
            // First sync joins and records the attendance id; later syncs send heartbeats for that
            // id.
            _attendanceId = (await _services.ApiClient.JoinMeetingAsync(Selected.Id, _lifetime.Token)).Id;
            _attendanceMeetingId = Selected.Id;
        }
        else
        {
            try { await _services.ApiClient.HeartbeatMeetingAsync(Selected.Id, _attendanceId, _lifetime.Token); }
            catch { _attendanceId = null; throw; }
        }
    }

    private async Task LeaveAttendanceAsync()
    {
        // Fields are cleared before the call, so repeated calls leave at most once and a failed
        // leave is not retried.
        var id = _attendanceId; var meeting = _attendanceMeetingId; _attendanceId = null; _attendanceMeetingId = null;
        if (id is not null && meeting is not null)
            try { await _services.ApiClient.LeaveMeetingAsync(meeting, id); } catch { }
    }

    private void NotifySelection()
    {
        // All of these are computed from Selected or from the lists, so they are raised together
        // whenever either changes.
        foreach (var name in new[] { "HasSelection","Accepted","ShowInvitation","CanManage","CanEdit","CanTakeNotes","CanStart","CanEnd","CanReopen","StatusLabel","MeetingSubtitle","ParticipantLabel","AgendaSummary","StartedLabel","NotesPreview" })
            OnPropertyChanged(name);
    }

    [RelayCommand] private Task SetTabAsync(string value) => Run(async () =>
    {
        Tab = value;
        // Switching to the files tab loads the first page again.
        if (value == "files") await LoadFilesAsync(false);
    });
    [RelayCommand]
    private void ToggleRooms() { ShowRooms = !ShowRooms; if (IsNarrow && ShowRooms) ShowSummary = false; }
    [RelayCommand]
    private void ToggleSummary() { ShowSummary = !ShowSummary; if (IsNarrow && ShowSummary) ShowRooms = false; }
    [RelayCommand] private Task RespondAsync(string response) => Run(async () =>
    {
        if (Selected is null) return;
        // The response string is sent as given; only "accepted" opens the chat on the reload.
        await _services.ApiClient.RespondToMeetingAsync(Selected.Id, response);
        await LoadSelectedAsync(response == "accepted");
        // The room list is reloaded because the response can change what the list shows for this
        // meeting.
        await LoadRoomsAsync(false);
    });

    private async Task LoadFilesAsync(bool more)
    {
        if (Selected is null) return;
        // Paging offset is the current file count; pages hold up to 100 files, as with rooms.
        var loaded = await _services.ApiClient.GetMeetingFilesAsync(Selected.Id, more ? Files.Count : 0, _lifetime.Token);
        if (!more) Files.Clear();
        foreach (var file in loaded) Files.Add(file);
        HasMoreFiles = loaded.Count == 100;
    }

    [RelayCommand] private Task LoadMoreFilesAsync() => Run(() => LoadFilesAsync(true));
    [RelayCommand]
    private void OpenFile(MeetingFile? file) { if (file is not null) _openFile?.Invoke(file.Id); }
    [RelayCommand] private Task BeginEditorAsync(string mode) => Run(async () =>
    {
        // Each mode has its own gate: create needs CanCreate, edit, agenda and invite need
        // CanEdit, notes needs only an accepted invitation.
        if (mode == "create" && !CanCreate) return;
        if (mode is "edit" or "agenda" or "invite" && !CanEdit) return;
        if (mode == "notes" && !Accepted) return;
        // Non-create modes read Selected with a null-forgiving operator; the gates above make sure
        // a meeting is selected.
        _editorVersion = Selected?.Version ?? 0;
        EditorContent = Selected?.Notes ?? "";
        EditorTitle = mode == "create" ? "" : Selected?.Title ?? "";
        EditorDescription = mode == "create" ? "" : Selected?.Description ?? "";
        // A new meeting defaults to starting 15 minutes from now and lasting one hour, so opening
        // the form at 10:05 proposes 10:20–11:20.
        var start = mode == "create" ? DateTimeOffset.Now.AddMinutes(15) : Selected!.StartsAt;
        var end = mode == "create" ? start.AddHours(1) : Selected!.EndsAt;
        EditorTimezone = mode == "create" ? "Europe/Istanbul" : Selected!.Timezone;
        // Converted so the date and time pickers show the meeting zone's wall clock rather than
        // the machine's local time.
        start = Local(start, EditorTimezone); end = Local(end, EditorTimezone);
        StartDay = start; EndDay = end; StartTime = start.TimeOfDay; EndTime = end.TimeOfDay;
        ReminderMinutes = Selected?.ReminderMinutes ?? 15;
        StartNow = false;
        EditorProject = mode == "create" ? null : Projects.FirstOrDefault(p => p.Id == Selected?.ProjectId);
        if (mode is "create" or "invite")
        {
            Invitees.Clear();
            var users = await _services.ApiClient.ListUsersAsync(_services.DepartmentContext.ActiveDepartmentId);
            // The invitee list leaves out the current user and, when inviting, people already
            // accepted or pending; anyone else can be invited again.
            foreach (var person in users)
                if (person.Id != _services.AuthService.CurrentUser?.Id
                    && (mode == "create" || !Participants.Any(p => p.Data.UserId == person.Id
                        && p.Data.Invitation is "accepted" or "pending")))
                    Invitees.Add(new UserChoice(person));
        }
        if (mode == "agenda")
        {
            // Agenda rows are copied into editable rows, so changes stay out of Agenda until saved
            // and reloaded.
            AgendaEditor.Clear(); foreach (var row in Agenda) AgendaEditor.Add(new AgendaEditRow(row.Data));
        }
        // The mode is set last, so the form appears only once its data is filled in.
        EditorMode = mode;
    });
    [RelayCommand]
    private void CloseEditor() { if (!IsBusy) EditorMode = ""; }
    [RelayCommand]
    private void BeginLifecycle(string action)
    {
        // Only managers can change state; the chosen action waits in _lifecycleAction until
        // SaveEditorAsync sends it.
        if (!CanManage) return;
        _lifecycleAction = action; EditorMode = "lifecycle";
    }
    /// <summary>Marks one agenda row as the selected one and clears the others.</summary>
    public void SelectAgendaItem(AgendaRow item)
    {
        foreach (var row in Agenda) row.IsSelected = row == item;
    }
    /// <summary>
    /// New rows start blank; their position is taken from list order when the agenda is saved.
    /// </summary>
    [RelayCommand] private void AddAgenda() => AgendaEditor.Add(new AgendaEditRow(new MeetingAgendaItem()));
    [RelayCommand]
    private void RemoveAgenda(AgendaEditRow? row) { if (row is not null) AgendaEditor.Remove(row); }
    [RelayCommand]
    private void RecordMessageDecision(MessageItemViewModel? message)
    {
        if (!CanEdit)
        {
            return;
        }
        // Prefills the content from the chat message and links its id, which lets AnnotateMessages
        // show the decision on that message.
        EditDecision(new MeetingDecision { Content = message?.Content ?? "", MessageId = message?.Id });
    }
    [RelayCommand]
    private void BeginDecision(DecisionRow? row) { if (CanEdit) EditDecision(row?.Data ?? new()); }
    private void EditDecision(MeetingDecision decision)
    {
        _editingDecision = decision;
        // Callers check CanEdit first, and CanEdit requires a selected meeting.
        _editorVersion = Selected!.Version;
        EditorContent = decision.Content;
        // Null when the saved assignee is not among the loaded participants.
        EditorAssignee = Participants.FirstOrDefault(p => p.Data.UserId == decision.AssigneeId);
        EditorDueDay = decision.DueAt;
        EditorMode = "decision";
    }
    [RelayCommand] private Task RevokeDecisionAsync(DecisionRow? row) => Run(async () =>
    {
        if (row is null || !CanEdit) return;
        await _services.ApiClient.RevokeMeetingDecisionAsync(Selected!.Id, row.Data.Id);
        await LoadSelectedAsync(false);
    });
    [RelayCommand] private Task BeginTaskAsync(DecisionRow? row) => Run(async () =>
    {
        // Revoked decisions cannot become tasks.
        if (row is null || !CanManage || row.IsRevoked) return;
        if (Selected?.ProjectId is null) throw new InvalidOperationException("Görev oluşturmak için toplantının bir projeye bağlı olması gerekiyor.");
        _editingDecision = row.Data;
        Sections.Clear();
        // The first section is preselected; an empty section list leaves EditorSection null, which
        // SaveEditorAsync rejects.
        foreach (var section in await _services.ApiClient.ListProjectSectionsAsync(Selected.ProjectId))
            Sections.Add(section);
        EditorSection = Sections.FirstOrDefault();
        EditorMode = "task";
    });
    [RelayCommand]
    private Task SetCohostAsync(MeetingPerson? person) => ChangeRole(person, "cohost");
    [RelayCommand]
    private Task SetParticipantAsync(MeetingPerson? person) => ChangeRole(person, "participant");
    [RelayCommand]
    private Task TransferHostAsync(MeetingPerson? person) => ChangeRole(person, "host");
    private Task ChangeRole(MeetingPerson? person, string role) => Run(async () =>
    {
        // Only the host may change roles, stricter than CanManage which also admits cohosts;
        // passing "host" transfers the host role.
        if (Selected?.Role != "host" || person is null) return;
        await _services.ApiClient.SetMeetingRoleAsync(Selected.Id, person.Data.UserId, role);
        await LoadSelectedAsync(false);
    });
    [RelayCommand]
    private Task RemoveParticipantAsync(MeetingPerson? person) => Run(async () =>
    {
        if (!CanManage || person is null) return;
        await _services.ApiClient.RemoveMeetingParticipantAsync(Selected!.Id, person.Data.UserId);
        await LoadSelectedAsync(false);
    });

    [RelayCommand] private Task SaveEditorAsync() => Run(async () =>
    {
        var id = Selected?.Id;
        switch (EditorMode)
        {
            case "create":
            case "edit":
                if (string.IsNullOrWhiteSpace(EditorTitle)) throw new InvalidOperationException("Toplantı başlığını girin.");
                var start = Combine(StartDay, StartTime);
                var end = Combine(EndDay, EndTime);
                // Equal start and end is rejected as well.
                if (end <= start) throw new InvalidOperationException("Bitiş, başlangıçtan sonra olmalı.");
                var creating = EditorMode == "create";
                // Creating sends a null id plus department, project, invitees and start-now;
                // editing sends the captured version and leaves those fields null.
                var saved = await _services.ApiClient.SaveMeetingAsync(creating ? null : id, new MeetingSaveRequest
                {
                    Title = EditorTitle, Description = EditorDescription, StartsAt = start, EndsAt = end,
                    Timezone = EditorTimezone, ReminderMinutes = ReminderMinutes,
                    Version = creating ? null : _editorVersion,
                    DepartmentId = creating ? _services.DepartmentContext.ActiveDepartmentId : null,
                    ProjectId = creating ? EditorProject?.Id : null,
                    ParticipantIds = creating ? Invitees.Where(p => p.IsSelected).Select(p => p.User.Id).ToList() : null,
                    StartNow = creating ? StartNow : null
                });
                if (creating)
                {
                    // Switches the page to the new meeting in the same order OpenMeetingAsync
                    // uses.
                    if (Selected != null) _drafts[Selected.Id] = Chat.MessageDraft;
                    await LeaveAttendanceAsync(); await Chat.CloseExternalChannelAsync(); Files.Clear(); Selected = saved;
                }
                await LoadSelectedAsync(creating);
                break;
            case "invite":
                await _services.ApiClient.InviteToMeetingAsync(id!,
                    Invitees.Where(p => p.IsSelected).Select(p => p.User.Id).ToList());
                break;
            case "notes":
                // If note-taking is no longer allowed the editor just closes; the return also
                // skips the reloads below.
                if (!CanTakeNotes) { EditorMode = ""; return; }
                await _services.ApiClient.SaveMeetingNotesAsync(id!, EditorContent, _editorVersion);
                break;
            case "agenda":
                await _services.ApiClient.SaveMeetingAgendaAsync(id!,
                    AgendaEditor.Select((a, i) => new MeetingAgendaItem
                    {
                        Id = a.Id, Title = a.Title, Position = i,
                        Status = a.IsDone ? "done" : a.IsActive ? "active" : "pending"
                    }).ToList(), _editorVersion);
                break;
            case "decision":
                await _services.ApiClient.SaveMeetingDecisionAsync(id!, new MeetingDecision
                {
                    Id = _editingDecision?.Id ?? "", Content = EditorContent, MessageId = _editingDecision?.MessageId,
                    AssigneeId = EditorAssignee?.Data.UserId,
                    DueAt = EditorDueDay is { } day
                        ? new DateTimeOffset(day.Date.AddHours(17),
                            TimeZoneInfo.FindSystemTimeZoneById(Selected!.Timezone)
                                .GetUtcOffset(day.Date))
                        : null,
                    TaskId = _editingDecision?.TaskId
                }, _editorVersion);
                break;
            case "task":
                // A task needs a target section chosen in the task editor.
                if (EditorSection is null) throw new InvalidOperationException("Görevin ekleneceği bölümü seçin.");
                await _services.ApiClient.CreateMeetingTaskAsync(id!, _editingDecision!.Id, EditorSection.Id);
                break;
            case "lifecycle":
                await _services.ApiClient.ChangeMeetingStateAsync(id!, _lifecycleAction);
                break;
        }
        // Every successful save closes the editor and reloads both the meeting and the room list,
        // since a status or title change can move a room between groups.
        EditorMode = "";
        await LoadSelectedAsync(false);
        await LoadRoomsAsync(false);
    });

    private DateTimeOffset Combine(DateTimeOffset? day, TimeSpan? time)
    {
        if (day is null || time is null) throw new InvalidOperationException("Tarih ve saati seçin.");
        // Only the picker's calendar date is kept; its own offset is dropped and the time is read
        // as wall clock in EditorTimezone.
        var local = day.Value.Date.Add(time.Value);
        var zone = TimeZoneInfo.FindSystemTimeZoneById(EditorTimezone);
        // Wall-clock times that a daylight-saving change skips or repeats are rejected, since they
        // name no single instant.
        if (zone.IsInvalidTime(local) || zone.IsAmbiguousTime(local))
            throw new InvalidOperationException("Seçilen saat, saat dilimi geçişinde belirsiz. Farklı bir saat seçin.");
        return new DateTimeOffset(local, zone.GetUtcOffset(local));
    }

    public async ValueTask DisposeAsync()
    {
        // Safe to call more than once; _disposed is set first so Run, OnTick and pending loads
        // stop acting.
        if (_disposed) return;
        _disposed = true;
        // Cancelling _lifetime ends pending API calls; the cancellations are swallowed in Run
        // because _disposed is already true.
        _timer.Stop(); _timer.Tick -= OnTick; _lifetime.Cancel(); _searchDelay?.Cancel();
        Chat.RoomMetadataChanged -= OnRoomChanged; Chat.Messages.CollectionChanged -= OnMessagesChanged;
        // Attendance is left before the chat is disposed; the token sources are disposed last,
        // after nothing can use them.
        await LeaveAttendanceAsync(); await Chat.DisposeAsync();
        _lifetime.Dispose(); _searchDelay?.Dispose();
    }
}
