/*
 * Part of the manager dashboard view model: it holds the bindable dashboard state (project
 * choices, loading and error flags, four counters, and the attention, approval and schedule row
 * lists) and defines the plain row classes those lists display. The overdue, stalled and
 * unassigned alert properties are computed on each read from the session's active ActiveNdl, and a
 * change to RiskCount re-announces all of them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.UI.Services;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace VelteLin.UI.ViewModels.Pages
{
    public partial class ManagerDashboardViewModel
    {
        public string DateLabel { get; private set; }

        public ObservableCollection<ManagerProjectOption> Projects { get; } = new();

        [ObservableProperty]
        private ManagerProjectOption _selectedProject;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string _errorMessage;

        [ObservableProperty]
        private int _dueTodayCount;

        [ObservableProperty]
        private int _completedCount;

        [ObservableProperty]
        private int _riskCount;

        [ObservableProperty]
        private int _approvalCount;

        /// <summary>
        /// Priority is overdue, then unassigned, then stalled; when no flag is set the stalled
        /// title is still returned.
        /// </summary>
        public string AttentionTitle => IsOverdue ? Localize(nameof(Resources.Strings.ManagerAlertOverdue))
                                      : IsUnassigned ? Localize(nameof(Resources.Strings.ManagerAlertUnassigned))
                                      : Localize(nameof(Resources.Strings.ManagerAlertsStalled));

        /// <summary>
        /// Comparing with true turns a missing ActiveNdl into false instead of null.
        /// </summary>
        public bool IsOverdue => Session.ActiveNdl?.IsProjectOverdue == true;

        /// <summary>
        /// A missing ActiveNdl or project name shows as "-" in the formatted label.
        /// </summary>
        public string OverdueLabel => Localize(nameof(Resources.Strings.ManagerOverdueProjectFormat),
            Session.ActiveNdl?.ProjectName ?? "-");

        public bool IsStalled => Session.ActiveNdl?.IsProjectStalled == true;

        public string StalledLabel => Localize(nameof(Resources.Strings.ManagerStalledProjectFormat),
            Session.ActiveNdl?.ProjectName ?? "-");

        public bool IsUnassigned => Session.ActiveNdl?.IsProjectUnassigned == true;

        public string UnassignedLabel => Localize(nameof(Resources.Strings.ManagerUnassignedProjectFormat),
            Session.ActiveNdl?.ProjectName ?? "-");

        public ObservableCollection<ManagerActionRow> Attention { get; } = new();

        public ObservableCollection<ManagerActionRow> Approvals { get; } = new();

        public ObservableCollection<ManagerScheduleRow> Schedule { get; } = new();

        /// <summary>
        /// The alert properties have no backing fields, so bindings reread them only from here; the
        /// generated setter calls this only when RiskCount gets a different value, so setting the
        /// same count refreshes nothing.
        /// </summary>
        partial void OnRiskCountChanged(int value)
        {
            OnPropertyChanged(nameof(IsUnassigned));
            OnPropertyChanged(nameof(IsOverdue));
            OnPropertyChanged(nameof(IsStalled));
            OnPropertyChanged(nameof(OverdueLabel));
            OnPropertyChanged(nameof(StalledLabel));
            OnPropertyChanged(nameof(UnassignedLabel));
            OnPropertyChanged(nameof(AttentionTitle));
        }
    }

    public sealed class ManagerProjectOption
    {
        public string Name { get; set; }
    }

    public sealed class ManagerActionRow
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Badge { get; set; }
        public string ActionText { get; set; }
        public DirectoryUserViewModel User { get; set; }
        public ICommand Command { get; set; }
        public bool IsDanger { get; set; }
        public bool IsWarning { get; set; }
        public bool IsSuccess { get; set; }
    }

    public sealed class ManagerScheduleRow
    {
        public ICommand Command { get; init; }
        public string Title { get; init; }
        public string Label { get; init; }
        public bool IsLate { get; init; }
        public int Days { get; init; }
        /// <summary>
        /// Unlike the init-only members, Maximum can still be assigned after the row is built.
        /// </summary>
        public int Maximum { get; set; }
        public string Detail { get; init; }
    }
}
