/*
 * Backs the settings page. It copies connection, theme, profile, notification and update state
 * from the shared AppServices into observable properties, and its commands write edits back and
 * call the auth, API, route-resolver and update services. SelectedSection drives the Show*
 * visibility flags and the nav highlight; the nav list is rebuilt whenever IsAuthenticated
 * changes. Connection edits reach AppSettings only through PersistConnectionFields, which every
 * save, test and resolve runs first, and the WAN URL stays in two-way sync with its scheme and
 * host parts. Most long commands check and set IsBusy and report through StatusMessage or
 * ErrorMessage.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.ViewModels.Overlays;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Service hub that every setting is read from and written to; the constructor also subscribes
    /// to its update-state event and its layout state.
    /// </summary>
    private readonly AppServices _services;
    /// <summary>
    /// Run by the GoBack command and by the "Back to sign in" nav action; when null, both do
    /// nothing.
    /// </summary>
    private readonly Action? _goBack;
    /// <summary>
    /// Raised only after a profile save or an avatar upload succeeds, so the host can reload user
    /// details.
    /// </summary>
    private readonly Action? _onProfileChanged;
    /// <summary>
    /// Raised by the Logout nav action; this class does not sign out itself.
    /// </summary>
    private readonly Action? _onLogout;

    /// <summary>
    /// Editable backend URL. It is written to settings only when AutoSelectRoute is off; otherwise
    /// the resolver's result replaces it after a save, test or resolve.
    /// </summary>
    [ObservableProperty]
    private string _backendBaseUrl = "https://api.app.example";

    /// <summary>
    /// Empty is allowed; when persisted it is trimmed and trailing slashes are removed.
    /// </summary>
    [ObservableProperty]
    private string _filesBaseUrl = "";

    /// <summary>
    /// When persisted, a blank value falls back to the same default this field starts with.
    /// </summary>
    [ObservableProperty]
    private string _publicWebBaseUrl = "https://app.example";

    /// <summary>
    /// Trimmed when persisted. It also appears in the route label when the LAN connect override is
    /// active.
    /// </summary>
    [ObservableProperty]
    private string _lanHost = "192.168.1.101";

    /// <summary>
    /// Full WAN URL, kept in step with WanScheme and WanHost by the three change hooks below.
    /// </summary>
    [ObservableProperty]
    private string _wanBaseUrl = "https://api.app.example";

    /// <summary>
    /// Only "http" (any case) composes an http URL; every other value composes https.
    /// </summary>
    [ObservableProperty]
    private string _wanScheme = "https";

    /// <summary>
    /// Host part of the WAN URL. A scheme prefix typed here is stripped when the URL is composed.
    /// </summary>
    [ObservableProperty]
    private string _wanHost = string.Empty;

    /// <summary>
    /// When true, backend selection is left to the network resolver and the editor's BackendBaseUrl
    /// is not persisted.
    /// </summary>
    [ObservableProperty]
    private bool _autoSelectRoute = true;

    [ObservableProperty]
    private string _activeRouteLabel = string.Empty;

    /// <summary>
    /// One of ThemeOptions. It is saved and then applied through ApplyTheme in SaveAsync.
    /// </summary>
    [ObservableProperty]
    private string _themeVariant = "Default";

    /// <summary>
    /// Loaded as true when the user's ManualStatus equals "focus", ignoring case; sent by
    /// SaveStatusAsync.
    /// </summary>
    [ObservableProperty]
    private bool _focusModeEnabled;

    [ObservableProperty]
    private bool _listAutoExpandEnabled;

    [ObservableProperty]
    private bool _activityTrackingOptOut;

    /// <summary>
    /// Bitmap owned by this view model. SetAvatarImageAsync disposes the old one when it is
    /// replaced.
    /// </summary>
    [ObservableProperty]
    private Bitmap? _avatarImage;

    [ObservableProperty]
    private string _displayName = string.Empty;

    /// <summary>
    /// The three password fields are cleared only after a successful change, so a failed attempt
    /// keeps what the user typed.
    /// </summary>
    [ObservableProperty]
    private string _currentPassword = string.Empty;

    [ObservableProperty]
    private string _newPassword = string.Empty;

    [ObservableProperty]
    private string _confirmPassword = string.Empty;

    /// <summary>
    /// Most commands clear this and ErrorMessage before they start, so only the latest outcome is
    /// shown.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Shared guard. Commands that check it return at once while another operation runs.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Adds a "Session" group with "Back to sign in" to the nav list.
    /// </summary>
    [ObservableProperty]
    private bool _isStandalone;

    /// <summary>
    /// Setting this rebuilds the nav list, because the Profile and Account entries depend on it.
    /// </summary>
    [ObservableProperty]
    private bool _isAuthenticated;

    /// <summary>
    /// First step of the two-step delete of activity data; cleared on cancel or on a successful
    /// delete.
    /// </summary>
    [ObservableProperty]
    private bool _showDeleteActivityConfirm;

    /// <summary>
    /// Stored in lowercase and limited to DefaultProjectViewOptions by NormalizeProjectView.
    /// </summary>
    [ObservableProperty]
    private string _defaultProjectView = "board";

    /// <summary>
    /// Chosen from the nav list or the constructor's initial section; its change hook refreshes
    /// every Show* flag and the nav highlight.
    /// </summary>
    [ObservableProperty]
    private SettingsSection _selectedSection = SettingsSection.General;

    /// <summary>
    /// Only matters in wide layout, where it decides between the side nav and the button that opens
    /// it.
    /// </summary>
    [ObservableProperty]
    private bool _showSettingsNav = true;

    /// <summary>
    /// The update fields below mirror AppUpdate and are refreshed only by RefreshUpdateState.
    /// </summary>
    [ObservableProperty]
    private string _appVersion = string.Empty;

    [ObservableProperty]
    private bool _isUpdateSupported;

    [ObservableProperty]
    private bool _isUpdateChecking;

    [ObservableProperty]
    private bool _isUpdateReady;

    [ObservableProperty]
    private string _pendingUpdateVersion = string.Empty;

    [ObservableProperty]
    private string _updateStatusMessage = string.Empty;

    /// <summary>
    /// Set by RefreshOsNotificationStatusAsync from the toggle, platform support and permission
    /// status.
    /// </summary>
    [ObservableProperty]
    private string _osNotificationStatusLabel = string.Empty;

    [ObservableProperty]
    private bool _osNotificationsSupported;

    [ObservableProperty]
    private bool _osNotificationsDenied;

    /// <summary>
    /// Toggle for system notifications. After loading, each change is persisted and may request
    /// permission.
    /// </summary>
    [ObservableProperty]
    private bool _osNotificationsEnabled = true;

    /// <summary>
    /// False while OsNotificationsEnabled is loaded from settings, so that the change hook does not
    /// save the value again or ask for permission.
    /// </summary>
    private bool _osNotificationsReady;
    /// <summary>
    /// Re-entrancy guard. While the WAN parts are being set from a URL, the part hooks must not
    /// recompose the URL.
    /// </summary>
    private bool _syncingWanParts;

    public string[] ThemeOptions { get; } = { "Default", "Light", "Dark" };
    public string[] WanSchemeOptions { get; } = { "https", "http" };
    /// <summary>
    /// Same set that NormalizeProjectView accepts; the two lists have to match.
    /// </summary>
    public string[] DefaultProjectViewOptions { get; } =
        { "board", "list", "timeline", "dashboard", "files", "calendar", "chat", "content", "revision", "settings" };

    public bool HasAvatar => AvatarImage is not null;
    /// <summary>
    /// Depends on two properties, so RefreshUpdateState raises its change notice by hand.
    /// </summary>
    public bool HasPendingUpdate => IsUpdateReady && !string.IsNullOrWhiteSpace(PendingUpdateVersion);
    /// <summary>
    /// Change notices are raised from the hooks of both properties it reads.
    /// </summary>
    public bool ShowOsNotificationEnableButton => OsNotificationsSupported && OsNotificationsEnabled;

    public ObservableCollection<SettingsNavItem> NavItems { get; } = new();
    public SyncSetupOverlayViewModel SyncSetup { get; } = new();

    /// <summary>
    /// Fetched from services on every access; the constructor subscribes to its PropertyChanged
    /// once.
    /// </summary>
    public LayoutState Layout => _services.GetLayoutState();

    public bool IsCompactLayout => Layout.IsCompact;
    public bool IsWideLayout => Layout.IsWide;
    /// <summary>
    /// The side nav shows only when the layout is wide and the nav is toggled on. In that case it
    /// is 200 wide and the content gets a 16-unit left margin; otherwise both are zero.
    /// </summary>
    public bool ShowSideNav => IsWideLayout && ShowSettingsNav;
    public bool CanOpenSideNav => IsWideLayout && !ShowSettingsNav;
    public double SideNavWidth => ShowSideNav ? 200 : 0;
    public Thickness ContentMargin => ShowSideNav ? new Thickness(16, 0, 0, 0) : new Thickness(0);

    /// <summary>
    /// The connection summary shows on both the General and the Connection sections.
    /// </summary>
    public bool ShowConnection =>
        SelectedSection is SettingsSection.General or SettingsSection.Connection;

    public bool ShowThemeOnly => SelectedSection == SettingsSection.Theme;
    public bool ShowConnectionFields => SelectedSection == SettingsSection.Connection;
    public bool ShowSync => SelectedSection == SettingsSection.Sync;
    /// <summary>
    /// Profile, Password and Privacy also need a signed-in user, so they stay hidden when signed
    /// out even if selected.
    /// </summary>
    public bool ShowProfile => SelectedSection == SettingsSection.Profile && IsAuthenticated;
    public bool ShowPassword => SelectedSection == SettingsSection.Password && IsAuthenticated;
    public bool ShowPrivacy => SelectedSection == SettingsSection.Privacy && IsAuthenticated;
    public bool ShowAbout => SelectedSection == SettingsSection.About;

    /// <summary>
    /// All arguments except services are optional; the callbacks may be null, and initialSection is
    /// ignored when it cannot be shown.
    /// </summary>
    public SettingsViewModel(
        AppServices services,
        Action? goBack = null,
        bool isStandalone = false,
        Action? onProfileChanged = null,
        Action? onLogout = null,
        SettingsSection? initialSection = null)
    {
        _services = services;
        _goBack = goBack;
        _onProfileChanged = onProfileChanged;
        _onLogout = onLogout;
        IsStandalone = isStandalone;

        // Loads the editable fields from settings first. Nav items and the initial section come
        // later because they depend on IsAuthenticated.
        BackendBaseUrl = services.AppSettings.BackendBaseUrl;
        FilesBaseUrl = services.AppSettings.FilesBaseUrl;
        PublicWebBaseUrl = services.AppSettings.PublicWebBaseUrl;
        LanHost = services.AppSettings.LanHost;
        WanBaseUrl = services.AppSettings.WanBaseUrl;
        // The generated setter skips OnWanBaseUrlChanged when the value equals the current one,
        // for example when settings hold this field's default, so the parts are split here
        // explicitly.
        SyncWanPartsFromBaseUrl(WanBaseUrl);
        AutoSelectRoute = services.AppSettings.AutoSelectRoute;
        ActiveRouteLabel = FormatRouteLabel(services.AppSettings);
        ThemeVariant = services.AppSettings.ThemeVariant;
        // Authenticated needs both the flag and a loaded user. If this changes the value, the hook
        // builds the nav early, with IsStandalone already set.
        IsAuthenticated = services.AuthService.IsAuthenticated && services.AuthService.CurrentUser is not null;
        var meSettings = services.AuthService.CurrentUser;
        DisplayName = meSettings?.DisplayName ?? string.Empty;
        // A null user yields false here and default values for the other profile fields.
        FocusModeEnabled = string.Equals(meSettings?.ManualStatus, "focus", StringComparison.OrdinalIgnoreCase);
        ListAutoExpandEnabled = meSettings?.ListAutoExpandEnabled ?? false;
        ActivityTrackingOptOut = meSettings?.ActivityTrackingOptOut ?? false;
        DefaultProjectView = NormalizeProjectView(services.AppSettings.DefaultProjectView);
        // Assigned before _osNotificationsReady is set, so loading the saved value does not
        // persist it or ask for permission.
        OsNotificationsEnabled = services.AppSettings.OsNotificationsEnabled;
        _osNotificationsReady = true;
        // Takes the current update state before subscribing, so the page shows something even if
        // no event ever arrives.
        RefreshUpdateState();
        _services.AppUpdate.StateChanged += OnAppUpdateStateChanged;
        // Built explicitly because the IsAuthenticated hook only runs when the value changed from
        // false.
        BuildNavItems();
        // The requested section is honoured only when signed in and present in the nav. Password
        // requested while signed out, for example, is ignored and General stays selected.
        if (initialSection is { } sec && IsAuthenticated && NavItems.Any(i => i.Section == sec))
        {
            SelectedSection = sec;
        }

        RefreshNavSelection();
        Layout.PropertyChanged += OnLayoutChanged;
        // Started without awaiting. Each of these methods catches its own errors, so the
        // constructor returns at once.
        _ = LoadAvatarAsync();
        _ = RefreshOsNotificationStatusAsync();
    }

    /// <summary>
    /// Posting to the UI thread keeps the property updates on it, whichever thread raises the
    /// event.
    /// </summary>
    private void OnAppUpdateStateChanged()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(RefreshUpdateState);
    }

    /// <summary>
    /// Copies update state and picks one message: the last error first, then the downloaded
    /// version, then the unsupported notice, and otherwise empty.
    /// </summary>
    private void RefreshUpdateState()
    {
        var update = _services.AppUpdate;
        AppVersion = update.CurrentVersion;
        IsUpdateSupported = update.IsSupported;
        IsUpdateChecking = update.IsChecking;
        IsUpdateReady = update.IsUpdateReady;
        PendingUpdateVersion = update.PendingVersion ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(update.LastError))
            UpdateStatusMessage = update.LastError!;
        else if (IsUpdateReady)
            UpdateStatusMessage = $"v{PendingUpdateVersion} indirildi. Yeniden başlatarak uygula.";
        else if (!IsUpdateSupported)
            UpdateStatusMessage = "Güncelleme yalnızca kurulu paketlerde çalışır (dotnet run hariç).";
        else
            UpdateStatusMessage = string.Empty;

        OnPropertyChanged(nameof(HasPendingUpdate));
    }

    private void OnLayoutChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the compact and wide flags affect the derived layout properties, so other changes
        // are ignored.
        if (e.PropertyName is nameof(LayoutState.IsCompact) or nameof(LayoutState.IsWide))
            NotifyLayout();
    }

    private void NotifyLayout()
    {
        OnPropertyChanged(nameof(IsCompactLayout));
        OnPropertyChanged(nameof(IsWideLayout));
        OnPropertyChanged(nameof(ShowSideNav));
        OnPropertyChanged(nameof(CanOpenSideNav));
        OnPropertyChanged(nameof(SideNavWidth));
        OnPropertyChanged(nameof(ContentMargin));
    }

    /// <summary>
    /// Clears and refills the list in a fixed order of groups: General, Tools, Account when signed
    /// in, and Session when standalone. Header rows carry no section or action.
    /// </summary>
    private void BuildNavItems()
    {
        NavItems.Clear();

        NavItems.Add(new SettingsNavItem("General", isHeader: true));
        NavItems.Add(new SettingsNavItem(SettingsSection.Connection, "Connection", MaterialIconKind.Link));
        NavItems.Add(new SettingsNavItem(SettingsSection.Theme, "Theme", MaterialIconKind.ThemeLightDark));
        NavItems.Add(new SettingsNavItem(SettingsSection.Sync, "Folder sync", MaterialIconKind.Sync));
        NavItems.Add(new SettingsNavItem(SettingsSection.About, "About", MaterialIconKind.Information));
        if (IsAuthenticated)
        {
            NavItems.Add(new SettingsNavItem(SettingsSection.Profile, "Profile", MaterialIconKind.Account));
        }

        NavItems.Add(new SettingsNavItem("Tools", isHeader: true));
        NavItems.Add(new SettingsNavItem(
            SettingsNavAction.TestResolve, "Test / Resolve", MaterialIconKind.LanConnect));
        NavItems.Add(new SettingsNavItem(
            SettingsNavAction.ResolveLanWan, "Resolve LAN → WAN", MaterialIconKind.Network));

        if (IsAuthenticated)
        {
            NavItems.Add(new SettingsNavItem("Account", isHeader: true));
            NavItems.Add(new SettingsNavItem(SettingsSection.Password, "Password", MaterialIconKind.Lock));
            NavItems.Add(new SettingsNavItem(SettingsSection.Privacy, "Privacy", MaterialIconKind.ShieldAccount));
            NavItems.Add(new SettingsNavItem(SettingsNavAction.Logout, "Logout", MaterialIconKind.Logout));
        }

        if (IsStandalone)
        {
            NavItems.Add(new SettingsNavItem("Session", isHeader: true));
            NavItems.Add(new SettingsNavItem(
                SettingsNavAction.BackToSignIn, "Back to sign in", MaterialIconKind.ArrowLeft));
        }
    }

    /// <summary>
    /// Highlights only section items that match SelectedSection. Headers and action items are never
    /// marked, and General has no item, so on General none is marked.
    /// </summary>
    private void RefreshNavSelection()
    {
        foreach (var item in NavItems)
        {
            item.IsSelected = item.Section == SelectedSection
                && item.Action is null
                && !item.IsHeader;
        }
    }

    [RelayCommand]
    private void ToggleSettingsNav() => ShowSettingsNav = !ShowSettingsNav;

    [RelayCommand]
    private void OpenSyncSetup() => SyncSetup.Open(null);

    /// <summary>
    /// Unsupported installs get an error and a state refresh without IsBusy being touched.
    /// Otherwise it checks and downloads, then reports either the downloaded version or that the
    /// current version is in use.
    /// </summary>
    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        if (!_services.AppUpdate.IsSupported)
        {
            StatusMessage = string.Empty;
            ErrorMessage = "Güncelleme yalnızca kurulu paketlerde çalışır.";
            RefreshUpdateState();
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = "Güncellemeler kontrol ediliyor…";

        try
        {
            await _services.AppUpdate.CheckAndDownloadAsync();
            // Reads the state straight after the download, so HasPendingUpdate reflects this check
            // before the message is chosen.
            RefreshUpdateState();

            if (HasPendingUpdate)
                StatusMessage = $"v{PendingUpdateVersion} indirildi.";
            else
                StatusMessage = "Güncel sürümü kullanıyorsunuz.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            StatusMessage = string.Empty;
            RefreshUpdateState();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Hands off to the update service, which applies the downloaded version and restarts.
    /// </summary>
    [RelayCommand]
    private void ApplyPendingUpdate() => _services.AppUpdate.ApplyAndRestart();

    /// <summary>
    /// Action items run their action and never change SelectedSection; header rows and null are
    /// ignored.
    /// </summary>
    [RelayCommand]
    private void SelectNavItem(SettingsNavItem? item)
    {
        if (item is null || item.IsHeader)
            return;

        if (item.Action is { } action)
        {
            switch (action)
            {
                case SettingsNavAction.TestResolve:
                    // Not awaited. These commands check IsBusy themselves and report through the
                    // status fields.
                    _ = TestConnectionAsync();
                    return;
                case SettingsNavAction.ResolveLanWan:
                    _ = ResolveRouteAsync();
                    return;
                case SettingsNavAction.Logout:
                    _onLogout?.Invoke();
                    return;
                case SettingsNavAction.BackToSignIn:
                    GoBack();
                    return;
                default:
                    return;
            }
        }

        if (item.Section is { } section)
        {
            SelectedSection = section;
        }
    }

    /// <summary>
    /// Reloads every field from settings and the current user, then reloads the avatar and the
    /// notification status. The ready flag is dropped around the toggle so that reloading does not
    /// persist it.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        BackendBaseUrl = _services.AppSettings.BackendBaseUrl;
        FilesBaseUrl = _services.AppSettings.FilesBaseUrl;
        PublicWebBaseUrl = _services.AppSettings.PublicWebBaseUrl;
        LanHost = _services.AppSettings.LanHost;
        WanBaseUrl = _services.AppSettings.WanBaseUrl;
        SyncWanPartsFromBaseUrl(WanBaseUrl);
        AutoSelectRoute = _services.AppSettings.AutoSelectRoute;
        ActiveRouteLabel = FormatRouteLabel(_services.AppSettings);
        ThemeVariant = _services.AppSettings.ThemeVariant;
        IsAuthenticated = _services.AuthService.IsAuthenticated && _services.AuthService.CurrentUser is not null;
        var meRefresh = _services.AuthService.CurrentUser;
        DisplayName = meRefresh?.DisplayName ?? string.Empty;
        FocusModeEnabled = string.Equals(meRefresh?.ManualStatus, "focus", StringComparison.OrdinalIgnoreCase);
        ListAutoExpandEnabled = meRefresh?.ListAutoExpandEnabled ?? false;
        ActivityTrackingOptOut = meRefresh?.ActivityTrackingOptOut ?? false;
        _osNotificationsReady = false;
        OsNotificationsEnabled = _services.AppSettings.OsNotificationsEnabled;
        _osNotificationsReady = true;
        await LoadAvatarAsync();
        await RefreshOsNotificationStatusAsync();
        StatusMessage = "Settings refreshed.";
    }

    /// <summary>
    /// Validates, persists the connection fields and theme, applies the theme, then either resolves
    /// a route or tests the manual URL. Site config is fetched again only when the backend answers.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsBusy)
        {
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        try
        {
            // Checked before anything is written, so a failure leaves settings untouched.
            if (!AutoSelectRoute && string.IsNullOrWhiteSpace(BackendBaseUrl))
            {
                ErrorMessage = "Backend URL is required when auto LAN/WAN is off.";
                return;
            }

            // Writes the connection fields into AppSettings before the single SaveAsync below, so
            // both the fields and the theme are stored together.
            PersistConnectionFields();

            _services.AppSettings.ThemeVariant = ThemeVariant;
            await _services.AppSettings.SaveAsync();
            ApplyTheme(ThemeVariant);

            if (AutoSelectRoute)
            {
                // With auto route on, the resolver picks the backend. The editor field and the
                // label are then updated from its result, even when it fails.
                var resolved = await _services.NetworkResolver.ResolveAndApplyAsync();
                BackendBaseUrl = resolved.BackendBaseUrl;
                ActiveRouteLabel = FormatRouteLabel(_services.AppSettings);
                if (resolved.Success)
                {
                    _services.AuthService.SiteConfig = await _services.ApiClient.GetSiteConfigAsync();
                    _services.AuthService.StartupError = null;
                    StatusMessage = $"Settings saved. {resolved.Message}";
                }
                else
                {
                    StatusMessage = $"Settings saved. {resolved.Message}";
                }

                return;
            }

            var normalized = BackendBaseUrl.Trim().TrimEnd('/');
            var ok = await _services.ApiClient.TestConnectionAsync(normalized);

            if (ok)
            {
                _services.AuthService.SiteConfig = await _services.ApiClient.GetSiteConfigAsync();
                _services.AuthService.StartupError = null;
                ActiveRouteLabel = FormatRouteLabel(_services.AppSettings);
                StatusMessage = "Settings saved. Backend is reachable.";
            }
            else
            {
                ActiveRouteLabel = FormatRouteLabel(_services.AppSettings);
                StatusMessage = "Settings saved, but backend is not reachable yet.";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Like SaveAsync, it copies the fields into settings first but does not call
    /// AppSettings.SaveAsync, and it does not refresh site config.
    /// </summary>
    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        if (IsBusy)
        {
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        try
        {
            PersistConnectionFields();

            if (AutoSelectRoute)
            {
                var resolved = await _services.NetworkResolver.ResolveAndApplyAsync();
                BackendBaseUrl = resolved.BackendBaseUrl;
                ActiveRouteLabel = FormatRouteLabel(_services.AppSettings);
                if (resolved.Success)
                    StatusMessage = resolved.Message;
                else
                    ErrorMessage = resolved.Message;
                return;
            }

            var url = BackendBaseUrl.Trim().TrimEnd('/');
            // Probes the manual URL directly and does not involve the resolver or the route label.
            if (await NetworkRouteResolver.ProbeHealthAsync(url))
            {
                StatusMessage = $"Connection successful: {url}";
            }
            else
            {
                ErrorMessage = $"Cannot reach backend at {url}";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Turns auto route on in both settings and the editor, then runs the resolver once and reports
    /// its message as status or error.
    /// </summary>
    [RelayCommand]
    private async Task ResolveRouteAsync()
    {
        if (IsBusy)
            return;

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        try
        {
            PersistConnectionFields();
            // Overrides the AutoSelectRoute value that PersistConnectionFields just copied, so
            // resolving works even if the user had it off.
            _services.AppSettings.AutoSelectRoute = true;
            AutoSelectRoute = true;

            var resolved = await _services.NetworkResolver.ResolveAndApplyAsync();
            BackendBaseUrl = resolved.BackendBaseUrl;
            ActiveRouteLabel = FormatRouteLabel(_services.AppSettings);

            if (resolved.Success)
                StatusMessage = resolved.Message;
            else
                ErrorMessage = resolved.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Resets only the editor fields; settings are unchanged until Save. Setting WanBaseUrl
    /// re-splits the WAN parts through its change hook.
    /// </summary>
    [RelayCommand]
    private void ResetConnectionDefaults()
    {
        if (IsBusy)
            return;

        BackendBaseUrl = "https://api.app.example";
        FilesBaseUrl = "";
        PublicWebBaseUrl = "https://app.example";
        LanHost = "192.168.1.101";
        WanBaseUrl = "https://api.app.example";
        AutoSelectRoute = true;
        ErrorMessage = string.Empty;
        StatusMessage = "Bağlantı alanları varsayılana döndürüldü. Uygulamak için Save'e basın.";
    }

    /// <summary>
    /// Copies editor values into AppSettings, trimmed and without trailing slashes. Callers then
    /// save, test or resolve with them.
    /// </summary>
    private void PersistConnectionFields()
    {
        WanBaseUrl = ComposeWanBaseUrl(WanScheme, WanHost);

        _services.AppSettings.LanHost = LanHost.Trim();
        _services.AppSettings.WanBaseUrl = WanBaseUrl.Trim().TrimEnd('/');
        _services.AppSettings.FilesBaseUrl = FilesBaseUrl.Trim().TrimEnd('/');
        _services.AppSettings.PublicWebBaseUrl = string.IsNullOrWhiteSpace(PublicWebBaseUrl)
            ? "https://app.example"
            : PublicWebBaseUrl.Trim().TrimEnd('/');
        _services.AppSettings.AutoSelectRoute = AutoSelectRoute;

        // The backend URL and the "manual" route marker are written only in manual mode; in auto
        // mode the resolver decides them.
        if (!AutoSelectRoute)
        {
            _services.AppSettings.BackendBaseUrl = BackendBaseUrl.Trim().TrimEnd('/');
            _services.AppSettings.LastResolvedRoute = "manual";
        }
    }

    /// <summary>
    /// URL edits are split into scheme and host unless the change came from the split itself.
    /// </summary>
    partial void OnWanBaseUrlChanged(string value)
    {
        if (_syncingWanParts)
            return;

        SyncWanPartsFromBaseUrl(value);
    }

    /// <summary>
    /// Part edits recompose the URL. The resulting URL hook then re-splits it into parts that
    /// match.
    /// </summary>
    partial void OnWanSchemeChanged(string value)
    {
        if (_syncingWanParts)
            return;

        WanBaseUrl = ComposeWanBaseUrl(value, WanHost);
    }

    partial void OnWanHostChanged(string value)
    {
        if (_syncingWanParts)
            return;

        WanBaseUrl = ComposeWanBaseUrl(WanScheme, value);
    }

    /// <summary>
    /// The guard stays set while both parts are assigned, so their hooks do not rebuild the URL
    /// from a half-updated pair; the finally block always resets it.
    /// </summary>
    private void SyncWanPartsFromBaseUrl(string url)
    {
        _syncingWanParts = true;
        try
        {
            var (scheme, host) = SplitWanUrl(url);
            WanScheme = scheme;
            WanHost = host;
        }
        finally
        {
            _syncingWanParts = false;
        }
    }

    private static (string Scheme, string Host) SplitWanUrl(string url)
    {
        var trimmed = (url ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(trimmed))
            return ("https", string.Empty);

        if (trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return ("https", trimmed["https://".Length..]);

        if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return ("http", trimmed["http://".Length..]);

        return ("https", trimmed);
    }

    private static string ComposeWanBaseUrl(string scheme, string host)
    {
        var useHttp = string.Equals(scheme, "http", StringComparison.OrdinalIgnoreCase);
        var prefix = useHttp ? "http" : "https";
        var h = (host ?? string.Empty).Trim().TrimEnd('/');
        if (h.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            h = h["https://".Length..];
        else if (h.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            h = h["http://".Length..];

        return string.IsNullOrWhiteSpace(h) ? string.Empty : $"{prefix}://{h}";
    }

    /// <summary>
    /// Builds "route · backend". For example, "lan" with the override active gives "LAN (host:port)
    /// · url", "wan" gives "WAN · url", and any other value, including null, gives "Manual · url".
    /// </summary>
    private string FormatRouteLabel(IAppSettings settings)
    {
        var route = settings.LastResolvedRoute switch
        {
            "lan" => _services.LanConnectOverride.IsActive
                ? $"LAN ({settings.LanHost.Trim()}:{_services.LanConnectOverride.Port})"
                : "LAN",
            "wan" => "WAN",
            _ => "Manual",
        };
        return $"{route} · {settings.BackendBaseUrl}";
    }

    /// <summary>
    /// Null becomes "board", " List " becomes "list", and any value outside the allowed set falls
    /// back to "board".
    /// </summary>
    private static string NormalizeProjectView(string? value)
    {
        var normalized = (value ?? "board").Trim().ToLowerInvariant();
        return Array.Exists(
            new[] { "board", "list", "timeline", "dashboard", "files", "calendar", "chat", "content", "revision", "settings" },
            v => string.Equals(v, normalized, StringComparison.Ordinal))
            ? normalized
            : "board";
    }

    /// <summary>
    /// Sends the profile first; the default project view is saved locally only if that call
    /// succeeds.
    /// </summary>
    [RelayCommand]
    private async Task SaveProfileAsync()
    {
        if (IsBusy || !IsAuthenticated)
        {
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        try
        {
            await _services.AuthService.UpdateProfileAsync(DisplayName.Trim(), null, ListAutoExpandEnabled);
            _services.AppSettings.DefaultProjectView = NormalizeProjectView(DefaultProjectView);
            await _services.AppSettings.SaveAsync();

            _onProfileChanged?.Invoke();
            StatusMessage = "Profile updated.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The picker opens before IsBusy is set, and an empty result just returns. A picked file
    /// without a usable local path is copied to a temporary file, uploaded, and the copy is deleted
    /// in the finally block.
    /// </summary>
    [RelayCommand]
    private async Task ChooseAvatarAsync()
    {
        if (IsBusy || !IsAuthenticated)
        {
            return;
        }

        var files = await _services.FilePicker.OpenFilesAsync(new FileOpenPickRequest
        {
            AllowMultiple = false,
            FileTypes = new[]
            {
                new FilePickTypeFilter
                {
                    Name = "Images",
                    Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.gif" },
                },
            },
        });

        if (files.Count == 0)
        {
            return;
        }

        var picked = files[0];
        string? tempPath = null;

        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        try
        {
            var uploadPath = await ResolveUploadPathAsync(picked);
            if (uploadPath is null)
            {
                ErrorMessage = "Could not read the selected image.";
                return;
            }

            // A path that differs from the picked one can only be the temporary copy, so it is
            // marked for deletion.
            if (!string.Equals(uploadPath, picked.LocalPath, StringComparison.Ordinal))
            {
                tempPath = uploadPath;
            }

            await _services.AuthService.UploadAvatarAsync(uploadPath);
            await LoadAvatarAsync();

            // The upload went through but reloading the avatar gave no image, so the
            // profile-changed callback is not raised.
            if (!HasAvatar)
            {
                ErrorMessage = "Avatar uploaded but could not be displayed.";
                return;
            }

            _onProfileChanged?.Invoke();
            StatusMessage = "Avatar updated.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            if (tempPath is not null)
            {
                try
                {
                    File.Delete(tempPath);
                }
                catch
                {
                    // ignore cleanup failures
                }
            }

            IsBusy = false;
        }
    }

    /// <summary>
    /// Uses the picked file's local path when it exists. Otherwise it streams the file to a
    /// uniquely named temporary file that keeps the original extension, or ".png" when there is
    /// none. Any failure returns null.
    /// </summary>
    private static async Task<string?> ResolveUploadPathAsync(PickedFile picked)
    {
        if (!string.IsNullOrWhiteSpace(picked.LocalPath) && File.Exists(picked.LocalPath))
        {
            return picked.LocalPath;
        }

        try
        {
            var extension = Path.GetExtension(picked.Name);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".png";
            }

            var tempPath = Path.Combine(Path.GetTempPath(), $"veltelin-avatar-{Guid.NewGuid():N}{extension}");
            await using var source = await picked.OpenReadAsync(CancellationToken.None);
            await using var target = File.Create(tempPath);
            await source.CopyToAsync(target);
            return tempPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sends "focus" when the toggle is on and null otherwise.
    /// </summary>
    [RelayCommand]
    private async Task SaveStatusAsync()
    {
        if (IsBusy || !IsAuthenticated)
        {
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        try
        {
            await _services.AuthService.UpdateManualStatusAsync(FocusModeEnabled ? "focus" : null);
            StatusMessage = FocusModeEnabled ? "Focus mode enabled." : "Status set to automatic.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Label precedence: toggle off, then unsupported platform, then the queried permission status.
    /// Any error resets the support and denied flags and shows the exception text.
    /// </summary>
    private async Task RefreshOsNotificationStatusAsync()
    {
        try
        {
            var service = _services.OsNotifications;
            OsNotificationsSupported = service.IsSupported;
            if (!OsNotificationsEnabled)
            {
                OsNotificationStatusLabel = "System notifications are turned off. In-app toasts still appear.";
                OsNotificationsDenied = false;
            }
            else if (!service.IsSupported)
            {
                OsNotificationStatusLabel = OperatingSystem.IsMacOS()
                    ? "OS notifications require the packaged .app (not available under dotnet run)."
                    : "OS notifications are not supported on this platform.";
                OsNotificationsDenied = false;
            }
            else
            {
                var status = await service.GetPermissionStatusAsync();
                OsNotificationsDenied = status == OsNotificationPermissionStatus.Denied;
                OsNotificationStatusLabel = status switch
                {
                    OsNotificationPermissionStatus.Granted => "Desktop notifications are enabled.",
                    OsNotificationPermissionStatus.Denied =>
                        "Desktop notifications are blocked. Enable them in system settings.",
                    OsNotificationPermissionStatus.NotDetermined =>
                        "Desktop notifications permission has not been requested yet.",
                    OsNotificationPermissionStatus.Unsupported => "Desktop notifications are unsupported.",
                    _ => "Desktop notification status is unknown.",
                };
            }
        }
        catch (Exception ex)
        {
            OsNotificationStatusLabel = ex.Message;
            OsNotificationsSupported = false;
            OsNotificationsDenied = false;
        }
    }

    /// <summary>
    /// Saves the toggle first. When enabling, it asks for permission and opens system settings if
    /// permission is denied, then refreshes the label. It does not use IsBusy.
    /// </summary>
    private async Task PersistOsNotificationsEnabledAsync(bool enabled)
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        try
        {
            _services.AppSettings.OsNotificationsEnabled = enabled;
            await _services.AppSettings.SaveAsync();

            if (enabled)
            {
                var status = await _services.OsNotifications.EnsurePermissionAsync();
                if (status == OsNotificationPermissionStatus.Denied)
                    await _services.OsNotifications.OpenSystemSettingsAsync();
            }

            await RefreshOsNotificationStatusAsync();
            StatusMessage = enabled ? "System notifications enabled." : "System notifications turned off.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    partial void OnOsNotificationsSupportedChanged(bool value) => OnPropertyChanged(nameof(ShowOsNotificationEnableButton));

    /// <summary>
    /// Change notices for the button are always raised; persisting waits until loading has set the
    /// ready flag.
    /// </summary>
    partial void OnOsNotificationsEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowOsNotificationEnableButton));
        if (!_osNotificationsReady)
            return;

        _ = PersistOsNotificationsEnabledAsync(value);
    }

    /// <summary>
    /// If the toggle is off, turning it on is enough, because its change hook persists it and
    /// requests permission. Returning avoids a second request.
    /// </summary>
    [RelayCommand]
    private async Task RequestOsNotificationsAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        try
        {
            if (!OsNotificationsEnabled)
            {
                OsNotificationsEnabled = true;
                return;
            }

            var status = await _services.OsNotifications.EnsurePermissionAsync();
            if (status == OsNotificationPermissionStatus.Denied)
                await _services.OsNotifications.OpenSystemSettingsAsync();

            await RefreshOsNotificationStatusAsync();
            StatusMessage = status switch
            {
                OsNotificationPermissionStatus.Granted => "Desktop notifications enabled.",
                OsNotificationPermissionStatus.Denied => "Notification permission is blocked. Enable it in system settings.",
                _ => "Notification permission was not granted.",
            };
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Only clears ErrorMessage, so an earlier status stays until this call succeeds.
    /// </summary>
    [RelayCommand]
    private async Task OpenOsNotificationSettingsAsync()
    {
        ErrorMessage = string.Empty;

        try
        {
            await _services.OsNotifications.OpenSystemSettingsAsync();
            StatusMessage = "Opened system notification settings.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Checks run in order before IsBusy is set: both fields present, a new password of at least 8
    /// characters, and an exact match with the confirmation.
    /// </summary>
    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        if (IsBusy || !IsAuthenticated)
        {
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(CurrentPassword) || string.IsNullOrWhiteSpace(NewPassword))
        {
            ErrorMessage = "Current and new password are required.";
            return;
        }

        // Length counts UTF-16 code units; for example, "abc12345" passes.
        if (NewPassword.Length < 8)
        {
            ErrorMessage = "New password must be at least 8 characters.";
            return;
        }

        if (!string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal))
        {
            ErrorMessage = "New password and confirmation do not match.";
            return;
        }

        IsBusy = true;
        try
        {
            await _services.AuthService.ChangePasswordAsync(CurrentPassword, NewPassword);
            CurrentPassword = string.Empty;
            NewPassword = string.Empty;
            ConfirmPassword = string.Empty;
            StatusMessage = "Password changed.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Sends the current toggle value and reports which state was saved.
    /// </summary>
    [RelayCommand]
    private async Task SaveActivityOptOutAsync()
    {
        if (IsBusy || !IsAuthenticated)
        {
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        try
        {
            await _services.AuthService.SetActivityTrackingOptOutAsync(ActivityTrackingOptOut);
            StatusMessage = ActivityTrackingOptOut ? "Activity tracking opted out." : "Activity tracking enabled.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void BeginDeleteActivityData()
    {
        ShowDeleteActivityConfirm = true;
    }

    [RelayCommand]
    private void CancelDeleteActivityData()
    {
        ShowDeleteActivityConfirm = false;
    }

    /// <summary>
    /// The confirmation stays open if the delete fails, so the user can retry or cancel.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDeleteActivityDataAsync()
    {
        if (IsBusy || !IsAuthenticated)
        {
            return;
        }

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;

        try
        {
            await _services.AuthService.DeleteMyActivityDataAsync();
            ShowDeleteActivityConfirm = false;
            StatusMessage = "Activity data deleted.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void GoBack()
    {
        _goBack?.Invoke();
    }

    /// <summary>
    /// With no path, an empty download or any failure, the avatar is cleared. Otherwise the bytes
    /// are decoded into a bitmap on the UI thread.
    /// </summary>
    private async Task LoadAvatarAsync()
    {
        var avatarPath = _services.AuthService.CurrentUser?.AvatarPath;
        if (string.IsNullOrWhiteSpace(avatarPath))
        {
            await SetAvatarImageAsync(null);
            return;
        }

        try
        {
            var bytes = await _services.ApiClient.DownloadFileAsync(avatarPath);
            if (bytes.Length == 0)
            {
                await SetAvatarImageAsync(null);
                return;
            }

            var bitmap = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                using var stream = new MemoryStream(bytes);
                return new Bitmap(stream);
            });

            await SetAvatarImageAsync(bitmap);
        }
        catch
        {
            await SetAvatarImageAsync(null);
        }
    }

    /// <summary>
    /// Swaps on the UI thread and disposes the old bitmap after bindings have moved to the new one.
    /// Passing the same instance skips disposal.
    /// </summary>
    private async Task SetAvatarImageAsync(Bitmap? bitmap)
    {
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            var previous = AvatarImage;
            AvatarImage = bitmap;
            if (!ReferenceEquals(previous, bitmap))
            {
                previous?.Dispose();
            }
        });
    }

    partial void OnAvatarImageChanged(Bitmap? value) => OnPropertyChanged(nameof(HasAvatar));

    /// <summary>
    /// SelectedSection is left unchanged; the auth-gated Show flags hide any section that is no
    /// longer available.
    /// </summary>
    partial void OnIsAuthenticatedChanged(bool value)
    {
        BuildNavItems();
        RefreshNavSelection();
        OnPropertyChanged(nameof(ShowProfile));
        OnPropertyChanged(nameof(ShowPassword));
        OnPropertyChanged(nameof(ShowPrivacy));
    }

    /// <summary>
    /// Every section flag is raised because any of them may change with the selection.
    /// </summary>
    partial void OnSelectedSectionChanged(SettingsSection value)
    {
        OnPropertyChanged(nameof(ShowConnection));
        OnPropertyChanged(nameof(ShowThemeOnly));
        OnPropertyChanged(nameof(ShowConnectionFields));
        OnPropertyChanged(nameof(ShowSync));
        OnPropertyChanged(nameof(ShowProfile));
        OnPropertyChanged(nameof(ShowPassword));
        OnPropertyChanged(nameof(ShowPrivacy));
        OnPropertyChanged(nameof(ShowAbout));
        RefreshNavSelection();
    }

    partial void OnShowSettingsNavChanged(bool value) => NotifyLayout();

    /// <summary>
    /// Does nothing without a running application. Any name other than "Light" or "Dark" selects
    /// the default variant.
    /// </summary>
    public static void ApplyTheme(string themeName)
    {
        if (Avalonia.Application.Current is null)
        {
            return;
        }

        Avalonia.Application.Current.RequestedThemeVariant = themeName switch
        {
            "Light" => Avalonia.Styling.ThemeVariant.Light,
            "Dark" => Avalonia.Styling.ThemeVariant.Dark,
            _ => Avalonia.Styling.ThemeVariant.Default,
        };
    }
}
