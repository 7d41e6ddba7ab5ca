namespace VelteLin.Core.Services;

/// <summary>
/// Homebrew / production endpoints. Standalone app defaults to WAN API; users
/// can switch to LAN (<see cref="LanHost"/>) in settings when on the same network.
/// </summary>
public static class ConnectionDefaults
{
    /// <summary>
    /// The backend and WAN defaults are the same URL, so the app starts on the WAN route.
    /// </summary>
    public const string BackendBaseUrl = "https://api.studio.example";

    public const string FilesBaseUrl =
        "https://files.zallelor.dratevio.com";

    public const string PublicWebBaseUrl = "https://studio.example";
    /// <summary>
    /// This is a bare host with no scheme or port, unlike the URL defaults.
    /// </summary>
    public const string LanHost = "192.168.1.101";
    public const string WanBaseUrl = "https://api.studio.example";
    public const bool AutoSelectRoute = true;
}
