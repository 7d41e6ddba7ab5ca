using System.Net;
using System.Net.Sockets;

namespace VelteLin.Core.Services;

/// <summary>
/// While active, TCP connects to the listed hosts go to the LAN address instead of what DNS
/// gives, so requests keep their WAN host name (and TLS name) but travel over the LAN.
/// </summary>
public sealed class LanConnectOverride
{
    private volatile State? _state;

    private sealed record State(IPAddress Address, int Port, HashSet<string> Hosts);

    public bool IsActive => _state is not null;
    public IPAddress? Address => _state?.Address;
    public int Port => _state?.Port ?? 0;

    public void Set(IPAddress address, int port, IReadOnlyList<string> hosts) =>
        _state = new State(address, port, new HashSet<string>(hosts, StringComparer.OrdinalIgnoreCase));

    public void Clear() => _state = null;

    /// <summary>The lower-case host of an absolute URL (a bare host gets https:// first); null
    /// when none can be read.</summary>
    public static string? NormalizeHost(string url)
    {
        var raw = (url ?? string.Empty).Trim();
        if (raw.Length == 0)
            return null;
        if (!raw.Contains("://", StringComparison.Ordinal))
            raw = "https://" + raw;
        return Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.Host.Length > 0
            ? uri.Host.ToLowerInvariant()
            : null;
    }

    /// <summary>Opens the TCP stream for host:port, redirected to the LAN endpoint when the
    /// override is active and lists the host.</summary>
    public static async ValueTask<Stream> ConnectAsync(
        LanConnectOverride? lanOverride, string host, int port, CancellationToken cancellationToken)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            if (lanOverride?._state is { } state && state.Hosts.Contains(host))
                await socket.ConnectAsync(new IPEndPoint(state.Address, state.Port), cancellationToken);
            else
                await socket.ConnectAsync(new DnsEndPoint(host, port), cancellationToken);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
