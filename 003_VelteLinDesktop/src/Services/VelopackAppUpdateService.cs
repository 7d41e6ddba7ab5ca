/*
 * Wraps a Velopack UpdateManager to check for, download and apply desktop app updates, and reports
 * progress through lock-guarded state plus a StateChanged event. The manager is built lazily from
 * the feed URL returned by AppUpdateFeed.ResolveUrl. ApplyAndRestart only acts once
 * CheckAndDownloadAsync has stored a downloaded update. Otherwise it returns silently.
 * StateChanged is raised outside the lock, so handlers may run on whichever thread resumed after
 * an awaited call.
 */
using VelteLin.Core.Services;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace VelteLin.Desktop.Services;

/// <summary>Desktop (Velopack) updater, exposed through <see cref="VelteLin.Core.Services.PlatformHooks.AppUpdateService"/>.</summary>
/// <remarks>
/// The base URL is resolved by <see cref="AppUpdateFeed.ResolveUrl"/>.
/// </remarks>
public sealed class VelopackAppUpdateService : IAppUpdateService
{
    /// <summary>Public Velopack feed base URL.</summary>
    public const string DefaultFeedUrl = "https://releases.app.example/desktop/";

    /// <summary>
    /// _gate guards _pending, _pendingVersion, _isChecking and _lastError; _manager is assigned in
    /// GetManager without it.
    /// </summary>
    private readonly object _gate = new();
    private UpdateManager? _manager;
    private UpdateInfo? _pending;
    private bool _isChecking;
    private string? _lastError;
    private string? _pendingVersion;

    public bool IsSupported
    {
        get
        {
            // Any exception while building the manager is reported as unsupported rather than
            // thrown.
            try { return GetManager().IsInstalled; }
            catch { return false; }
        }
    }

    public string CurrentVersion
    {
        get
        {
            try
            {
                var v = GetManager().CurrentVersion;
                if (v is not null) return v.ToString();
            }
            catch { }
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";
        }
    }

    public string? PendingVersion
    {
        get { lock (_gate) return _pendingVersion; }
    }

    public bool IsUpdateReady
    {
        get { lock (_gate) return _pending is not null; }
    }

    public bool IsChecking
    {
        get { lock (_gate) return _isChecking; }
    }

    public string? LastError
    {
        get { lock (_gate) return _lastError; }
    }

    public event Action? StateChanged;

    public async Task CheckAndDownloadAsync(CancellationToken cancellationToken = default)
    {
        UpdateManager mgr;
        try { mgr = GetManager(); }
        catch (Exception ex)
        {
            SetError(ex.Message);
            return;
        }

        // Returns without touching state or raising StateChanged, so IsChecking stays false.
        if (!mgr.IsInstalled)
        {
            Console.WriteLine("[app-update] skipped (not an installed Velopack package)");
            return;
        }

        lock (_gate)
        {
            // Test and set happen in one lock, so a second concurrent call returns at once while a
            // check is running.
            if (_isChecking) return;
            _isChecking = true;
            _lastError = null;
        }
        RaiseStateChanged();

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var update = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            // A null result means the feed has nothing newer; any earlier pending update is
            // dropped.
            if (update is null)
            {
                lock (_gate)
                {
                    _pending = null;
                    _pendingVersion = null;
                    _isChecking = false;
                }
                Console.WriteLine("[app-update] no update available");
                RaiseStateChanged();
                return;
            }

            var version = update.TargetFullRelease.Version.ToString();
            Console.WriteLine($"[app-update] downloading {version}");
            await mgr.DownloadUpdatesAsync(update).ConfigureAwait(false);
            // The token is only checked before the check and after the download; the Velopack
            // calls themselves receive no token.
            cancellationToken.ThrowIfCancellationRequested();

            lock (_gate)
            {
                _pending = update;
                _pendingVersion = version;
                _isChecking = false;
                _lastError = null;
            }
            Console.WriteLine($"[app-update] ready to apply {version}");
            RaiseStateChanged();
        }
        catch (OperationCanceledException)
        {
            // Cancellation clears only the busy flag; a previously stored pending update is kept.
            lock (_gate) _isChecking = false;
            RaiseStateChanged();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[app-update] check/download failed: {ex.Message}");
            lock (_gate)
            {
                _isChecking = false;
                _lastError = ex.Message;
            }
            RaiseStateChanged();
        }
    }

    public void ApplyAndRestart()
    {
        UpdateInfo? pending;
        // Snapshot under the lock so the null check and the apply use the same update.
        lock (_gate) pending = _pending;
        if (pending is null) return;

        try
        {
            // Explicit, deliberate shutdown — suppress the dirty-shutdown detector before Velopack kills us.
            CrashLogService.Default.EndSessionClean();
            // If this throws, the session has already been marked clean and the message is stored
            // through SetError.
            GetManager().ApplyUpdatesAndRestart(pending);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[app-update] apply failed: {ex.Message}");
            SetError(ex.Message);
        }
    }

    private UpdateManager GetManager()
    {
        // The manager is cached after the first successful build; if construction throws, _manager
        // stays null and the next call retries.
        if (_manager is not null) return _manager;

        var baseUrl = AppUpdateFeed.ResolveUrl();
        var source = new SimpleWebSource(baseUrl);
        _manager = new UpdateManager(source, (UpdateOptions?)null, (IVelopackLocator?)null);
        return _manager;
    }

    private void SetError(string message)
    {
        lock (_gate) _lastError = message;
        RaiseStateChanged();
    }

    /// <summary>
    /// Handlers run synchronously on the calling thread; with no subscribers nothing happens.
    /// </summary>
    private void RaiseStateChanged() => StateChanged?.Invoke();
}
