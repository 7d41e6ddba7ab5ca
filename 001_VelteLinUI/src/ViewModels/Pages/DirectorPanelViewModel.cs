/*
 * Drives a director dashboard page in which filter selections (project, month, period, two
 * seasons) start a refresh. The refresh fetches an overview, monthly measurements, an episode
 * calendar, meetings and the team list through the API client, then turns them into row groups,
 * measurement cards and revision rows. Each refresh creates its own CancellationTokenSource and
 * stores it in _load. Results are applied only while _load still refers to that source and the
 * object is not disposed, so a superseded or disposed refresh drops its data. Measurements load
 * concurrently with the overview and are awaited near the end of the refresh.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.Modules;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Components;

namespace VelteLin.UI.ViewModels.Pages;

public partial class DirectorPanelViewModel : ViewModelBase, IAsyncDisposable
{
    private readonly AppServices _services;
    /// <summary>
    /// Receives an action name and a payload; this class sends "task.open", "meeting.open" and
    /// "video.review" through it.
    /// </summary>
    private readonly Action<string, object?> _dispatch;
    /// <summary>
    /// Source of the refresh currently running, or null when none is. Stale results are detected by
    /// comparing identity with this field, not by checking whether a token is cancelled.
    /// </summary>
    private CancellationTokenSource? _load;
    /// <summary>
    /// While true, filter change handlers skip Reload. The constructor and RefreshAsync set
    /// selections themselves without starting a second refresh.
    /// </summary>
    private bool _settingFilters;
    /// <summary>
    /// Set by DisposeAsync; blocks new refreshes and stops late results from being applied.
    /// </summary>
    private bool _disposed;
    public static CultureInfo Turkish { get; } = CultureInfo.GetCultureInfo("tr-TR");

    [ObservableProperty] private bool _isMeasurementsOpen;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private string _measurementError = "";
    [ObservableProperty] private string _calendarError = "";
    [ObservableProperty] private DirectorChoice? _selectedProject;
    [ObservableProperty] private DirectorChoice? _selectedMonth;
    [ObservableProperty] private DirectorChoice? _selectedPeriod;
    [ObservableProperty] private int? _seasonA;
    [ObservableProperty] private int? _seasonB;
    [ObservableProperty] private int _panelColumns = 2;
    [ObservableProperty] private int _metricColumns = 4;
    [ObservableProperty] private double _panelWidth = 560;
    [ObservableProperty] private DirectorMeasurements _measurements = new();
    [ObservableProperty] private DirectorOverview _overview = new();
    public ObservableCollection<DirectorChoice> Projects { get; } = [];
    public ObservableCollection<DirectorChoice> Months { get; } = [];
    /// <summary>
    /// Each Id is a day count that RefreshAsync passes to int.Parse, with "7" as the fallback.
    /// </summary>
    public DirectorChoice[] Periods { get; } = [new() { Id = "7", Name = "Bu hafta" }, new() { Id = "30", Name = "30 gün" }];
    public ObservableCollection<DirectorGroup> Groups { get; } = [];
    public ObservableCollection<MeasurementCard> MeasurementCards { get; } = [];
    public ObservableCollection<DirectoryUserViewModel> Team { get; } = [];
    public ObservableCollection<RevisionEditRow> RevisionRows { get; } = [];
    public TimelineCalendarViewModel EpisodeCalendar { get; }
    private void ClearEpisodeCalendar() => EpisodeCalendar.SetItems([]);
    /// <summary>
    /// Restricts the calendar to projects present in the overview, and only to the selected project
    /// when one is chosen. An empty allowed set returns early and leaves the calendar as
    /// RefreshAsync cleared it. Cancellation is rethrown to the caller; any other failure clears
    /// the calendar and sets CalendarError, but only for the current load.
    /// </summary>
    private async Task LoadEpisodeCalendarAsync(string department, string? project, DirectorOverview overview, CancellationTokenSource load)
    {
        try
        {
            var allowed = overview.Projects.Select(p => p.Id).ToHashSet();
            if (allowed.Count == 0) return;
            var episodes = await _services.ApiClient.ListProjectsAsync(department, load.Token);
            // The list call can finish after a newer refresh has started; its result is discarded
            // in that case.
            if (!ReferenceEquals(_load, load) || _disposed) return;
            EpisodeCalendar.SetItems(episodes
                .Where(p => allowed.Contains(p.Id) &&
                            (string.IsNullOrEmpty(project)
                                ? true
                                : p.Id == project))
                .Select(TimelineCalendarItem.FromEpisode));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            if (!ReferenceEquals(_load, load) || _disposed) return;
            ClearEpisodeCalendar(); CalendarError = "Bölüm takvimi yüklenemedi: " + ex.Message;
        }
    }

    public PeopleAuditTableViewModel PeopleAudit { get; }
    public DirectorPanelViewModel(AppServices services, Action<string, object?> dispatch)
    {
        _services = services; _dispatch = dispatch; PeopleAudit = new(services, "Yönetmen paneli / Kişiler");
        // Clicking a calendar item opens its task board with no task selected.
        EpisodeCalendar = new(item => _dispatch("task.open", new OpenTaskBoardIntent(item.Id, item.GroupTitle, null, null, "director-panel")));
        // Suppresses reloads so that setting SelectedMonth, SelectedPeriod and SelectedProject
        // below does not start three refreshes; a single RefreshAsync runs at the end.
        _settingFilters = true;
        // The loop starts at offset -1, so Months[0] is the current month and Months[1] the
        // previous month. The list runs back to 36 months before the current month, 37 entries in
        // all.
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        for (var offset = -1; offset < 36; offset++)
        {
            var date = first.AddMonths(-offset); Months.Add(new() { Id = date.ToString("yyyy-MM"), Name = date.ToString("MMMM yyyy", Turkish) });
        }
        SelectedMonth = Months[1]; SelectedPeriod = Periods[0];
        // This entry has no Id, so SelectedProject?.Id is null, which the API calls and filters
        // treat as all projects.
        Projects.Add(new() { Name = "Tüm projeler" }); SelectedProject = Projects[0];
        _settingFilters = false;
        // Keeps the first refresh task so callers can await the initial load.
        InitialLoad = RefreshAsync();
    }
    public string Title => IsMeasurementsOpen ? "Ölçüm" : "Yönetmen Paneli";
    public string Subtitle => IsMeasurementsOpen ? "Aylık değerlendirme · " + SelectedMonth?.Name : (_services.DepartmentContext?.ActiveDepartment?.Name ?? "Çalışma alanı") + " · " + DateTime.Now.ToString("d MMMM dddd", Turkish);
    public string MonthlyCaption => SelectedMonth?.Name + " · Aylık değerlendirme";
    public string FirstPassLabel => Format(Measurements.FirstPassRate, "%");
    public string WaitLabel => Format(Measurements.ApprovalWaitDays, "gün");
    public string DeliveryLabel => Measurements.Delivery.Count > 0 ? $"{Measurements.Delivery.OnTime}/{Measurements.Delivery.Count} bölüm" : "Veri yok";
    public Task InitialLoad { get; }
    /// <summary>
    /// Null gives "Veri yok". Numbers are rounded to one decimal with the Turkish comma, so 87.4
    /// with "%" gives "%87,4" and 2.5 with "gün" gives "2,5 gün"; an empty unit adds no trailing
    /// space.
    /// </summary>
    public static string Format(double? value, string unit = "") => value is null ? "Veri yok" : unit == "%" ? "%" + value.Value.ToString("0.#", Turkish) : value.Value.ToString("0.#", Turkish) + (unit.Length > 0 ? " " + unit : "");
    [RelayCommand] private void OpenMeasurements() => IsMeasurementsOpen = true;
    [RelayCommand] private void CloseMeasurements() => IsMeasurementsOpen = false;
    /// <summary>
    /// Expands only the group whose key matches and collapses the rest; a null or unknown key
    /// collapses all.
    /// </summary>
    [RelayCommand] private void FocusGroup(string? key) { foreach (var group in Groups) group.Expanded = group.Key == key; }
    /// <summary>
    /// Any direction other than "previous" moves forward. Month Ids parse to the first day of the
    /// month, so the current month passes the check against today and the next month is rejected. A
    /// month missing from the list is appended at the end, so Months is not kept in date order.
    /// </summary>
    [RelayCommand] private void ShiftMonth(string? direction)
    {
        if (!DateTime.TryParseExact(SelectedMonth?.Id, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month)) return;
        month = direction == "previous" ? month.AddMonths(-1) : month.AddMonths(1);
        if (month > DateTime.Today) return;
        var id = month.ToString("yyyy-MM"); var choice = Months.FirstOrDefault(entry => entry.Id == id);
        if (choice is null)
        {
            choice = new() { Id = id, Name = month.ToString("MMMM yyyy", Turkish) };
            Months.Add(choice);
        }
        SelectedMonth = choice;
    }
    /// <summary>
    /// Title and Subtitle depend on IsMeasurementsOpen, so their change is raised by hand.
    /// </summary>
    partial void OnIsMeasurementsOpenChanged(bool value) { OnPropertyChanged(nameof(Title)); OnPropertyChanged(nameof(Subtitle)); }
    partial void OnSelectedProjectChanged(DirectorChoice? value) => Reload();
    partial void OnSelectedMonthChanged(DirectorChoice? value) { OnPropertyChanged(nameof(Subtitle)); OnPropertyChanged(nameof(MonthlyCaption)); Reload(); }
    partial void OnSelectedPeriodChanged(DirectorChoice? value) => Reload();
    partial void OnSeasonAChanged(int? value) => Reload();
    partial void OnSeasonBChanged(int? value) => Reload();
    /// <summary>
    /// Fire-and-forget; RefreshAsync handles its own errors.
    /// </summary>
    private void Reload() { if (!_settingFilters && !_disposed) _ = RefreshAsync(); }
    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (_disposed) return;
        // Cancels the previous refresh. From here on, only this refresh may apply results or clear
        // IsBusy.
        _load?.Cancel(); var load = new CancellationTokenSource(); _load = load;
        // Earlier data is cleared before anything loads, so the page never shows results from
        // another filter set.
        IsBusy = true; ErrorMessage = ""; MeasurementError = ""; CalendarError = ""; ClearEpisodeCalendar(); await PeopleAudit.SetPeopleAsync([], SelectedProject?.Id);
        try
        {
            // A missing department throws here and lands in the outer catch, which shows the
            // message as ErrorMessage.
            var department = (_services.DepartmentContext?.ActiveDepartmentId)
                             ?? throw new InvalidOperationException("Önce bir departman seçin.");
            // Started without awaiting so measurements load alongside the overview; awaited after
            // the inner try.
            var project = SelectedProject?.Id; var monthly = LoadMeasurementsAsync(department, project, load);
            try
            {
                var data = await _services.ApiClient.GetDirectorOverviewAsync(department, project, int.Parse(SelectedPeriod?.Id ?? "7"), load.Token);
                if (!ReferenceEquals(_load, load) || _disposed) return; Overview = data; await LoadEpisodeCalendarAsync(department, project, data, load);
                if (!ReferenceEquals(_load, load) || _disposed) return;
                // With all projects selected, the project list is rebuilt from the overview.
                // _settingFilters stops the reset of SelectedProject from reloading. With a
                // specific project, the list is kept so the selection stays valid.
                if (string.IsNullOrEmpty(project))
                {
                    _settingFilters = true; Projects.Clear(); Projects.Add(new() { Name = "Tüm projeler" });
                    foreach (var item in data.Projects) Projects.Add(item);
                    SelectedProject = Projects[0]; _settingFilters = false;
                }
                Groups.Clear();
                Groups.Add(Group("approvals", "Onay kuyruğu", MaterialIconKind.ClipboardCheck, data.Approvals, "Bekleyen onay yok."));
                Groups.Add(Group("decisions", "Karar bekleyenler", MaterialIconKind.ClipboardArrowUp, data.Decisions, "Kararını bekleyen iş yok."));
                Groups.Add(Group("upcoming", "Yaklaşan teslimler", MaterialIconKind.CalendarClock, data.Upcoming, "Bu aralıkta teslim yok."));
                // Created empty with a loading text; LoadMeetingsAsync finds it by its key and
                // fills it.
                Groups.Add(new("meetings", "Yaklaşan toplantılar", MaterialIconKind.VideoOutline, [], "Toplantılar yükleniyor…"));
                Groups.Add(Group("risks", "Riskler", MaterialIconKind.AlertCircleOutline, data.Risks, "Geciken veya bağımlılık bekleyen iş yok."));
                Groups.Add(Group("videos", "Videolar", MaterialIconKind.VideoPlusOutline, data.Videos, "İncelenecek video yok.", true));
                if (data.Projects.Count == 0) ErrorMessage = "Bu departmanda yönetmen onayı verebildiğin, erişilebilir proje bulunmuyor.";
                await LoadMeetingsAsync(department, project, load);
                if (!ReferenceEquals(_load, load) || _disposed) return;
                // A team list failure only sets ErrorMessage, so the groups already built stay
                // visible.
                try
                {
                    var users = await _services.ApiClient.ListUsersAsync(department, load.Token);
                    if (!ReferenceEquals(_load, load) || _disposed) return;
                    Team.Clear(); foreach (var item in users) Team.Add(UserDirectory.Shared(_services).Resolve(item.Id, item.DisplayName));
                    await PeopleAudit.SetPeopleAsync(Team, project);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { ErrorMessage = "Ekip listesi yüklenemedi: " + ex.Message; }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (ReferenceEquals(_load, load)) { Overview = new(); Groups.Clear(); ErrorMessage = "Panel yüklenemedi: " + ex.Message; } }
            await monthly;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (ReferenceEquals(_load, load)) ErrorMessage = ex.Message; }
        finally { if (ReferenceEquals(_load, load)) { IsBusy = false; _load = null; } load.Dispose(); }
    }
    /// <summary>
    /// Expects the "meetings" group to exist already. First wanted is used, so calling this before
    /// RefreshAsync adds that group would throw.
    /// </summary>
    private async Task LoadMeetingsAsync(string department, string? project, CancellationTokenSource load)
    {
        var meetings = Groups.First(g => g.Key == "meetings");
        if (_services.DepartmentContext.HasFeature("meetings") is false)
        {
            meetings.EmptyText = "Toplantılar eklentisi kapalı."; return;
        }
        try
        {
            var rooms = new List<Meeting>();
            // Reads pages of 100 and stops at the first shorter page. For example, pages of 100
            // and 37 give two requests and 137 meetings; exactly 100 meetings costs a third, empty
            // request.
            for (var offset = 0; ;)
            {
                var page = await _services.ApiClient.ListMeetingsAsync(department, "", offset, load.Token);
                rooms.AddRange(page); if (page.Count < 100) break; offset += 100;
            }
            if (!ReferenceEquals(_load, load) || _disposed) return;
            // Keeps meetings whose invitation is accepted, whose status is planned or active and
            // that have not ended, filtered by project when one is selected. They are shown by
            // start time in the meeting's own time zone.
            foreach (var room in rooms
                         .Where(m => m is { Invitation: "accepted", Status: "planned" or "active" } &&
                                     m.EndsAt > DateTimeOffset.UtcNow && (string.IsNullOrEmpty(project) ? true : m.ProjectId == project))
                         .OrderBy(m => m.StartsAt))
                meetings.Items.Add(new(room.Title, MeetingsViewModel.Local(room.StartsAt, room.Timezone).ToString("d MMM HH:mm", Turkish), room.Status == "active" ? "Katıl" : "Toplantıyı aç", MaterialIconKind.CalendarClock, new RelayCommand(() => _dispatch("meeting.open", room.Id)), null));
            meetings.EmptyText = "Yaklaşan toplantı yok."; meetings.NotifyItems();
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { if (ReferenceEquals(_load, load)) meetings.EmptyText = "Toplantılar yüklenemedi: " + ex.Message; }
    }
    /// <summary>
    /// The second line of each row joins the non-empty project name and assignee with " · ". Video
    /// rows send the item Id to "video.review" and carry a card for the thumbnail; other rows open
    /// the task inside its project's board.
    /// </summary>
    private DirectorGroup Group(string key, string title, MaterialIconKind icon, List<DirectorItem> items, string empty, bool video = false)
        => new(key, title, icon, items.Select(i => new DirectorRow(i.Title, string.Join(" · ", new[] { i.ProjectName, i.Assignee }.Where(s => s.Length > 0)), i.Label, video ? MaterialIconKind.VideoCheckOutline : MaterialIconKind.ShieldOutline, new RelayCommand(() => _dispatch(video ? "video.review" : "task.open", video ? i.Id : new OpenTaskBoardIntent(i.ProjectId, i.ProjectName, i.Id, null, "director-panel"))), !video ? null : new EpisodesListCardViewModel(new Project { Id = i.ProjectId, Name = i.ProjectName }, null, null, [new TaskVideo { FileId = i.Id, FileName = i.Title, TaskTitle = i.Title }], null) { ThumbnailServices = _services })), empty);
    /// <summary>
    /// SelectedMonth is assumed non-null, which the constructor guarantees by selecting a month
    /// before the first refresh. Each revision row gets a callback that classifies the revision and
    /// then runs a full refresh.
    /// </summary>
    private async Task LoadMeasurementsAsync(string department, string? project, CancellationTokenSource load)
    {
        try
        {
            var data = await _services.ApiClient.GetDirectorMeasurementsAsync(department, project, SelectedMonth!.Id, SeasonA, SeasonB, load.Token);
            if (!ReferenceEquals(_load, load) || _disposed) return;
            Measurements = data; BuildMeasurements(); RevisionRows.Clear();
            foreach (var revision in data.Revisions) RevisionRows.Add(new(revision, data.Departments, async row =>
            {
                // An empty origin Id is sent as null.
                await _services.ApiClient.ClassifyDirectorRevisionAsync(department, revision.Id, row.Source.Id, string.IsNullOrEmpty(row.Origin?.Id)
                    ? null
                    : row.Origin?.Id);
                await RefreshAsync();
            }));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!ReferenceEquals(_load, load) || _disposed) return;
            Measurements = new(); MeasurementCards.Clear(); RevisionRows.Clear(); MeasurementError = "Ölçüm verileri yüklenemedi: " + ex.Message;
        }
        // The three labels read Measurements, which is replaced rather than notified field by
        // field, so they are raised here after both success and failure.
        if (ReferenceEquals(_load, load)) foreach (var property in new[] { nameof(FirstPassLabel), nameof(WaitLabel), nameof(DeliveryLabel) }) OnPropertyChanged(property);
    }
    /// <summary>
    /// Rebuilds every card from the current Measurements; the headline values reuse the label
    /// properties, so those must already reflect the new data.
    /// </summary>
    private void BuildMeasurements()
    {
        var m = Measurements; MeasurementCards.Clear();
        MeasurementCards.Add(new("Durak ortalama süreleri", "Takvimi gerçekleşen sürelerle kur.", MaterialIconKind.TimelineClockOutline, "", "İlk gözlenen çalışmadan tüm bağlı görevlerin son onayına kadar.", [.. Bars(m.Stops)]));
        MeasurementCards.Add(new("İlk seferde geçiş oranı", "Geri gönderilmeden onaylanan işler · Departman bazında", MaterialIconKind.ChartBar, FirstPassLabel, "Başlangıç kaydı olmayan işler dahil edilmez.", [.. Bars(m.FirstPass, true)]));
        // Three series share one card, but each Bars call scales on its own, so widths are
        // comparable only within a series. Origin labels get a "Kaynak: " prefix.
        MeasurementCards.Add(new("Bölüm başı revizyon", "İsteyen taraf ve kaynak departman ayrı izlenir.", MaterialIconKind.ChartBarStacked, Format(m.RevisionsPerEpisode, "revizyon / bölüm"), $"{m.RevisionTotal} revizyon · {m.RevisionEpisodeCount} kayıtlı bölüm", [.. Bars(m.RevisionSources), .. Bars(m.RevisionOrigins.Select(r => new MeasurementValue { Label = "Kaynak: " + r.Label, Value = r.Value, Unit = r.Unit, Count = r.Count })), .. Bars(m.RevisionEpisodes)]));
        MeasurementCards.Add(new("Kendi onay bekleme süren", "Yönetmen kuyruğuna gelişten senin kararına.", MaterialIconKind.ClockCheckOutline, WaitLabel, $"{m.ApprovalCount} karar · Sessiz onay kapsamını değerlendir.", [.. Bars(m.WaitTrend)]));
        MeasurementCards.Add(new("Teslim performansı", "Planlanan teslim ile gerçek teslim karşılaştırılır.", MaterialIconKind.CalendarCheckOutline, DeliveryLabel, "Tamamlandı işareti teslim kabul edilir; tarihsiz teslimler dahil edilmez.", [.. Bars([new() { Label = "Zamanında teslim", Value = m.Delivery.Rate, Unit = "%", Count = m.Delivery.Count}, new() { Label = "Ortalama sapma (+ gecikme / − erken)", Value = m.Delivery.Deviation, Unit = "gün", Count = m.Delivery.Count }])]));
        // Only the first two comparison entries are used; a missing entry shows "Veri yok" in its
        // column and "Sezon yok" as its header.
        var a = m.Comparison.FirstOrDefault(); var b = m.Comparison.Skip(1).FirstOrDefault();
        ComparisonRow[] rows = 
        [
            new("İlk geçiş", Format(a?.FirstPass, "%"), Format(b?.FirstPass, "%")),
            new("Revizyon / bölüm", Format(a?.Revisions), Format(b?.Revisions)),
            new("Zamanında teslim", Format(a?.DeliveryRate, "%"), Format(b?.DeliveryRate, "%")),
        ];
        MeasurementCards.Add(new("Sezon karşılaştırması", "Eşit kapsam: iki sezonun ilk 10 bölümü.", MaterialIconKind.ViewGridOutline, "", "Eksik bölüm veya hareket kaydı varsa karşılaştırma hesaplanmaz.", [], rows, a?.Season is { } seasonA ? $"Sezon {seasonA}" : "Sezon yok", b?.Season is { } seasonB ? $"Sezon {seasonB}" : "Sezon yok"));
    }
    private static IEnumerable<MeasurementBar> Bars(IEnumerable<MeasurementValue> values, bool percent = false)
    {
        // Bars are scaled against the largest absolute value, with 1 as the lower limit, or
        // against 100 for percentages. For example, values 4 and -2 give widths of 1.0 and 0.5.
        var entries = values.ToList(); var max = percent ? 100.0 : Math.Max(1, entries.Select(r => Math.Abs(r.Value ?? 0)).DefaultIfEmpty(0).Max());
        // A null value gets zero width and a false flag, while its count is still passed.
        // Percentages above 100 give widths above 1.0.
        return entries.Select(r => new MeasurementBar(r.Label, Format(r.Value, r.Unit ?? ""), Math.Abs(r.Value ?? 0) / max, r.Value is not null, r.Count));
    }
    /// <summary>
    /// _disposed is set before cancelling, so code resuming from the cancelled load sees the object
    /// as disposed; the running refresh disposes its source in its own finally.
    /// </summary>
    public ValueTask DisposeAsync() { PeopleAudit.Dispose(); _disposed = true; _load?.Cancel(); return ValueTask.CompletedTask; }
}
