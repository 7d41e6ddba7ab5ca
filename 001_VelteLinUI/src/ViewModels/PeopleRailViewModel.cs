/*
 * Mirrors the shared user directory into an online list and an offline list, both narrowed by the
 * search text. The initial load, changes to the directory's collection, a listed person's IsOnline
 * change and a search text change all lead to Rebuild. Rebuild clears and refills both lists and
 * re-raises the count-based properties. DisposeSidebarPeople detaches these handlers; without it,
 * the shared directory's events keep calling into this instance.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.UI.Modules;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels;

/// <summary>
/// The right-hand people rail: the department's users from the shared directory, online ones
/// first, filtered by the search box; a click opens a DM with the person.
/// </summary>
public sealed partial class PeopleRailViewModel : ViewModelBase
{
    private readonly IShellHost _host;
    private readonly UserDirectory _directory;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRailCollapsed), nameof(RailWidth), nameof(RailToggleToolTip))]
    private bool _isRailExpanded = true;

    [ObservableProperty]
    private string _peopleSearchText = string.Empty;

    public PeopleRailViewModel(IShellHost host)
    {
        _host = host;
        // Shared, so this view model subscribes to events of an object that outlives it.
        _directory = UserDirectory.Shared(host.Services);
        _directory.Users.CollectionChanged += OnUsersChanged;
        // Not awaited; the lists stay empty until the directory has loaded.
        _ = LoadAsync();
    }

    public bool IsRailCollapsed => !IsRailExpanded;
    /// <summary>
    /// The width is 260 when expanded and 72 when collapsed.
    /// </summary>
    public double RailWidth => IsRailExpanded ? 260 : 72;
    public string RailToggleToolTip => IsRailExpanded ? "Collapse" : "Expand";
    /// <summary>
    /// Read from the layout state on each access; nothing here raises a change for it.
    /// </summary>
    public bool IsPeopleRailVisible => !_host.Services.GetLayoutState().IsCompact;

    public ObservableCollection<DirectoryUserViewModel> OnlinePeople { get; } = [];
    public ObservableCollection<DirectoryUserViewModel> OfflinePeople { get; } = [];
    public bool HasOnlinePeople => OnlinePeople.Count > 0;
    public bool HasOfflinePeople => OfflinePeople.Count > 0;
    public string OnlineHeaderText => $"Online — {OnlinePeople.Count}";
    public string OfflineHeaderText => $"Offline — {OfflinePeople.Count}";

    /// <summary>Releases the directory hooks when the module detaches.</summary>
    public void DisposeSidebarPeople()
    {
        _directory.Users.CollectionChanged -= OnUsersChanged;
        // Unhooks every directory user, since an earlier search may have hooked people who are now
        // filtered out.
        foreach (var person in _directory.Users)
            person.PropertyChanged -= OnPersonChanged;
    }

    [RelayCommand]
    private void ToggleRail() => IsRailExpanded = !IsRailExpanded;

    [RelayCommand]
    private void OpenChat() => _host.Dispatch(ShellIntents.PageOpen, "chat");

    [RelayCommand]
    private void InviteTeammates() => _host.Dispatch(ShellIntents.AdminOpen, Pages.AdminSection.Users);

    [RelayCommand]
    private void SelectPerson(DirectoryUserViewModel? person)
    {
        // A person who cannot be messaged, or a null argument, is ignored.
        if (person?.CanSendDirectMessage == true)
            _host.Dispatch(ShellIntents.DmOpen, person.UserId);
    }

    partial void OnPeopleSearchTextChanged(string value) => Rebuild();

    private async Task LoadAsync()
    {
        await _directory.EnsureLoadedAsync();
        Rebuild();
    }

    private void OnUsersChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Rebuild();

    private void OnPersonChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DirectoryUserViewModel.IsOnline))
            Rebuild();
    }

    private void Rebuild()
    {
        OnlinePeople.Clear();
        OfflinePeople.Clear();
        // int.MaxValue as the limit keeps every match.
        foreach (var person in _directory.Search(PeopleSearchText, int.MaxValue))
        {
            // Removing before adding means a person seen by several rebuilds is hooked only once.
            person.PropertyChanged -= OnPersonChanged;
            person.PropertyChanged += OnPersonChanged;
            (person.IsOnline ? OnlinePeople : OfflinePeople).Add(person);
        }
        // The collections changed in place, so the derived counts and headers must be re-raised
        // explicitly.
        OnPropertyChanged(nameof(HasOnlinePeople));
        OnPropertyChanged(nameof(HasOfflinePeople));
        OnPropertyChanged(nameof(OnlineHeaderText));
        OnPropertyChanged(nameof(OfflineHeaderText));
    }
}
