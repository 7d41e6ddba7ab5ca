/*
 * Hosts the signed-in shell. The constructor registers the shell's own intent handlers and event
 * subscriptions, then StartAsync refreshes the department context, attaches modules, fills the
 * department rail and opens the dashboard. AttachModules runs again whenever the active department
 * changes, and while a module attaches it is recorded as the owner of the intents it registers so
 * Detach can drop them. Navigation goes through NavigateAsync, which sets the page, takes the
 * active nav id from the attached modules and records a reopen action in History. Intents are
 * plain strings matched against the handler list by Dispatch.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Modules;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Overlays;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.ViewModels;

/// <summary>
/// The signed-in workspace. It attaches the shell modules whose features the active department
/// has, builds the nav from their items, shows their pages and chrome, and routes the intents
/// they dispatch to each other.
/// </summary>
public partial class MainShellViewModel : ViewModelBase, IShellHost, IAsyncDisposable
{
    /// <summary>
    /// The full module catalogue is created once; _attached holds the ones currently live.
    /// </summary>
    private readonly IReadOnlyList<IShellModule> _modules = ShellModuleCatalog.CreateModules();
    private readonly List<IShellModule> _attached = [];
    /// <summary>
    /// Owner is null for handlers the shell registers itself, so Detach never removes those.
    /// </summary>
    private readonly List<(IShellModule? Owner, string Intent, Action<object?> Handler)> _intents = [];
    private readonly SessionTracker _sessionTracker;
    /// <summary>
    /// Set only while one module is attaching, so OnIntent can tag the handlers it registers with
    /// that module.
    /// </summary>
    private IShellModule? _attaching;
    /// <summary>
    /// Belongs to the newest toast; a new toast cancels the previous one.
    /// </summary>
    private CancellationTokenSource? _toastTimer;

    [ObservableProperty]
    private ViewModelBase? _currentPage;

    [ObservableProperty]
    private string? _activeNavId;

    [ObservableProperty]
    private bool _isCompactLayout;

    [ObservableProperty]
    private bool _isMoreOpen;

    [ObservableProperty]
    private string? _toastMessage;

    public MainShellViewModel(AppServices services)
    {
        Services = services;
        // Passes a refresh of the department context as the callback the settings view model
        // calls.
        DepartmentSettings = new DepartmentSettingsViewModel(services, () => services.DepartmentContext.RefreshAsync());
        // Arguments that are not strings are ignored.
        OnIntent(ShellIntents.PageOpen, arg => { if (arg is string navId) _ = OpenPageAsync(navId); });
        OnIntent(ShellIntents.SessionLogout, _ => _ = LogoutAsync());
        OnIntent(ShellIntents.ProfileChanged, _ => OnPropertyChanged(nameof(UserName)));
        OnIntent(ShellIntents.DepartmentSettingsOpen, arg => { if (arg is Department department) DepartmentSettings.Open(department); });
        services.DepartmentContext.ActiveDepartmentChanged += OnDepartmentChanged;
        services.DepartmentContext.DepartmentsChanged += OnDepartmentsChanged;
        services.UserEvents.NotificationReceived += OnNotificationReceived;
        services.OsNotifications.NotificationClicked += OnOsNotificationClicked;
        // The shared user directory's open actions are routed into this shell's intents and the
        // supervision profile.
        UserDirectory.Shared(services).OpenDirectMessage = id => Dispatch(ShellIntents.DmOpen, id);
        SupervisionProfile = new SupervisionProfileViewModel(services);
        UserDirectory.Shared(services).OpenSupervisionProfile = SupervisionProfile.OpenAsync;
        UserDirectory.Shared(services).OpenScopedSupervisionProfile = SupervisionProfile.OpenScopedAsync;
        _sessionTracker = new SessionTracker(services);
        _sessionTracker.Start();
        // Started without awaiting; StartAsync shows a failed department refresh as a toast
        // itself.
        _ = StartAsync();
    }

    public AppServices Services { get; }

    public DepartmentSettingsViewModel DepartmentSettings { get; }

    public SupervisionProfileViewModel SupervisionProfile { get; }

    public string UserName => Services.AuthService.CurrentUser?.DisplayName ?? string.Empty;

    public ObservableCollection<ShellNavItemViewModel> NavItems { get; } = [];

    public ObservableCollection<DepartmentRailItemViewModel> Departments { get; } = [];

    /// <summary>
    /// The rail shows only when the user has two or more departments.
    /// </summary>
    public bool HasDepartmentRail => Departments.Count > 1;

    public PageHistoryCollection History { get; } = [];

    /// <summary>Chrome of the attached modules by slot: a module's own view where it gives one,
    /// else its view model (shown through the ViewLocator).</summary>
    public ObservableCollection<object> NavListChrome { get; } = [];
    public ObservableCollection<object> LeftFillChrome { get; } = [];
    public ObservableCollection<object> RightRailChrome { get; } = [];
    public ObservableCollection<object> BottomDockChrome { get; } = [];
    public ObservableCollection<object> OverlayChrome { get; } = [];

    /// <summary>
    /// The reopen action navigates back to this same page instance.
    /// </summary>
    public Task NavigateAsync(ViewModelBase page) => NavigateAsync(page, () => NavigateAsync(page));

    public Task NavigateAsync(ViewModelBase page, Func<Task> reopen)
    {
        CurrentPage = page;
        IsMoreOpen = false;
        // The first attached module that claims the page gives the nav id; if none does, the
        // previous ActiveNavId is kept.
        ActiveNavId = _attached.Select(m => m.NavIdFor(page)).FirstOrDefault(id => id is not null) ?? ActiveNavId;
        foreach (var item in NavItems)
            item.SyncActive(ActiveNavId);
        // The history title is the nav item's label, or the page type's name when no label is
        // found.
        History.Remember(new PageHistoryItem(TitleOf(ActiveNavId) ?? page.GetType().Name, new AsyncRelayCommand(reopen)));
        return Task.CompletedTask;
    }

    public void Dispatch(string intent, object? argument = null)
    {
        // Runs over a copy so a handler may add or remove handlers without breaking the loop;
        // every handler registered for the intent runs, in registration order.
        foreach (var (_, name, handler) in _intents.ToList())
        {
            if (name == intent)
                handler(argument);
        }
    }

    public void OnIntent(string intent, Action<object?> handler) => _intents.Add((_attaching, intent, handler));

    public bool HasFeature(string featureKey) => Services.DepartmentContext.HasFeature(featureKey);

    public void ShowToast(string message)
    {
        ToastMessage = message;
        // Cancelling the old timer keeps it from clearing a newer message early.
        _toastTimer?.Cancel();
        var timer = _toastTimer = new CancellationTokenSource();
        // A toast at 0 s and another at 2 s: the first timer is cancelled and the message clears
        // at 6 s. The continuation runs only if the delay finished uncancelled and posts the clear
        // to the UI thread.
        _ = Task.Delay(TimeSpan.FromSeconds(4), timer.Token).ContinueWith(
            _ => Dispatcher.UIThread.Post(() => ToastMessage = null),
            timer.Token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }

    /// <summary>Opens the page of a nav id through the module that owns it.</summary>
    public async Task OpenPageAsync(string navId)
    {
        // The first attached module that builds a page for the id wins; an unknown id changes
        // nothing.
        foreach (var module in _attached)
        {
            if (module.CreatePage(navId) is { } page)
            {
                await NavigateAsync(page, () => OpenPageAsync(navId));
                return;
            }
        }
    }

    public void UpdateLayoutWidth(double width)
    {
        // Below tablet width the nav folds into the "More" panel.
        IsCompactLayout = width > 0 && width < LayoutState.TabletMaxWidth;
        // Leaving compact layout also closes the More panel.
        if (!IsCompactLayout)
            IsMoreOpen = false;
    }

    public void RequestSearch() => Dispatch(ShellIntents.SearchOpen);

    [RelayCommand]
    private void ToggleMore() => IsMoreOpen = !IsMoreOpen;

    [RelayCommand]
    private void CloseMore() => IsMoreOpen = false;

    [RelayCommand]
    private Task SelectDepartmentAsync(string departmentId) => Services.DepartmentContext.SelectAsync(departmentId);

    [RelayCommand]
    private void Search() => RequestSearch();

    public async ValueTask DisposeAsync()
    {
        Services.DepartmentContext.ActiveDepartmentChanged -= OnDepartmentChanged;
        Services.DepartmentContext.DepartmentsChanged -= OnDepartmentsChanged;
        Services.UserEvents.NotificationReceived -= OnNotificationReceived;
        Services.OsNotifications.NotificationClicked -= OnOsNotificationClicked;
        // Iterates a copy because Detach removes from _attached.
        foreach (var module in _attached.ToList())
            Detach(module);
        await _sessionTracker.DisposeAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            // A failed refresh does not stop startup; modules still attach and the dashboard still
            // opens.
            await Services.DepartmentContext.RefreshAsync();
        }
        catch (Exception ex)
        {
            ShowToast(ex.Message);
        }

        // Modules with no feature keys attach even without a department.
        AttachModules();
        // Called directly to build the rail from whatever departments the refresh loaded.
        OnDepartmentsChanged(null, EventArgs.Empty);
        await OpenPageAsync("dashboard");
    }

    private async Task LogoutAsync()
    {
        // The session tracker is stopped before the sign-out call.
        await _sessionTracker.StopAsync("logout");
        await Services.AuthService.LogoutAsync();
    }

    private void OnDepartmentChanged(object? sender, EventArgs e)
    {
        AttachModules();
        foreach (var rail in Departments)
            rail.IsActive = rail.Id == Services.DepartmentContext.ActiveDepartmentId;
        // A page whose module left with the old department's features goes back home.
        if (CurrentPage is { } page && !_attached.Any(m => m.NavIdFor(page) is not null))
            _ = OpenPageAsync("dashboard");
    }

    private void OnDepartmentsChanged(object? sender, EventArgs e)
    {
        Departments.Clear();
        foreach (var department in Services.DepartmentContext.Departments)
        {
            Departments.Add(new DepartmentRailItemViewModel(department, SelectDepartmentCommand)
            {
                IsActive = department.Id == Services.DepartmentContext.ActiveDepartmentId,
            });
        }
        OnPropertyChanged(nameof(HasDepartmentRail));
    }

    /// <summary>Detaches the modules whose features the active department lacks, attaches the
    /// ones it has, then rebuilds the nav and the chrome.</summary>
    private void AttachModules()
    {
        // A module stays only if the department has every one of its feature keys, so a module
        // with no keys always stays; a copy is taken because Detach changes _attached.
        foreach (var module in _attached.Where(m => !m.FeatureKeys.All(HasFeature)).ToList())
            Detach(module);
        foreach (var module in _modules)
        {
            // Attaches one module per call so _attaching names exactly the module whose intents
            // are being registered.
            _attaching = module;
            ShellModuleCatalog.AttachAvailable([module], _attached, this);
        }
        _attaching = null;
        BuildNav();
        BuildChrome();
    }

    private void Detach(IShellModule module)
    {
        module.Detach();
        _attached.Remove(module);
        // Only this module's intent handlers go; handlers with a null owner stay.
        _intents.RemoveAll(entry => entry.Owner == module);
    }

    private void BuildNav()
    {
        // Without a site config no item counts as admin-only.
        var adminOnly = Services.AuthService.SiteConfig?.SidebarAdminOnlyNavIds ?? [];
        var isAdmin = HasAdminAccess(Services.AuthService.CurrentUser);
        // An item shows when it has no feature key or the department has it, and, for users
        // without admin access, when it is not admin-only.
        var visible = ShellNavTree.Visible(
            _attached.SelectMany(m => m.NavItems),
            item => (item.FeatureKey is null || HasFeature(item.FeatureKey)) && (isAdmin || !adminOnly.Contains(item.Id)));
        NavItems.Clear();
        foreach (var item in visible)
            NavItems.Add(ToViewModel(item));
        foreach (var item in NavItems)
            item.SyncActive(ActiveNavId);
    }

    /// <summary>
    /// Children are converted recursively; an item counts as expanded unless its id is in the saved
    /// collapsed list, and a DisableWhenEmpty item with no children is disabled.
    /// </summary>
    private ShellNavItemViewModel ToViewModel(ShellNavItem item) => new(
        item.Id,
        item.Label,
        item.Icon,
        item.Children.Select(ToViewModel).ToList(),
        id => _ = OpenPageAsync(id),
        id => !Services.AppSettings.CollapsedNavIds.Contains(id),
        SetExpanded,
        isEnabled: !item.DisableWhenEmpty || item.Children.Count > 0);

    private void SetExpanded(string navId, bool expanded)
    {
        // With collapsed [a, b], SetExpanded("a", false) stores [b, a] and SetExpanded("b", true)
        // stores [a]; the save runs without awaiting.
        var collapsed = Services.AppSettings.CollapsedNavIds.Where(id => id != navId).ToList();
        if (!expanded)
            collapsed.Add(navId);
        Services.AppSettings.CollapsedNavIds = collapsed;
        _ = Services.AppSettings.SaveAsync();
    }

    /// <summary>
    /// Searches every attached item without the feature filter, checking top-level items and their
    /// direct children.
    /// </summary>
    private string? TitleOf(string? navId) =>
        navId is null ? null : ShellNavTree.Visible(_attached.SelectMany(m => m.NavItems), _ => true)
            .SelectMany(item => item.Children.Prepend(item))
            .FirstOrDefault(item => item.Id == navId)?.Label;

    private void BuildChrome()
    {
        var slots = new Dictionary<ChromeSlot, ObservableCollection<object>>
        {
            [ChromeSlot.NavList] = NavListChrome,
            [ChromeSlot.LeftFill] = LeftFillChrome,
            [ChromeSlot.RightRail] = RightRailChrome,
            [ChromeSlot.BottomDock] = BottomDockChrome,
            [ChromeSlot.Overlay] = OverlayChrome,
        };
        foreach (var slot in slots.Values)
            slot.Clear();
        foreach (var chrome in _attached.SelectMany(m => m.Chrome))
        {
            // && binds tighter than ||, so a chrome entry is skipped when its feature is missing
            // or when it has no view model.
            if (chrome.FeatureKey is not null && !HasFeature(chrome.FeatureKey) || chrome.ViewModel is null)
                continue;
            // A view factory is called again on every rebuild, so each rebuild gets new controls.
            object content = chrome.View is { } view ? view() : chrome.ViewModel;
            if (content is Avalonia.Controls.Control control)
                control.DataContext = chrome.ViewModel;
            slots[chrome.Slot].Add(content);
        }
    }

    /// <summary>Live notifications become OS banners when the user turned them on.</summary>
    private void OnNotificationReceived(UserEventNotification evt)
    {
        // Nothing is shown when OS notifications are off or the builder makes no request from the
        // event.
        if (Services.AppSettings.OsNotificationsEnabled && OsNotificationBuilder.TryBuild(evt) is { } request)
            Services.OsNotifications.Show(request);
    }

    /// <summary>A clicked banner opens what it was about.</summary>
    private void OnOsNotificationClicked(OsNotificationPayload payload) => Dispatcher.UIThread.Post(() =>
    {
        // Handled on the UI thread through Post. A kind whose id is missing falls to the default
        // case: "chat_dm" with no SenderId opens the notifications page.
        switch (payload.Kind)
        {
            case "mention" or "chat_channel" when payload.ChannelId is { } channelId:
                Dispatch(ShellIntents.ChannelOpen, channelId);
                break;
            case "chat_dm" when payload.SenderId is { } senderId:
                Dispatch(ShellIntents.DmOpen, senderId);
                break;
            case "task" when payload.ProjectId is { } projectId:
                Dispatch(ShellIntents.TaskOpen, new OpenTaskBoardIntent(projectId, null, payload.TaskId));
                break;
            case "admin" or "contact_form" or "client_crash":
                Dispatch(ShellIntents.PageOpen, "admin");
                break;
            case "desktop_update":
                Dispatch(ShellIntents.PageOpen, "settings");
                break;
            default:
                Dispatch(ShellIntents.PageOpen, "notifications");
                break;
        }
    });
}
