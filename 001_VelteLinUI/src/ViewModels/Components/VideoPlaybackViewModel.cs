/*
 * Drives one lazily created video playback session for a view and turns the session's pushed
 * snapshots into bindable properties and command states. The first Play builds the session through
 * the factory. The session then reports state back through a callback, and updates are applied
 * only while that session is still current. A request counter, bumped by Play, Pause and Close,
 * cancels a deferred start when a newer action arrives. Scrubbing keeps a local progress until it
 * is committed as a seek. Frame capture pauses playback and waits for the player's snapshot event
 * before returning a temporary PNG path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Components;

/// <summary>Shared playback state used by upload preview and dataset review.</summary>
public sealed partial class VideoPlaybackViewModel : ObservableObject
{
    /// <summary>
    /// Receives the callback that the session calls with each new snapshot; by default it builds a
    /// RevisionPlaybackSession over a LibVLC instance.
    /// </summary>
    private readonly Func<Action<PlaybackSnapshot>, IVideoPlaybackSession> _createSession;

    /// <summary>
    /// Stays null until the first Play and is reset to null by Close.
    /// </summary>
    private IVideoPlaybackSession? _session;
    /// <summary>
    /// The URL is resolved only when playback actually starts, in FinishStart; null means there is
    /// no source.
    /// </summary>
    private Func<string?>? _url;
    private string? _sourceId;
    private PlaybackSnapshot _snapshot = new(PlaybackState.Ready, 0, 0, false, false, false, "");
    /// <summary>
    /// Generation counter: a deferred start captures the current value and gives up if Play, Pause
    /// or Close has changed it in the meantime.
    /// </summary>
    private int _playRequest;
    private DispatcherTimer? _outputWaitTimer;
    /// <summary>
    /// Fraction from 0 to 1 of the thumb position while the user drags; it is ignored when not
    /// scrubbing.
    /// </summary>
    private double _scrubProgress;

    public IReadOnlyList<int> FpsOptions { get; } = [24, 25, 30, 60];
    [ObservableProperty]
    private int _fps = 25;

    public VideoPlaybackViewModel(Func<Action<PlaybackSnapshot>, IVideoPlaybackSession>? createSession = null)
    {
        _createSession = createSession
            ?? (update => new RevisionPlaybackSession(LibVlcBootstrap.CreateLibVlc(false), update));
    }

    public PlaybackSnapshot Snapshot => _snapshot;
    public MediaPlayer? MediaPlayer => _session?.Player;
    public bool HasSource => _url is not null;
    public bool HasMedia => _snapshot.Duration > 0;
    public bool CanStop => _session is not null;
    public bool IsScrubbing { get; private set; }
    public bool IsSeeking => _snapshot.State == PlaybackState.Seeking;
    public bool IsBusy => _snapshot.State is PlaybackState.Loading or PlaybackState.Seeking;
    public bool WantsPlayback => _snapshot.WantsPlayback;
    public bool IsMuted => _snapshot.Muted;
    public bool CanSeek => _snapshot.CanSeek && !IsScrubbing;
    public bool CanScrub => _snapshot.CanSeek;
    public bool CanStep => CanSeek && !IsBusy;
    public bool CanCapture => HasMedia && !IsBusy && !IsScrubbing
        && _snapshot.State != PlaybackState.Error;
    public double DurationSeconds => _snapshot.Duration / 1000.0;
    /// <summary>
    /// A 100 s video gives 5/100 = 0.05 of the range per small step; a 3 s video gives min(1, 1.67)
    /// = 1.
    /// </summary>
    public double SeekSmallChange => DurationSeconds > 0 ? Math.Min(1, 5 / DurationSeconds) : 0;
    public double SeekLargeChange => DurationSeconds > 0 ? Math.Min(1, 10 / DurationSeconds) : 0;
    /// <summary>
    /// While scrubbing, the position follows the dragged thumb instead of the player's reported
    /// time.
    /// </summary>
    public double PositionSeconds => IsScrubbing ? _scrubProgress * DurationSeconds : _snapshot.Time / 1000.0;
    /// <summary>
    /// For example, 83.4567 s rounds to 83457 ms and formats as "01:23:457".
    /// </summary>
    public string PositionLabel => FormatPosition((long)Math.Round(PositionSeconds * 1000));
    public string ClockLabel => $"{FormatClock((long)Math.Round(PositionSeconds * 1000))} / {FormatClock(_snapshot.Duration)}";
    public string ToggleLabel => WantsPlayback ? "Duraklat" : _snapshot.State == PlaybackState.Error ? "Yeniden dene" : "Oynat";
    public string MuteLabel => IsMuted ? "Sesi aç" : "Sesi kapat";
    public string StatusLabel => IsScrubbing
        ? $"Seçilen zaman: {PositionLabel}"
        : _snapshot.State switch
        {
            PlaybackState.Loading => "Video yükleniyor…",
            PlaybackState.Seeking => "Kare aranıyor…",
            PlaybackState.Error => _snapshot.Error,
            PlaybackState.Ended => "Video bitti",
            PlaybackState.Ready when HasSource => "Oynatmaya hazır",
            PlaybackState.Ready => "Video seçilmedi",
            _ => ""
        };

    public double Progress
    {
        // For example, a time of 30000 ms in a 120000 ms video gives 0.25; the result is clamped
        // to 0..1 if time runs past the duration.
        get => IsScrubbing ? _scrubProgress
            : _snapshot.Duration <= 0 ? 0 : Math.Clamp(_snapshot.Time / (double)_snapshot.Duration, 0, 1);
        set
        {
            // NaN, infinity and media that cannot seek are ignored.
            if (!double.IsFinite(value) || !CanScrub) return;
            value = Math.Clamp(value, 0, 1);
            // During a drag only the local value moves; a direct set outside a drag seeks at once.
            if (IsScrubbing) { _scrubProgress = value; Notify(); }
            else Seek(value * DurationSeconds);
        }
    }

    public void SetSource(string? id, Func<string?>? url)
    {
        // A different id tears down the current session; the same id keeps playback running and
        // only replaces the URL factory.
        if (_sourceId != id) Close();
        _sourceId = id;
        // A blank id clears the source even when a URL factory is given, which disables playback
        // commands.
        _url = string.IsNullOrWhiteSpace(id) ? null : url;
        Notify();
    }

    private void Apply(PlaybackSnapshot snapshot)
    {
        _snapshot = snapshot;
        // A session that stops allowing seeks also ends any drag in progress.
        if (!snapshot.CanSeek) IsScrubbing = false;
        Notify();
    }

    private void Notify()
    {
        // An empty property name tells bindings that every property changed, since most of them
        // derive from the snapshot.
        OnPropertyChanged(string.Empty);
        // CanExecute of these commands reads derived properties, so it must be re-queried after
        // each change.
        TogglePlaybackCommand.NotifyCanExecuteChanged();
        StepBackCommand.NotifyCanExecuteChanged(); StepForwardCommand.NotifyCanExecuteChanged();
        StepTenBackCommand.NotifyCanExecuteChanged(); StepTenForwardCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
        ToggleMuteCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(HasSource))]
    private void TogglePlayback()
    {
        if (WantsPlayback) Pause();
        else Play();
    }

    public void Play()
    {
        if (_url is null) return;
        // Drops a pending drag without seeking.
        EndScrub(false);
        // A session in the Error state is discarded so that a retry starts with a fresh session.
        if (_snapshot.State == PlaybackState.Error) Close();
        try
        {
            if (_session is null)
            {
                IVideoPlaybackSession? created = null;
                created = _createSession(snapshot =>
                {
                    // Snapshots from a session that has since been closed or replaced are dropped.
                    if (ReferenceEquals(created, _session)) Apply(snapshot);
                });
                _session = created;
            }
            var session = _session;
            // The captured number lets StartWhenOutputReady detect that a later action has
            // superseded this request.
            var request = ++_playRequest;
            CancelOutputWait();
            Apply(_snapshot with { State = PlaybackState.Loading, WantsPlayback = true, Error = "" });
            // Let Avalonia attach the native video view before VLC asks for it.
            Dispatcher.UIThread.Post(
                () => StartWhenOutputReady(session, request),
                DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
            // Covers failures from the factory or from applying state.
            Apply(_snapshot with { State = PlaybackState.Error, WantsPlayback = false, CanSeek = false, Error = ex.Message });
        }
    }

    public void Pause()
    {
        // Invalidates a start still waiting for the video output, so that this pause wins over it.
        ++_playRequest;
        CancelOutputWait();
        Run(() => _session?.Pause());
        // The state becomes Paused when media is loaded and Ready otherwise.
        if (WantsPlayback) Apply(_snapshot with
        {
            WantsPlayback = false,
            State = HasMedia ? PlaybackState.Paused : PlaybackState.Ready
        });
    }

    public bool Seek(double seconds)
    {
        if (!CanSeek || !double.IsFinite(seconds)) return false;
        var accepted = false;
        // The target is clamped to 0..duration and converted to ms, e.g. 12.3456 s becomes 12346.
        // The result is false when there is no session, the session refuses, or the call throws.
        Run(() => accepted = _session?.Seek((long)Math.Round(Math.Clamp(seconds, 0, DurationSeconds) * 1000)) == true);
        return accepted;
    }

    public void BeginScrub()
    {
        if (!CanScrub || IsScrubbing) return;
        // The drag starts from the current progress so the thumb does not jump.
        _scrubProgress = Progress;
        IsScrubbing = true;
        Notify();
    }

    public void EndScrub(bool commit)
    {
        if (!IsScrubbing) return;
        var seconds = _scrubProgress * DurationSeconds;
        // Must be cleared before Seek, because CanSeek is false while scrubbing and the seek would
        // be rejected.
        IsScrubbing = false;
        if (commit) Seek(seconds);
        Notify();
    }

    [RelayCommand(CanExecute = nameof(CanStep))] private void StepBack() => Step(-1);
    [RelayCommand(CanExecute = nameof(CanStep))] private void StepForward() => Step(1);
    [RelayCommand(CanExecute = nameof(CanStep))] private void StepTenBack() => Step(-10);
    [RelayCommand(CanExecute = nameof(CanStep))] private void StepTenForward() => Step(10);
    [RelayCommand(CanExecute = nameof(CanStop))] private void Stop() => Close();

    public void Step(int frames)
    {
        // The FPS value is clamped to 1..120 before it is passed to the session.
        if (CanStep && frames != 0) Run(() => _session?.Step(frames, Math.Clamp(Fps, 1, 120)));
    }

    [RelayCommand(CanExecute = nameof(HasMedia))]
    private void ToggleMute() => Run(() => _session?.ToggleMute());

    /// <summary>
    /// Any exception from a session call becomes an Error snapshot instead of propagating to the
    /// UI.
    /// </summary>
    private void Run(Action operation)
    {
        try { operation(); }
        catch (Exception ex)
        {
            Apply(_snapshot with
            {
                State = PlaybackState.Error,
                WantsPlayback = false,
                CanSeek = false,
                Error = ex.Message
            });
        }
    }

    public void Close()
    {
        ++_playRequest;
        CancelOutputWait();
        IsScrubbing = false;
        var session = _session;
        // The field is cleared before the reset snapshot and before closing, so late callbacks
        // from the old session fail the reference check.
        _session = null;
        Apply(new PlaybackSnapshot(PlaybackState.Ready, 0, 0, false, false, false, ""));
        session?.Close();
    }

    /// <remarks>Playback may outlive the panel that started it, so the request is
    /// cancelled only when its own session, source, or another play request changes.</remarks>
    private void StartWhenOutputReady(IVideoPlaybackSession session, int request)
    {
        // Stops if Play, Pause or Close ran since this start was posted, or if the source was
        // cleared.
        if (request != _playRequest || !ReferenceEquals(session, _session) || _url is null) return;
        if (IsOutputReady(session))
        {
            FinishStart();
            return;
        }

        var waitStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        // Polls every 25 ms for up to 3 s for the native surface; each tick re-checks the same
        // cancellation conditions.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
        _outputWaitTimer = timer;
        timer.Tick += (_, _) =>
        {
            if (request != _playRequest || !ReferenceEquals(session, _session) || _url is null)
            {
                CancelOutputWait();
            }
            else if (IsOutputReady(session))
            {
                CancelOutputWait();
                FinishStart();
            }
            else if (System.Diagnostics.Stopwatch.GetElapsedTime(waitStarted) > TimeSpan.FromSeconds(3))
            {
                CancelOutputWait();
                Apply(_snapshot with
                {
                    State = PlaybackState.Error,
                    WantsPlayback = false,
                    CanSeek = false,
                    Error = "Video yüzeyi hazırlanamadı. Paneli yeniden açıp deneyin."
                });
            }
        };
        timer.Start();

        void FinishStart()
        {
            if (request != _playRequest || !ReferenceEquals(session, _session) || _url is null) return;
            try
            {
                // The URL factory is called only now, at the moment playback starts.
                session.Play(_url());
            }
            catch (Exception ex)
            {
                Apply(_snapshot with
                {
                    State = PlaybackState.Error,
                    WantsPlayback = false,
                    CanSeek = false,
                    Error = ex.Message
                });
            }
        }
    }

    private void CancelOutputWait()
    {
        _outputWaitTimer?.Stop();
        _outputWaitTimer = null;
    }

    private static bool IsOutputReady(IVideoPlaybackSession session)
        => !OperatingSystem.IsMacOS() || session.Player is null || session.Player.NsObject != IntPtr.Zero;

    /// <summary>Capture the displayed frame and stop at it for precise review.</summary>
    public async System.Threading.Tasks.Task<string> CaptureFrameAsync()
    {
        var player = MediaPlayer;
        if (player is null || !CanCapture)
            throw new InvalidOperationException("Önce videoyu oynatıp hedef karenin yüklenmesini bekleyin.");
        // Pausing keeps the view on the frame being captured.
        Pause();
        var path = Path.Combine(Path.GetTempPath(), $"zallelor-frame-{Guid.NewGuid():N}.png");
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // player's event handler.
        var completion = new System.Threading.Tasks.TaskCompletionSource(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        void OnSnapshot(object? sender, MediaPlayerSnapshotTakenEventArgs e)
        {
            // Matching the path ignores snapshot events raised by other captures.
            if (e.Filename == path) completion.TrySetResult();
        }
        player.SnapshotTaken += OnSnapshot;
        try
        {
            // Width/height 0 keeps the video's original size.
            if (!player.TakeSnapshot(0, path, 0, 0))
                throw new InvalidOperationException("Oynatıcıdan görüntü alınamadı.");
            // WaitAsync throws TimeoutException after 5 s, and the catch block then removes any
            // file written so far.
            await completion.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // If the session was closed or replaced during the wait, the frame belongs to another
            // video.
            if (!ReferenceEquals(player, MediaPlayer))
                throw new InvalidOperationException("Video değişti. Yeni videoda tekrar kare seçin.");
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
                throw new InvalidOperationException("Oynatıcı görüntüyü kaydedemedi.");
            return path;
        }
        catch
        {
            // Removes a partial or orphaned file and rethrows the original error.
            try { File.Delete(path); } catch { /* best effort */ }
            throw;
        }
        finally
        {
            // Always unsubscribes so the handler does not outlive this capture.
            player.SnapshotTaken -= OnSnapshot;
        }
    }

    private static string FormatPosition(long ms) =>
        $"{ms / 60_000:D2}:{ms / 1000 % 60:D2}:{ms % 1000:D3}";
    private static string FormatClock(long ms) =>
        ms < 3_600_000 ? $"{ms / 60_000:D2}:{ms / 1000 % 60:D2}"
        : $"{ms / 3_600_000}:{ms / 60_000 % 60:D2}:{ms / 1000 % 60:D2}";
}
