using System.Net.WebSockets;

namespace VelteLin.Core.Services;

/// <summary>
/// Opens client WebSockets through the same connect path as HTTP calls, so a socket to the
/// backend also follows the LAN override.
/// </summary>
public static class WebSocketConnectHelper
{
    public static async Task<WebSocket> ConnectAsync(
        Uri uri,
        LanConnectOverride? lanOverride,
        CancellationToken cancellationToken = default)
    {
        var socket = new ClientWebSocket();
        try
        {
            var invoker = new HttpMessageInvoker(NetworkRouteResolver.CreateSocketsHandler(lanOverride));
            await socket.ConnectAsync(uri, invoker, cancellationToken);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
