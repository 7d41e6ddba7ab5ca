/*
 * Holds the dashboard's bindable state: counts of new assignments, unread messages and tasks due
 * today, an error message, a subtitle and a task calendar, plus commands to refresh, mark all
 * read, open the planner or chat, and filter tasks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.Core.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class DashboardViewModel
{
    private string _overviewSubtitle = "Oggi, stato operativo, prossimi eventi e tasks in scadenza";
    public string OverviewSubtitle
    {
        get => _overviewSubtitle;
        private set => SetProperty(ref _overviewSubtitle, value);
    }
    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand MarkAllReadCommand { get; }
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private int _newAssignmentsCount;
    public IRelayCommand OpenPlannerCommand { get; }
    [ObservableProperty] private int _unreadMessagesCount;
    public IRelayCommand OpenChatCommand { get; }
    /// <summary>
    /// Only this class can change it, and SetProperty raises PropertyChanged only on a real change.
    /// </summary>
    private int _dueTodayCount;
    public int DueTodayCount
    {
        get => _dueTodayCount;
        private set => SetProperty(ref _dueTodayCount, value);
    }
    public IRelayCommand<string> SetTaskFilterCommand { get; }
    /// <summary>
    /// null! only silences the nullability warning. The field stays null until it is assigned.
    /// </summary>
    [ObservableProperty] private TaskCalendarViewModel _taskCalendar = null!;
}
