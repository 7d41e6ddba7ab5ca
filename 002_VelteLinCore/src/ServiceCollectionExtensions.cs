/*
 * Builds the application's shared service graph and then runs its startup sequence.
 * CreateAppServices wires one HTTP pipeline: a sockets handler from NetworkRouteResolver, wrapped
 * by JwtAuthHandler, inside an HttpClient. It passes the same LanConnectOverride instance to that
 * handler, the API client, the user-events service and the resolver, so one object is shared by
 * all of them. AppServices holds the result, and its InitializeAsync loads settings, picks a
 * backend route, restores the session and starts the notification services, in that order.
 */
using System.Net.Http;
using VelteLin.Core.Api;
using VelteLin.Core.Services;

namespace VelteLin.Core;

public static class ServiceCollectionExtensions
{
    public static AppServices CreateAppServices(
        IFilePickerService? filePicker = null,
        IClipboardService? clipboard = null,
        IUriLauncher? uriLauncher = null,
        object? layoutState = null,
        IPushNotificationService? pushNotifications = null,
        IAppUpdateService? appUpdate = null,
        IOsNotificationService? osNotifications = null)
    {
        var appSettings = new FileAppSettings();
        var tokenStore = new SecureTokenStore();
        var unreadStore = new UnreadStore();
        var chatPreferences = new ChatPreferencesStore();
        var lanOverride = new LanConnectOverride();
        var inner = NetworkRouteResolver.CreateSocketsHandler(lanOverride);
        // The JWT handler wraps the sockets handler, so every request ApiClient sends through this
        // HttpClient passes through JwtAuthHandler before reaching the connection layer.
        var jwt = new JwtAuthHandler(tokenStore, appSettings) { InnerHandler = inner };
        // HttpClient.Timeout applies to every request on this client, so any shorter per-request
        // limit has to come from a cancellation token.
        var http = new HttpClient(jwt) { Timeout = TimeSpan.FromHours(1) };
        var api = new ApiClient(http, appSettings, lanOverride);
        var authService = new AuthService(api, tokenStore);
        var thumbnailCache = new ThumbnailCache();
        var userEvents = new UserEventsService(api, tokenStore, appSettings, unreadStore, chatPreferences, jwt, lanOverride, authService);
        // Wired after both objects exist: session expiry raised by the HTTP handler goes to
        // AuthService, which the handler is not given in its constructor.
        jwt.SessionExpired += authService.HandleSessionExpired;
        var networkResolver = new NetworkRouteResolver(appSettings, lanOverride);
        var departmentContext = new DepartmentContext(api, appSettings);

        return new AppServices(
            appSettings,
            tokenStore,
            api,
            authService,
            jwt,
            unreadStore,
            chatPreferences,
            userEvents,
            thumbnailCache,
            networkResolver,
            lanOverride,
            filePicker: filePicker ?? new NullFilePickerService(),
            clipboard: clipboard ?? new NullClipboardService(),
            uriLauncher: uriLauncher ?? new NullUriLauncher(),
            departmentContext: departmentContext,
            layoutState: layoutState,
            pushNotifications: pushNotifications ?? new NullPushNotificationService(),
            appUpdate: appUpdate ?? PlatformHooks.AppUpdateService ?? new NullAppUpdateService(),
            osNotifications: osNotifications ?? PlatformHooks.OsNotifications ?? new NullOsNotificationService());
    }
}

/// <summary>
/// Holder for the services built above; every property is get-only and set once in the constructor.
/// </summary>
public sealed class AppServices
{
    /// <summary>
    /// 0 until InitializeAsync first subscribes the crash-flush handler, then 1; the Interlocked
    /// swap means repeated or concurrent InitializeAsync calls subscribe only once.
    /// </summary>
    private int _crashFlushHooked;

