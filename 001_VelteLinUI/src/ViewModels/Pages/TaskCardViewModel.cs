/*
 * Shows one ProjectTask as a bindable card. Apply copies the task into observable properties for
 * labels, dates, colours and the assignee, and many read-only properties work out weight, alert,
 * timestamp and done-approval display from the stored Task. Those read-only properties are plain
 * getters with no automatic notification. Apply, ApplyColorToken, NotifyApprovalUi and the
 * toolkit's On...Changed hooks therefore raise their change events by hand whenever an input they
 * read changes. ConfigureApproval supplies the done column id and the viewer's approval rights,
 * RefreshThemeColors re-resolves brushes after a theme switch, and PulseSpotlight highlights the
 * border for a short time.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Components;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskCardViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _hasAssignee;

    /// <summary>
    /// Treats a whitespace-only summary as no dependencies; the attribute on DependencySummary
    /// raises the change event for this getter.
    /// </summary>
    public bool HasDependencies => !string.IsNullOrWhiteSpace(DependencySummary);

    [ObservableProperty]
    private UserAvatarGroupViewModel _notificationRecipients = new(Array.Empty<DirectoryUserViewModel>());

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDependencies))]
    private string _dependencySummary = string.Empty;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _assigneeName = string.Empty;

    [ObservableProperty]
    private string _assigneeLabel = "Atanan yok";

    [ObservableProperty]
    private string _deadlineLabel = "Deadline yok";

    [ObservableProperty]
    private string _sectionLabel = "Bölüm yok";

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private string _priority = string.Empty;

    [ObservableProperty]
    private string _statusLabel = "TODO";

    [ObservableProperty]
    private string _priorityLabel = string.Empty;

    [ObservableProperty]
    private IBrush _statusAccentBrush = Brushes.Gray;

    [ObservableProperty]
    private bool _hasDeadline;

    /// <summary>
    /// A plain field, not observable, so changing it raises nothing by itself; ConfigureApproval
    /// calls NotifyApprovalUi afterwards so the done-state getters that compare Task.Status against
    /// it are re-read.
    /// </summary>
    private string _doneColumnId = "done";

    [ObservableProperty]
    private bool _canApproveSupervisor;

    [ObservableProperty]
    private bool _canApproveDirector;

    [ObservableProperty]
    private bool _canRevertDoneApproval;

    [ObservableProperty]
    private bool _isSpotlight;

    [ObservableProperty]
    private IBrush _cardBackground = Brushes.Transparent;

    [ObservableProperty]
    private IBrush _cardBorderBrush = Brushes.Transparent;

    [ObservableProperty]
    private IBrush _badgeForeground = Brushes.Black;

    /// <summary>
    /// IsDependencyBlocked uses IsNullOrEmpty, so a whitespace-only reason still counts as blocked,
    /// unlike HasDependencies.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDependencyBlocked))]
    private string _dependencyBlockedReason = string.Empty;

    [ObservableProperty]
    private IBrush _listRowBackground = Brushes.Transparent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSubtasks))]
    [NotifyPropertyChangedFor(nameof(SubtaskTooltip))]
    private string _subtaskProgressLabel = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSubtaskBlocked))]
    [NotifyPropertyChangedFor(nameof(SubtaskTooltip))]
    private string _subtaskBlockedReason = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSubtask))]
    private string _parentTaskLabel = string.Empty;

    [ObservableProperty]
    private bool _canOpenParentTask;

    public TaskCardViewModel(ProjectTask task, string? sectionName = null, string? color = null)
    {
        // Assigned here directly because the constructor's nullable analysis cannot see the
        // assignment inside Apply.
        Task = task;
        // Passing an empty string rather than null makes Apply set SectionLabel to "Bölüm yok" on
        // first build; later Apply calls with null keep the current section.
        Apply(task, sectionName ?? string.Empty, color);
    }

    public ProjectTask Task { get; private set; }

    public string? ColorKey { get; private set; }

    /// <summary>
    /// The "0.##" format keeps at most two decimals, so a weight of 33.333 shows as "33.33/100" and
    /// 40 shows as "40/100".
    /// </summary>
    public string WeightLabel =>
        Task.Weight is { } weight ? $"{weight:0.##}/100" : "Ağırlık —";

    public string WeightDescription =>
        Task.DurationDays is { } days
            ? $"{days} takvim günü · Projedeki süre payı {WeightLabel}. Başlangıç ve deadline dahil."
            : "Ağırlık için başlangıç ve deadline girin.";

    /// <summary>
    /// Picks a brush by threshold, checked from the top: 30 gets the first colour, 12.5 the second,
    /// and 9.99 the last. A null weight gets gray.
    /// </summary>
    public IBrush WeightBrush =>
        Task.Weight is { } w
            ? w >= 25 ? Brush.Parse("#C084FC")
            : w >= 10 ? Brush.Parse("#38BDF8")
            : Brush.Parse("#34D399")
            : Brushes.Gray;

    /// <summary>
    /// Selection and spotlight override the section border. OnIsSelectedChanged,
    /// OnIsSpotlightChanged and ApplyColorToken raise the change event for this getter.
    /// </summary>
    public IBrush DisplayBorderBrush =>
        IsSelected || IsSpotlight
            ? ThemeBrush("App.Accent", Avalonia.Media.Color.Parse("#3B49DF"))
            : CardBorderBrush;

    public Avalonia.Thickness DisplayBorderThickness =>
        new(IsSelected || IsSpotlight ? 2 : 1);

    /// <summary>
    /// Indexing [0] is safe only while HasAssignee matches AssigneeName, as Apply keeps them:
    /// HasAssignee is true only for a non-blank trimmed name.
    /// </summary>
    public string AssigneeInitial =>
        HasAssignee ? char.ToUpperInvariant(AssigneeName.Trim()[0]).ToString() : "?";

    /// <summary>
    /// Matches substrings without regard to case, so "High" or "very_urgent" turns the alert on.
    /// "1" must match exactly, so "10" does not.
    /// </summary>
    public bool ShowAlert =>
        Priority.Contains("high", StringComparison.OrdinalIgnoreCase)
        || Priority.Contains("urgent", StringComparison.OrdinalIgnoreCase)
        || Priority.Equals("1", StringComparison.Ordinal);

    /// <summary>
    /// Uses the configurable done column id, not a fixed status, so a board whose done column has
    /// another id still shows the approval stages.
    /// </summary>
    public bool IsDonePendingSupervisor =>
        string.Equals(Task.Status, _doneColumnId, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Task.DoneApprovalStatus, "pending_supervisor", StringComparison.OrdinalIgnoreCase);

    public bool IsDonePendingDirector =>
        string.Equals(Task.Status, _doneColumnId, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Task.DoneApprovalStatus, "pending_director", StringComparison.OrdinalIgnoreCase);

    public bool IsDonePending => IsDonePendingSupervisor || IsDonePendingDirector;

    /// <summary>
    /// A rejection counts only after the task has moved to the literal "in_progress" status, which
    /// does not depend on _doneColumnId.
    /// </summary>
    public bool IsDoneRejected =>
        string.Equals(Task.DoneApprovalStatus, "rejected", StringComparison.OrdinalIgnoreCase)
        && string.Equals(Task.Status, "in_progress", StringComparison.OrdinalIgnoreCase);

    public bool IsDoneLocked =>
        string.Equals(Task.Status, _doneColumnId, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Task.DoneApprovalStatus, "approved", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The rejected, pending and locked states each need a different DoneApprovalStatus value, so
    /// at most one is true and the order of the label and brush chains below never decides the
    /// result.
    /// </summary>
    public bool ShowApprovalBadge => IsDonePending || IsDoneRejected || IsDoneLocked;

    /// <summary>
    /// A button appears only when the current stage matches a right the viewer holds. A
    /// director-only user sees none while the supervisor stage is pending.
    /// </summary>
    public bool ShowApproveButtons =>
        (IsDonePendingSupervisor && CanApproveSupervisor)
        || (IsDonePendingDirector && CanApproveDirector);

    public bool ShowRevertButton => IsDoneLocked && CanRevertDoneApproval;

    public string ApprovalBadgeLabel =>
        IsDonePendingSupervisor ? "1/2 · Supervisor bekleniyor"
        : IsDonePendingDirector ? "2/2 · Yönetmen bekleniyor"
        : IsDoneRejected ? "Reddedildi"
        : IsDoneLocked ? "Onaylandı"
        : string.Empty;

    public string ApprovalInfoTitle =>
        IsDonePendingSupervisor ? "Done onayı — Supervisor aşaması"
        : IsDonePendingDirector ? "Done onayı — Yönetmen aşaması"
        : IsDoneRejected ? "Done onayı reddedildi"
        : IsDoneLocked ? "Done onayı tamamlandı"
        : string.Empty;

    public string ApprovalInfoMessage =>
        IsDonePendingSupervisor
            ? CanApproveSupervisor
                ? "Aşama 1/2. Supervisor onayı bekleniyor — bu aşamayı siz onaylayabilir veya reddedebilirsiniz."
                : "Aşama 1/2. Supervisor onayı bekleniyor. Onaylayabilecekler: Supervisor rolü, Admin veya proje sahibi."
            : IsDonePendingDirector
                ? CanApproveDirector
                    ? "Aşama 2/2. Yönetmen onayı bekleniyor — bu aşamayı siz onaylayabilir veya reddedebilirsiniz. Onaylanınca task kilitlenir."
                    : "Aşama 2/2. Yönetmen onayı bekleniyor. Onaylayabilecekler: Yönetmen rolü, Admin veya proje sahibi. Onaylanınca task kilitlenir."
                : IsDoneRejected
                    ? "Done onayı reddedildi; task in progress’e alındı. Yeniden done’a taşınırsa onay süreci baştan başlar."
                    : IsDoneLocked
                        ? CanRevertDoneApproval
                            ? "Her iki aşama onaylandı. Task kilitli — gerekirse onayı geri alabilirsiniz."
                            : "Her iki aşama onaylandı. Task kilitli. Geri almak için Yönetmen, Admin veya proje sahibi yetkisi gerekir."
                        : string.Empty;

    public string ApproveButtonLabel =>
        IsDonePendingSupervisor ? "Supervisor onayla"
        : IsDonePendingDirector ? "Yönetmen onayla"
        : "Onayla";

    public string ApproveButtonTip =>
        IsDonePendingSupervisor ? "Supervisor aşamasını onayla (sonra Yönetmen onayı gerekir)"
        : IsDonePendingDirector ? "Yönetmen aşamasını onayla (task kilitlenir)"
        : "Onayla";

    public string CreatedAtLabel => FormatDateTimeLabel(Task.CreatedAt);

    /// <summary>
    /// A blank StatusChangedAt falls back to CreatedAt, so a task that never changed status shows
    /// its creation time here.
    /// </summary>
    public string StatusChangedAtLabel =>
        FormatDateTimeLabel(
            string.IsNullOrWhiteSpace(Task.StatusChangedAt) ? Task.CreatedAt : Task.StatusChangedAt);

    public string CreatedAtDisplay =>
        string.IsNullOrWhiteSpace(CreatedAtLabel) ? string.Empty : "Oluşturuldu: " + CreatedAtLabel;

    public string StatusChangedAtDisplay =>
        string.IsNullOrWhiteSpace(StatusChangedAtLabel) ? string.Empty : "Durum değişti: " + StatusChangedAtLabel;

    /// <summary>
    /// An unparsable string gives an empty label, so timestamps are hidden only when neither date
    /// parses.
    /// </summary>
    public bool ShowTimestamps =>
        !string.IsNullOrWhiteSpace(CreatedAtLabel) || !string.IsNullOrWhiteSpace(StatusChangedAtLabel);

    public IBrush ApprovalBadgeForeground =>
        IsDonePending
            ? ThemeBrush("App.DonePendingFg", Avalonia.Media.Color.Parse("#FDE68A"))
            : IsDoneRejected
                ? ThemeBrush("App.DoneRejectedFg", Avalonia.Media.Color.Parse("#FECACA"))
                : IsDoneLocked
                    ? ThemeBrush("App.DoneLockedFg", Avalonia.Media.Color.Parse("#94A3B8"))
                    : Brushes.Transparent;

    public IBrush ApprovalBadgeBackground =>
        IsDonePending
            ? ThemeBrush("App.DonePendingBg", Avalonia.Media.Color.Parse("#422006"))
            : IsDoneRejected
                ? ThemeBrush("App.DoneRejectedBg", Avalonia.Media.Color.Parse("#450A0A"))
                : IsDoneLocked
                    ? ThemeBrush("App.DoneLockedBg", Avalonia.Media.Color.Parse("#1E293B"))
                    : Brushes.Transparent;

    /// <summary>
    /// Fire-and-forget: the returned task is discarded and the flag is cleared later on the async
    /// continuation. Each pulse starts its own delay, so a pulse made while another is running ends
    /// when the earlier delay finishes.
    /// </summary>
    public void PulseSpotlight()
    {
        IsSpotlight = true;
        _ = ClearSpotlightAsync();
    }

    private async Task ClearSpotlightAsync()
    {
        try
        {
            // Fully qualified because inside this class the bare name Task binds to the
            // ProjectTask property in an expression.
            await System.Threading.Tasks.Task.Delay(900);
        }
        catch
        {
            // ignore
        }

        // Runs even if the delay throws, so the spotlight is never left on.
        IsSpotlight = false;
    }

    /// <summary>
    /// Safe to call again on an existing card to refresh it in place. Each step overwrites the
    /// previous values, and the notifications at the end cover every getter that reads Task or the
    /// fields set here.
    /// </summary>
    public void Apply(ProjectTask task, string? sectionName = null, string? color = null)
    {
        Task = task;
        Title = task.Title;

        var assignee = task.AssigneeName?.Trim();
        HasAssignee = !string.IsNullOrWhiteSpace(assignee);
        // Keeps two fallbacks: AssigneeName becomes "Unassigned" while AssigneeLabel becomes
        // "Atanan yok". AssigneeInitial reads HasAssignee first, so it shows "?" rather than "U".
        AssigneeName = HasAssignee ? assignee! : "Unassigned";
        AssigneeLabel = HasAssignee ? assignee! : "Atanan yok";

        DeadlineLabel = FormatDeadlineLabel(task.StartDate, task.DueDate);
        OnPropertyChanged(nameof(WeightLabel));
        OnPropertyChanged(nameof(WeightDescription));
        OnPropertyChanged(nameof(WeightBrush));
        // Must stay in step with the fallback text in FormatDeadlineLabel; if the two strings
        // differ, HasDeadline would be true for tasks with no dates.
        HasDeadline = !string.Equals(DeadlineLabel, "Deadline yok", StringComparison.Ordinal);

        if (sectionName is not null)
        {
            SectionLabel = string.IsNullOrWhiteSpace(sectionName) ? "Bölüm yok" : sectionName.Trim();
        }

        Status = task.Status;
        Priority = task.Priority ?? "";

        // A non-blank colour argument overrides the task's own colour. ColorKey is stored so
        // RefreshThemeColors can re-resolve it later without the argument.
        var localStatus = !string.IsNullOrWhiteSpace(color) ? color : task.Color;
        ColorKey = localStatus;
        ApplyColorToken();

        OnPropertyChanged(nameof(AssigneeInitial));
        OnPropertyChanged(nameof(ShowAlert));
        OnPropertyChanged(nameof(DisplayBorderBrush));
        OnPropertyChanged(nameof(DisplayBorderThickness));
        OnPropertyChanged(nameof(CreatedAtLabel));
        OnPropertyChanged(nameof(StatusChangedAtLabel));
        OnPropertyChanged(nameof(CreatedAtDisplay));
        OnPropertyChanged(nameof(StatusChangedAtDisplay));
        OnPropertyChanged(nameof(ShowTimestamps));
        NotifyApprovalUi();
    }

    /// <summary>
    /// After a theme switch, re-resolves the section palette and re-raises the approval brushes so
    /// bindings query ThemeBrush again for the new variant.
    /// </summary>
    public void RefreshThemeColors()
    {
        ApplyColorToken();
        NotifyApprovalUi();
    }

    private void ApplyColorToken()
    {
        var token = SectionColorPalette.Resolve(ColorKey);
        CardBackground = token.SoftBackground;
        CardBorderBrush = token.Border;
        BadgeForeground = token.Chip;
        // The generated CardBorderBrush setter does not notify DisplayBorderBrush, so that is
        // raised here for cards that are not selected.
        OnPropertyChanged(nameof(DisplayBorderBrush));
    }

    /// <summary>
    /// A null or blank id falls back to "done". The three permission setters each run
    /// NotifyApprovalUi through their change hooks when the value differs, and the final call
    /// covers a change that touched only the column id.
    /// </summary>
    public void ConfigureApproval(string? doneColumnId, bool canApproveSupervisor, bool canApproveDirector, bool canRevertDoneApproval)
    {
        _doneColumnId = string.IsNullOrWhiteSpace(doneColumnId) ? "done" : doneColumnId;
        CanApproveSupervisor = canApproveSupervisor;
        CanApproveDirector = canApproveDirector;
        CanRevertDoneApproval = canRevertDoneApproval;
        NotifyApprovalUi();
    }

    /// <summary>
    /// Lists every getter that reads Task.Status, DoneApprovalStatus, _doneColumnId or the approval
    /// flags; a new getter of that kind must be added here or its binding goes stale.
    /// </summary>
    private void NotifyApprovalUi()
    {
        OnPropertyChanged(nameof(IsDonePendingSupervisor));
        OnPropertyChanged(nameof(IsDonePendingDirector));
        OnPropertyChanged(nameof(IsDonePending));
        OnPropertyChanged(nameof(IsDoneRejected));
        OnPropertyChanged(nameof(IsDoneLocked));
        OnPropertyChanged(nameof(ShowApprovalBadge));
        OnPropertyChanged(nameof(ShowApproveButtons));
        OnPropertyChanged(nameof(ShowRevertButton));
        OnPropertyChanged(nameof(ApprovalBadgeLabel));
        OnPropertyChanged(nameof(ApprovalInfoTitle));
        OnPropertyChanged(nameof(ApprovalInfoMessage));
        OnPropertyChanged(nameof(ApproveButtonLabel));
        OnPropertyChanged(nameof(ApproveButtonTip));
        OnPropertyChanged(nameof(ApprovalBadgeForeground));
        OnPropertyChanged(nameof(ApprovalBadgeBackground));
    }

    /// <summary>
    /// Looks the key up for the application's current theme variant and falls back to a new solid
    /// brush of the given colour when there is no application, no resource, or the resource is not
    /// a brush.
    /// </summary>
    private static IBrush ThemeBrush(string key, Avalonia.Media.Color fallback)
    {
        var app = Avalonia.Application.Current;
        if (app is not null && app.TryGetResource(key, app.ActualThemeVariant, out var value) && value is IBrush brush)
        {
            return brush;
        }

        return new Avalonia.Media.SolidColorBrush(fallback);
    }

    /// <summary>
    /// Both dates are compared after formatting to "dd MMM", so equal day and month collapse to one
    /// date; otherwise it shows "03 Mar – 10 Mar". With only one date it shows that date, and with
    /// none it shows "Deadline yok". Month names follow the current culture.
    /// </summary>
    private static string FormatDeadlineLabel(string? startDate, string? dueDate)
    {
        var start = FormatShortDate(startDate);
        var due = FormatShortDate(dueDate);
        if (start is not null && due is not null)
        {
            return start == due ? due : $"{start} – {due}";
        }

        return due ?? start ?? "Deadline yok";
    }

    private static string? FormatShortDate(string? value)
    {
        if (!DateTime.TryParse(value, out var parsed))
        {
            return null;
        }

        // Values without a zone are shown as parsed; UTC or local-kind values are converted to
        // local time first.
        return (parsed.Kind == DateTimeKind.Unspecified ? parsed : parsed.ToLocalTime()).ToString("dd MMM");
    }

    private static string FormatDateTimeLabel(string? value)
    {
        if (!DateTime.TryParse(value, out var parsed))
        {
            return string.Empty;
        }

        // Unlike FormatShortDate, it converts every parsed value. DateTime.ToLocalTime treats an
        // Unspecified kind as UTC, so a time without a zone is shifted by the local offset.
        return parsed.ToLocalTime().ToString("dd MMM yyyy HH:mm");
    }

    public bool IsDependencyBlocked => !string.IsNullOrEmpty(DependencyBlockedReason);

    public bool HasSubtasks => !string.IsNullOrEmpty(SubtaskProgressLabel);

    public bool IsSubtaskBlocked => !string.IsNullOrEmpty(SubtaskBlockedReason);

    public bool IsSubtask => !string.IsNullOrEmpty(ParentTaskLabel);

    /// <summary>
    /// Returns the completion sentence whenever no blocked reason is set, whether or not
    /// HasSubtasks is true.
    /// </summary>
    public string SubtaskTooltip =>
        IsSubtaskBlocked
            ? SubtaskBlockedReason
            : "Tüm alt görevler tamamlandı ve onaylandı; ana görev tamamlanabilir.";

    partial void OnIsSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(DisplayBorderBrush));
        OnPropertyChanged(nameof(DisplayBorderThickness));
    }

    partial void OnCanApproveSupervisorChanged(bool value)
    {
        NotifyApprovalUi();
    }

    partial void OnCanApproveDirectorChanged(bool value)
    {
        NotifyApprovalUi();
    }

    partial void OnCanRevertDoneApprovalChanged(bool value)
    {
        NotifyApprovalUi();
    }

    partial void OnIsSpotlightChanged(bool value)
    {
        OnPropertyChanged(nameof(DisplayBorderBrush));
        OnPropertyChanged(nameof(DisplayBorderThickness));
    }
}
