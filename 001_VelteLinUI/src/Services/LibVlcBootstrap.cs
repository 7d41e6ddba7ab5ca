using LibVLCSharp.Shared;

namespace VelteLin.UI.Services;

/// <summary>
/// Loads the native LibVLC library once per process and creates engines and players from it.
/// </summary>
public static class LibVlcBootstrap
{
    private static readonly object Gate = new();
    private static bool _initialized;

    /// <summary>Throws when the native library cannot be found or loaded.</summary>
    public static void EnsureInitialized()
    {
        lock (Gate)
        {
            if (_initialized) return;
            LibVLCSharp.Shared.Core.Initialize();
            _initialized = true;
        }
    }

    public static LibVLC CreateLibVlc(bool enableDebugLogs = false)
    {
        EnsureInitialized();
        return new LibVLC(enableDebugLogs, "--no-video-title-show");
    }

    public static MediaPlayer CreateMediaPlayer(LibVLC libVlc) => new(libVlc);
}
