using LibVLCSharp.Shared;

namespace VelteLin.UI.Services;

/// <summary>
/// A possibly-native videoplayback gateway session. The view surface binds only to <see cref="Player"/>, so
/// this type must not own LibVLC, NDI or any Avalonia control.
/// </summary>
public interface IVideoPlaybackSession
{
    /// <summary>
    /// Null until a session has media; the view surface binds only to this player.
    /// </summary>
    MediaPlayer? Player { get; }
    bool Play(string url);
    void Pause();
    /// <summary>
    /// Returns false when the seek cannot be applied.
    /// </summary>
    bool Seek(long milliseconds);
    /// <summary>
    /// The frame count is converted to time using the given fps.
    /// </summary>
    void Step(int frames, int fps);
    void ToggleMute();
    void Close();
}

/// <summary>Minimal modern playback states, including Ready and the Seeking status required by the UX contract.</summary>
public enum PlaybackState { Ready, Loading, Buffering, Playing, Paused, Seeking, Ended, Error, Closed }
