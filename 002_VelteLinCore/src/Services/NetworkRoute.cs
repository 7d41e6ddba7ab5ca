namespace VelteLin.Core.Services;

public enum NetworkRouteKind
{
    Lan,
    Wan,
    Manual,
}

/// <summary>What NetworkRouteResolver chose: the base URL, the route, whether its probe
/// answered, and a line for the settings screen.</summary>
public sealed class NetworkRouteResolveResult
{
    public string BackendBaseUrl { get; set; } = string.Empty;
    public NetworkRouteKind Route { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}
