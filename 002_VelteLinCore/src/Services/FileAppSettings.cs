using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelteLin.Core.Json;

namespace VelteLin.Core.Services;

/// <summary>
/// Settings kept as JSON in the user's application-data folder (VelteLin/settings.json). Missing
/// or unreadable files leave the ConnectionDefaults in place.
/// </summary>
public sealed class FileAppSettings : IAppSettings
{
    private readonly string _path;
    private static readonly PropertyInfo[] Properties = typeof(IAppSettings).GetProperties();
    private static readonly JsonSerializerOptions Options = ApiJsonOptions.Default;
    private (string Backend, string Files, string Wan, bool Auto)? _savedRoute;

    public FileAppSettings(string? appRoot = null)
    {
        _path = Path.Combine(
            appRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "VelteLin"),
            "settings.json");
    }

    public string BackendBaseUrl { get; set; } = ConnectionDefaults.BackendBaseUrl;
    public string FilesBaseUrl { get; set; } = ConnectionDefaults.FilesBaseUrl;
    public string PublicWebBaseUrl { get; set; } = ConnectionDefaults.PublicWebBaseUrl;
    public string LanHost { get; set; } = ConnectionDefaults.LanHost;
    public string WanBaseUrl { get; set; } = ConnectionDefaults.WanBaseUrl;
    public bool AutoSelectRoute { get; set; } = ConnectionDefaults.AutoSelectRoute;
    public string LastResolvedRoute { get; set; } = string.Empty;
    public string ThemeVariant { get; set; } = "Default";
    public bool RememberEmail { get; set; } = true;
    public string SavedLoginEmail { get; set; } = string.Empty;
    public string DefaultProjectView { get; set; } = "board";
    public bool ProductionOverviewLatestVideo { get; set; }
    public bool SidebarPeopleNamesVisible { get; set; } = true;
    public string CanvasNavigation { get; set; } = "mouse";
    public bool OsNotificationsEnabled { get; set; }
    public bool OsNotificationPromptMuted { get; set; }
    public IList<string> CollapsedNavIds { get; set; } = [];
    public string ActiveDepartmentId { get; set; } = string.Empty;

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_path))
            return;
        try
        {
            await using var stream = File.OpenRead(_path);
            if (await JsonNode.ParseAsync(stream, cancellationToken: cancellationToken) is not JsonObject saved)
                return;
            // Keys the file lacks keep their defaults, so a file from an older version still loads.
            foreach (var property in Properties)
            {
                if (saved[Options.PropertyNamingPolicy!.ConvertName(property.Name)] is { } value)
                    property.SetValue(this, value.Deserialize(property.PropertyType, Options));
            }
        }
        catch (JsonException)
        {
            // A damaged file is ignored; the next save replaces it.
        }
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        var saved = new JsonObject();
        foreach (var property in Properties)
            saved[Options.PropertyNamingPolicy!.ConvertName(property.Name)] = JsonSerializer.SerializeToNode(property.GetValue(this), property.PropertyType, Options);
        // A runtime backend URL is for this run only: the file keeps the route it had.
        if (_savedRoute is { } route)
        {
            saved["backend_base_url"] = route.Backend;
            saved["files_base_url"] = route.Files;
            saved["wan_base_url"] = route.Wan;
            saved["auto_select_route"] = route.Auto;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        await File.WriteAllTextAsync(temp, saved.ToJsonString(Options), cancellationToken);
        File.Move(temp, _path, overwrite: true);
    }

    /// <summary>
    /// Points this run at the given backend (VELTELIN_BACKEND_URL): files go to the same host and
    /// route selection is off. Returns false, changing nothing, for a blank or non-http(s) URL.
    /// </summary>
    public bool ApplyRuntimeBackendUrl(string? url)
    {
        var trimmed = url?.Trim().TrimEnd('/');
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return false;
        _savedRoute ??= (BackendBaseUrl, FilesBaseUrl, WanBaseUrl, AutoSelectRoute);
        BackendBaseUrl = trimmed!;
        FilesBaseUrl = trimmed!;
        WanBaseUrl = trimmed!;
        AutoSelectRoute = false;
        LastResolvedRoute = "manual";
        return true;
    }
}
