using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia.Threading;
using LibVLCSharp.Shared;

namespace VelteLin.UI.Services;

/// <summary>
/// Authoritative state for one playback session. Hidden player events can arrive after
/// another revision is visible, so the page applies only snapshots from its current session.
/// </summary>
public sealed record PlaybackSnapshot(
    PlaybackState State = PlaybackState.Ready,
    long Time = 0,
    long Duration = 0,
    bool WantsPlayback = false,
    bool Muted = false,
    bool CanSeek = false,
    string Error = "");

/// <summary>A revision-bound LibVLC session. It owns one MediaPlayer and never reuses a
/// Media instance. Close invalidates the page; player teardown and engine release run off UI.</summary>
public sealed class RevisionPlaybackSession : IVideoPlaybackSession
{
    /// <summary>
    /// Created by the caller, but owned by this session from construction: it is disposed if the
    /// player cannot be created, and again when the session closes.
    /// </summary>
    private readonly LibVLC _engine;
    private readonly MediaPlayer _player;
    private readonly Action<PlaybackSnapshot> _update;
    private bool _ended;
    private bool _closed;
    private bool _started;
    private string _failure = "";
    /// <summary>
    /// While set, the page shows the seek target instead of the player's time. It is cleared only
    /// once a frame is displayed near the target, or by an error, the end of the media, or closing.
    /// </summary>
    private long? _seekTarget;
    /// <summary>
    /// Holds only the latest seek requested during an active seek; earlier requests are
    /// overwritten, not queued.
    /// </summary>
    private long? _pendingSeekTarget;
    private bool _seekAwaitingResume;
    private bool _wantPlaying;
    /// <summary>
    /// The displayed-picture count taken when the seek starts; a higher count later shows that a
    /// new frame has been drawn.
    /// </summary>
    private int _framesBeforeSeek;
    private long _seekStartedAt;
    private readonly DispatcherTimer _seekTimer;

    public MediaPlayer Player => _player;

