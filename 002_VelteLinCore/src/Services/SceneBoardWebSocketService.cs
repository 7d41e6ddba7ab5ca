using System.Text.Json;
using VelteLin.Core.Json;
using VelteLin.Core.Models;

namespace VelteLin.Core.Services;

/// <summary>
/// The live room of one project's scene board (/ws/scene-board/{projectId}): the workspace on
/// joining, the other viewers and their cursors, and what they change on the board (notes,
/// moves, locks, comments, structure). This client sends only its own cursor.
/// </summary>
public sealed class SceneBoardWebSocketService : IAsyncDisposable
{
    private readonly RoomSocket _room;

    public SceneBoardWebSocketService() =>
        _room = new RoomSocket(HandleFrame, () => Connected?.Invoke(), () => Disconnected?.Invoke());

    public event Action? Connected;
    public event Action? Disconnected;
    public event Action<ProjectSceneWorkspace>? WorkspaceJoined;
    public event Action<IReadOnlyList<ScenePresence>>? PresenceChanged;
    public event Action<ScenePresence>? CursorMoved;
    public event Action<string>? UserLeft;
    public event Action<SceneNote>? NoteUpdated;
    public event Action<string>? NoteDeleted;
    public event Action? StructureChanged;
    public event Action<string, SceneAssetState>? TransformUpdated;
    public event Action<string, SceneAssetState>? AssetLocked;
    public event Action<string, SceneAssetState>? AssetUnlocked;
    public event Action<string, SceneBoardComment>? CommentCreated;
    public event Action<string, SceneBoardComment>? CommentUpdated;
    public event Action<string, string>? CommentDeleted;

    /// <summary>Fresh access token for a reconnect after the old one expired.</summary>
    public Func<CancellationToken, Task<string?>>? AccessTokenProvider
    {
        get => _room.AccessTokenProvider;
        set => _room.AccessTokenProvider = value;
    }

    public Task ConnectAsync(string projectId, string accessToken, string backendBaseUrl, LanConnectOverride? lanOverride = null) =>
        _room.ConnectAsync($"/ws/scene-board/{Uri.EscapeDataString(projectId)}", accessToken, backendBaseUrl, lanOverride);

    /// <summary>Shows this user's cursor to the others; visible false hides it.</summary>
    public Task SendCursorAsync(double x, double y, string? sceneId, string? groupId, bool visible, CancellationToken cancellationToken = default) =>
        _room.SendAsync(JsonSerializer.Serialize(new CursorFrame { X = x, Y = y, SceneId = sceneId, GroupId = groupId, Visible = visible }, ApiJsonOptions.Default), cancellationToken);

    public async ValueTask DisposeAsync() => await _room.DisconnectAsync();

    private void HandleFrame(string json)
    {
        var frame = JsonSerializer.Deserialize<Frame>(json, ApiJsonOptions.Default);
        switch (frame?.Type)
        {
            case "joined":
                if (frame.Workspace is not null) WorkspaceJoined?.Invoke(frame.Workspace);
                PresenceChanged?.Invoke(frame.Users ?? []);
                break;
            case "presence":
                PresenceChanged?.Invoke(frame.Users ?? []);
                break;
            case "cursor" when frame.Presence is not null:
                CursorMoved?.Invoke(frame.Presence);
                break;
            case "user_left" when !string.IsNullOrEmpty(frame.UserId):
                UserLeft?.Invoke(frame.UserId);
                break;
            case "note_updated" when frame.Note is not null:
                NoteUpdated?.Invoke(frame.Note);
                break;
            case "note_deleted" when !string.IsNullOrEmpty(frame.NoteId):
                NoteDeleted?.Invoke(frame.NoteId);
                break;
            case "structure_changed":
                StructureChanged?.Invoke();
                break;
            case "transform_updated" when frame is { SceneId: not null, State: not null }:
                TransformUpdated?.Invoke(frame.SceneId, frame.State);
                break;
            case "asset_locked" when frame is { SceneId: not null, State: not null }:
                AssetLocked?.Invoke(frame.SceneId, frame.State);
                break;
            case "asset_unlocked" when frame is { SceneId: not null, State: not null }:
                AssetUnlocked?.Invoke(frame.SceneId, frame.State);
                break;
            case "comment_created" when frame is { SceneId: not null, Comment: not null }:
                CommentCreated?.Invoke(frame.SceneId, frame.Comment);
                break;
            case "comment_updated" when frame is { SceneId: not null, Comment: not null }:
                CommentUpdated?.Invoke(frame.SceneId, frame.Comment);
                break;
            case "comment_deleted" when frame is { SceneId: not null, CommentId: not null }:
                CommentDeleted?.Invoke(frame.SceneId, frame.CommentId);
                break;
        }
    }

    private sealed class CursorFrame
    {
        public string Type { get; set; } = "cursor";
        public double X { get; set; }
        public double Y { get; set; }
        public string? SceneId { get; set; }
        public string? GroupId { get; set; }
        public bool Visible { get; set; }
    }

    private sealed class Frame
    {
        public string? Type { get; set; }
        public ProjectSceneWorkspace? Workspace { get; set; }
        public List<ScenePresence>? Users { get; set; }
        public ScenePresence? Presence { get; set; }
        public string? UserId { get; set; }
        public SceneNote? Note { get; set; }
        public string? NoteId { get; set; }
        public string? SceneId { get; set; }
        public SceneAssetState? State { get; set; }
        public SceneBoardComment? Comment { get; set; }
        public string? CommentId { get; set; }
    }
}
