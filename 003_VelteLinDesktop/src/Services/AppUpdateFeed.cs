namespace VelteLin.Desktop.Services;

/// <summary>Where the desktop updater looks for releases.</summary>
public static class AppUpdateFeed
{
    public static string ResolveUrl() => VelopackAppUpdateService.DefaultFeedUrl;
}
