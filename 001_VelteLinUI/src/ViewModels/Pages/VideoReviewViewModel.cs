/*
 * Drives a video review page: it loads file metadata and a playback source, then lists timestamped
 * comments and keeps them in sync through REST calls and a live WebSocket feed. The constructor
 * starts LoadAsync, which fills the metadata, sets the player source and loads comments in
 * timecode order, then opens the socket. Every add, edit, resolve or socket event goes through
 * UpsertComment so the collection stays sorted, and DisposeAsync sets a flag that in-flight loads
 * check after each await. Viewport size feeds a set of derived layout values that
 * UpdateViewportSize re-announces.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.ViewModels.Components;

namespace VelteLin.UI.ViewModels.Pages;

public partial class VideoReviewViewModel : ViewModelBase, IAsyncDisposable
{
    private readonly AppServices _services;
    private readonly Action? _goBack;
    /// <summary>
    /// Replaced on every load by ConnectWsAsync and null while disconnected or for reference files.
    /// </summary>
    private VideoReviewWebSocketService? _webSocket;
    /// <summary>
    /// Set first in DisposeAsync; LoadAsync checks it after each await so a disposed page is not
    /// repopulated.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Folder of the reviewed file from its metadata; captured frames are uploaded there. Null
    /// until LoadAsync succeeds.
    /// </summary>
    private string? _videoFolderId;

    [ObservableProperty] private string _fileName = "Video";
    [ObservableProperty] private string _mimeType = string.Empty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _commentDraft = string.Empty;
    /// <summary>
    /// Current review position in seconds, kept in step with playback and used as the timecode for
    /// new comments and revision tasks.
    /// </summary>
    [ObservableProperty] private double _timecodeSeconds;
    [ObservableProperty] private string _downloadUrl = string.Empty;
    [ObservableProperty] private string _revisionTitle = string.Empty;
    [ObservableProperty] private string _revisionNote = string.Empty;
    [ObservableProperty] private double _viewportWidth;
    [ObservableProperty] private double _viewportHeight;

    public VideoPlaybackViewModel Playback { get; } = new(null);
    public string FileId { get; }
    /// <summary>
    /// Ids starting with "reference:" open a read-only view: no comment list, no socket, and the
    /// add-comment and revision commands cannot execute.
    /// </summary>
    public bool CanReview => !FileId.StartsWith("reference:", StringComparison.Ordinal);

    /// <summary>False when no back navigation callback was provided.</summary>
    public bool HasBackNavigation => _goBack is not null;
    public ObservableCollection<VideoCommentItemViewModel> Comments { get; } = [];

    /// <summary>True when the viewport is wide enough for the side comments pane.</summary>
    public bool UseWideLayout => EffectiveViewportWidth >= 960;

    public double CommentsPaneWidth
    {
        get
        {
            if (!UseWideLayout)
            {
                return 0;
            }

            // Pane takes 32% of the width, bounded to 280–420; e.g. 1200 gives 384, 2000 gives 640
            // clamped to 420, and anything under 960 gives 0.
            return Math.Clamp(EffectiveViewportWidth * 0.32, 280, 420);
        }
    }

    /// <summary>Responsive minimum player height.</summary>
    public double PlayerMinHeight => Math.Clamp(EffectiveViewportHeight * 0.42, 200, 520);

    /// <summary>Scrollable comments / revision area height budget.</summary>
    public double FormsMaxHeight => Math.Clamp(EffectiveViewportHeight * 0.36, 160, 420);

    public Avalonia.Thickness PlayerPaneMargin =>
        UseWideLayout ? new Avalonia.Thickness(0, 0, 12, 0) : new Avalonia.Thickness(0);

    /// <summary>
    /// Widths of 1 or less, as before the first layout pass, fall back to 1100, so the first layout
    /// is wide with a 352-wide pane.
    /// </summary>
    private double EffectiveViewportWidth => ViewportWidth > 1 ? ViewportWidth : 1100;

    private double EffectiveViewportHeight => ViewportHeight > 1 ? ViewportHeight : 720;

    /// <summary>
    /// Derived layout values are plain getters, so this raises their change notifications by hand
    /// after updating the stored size.
    /// </summary>
    public void UpdateViewportSize(double width, double height)
    {
        var changed = false;
        // Non-positive sizes and changes under one unit are ignored, which keeps sub-pixel jitter
        // from re-laying out the page.
        if (width > 0 && Math.Abs(width - ViewportWidth) >= 1)
        {
            ViewportWidth = width;
            changed = true;
        }

        if (height > 0 && Math.Abs(height - ViewportHeight) >= 1)
        {
            ViewportHeight = height;
            changed = true;
        }

        if (changed)
        {
            OnPropertyChanged(nameof(UseWideLayout));
            OnPropertyChanged(nameof(CommentsPaneWidth));
            OnPropertyChanged(nameof(PlayerMinHeight));
            OnPropertyChanged(nameof(FormsMaxHeight));
            OnPropertyChanged(nameof(PlayerPaneMargin));
        }
    }

    public VideoReviewViewModel(AppServices services, string fileId, Action? onBack = null)
    {
        _services = services;
        _goBack = onBack;
        FileId = fileId;
        // Captured by the handler below so TimecodeSeconds is written only when the position
        // actually moves.
        double? lastPosition = null;
        Playback.PropertyChanged += (_, e) =>
        {
            // Only notifications without a property name get past this check.
            if (!string.IsNullOrEmpty(e.PropertyName))
            {
                return;
            }

            // While the player is busy or the user is scrubbing, the timecode field is left alone
            // so it does not jump.
            if (Playback.IsBusy || Playback.IsScrubbing)
            {
                return;
            }

            if (lastPosition != Playback.PositionSeconds)
            {
                TimecodeSeconds = Playback.PositionSeconds;
                lastPosition = Playback.PositionSeconds;
            }
        };
        // Fire-and-forget: LoadAsync catches its own exceptions and reports them through
        // ErrorMessage.
        _ = LoadAsync();
    }

    [RelayCommand]
    private void GoBack() => _goBack?.Invoke();

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    [RelayCommand]
    private void SeekToTimecode() => Playback.Seek(TimecodeSeconds);

    [RelayCommand]
    private async Task OpenVideoExternallyAsync()
    {
        if (string.IsNullOrWhiteSpace(DownloadUrl))
        {
            return;
        }

        try
        {
            // A URL that does not parse as absolute is silently ignored.
            if (Uri.TryCreate(DownloadUrl, UriKind.Absolute, out var uri))
            {
                await _services.UriLauncher.OpenAsync(uri);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void UseCommentTimecode(VideoCommentItemViewModel comment)
    {
        // Comments without a timecode leave the position unchanged.
        if (comment?.TimecodeSeconds is null)
        {
            return;
        }

        TimecodeSeconds = comment.TimecodeSeconds.Value;
        Playback.Seek(TimecodeSeconds);
    }

    [RelayCommand(CanExecute = nameof(CanReview))]
    private async Task AddCommentAsync()
    {
        if (string.IsNullOrWhiteSpace(CommentDraft))
        {
            return;
        }

        try
        {
            // The trimmed draft is sent with the current TimecodeSeconds; the draft is cleared
            // only after the server accepts it, so a failure keeps the typed text.
            var comment = await _services.ApiClient.AddVideoCommentAsync(
                FileId,
                new CreateVideoCommentRequest
                {
                    Content = CommentDraft.Trim(),
                    TimecodeSeconds = TimecodeSeconds
                });

            UpsertComment(comment);
            CommentDraft = string.Empty;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void BeginEditComment(VideoCommentItemViewModel? comment)
    {
        if (comment is null)
        {
            return;
        }

        // Only one comment is edited at a time; any open editor is closed before this one opens
        // with a fresh copy of the content.
        foreach (var item in Comments)
        {
            item.IsEditing = false;
        }

        comment.EditDraft = comment.Content;
        comment.IsEditing = true;
    }

    [RelayCommand]
    private void CancelEditComment(VideoCommentItemViewModel? comment)
    {
        if (comment is null)
        {
            return;
        }

        comment.IsEditing = false;
    }

    [RelayCommand]
    private async Task SaveCommentAsync(VideoCommentItemViewModel? comment)
    {
        // Blank edits are dropped without a request.
        if (comment is null || string.IsNullOrWhiteSpace(comment.EditDraft))
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var updated = await _services.ApiClient.UpdateVideoCommentAsync(
                FileId,
                comment.Id,
                new UpdateVideoCommentRequest { Content = comment.EditDraft.Trim() });

            UpsertComment(updated);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ToggleResolvedAsync(VideoCommentItemViewModel? comment)
    {
        if (comment is null)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Sends the opposite of the local flag; the server's returned comment then replaces
            // the local state.
            var updated = await _services.ApiClient.UpdateVideoCommentAsync(
                FileId,
                comment.Id,
                new UpdateVideoCommentRequest { Resolved = !comment.Resolved });

            UpsertComment(updated);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteCommentAsync(VideoCommentItemViewModel? comment)
    {
        if (comment is null)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            await _services.ApiClient.DeleteVideoCommentAsync(FileId, comment.Id);
            // Looked up by id after the server delete succeeds; a socket deletion event may
            // already have removed it, in which case nothing is found.
            var existing = Comments.FirstOrDefault(c => c.Id == comment.Id);
            if (existing is not null)
            {
                Comments.Remove(existing);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanReview))]
    private async Task CreateRevisionTaskAsync()
    {
        // Validated before the frame capture so a missing title costs no snapshot or upload.
        if (string.IsNullOrWhiteSpace(RevisionTitle))
        {
            ErrorMessage = "Revision title is required.";
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Captures the current frame to a local file; a blank path means the capture failed
            // and nothing is uploaded.
            var framePath = await Playback.CaptureFrameAsync();
            if (string.IsNullOrWhiteSpace(framePath))
            {
                ErrorMessage = "Could not capture frame. Pause the player and try again, or ensure LibVLC snapshot works.";
                return;
            }

            try
            {
                // Frame is uploaded as its own file, into the video's folder, and its id is linked
                // to the revision request.
                var uploaded = await _services.ApiClient.UploadFileAsync(framePath, _videoFolderId);
                var result = await _services.ApiClient.CreateVideoFrameRevisionTaskAsync(
                    FileId,
                    new CreateVideoFrameRevisionRequest
                    {
                        Title = RevisionTitle.Trim(),
                        FrameFileId = uploaded.Id,
                        TimecodeSeconds = Math.Max(0, TimecodeSeconds),
                        Content = string.IsNullOrWhiteSpace(RevisionNote) ? null : RevisionNote.Trim(),
                        RevisionKind = "frame"
                    });

                UpsertComment(result.Comment);
                // Shows at most the first eight characters of the task id; a three-character id
                // such as "abc" is shown whole.
                StatusMessage = $"Revision task created ({result.TaskId[..Math.Min(8, result.TaskId.Length)]}…).";
                RevisionTitle = string.Empty;
                RevisionNote = string.Empty;
            }
            finally
            {
                // The temporary frame file is deleted whether the upload and task creation succeed
                // or fail; a failed delete is ignored so it cannot replace the real error.
                try
                {
                    System.IO.File.Delete(framePath);
                }
                catch
                {
                    // ignored
                }
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;

        try
        {
            var file = await _services.ApiClient.GetFileAsync(FileId);
            if (_disposed)
            {
                return;
            }

            FileName = file.Name;
            MimeType = file.MimeType ?? string.Empty;
            _videoFolderId = file.FolderId;
            DownloadUrl = _services.ApiClient.BuildFileDownloadUrl(FileId, _services.TokenStore.AccessToken);
            // Passes a factory rather than a fixed URL, so each call builds the download URL with
            // the token current at that time.
            Playback.SetSource(FileId, () => _services.ApiClient.BuildFileDownloadUrl(FileId, _services.TokenStore.AccessToken));

            // Cleared before the reference check so a reference view shows no comments from an
            // earlier load.
            Comments.Clear();
            if (!CanReview)
            {
                // Reference views show a status message with the pinned version number and stop
                // here, before fetching comments or connecting the socket.
                StatusMessage = $"Sabitlenmiş sürüm v{file.VersionNumber} görüntüleniyor.";
                return;
            }

            var comments = await _services.ApiClient.ListVideoCommentsAsync(FileId);
            if (_disposed)
            {
                return;
            }

            // Same ordering as UpsertComment: by timecode with missing timecodes treated as 0,
            // then by creation time.
            foreach (var comment in comments.OrderBy(c => c.TimecodeSeconds ?? 0).ThenBy(c => c.CreatedAt))
            {
                Comments.Add(new VideoCommentItemViewModel(comment));
            }

            // Runs only after comments are listed, so live events apply on top of a loaded list.
            await ConnectWsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task ConnectWsAsync()
    {
        // Drops any previous socket so a refresh never leaves two connections raising events.
        await DisconnectWsAsync();

        var accessToken = _services.TokenStore.AccessToken;
        // Without a token the socket is not opened and IsConnected stays false.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        _webSocket = new VideoReviewWebSocketService
        {
            AccessTokenProvider = async ct =>
            {
                await _services.JwtHandler.RefreshAccessTokenAsync(ct);
                return _services.TokenStore.AccessToken;
            }
        };
        // Socket events are posted to the UI dispatcher so the bound collection and flags change
        // on the UI thread.
        _webSocket.CommentCreated += comment => Dispatcher.UIThread.Post(() => UpsertComment(comment));
        _webSocket.CommentUpdated += comment => Dispatcher.UIThread.Post(() => UpsertComment(comment));
        _webSocket.CommentDeleted += id =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                var existing = Comments.FirstOrDefault(c => c.Id == id);
                if (existing is not null)
                {
                    Comments.Remove(existing);
                }
            });
        };
        _webSocket.Connected += () => Dispatcher.UIThread.Post(() => IsConnected = true);
        _webSocket.Disconnected += () => Dispatcher.UIThread.Post(() => IsConnected = false);

        await _webSocket.ConnectAsync(
            FileId,
            accessToken,
            _services.AppSettings.BackendBaseUrl,
            _services.LanConnectOverride);
    }

    /// <summary>
    /// Inserts or updates by id, then re-sorts by rebuilding the collection; e.g. a comment at 5s
    /// added after ones at 0s and 10s ends up in the middle.
    /// </summary>
    private void UpsertComment(VideoComment comment)
    {
        var existing = Comments.FirstOrDefault(c => c.Id == comment.Id);
        if (existing is not null)
        {
            // Existing item views are updated in place, so an item being edited keeps its
            // identity.
            existing.Apply(comment);
        }
        else
        {
            Comments.Add(new VideoCommentItemViewModel(comment));
        }

        var sorted = Comments.OrderBy(c => c.TimecodeSeconds ?? 0).ThenBy(c => c.CreatedAt).ToList();
        Comments.Clear();
        foreach (var item in sorted)
        {
            Comments.Add(item);
        }
    }

    /// <summary>
    /// Safe to call repeatedly: with no socket it only resets IsConnected.
    /// </summary>
    private async Task DisconnectWsAsync()
    {
        if (_webSocket is not null)
        {
            await _webSocket.DisposeAsync();
            _webSocket = null;
        }

        IsConnected = false;
    }

    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        // Clearing the source stops playback before the socket is closed.
        Playback.SetSource(null, null);
        await DisconnectWsAsync();
    }
}
