/*
 * Keeps a server-side activity session open while the user is signed in, and ships queued activity
 * blocks to the API. Start creates a client session id and a cancellation source, subscribes to
 * auth and tracking-config events, and starts session creation and three timer loops: heartbeat,
 * periodic drain, and a work-hours recheck. Every config passes through ApplyTrackingConfigAsync,
 * which applies the user's opt-out and decides whether the aggregator runs. The aggregator is
 * built over _queue and raises PendingChanged, which triggers a drain. StopAsync cancels the
 * loops, does a final flush and drain, then ends the server session; shared fields are guarded by
 * _gate.
 */
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;

namespace VelteLin.UI.Services;

public sealed class SessionTracker : IAsyncDisposable
{
    /// <summary>
    /// Delay before each start attempt: the first attempt is immediate, then 1 s, then 2 s, so
    /// there are three attempts in total.
    /// </summary>
    private static readonly int[] StartRetryDelaysMs = [0, 1000, 2000];
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan PendingFlushInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan WorkHoursRecheckInterval = TimeSpan.FromMinutes(1);

    private readonly AppServices _services;
    /// <summary>
    /// Shared with the aggregator, which is constructed over it; DrainPendingAsync peeks batches
    /// from this queue and advances its cursor.
    /// </summary>
    private readonly ActivityPendingQueue _queue = new();
    private readonly ActivityAggregator _aggregator;
    /// <summary>
    /// Guards the session ids, _started, _cts, _startInFlight and _drainInFlight, which event
    /// handlers and loops touch concurrently.
    /// </summary>
    private readonly object _gate = new();

    private CancellationTokenSource? _cts;
    private Task? _heartbeatLoop;
    private Task? _drainLoop;
    private Task? _workHoursLoop;
    /// <summary>
    /// One shared start task, so Start, auth changes and heartbeat ticks that arrive together await
    /// a single attempt instead of opening several server sessions.
    /// </summary>
    private Task? _startInFlight;
    private string? _serverSessionId;
    /// <summary>
    /// StopAsync clears only the server id, so a later Start reuses this client id through ??=.
    /// </summary>
    private string? _clientSessionId;
    /// <summary>
    /// The effective config after opt-out is applied; the work-hours loop reapplies it each minute,
    /// so tracking switches as the window opens or closes.
    /// </summary>
    private TrackingConfig? _lastTrackingConfig;
    /// <summary>
    /// While one drain runs, any other caller returns at once rather than submitting the same
    /// peeked batch twice.
    /// </summary>
    private bool _drainInFlight;
    /// <summary>
    /// Doubled on each failed submit, capped at ActivityBatchQueue.MaxBackoffMs, and reset to 1000
    /// on success; for example, after three straight failures it is 8000.
    /// </summary>
    private int _backoffMs = 1000;
    private bool _started;
    private bool _disposed;

    public SessionTracker(AppServices services)
    {
        _services = services;
        _aggregator = new ActivityAggregator(_queue);
        _aggregator.PendingChanged += OnPendingChanged;
    }

    public void Start()
    {
        lock (_gate)
        {
            // Makes Start idempotent and blocks a restart after DisposeAsync.
            if (_disposed || _started)
            {
                return;
            }

            _started = true;
            _cts = new CancellationTokenSource();
            _clientSessionId ??= Guid.NewGuid().ToString("D");
        }

        _services.AuthService.AuthStateChanged += OnAuthStateChanged;
        _services.UserEvents.TrackingConfigChanged += OnTrackingConfigChanged;

        // The session start is not awaited; if all retries fail, the heartbeat loop calls
        // EnsureSessionAsync on later ticks that find no server id.
        _ = EnsureSessionAsync(_cts!.Token);
        _heartbeatLoop = RunHeartbeatLoopAsync(_cts.Token);
        _drainLoop = RunDrainLoopAsync(_cts.Token);
        _workHoursLoop = RunWorkHoursLoopAsync(_cts.Token);
        // Sends anything already queued without waiting for the first 15 s drain tick.
        _ = DrainPendingAsync();
    }

