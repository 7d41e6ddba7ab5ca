/*
 * Connects to one video's review room and turns what arrives there into comment events.
 * ConnectAsync builds the room path from the escaped file id and hands it to a RoomSocket, which
 * was given HandleFrame plus two callbacks that raise Connected and Disconnected. Each frame
 * string passed back is deserialized and, by its type, raises one of three comment events.
 * Disposing disconnects the room.
 */
using System.Text.Json;
using VelteLin.Core.Json;
using VelteLin.Core.Models;

namespace VelteLin.Core.Services;

/// <summary>
/// The live room of one video's review (/ws/video-review/{fileId}): comments that other
/// reviewers add, edit or delete. Nothing is sent from this side.
/// </summary>
public sealed class VideoReviewWebSocketService : IAsyncDisposable
{
    private readonly RoomSocket _room;

    /// <summary>
    /// The lambdas read the events when they fire, so handlers attached after construction are
    /// still raised.
    /// </summary>
    public VideoReviewWebSocketService() =>
        _room = new RoomSocket(HandleFrame, () => Connected?.Invoke(), () => Disconnected?.Invoke());

    public event Action? Connected;
    public event Action? Disconnected;
    public event Action<VideoComment>? CommentCreated;
    public event Action<VideoComment>? CommentUpdated;
    public event Action<string>? CommentDeleted;

    /// <summary>Fresh access token for a reconnect after the old one expired.</summary>
    public Func<CancellationToken, Task<string?>>? AccessTokenProvider
    {
        get => _room.AccessTokenProvider;
        set => _room.AccessTokenProvider = value;
    }

    public Task ConnectAsync(string fileId, string accessToken, string backendBaseUrl, LanConnectOverride? lanOverride = null) =>
        _room.ConnectAsync($"/ws/video-review/{Uri.EscapeDataString(fileId)}", accessToken, backendBaseUrl, lanOverride);

    public async ValueTask DisposeAsync() => await _room.DisconnectAsync();

    private void HandleFrame(string json)
    {
        var frame = JsonSerializer.Deserialize<Frame>(json, ApiJsonOptions.Default);
        // A null frame, an unknown type, or a frame missing the comment or id it needs matches no
        // case, so no event is raised.
        switch (frame?.Type)
        {
            case "comment_created" when frame.Comment is not null:
                CommentCreated?.Invoke(frame.Comment);
                break;
            case "comment_updated" when frame.Comment is not null:
                CommentUpdated?.Invoke(frame.Comment);
                break;
            case "comment_deleted" when !string.IsNullOrEmpty(frame.CommentId):
                CommentDeleted?.Invoke(frame.CommentId);
                break;
        }
    }

    private sealed class Frame
    {
        public string? Type { get; set; }
        public VideoComment? Comment { get; set; }
        public string? CommentId { get; set; }
    }
}
