using System.Net.WebSockets;
using System.Text;

namespace VelteLin.Core.Services;

/// <summary>
/// One reconnecting socket to one backend room (a path under /ws). Each text frame is handed to
/// the owner as JSON; the scene-board and video-review services each read their own frames.
/// </summary>
internal sealed class RoomSocket(Action<string> onFrame, Action onConnected, Action onDisconnected)
{
    private WebSocket? _socket;
    private CancellationTokenSource? _cts;
    private Task? _receiveLoop;
    private string? _path;
    private string? _accessToken;
    private string? _backendBaseUrl;
    private LanConnectOverride? _lanOverride;
    private int _reconnectAttempt;

    public Func<CancellationToken, Task<string?>>? AccessTokenProvider { get; set; }

    public async Task ConnectAsync(string path, string accessToken, string backendBaseUrl, LanConnectOverride? lanOverride)
    {
        await DisconnectAsync();
        _path = path;
        _accessToken = accessToken;
        _backendBaseUrl = backendBaseUrl.TrimEnd('/');
        _lanOverride = lanOverride;
        _reconnectAttempt = 0;
        _cts = new CancellationTokenSource();
        await OpenSocketAsync(_cts.Token);
    }

    public async Task SendAsync(string payload, CancellationToken cancellationToken = default)
    {
        // Sends while disconnected are dropped, not queued.
        if (_socket?.State != WebSocketState.Open)
            return;
        await _socket.SendAsync(Encoding.UTF8.GetBytes(payload), WebSocketMessageType.Text, true, cancellationToken);
    }

    public async Task DisconnectAsync()
    {
        _cts?.Cancel();
        if (_receiveLoop != null)
        {
            try { await _receiveLoop; } catch { /* ignore */ }
        }

        if (_socket != null)
        {
            if (_socket.State == WebSocketState.Open)
            {
                try { await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None); }
                catch { /* ignore */ }
            }

            _socket.Dispose();
            _socket = null;
        }

        _cts?.Dispose();
        _cts = null;
        _receiveLoop = null;
    }

    private async Task OpenSocketAsync(CancellationToken cancellationToken)
    {
        if (_path == null || _accessToken == null || _backendBaseUrl == null)
            return;

        var secure = _backendBaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        var host = secure ? _backendBaseUrl["https://".Length..] : _backendBaseUrl["http://".Length..];
        var uri = new Uri($"{(secure ? "wss://" : "ws://")}{host}{_path}?token={Uri.EscapeDataString(_accessToken)}");
        _socket = await WebSocketConnectHelper.ConnectAsync(uri, _lanOverride, cancellationToken);
        _reconnectAttempt = 0;
        onConnected();
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(cancellationToken), CancellationToken.None);
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        while (!cancellationToken.IsCancellationRequested && _socket != null)
        {
            try
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(buffer, cancellationToken);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        onDisconnected();
                        await TryReconnectAsync(cancellationToken);
                        return;
                    }

                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // A frame the owner cannot read is skipped; the socket stays open.
                try { onFrame(Encoding.UTF8.GetString(ms.ToArray())); } catch (System.Text.Json.JsonException) { }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                onDisconnected();
                await TryReconnectAsync(cancellationToken);
                return;
            }
        }
    }

    private async Task TryReconnectAsync(CancellationToken cancellationToken)
    {
        if (_path == null || cancellationToken.IsCancellationRequested)
            return;

        _reconnectAttempt++;
        // 1 s, 2 s, 4 s ... up to 30 s between attempts.
        var delayMs = Math.Min(30000, (int)Math.Pow(2, _reconnectAttempt) * 500);
        try
        {
            await Task.Delay(delayMs, cancellationToken);
            if (AccessTokenProvider != null && await AccessTokenProvider(cancellationToken) is { Length: > 0 } fresh)
                _accessToken = fresh;
            _socket?.Dispose();
            _socket = null;
            await OpenSocketAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (!cancellationToken.IsCancellationRequested)
                await TryReconnectAsync(cancellationToken);
        }
    }
}
