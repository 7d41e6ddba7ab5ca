/*
 * Tests LAN routing: normalising override host names, sending connections for listed hosts to a
 * LAN address, and the resolver choosing between the LAN, the WAN and a manual backend URL. Real
 * loopback sockets are used throughout. A small TCP listener plays the backend's health endpoint,
 * and a closed port stands in for an unreachable LAN.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using VelteLin.Core.Services;

namespace VelteLin.Tests.Core;

public sealed class NetworkRouteTests
{
    [Theory]
    [InlineData("https://API.Studio.test:8443/api", "api.studio.test")]
    [InlineData("files.studio.test", "files.studio.test")]
    [InlineData("  ", null)]
    public void Override_hosts_are_normalised_from_urls_or_bare_hosts(string url, string? expected) =>
        Assert.Equal(expected, LanConnectOverride.NormalizeHost(url));

    [Fact]
    public async Task A_listed_host_connects_to_the_lan_address_and_others_connect_as_usual()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var lan = new LanConnectOverride();
        // The port is an ephemeral one from the listener, so the override must carry its own port
        // as well as the address.
        lan.Set(IPAddress.Loopback, port, ["wan.studio.test"]);

        // The host is matched case-insensitively; the connect succeeds only because it is sent to
        // the loopback listener.
        await using (await LanConnectOverride.ConnectAsync(lan, "WAN.studio.test", 443, default))
            using (await listener.AcceptTcpClientAsync()) { }

        lan.Clear();
        Assert.False(lan.IsActive);
        // Once cleared, the name is resolved as usual, and a reserved .test name cannot connect,
        // so a SocketException shows the override is no longer applied.
        await Assert.ThrowsAnyAsync<SocketException>(async () => await LanConnectOverride.ConnectAsync(lan, "wan.studio.test", 443, default));
    }

    [Fact]
    public async Task Auto_route_prefers_the_lan_when_its_health_check_answers_and_else_reports_both_failed()
    {
        using var health = HealthServer(out var port);
        var settings = new TestSettings { AutoSelectRoute = true, WanBaseUrl = "http://wan.studio.test", LanHost = $"127.0.0.1:{port}" };
        var lan = new LanConnectOverride();

        // Both the health check and the LAN route pass, yet BackendBaseUrl stays the WAN URL; the
        // LAN is reached through the connect override, which now holds the health server's port.
        var viaLan = await new NetworkRouteResolver(settings, lan).ResolveAndApplyAsync();
        Assert.Equal((NetworkRouteKind.Lan, true, "http://wan.studio.test", "lan"), (viaLan.Route, viaLan.Success, settings.BackendBaseUrl, settings.LastResolvedRoute));
        Assert.Equal(port, lan.Port);

        // Nothing listens on port 1 and the WAN name does not resolve, so both checks fail. The
        // WAN is reported as the route, without success, and the override ends up inactive.
        settings.LanHost = "127.0.0.1:1";
        var failed = await new NetworkRouteResolver(settings, lan).ResolveAsync();
        Assert.Equal((NetworkRouteKind.Wan, false), (failed.Route, failed.Success));
        Assert.False(lan.IsActive);

        settings.AutoSelectRoute = false;
        // With auto-selection off, the configured URL is checked directly and returned without its
        // trailing slash.
        settings.BackendBaseUrl = $"http://127.0.0.1:{port}/";
        var manual = await new NetworkRouteResolver(settings, lan).ResolveAsync();
        Assert.Equal((NetworkRouteKind.Manual, true, $"http://127.0.0.1:{port}"), (manual.Route, manual.Success, manual.BackendBaseUrl));
    }

    /// <summary>Answers every connection with the backend's health JSON.</summary>
    private static TcpListener HealthServer(out int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The accept loop runs until the listener is disposed, at which point the accept throws
        // and the discarded task ends.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                // A single read is expected to hold the whole small health request. The reply sets
                // Content-Length and closes the connection, so the client doesn't wait for more
                // data.
                await stream.ReadAsync(new byte[4096]);
                const string body = """{"status":"ok"}""";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
            }
        });
        return listener;
    }
}
