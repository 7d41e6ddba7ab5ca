/*
 * Drives the content review columns of a project's task board (scripts, subtitles, music), and
 * shares project, task and viewer state with the rest of this view model. Task drafts are checked
 * against permissions, then sent to the API, and the returned project and task are merged back
 * into `_allTasks` and the board. Choosing a file sets the column's `SelectedFile`, reloads its
 * comments, and then either prepares the LibVLC music player or opens the text viewer. Approving
 * or revoking updates the project, re-marks and re-sorts the column's files, re-syncs the
 * subtitles prerequisite, and moves the linked task to the done or first column. Downloading,
 * opening in the default app and uploading all fetch or send whole files as byte arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LibVLCSharp.Shared;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Checks a column's unsaved task draft against the user's rights. An assignee change passes
    /// when the new assignee is the signed-in user or `CanAssignTask` holds. A due date or
    /// recipient change needs `CanEditTask`. On refusal it sets the error, reverts the draft and
    /// returns false.
    /// </summary>
    private bool ValidateContentTaskEdit(ContentKindColumnViewModel column)
    {
        MeResponse? me = _services.AuthService.CurrentUser;

        if (column.AssigneeChanged)
        {
            // Needs a signed-in user and an ordinal id match. A null `SelectedAssignee` (clearing
            // the assignee) therefore counts as assigning someone else and needs `CanAssignTask`.
            bool isSelfAssign = me is not null &&
                                string.Equals(column.SelectedAssignee?.Id, me.Id, StringComparison.Ordinal);

            if (!isSelfAssign && !CanAssignTask)
            {
                ContentErrorMessage = "Task atama izniniz yok.";
                // Reverting the draft makes the column show its last applied values again instead
                // of the refused edit.
                column.ResetTaskDraft();
                return false;
            }
        }

        if (column.DueDateChanged || column.RecipientsChanged)
        {
            if (!CanEditTask)
            {
                ContentErrorMessage = "Task düzenleme izniniz yok.";
                column.ResetTaskDraft();
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Sends the column's task settings. `IsSavingTask` stays true for the whole request and is
    /// cleared in `finally` even on failure. On success the returned project replaces both cached
    /// projects, the task goes into the column and the board, and `ContentTaskSaved` is raised.
    /// </summary>
    private async Task ApplyContentTaskAsync(
        ContentKindColumnViewModel column,
        string? assigneeId,
        DateTime? dueDate)
    {
        column.IsSavingTask = true;
        ContentErrorMessage = string.Empty;
        ContentStatusMessage = string.Empty;

        try
        {
            ContentTaskResponse response = await _services.ApiClient.SetContentTaskAsync(
                ProjectId,
                column.Kind,
                new SetContentTaskRequest
                {
                    NotificationRecipientIds = column.RecipientsChanged
                        ? column.NotificationRecipientIds.ToList()
                        : null,
                    AssigneeId = assigneeId ?? string.Empty,
                    DueDate = dueDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                                ?? string.Empty
                });

            _contentProject = response.Project;
            _dashboardProject = response.Project;

            column.ApplyTask(response.Task);
            MergeContentTaskIntoBoard(response.Task, response.Project);
            // The event is raised only after the local board has been merged, so listeners see the
            // updated state.
            ContentTaskSaved?.Invoke(response.Task, response.Project);

            ContentStatusMessage = $"{column.Label} task updated.";
        }
        catch (Exception ex)
        {
            // On failure the column keeps its current task values and only the message changes.
            ContentErrorMessage = ex.Message;
        }
        finally
        {
            column.IsSavingTask = false;
        }
    }

    /// <summary>
    /// Adds any project sections whose id (ordinal match) is not on the board yet, in `SortOrder`
    /// order. Sections that already exist are left as they are. The task then replaces the entry
    /// with the same id in `_allTasks` or is appended, and the board columns are rebuilt from that
    /// list.
    /// </summary>
    private void MergeContentTaskIntoBoard(ProjectTask task, Project project)
    {
        foreach (ProjectSection section in project.Sections.OrderBy(s => s.SortOrder))
        {
            if (Sections.All(s => !string.Equals(s.Id, section.Id, StringComparison.Ordinal)))
            {
                Sections.Add(section);
            }
        }

        int index = _allTasks.FindIndex(t => string.Equals(t.Id, task.Id, StringComparison.Ordinal));
        if (index >= 0)
        {
            _allTasks[index] = task;
        }
        else
        {
            _allTasks.Add(task);
        }

        RebuildBoardColumns();
    }

    /// <summary>
    /// With no selected file, it disposes the avatars and empties the list. Otherwise it fetches
    /// every comment for the column's kind and keeps those bound to the selected file or to no
    /// file, oldest first.
    /// </summary>
    private async Task LoadContentCommentsAsync(ContentKindColumnViewModel column)
    {
        if (column.SelectedFile is null)
        {
            foreach (ContentCommentItemViewModel old in column.Comments)
            {
                old.DisposeAvatar();
            }

            column.Comments.Clear();
            return;
        }

        column.IsLoadingComments = true;
        try
        {
            // Subtitle comments are kept per language, so the current `SubtitleLanguageCode` is
            // sent; other kinds pass null.
            string? subtitleLanguageCode = column.Kind == "subtitles"
                ? SubtitleLanguageCode
                : null;

            List<ProjectContentComment> comments = await _services.ApiClient.ListProjectContentCommentsAsync(
                ProjectId,
                column.Kind,
                subtitleLanguageCode);

            // Old items are disposed only after the request succeeds, so a failed fetch leaves the
            // previous comments on screen.
            foreach (ContentCommentItemViewModel old in column.Comments)
            {
                old.DisposeAvatar();
            }

            column.Comments.Clear();
            List<ContentCommentItemViewModel> loadedComments = [];
            // A blank `FileId` marks a comment on the whole kind, so it appears under every file
            // of the column.
            foreach (ProjectContentComment dto in comments
                         .Where(c => string.IsNullOrWhiteSpace(c.FileId)
                                     || string.Equals(c.FileId, column.SelectedFile.FileId, StringComparison.Ordinal))
                         .OrderBy(c => c.CreatedAt))
            {
                var item = new ContentCommentItemViewModel(dto);
                ApplyPresenceToComment(item);
                column.Comments.Add(item);
                loadedComments.Add(item);
            }

            // The returned task is not awaited. `IsLoadingComments` clears before the avatars
            // arrive, and each avatar's errors are caught inside that method.
            LoadContentCommentAvatarsAsync(loadedComments);
        }
        catch (Exception ex)
        {
            ContentErrorMessage = ex.Message;
        }
        finally
        {
            column.IsLoadingComments = false;
        }
    }

    /// <summary>
    /// Downloads comment author avatars, at most four at a time through the semaphore. Comments
    /// without an avatar path and empty downloads are skipped. Any failure leaves that comment
    /// without a picture.
    /// </summary>
    private async Task LoadContentCommentAvatarsAsync(IReadOnlyList<ContentCommentItemViewModel> comments)
    {
        // `WhenAll` finishes only after every body has released the gate, so disposing it when the
        // method ends does not cut off a waiter.
        using var gate = new SemaphoreSlim(4);
        await Task.WhenAll(comments
            .Where(c => !string.IsNullOrWhiteSpace(c.AuthorAvatarPath))
            .Select(async comment =>
            {
                await gate.WaitAsync();
                try
                {
                    byte[] bytes = await _services.ApiClient.DownloadFileAsync(comment.AuthorAvatarPath!);
                    if (bytes.Length == 0)
                    {
                        return;
                    }

                    // The bitmap is built on the UI thread from a memory stream that is disposed
                    // once the constructor returns.
                    Bitmap bitmap = await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        using var stream = new MemoryStream(bytes);
                        return new Bitmap(stream);
                    });

                    await Dispatcher.UIThread.InvokeAsync(() => comment.SetAvatarImage(bitmap));
                }
                catch
                {
                    // Avatar is optional.
                }
                finally
                {
                    gate.Release();
                }
            }));
    }

    /// <summary>
    /// Refuses while the viewer has unsaved or saving text. It marks only the file with the
    /// matching `FileId` as selected in its column, loads that file's comments, and then prepares
    /// the music player for music columns or opens the viewer for the others.
    /// </summary>
    [RelayCommand]
    private async Task SelectContentFileAsync(ContentFileItemViewModel? file)
    {
        if (IsContentTextDirty || IsSavingContentText)
        {
            ContentViewerMessage = "Önce değişiklikleri kaydedin veya atın.";
            return;
        }

        if (file is null)
        {
            return;
        }

        foreach (ContentFileItemViewModel item in file.Column.Files)
        {
            item.IsSelected = item.FileId == file.FileId;
        }

        file.Column.SelectedFile = file;
        await LoadContentCommentsAsync(file.Column);
        if (file.Column.IsMusicKind)
        {
            PrepareContentMusicPlayer();
            return;
        }

        await OpenContentViewerAsync(file);
    }

    private void PrepareContentMusicPlayer()
    {
        // Always reads `MusicColumn`, so the result follows the music column's selection whichever
        // column called it.
        ContentFileItemViewModel? musicFile = MusicColumn.SelectedFile;
        if (musicFile is null)
        {
            // With no music file, it stops playback, clears the label and URL, and hides the
            // player.
            StopContentMusicPlayback();
            ContentMusicTrackLabel = string.Empty;
            _contentMusicUrl = null;
            OnPropertyChanged(nameof(ShowContentMusicPlayer));
            return;
        }

        ContentMusicTrackLabel = musicFile.Name;
        ContentMusicDurationLabel = "00:00";
        // The URL carries the access token because LibVLC fetches the media by location itself
        // instead of through `ApiClient`.
        _contentMusicUrl = _services.ApiClient.BuildFileDownloadUrl(musicFile.FileId, _services.TokenStore.AccessToken);
        EnsureContentMusicPlayer();
        // Stopping with a position reset makes a newly chosen track start from zero; playback
        // itself waits for `PlayContentMusic`.
        StopContentMusicPlayback(resetPosition: true);
        OnPropertyChanged(nameof(ShowContentMusicPlayer));
    }

    /// <summary>
    /// Creates the media player once and reuses the LibVLC instance across calls. Player events are
    /// posted to the UI thread before they touch bound properties. If creation throws,
    /// `ContentMusicAvailable` is false and the error is shown.
    /// </summary>
    private void EnsureContentMusicPlayer()
    {
        if (_contentMusicReady && ContentMusicPlayer is not null)
        {
            ContentMusicAvailable = true;
            return;
        }

        try
        {
            _contentMusicLibVlc ??= LibVlcBootstrap.CreateLibVlc();
            ContentMusicPlayer = LibVlcBootstrap.CreateMediaPlayer(_contentMusicLibVlc);
            ContentMusicPlayer.TimeChanged += (_, e) => Dispatcher.UIThread.Post(() =>
            {
                ContentMusicPositionLabel = FormatMusicTime(e.Time);
                long length = ContentMusicPlayer?.Length ?? 0;
                if (length > 0)
                {
                    // The flag is raised around the assignment so code reacting to
                    // `ContentMusicProgress` can tell playback updates from user seeks. Example:
                    // time 30000 ms of a 120000 ms track gives 25.
                    _suppressContentMusicSeek = true;
                    ContentMusicProgress = Math.Clamp(e.Time * 100d / length, 0, 100);
                    _suppressContentMusicSeek = false;
                }
            });
            ContentMusicPlayer.LengthChanged += (_, e) => Dispatcher.UIThread.Post(() =>
                ContentMusicDurationLabel = FormatMusicTime(e.Length));
            ContentMusicPlayer.Playing += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                IsContentMusicPlaying = true;
                // A position saved by `PlayContentMusic` is applied only once playback has
                // started.
                ApplyPendingContentMusicSeek();
            });
            ContentMusicPlayer.Paused += (_, _) => Dispatcher.UIThread.Post(() => IsContentMusicPlaying = false);
            ContentMusicPlayer.Stopped += (_, _) => Dispatcher.UIThread.Post(() => IsContentMusicPlaying = false);
            ContentMusicPlayer.EndReached += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                IsContentMusicPlaying = false;
                // At the end of a track the display goes back to 00:00 and progress to 0, so the
                // next play starts from the beginning.
                ResetContentMusicPosition();
            });
            _contentMusicReady = true;
            ContentMusicAvailable = true;
        }
        catch (Exception ex)
        {
            ContentMusicAvailable = false;
            ContentErrorMessage = "Audio player unavailable: " + ex.Message;
        }
    }

    /// <summary>
    /// The pending position is a fraction from 0 to 1. It is cleared before seeking, so a failed or
    /// non-seekable seek is not retried.
    /// </summary>
    private void ApplyPendingContentMusicSeek()
    {
        if (_pendingContentMusicPosition is not { } position || ContentMusicPlayer is null)
        {
            return;
        }

        _pendingContentMusicPosition = null;
        try
        {
            if (ContentMusicPlayer.IsSeekable)
            {
                ContentMusicPlayer.Position = position;
            }
        }
        catch
        {
            // Seek may fail on some formats.
        }
    }

    /// <summary>
    /// Negative times show as 00:00. `mm` is the minutes component only, so 3,700,000 ms (61 min 40
    /// s) shows as "01:40".
    /// </summary>
    private static string FormatMusicTime(long milliseconds)
        => TimeSpan.FromMilliseconds(Math.Max(0, milliseconds)).ToString(@"mm\:ss");

    private void ResetContentMusicPosition()
    {
        ContentMusicPositionLabel = "00:00";
        _suppressContentMusicSeek = true;
        ContentMusicProgress = 0;
        _suppressContentMusicSeek = false;
    }

    /// <summary>
    /// Does nothing until the player, LibVLC and a URL all exist. A paused player with media
    /// resumes in place. Otherwise a new media is started from the URL.
    /// </summary>
    [RelayCommand]
    private void PlayContentMusic()
    {
        if (!_contentMusicReady || ContentMusicPlayer is null || _contentMusicLibVlc is null
            || string.IsNullOrWhiteSpace(_contentMusicUrl))
        {
            return;
        }

        try
        {
            if (ContentMusicPlayer.Media is not null
                && ContentMusicPlayer.State == VLCState.Paused)
            {
                ContentMusicPlayer.Play();
                return;
            }

            // Progress above 0.01 percent is kept as a seek applied on `Playing`. Example:
            // progress 40 becomes position 0.4, while 0 starts from the beginning.
            _pendingContentMusicPosition = ContentMusicProgress > 0.01
                ? (float)Math.Clamp(ContentMusicProgress / 100, 0, 1)
                : null;

            using var media = new Media(_contentMusicLibVlc, _contentMusicUrl, FromType.FromLocation);
            ContentMusicPlayer.Play(media);
        }
        catch (Exception ex)
        {
            ContentErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void PauseContentMusic() => ContentMusicPlayer?.Pause();

    [RelayCommand]
    private void StopContentMusic() => StopContentMusicPlayback(resetPosition: true);

    /// <summary>
    /// Stop errors are ignored. Without `resetPosition` the progress value stays, so the next
    /// `PlayContentMusic` seeks back to it. With the reset, the pending seek and the display are
    /// cleared.
    /// </summary>
    private void StopContentMusicPlayback(bool resetPosition = false)
    {
        try
        {
            ContentMusicPlayer?.Stop();
        }
        catch
        {
            // Player may not have media loaded.
        }

        IsContentMusicPlaying = false;
        if (resetPosition)
        {
            _pendingContentMusicPosition = null;
            ResetContentMusicPosition();
        }
    }

    /// <summary>
    /// Stops first, then disposes the player before the LibVLC instance it was made from. Clearing
    /// `_contentMusicReady` lets `EnsureContentMusicPlayer` build both again later.
    /// </summary>
    private void DisposeContentMusicPlayer()
    {
        StopContentMusicPlayback(resetPosition: true);
        try
        {
            ContentMusicPlayer?.Dispose();
            ContentMusicPlayer = null;
            _contentMusicLibVlc?.Dispose();
            _contentMusicLibVlc = null;
        }
        catch
        {
            // Best-effort dispose.
        }

        _contentMusicReady = false;
        ContentMusicAvailable = false;
        _contentMusicUrl = null;
        ContentMusicTrackLabel = string.Empty;
        ContentMusicDurationLabel = "00:00";
        OnPropertyChanged(nameof(ShowContentMusicPlayer));
    }

    /// <summary>
    /// Refuses while viewer text is unsaved, without `CanApproveContent`, or before the column's
    /// prerequisite is met. It then marks the file active and approved on the server, updates local
    /// state, and moves the column's task to done.
    /// </summary>
    [RelayCommand]
    private async Task ApproveContentFileAsync(ContentFileItemViewModel? file)
    {
        if (IsContentTextDirty || IsSavingContentText)
        {
            ContentErrorMessage = "Onaylamadan önce metin değişikliklerini kaydedin veya vazgeçin.";
            return;
        }

        if (file is null || !CanApproveContent)
        {
            return;
        }

        ContentKindColumnViewModel column = file.Column;
        if (!column.IsPrerequisiteMet)
        {
            ContentErrorMessage = string.IsNullOrWhiteSpace(column.PrerequisiteMessage)
                ? $"{column.Label} henüz aktif değil."
                : column.PrerequisiteMessage;
            return;
        }

        ContentErrorMessage = string.Empty;

        try
        {
            if (column.Kind == "subtitles")
            {
                // Subtitles are approved per language through their own endpoint, and the project
                // is fetched again afterwards.
                ProjectSubtitleLanguage updated = await _services.ApiClient.UpdateProjectSubtitleLanguageAsync(
                    ProjectId,
                    SubtitleLanguageCode,
                    new UpdateProjectSubtitleLanguageRequest
                    {
                        ActiveFileId = file.FileId,
                        Approved = true
                    });

                // Falls back to the chosen file when the response has no active id.
                column.ActiveFileId = updated.ActiveFileId ?? file.FileId;
                // This branch refreshes only `_contentProject`; the other branch also replaces
                // `_dashboardProject`.
                _contentProject = await _services.ApiClient.GetProjectAsync(ProjectId);
            }
            else
            {
                Project updated = await _services.ApiClient.UpdateProjectAsync(
                    ProjectId,
                    column.Kind switch
                    {
                        "scripts" => new UpdateProjectRequest
                        {
                            ActiveScriptFileId = file.FileId,
                            ScriptsApproved = true
                        },
                        "music" => new UpdateProjectRequest
                        {
                            ActiveMusicFileId = file.FileId,
                            MusicApproved = true
                        },
                        _ => throw new InvalidOperationException($"Unknown content kind: {column.Kind}")
                    });

                _contentProject = updated;
                _dashboardProject = updated;
                // The active id is taken from the server's project rather than from the clicked
                // file.
                column.ActiveFileId = column.Kind switch
                {
                    "scripts" => updated.ActiveScriptFileId,
                    "music" => updated.ActiveMusicFileId,
                    _ => column.ActiveFileId
                };
            }

            column.IsApproved = true;
            MarkColumnFiles(column);
            SyncContentColumnPrerequisites();
            // This runs after the prerequisites are synced; a failure here is shown but the
            // approval already stands.
            await SetContentTaskDoneAsync(column, done: true);
            ContentStatusMessage = $"{column.Label} approved.";
        }
        catch (Exception ex)
        {
            ContentErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Reverses an approval. Scripts and music clear only their approved flag, and subtitles send
    /// `Approved = false` for the current language, so the active file stays. The task moves back
    /// to the first board column.
    /// </summary>
    [RelayCommand]
    private async Task RevokeContentApprovalAsync(ContentKindColumnViewModel? column)
    {
        if (column is null || !column.IsApproved || !CanApproveContent)
        {
            return;
        }

        ContentErrorMessage = string.Empty;

        try
        {
            if (column.Kind == "subtitles")
            {
                await _services.ApiClient.UpdateProjectSubtitleLanguageAsync(
                    ProjectId,
                    SubtitleLanguageCode,
                    new UpdateProjectSubtitleLanguageRequest
                    {
                        Approved = false
                    });

                _contentProject = await _services.ApiClient.GetProjectAsync(ProjectId);
            }
            else
            {
                Project updated = await _services.ApiClient.UpdateProjectAsync(
                    ProjectId,
                    column.Kind switch
                    {
                        "scripts" => new UpdateProjectRequest { ScriptsApproved = false },
                        "music" => new UpdateProjectRequest { MusicApproved = false },
                        _ => throw new InvalidOperationException($"Unknown content kind: {column.Kind}")
                    });
                _contentProject = updated;
            }

            column.IsApproved = false;
            MarkColumnFiles(column);
            SyncContentColumnPrerequisites();
            await SetContentTaskDoneAsync(column, done: false);
            ContentStatusMessage = $"{column.Label} approval revoked.";
        }
        catch (Exception ex)
        {
            ContentErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Subtitles are the only column with a prerequisite: scripts approval. Revoking scripts
    /// disables the subtitles column but does not revoke a subtitles approval.
    /// </summary>
    private void SyncContentColumnPrerequisites()
    {
        bool scriptsApproved = ScriptsColumn.IsApproved;
        SubtitlesColumn.IsPrerequisiteMet = scriptsApproved;
        SubtitlesColumn.PrerequisiteMessage = scriptsApproved
            ? string.Empty
            : "Altyazı düzenlemek için önce senaryo onaylanmalı.";
    }

    /// <summary>
    /// Flags the file whose id matches `ActiveFileId` (ordinal) as active. It then reorders the
    /// files with the active one first and the rest by name, ignoring case, refilling the same
    /// collection so bindings keep it. Example: "b", "A", "c" with "c" active becomes "c", "A",
    /// "b".
    /// </summary>
    private static void MarkColumnFiles(ContentKindColumnViewModel column)
    {
        foreach (ContentFileItemViewModel item in column.Files)
        {
            item.IsActive = string.Equals(item.FileId, column.ActiveFileId, StringComparison.Ordinal);
        }

        List<ContentFileItemViewModel> sorted = column.Files
            .OrderByDescending(f => f.IsActive)
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        column.Files.Clear();
        foreach (ContentFileItemViewModel file in sorted)
        {
            column.Files.Add(file);
        }
    }

    private async Task SetContentTaskDoneAsync(ContentKindColumnViewModel column, bool done)
    {
        if (string.IsNullOrWhiteSpace(column.TaskId))
        {
            return;
        }

        string targetColumn = done
            ? DoneColumnId
            : Columns.FirstOrDefault()?.Column.ColumnId ?? "todo";

        try
        {
            ProjectTask task = await _services.ApiClient.UpdateTaskAsync(
                column.TaskId,
                new UpdateTaskRequest { Status = targetColumn });

            if (_contentProject is not null)
            {
                MergeContentTaskIntoBoard(task, _contentProject);
            }
        }
        catch (Exception ex)
        {
            ContentErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// A cancelled picker or a target without a writer ends quietly. The whole file is downloaded
    /// into memory before anything is written.
    /// </summary>
    [RelayCommand]
    private async Task DownloadContentFileAsync(ContentFileItemViewModel? file)
    {
        if (file is null)
        {
            return;
        }

        PickedFile? target = await _services.FilePicker.SaveFileAsync(
            new FileSavePickRequest { SuggestedFileName = file.Name });
        if (target?.OpenWriteAsync is null)
        {
            return;
        }

        ContentErrorMessage = string.Empty;
        try
        {
            byte[] bytes = await _services.ApiClient.DownloadFileAsync(file.FileId);
            await using Stream stream = await target.OpenWriteAsync(CancellationToken.None);
            await stream.WriteAsync(bytes);
            ContentStatusMessage = $"Saved {file.Name}.";
        }
        catch (Exception ex)
        {
            ContentErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Resets the viewer to the chosen file and shows it. Files that cannot be shown as text get a
    /// message and are not downloaded.
    /// </summary>
    [RelayCommand]
    private async Task OpenContentViewerAsync(ContentFileItemViewModel? file)
    {
        if (file is null || IsSavingContentText)
        {
            return;
        }

        if (IsContentTextDirty)
        {
            ContentViewerMessage = "Önce değişiklikleri kaydedin veya atın.";
            return;
        }

        ContentViewerHasText = false;
        _contentViewerFile = file;
        ContentViewerTitle = file.Name;
        ContentViewerSubtitle = file.MetaLabel;
        ContentViewerText = string.Empty;
        ContentViewerMessage = string.Empty;
        ContentViewerHasText = false;
        IsLoadingContentViewer = false;
        ShowContentViewer = true;
        NotifyContentTextState();

        if (!file.IsTextViewable)
        {
            ContentViewerMessage = $"{file.TypeLabel} dosyaları uygulama içinde açılamıyor. "
                + "Varsayılan uygulamada açabilir veya indirebilirsiniz.";
            return;
        }

        IsLoadingContentViewer = true;
        try
        {
            byte[] bytes = await _services.ApiClient.DownloadFileAsync(file.FileId);
            // If another file was opened or the viewer closed during the download, the result is
            // dropped. The same check in `catch` and `finally` keeps a stale request from touching
            // the newer view.
            if (_contentViewerFile != file || !ShowContentViewer)
            {
                return;
            }

            // The decoded text is stored both as the editor text and as `_savedContentText`.
            _savedContentText = ContentViewerText = DecodeTextFile(bytes);
            ContentViewerHasText = true;
            NotifyContentTextState();
        }
        catch (Exception ex)
        {
            if (_contentViewerFile == file)
            {
                ContentViewerMessage = ex.Message;
            }
        }
        finally
        {
            if (_contentViewerFile == file)
            {
                IsLoadingContentViewer = false;
                NotifyContentTextState();
            }
        }
    }

    /// <summary>
    /// Tries strict UTF-8 first and falls back to Latin-1, which maps every byte, so decoding never
    /// fails. Example: bytes C3 A9 decode as "é" in UTF-8, while a lone E9 is invalid UTF-8 and
    /// becomes "é" through Latin-1.
    /// </summary>
    private static string DecodeTextFile(byte[] bytes)
    {
        try
        {
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>
    /// Refuses while saving or with unsaved text. Otherwise it hides the viewer and forgets the
    /// file, so pending loads for it are dropped.
    /// </summary>
    [RelayCommand]
    private void CloseContentViewer()
    {
        if (IsSavingContentText)
        {
            return;
        }

        if (IsContentTextDirty)
        {
            ContentViewerMessage = "Önce değişiklikleri kaydedin veya atın.";
            return;
        }

        ContentViewerHasText = false;
        ShowContentViewer = false;
        ContentViewerText = string.Empty;
        ContentViewerMessage = string.Empty;
        ContentViewerHasText = false;
        _contentViewerFile = null;
        NotifyContentTextState();
    }

    /// <summary>
    /// Writes the viewed file into the system temp folder, replacing any earlier copy, and asks
    /// `UriLauncher` to open it with the default app.
    /// </summary>
    [RelayCommand]
    private async Task OpenContentViewerFileExternallyAsync()
    {
        ContentFileItemViewModel? file = _contentViewerFile;
        if (file is null)
        {
            return;
        }

        string tempRoot = Path.GetFullPath(Path.GetTempPath());
        string localPath = Path.GetFullPath(
            Path.Combine(tempRoot, ToLocalFileName($"zallelor-{file.FileId}-{file.Name}")));
        // Rejects any name whose resolved full path would not sit directly inside the temp folder.
        if (!string.Equals(Path.GetDirectoryName(localPath), Path.TrimEndingDirectorySeparator(tempRoot),
                StringComparison.Ordinal))
        {
            ContentViewerMessage = "Dosya adı geçersiz.";
            return;
        }

        try
        {
            byte[] bytes = await _services.ApiClient.DownloadFileAsync(file.FileId);
            await File.WriteAllBytesAsync(localPath, bytes);
            await _services.UriLauncher.OpenAsync(new Uri(localPath));
        }
        catch (Exception ex)
        {
            ContentViewerMessage = ex.Message;
        }
    }

    /// <summary>
    /// Replaces both slash characters and every character the platform forbids in file names with
    /// '_'. Example: "a/b:c" gives "a_b_c" on Windows, but "a_b:c" where ':' is allowed.
    /// </summary>
    private static string ToLocalFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder(name.Length);
        foreach (char c in name)
        {
            builder.Append(c == '/' || c == '\\' || Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        }

        return builder.ToString();
    }

    [RelayCommand]
    private async Task DownloadContentViewerFileAsync()
        => await DownloadContentFileAsync(_contentViewerFile);

    /// <summary>
    /// Refuses with unsaved text, with no folder, after approval, or before the prerequisite is
    /// met. The picked file's extension is checked here again whatever filter the picker applied.
    /// </summary>
    [RelayCommand]
    private async Task UploadContentFileAsync(ContentKindColumnViewModel? column)
    {
        if (IsContentTextDirty || IsSavingContentText)
        {
            ContentErrorMessage = "Dosya yüklemeden önce değişiklikleri kaydedin veya vazgeçin.";
            return;
        }

        if (column is null || string.IsNullOrWhiteSpace(column.FolderId))
        {
            ContentErrorMessage = "Content folder is not available.";
            return;
        }

        if (column.IsApproved)
        {
            ContentErrorMessage = $"{column.Label} onaylandı, yeni dosya eklenemez.";
            return;
        }

        if (!column.IsPrerequisiteMet)
        {
            ContentErrorMessage = string.IsNullOrWhiteSpace(column.PrerequisiteMessage)
                ? $"{column.Label} henüz aktif değil."
                : column.PrerequisiteMessage;
            return;
        }

        IReadOnlyList<PickedFile> files = await _services.FilePicker.OpenFilesAsync(
            new FileOpenPickRequest
            {
                AllowMultiple = false,
                Title = $"Upload {column.Label} ({column.AllowedExtensionsLabel})",
                FileTypes = column.FileTypeFilters
            });

        if (files.Count == 0)
        {
            return;
        }

        PickedFile picked = files[0];
        if (!column.IsExtensionAllowed(picked.Name))
        {
            ContentErrorMessage =
                $"{column.Label} only accepts: {column.AllowedExtensionsLabel}";
            return;
        }

        ContentErrorMessage = string.Empty;
        try
        {
            Core.Models.AppFile uploaded = await UploadNamingExtensions.UploadWithNamingAsync(
                _services,
                picked,
                column.FolderId);

            // The new file starts inactive and selected. It is appended at the end without
            // re-sorting, and every other file is deselected.
            var item = new ContentFileItemViewModel(column, uploaded, isActive: false, isSelected: true);
            foreach (ContentFileItemViewModel existing in column.Files)
            {
                existing.IsSelected = false;
            }

            column.Files.Add(item);
            column.SelectedFile = item;
            await LoadContentCommentsAsync(column);
            if (column.IsMusicKind)
            {
                PrepareContentMusicPlayer();
            }
            ContentStatusMessage = $"{uploaded.Name} yüklendi.";

            // In content-only mode the new file is also opened inline.
            if (IsContentOnly)
            {
                await OpenInlineSelectedContentAsync();
            }
        }
        catch (Exception ex)
        {
            ContentErrorMessage = ex.Message;
        }
    }
}
