/*
 * Builds a filterable table of people with per-person supervision metrics. SetPeopleAsync replaces
 * the row list and rebuilds the team options from role names. It then fetches one supervision
 * profile per person, with at most four requests at a time, and applies each result only while
 * that load is still current and the active department has not changed. Filter projects the full
 * row list into Rows using the search, team and status selections, and runs again after any of
 * these changes and after a load finishes. Each PeopleAuditRow starts with "—" placeholders, and
 * its open command calls back into the table, which supplies the current project id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Overlays;

namespace VelteLin.UI.ViewModels.Components;

/// <summary>
/// Paylaşılan "Ekip Denetimi" denetim görünümü: filtre şeridi + kişi–metrik tablosu. Denetlenen kişi kümesi
/// yukarıdan verilir (<see cref="SetPeopleAsync"/>). Hücreler kişi başına denetim profiliyle doldurulur;
/// "açık proje" bağlamında proje kimliği profil çağrısına geçer. Yenileme geçerli kümeyi yeniden çeker.
/// Yüklenemeyen satır "—" ve açıklamayla kalır; kayıttan düşürülmez, hiçbir metrik/durum uydurulmaz.
/// </summary>
public partial class PeopleAuditTableViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _services;
    private readonly List<PeopleAuditRow> _people;
    /// <summary>
    /// Token source of the load in progress. A newer call cancels it, and only the load that still
    /// owns it may reset it and IsLoading.
    /// </summary>
    private CancellationTokenSource? _load;
    private bool _disposed;
    /// <summary>
    /// Last project id given to SetPeopleAsync, reused by RefreshAsync and OpenAsync. It holds null
    /// when no project was passed.
    /// </summary>
    private string _projectId = null!;

    public PeopleAuditTableViewModel(AppServices services, string contextLabel)
    {
        _services = services;
        _people = new List<PeopleAuditRow>();
        ContextLabel = contextLabel;
        Rows = new ObservableCollection<PeopleAuditRow>();
        Teams = new ObservableCollection<string>(new[] { "Tüm ekipler" });
        // Apart from the first entry, these are exactly the labels PeopleAuditRow.Apply can
        // produce, so Filter compares them by plain string equality.
        Statuses = new[] { "Tüm durumlar", "Çevrimiçi", "Molada", "Odak", "Uzakta", "Çevrimdışı", "İzinli" };
        _search = ""; _selectedTeam = "Tüm ekipler"; _selectedStatus = "Tüm durumlar";
        _updatedLabel = "";
    }

    /// <summary>Denetim bağlamı şeridi — "Denetim kapsamı · Kişiler · E-Ticaret" veya "Proje · NP-1004".</summary>
    public string ContextLabel { get; }
    public ObservableCollection<PeopleAuditRow> Rows { get; }
    public ObservableCollection<string> Teams { get; }
    public string[] Statuses { get; }

    [ObservableProperty] private string _search;
    [ObservableProperty] private string _selectedTeam;
    [ObservableProperty] private string _selectedStatus;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _updatedLabel;

    public string CountLabel => $"{Rows.Count} kişi";
    /// <summary>
    /// Example: 10 people loaded and 3 matching the filters gives "10 kişiden 3 tanesi
    /// gösteriliyor".
    /// </summary>
    public string FooterLabel => $"{_people.Count} kişiden {Rows.Count} tanesi gösteriliyor";
    /// <summary>
    /// Depends on both IsLoading and Rows, so OnIsLoadingChanged and Filter each raise its change
    /// notification.
    /// </summary>
    public bool IsEmpty => !IsLoading && Rows.Count == 0;
    public string ScopeLabel => "Yalnızca yetkiniz kapsamındaki kişiler ve projeler gösterilir.";

    partial void OnSearchChanged(string value) => Filter();
    partial void OnSelectedTeamChanged(string value) => Filter();
    partial void OnSelectedStatusChanged(string value) => Filter();
    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(IsEmpty));

    /// <summary>
    /// Denetlenen kişi kümesini uygular ve hücreleri paralel (4'lük sınır) profil yükleriyle doldurur.
    /// Yeni bir çağrı süren yüklemeyi iptal eder. <paramref name="projectId"/> "açık proje" çağrılarını etiketler.
    /// </summary>
    public async Task SetPeopleAsync(IEnumerable<DirectoryUserViewModel> people, string? projectId = null)
    {
        if (_disposed) return;
        // Cancelling the older load makes its pending requests stop, and any results that still
        // arrive are discarded by its IsCancellationRequested checks.
        _load?.Cancel();
        _projectId = projectId!;
        using var load = new CancellationTokenSource();
        try
        {
            _load = load;
            // Departman yüklemeden önce alınır; yanıtlar yalnız etkin departman hâlâ aynıysa uygulanır.
            string? department = _services.DepartmentContext?.ActiveDepartmentId;
            _people.Clear();
            // Duplicate users keep their first occurrence. Each row's open callback captures its
            // own person.
            foreach (var person in people.DistinctBy(p => p.UserId))
                _people.Add(new PeopleAuditRow(person, () => OpenAsync(person)));

            Teams.Clear();
            Teams.Add("Tüm ekipler");
            foreach (var team in _people.Select(p => p.TeamLabel).Distinct().Order())
                Teams.Add(team);
            // If the previous team no longer exists, the selection falls back to "Tüm ekipler",
            // and that change itself triggers Filter.
            if (!Teams.Contains(SelectedTeam)) SelectedTeam = Teams[0];
            UpdatedLabel = "";
            // With no people, loading never starts, so IsEmpty is true at once.
            IsLoading = _people.Count > 0;
            Filter();
            // Without an active department no profiles are fetched, and the rows keep "—". The
            // finally block still clears IsLoading, because this load still owns _load.
            if (string.IsNullOrEmpty(department)) return;
            // With 10 people, at most 4 profile requests run together and the rest wait here.
            using var throttle = new SemaphoreSlim(4);
            await Task.WhenAll(_people.ToArray().Select(async row =>
            {
                await throttle.WaitAsync(load.Token);
                try
                {
                    var profile = await _services.ApiClient.GetSupervisionProfileAsync(row.Person.UserId, department, load.Token, projectId);
                    // The result is dropped if this load was superseded or the user switched
                    // department during the request.
                    if (!load.IsCancellationRequested && department == _services.DepartmentContext?.ActiveDepartmentId)
                        row.Apply(profile);
                }
                catch (OperationCanceledException) { }
                catch
                {
                    // Any other failure keeps the row visible with an explanation instead of
                    // removing it. Cancellation is swallowed above without touching the row.
                    if (!load.IsCancellationRequested) row.SetUnavailable();
                }
                finally { throttle.Release(); }
            }));
            // Only a completed, uncancelled load stamps the time and filters again. The new filter
            // pass is needed because status labels changed, and the status filter reads them.
            if (!load.IsCancellationRequested)
            {
                UpdatedLabel = $"Son güncelleme {DateTime.Now:HH:mm}";
                Filter();
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // A superseded load must not clear IsLoading or _load, since those now belong to the
            // newer call.
            if (ReferenceEquals(_load, load))
            {
                _load = null;
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Reloads the same people in their current order with the last project id, which rebuilds
    /// every row.
    /// </summary>
    [RelayCommand]
    private Task RefreshAsync() => SetPeopleAsync(_people.Select(r => r.Person).ToArray(), _projectId);

    /// <summary>
    /// Uses the project-scoped opener first, then the unscoped one, then does nothing. A missing
    /// delegate makes ?.Invoke yield null, so ?? falls through to the next option.
    /// </summary>
    private Task OpenAsync(DirectoryUserViewModel person) => UserDirectory.Shared(_services).OpenScopedSupervisionProfile?.Invoke(person, _projectId)
        ?? UserDirectory.Shared(_services).OpenSupervisionProfile?.Invoke(person)
        ?? Task.CompletedTask;

    /// <summary>
    /// The search is trimmed and matched case-insensitively against "name team". For example, "ana"
    /// matches "Ana Yılmaz". Rows still showing "—" appear only under "Tüm durumlar".
    /// </summary>
    private void Filter()
    {
        Rows.Clear();
        foreach (var row in _people.Where(r =>
            (string.IsNullOrWhiteSpace(Search) || (r.Person.DisplayName + " " + r.TeamLabel).Contains(Search.Trim(), StringComparison.OrdinalIgnoreCase))
            && (SelectedTeam == "Tüm ekipler" || r.TeamLabel == SelectedTeam)
            && (SelectedStatus == "Tüm durumlar" || r.StatusLabel == SelectedStatus)))
            Rows.Add(row);
        OnPropertyChanged(nameof(CountLabel));
        OnPropertyChanged(nameof(FooterLabel));
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// Later SetPeopleAsync calls then return immediately, and the running load is cancelled.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _load?.Cancel();
    }
}

public partial class PeopleAuditRow : ObservableObject
{
    private readonly Func<Task> _open;

    public PeopleAuditRow(DirectoryUserViewModel person, Func<Task> open)
    {
        _open = open;
        Person = person;
        _statusLabel = "—"; _activeTime = "—"; _breakTime = "—";
        _openCount = "—"; _completedCount = "—"; _deliveredCount = "—"; _pendingCount = "—";
        _detail = "";
    }

    public DirectoryUserViewModel Person { get; }
    /// <summary>
    /// Teams and the team filter are therefore grouped by role name. A blank role becomes "—",
    /// which then shows up as its own team option.
    /// </summary>
    public string TeamLabel =>
        !string.IsNullOrWhiteSpace(Person.RoleName) ? Person.RoleName
        : "—";

    [ObservableProperty] private string _statusLabel;
    [ObservableProperty] private string _activeTime;
    [ObservableProperty] private string _breakTime;
    [ObservableProperty] private string _openCount;
    [ObservableProperty] private string _completedCount;
    [ObservableProperty] private string _deliveredCount;
    [ObservableProperty] private string _pendingCount;
    [ObservableProperty] private bool _hasPending;
    /// <summary>İzin açıklaması ya da yükleme hatası; diğer satırlarda boş.</summary>
    [ObservableProperty] private string _detail;

    /// <summary>Tablo durum rengi/etiketi; durum etiketinden türetilir.</summary>
    public bool IsOnline => StatusLabel == "Çevrimiçi";
    public bool IsAway => StatusLabel == "Molada";
    public bool IsOnLeave => StatusLabel == "İzinli";

    /// <summary>
    /// The three flags are computed from StatusLabel, so each change to it must announce all of
    /// them.
    /// </summary>
    partial void OnStatusLabelChanged(string value)
    {
        OnPropertyChanged(nameof(IsOnline));
        OnPropertyChanged(nameof(IsAway));
        OnPropertyChanged(nameof(IsOnLeave));
    }

    [RelayCommand] private Task OpenProfileAsync() => _open();

    /// <summary>Başarıyla yüklenen denetim profilini satıra uygular.</summary>
    public void Apply(SupervisionProfile profile)
    {
        // Also updates the presence on the shared person object, not just this row.
        Person.SetPresence(profile.Presence);
        var hasLeave = !string.IsNullOrWhiteSpace(profile.LeaveStatus);
        // Any leave status wins over presence. An unrecognised or null presence falls back to
        // "Çevrimdışı".
        StatusLabel = hasLeave ? "İzinli" : profile.Presence switch
        {
            "online" => "Çevrimiçi",
            "break" => "Molada",
            "away" or "idle" => "Uzakta",
            "focus" or "dnd" => "Odak",
            _ => "Çevrimdışı",
        };
        Detail = profile.LeaveStatus ?? "";
        // "—" means the viewer lacks activity permission. "Kayıt yok" means permission was granted
        // but no value was recorded.
        ActiveTime = profile.CanViewActivity ? (profile.ActiveSeconds is { } a ? SupervisionProfileViewModel.Duration(a) : "Kayıt yok") : "—";
        // Unlike active time, a missing value and a missing permission both show "—".
        BreakTime = profile.CanViewActivity && profile.BreakSeconds is { } b ? SupervisionProfileViewModel.Duration(b) : "—";
        OpenCount = profile.OpenTaskCount.ToString();
        CompletedCount = profile.CompletedThisWeek.Count.ToString();
        DeliveredCount = profile.DeliveredFortnight.ToString();
        PendingCount = profile.PendingApprovals.Count.ToString();
        HasPending = profile.PendingApprovals.Count > 0;
    }

    /// <summary>Hücre yüklenemedi: tablo satırı kalır ("Yenile" ile tekrar denenebilir), metrik uydurmaz.</summary>
    public void SetUnavailable()
    {
        // Only the status and detail change here. On a freshly created row the metric cells keep
        // their "—" placeholders.
        StatusLabel = "—";
        Detail = "Denetim verileri yüklenemedi. Yenileyerek tekrar deneyin.";
    }
}