    public AppServices(
        IAppSettings appSettings,
        ITokenStore tokenStore,
        IApiClient apiClient,
        AuthService authService,
        JwtAuthHandler jwtHandler,
        UnreadStore unreadStore,
        ChatPreferencesStore chatPreferences,
        UserEventsService userEvents,
        ThumbnailCache thumbnailCache,
        NetworkRouteResolver networkResolver,
        LanConnectOverride lanConnectOverride,
        IFilePickerService filePicker,
        IClipboardService clipboard,
        IUriLauncher uriLauncher,
        DepartmentContext departmentContext,
        object? layoutState = null,
        IPushNotificationService? pushNotifications = null,
        IAppUpdateService? appUpdate = null,
        IOsNotificationService? osNotifications = null)
    {
        AppSettings = appSettings;
        TokenStore = tokenStore;
        ApiClient = apiClient;
        AuthService = authService;
        JwtHandler = jwtHandler;
        UnreadStore = unreadStore;
        ChatPreferences = chatPreferences;
        UserEvents = userEvents;
        ThumbnailCache = thumbnailCache;
        NetworkResolver = networkResolver;
        LanConnectOverride = lanConnectOverride;
        FilePicker = filePicker;
        Clipboard = clipboard;
        UriLauncher = uriLauncher;
        DepartmentContext = departmentContext;
        LayoutState = layoutState;
        // These three are defaulted again so a caller using this constructor directly never gets
        // null for them; only LayoutState may stay null.
        PushNotifications = pushNotifications ?? new NullPushNotificationService();
        AppUpdate = appUpdate ?? new NullAppUpdateService();
        OsNotifications = osNotifications ?? new NullOsNotificationService();
    }

    public IAppSettings AppSettings { get; }
    public ITokenStore TokenStore { get; }
    public IApiClient ApiClient { get; }
    public AuthService AuthService { get; }
    public JwtAuthHandler JwtHandler { get; }
    public UnreadStore UnreadStore { get; }
    public ChatPreferencesStore ChatPreferences { get; }
    public UserEventsService UserEvents { get; }
    public ThumbnailCache ThumbnailCache { get; }
    public NetworkRouteResolver NetworkResolver { get; }
    public LanConnectOverride LanConnectOverride { get; }
    public IFilePickerService FilePicker { get; }
    public IClipboardService Clipboard { get; }
    public IUriLauncher UriLauncher { get; }
    public DepartmentContext DepartmentContext { get; }
    public IPushNotificationService PushNotifications { get; }
    public IAppUpdateService AppUpdate { get; }
    public IOsNotificationService OsNotifications { get; }

    /// <summary>
    /// Optional shell navigation abstraction.
    /// Null in unit tests / non-UI hosts.
    /// </summary>
    public object? LayoutState { get; }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Settings load outside the try block, so a failure here ends initialization; the backend
        // choice below needs them loaded.
        await AppSettings.LoadAsync(cancellationToken);
        try
        {
            // The VELTELIN_BACKEND_URL environment variable is only consulted when the settings
            // are the file-backed kind. When ApplyRuntimeBackendUrl returns true, the LAN override
            // is cleared and route resolution is skipped; otherwise the resolver chooses the
            // route.
            if (AppSettings is FileAppSettings fileSettings &&
                fileSettings.ApplyRuntimeBackendUrl(
                    Environment.GetEnvironmentVariable("VELTELIN_BACKEND_URL")))
            {
                LanConnectOverride.Clear();
            }
            else
            {
                await NetworkResolver.ResolveAndApplyAsync(cancellationToken);
            }
        }
        catch
        {
            // Non-fatal — resolver failure falls back to the configured URL.
        }

        // Tokens load before AuthService initializes, and IsAuthenticated is read right after that
        // initialization.
        await TokenStore.LoadAsync(cancellationToken);
        await AuthService.InitializeAsync(cancellationToken);
        // Restore-session path doesn't go through SignInAsync — without this,
        // a user who crashed before the upload finished would never see their
        // local crash log uploaded again. Best-effort, fire-and-forget.
        if (AuthService.IsAuthenticated)
        {
            // The returned task is not awaited, so startup does not wait for the upload and its
            // outcome is not observed here.
            CrashReportUploader.FlushPendingAsync(ApiClient);
        }
        // If a sign-in happens after cold start (existing tokens missing on disk), re-flush.
        // Only one hook: a second InitializeAsync must not attach a duplicate subscription.
        if (System.Threading.Interlocked.Exchange(ref _crashFlushHooked, 1) == 0)
        {
            AuthService.AuthStateChanged += OnAuthStateChangedForCrashFlush;
        }
        // Notification services start last, after the session state is settled.
        await PushNotifications.InitializeAsync(cancellationToken);
        await OsNotifications.InitializeAsync(cancellationToken);
    }

    /// <summary>
    /// Runs on every AuthStateChanged. Sign-outs return early, and each change raised while signed
    /// in starts another unawaited flush.
    /// </summary>
    private void OnAuthStateChangedForCrashFlush()
    {
        if (!AuthService.IsAuthenticated)
        {
            return;
        }
        CrashReportUploader.FlushPendingAsync(ApiClient);
    }
}
