/*
 * Drives the revision view of the task board: it loads the project's revision videos and their
 * comments, links tasks to comments, filters and pages the linked tasks, fills in their media
 * previews and controls the embedded player. LoadRevisionAsync is the main path. It cancels any
 * earlier load, fetches the project, the video list and the comments, then calls
 * ApplyRevisionFilter, which rebuilds the filtered list and the visible page and starts media
 * hydration. _revisionCommentByTaskId is shared by the counts, the filter, media loading and the
 * board. _activeRevisionVideoFileId picks both the comments and the player source. A five-second
 * timer reruns the load while any video is pending or processing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.Input;
using VelteLin.UI.ViewModels.Components;
using Avalonia.Media;
using Avalonia.Threading;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Counts tasks that have a linked revision comment but no section, scanning every task on each
    /// read.
    /// </summary>
    public int UnsectionedRevisionCount => _allTasks.Count(t =>
        _revisionCommentByTaskId.ContainsKey(t.Id) && string.IsNullOrWhiteSpace(t.SectionId));
    public bool HasUnsectionedRevisions => UnsectionedRevisionCount > 0;
    public string UnsectionedRevisionWarning => $"{UnsectionedRevisionCount} revizyonda bölüm ataması yok.";

    /// <summary>
    /// Stays false while a load runs, so the empty state is not shown before the results arrive.
    /// </summary>
    public bool ShowRevisionEmptyState => !IsLoadingRevision && !HasFilteredRevisionTasks;

    public int RevisionCardColumns => 1;

    /// <summary>
    /// Each call cancels the previous load's token and checks its own token after every await, so
    /// only the newest call writes state. For example, a timer tick starts load A and a view switch
    /// starts load B; A's token is now cancelled, so A returns after its pending await without
    /// touching RevisionVideos.
    /// </summary>
    private async Task LoadRevisionAsync()
    {
        if (!IsRevisionView)
            return;

        _revisionLoadCts?.Cancel();
        _revisionLoadCts = new CancellationTokenSource();
        var loadToken = _revisionLoadCts.Token;

        // Tasks must be present first, because the filter and the counts read _allTasks.
        if (_allTasks.Count == 0)
            await LoadAsync();

        if (loadToken.IsCancellationRequested || !IsRevisionView)
            return;

        IsLoadingRevision = true;
        RevisionErrorMessage = string.Empty;
        try
        {
            var project = await _services.ApiClient.GetProjectAsync(ProjectId);
            if (loadToken.IsCancellationRequested || !IsRevisionView)
                return;

            _projectFolderId = project.FolderId;
            _activeRevisionVideoFileId = project.RevisionVideoFileId;
            var revisionList = await _services.ApiClient.ListProjectRevisionVideosAsync(ProjectId);
            if (loadToken.IsCancellationRequested || !IsRevisionView)
                return;

            // Chips are numbered 1..n in SortOrder-then-CreatedAt order, using the count before
            // each add as the number.
            RevisionVideos.Clear();
            foreach (var video in revisionList.OrderBy(v => v.SortOrder).ThenBy(v => v.CreatedAt))
                RevisionVideos.Add(RevisionVideoChipViewModel.From(video, RevisionVideos.Count + 1));

            // The project's own field wins. Otherwise the first video flagged active is used, else
            // the last one in the list's returned order. An empty list leaves the id null.
            if (string.IsNullOrWhiteSpace(_activeRevisionVideoFileId))
            {
                var active = revisionList.FirstOrDefault(v => v.IsActive)
                    ?? revisionList.LastOrDefault();
                _activeRevisionVideoFileId = active?.FileId;
            }

            // The poll decision comes before the no-active-video return, so videos still
            // processing keep being polled in that case too.
            SyncRevisionVideoActiveFlags();
            UpdateRevisionProcessingPoll();

            // With no active video there are no comments to show, so the map and both task lists
            // are emptied and the player source is cleared.
            if (string.IsNullOrWhiteSpace(_activeRevisionVideoFileId))
            {
                _revisionCommentByTaskId = new();
                _filteredRevisionTasks.Clear();
                RevisionTasks.Clear();
                StopRevisionPlayer(releaseObjects: false);
                NotifyRevisionChrome();
                return;
            }

            var comments = await _services.ApiClient.ListVideoCommentsAsync(_activeRevisionVideoFileId);
            if (loadToken.IsCancellationRequested || !IsRevisionView)
                return;

            // Only comments carrying a task id are kept. When several comments name one task, the
            // first in returned order wins. Ids are compared ordinally, so ids that differ only in
            // case stay separate.
            _revisionCommentByTaskId = comments
                .Where(c => !string.IsNullOrWhiteSpace(c.TaskId))
                .GroupBy(c => c.TaskId!, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            // Paging restarts at the first page on every load.
            _revisionVisibleLimit = RevisionPageSize;
            ApplyRevisionFilter();
            // The player is cleared first only when the loaded media differs from the active
            // video. EnsureRevisionPlayer then sets the source for the active one.
            if (!string.Equals(_loadedRevisionMediaFileId, _activeRevisionVideoFileId, StringComparison.Ordinal))
                StopRevisionPlayer(releaseObjects: false);
            EnsureRevisionPlayer();
            NotifyRevisionChrome();
        }
        catch (Exception ex)
        {
            // Errors from a superseded load are dropped so they do not overwrite the newer load's
            // message.
            if (!loadToken.IsCancellationRequested)
                RevisionErrorMessage = ex.Message;
        }
        finally
        {
            IsLoadingRevision = false;
        }
    }

    /// <summary>
    /// Fills the map of revision comments by task outside the revision view, so the board and list
    /// can leave revision tasks out; the map is loaded once, from the active revision video.
    /// </summary>
    private async Task EnsureRevisionTaskIdsLoadedAsync()
    {
        // A non-empty map ends the call at once. An empty result leaves the map empty, so the next
        // call asks the server again.
        if (_revisionCommentByTaskId.Count > 0)
            return;
        try
        {
            var fileId = (await _services.ApiClient.GetProjectAsync(ProjectId)).RevisionVideoFileId;
            if (string.IsNullOrWhiteSpace(fileId))
            {
                var videos = await _services.ApiClient.ListProjectRevisionVideosAsync(ProjectId);
                fileId = (videos.FirstOrDefault(v => v.IsActive) ?? videos.LastOrDefault())?.FileId;
            }
            // Checked again after the awaits, because a revision load may have filled the map in
            // the meantime.
            if (string.IsNullOrWhiteSpace(fileId) || _revisionCommentByTaskId.Count > 0)
                return;

            var comments = await _services.ApiClient.ListVideoCommentsAsync(fileId);
            _revisionCommentByTaskId = comments
                .Where(c => !string.IsNullOrWhiteSpace(c.TaskId))
                .GroupBy(c => c.TaskId!, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // The board is rebuilt only when some tasks are linked, since only then does it have
            // tasks to leave out.
            if (_revisionCommentByTaskId.Count > 0)
                RebuildBoardColumns();
        }
        catch (Exception)
        {
            // Without the map the board simply keeps showing revision tasks.
        }
    }

    /// <summary>
    /// The player gets a source only when the active video is ready; otherwise null clears it. The
    /// URL is built inside a delegate, so the access token is read when the player invokes it, not
    /// when the source is set.
    /// </summary>
    private void EnsureRevisionPlayer()
    {
        var fileId = IsActiveRevisionVideoReady ? _activeRevisionVideoFileId : null;
        RevisionPlayback.SetSource(
            fileId,
            string.IsNullOrWhiteSpace(fileId)
                ? null
                : () => _services.ApiClient.BuildFileDownloadUrl(fileId, _services.TokenStore.AccessToken));
        // LoadRevisionAsync compares this id with the active one to decide whether to clear the
        // player first.
        _loadedRevisionMediaFileId = fileId;
    }

    /// <summary>
    /// With releaseObjects true, this also cancels the in-flight load and stops polling, as
    /// ReleaseRevisionPlayer requires.
    /// </summary>
    private void StopRevisionPlayer(bool releaseObjects)
    {
        RevisionPlayback.SetSource(null, null);
        _loadedRevisionMediaFileId = null;

        if (releaseObjects)
        {
            _revisionLoadCts?.Cancel();
            _revisionProcessingTimer?.Stop();
        }
    }

    internal void ReleaseRevisionPlayer()
    {
        StopRevisionPlayer(releaseObjects: true);
    }

    /// <summary>
    /// The timer is always stopped first and restarted only if a chip's status is "pending" or
    /// "processing". It is created once and its handler attached once, so repeated calls never
    /// stack handlers.
    /// </summary>
    private void UpdateRevisionProcessingPoll()
    {
        _revisionProcessingTimer?.Stop();
        if (!RevisionVideos.Any(v => v.VideoStatus is "pending" or "processing"))
            return;

        if (_revisionProcessingTimer is null)
        {
            _revisionProcessingTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _revisionProcessingTimer.Tick += async (_, _) =>
            {
                // Leaving the revision view ends polling from inside the tick itself.
                if (!IsRevisionView)
                {
                    _revisionProcessingTimer.Stop();
                    return;
                }

                // Ticks that land during a load, upload or save are skipped, so reloads do not
                // overlap; the next tick tries again five seconds later.
                if (IsLoadingRevision || IsRevisionUploading || IsRevisionSaving)
                    return;

                // The reload calls UpdateRevisionProcessingPoll, which keeps the timer running
                // only while some video still processes, so polling stops by itself once all are
                // done.
                await LoadRevisionAsync();
            };
        }
        _revisionProcessingTimer.Start();
    }

    [RelayCommand]
    private async Task RetryRevisionVideoAsync()
    {
        // Retrying re-adds the active video's file to the project, then reloads to pick up its new
        // status.
        if (!CanRetryRevisionVideo || ActiveRevisionVideo is not { } activeVideo)
            return;

        IsRevisionSaving = true;
        try
        {
            await _services.ApiClient.AddProjectRevisionVideoAsync(ProjectId, activeVideo.FileId);
            await LoadRevisionAsync();
        }
        catch (Exception ex)
        {
            RevisionErrorMessage = ex.Message;
        }
        finally
        {
            IsRevisionSaving = false;
        }
    }

    private void SyncRevisionVideoActiveFlags()
    {
        foreach (var video in RevisionVideos)
            video.IsActive = string.Equals(video.FileId, _activeRevisionVideoFileId, StringComparison.Ordinal);

        OnPropertyChanged(nameof(ActiveRevisionVideo));
    }

    /// <summary>
    /// The listed properties are computed from shared fields and raise no events of their own, so
    /// every change to revision state must end here.
    /// </summary>
    private void NotifyRevisionChrome()
    {
        OnPropertyChanged(nameof(HasActiveRevisionVideo));
        OnPropertyChanged(nameof(IsActiveRevisionVideoReady));
        OnPropertyChanged(nameof(CanRetryRevisionVideo));
        OnPropertyChanged(nameof(IsRevisionVideoProcessing));
        OnPropertyChanged(nameof(RevisionVideoProcessingMessage));
        OnPropertyChanged(nameof(HasRevisionVideos));
        OnPropertyChanged(nameof(HasMultipleRevisionVideos));
        OnPropertyChanged(nameof(CanRemoveLatestRevisionVideo));
        OnPropertyChanged(nameof(ActiveRevisionVideo));
        OnPropertyChanged(nameof(RevisionTaskCountLabel));
        OnPropertyChanged(nameof(RevisionMarkers));
        OnPropertyChanged(nameof(RevisionCompletionLabel));
        OnPropertyChanged(nameof(RevisionCompletionPercent));
        OnPropertyChanged(nameof(AllRevisionCount));
        OnPropertyChanged(nameof(ChannelRevisionCount));
        OnPropertyChanged(nameof(FrameRevisionCount));
        OnPropertyChanged(nameof(RevisionFilterAllLabel));
        OnPropertyChanged(nameof(RevisionFilterChannelLabel));
        OnPropertyChanged(nameof(RevisionFilterFrameLabel));
        OnPropertyChanged(nameof(HasMoreRevisionTasks));
        OnPropertyChanged(nameof(HasFilteredRevisionTasks));
        OnPropertyChanged(nameof(UnsectionedRevisionCount));
        OnPropertyChanged(nameof(HasUnsectionedRevisions));
        OnPropertyChanged(nameof(UnsectionedRevisionWarning));
        OnPropertyChanged(nameof(ShowRevisionEmptyState));
        OnPropertyChanged(nameof(RevisionCardColumns));
    }

    /// <summary>
    /// Tasks without a section sort first (key 0 before 1). Then they sort by comment timecode,
    /// with a missing timecode as 0, then by CreatedAt compared as an ordinal string. Numbers go
    /// only to tasks that pass the filter and search, so they stay contiguous. For example, with
    /// three linked tasks where the second is filtered out, the other two get 1 and 2.
    /// </summary>
    private void ApplyRevisionFilter()
    {
        _filteredRevisionTasks.Clear();

        var linked = _allTasks
            .Where(t => _revisionCommentByTaskId.ContainsKey(t.Id))
            .OrderBy(t => !string.IsNullOrWhiteSpace(t.SectionId) ? 1 : 0)
            .ThenBy(t => _revisionCommentByTaskId[t.Id].TimecodeSeconds ?? 0)
            .ThenBy(t => t.CreatedAt, StringComparer.Ordinal);
        var index = 1;
        foreach (var task in linked)
        {
            var comment = _revisionCommentByTaskId[task.Id];
            if (!MatchesRevisionFilter(task, comment))
                continue;

            // The search text is trimmed and matched case-insensitively against the title only; a
            // whitespace-only search filters nothing.
            if (!string.IsNullOrWhiteSpace(RevisionSearch)
                && !task.Title.Contains(RevisionSearch.Trim(), StringComparison.OrdinalIgnoreCase))
                continue;

            _filteredRevisionTasks.Add(RevisionTaskItemViewModel.From(
                task,
                comment,
                Columns,
                Sections,
                index++));
        }

        RebuildVisibleRevisionTasks();
        NotifyRevisionChrome();
        // Not awaited; HydrateRevisionMediaAsync cancels its own predecessor, so repeated
        // filtering leaves only the latest pass running.
        _ = HydrateRevisionMediaAsync();
    }

    /// <summary>
    /// Shows the first _revisionVisibleLimit filtered items; ShowMoreRevisionTasks raises that
    /// limit by RevisionPageSize.
    /// </summary>
    private void RebuildVisibleRevisionTasks()
    {
        RevisionTasks.Clear();
        foreach (var item in _filteredRevisionTasks.Take(_revisionVisibleLimit))
            RevisionTasks.Add(item);

        OnPropertyChanged(nameof(HasMoreRevisionTasks));
        OnPropertyChanged(nameof(HasFilteredRevisionTasks));
        OnPropertyChanged(nameof(RevisionTaskCountLabel));
        OnPropertyChanged(nameof(RevisionMarkers));
        OnPropertyChanged(nameof(RevisionCompletionLabel));
        OnPropertyChanged(nameof(RevisionCompletionPercent));
    }

    /// <summary>
    /// Visible items come first and the rest of the filtered list after, so on-screen previews fill
    /// earliest. Media lists are fetched once per item (HasMedia), while thumbnails are requested
    /// on every pass. A failing item is skipped, but cancellation ends the whole pass. Markers and
    /// the gallery refresh only after an uncancelled pass.
    /// </summary>
    private async Task HydrateRevisionMediaAsync()
    {
        _revisionMediaCts?.Cancel();
        _revisionMediaCts = new CancellationTokenSource();
        var token = _revisionMediaCts.Token;
        var target = RevisionTasks.Concat(_filteredRevisionTasks.Where(item => !RevisionTasks.Contains(item))).ToList();
        foreach (var item in target)
        {
            if (token.IsCancellationRequested)
                return;
            try
            {
                if (!item.HasMedia)
                {
                    var files = await LoadRevisionTaskMediaAsync(item, token);
                    item.SetMedia(files);
                }
                await item.EnsureThumbnailAsync(_services, token);
            }
            catch (OperationCanceledException) { return; }
            catch { /* preview hydration is optional */ }
        }
        if (!token.IsCancellationRequested)
        {
            OnPropertyChanged(nameof(RevisionMarkers));
            RebuildRevisionGallery();
        }
    }

    /// <summary>
    /// Merges the task's attachments with those of its linked comment, keyed by file id. A file
    /// present in both is kept once, as the task attachment, because that one is added first. Only
    /// image or video files with an id survive. Comment attachments carry no preview or video
    /// status.
    /// </summary>
    private async Task<List<AppFile>> LoadRevisionTaskMediaAsync(
        RevisionTaskItemViewModel item,
        CancellationToken cancellationToken)
    {
        var byId = new Dictionary<string, AppFile>(StringComparer.Ordinal);
        void AddFile(AppFile file)
        {
            if (!string.IsNullOrWhiteSpace(file.Id) && IsVisualMediaFile(file))
                byId.TryAdd(file.Id, file);
        }

        var attachments = await _services.ApiClient.ListTaskAttachmentsAsync(item.TaskId, cancellationToken);
        foreach (var attachment in attachments)
            AddFile(AppFileFromAttachment(attachment));

        if (_revisionCommentByTaskId.TryGetValue(item.TaskId, out var comment))
        {
            foreach (var attachment in comment.Attachments)
                AddFile(new AppFile
                {
                    Id = attachment.FileId,
                    Name = string.IsNullOrWhiteSpace(attachment.Name) ? attachment.FileId : attachment.Name,
                    MimeType = attachment.MimeType
                });
        }
        return byId.Values.ToList();
    }

    /// <summary>
    /// Collects each image once across all filtered tasks, in filtered order, checking duplicates
    /// by scanning the list so far.
    /// </summary>
    private void RebuildRevisionGallery()
    {
        _revisionGalleryFiles.Clear();
        foreach (var item in _filteredRevisionTasks)
            foreach (var file in item.MediaFiles.Where(AssetDetailViewModel.IsImageFile))
                if (_revisionGalleryFiles.All(existing => !string.Equals(existing.Id, file.Id, StringComparison.Ordinal)))
                    _revisionGalleryFiles.Add(file);
    }

    private static AppFile AppFileFromAttachment(TaskAttachment attachment) => new()
    {
        Id = attachment.FileId,
        Name = string.IsNullOrWhiteSpace(attachment.Name) ? attachment.FileId : attachment.Name,
        MimeType = attachment.MimeType,
        PreviewStatus = attachment.PreviewStatus,
        VideoStatus = attachment.VideoStatus
    };

    private static bool IsVisualMediaFile(AppFile file)
        => AssetDetailViewModel.IsImageFile(file) || AssetDetailViewModel.IsVideoFile(file);

    /// <summary>
    /// "all" passes every task and "channel" keeps channel tasks. Any other value, including
    /// "frame", keeps the non-channel ones.
    /// </summary>
    private bool MatchesRevisionFilter(ProjectTask task, VideoComment comment)
    {
        if (RevisionFilter == "all")
            return true;
        return RevisionFilter == "channel"
            ? RevisionTaskItemViewModel.IsChannelRevisionTask(task, comment)
            : !RevisionTaskItemViewModel.IsChannelRevisionTask(task, comment);
    }

    [RelayCommand]
    private void SetRevisionFilter(string filter)
    {
        // Unknown values are ignored, so RevisionFilter stays one of the three names
        // MatchesRevisionFilter handles.
        if (filter is "all" or "channel" or "frame")
            RevisionFilter = filter;
    }

    [RelayCommand]
    private void ToggleRevisionVideoCollapsed()
    {
        // The player and top-area heights depend on this flag, so they are notified alongside it.
        RevisionVideoCollapsed = !RevisionVideoCollapsed;
        OnPropertyChanged(nameof(RevisionTopMaxHeight));
        OnPropertyChanged(nameof(RevisionPlayerHeight));
    }

    [RelayCommand]
    private void ToggleBulkRevisionPanel()
    {
        ShowBulkRevisionPanel = !ShowBulkRevisionPanel;
    }

    [RelayCommand]
    private void ShowMoreRevisionTasks()
    {
        // Without this guard the limit would keep growing past the list; each call reveals one
        // more page.
        if (!HasMoreRevisionTasks)
            return;

        _revisionVisibleLimit += RevisionPageSize;
        RebuildVisibleRevisionTasks();
    }

    [RelayCommand]
    private async Task ExportRevisionRecordsAsync()
    {
        // The whole filtered list is exported, not just the visible page.
        if (_filteredRevisionTasks.Count == 0)
        {
            RevisionErrorMessage = "Dışa aktarılacak revizyon yok.";
            return;
        }

        RevisionErrorMessage = string.Empty;
        try
        {
            // The suggested name uses up to the first 8 characters of the project id; a shorter id
            // is used whole.
            var pickRequest = new FileSavePickRequest
            {
                Title = "Revizyon kaydını dışa aktar",
                SuggestedFileName = $"revizyonlar-{ProjectId[..Math.Min(8, ProjectId.Length)]}.csv",
                DefaultExtension = "csv"
            };

            var savedFile = await _services.FilePicker.SaveFileAsync(pickRequest);
            // A null result means the picker was dismissed, so nothing is written and no message
            // is set.
            if (savedFile is null)
                return;

            var csv = BuildRevisionExportCsv(_filteredRevisionTasks);
            // UTF8Encoding(true) supplies the byte-order mark as its preamble, which is prepended
            // so readers that check for it decode the file as UTF-8.
            var utf8 = new UTF8Encoding(true);
            var bytes = utf8.GetPreamble().Concat(utf8.GetBytes(csv)).ToArray();

            // A local path is written directly; otherwise the picker's write stream is used.
            if (!string.IsNullOrWhiteSpace(savedFile.LocalPath))
            {
                await File.WriteAllBytesAsync(savedFile.LocalPath!, bytes);
            }
            else if (savedFile.OpenWriteAsync is not null)
            {
                await using var stream = await savedFile.OpenWriteAsync(CancellationToken.None);
                await stream.WriteAsync(bytes);
            }

            StatusMessage = "Revizyon kaydı dışa aktarıldı.";
        }
        catch (Exception ex)
        {
            RevisionErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Every field is quoted and inner quotes are doubled, so commas and line breaks inside titles
    /// or descriptions stay within one field. For example, He said "hi" becomes "He said ""hi""".
    /// Rows are joined with \n, and the text ends with a trailing \n.
    /// </summary>
    private static string BuildRevisionExportCsv(IEnumerable<RevisionTaskItemViewModel> items)
    {
        var lines = new List<string>
        {
            "#,Revizyon Adı,Atanan Kişi,D:00,Eklenme Tarihi,Açıklama,Tür,Durum"
        };
        foreach (var item in items)
        {
            lines.Add(string.Join(',',
                Csv(item.IndexLabel),
                Csv(item.Title),
                Csv(item.AssigneeName),
                Csv(item.TimecodeLabel),
                Csv(item.CreatedAtLabel),
                Csv(item.Description),
                Csv(item.KindLabel),
                Csv(item.StatusLabel)));
        }
        return string.Join('\n', lines) + '\n';

        static string Csv(string value) => $"\"{value.Replace("\"", "\"\"")}\"";
    }

    [RelayCommand]
    private void OpenActiveRevisionVideo()
    {
        // Opens the review only for a ready video; the callback may be null, and then nothing
        // happens.
        if (IsActiveRevisionVideoReady && _activeRevisionVideoFileId is { } fileId)
            _openVideoReview?.Invoke(fileId);
    }

    [RelayCommand]
    private void PlayRevisionVideo()
    {
        if (!IsRevisionView || !IsActiveRevisionVideoReady)
            return;

        // The source is set again before playing, since a stop or filter change may have cleared
        // it.
        EnsureRevisionPlayer();
        RevisionPlayback.Play();
    }

    [RelayCommand]
    private void PauseRevisionVideo() => RevisionPlayback.Pause();

    [RelayCommand]
    private void ToggleRevisionPlayback()
    {
        // Decides by the requested state rather than the actual one, so a play request still
        // starting toggles to pause.
        if (RevisionPlayback.WantsPlayback)
            RevisionPlayback.Pause();
        else
            PlayRevisionVideo();
    }

    [RelayCommand]
    private void ToggleRevisionMute() => RevisionPlayback.ToggleMuteCommand.Execute(null);

    /// <summary>
    /// Steps the player by the given frame count, negative for backward; the commands below use 1
    /// and 10 frames.
    /// </summary>
    [RelayCommand]
    private void StepRevisionFrameBack() => RevisionPlayback.Step(-1);

    [RelayCommand]
    private void StepRevisionFrameForward() => RevisionPlayback.Step(1);

    [RelayCommand]
    private void StepRevisionTenFramesBack() => RevisionPlayback.Step(-10);

    [RelayCommand]
    private void StepRevisionTenFramesForward() => RevisionPlayback.Step(10);

    [RelayCommand]
    private void CaptureRevisionTimecodeFromPlayer()
    {
        // While scrubbing, the slider seconds are used as they are. Otherwise the player's time in
        // milliseconds is used, falling back to the slider seconds times 1000, clamped at 0 and
        // divided by 1000. For example, a Time of 12345 gives 12.345 seconds.
        var seconds = RevisionPlayback.IsScrubbing
            ? RevisionPlayerSeconds
            : Math.Max(0, RevisionMediaPlayer?.Time ?? (long)Math.Round(RevisionPlayerSeconds * 1000)) / 1000d;
        RevisionTaskTimecode = FormatRevisionTimecode(seconds);
    }

    [RelayCommand]
    private async Task UploadRevisionVideoAsync()
    {
        RevisionErrorMessage = string.Empty;
        var request = new FileOpenPickRequest
        {
            Title = "Revizyon videosu seç",
            FileTypes = [new FilePickTypeFilter { Name = "MP4 video", Patterns = ["*.mp4"] }],
            AllowMultiple = false
        };
        var files = await _services.FilePicker.OpenFilesAsync(request);
        var file = files.FirstOrDefault();
        // Only one .mp4 file can be picked; a cancelled pick or one without a local path returns
        // silently, before any upload or validation.
        if (file is null || string.IsNullOrWhiteSpace(file.LocalPath))
            return;

        await UploadRevisionVideoFileAsync(file, RevisionVideoValidation.ValidateFileAsync);
    }
}