    public async Task StopAsync(string logoutType)
    {
        CancellationTokenSource? cts;
        string? sessionId;
        lock (_gate)
        {
            if (!_started)
            {
                return;
            }

            // Cleared under the lock, so a second StopAsync returns at once and heartbeat ticks
            // see no session.
            _started = false;
            cts = _cts;
            _cts = null;
            sessionId = _serverSessionId;
            _serverSessionId = null;
        }

        _services.AuthService.AuthStateChanged -= OnAuthStateChanged;
        _services.UserEvents.TrackingConfigChanged -= OnTrackingConfigChanged;

        try
        {
            cts?.Cancel();
        }
        catch
        {
            /* ignore */
        }

        // _cts is already null here, so the final drain submits with CancellationToken.None rather
        // than the cancelled token.
        await StopTrackingAsync();

        // Ends the session only if one was open and the user is still signed in.
        if (!string.IsNullOrWhiteSpace(sessionId) && _services.AuthService.IsAuthenticated)
        {
            try
            {
                await _services.ApiClient
                    .EndActivitySessionAsync(sessionId, logoutType);
            }
            catch
            {
                /* best-effort */
            }
        }

        cts?.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Set before stopping, so a second dispose is a no-op and later Start calls return.
        _disposed = true;
        await StopAsync("app_close");
        _aggregator.PendingChanged -= OnPendingChanged;
        _aggregator.Dispose();
    }

    private void OnAuthStateChanged()
    {
        // If the user has opted out and a config is known, tracking is switched off through a copy
        // and no session is requested; otherwise an auth change tries to ensure a session.
        if (_services.AuthService.CurrentUser?.ActivityTrackingOptOut == true
            && _lastTrackingConfig is not null)
        {
            var optedOut = CloneConfig(_lastTrackingConfig);
            optedOut.Enabled = false;
            optedOut.OptOut = true;
            _ = ApplyTrackingConfigAsync(optedOut);
            return;
        }

        _ = EnsureSessionAsync(CancellationToken.None);
    }

    private void OnTrackingConfigChanged(TrackingConfig config)
    {
        _ = ApplyTrackingConfigAsync(config);
    }

    private void OnPendingChanged()
    {
        _ = DrainPendingAsync();
    }

    private async Task EnsureSessionAsync(CancellationToken cancellationToken)
    {
        if (!_services.AuthService.IsAuthenticated)
        {
            return;
        }

        Task startTask;
        lock (_gate)
        {
            if (!string.IsNullOrWhiteSpace(_serverSessionId))
            {
                return;
            }

            // ??= joins a start that is already running instead of launching another; the first
            // caller's token governs the shared attempt.
            startTask = _startInFlight ??= StartSessionWithRetryAsync(cancellationToken);
        }

        try
        {
            await startTask;
        }
        finally
        {
            lock (_gate)
            {
                // Clears the slot only if it still holds this task, so a newer start created in
                // the meantime is not dropped.
                if (ReferenceEquals(_startInFlight, startTask))
                {
                    _startInFlight = null;
                }
            }
        }
    }