    public RevisionPlaybackSession(LibVLC engine, Action<PlaybackSnapshot> update)
    {
        _update = update;
        // Polls about 30 times a second, so a seek completes even when no TimeChanged event fires,
        // for example while the player is paused.
        _seekTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _seekTimer.Tick += (_, _) =>
        {
            try { CheckSeekFrame(); }
            catch (Exception ex) { Fail(ex.Message); }
        };
        _engine = engine;
        try
        {
            _player = LibVlcBootstrap.CreateMediaPlayer(_engine);
        }
        catch
        {
            _engine.Dispose();
            throw;
        }

        // Player events arrive on LibVLC threads; marshalling them to the UI thread and dropping
        // them after Close stops a closed session from publishing over a newer one.
        void Post(Action action) => Dispatcher.UIThread.Post(() =>
        {
            if (_closed) return;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Fail(ex.Message);
            }
        });
        _player.TimeChanged += (_, _) => Post(() =>
        {
            if (_seekTarget != null) CheckSeekFrame(); else Publish();
        });
        _player.LengthChanged += (_, _) => Post(Publish);
        _player.Playing += (_, _) => Post(() =>
        {
            if (_seekAwaitingResume) ContinueSeekAfterResume();
            // Playback can start as a side effect of a seek or resume. If the page asked for pause
            // and no seek is running, the player is paused again.
            if (!_wantPlaying && _seekTarget == null) _player.SetPause(true);
            Publish();
        });
        _player.Buffering += (_, _) => Post(Publish);
        _player.Paused += (_, _) => Post(Publish);
        _player.EndReached += (_, _) => Post(() =>
        {
            FinishSeek();
            _wantPlaying = false;
            _ended = true;
            _started = false;
            Publish();
        });
        _player.EncounteredError += (_, _) => Post(() => Fail("Video açılamadı. Bağlantıyı kontrol edip yeniden deneyin."));
    }

    private void Publish()
    {
        var duration = Math.Max(0, _player.Length);
        // The order sets precedence: closed, then error, then seeking, then ended, and so on. A
        // seek in flight therefore hides Buffering and Playing.
        var state = _closed ? PlaybackState.Closed
            : _failure.Length > 0 ? PlaybackState.Error
            : _seekTarget != null ? PlaybackState.Seeking
            : _ended ? PlaybackState.Ended
            : !_started ? PlaybackState.Ready
            : _wantPlaying && (_player.State == VLCState.Opening || _player.State == VLCState.Buffering) ? PlaybackState.Buffering
            : _wantPlaying ? PlaybackState.Playing
            : PlaybackState.Paused;
        _update(new PlaybackSnapshot(
            state,
            _pendingSeekTarget ?? _seekTarget ?? (_ended ? duration : Math.Max(0, _player.Time)),
            duration,
            _wantPlaying,
            _player.Mute,
            _started && duration > 0 && _player.IsSeekable && _failure.Length == 0,
            _failure));
    }

    private void Fail(string message)
    {
        FinishSeek();
        _wantPlaying = false;
        _started = false;
        _failure = message;
        Publish();
    }

    private int DisplayedFrames()
    {
        // The player's Media getter returns a reference that has to be disposed here.
        using var media = _player.Media;
        return media?.Statistics.DisplayedPictures ?? 0;
    }

    private void FinishSeek()
    {
        _seekTarget = null; _pendingSeekTarget = null; _seekAwaitingResume = false; _seekTimer.Stop();
    }

    private void ContinueSeekAfterResume()
    {
        if (!_seekAwaitingResume || _seekTarget is not { } target) return;
        _seekAwaitingResume = false;
        _framesBeforeSeek = DisplayedFrames();
        _seekStartedAt = Stopwatch.GetTimestamp();
        _player.Time = target;
    }

    private void CheckSeekFrame()
    {
        if (_closed || _seekTarget is not { } target) return;
        if (_seekAwaitingResume)
        {
            if (_player.State == VLCState.Playing) ContinueSeekAfterResume();
            else if (Stopwatch.GetElapsedTime(_seekStartedAt) > TimeSpan.FromSeconds(10)) Fail("Video sürdürülürken hedef kare yüklenemedi. Yeniden deneyin.");
            return;
        }
        // Accepts a frame within 1000 ms of the target, because the player may land on a nearby
        // frame rather than exactly on the target.
        if (DisplayedFrames() > _framesBeforeSeek && Math.Abs(_player.Time - target) <= 1000)
        {
            // Starts the queued seek only after the current one has drawn its frame, so seeks
            // never overlap.
            if (_pendingSeekTarget is { } pending && pending != target)
            {
                _pendingSeekTarget = null;
                StartSeek(pending);
                return;
            }
            if (!_wantPlaying) _player.SetPause(true);
            FinishSeek(); Publish(); return;
        }
        if (Stopwatch.GetElapsedTime(_seekStartedAt) > TimeSpan.FromSeconds(10))
        {
            _player.SetPause(true);
            Fail("Hedef kare zamanında yüklenemedi. Yeniden deneyin.");
        }
    }

    public bool Play(string url)
    {
        if (_closed) return false;
        _wantPlaying = true; _failure = ""; _ended = false;
        if (_started && (_player.State == VLCState.Opening || _player.State == VLCState.Buffering))
        {
            Publish();
            return true;
        }
        if (!_started)
        {
            using var media = new Media(_engine, url, FromType.FromLocation);
            // Keep remote HLS reads continuously ahead of decode, like a native player.
            media.AddOption(":network-caching=300");
            // The signed master URL has no file extension; selecting FFmpeg's HLS demuxer
            // directly is more robust on macOS/Linux than relying only on the autodetector.
            media.AddOption(":demux=avformat");
            // Do not let a late desktop frame be skipped in favor of wall-clock catch-up.
            media.AddOption(":no-avcodec-hurry-up");
            media.AddOption(":no-skip-frames");
            media.AddOption(":no-drop-late-frames");
            media.AddOption(":no-avcodec-corrupted");
            if (OperatingSystem.IsMacOS())
            {
                // Request only software decode through avcodec.
                media.AddOption(":codec=avcodec");
                media.AddOption(":avcodec-hw=none");
                media.AddOption(":avcodec-threads=2");
            }
            // The media is disposed right after this call, and later plays resume the same player
            // without a new Media, so a Media instance is never reused.
            _started = _player.Play(media);
        }
        else _started = _player.Play();
        if (!_started) Fail("Video başlatılamadı. Yeniden deneyin.");
        else Publish();
        return _started;
    }

    public void Pause()
    {
        if (_closed) return;
        _wantPlaying = false;
        // A seek may reach its exact frame while paused. Do not let a late pause request
        // leak back into the seek pump and resume the media.
        if (_seekTarget == null && _started) _player.SetPause(true);
        Publish();
    }

    public void ToggleMute()
    {
        if (_closed) return;
        _player.Mute = !_player.Mute;
        Publish();
    }

    public bool Seek(long milliseconds)
    {
        if (_closed || !_started || !_player.IsSeekable || _player.Length <= 0) return false;
        // Clamps to the range 0 to Length − 1. For example, with a 60000 ms video, a request for
        // 70000 ms becomes 59999.
        var target = Math.Clamp(milliseconds, 0, Math.Max(0, _player.Length - 1));
        if (_seekTarget != null)
        {
            // Once a seek starts, its decoded frame remains the page's stable image. Any
            // interaction before that frame is ready must not jump back to player.Time.
            _pendingSeekTarget = target;
            Publish();
            return true;
        }
        StartSeek(target);
        return true;
    }

    private void StartSeek(long target)
    {
        _framesBeforeSeek = DisplayedFrames();
        _seekStartedAt = Stopwatch.GetTimestamp();
        _seekTarget = target;
        _seekTimer.Start();
        if (!_wantPlaying && _player.State == VLCState.Paused)
        {
            // A paused player resumes first; the target time is set once it plays again.
            _seekAwaitingResume = true;
            _player.SetPause(false);
        }
        else
        {
            _seekAwaitingResume = false;
            // A seek runs with the player playing so that frames decode; CheckSeekFrame pauses it
            // again when the page does not want playback.
            if (!_wantPlaying) _player.SetPause(false);
            _player.Time = target;
        }
        Publish();
    }

    public void Step(int frames, int fps)
    {
        if (_closed || !_started) return;
        _wantPlaying = false;
        if (_seekTarget == null) _player.SetPause(true);
        const long startTime = 0;
        // Steps from the position the page is showing. For example, 1 frame at 25 fps adds 40 ms.
        // An fps of 0 or less counts as 1, and the result never goes below 0.
        Seek(Math.Max(startTime, (_pendingSeekTarget ?? _seekTarget ?? _player.Time) + (long)Math.Round(frames * 1000.0 / Math.Max(1, fps))));
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        FinishSeek();
        // Never stop or dispose the native player synchronously on the UI thread.
        Dispatcher.UIThread.Post(() => _ = Task.Run(() =>
        {
            try { _player.Stop(); }
            catch { }
            finally
            {
                _player.Dispose();
                _engine.Dispose();
            }
        }), DispatcherPriority.Background);
    }
}
