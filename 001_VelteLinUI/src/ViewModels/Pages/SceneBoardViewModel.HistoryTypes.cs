/*
 * Supplies the nested helper types behind the scene board: a comment source that sends each scene
 * comment call to the API client and then mirrors the result into the board's per-scene comment
 * cache, plus value types for canvas undo and redo. CanvasHistory holds paired undo and redo lists
 * of CanvasEdit entries, whose delegates replay an edit. Placement and NoteSnapshot capture item
 * and note state so it can be written back later.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Comments;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace VelteLin.UI.ViewModels.Pages;

public partial class SceneBoardViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Bound to one board and one scene id, and reads the board's ProjectId at the moment of each
    /// call.
    /// </summary>
    private sealed class SceneCommentSource : ICommentSource
    {
        private readonly SceneBoardViewModel _board;
        private readonly string _sceneId;

        public SceneCommentSource(SceneBoardViewModel board, string sceneId)
        {
            _board = board;
            _sceneId = sceneId;
        }

        /// <summary>
        /// Sorts by CreatedAt ascending; a scene with no cache entry yields an empty list, not
        /// null.
        /// </summary>
        public IReadOnlyList<SceneBoardComment> Load()
            => _board._commentsByScene.TryGetValue(_sceneId, out var comments)
                ? [.. comments.OrderBy(c => c.CreatedAt)]
                : [];

        public async Task<SceneBoardComment> AddAsync(
            string content,
            IReadOnlyList<string> mentionedUserIds)
        {
            // The cache is only updated after the server returns, so a failing request throws
            // before UpsertComment and leaves the cache untouched.
            var comment = await _board._services.ApiClient.AddSceneCommentAsync(
                _board.ProjectId,
                _sceneId,
                new CreateSceneCommentRequest
                {
                    Content = content,
                    Target = "scene",
                    MentionedUserIds = [.. mentionedUserIds]
                });
            _board.UpsertComment(_sceneId, comment);
            return comment;
        }

        public async Task DeleteAsync(string commentId)
        {
            await _board._services.ApiClient.DeleteSceneCommentAsync(
                _board.ProjectId, _sceneId, commentId);
            _board.RemoveComment(_sceneId, commentId);
        }

        /// <summary>
        /// The server's returned comment replaces the cached copy, so reaction state follows the
        /// server rather than a local toggle.
        /// </summary>
        public async Task<SceneBoardComment> ToggleReactionAsync(string commentId, string emoji)
        {
            var comment = await _board._services.ApiClient.ToggleSceneCommentReactionAsync(
                _board.ProjectId, _sceneId, commentId, emoji);
            _board.UpsertComment(_sceneId, comment);
            return comment;
        }
    }

    /// <summary>
    /// Undo and Redo are async delegates that restore or reapply one edit; Label names it.
    /// </summary>
    private sealed record CanvasEdit(string Label, Func<Task> Undo, Func<Task> Redo);

    private sealed class CanvasHistory
    {
        public List<CanvasEdit> Undo { get; } = new();
        public List<CanvasEdit> Redo { get; } = new();
    }

    /// <summary>
    /// As a record struct it compares by value on SceneId and Role.
    /// </summary>
    private readonly record struct ItemKey(string? Id, string? Role)
    {
        public static ItemKey Of(CanvasItemViewModel item) => new(item.SceneId, item.Role);
    }

    private readonly record struct Placement(
        double X, double Y, double Width, double Height, int ZIndex, string? FrameColor)
    {
        /// <summary>
        /// FrameColor is captured as null when the item has no AssetState.
        /// </summary>
        public static Placement Of(CanvasItemViewModel item) => new(
            item.CanvasX, item.CanvasY, item.CanvasWidth, item.CanvasHeight,
            item.ZIndex, item.AssetState?.FrameColor);

        public void ApplyTo(CanvasItemViewModel item)
        {
            item.SetCanvasPosition(X, Y);
            item.SetCanvasSize(Width, Height);
            item.ZIndex = ZIndex;
            // Items without AssetState ignore the stored FrameColor.
            if (item.AssetState is { } asset)
            {
                asset.FrameColor = FrameColor;
            }
        }
    }

    private sealed record NoteSnapshot(string? Id, string? GroupId, SceneNoteRequest Request)
    {
        /// <summary>
        /// Stores a deep copy, so later edits to the note do not alter the snapshot.
        /// </summary>
        public static NoteSnapshot Of(SceneNote note) => new(note.Id, note.GroupId, Copy(note));

        /// <summary>
        /// Returns a new copy on every call, so callers can mutate it without touching the stored
        /// request.
        /// </summary>
        public SceneNoteRequest ToRequest() => Copy(Request);

        private static SceneNoteRequest Copy(SceneNoteRequest note) => new()
        {
            Kind = note.Kind,
            Points = note.Points.Select(p => p.ToArray()).ToList(),
            StrokeWidth = note.StrokeWidth,
            Tip = note.Tip,
            Progress = note.Progress,
            Completed = note.Completed,
            Content = note.Content,
            Color = note.Color,
            X = note.X,
            Y = note.Y,
            Width = note.Width,
            Height = note.Height,
            ZIndex = note.ZIndex
        };

        /// <summary>
        /// Writes only content fields, leaving Kind, Points, position, size and ZIndex on target
        /// unchanged.
        /// </summary>
        public void CopyContentTo(SceneNoteRequest target)
        {
            target.Content = Request.Content;
            target.Color = Request.Color;
            target.Progress = Request.Progress;
            target.Completed = Request.Completed;
            target.StrokeWidth = Request.StrokeWidth;
            target.Tip = Request.Tip;
        }

        /// <summary>
        /// Checks the same six fields that CopyContentTo writes, so snapshots that differ only in
        /// geometry, such as X, count as equal.
        /// </summary>
        public bool SameContent(NoteSnapshot other)
            => Request.Content == other.Request.Content
                && Request.Color == other.Request.Color
                && Request.Progress == other.Request.Progress
                && Request.Completed == other.Request.Completed
                && Request.StrokeWidth == other.Request.StrokeWidth
                && Request.Tip == other.Request.Tip;
    }
}
