/*
 * Backs a detail page for one stored file. It loads the file's metadata and picks one preview
 * mode: image with zoom and a sampled colour palette, plain or Markdown text with in-place
 * editing, DOCX paragraph text, LibVLC audio playback, or a generic fallback. Video files are
 * handed to a separate review page instead. For reviewable files it also lists comments and lets
 * the user post a comment with uploaded attachments, optionally creating a linked task. LoadAsync
 * drives everything: ApplyFile sets the mode flags, and the content loaders then fill the matching
 * properties. Saving text uploads a temp file as a new version of the same file id.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Text;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml.Packaging;
using LibVLCSharp.Shared;
using DocumentFormat.OpenXml.Wordprocessing;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Overlays;

namespace VelteLin.UI.ViewModels.Pages;

public partial class AssetDetailViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Size limit for in-app text preview and editing, 2 MiB. It is compared against the
    /// server-reported size, not the downloaded byte count.
    /// </summary>
    private const long MaxTextBytes = 2_097_152;

    private readonly AppServices _services;
    private readonly Action? _goBack;
    private readonly Action<string>? _openVideoReview;
    private readonly Action<string>? _openAsset;
    private readonly Action<string, string>? _openTaskBoard;

    /// <summary>
    /// The LibVLC instance and player exist only while an audio file is shown. StopAudioPlayer
    /// disposes them on every reload and on dispose.
    /// </summary>
    private LibVLC? _libVlc;
    /// <summary>
    /// Set only after InitAudioPlayer succeeds; PlayAudio refuses to run without it.
    /// </summary>
    private bool _audioReady;
    /// <summary>
    /// Folder of the current asset, used as the upload target for comment attachments.
    /// </summary>
    private string? _assetFolderId;
    /// <summary>
    /// Last known file size; CanEditText compares it with MaxTextBytes.
    /// </summary>
    private long _fileSizeBytes;
    public string FileId { get; }

    [ObservableProperty]
    public partial string FileName { get; set; } = "Asset";

    [ObservableProperty]
    public partial string MimeType { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string MetaLabel { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string ErrorMessage { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string StatusMessage { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsImage { get; set; }

    [ObservableProperty]
    public partial bool IsText { get; set; }

    [ObservableProperty]
    public partial bool IsDocx { get; set; }

    [ObservableProperty]
    public partial bool IsAudio { get; set; }

    [ObservableProperty]
    public partial bool IsGeneric { get; set; }

    [ObservableProperty]
    public partial bool IsMarkdown { get; set; }

    [ObservableProperty]
    public partial string MarkdownViewMode { get; set; } = "raw";

    [ObservableProperty]
    public partial string MarkdownPreviewText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial Bitmap? PreviewImage { get; set; }

    [ObservableProperty]
    public partial double Zoom { get; set; } = 1.0;

    [ObservableProperty]
    public partial string TextContent { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string EditDraft { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsEditingText { get; set; }

    [ObservableProperty]
    public partial string CommentDraft { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool CreateTaskWithComment { get; set; }

    [ObservableProperty]
    public partial Project? SelectedProject { get; set; }

    [ObservableProperty]
    public partial ProjectSection? SelectedSection { get; set; }

    [ObservableProperty]
    public partial UserSummary? SelectedAssignee { get; set; }

    [ObservableProperty]
    public partial string TaskTitle { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string DownloadUrl { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool AudioAvailable { get; set; }

    [ObservableProperty]
    public partial bool IsAudioPlaying { get; set; }

    [ObservableProperty]
    public partial string AudioPositionLabel { get; set; } = "00:00";

    [ObservableProperty]
    public partial MediaPlayer? AudioPlayer { get; set; }

    [ObservableProperty]
    public partial bool HasPalette { get; set; }

    [ObservableProperty]
    public partial string PendingAttachmentsLabel { get; set; } = string.Empty;

    public ObservableCollection<VideoCommentItemViewModel> Comments { get; } = [];
    public ObservableCollection<Project> Projects { get; } = [];
    public ObservableCollection<ProjectSection> Sections { get; } = [];
    public ObservableCollection<UserSummary> Assignees { get; } = [];
    public ObservableCollection<PaletteColorItem> PaletteColors { get; } = [];
    public ObservableCollection<PendingAttachmentItem> PendingAttachments { get; } = [];

    public bool HasBackNavigation => _goBack is not null;
    public string ZoomLabel => $"{Zoom * 100:0}%";
    /// <summary>
    /// Ids with the "reference:" prefix are treated as read-only. LoadAsync skips comments and task
    /// data for them, and the comment commands use this as their CanExecute.
    /// </summary>
    public bool CanReview => !FileId.StartsWith("reference:", StringComparison.Ordinal);
    /// <summary>
    /// Editing needs a reviewable, plain-text, non-DOCX file that was fully loaded. Files over the
    /// limit only ever show a notice, so they can never be saved back.
    /// </summary>
    public bool CanEditText => CanReview && IsText && !IsDocx && !IsBusy && _fileSizeBytes <= MaxTextBytes;

    public bool ShowMarkdownTabs => IsMarkdown && IsText && !IsEditingText;
    public bool ShowMarkdownRaw => ShowMarkdownTabs && MarkdownViewMode == "raw";
    public bool ShowMarkdownPreview => ShowMarkdownTabs && MarkdownViewMode == "preview";
    /// <summary>
    /// The editor is visible for non-Markdown text, while editing, or on the raw Markdown tab. The
    /// preview tab therefore hides it.
    /// </summary>
    public bool ShowTextEditor => IsText && (IsEditingText || !IsMarkdown || ShowMarkdownRaw);
    public bool ShowTaskForm => CreateTaskWithComment;
    public bool HasPendingAttachments => PendingAttachments.Count > 0;
    public ActivityLogsOverlayViewModel ActivityLogs { get; }
    public FileDetailOverlayViewModel FileDetail { get; }

    public AssetDetailViewModel(
        AppServices services,
        string fileId,
        Action? onBack = null,
        Action<string>? openVideoReview = null,
        Action<string>? openAsset = null,
        Action<string, string>? openProject = null,
        Action<string>? openVersionHistory = null)
    {
        _services = services;
        FileId = fileId;
        _goBack = onBack;
        _openVideoReview = openVideoReview;
        _openAsset = openAsset;
        _openTaskBoard = openProject;
        ActivityLogs = new ActivityLogsOverlayViewModel(services);
        FileDetail = new FileDetailOverlayViewModel(services, openVersionHistory);
        // Loading starts fire-and-forget. LoadAsync catches its own exceptions into ErrorMessage,
        // so nothing escapes the discarded task.
        _ = LoadAsync();
    }

    [RelayCommand]
    private void SetMarkdownViewMode(string mode)
    {
        // Any value other than the two known modes is ignored, so the Show* properties keep a
        // valid tab selected.
        if (mode is "raw" or "preview")
            MarkdownViewMode = mode;
    }

    [RelayCommand]
    private void GoBack() => _goBack?.Invoke();

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    /// <summary>
    /// Steps by 0.25 and rounds to two decimals so repeated steps don't drift; 1.0 becomes 1.25,
    /// shown as "125%", capped at 4.0.
    /// </summary>
    [RelayCommand]
    private void ZoomIn() => Zoom = Math.Min(4.0, Math.Round(Zoom + 0.25, 2));

    /// <summary>
    /// Lower bound is 0.25, so zooming out from 0.25 stays at 0.25.
    /// </summary>
    [RelayCommand]
    private void ZoomOut() => Zoom = Math.Max(0.25, Math.Round(Zoom - 0.25, 2));

    [RelayCommand]
    private void ZoomReset() => Zoom = 1.0;

    [RelayCommand]
    private void BeginEditText()
    {
        if (!CanEditText)
            return;

        // The draft starts from the shown content each time, discarding any earlier unsaved draft.
        EditDraft = TextContent;
        IsEditingText = true;
    }

    [RelayCommand]
    private void CancelEditText()
    {
        IsEditingText = false;
        EditDraft = TextContent;
    }

    [RelayCommand]
    private async Task SaveTextAsync()
    {
        // An empty draft is not sent, so the file cannot be replaced with zero bytes through this
        // command.
        if (!CanEditText || string.IsNullOrEmpty(EditDraft))
            return;

        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        try
        {
            var ext = Path.GetExtension(FileName);
            // A fresh GUID in the temp name keeps repeated or concurrent saves from colliding. The
            // original extension is kept so the upload carries the same file type.
            var tempPath = Path.Combine(Path.GetTempPath(), $"zallelor-asset-{FileId}-{Guid.NewGuid():N}{ext}");
            // UTF-8 without a byte-order mark, matching how LoadTextContentAsync decodes the
            // bytes.
            await File.WriteAllTextAsync(tempPath, EditDraft, new UTF8Encoding(false));

            try
            {
                var uploaded = await _services.ApiClient.ReplaceFileContentAsync(FileId, tempPath);
                // The server returns the updated file record. ApplyFile refreshes the size, the
                // flags and the meta label from it before the local text is updated.
                ApplyFile(uploaded);
                TextContent = EditDraft;
                MarkdownPreviewText = IsMarkdown ? MarkdownPreviewHelper.ToPlainText(EditDraft) : string.Empty;
                IsEditingText = false;
                StatusMessage = "Content saved (new version).";
            }
            finally
            {
                // The temp file is removed whether or not the upload succeeded; the outer catch
                // still reports a failure.
                TryDelete(tempPath);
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
    private async Task PickCommentAttachmentsAsync()
    {
        var files = await _services.FilePicker.OpenFilesAsync(
            new FileOpenPickRequest { AllowMultiple = true, Title = "Attach files to comment" });

        foreach (var file in files)
        {
            // An attachment is skipped only when both name and local path match one already
            // pending. Picking the same file twice adds it once.
            if (PendingAttachments.Any(p => p.Name == file.Name && p.LocalPath == file.LocalPath))
                continue;
            PendingAttachments.Add(new PendingAttachmentItem(file));
        }

        RefreshPendingLabel();
    }

    [RelayCommand]
    private void RemovePendingAttachment(PendingAttachmentItem? item)
    {
        if (item is null)
            return;

        PendingAttachments.Remove(item);
        RefreshPendingLabel();
    }

    [RelayCommand(CanExecute = nameof(CanReview))]
    private async Task AddCommentAsync()
    {
        if (string.IsNullOrWhiteSpace(CommentDraft) && PendingAttachments.Count == 0)
            return;

        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        try
        {
            // A task needs a project and section, so without them nothing is uploaded or posted;
            // the draft and pending attachments are kept so the user can pick them and try again.
            if (CreateTaskWithComment && (SelectedProject is null || SelectedSection is null))
            {
                ErrorMessage = "Choose a project and section for the task.";
                return;
            }

            // Attachments are uploaded before the comment is posted. If any upload throws, the
            // catch below shows the error and the draft and pending list are kept; files already
            // uploaded stay on the server.
            var attachmentIds = await UploadPendingAttachmentsAsync();

            // An empty text with attachments becomes the placeholder "(attachment)". If both text
            // and attachments are empty, the early return above already left the method.
            var content = string.IsNullOrWhiteSpace(CommentDraft)
                ? attachmentIds.Count > 0 ? "(attachment)" : string.Empty
                : CommentDraft.Trim();

            var created = await _services.ApiClient.AddVideoCommentAsync(FileId, new CreateVideoCommentRequest
            {
                Content = content,
                AttachmentFileIds = attachmentIds.Count > 0 ? attachmentIds : null
            });

            if (CreateTaskWithComment)
            {
                // The check above ran before the awaits; a project or section cleared since then
                // still leaves the posted comment shown.
                if (SelectedProject is null || SelectedSection is null)
                {
                    ErrorMessage = "Choose a project and section for the task.";
                    UpsertComment(created);
                    return;
                }

                // Without a title, the first 80 characters of the comment are used. A
                // 200-character comment gives an 80-character title; a 30-character one is used
                // whole.
                var title = string.IsNullOrWhiteSpace(TaskTitle) ? content[..Math.Min(80, content.Length)] : TaskTitle.Trim();
                // The task always references the asset itself first, followed by the comment's own
                // uploaded attachments.
                var taskAttachmentIds = new List<string> { FileId };
                taskAttachmentIds.AddRange(attachmentIds);

                var task = await _services.ApiClient.CreateTaskAsync(new CreateTaskRequest
                {
                    ProjectId = SelectedProject.Id,
                    SectionId = SelectedSection.Id,
                    Title = title,
                    Description = content,
                    AssigneeId = SelectedAssignee?.Id,
                    AttachmentFileIds = taskAttachmentIds
                });

                // The comment is posted before the task exists, so it is patched afterwards with
                // the task id. The returned comment replaces the earlier one.
                created = await _services.ApiClient.UpdateVideoCommentAsync(FileId, created.Id, new UpdateVideoCommentRequest
                {
                    TaskId = task.Id
                });

                StatusMessage = "Comment added and linked to a new task.";
                CreateTaskWithComment = false;
                TaskTitle = string.Empty;
            }
            else
            {
                StatusMessage = "Comment added.";
            }

            // UpsertComment updates the item in place if its id is already listed, otherwise
            // inserts it at the top. This matches the newest-first order from LoadCommentsAsync.
            UpsertComment(created);
            CommentDraft = string.Empty;
            PendingAttachments.Clear();
            RefreshPendingLabel();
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
    private async Task OpenExternallyAsync()
    {
        if (string.IsNullOrWhiteSpace(DownloadUrl))
            return;

        try
        {
            // Anything that does not parse as an absolute URI is silently ignored.
            if (!Uri.TryCreate(DownloadUrl, UriKind.Absolute, out var uri))
                return;

            await _services.UriLauncher.OpenAsync(uri);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void OpenAttachment(VideoCommentAttachment? attachment)
    {
        if (string.IsNullOrWhiteSpace(attachment?.FileId))
            return;

        _openAsset?.Invoke(attachment.FileId);
    }

    [RelayCommand]
    private async Task CopyPaletteColorAsync(PaletteColorItem? color)
    {
        if (color is null)
            return;

        await _services.Clipboard.SetTextAsync(color.Hex);
        StatusMessage = $"Copied {color.Hex}";
    }

    [RelayCommand]
    private void PlayAudio()
    {
        // Playback needs a successful InitAudioPlayer, a player, a download URL and the LibVLC
        // instance. Any missing piece makes this a no-op.
        if (!_audioReady || AudioPlayer is null || string.IsNullOrWhiteSpace(DownloadUrl) || _libVlc is null)
            return;

        try
        {
            // The media is created from the download URL by location, so LibVLC streams from the
            // server rather than from a local file.
            using var media = new Media(_libVlc, DownloadUrl, FromType.FromLocation);
            AudioPlayer.Play(media);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void PauseAudio() => AudioPlayer?.Pause();

    [RelayCommand]
    private void StopAudio()
    {
        AudioPlayer?.Stop();
        // The label and flag are reset here directly, in addition to the Stopped event handler, so
        // the UI updates even before that event arrives.
        AudioPositionLabel = "00:00";
        IsAudioPlaying = false;
    }

    [RelayCommand]
    private void OpenLinkedTask(VideoCommentItemViewModel? comment)
    {
        // Needs a comment that carries a task id and a selected project. The navigation passes the
        // selected project's id and name.
        if (string.IsNullOrWhiteSpace(comment?.TaskId) || SelectedProject is null)
            return;

        _openTaskBoard?.Invoke(SelectedProject.Id, SelectedProject.Name);
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            await _services.ApiClient.DeleteFileAsync(FileId);
            // Navigates back only after the delete call returns without throwing; on failure the
            // page stays and shows the error.
            _goBack?.Invoke();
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
        StatusMessage = string.Empty;
        // A reload frees any player from the previous load before the file type is known again.
        StopAudioPlayer();

        try
        {
            var file = await _services.ApiClient.GetFileAsync(FileId);

            // Videos never reach ApplyFile. With a video-review callback the page hands off;
            // without one it only shows a message.
            if (IsVideoFile(file))
            {
                _openVideoReview?.Invoke(file.Id);
                if (_openVideoReview is null)
                    ErrorMessage = "This is a video — open it from Files → Review.";
                return;
            }

            ApplyFile(file);
            // The download URL is built with the current access token, so it is rebuilt on every
            // load.
            _assetFolderId = file.FolderId;

            DownloadUrl = _services.ApiClient.BuildFileDownloadUrl(
                FileId, _services.TokenStore.AccessToken);

            if (CanReview)
            {
                // Comments are loaded before the task form data, and both run before the preview.
                // A failure in either skips the preview and lands in the catch.
                await LoadCommentsAsync();
                await LoadTaskFormDataAsync();
            }
            else
            {
                StatusMessage = $"Sabitlenmiş sürüm v{file.VersionNumber} görüntüleniyor.";
            }

            // The branches follow the precedence set in ApplyFile. A file flagged as several types
            // gets only the first matching loader.
            if (IsImage)
            {
                await LoadPreviewImageAsync();
            }
            else if (IsDocx)
            {
                await LoadDocxContentAsync(file);
            }
            else if (IsText)
            {
                await LoadTextContentAsync(file);
            }
            else if (IsAudio)
            {
                InitAudioPlayer();
            }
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

    private void ApplyFile(AppFile file)
    {
        FileName = file.Name;
        MimeType = file.MimeType ?? string.Empty;
        _fileSizeBytes = file.SizeBytes;

        // DOCX takes priority: when it matches, the image, text and audio flags are all forced
        // off. Markdown is possible only for text files, and Generic is set only when no other
        // flag is.
        IsDocx = IsDocxFile(file);
        IsImage = !IsDocx && IsImageFile(file);
        IsText = !IsDocx && IsTextLikeFile(file);
        IsMarkdown = IsText && IsMarkdownFile(file);
        IsAudio = !IsDocx && IsAudioFile(file);
        IsGeneric = !IsImage && !IsText && !IsAudio && !IsDocx;
        // These computed properties have no change hook of their own on the flags, so they are
        // raised here after every file change.
        OnPropertyChanged(nameof(CanEditText));
        OnPropertyChanged(nameof(ShowMarkdownTabs));
        OnPropertyChanged(nameof(ShowMarkdownRaw));
        OnPropertyChanged(nameof(ShowMarkdownPreview));
        OnPropertyChanged(nameof(ShowTextEditor));

        var size = FormatSize(file.SizeBytes);
        // Dimensions appear only when both width and height are positive, e.g. "1920×1080 · 2.4 MB
        // · image/png · uploader". A missing uploader shows a dash.
        var dims = file.ImageWidth is > 0 && file.ImageHeight is > 0
            ? $"{file.ImageWidth}×{file.ImageHeight} · "
            : string.Empty;
        var mime = string.IsNullOrWhiteSpace(MimeType) ? "unknown" : MimeType;
        MetaLabel = $"{dims}{size} · {mime} · {file.UploaderName ?? "—"}";
    }

    private async Task LoadPreviewImageAsync()
    {
        // The previous bitmap is disposed before being replaced so its native memory is freed on
        // reload.
        PreviewImage?.Dispose();
        PreviewImage = null;
        PaletteColors.Clear();
        HasPalette = false;

        const string mediumSize = "medium";
        // Fallback chain: the "medium" preview variant, then the default preview, then the full
        // original file. Each step runs only when the previous one returned null.
        var bytes = await _services.ApiClient.GetPreviewAsync(FileId, variant: mediumSize)
                    ?? await _services.ApiClient.GetPreviewAsync(FileId)
                    ?? await _services.ApiClient.DownloadFileAsync(FileId);
        // Zero bytes leave the image and palette cleared and skip bitmap decoding.
        if (bytes.Length == 0)
            return;

        await using var stream = new MemoryStream(bytes);
        PreviewImage = new Bitmap(stream);
        // Each newly loaded image starts at 100% zoom.
        Zoom = 1.0;
        // Up to five sampled hex colours are requested from the same bytes that were decoded into
        // the preview.
        foreach (var hex in ImageColorSampler.ExtractFromImageBytes(bytes, 5))
            PaletteColors.Add(new PaletteColorItem(hex));
        HasPalette = PaletteColors.Count > 0;
    }

    private async Task LoadTextContentAsync(AppFile file)
    {
        // Text larger than 2 MiB (2,097,152 bytes) is not downloaded; the notice is placed in the
        // content and the draft instead, and CanEditText keeps it from being saved as the file.
        if (file.SizeBytes > MaxTextBytes)
        {
            TextContent = "File is too large to preview in-app (" + FormatSize(file.SizeBytes) +
                          "). Use Download / Open externally.";
            EditDraft = TextContent;
            IsEditingText = false;
            return;
        }

        var bytes = await _services.ApiClient.DownloadFileAsync(FileId);
        // The bytes are decoded as UTF-8; files in other encodings will show garbled characters.
        TextContent = Encoding.UTF8.GetString(bytes);
        EditDraft = TextContent;
        MarkdownPreviewText = IsMarkdown ? MarkdownPreviewHelper.ToPlainText(TextContent) : string.Empty;
        // Each load starts on the raw tab, even after a save switched to preview.
        MarkdownViewMode = "raw";
        IsEditingText = false;
    }

    private async Task LoadDocxContentAsync(AppFile file)
    {
        // DOCX previews stop at 8 MiB (8,388,608 bytes), a higher limit than plain text because
        // only paragraph text is extracted.
        if (file.SizeBytes > 8 * 1024 * 1024)
        {
            TextContent = "Document is too large to preview (" + FormatSize(file.SizeBytes) + "). Open externally.";
            EditDraft = TextContent;
            return;
        }

        var bytes = await _services.ApiClient.DownloadFileAsync(FileId);
        try
        {
            await using var stream = new MemoryStream(bytes);
            // Opened read-only from memory. Any parse error is caught below and shown as the
            // content instead of failing the whole load.
            using var doc = WordprocessingDocument.Open(stream, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body is null)
            {
                TextContent = "(Empty document)";
            }
            else
            {
                var sb = new System.Text.StringBuilder();
                // Only direct paragraph children of the body are read, one line each. Text inside
                // tables or other containers is not included.
                foreach (var para in body.Elements<Paragraph>())
                    sb.AppendLine(para.InnerText);

                // A body with no paragraphs gives an empty builder and the "(Empty document)"
                // text. The trailing newline from the last AppendLine is trimmed.
                TextContent = sb.Length == 0 ? "(Empty document)" : sb.ToString().TrimEnd();
            }
        }
        catch (Exception ex)
        {
            TextContent = "Could not parse DOCX: " + ex.Message;
        }

        // DOCX content is never editable (CanEditText excludes IsDocx), but the draft is kept in
        // step with what is shown.
        EditDraft = TextContent;
        IsEditingText = false;
    }

    private void InitAudioPlayer()
    {
        try
        {
            _libVlc = LibVlcBootstrap.CreateLibVlc(enableDebugLogs: false);
            AudioPlayer = LibVlcBootstrap.CreateMediaPlayer(_libVlc);
            // LibVLC raises these events off the UI thread, so every property update is posted to
            // the Avalonia dispatcher. The position is formatted as minutes:seconds, e.g. 75,000
            // ms becomes "01:15".
            AudioPlayer.TimeChanged += (_, e) => Dispatcher.UIThread.Post(() =>
            {
                AudioPositionLabel = TimeSpan.FromMilliseconds(e.Time).ToString(@"mm\:ss");
            });
            AudioPlayer.Playing += (_, _) => Dispatcher.UIThread.Post(() => IsAudioPlaying = true);
            AudioPlayer.Paused += (_, _) => Dispatcher.UIThread.Post(() => IsAudioPlaying = false);
            AudioPlayer.Stopped += (_, _) => Dispatcher.UIThread.Post(() => IsAudioPlaying = false);
            AudioAvailable = true;
            _audioReady = true;
        }
        catch (Exception ex)
        {
            // If LibVLC cannot start, the audio controls stay disabled and only an error is shown;
            // the rest of the page still loads.
            AudioAvailable = false;
            ErrorMessage = "Audio player unavailable: " + ex.Message;
        }
    }

    private void StopAudioPlayer()
    {
        try
        {
            // The player is stopped and disposed before the LibVLC instance it was created from.
            // Errors are swallowed so a reload or dispose is never blocked.
            AudioPlayer?.Stop();
            AudioPlayer?.Dispose();
            AudioPlayer = null;
            _libVlc?.Dispose();
            _libVlc = null;
        }
        catch
        {
            /* best effort */
        }

        // The state is reset outside the try, so it is cleared even if disposal threw.
        _audioReady = false;
        AudioAvailable = false;
        IsAudioPlaying = false;
        AudioPositionLabel = "00:00";
    }

    private async Task LoadCommentsAsync()
    {
        Comments.Clear();
        var comments = await _services.ApiClient.ListVideoCommentsAsync(FileId);

        // Sorted newest first, matching UpsertComment inserting new comments at index 0.
        foreach (var comment in comments.OrderByDescending(c => c.CreatedAt))
            Comments.Add(new VideoCommentItemViewModel(comment));
    }

    private async Task LoadTaskFormDataAsync()
    {
        Projects.Clear();
        Assignees.Clear();

        var projectsTask = _services.ApiClient.ListProjectsAsync(_services.DepartmentContext.ActiveDepartmentId);
        var usersTask = _services.ApiClient.ListUsersAsync(_services.DepartmentContext.ActiveDepartmentId);
        // Projects and users are fetched in parallel for the active department. WhenAll makes sure
        // both finished before their Result is read.
        await Task.WhenAll(projectsTask, usersTask);

        foreach (var project in projectsTask.Result.OrderBy(p => p.Name))
            Projects.Add(project);

        // An existing selection is kept across reloads; otherwise the first project by name is
        // chosen. That triggers OnSelectedProjectChanged, which fills the sections.
        SelectedProject ??= Projects.FirstOrDefault();

        var me = _services.AuthService.CurrentUser?.Id;
        foreach (var user in usersTask.Result.OrderBy(u => u.DisplayName))
            Assignees.Add(user);

        // The default assignee is the signed-in user if listed, else the first user
        // alphabetically, else null.
        SelectedAssignee = Assignees.FirstOrDefault(u => u.Id == me) ?? Assignees.FirstOrDefault();
    }

    private async Task<List<string>> UploadPendingAttachmentsAsync()
    {
        var ids = new List<string>();

        // A snapshot of the list is iterated, so changes to PendingAttachments during the awaits
        // do not break the loop.
        foreach (var pending in PendingAttachments.ToList())
        {
            string? tempPath = null;

            try
            {
                await using var source = await pending.File.OpenReadAsync(CancellationToken.None);
                // The GUID prefix keeps two attachments with the same name from overwriting each
                // other's temp copy. The upload passes the original name as the file name.
                tempPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}_{pending.Name}");
                await using (var temp = File.Create(tempPath))
                    await source.CopyToAsync(temp);

                var uploaded = await _services.ApiClient.UploadFileAsync(tempPath, _assetFolderId, fileName: pending.Name);
                ids.Add(uploaded.Id);
            }
            finally
            {
                if (tempPath is not null)
                    TryDelete(tempPath);
            }
        }

        return ids;
    }

    private void UpsertComment(VideoComment comment)
    {
        var existing = Comments.FirstOrDefault(c => c.Id == comment.Id);
        if (existing is not null)
        {
            existing.Apply(comment);
            return;
        }

        Comments.Insert(0, new VideoCommentItemViewModel(comment));
    }

    private void RefreshPendingLabel()
    {
        // An empty string when nothing is pending, otherwise e.g. "3 file(s) ready to attach".
        PendingAttachmentsLabel = PendingAttachments.Count == 0
            ? string.Empty
            : $"{PendingAttachments.Count} file(s) ready to attach";

        // HasPendingAttachments is computed from the collection, so it must be raised by hand
        // after each add, remove or clear.
        OnPropertyChanged(nameof(HasPendingAttachments));
    }

    partial void OnMarkdownViewModeChanged(string value)
    {
        OnPropertyChanged(nameof(ShowMarkdownRaw));
        OnPropertyChanged(nameof(ShowMarkdownPreview));
        OnPropertyChanged(nameof(ShowTextEditor));
    }

    partial void OnZoomChanged(double value) => OnPropertyChanged(nameof(ZoomLabel));

    partial void OnIsEditingTextChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowMarkdownTabs));
        OnPropertyChanged(nameof(ShowMarkdownRaw));
        OnPropertyChanged(nameof(ShowMarkdownPreview));
        OnPropertyChanged(nameof(ShowTextEditor));
    }

    partial void OnCreateTaskWithCommentChanged(bool value) => OnPropertyChanged(nameof(ShowTaskForm));

    partial void OnSelectedProjectChanged(Project? value)
    {
        Sections.Clear();
        // Clearing the section first means a null or changed project never keeps a section that
        // belongs to another project.
        SelectedSection = null;

        if (value is null)
            return;

        // Sections are ordered by SortOrder, ties broken by name, and the first one is
        // preselected.
        foreach (var section in value.Sections.OrderBy(s => s.SortOrder).ThenBy(s => s.Name))
            Sections.Add(section);

        SelectedSection = Sections.FirstOrDefault();
    }

    private static string FormatSize(long bytes)
    {
        string[] sizes = ["B", "KB", "MB", "GB"];
        double len = bytes;
        var order = 0;
        // Divides by 1024 until below 1024 or GB is reached. 1536 gives "1.5 KB"; 5,000,000 gives
        // 4.77 MB, shown as "4.8 MB"; under 1024 stays whole bytes, e.g. "512 B".
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }

        return order == 0 ? $"{bytes} B" : $"{len:0.#} {sizes[order]}";
    }

    private static void TryDelete(string path)
    {
        // Delete failures are ignored so cleanup never hides the result of the surrounding
        // operation.
        try { File.Delete(path); } catch { /* best effort */ }
    }

    public async ValueTask DisposeAsync()
    {
        // All disposal work is synchronous: the audio player, LibVLC and the preview bitmap are
        // released, and an already completed task is returned.
        StopAudioPlayer();
        PreviewImage?.Dispose();
        PreviewImage = null;
        await ValueTask.CompletedTask;
    }

    [RelayCommand] private async Task OpenActivityLogsAsync() => await ActivityLogs.OpenForFileAsync(FileId, FileName);
    [RelayCommand] private async Task OpenFileDetailAsync() => await FileDetail.OpenAsync(FileId);
}
