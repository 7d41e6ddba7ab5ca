/*
 * View models for management overlays. SupervisionProfileViewModel loads one person's supervision
 * profile for the active department (optionally scoped to a project) through the API client. It
 * exposes display labels and task rows computed on demand from the loaded Profile, and
 * re-announces them all whenever Profile changes. SupervisionTaskRow and ProfileActivityHour wrap
 * single tasks and hourly activity buckets for binding. SyncSetupOverlayViewModel only shows or
 * hides a dialog with an optional folder name and a fixed status message.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using Material.Icons;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Overlays;

public partial class SupervisionProfileViewModel : ObservableObject
{
    private readonly AppServices _services;
    /// <summary>
    /// Token source of the load currently in flight; a newer refresh or Close cancels it, and only
    /// the load that still owns it may clear IsLoading.
    /// </summary>
    private CancellationTokenSource? _request;
    private string? _projectId;
    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private DirectoryUserViewModel? _person;
    [ObservableProperty] private SupervisionProfile? _profile;
    public SupervisionProfileViewModel(AppServices services)
    {
        _services = services;
        // A profile is fetched per department, so switching departments closes the overlay rather
        // than leaving another department's data on screen.
        services.DepartmentContext.ActiveDepartmentChanged += (_, _) => Close();
    }
    public bool HasProfile => Profile is not null;
    public bool CanViewActivity => Profile?.CanViewActivity ?? false;
    /// <summary>
    /// The list position becomes the hour, so element 9 holding 1800 seconds yields hour 9 with 30
    /// minutes.
    /// </summary>
    public IReadOnlyList<ProfileActivityHour> ActivityHours => CanViewActivity
        ? (Profile?.HourlyActiveSeconds.Select((seconds, hour) => new ProfileActivityHour(hour, seconds)).ToList() ?? [])
        : [];
    /// <summary>
    /// A hidden activity shows a dash, recorded seconds show a duration, and otherwise (including
    /// no profile yet) "Kayıt yok" is shown.
    /// </summary>
    public string ActiveTime => Profile?.CanViewActivity == false ? "—" : Profile?.ActiveSeconds is int active ? Duration(active) : "Kayıt yok";
    public string BreakTime => CanViewActivity && Profile?.BreakSeconds is int breakSeconds ? Duration(breakSeconds) : "—";
    public string FirstActivity => CanViewActivity && Profile?.FirstActivityAt is DateTimeOffset at ? $"İlk aktivite {Local(at):HH:mm}" : (CanViewActivity ? "Aktivite kaydı bulunmuyor" : "—");
    public string UpdatedLabel => Profile is null ? "" : $"Son güncelleme: {Local(Profile.GeneratedAt):HH:mm} · {Profile.Timezone}";
    public string LeaveLabel => Profile?.LeaveStatus ?? "İzin kaydı bulunmuyor";
    public string CurrentTaskTitle => Profile?.OngoingTasks.FirstOrDefault()?.Title ?? "Devam eden görev bulunmuyor";
    public string CurrentTaskDetail => Profile?.OngoingTasks.FirstOrDefault() is { } current
        ? $"{current.ProjectName} · {current.StatusLabel}" : "Görev panosundaki durumlara göre";
    public string CurrentTaskNote => Profile?.OngoingTasks.Count > 1
        ? $"{Profile.OngoingTasks.Count} devam eden görev · Anlık seçili görev kaydı tutulmuyor"
        : "Görev panosuna göre · Anlık seçili görev kaydı tutulmuyor";
    /// <summary>
    /// "Ahead" is counted among tasks completed this week, while on-time and late counts come from
    /// open tasks.
    /// </summary>
    public string AheadLabel => $"{Profile?.CompletedThisWeek.Count(t => t.ScheduleState == "ahead") ?? 0} Önde";
    public string OnTimeLabel => $"{Profile?.OpenTasks.Count(t => t.ScheduleState == "on_time") ?? 0} Zamanında";
    public string LateLabel => $"{Profile?.OpenTasks.Count(t => t.ScheduleState == "late") ?? 0} Gecikmiş";
    public string CompletedLabel => $"{Profile?.CompletedThisWeek.Count ?? 0} görev";
    public string PendingLabel => $"{Profile?.PendingApprovals.Count ?? 0}";
    public SupervisionTaskRow? CurrentTask => Profile?.OngoingTasks.FirstOrDefault() is { } task
        ? new SupervisionTaskRow(task, Local(task.DueDate ?? task.ChangedAt), false, false) : null;
    public IReadOnlyList<SupervisionTaskRow> OpenTasks => Rows(Profile?.OpenTasks);
    public IReadOnlyList<SupervisionTaskRow> CompletedTasks => Rows(Profile?.CompletedThisWeek, completed: true);
    public IReadOnlyList<SupervisionTaskRow> PendingTasks => Rows(Profile?.PendingApprovals, approval: true);
    private IReadOnlyList<SupervisionTaskRow> Rows(List<SupervisionTask>? tasks, bool completed = false, bool approval = false) =>
        tasks?.Select(t => new SupervisionTaskRow(t, Local(t.DueDate ?? t.ChangedAt), completed, approval)).ToList() ?? [];
    /// <summary>
    /// Requires a loaded Profile; an id unknown to the system makes FindSystemTimeZoneById throw,
    /// which breaks any label using it.
    /// </summary>
    private DateTimeOffset Local(DateTimeOffset at) => TimeZoneInfo.ConvertTime(at, TimeZoneInfo.FindSystemTimeZoneById(Profile!.Timezone));
    /// <summary>
    /// Hours and leftover minutes from 3600 seconds up, else whole minutes: 5400 gives "1 sa 30
    /// dk", 59 gives "0 dk".
    /// </summary>
    public static string Duration(int seconds) => seconds >= 3600 ? $"{seconds / 3600} sa {(seconds % 3600) / 60} dk" : $"{seconds / 60} dk";
    public Task OpenAsync(DirectoryUserViewModel person) => OpenScopedAsync(person, null);
    public async Task OpenScopedAsync(DirectoryUserViewModel person, string? projectId)
    {
        // Close cancels any earlier load and clears the previous person before the new one is
        // assigned.
        Close();
        _projectId = projectId;
        Person = person;
        IsVisible = true;
        await RefreshAsync();
    }
    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Cancelling first, then publishing the new source as current, lets a late-finishing older
        // load see it was superseded.
        _request?.Cancel();
        using var request = new CancellationTokenSource();
        _request = request;
        Profile = null;
        ErrorMessage = null;
        IsLoading = true;
        try
        {
            var department = _services.DepartmentContext.ActiveDepartmentId;
            if (Person is null || department is null) throw new InvalidOperationException("Önce bir departman seçin.");
            var profile = await _services.ApiClient.GetSupervisionProfileAsync(Person.UserId, department, request.Token, _projectId);
            // A superseded or closed load drops its result so a stale profile cannot overwrite a
            // newer one.
            if (request.IsCancellationRequested) return;
            Profile = profile;
            Person.SetPresence(profile.Presence);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!request.IsCancellationRequested) ErrorMessage = "Profil yüklenemedi: " + ex.Message;
        }
        finally
        {
            // If a newer refresh has replaced _request, its own IsLoading must stay true; Close
            // has already reset both fields.
            if (ReferenceEquals(_request, request)) { _request = null; IsLoading = false; }
        }
    }
    [RelayCommand]
    private void Close()
    {
        _request?.Cancel();
        _request = null;
        IsVisible = false;
        IsLoading = false;
        Profile = null;
        Person = null;
        ErrorMessage = null;
    }

    /// <summary>
    /// The computed properties have no backing fields, so the generator cannot notify them; each is
    /// raised here when Profile is replaced.
    /// </summary>
    partial void OnProfileChanged(SupervisionProfile? value)
    {
        foreach (var property in new[]
        {
            nameof(CanViewActivity), nameof(ActivityHours), nameof(HasProfile), nameof(ActiveTime), nameof(BreakTime), nameof(FirstActivity), nameof(UpdatedLabel), nameof(LeaveLabel),
            nameof(CurrentTaskTitle), nameof(CurrentTaskDetail), nameof(CurrentTaskNote), nameof(AheadLabel), nameof(OnTimeLabel), nameof(LateLabel),
            nameof(CompletedLabel), nameof(PendingLabel), nameof(CurrentTask), nameof(OpenTasks),
            nameof(CompletedTasks), nameof(PendingTasks)
        }) OnPropertyChanged(property);
    }
}
/// <summary>
/// Display wrapper for one task; completed and approval flags choose which of the two detail and
/// state formats the row uses.
/// </summary>
public sealed class SupervisionTaskRow(SupervisionTask task, DateTimeOffset date, bool completed, bool approval)
{
    public string Title => task.Title;
    public bool IsCompleted => completed;
    public bool IsApproval => approval;
    public bool HasLeadingIcon => completed || approval;
    /// <summary>
    /// Approval rows lead with the approval state, other rows with the project name followed by the
    /// board status label.
    /// </summary>
    public string Detail => approval ? State + " · " + task.ProjectName : task.ProjectName + " · " + task.StatusLabel;
    public string Tone => task.ScheduleState switch { "ahead" => "success", "late" => "danger", "on_time" => "info", _ => "neutral" };
    public MaterialIconKind Icon => task.ScheduleState switch { "ahead" => MaterialIconKind.Check, "late" => MaterialIconKind.ExclamationThick, _ => MaterialIconKind.ProgressCheck };
    /// <summary>
    /// Completed rows format the supplied timezone-converted date with time; other rows format the
    /// task's own DueDate as day and month only, or "Tarih yok" when it is missing.
    /// </summary>
    public string DateLabel => completed ? date.ToString("dd MMM HH:mm", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))
        : task.DueDate?.ToString("dd MMM", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) is string d ? d : "Tarih yok";
    /// <summary>
    /// Approval rows describe the approval stage; other rows translate the schedule state,
    /// defaulting to "Tarihsiz".
    /// </summary>
    public string State => approval ? task.ApprovalStatus switch { "pending_director" => "Yönetmen onayı", "pending_supervisor" => "Supervisor onayı", _ => "Onay bekliyor" }
        : task.ScheduleState switch { "ahead" => "Önde", "late" => "Gecikmiş", "on_time" => "Zamanında", _ => "Tarihsiz" };
    public bool IsLate => !approval && task.ScheduleState == "late";
}
public sealed class ProfileActivityHour(int hour, int seconds)
{
    /// <summary>
    /// No activity gives a faint 0.12; otherwise opacity grows linearly from 0.35 and caps at a
    /// full hour, so 1800 seconds gives 0.675 and 3600 or more gives 1.0.
    /// </summary>
    public double Opacity => seconds == 0 ? 0.12 : 0.35 + 0.65 * Math.Min(1.0, seconds / 3600.0);
    public string Label => $"{hour:00}:00 · {seconds/60} dk kayıtlı aktivite";
}
public partial class SyncSetupOverlayViewModel : ViewModelBase
{
    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private string? _folderName;

    /// <summary>
    /// Computed from FolderName, so its change notification is raised manually wherever FolderName
    /// is set.
    /// </summary>
    public bool HasFolderContext => !string.IsNullOrWhiteSpace(FolderName);
    public string StatusMessage =>
        "Backend sync-manifest/changes APIs are ready, but the native .NET sync engine is plan.md Faz 6 and not implemented yet — no remote folder will be modified from this dialog.";

    public void Open(string? folderName = null)
    {
        FolderName = folderName;
        IsVisible = true;
        OnPropertyChanged(nameof(HasFolderContext));
    }

    [RelayCommand]
    private void Close()
    {
        IsVisible = false;
        FolderName = null;
        OnPropertyChanged(nameof(HasFolderContext));
    }

    /// <summary>
    /// Keeps HasFolderContext in step with FolderName when it changes through the generated
    /// property.
    /// </summary>
    partial void OnFolderNameChanged(string? value) => OnPropertyChanged(nameof(HasFolderContext));
}
