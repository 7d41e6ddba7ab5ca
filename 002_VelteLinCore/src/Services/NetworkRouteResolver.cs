/*
 * Chooses which backend base URL to use. ResolveAsync reads the settings: in manual mode it only
 * health-probes BackendBaseUrl; in auto mode it first probes the WAN URL with the shared
 * LanConnectOverride loaded with the LAN IP, port and the WAN and files hosts, then probes the WAN
 * URL with no override, and reports which route answered. ResolveAndApplyAsync writes that result
 * back into settings and saves them. Each probe builds its own handler through
 * CreateSocketsHandler, whose connect callback hands every connection to
 * LanConnectOverride.ConnectAsync, so the override's state at probe time is what that callback
 * receives.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace VelteLin.Core.Services;

/// <summary>
/// Prefers direct LAN (IP:443) and falls back to WAN HTTPS.
/// </summary>
public sealed class NetworkRouteResolver
{
    /// <summary>Default LAN HTTPS port.</summary>
    public const int DefaultLanHttpsPort = 443;

    /// <summary>Short timeout so LAN probe fails fast off-network.</summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);

    /// <summary>Path used for the API health check.</summary>
    public const string ApiProbePath = "/health";

    private readonly IAppSettings _appSettings;
    /// <summary>
    /// Shared mutable state: ResolveAsync sets it before the LAN probe and clears it on every path
    /// except a successful LAN route, where it is left in place.
    /// </summary>
    private readonly LanConnectOverride _lanOverride;

    public NetworkRouteResolver(IAppSettings appSettings, LanConnectOverride lanOverride)
    {
        _appSettings = appSettings;
        _lanOverride = lanOverride;
    }

    /// <summary>
    /// Parses LAN host as IPv4/IPv6 (IP only) or http(s)://ip:port URL.
    /// </summary>
    public static bool TryParseLanEndpoint(string lanHostOrUrl, out IPAddress address, out int port)
    {
        // Outputs are preset so the port defaults to 443, but a failed IPAddress.TryParse
        // overwrites the address, so callers should read the outputs only after a true result.
        address = IPAddress.None;
        port = DefaultLanHttpsPort;
        var raw = (lanHostOrUrl ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
                return false;
            if (!IPAddress.TryParse(uri.Host, out address))
                return false;

            port = uri.IsDefaultPort
                ? (uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
                    ? 80
                    : DefaultLanHttpsPort)
                : uri.Port;
            return true;
        }

        if (raw.Contains(':') && !raw.Contains('/'))
        {
            // IPv4:port only (not bare IPv6 without brackets)
            var parts = raw.Split(':', 2);
            if (IPAddress.TryParse(parts[0], out address) &&
                int.TryParse(parts[1], out var parsedPort) &&
                parsedPort is > 0 and <= 65535)
            {
                port = parsedPort;
                return true;
            }

            return false;
        }

        // A bare IP with no port keeps the preset 443.
        return IPAddress.TryParse(raw, out address);
    }

    public static string NormalizeWanBaseUrl(string wanBaseUrl)
    {
        var u = (wanBaseUrl ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(u))
            return string.Empty;
        if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            u = "https://" + u;
        }

        return u;
    }

    public static string NormalizeLanBaseUrl(string lanHostOrUrl)
    {
        if (TryParseLanEndpoint(lanHostOrUrl, out var address, out var port))
        {
            var scheme = lanHostOrUrl.Trim().StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                ? "http"
                : "https";
            // IPv6 literals need brackets in a URL so their colons are not read as the port
            // separator.
            var host = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                ? $"[{address}]"
                : address.ToString();
            if (port != (scheme == "http" ? 80 : DefaultLanHttpsPort))
                return $"{scheme}://{host}:{port}";
            return $"{scheme}://{host}";
        }

        var raw = (lanHostOrUrl ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;
        if (!raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            raw = "https://" + raw;
        }

        return raw;
    }

    public async Task<NetworkRouteResolveResult> ResolveAsync(CancellationToken cancellationToken = default)
    {
        // Manual mode clears the override so nothing LAN-related is left set, and the result
        // carries the manual URL even when the probe fails.
        if (!_appSettings.AutoSelectRoute)
        {
            _lanOverride.Clear();
            var manual = _appSettings.BackendBaseUrl.Trim().TrimEnd('/');
            var ok = await ProbeHealthAsync(manual, cancellationToken: cancellationToken);
            return new NetworkRouteResolveResult
            {
                BackendBaseUrl = manual,
                Route = NetworkRouteKind.Manual,
                Success = ok,
                Message = ok ? $"Manual URL reachable: {manual}" : $"Manual URL not reachable: {manual}",
            };
        }

        var wanUrl = NormalizeWanBaseUrl(_appSettings.WanBaseUrl);
        if (string.IsNullOrWhiteSpace(wanUrl))
        {
            // Legacy: earlier versions only stored a single backend URL
            wanUrl = NormalizeWanBaseUrl(_appSettings.BackendBaseUrl);
        }

        // The LAN attempt needs both a parsable LanHost and a WAN URL, because the probe still
        // requests the WAN URL; the override is filled first so the handler's connect callback
        // receives the LAN IP, port and host list.
        if (TryParseLanEndpoint(_appSettings.LanHost, out var lanIp, out var lanPort) &&
            !string.IsNullOrWhiteSpace(wanUrl))
        {
            var overrideHosts = CollectOverrideHosts(wanUrl, _appSettings.FilesBaseUrl);
            _lanOverride.Set(lanIp, lanPort, overrideHosts);
            // On success the override stays set and the WAN URL, not a LAN URL, becomes the
            // backend URL.
            if (await ProbeHealthAsync(wanUrl, _lanOverride, cancellationToken))
            {
                return new NetworkRouteResolveResult
                {
                    BackendBaseUrl = wanUrl,
                    Route = NetworkRouteKind.Lan,
                    Success = true,
                    Message = $"LAN connected: {lanIp}:{lanPort} → {wanUrl}",
                };
            }

            // Clearing here means a failed LAN route leaves no mapping in the shared override; the
            // WAN probe below passes no override anyway.
            _lanOverride.Clear();
        }
        else
        {
            _lanOverride.Clear();
        }

        if (!string.IsNullOrWhiteSpace(wanUrl))
        {
            // The message re-parses LanHost only to say whether a LAN attempt came first, which
            // holds because wanUrl is non-empty at this point.
            if (await ProbeHealthAsync(wanUrl, cancellationToken: cancellationToken))
            {
                return new NetworkRouteResolveResult
                {
                    BackendBaseUrl = wanUrl,
                    Route = NetworkRouteKind.Wan,
                    Success = true,
                    Message = TryParseLanEndpoint(_appSettings.LanHost, out var lip, out var lport)
                        ? $"LAN failed ({lip}:{lport}); using WAN: {wanUrl}"
                        : $"WAN connected: {wanUrl}",
                };
            }

            // A failed WAN probe still returns the WAN URL, so ResolveAndApplyAsync stores it even
            // though Success is false.
            return new NetworkRouteResolveResult
            {
                BackendBaseUrl = wanUrl,
                Route = NetworkRouteKind.Wan,
                Success = false,
                Message = TryParseLanEndpoint(_appSettings.LanHost, out var lipFail, out var lportFail)
                    ? $"LAN failed ({lipFail}:{lportFail}) and WAN failed ({wanUrl})"
                    : $"WAN not reachable: {wanUrl}",
            };
        }

        // Reaching here means WanBaseUrl and BackendBaseUrl both normalised to blank, so this
        // fallback URL is empty as well.
        var fallback = _appSettings.BackendBaseUrl.Trim().TrimEnd('/');
        return new NetworkRouteResolveResult
        {
            BackendBaseUrl = fallback,
            Route = NetworkRouteKind.Manual,
            Success = false,
            Message = "LAN host and WAN URL are empty; kept current backend URL.",
        };
    }

    public async Task<NetworkRouteResolveResult> ResolveAndApplyAsync(
        CancellationToken cancellationToken = default)
    {
        // The URL and route are written even for unsuccessful results, and SaveAsync runs only
        // after both are assigned.
        var result = await ResolveAsync(cancellationToken);
        _appSettings.BackendBaseUrl = result.BackendBaseUrl;
        // The route is stored as a lowercase string; Manual and any unlisted kind map to "manual".
        _appSettings.LastResolvedRoute = result.Route switch
        {
            NetworkRouteKind.Lan => "lan",
            NetworkRouteKind.Wan => "wan",
            _ => "manual",
        };
        await _appSettings.SaveAsync(cancellationToken);
        return result;
    }

    public static IReadOnlyList<string> CollectOverrideHosts(string wanUrl, string filesBaseUrl)
    {
        // The WAN host comes first; the files host is added only when non-blank and not equal to
        // the WAN host ignoring case, so a shared host appears once.
        var hosts = new List<string>();
        var wanHost = LanConnectOverride.NormalizeHost(wanUrl);
        if (!string.IsNullOrWhiteSpace(wanHost))
            hosts.Add(wanHost);

        var filesHost = LanConnectOverride.NormalizeHost(filesBaseUrl);
        if (!string.IsNullOrWhiteSpace(filesHost) &&
            !hosts.Contains(filesHost, StringComparer.OrdinalIgnoreCase))
        {
            hosts.Add(filesHost);
        }

        return hosts;
    }

    /// <summary>
    /// Probes <c>GET /health</c>.
    /// </summary>
    public static Task<bool> ProbeHealthAsync(
        string backendBaseUrl,
        LanConnectOverride? lanOverride = null,
        CancellationToken cancellationToken = default) =>
        ProbeZallelorApiAsync(backendBaseUrl, lanOverride, cancellationToken);

    /// <summary>
    /// Readiness check: health JSON with <c>status: ok</c>.
    /// </summary>
    public static async Task<bool> ProbeZallelorApiAsync(
        string backendBaseUrl,
        LanConnectOverride? lanOverride = null,
        CancellationToken cancellationToken = default)
    {
        // A blank base URL returns false without any network call.
        if (string.IsNullOrWhiteSpace(backendBaseUrl))
            return false;

        try
        {
            // The linked source ends the request on the caller's cancellation or after 3 seconds,
            // whichever comes first; HttpClient.Timeout sets the same limit.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(ProbeTimeout);

            // A fresh handler per probe is disposed with the client, so probes share no connection
            // pool and each one passes the override's current state to the connect callback.
            var handler = CreateSocketsHandler(lanOverride);
            // Do not follow redirects; only a direct successful response counts as reachable
            handler.AllowAutoRedirect = false;
            using var client = new HttpClient(handler) { Timeout = ProbeTimeout };
            var url = backendBaseUrl.TrimEnd('/') + ApiProbePath;
            using var response = await client.GetAsync(url, cts.Token);
            // With redirects off, a 3xx response also counts as unreachable.
            if (!response.IsSuccessStatusCode)
                return false;

            // Must be our JSON health envelope, not a bare 2xx from another host on the port
            await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cts.Token);
            // Only a JSON object whose "status" string equals ok in any case passes; a non-object
            // root or a non-string, non-null status throws InvalidOperationException, which the
            // general catch turns into false.
            return document.RootElement.TryGetProperty("status", out var statusEl) &&
                   string.Equals(statusEl.GetString(), "ok", StringComparison.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return false;
        }
        catch
        {
            // Every other failure, including timeout, caller cancellation and connection errors,
            // returns false instead of throwing, so ResolveAsync always gets a result to report.
            return false;
        }
    }

    /// <summary>
    /// Handlers from here follow redirects and decompress every supported encoding; ConnectCallback
    /// passes the DNS host and port of each new connection to LanConnectOverride.ConnectAsync, with
    /// a null override when none is given.
    /// </summary>
    public static SocketsHttpHandler CreateSocketsHandler(LanConnectOverride? lanOverride)
    {
        // Default: follow HTTP redirects.
        return new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            ConnectCallback = async (context, cancellationToken) =>
            {
                var host = context.DnsEndPoint.Host;
                var port = context.DnsEndPoint.Port;
                return await LanConnectOverride.ConnectAsync(lanOverride, host, port, cancellationToken);
            },
        };
    }
}
