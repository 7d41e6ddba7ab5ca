namespace VelteLin.UI.Models;

/// <summary>
/// A surface the meetings page's mini player draws a published stream on (MeetingsView keeps
/// them in _playerSurfaces); the page calls nothing on it yet.
/// </summary>
public interface IVideoSurface;
