/*
 * Keeps one WebSocket connection to a chat room (a channel or a direct-message thread), turns
 * incoming JSON events into C# events, and sends message, typing and heartbeat frames.
 * ConnectAsync first tears down any earlier connection, stores the room and credentials, and then
 * OpenSocketAsync dials and starts ReceiveLoopAsync on the thread pool. The loop reassembles
 * frames and hands each text message to HandleEvent. On a close frame or any error it raises
 * Disconnected and calls TryReconnectAsync, which waits with a growing backoff and reopens through
 * OpenSocketAsync. One linked CancellationTokenSource, cancelled by DisconnectAsync, stops both
 * the loop and a pending reconnect.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using VelteLin.Core.Json;
using VelteLin.Core.Models;

namespace VelteLin.Core.Services;

public sealed class ChannelWebSocketService : IAsyncDisposable
{
    /// <summary>
    /// Replaced on every reconnect and read without a lock by the receive loop, the send methods
    /// and IsConnected.
    /// </summary>
    private WebSocket? _socket;
    /// <summary>
    /// Cancelling this, as DisconnectAsync does, ends the receive loop and any reconnect wait.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Holds the loop started by the latest OpenSocketAsync, so DisconnectAsync can wait for it to
    /// stop before it disposes the socket.
    /// </summary>
    private Task? _receiveLoop;
    private ChatRoomKind _roomKind;
    private string? _roomId;
    /// <summary>
    /// Reconnects rebuild the URI from this value, and AccessTokenProvider may replace it.
    /// </summary>
    private string? _accessToken;
    private string? _backendBaseUrl;
    private LanConnectOverride? _lanOverride;
    /// <summary>
    /// Counts consecutive reconnect tries and serves as the backoff exponent; it is reset to 0
    /// whenever a socket opens.
    /// </summary>
    private int _reconnectAttempt;

    /// <summary>
    /// All events except Connected are raised from the receive loop, so their handlers run on a
    /// thread-pool thread.
    /// </summary>
    public event Action<Message>? MessageReceived;
    public event Action<Message>? MessageUpdated;
    /// <summary>
    /// The arguments are the message id and the parent id, which may be null.
    /// </summary>
    public event Action<string, string?>? MessageDeleted;
    public event Action<string, string, List<MessageReactionSummary>>? ReactionUpdated;
    public event Action<string, bool>? TypingChanged;
    public event Action<string, string>? PresenceChanged;
    public event Action? Connected;
    public event Action? RoomMetadataChanged;
    public event Action? Disconnected;

    /// <summary>Fresh access token for reconnect after JWT expiry or rotation.</summary>
    public Func<CancellationToken, Task<string?>>? AccessTokenProvider { get; set; }

    /// <summary>
    /// True only while the current socket reports Open; it cannot tell "never connected" apart from
    /// "reconnecting".
    /// </summary>
    public bool IsConnected => _socket?.State == WebSocketState.Open;

    public Task ConnectAsync(string channelId, string accessToken, string backendBaseUrl, CancellationToken cancellationToken = default) =>
        ConnectAsync(ChatRoomKind.Channel, channelId, accessToken, backendBaseUrl, null, cancellationToken);

    public Task ConnectAsync(
        ChatRoomKind roomKind,
        string roomId,
        string accessToken,
        string backendBaseUrl,
        CancellationToken cancellationToken = default) =>
        ConnectAsync(roomKind, roomId, accessToken, backendBaseUrl, null, cancellationToken);

    public async Task ConnectAsync(
        ChatRoomKind roomKind,
        string roomId,
        string accessToken,
        string backendBaseUrl,
        LanConnectOverride? lanOverride,
        CancellationToken cancellationToken = default)
    {
        // Tearing down first means a second ConnectAsync call replaces the room instead of running
        // two sockets and two loops.
        await DisconnectAsync();
        _roomKind = roomKind;
        _roomId = roomId;
        _accessToken = accessToken;
        _backendBaseUrl = backendBaseUrl.TrimEnd('/');
        _lanOverride = lanOverride;
        _reconnectAttempt = 0;
        // The source is linked, so either the caller's token or DisconnectAsync cancels the loop
        // and any reconnect.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // If this first open fails, the exception reaches the caller; automatic reconnect only
        // begins after a loop has been running.
        await OpenSocketAsync(_cts.Token);
    }

    public async Task SendMessageAsync(
        string content,
        string? fileId = null,
        string? parentId = null,
        string? importance = null,
        string? kind = null,
        CancellationToken cancellationToken = default)
    {
        var payload = JsonSerializer.Serialize(new WsOutgoingMessage
        {
            Type = "message",
            Content = content,
            FileId = fileId,
            ParentId = parentId,
            Importance = importance,
            Kind = kind
        }, ApiJsonOptions.Default);
        await SendRawAsync(payload, cancellationToken);
    }

    public async Task SendTypingAsync(bool isTyping, CancellationToken cancellationToken = default)
    {
        var type = isTyping ? "typing_start" : "typing_stop";
        var payload = JsonSerializer.Serialize(new WsOutgoingMessage { Type = type }, ApiJsonOptions.Default);
        await SendRawAsync(payload, cancellationToken);
    }

    public async Task SendHeartbeatAsync(CancellationToken cancellationToken = default)
    {
        var payload = JsonSerializer.Serialize(new WsOutgoingMessage { Type = "heartbeat" }, ApiJsonOptions.Default);
        await SendRawAsync(payload, cancellationToken);
    }

    public async Task DisconnectAsync()
    {
        // Cancel before awaiting the loop, because ReceiveAsync waits on this token; without the
        // cancel, the await below would block until the server sent something.
        _cts?.Cancel();
        if (_receiveLoop != null)
        {
            // Errors from the loop, including a cancelled reconnect delay, are swallowed so that
            // teardown always finishes.
            try { await _receiveLoop; } catch { /* ignore */ }
        }

        if (_socket != null)
        {
            // CancellationToken.None is used because _cts is already cancelled and would abort the
            // close handshake.
            if (_socket.State == WebSocketState.Open)
            {
                try
                {
                    await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                }
                catch { /* ignore */ }
            }

            _socket.Dispose();
            _socket = null;
        }

        _cts?.Dispose();
        _cts = null;
        _receiveLoop = null;
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync();

    private async Task OpenSocketAsync(CancellationToken cancellationToken)
    {
        // Does nothing until ConnectAsync has stored a room and credentials.
        if (_roomId == null || _accessToken == null || _backendBaseUrl == null)
            return;

        // An https base URL becomes wss, and anything else becomes ws. The host part is the base
        // URL minus its scheme prefix, so any path it contains is kept.
        var wsScheme = _backendBaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" : "ws://";
        var host = _backendBaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? _backendBaseUrl["https://".Length..]
            : _backendBaseUrl["http://".Length..];
        var path = _roomKind == ChatRoomKind.DirectMessage
            ? $"/ws/dm/{_roomId}"
            : $"/ws/channels/{_roomId}";
        // The token is sent as an escaped query parameter, so reserved characters in it survive.
        var wsUri = new Uri($"{wsScheme}{host}{path}?token={Uri.EscapeDataString(_accessToken)}");

        _socket = await WebSocketConnectHelper.ConnectAsync(
            wsUri,
            _lanOverride,
            cancellationToken: cancellationToken);
        _reconnectAttempt = 0;
        Connected?.Invoke();
        // The loop reads _cts when it runs, so _cts must be set first. On a reconnect this
        // replaces _receiveLoop while the old loop is still returning.
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(_cts!.Token), CancellationToken.None);
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        // Messages longer than 8 KB take several reads into the same stream.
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
                    // A close frame from the server is treated as a dropped connection. The loop
                    // ends after reconnecting, because a successful reopen starts a new loop.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Disconnected?.Invoke();
                        await TryReconnectAsync(cancellationToken);
                        return;
                    }

                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                var json = Encoding.UTF8.GetString(ms.ToArray());
                HandleEvent(json);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from DisconnectAsync ends the loop without raising Disconnected or
                // reconnecting.
                break;
            }
            catch
            {
                // Any other exception, including a JSON error thrown by HandleEvent, is handled
                // like a dropped connection.
                Disconnected?.Invoke();
                await TryReconnectAsync(cancellationToken);
                return;
            }
        }
    }

    private void HandleEvent(string json)
    {
        var evt = JsonSerializer.Deserialize<WsEvent>(json, ApiJsonOptions.Default);
        if (evt == null || string.IsNullOrWhiteSpace(evt.Type))
            return;

        // Unknown event types are ignored.
        switch (evt.Type)
        {
            case "message":
                MessageReceived?.Invoke(ToMessage(evt));
                break;
            case "message_updated":
                MessageUpdated?.Invoke(ToMessage(evt));
                break;
            case "message_deleted":
                // Prefers MessageId over Id, the reverse of the order ToMessage uses; an event
                // with neither is dropped.
                var deletedId = evt.MessageId ?? evt.Id;
                if (!string.IsNullOrWhiteSpace(deletedId))
                    MessageDeleted?.Invoke(deletedId, evt.ParentId);
                break;
            case "reaction_updated":
                var reactionMessageId = evt.MessageId ?? evt.Id;
                if (!string.IsNullOrWhiteSpace(reactionMessageId))
                    ReactionUpdated?.Invoke(reactionMessageId, evt.ParentId, evt.Reactions ?? new List<MessageReactionSummary>());
                break;
            case "typing":
                // A missing IsTyping counts as stopped typing.
                if (!string.IsNullOrWhiteSpace(evt.UserName))
                    TypingChanged?.Invoke(evt.UserName, evt.IsTyping ?? false);
                break;
            case "presence":
                if (!string.IsNullOrWhiteSpace(evt.UserId) && !string.IsNullOrWhiteSpace(evt.Status))
                    PresenceChanged?.Invoke(evt.UserId, evt.Status);
                break;
            case "meeting_updated":
                RoomMetadataChanged?.Invoke();
                break;
        }
    }

    /// <summary>
    /// Fills gaps so every Message is complete. Id falls back to MessageId and then to a new GUID,
    /// a missing CreatedAt becomes the current UTC time in "O" format, a blank Kind becomes "text",
    /// and null Content and Reactions become empty.
    /// </summary>
    private static Message ToMessage(WsEvent evt) => new()
    {
        Id = evt.Id ?? evt.MessageId ?? Guid.NewGuid().ToString(),
        ChannelId = evt.ChannelId,
        RecipientId = evt.RecipientId,
        SenderId = evt.SenderId,
        SenderName = evt.SenderName,
        Content = evt.Content ?? string.Empty,
        CreatedAt = evt.CreatedAt ?? DateTimeOffset.UtcNow.ToString("O"),
        FileId = evt.FileId,
        ParentId = evt.ParentId,
        Importance = evt.Importance,
        Kind = string.IsNullOrWhiteSpace(evt.Kind) ? "text" : evt.Kind,
        Reactions = evt.Reactions ?? new List<MessageReactionSummary>()
    };

    private async Task TryReconnectAsync(CancellationToken cancellationToken)
    {
        if (_roomId == null || _accessToken == null || _backendBaseUrl == null || cancellationToken.IsCancellationRequested)
            return;

        _reconnectAttempt++;
        // The wait doubles from one second: attempt 1 waits 2^1*500 = 1000 ms and attempt 5 waits
        // 16000 ms. From attempt 6 (32000 ms) it is capped at 30000 ms.
        var delayMs = Math.Min(30000, (int)Math.Pow(2, _reconnectAttempt) * 500);
        // A cancellation here throws out of the method, which ends the reconnect chain.
        await Task.Delay(delayMs, cancellationToken);

        try
        {
            if (AccessTokenProvider != null)
            {
                // The provider is asked before every reopen; a null or blank result keeps the
                // previous token.
                var fresh = await AccessTokenProvider(cancellationToken);
                if (!string.IsNullOrWhiteSpace(fresh))
                    _accessToken = fresh;
            }

            _socket?.Dispose();
            _socket = null;
            await OpenSocketAsync(cancellationToken);
        }
        catch
        {
            // Any failure, including one from the token provider, retries recursively, and each
            // try raises _reconnectAttempt so the delay grows.
            if (!cancellationToken.IsCancellationRequested)
                await TryReconnectAsync(cancellationToken);
        }
    }

    private async Task SendRawAsync(string payload, CancellationToken cancellationToken)
    {
        // Sends while disconnected are dropped silently, not queued. A cancelled send is dropped
        // before it starts: cancelling a socket send under way aborts the whole socket.
        if (_socket?.State != WebSocketState.Open || cancellationToken.IsCancellationRequested)
            return;
        var bytes = Encoding.UTF8.GetBytes(payload);
        await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
    }
}
