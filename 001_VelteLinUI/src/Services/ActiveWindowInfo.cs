namespace VelteLin.UI.Services;

/// <summary>
/// Identity-only slice of the focused window: the application name and the
/// window title.
/// </summary>
public sealed record ActiveWindowInfo(string AppName, string Title);
