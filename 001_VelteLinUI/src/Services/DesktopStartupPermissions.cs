namespace VelteLin.UI.Services;

/// <summary>
/// Stand-in for the desktop's start-up permission prompts (camera, microphone, files). The
/// platforms this build runs on ask nothing at start, so there is nothing to request.
/// </summary>
public static class DesktopStartupPermissions
{
    public static Task RequestWhenReadyAsync(AvaloniaUiHost uiHost, CancellationToken cancellationToken) =>
        Task.CompletedTask;
}