    private async Task StartSessionWithRetryAsync(CancellationToken cancellationToken)
    {
        var platform = ResolvePlatform();
        // Reuses the existing id, so retries and restarts send the same client session id.
        var clientSessionId = _clientSessionId ?? (_clientSessionId = Guid.NewGuid().ToString("D"));
        for (var attempt = 0; attempt < StartRetryDelaysMs.Length; attempt++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var delayMs = StartRetryDelaysMs[attempt];
            if (delayMs > 0)
            {
                try
                {
                    await Task.Delay(delayMs, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }

            // Any failure, including cancellation thrown by the API call, moves on to the next
            // attempt, and the check at the loop head then exits; after the third failure the
            // method returns with no session.
            try
            {
                var result = await _services.ApiClient
                    .StartActivitySessionAsync(platform, clientSessionId, cancellationToken);

                lock (_gate)
                {
                    _serverSessionId = result.SessionId;
                    _clientSessionId = clientSessionId;
                }

                await ApplyTrackingConfigAsync(result.Tracking);
                _aggregator.SetSessionContext(clientSessionId, result.SessionId);
                return;
            }
            catch
            {
                /* retry with backoff */
            }
        }
    }

    private async Task ApplyTrackingConfigAsync(TrackingConfig config)
    {
        // Works on a copy, so the opt-out override never changes the caller's config or the stored
        // _lastTrackingConfig.
        var effective = CloneConfig(config);
        if (_services.AuthService.CurrentUser?.ActivityTrackingOptOut == true)
        {
            effective.OptOut = true;
            effective.Enabled = false;
        }

        _lastTrackingConfig = effective;
        // The aggregator's Enabled comes from WorkHoursHelper.TrackingActiveNow, while
        // _lastTrackingConfig keeps its own Enabled, so a later recheck can turn tracking back on.
        var trackingNow = WorkHoursHelper.TrackingActiveNow(effective);
        _aggregator.SetConfig(new TrackingConfig
        {
            Enabled = trackingNow,
            DetailLevel = effective.DetailLevel,
            OptOut = effective.OptOut,
            IdleThresholdSeconds = effective.IdleThresholdSeconds,
            CategorySchemaVersion = effective.CategorySchemaVersion,
            WorkHoursEnabled = effective.WorkHoursEnabled,
            WorkHoursStart = effective.WorkHoursStart,
            WorkHoursEnd = effective.WorkHoursEnd,
        });

        // When tracking is off, pending blocks are discarded through WipePending, not sent.
        if (!trackingNow)
        {
            _aggregator.WipePending();
            _aggregator.Stop();
            return;
        }

        lock (_gate)
        {
            _aggregator.SetSessionContext(_clientSessionId, _serverSessionId);
        }

        _aggregator.Start();
        await DrainPendingAsync();
    }

    /// <summary>
    /// Flush runs before the final drain so anything it emits can still be sent; all errors are
    /// swallowed so StopAsync goes on to end the session.
    /// </summary>
    private async Task StopTrackingAsync()
    {
        try
        {
            _aggregator.Flush();
            await DrainPendingAsync();
            _aggregator.Stop();
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Submits one peeked batch at a time and advances the cursor only on success, repeating while
    /// the ack reports More; a failed submit leaves the batch queued for the next drain.
    /// </summary>
    private async Task DrainPendingAsync()
    {
        while (true)
        {
            lock (_gate)
            {
                if (_drainInFlight)
                {
                    return;
                }

                _drainInFlight = true;
            }

            ActivityBlocksAck? submitted = null;
            try
            {
                var batch = _queue.PeekBatch(ActivityBatchQueue.DefaultBatchSize);
                // A null batch means nothing is queued; the finally block still clears the flag.
                if (batch is null)
                {
                    return;
                }

                try
                {
                    submitted = await _services.ApiClient
                        .SubmitActivityBlocksAsync(batch, _cts?.Token ?? CancellationToken.None);
                    _queue.AdvanceCursor(batch.BatchId);
                    _backoffMs = 1000;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(
                        $"SessionTracker: batch submit failed ({batch.Blocks.Count} blocks): {ex.GetType().Name}: {ex.Message}");
                    _backoffMs = Math.Min(_backoffMs * 2, ActivityBatchQueue.MaxBackoffMs);
                    // Leaves the loop after the finally block resets the flag; the batch stays
                    // unadvanced.
                    break;
                }
            }
            finally
            {
                lock (_gate)
                {
                    _drainInFlight = false;
                }
            }

            if (submitted?.More != true)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Every 5 minutes this sends a heartbeat, or tries to open a session when none exists;
    /// cancelling the token makes WaitForNextTickAsync throw, which ends the loop.
    /// </summary>
    private async Task RunHeartbeatLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(HeartbeatInterval);
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            string? sessionId;
            lock (_gate)
            {
                sessionId = _serverSessionId;
            }

            if (string.IsNullOrWhiteSpace(sessionId))
            {
                await EnsureSessionAsync(cancellationToken);
                continue;
            }

            try
            {
                await _services.ApiClient
                    .HeartbeatActivitySessionAsync(sessionId, cancellationToken);
            }
            catch
            {
                /* ignore */
            }
        }
    }

    /// <summary>
    /// Drains every 15 s and, after failures, waits an extra _backoffMs, e.g. 15 s plus 8000 ms
    /// after three straight failures.
    /// </summary>
    private async Task RunDrainLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(PendingFlushInterval, cancellationToken);
                await DrainPendingAsync();
                if (_backoffMs > 1000)
                {
                    await Task.Delay(_backoffMs, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Reapplies the config every minute so work-hours boundaries take effect without a config
    /// event; each reapply also drains when tracking is active.
    /// </summary>
    private async Task RunWorkHoursLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(WorkHoursRecheckInterval);
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            if (_lastTrackingConfig is not null)
            {
                await ApplyTrackingConfigAsync(_lastTrackingConfig);
            }
        }
    }

    private static TrackingConfig CloneConfig(TrackingConfig config)
    {
        return new TrackingConfig
        {
            Enabled = config.Enabled,
            DetailLevel = config.DetailLevel,
            OptOut = config.OptOut,
            IdleThresholdSeconds = config.IdleThresholdSeconds,
            CategorySchemaVersion = config.CategorySchemaVersion,
            ClientSessionId = config.ClientSessionId,
            WorkHoursEnabled = config.WorkHoursEnabled,
            WorkHoursStart = config.WorkHoursStart,
            WorkHoursEnd = config.WorkHoursEnd,
        };
    }

    /// <summary>
    /// Platform label sent when a session starts; any OS other than these three reports "desktop".
    /// </summary>
    private static string ResolvePlatform()
    {
        if (OperatingSystem.IsMacOS())
        {
            return "macOS";
        }

        if (OperatingSystem.IsWindows())
        {
            return "Windows";
        }

        if (OperatingSystem.IsLinux())
        {
            return "Linux";
        }

        return "desktop";
    }
}
