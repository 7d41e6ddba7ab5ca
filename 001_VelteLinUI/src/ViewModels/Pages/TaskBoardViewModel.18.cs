using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LibVLCSharp.Shared;
using Material.Icons;
using VelteLin.Core.Configuration;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using SkiaSharp;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using VelteLin.UI.Views;
using VelteLin.UI.Views.Pages;
using Markdig;
using DocumentFormat.OpenXml.Packaging;
using DocDrawing = DocumentFormat.OpenXml.Drawing;
using Wp = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
{
    partial void OnStatusMessageChanged(string? value)
    {
        StatusMessageIsSuccess = true;
    }

    /// <summary>
    /// Reacts to every view switch: starts the dashboard timer only while the dashboard is shown,
    /// raises every Is*View flag, then starts the loads the new view needs. Loads are
    /// fire-and-forget, so a quick switch can leave an earlier load still running.
    /// </summary>
    partial void OnViewLayoutChanged(string value)
    {
        if (value == "dashboard")
        {
            RefreshDashboardStats();
            _dashboardTimer.Start();
            _ = LoadDashboardActivityAsync();
        }
        else
            _dashboardTimer.Stop();

        OnPropertyChanged(nameof(IsBoardView));
        OnPropertyChanged(nameof(IsListView));
        OnPropertyChanged(nameof(IsTaskListLayout));
        OnPropertyChanged(nameof(BoardColumnBodyHeight));
        OnPropertyChanged(nameof(IsTimelineView));
        OnPropertyChanged(nameof(IsDashboardView));
        OnPropertyChanged(nameof(ShowBoardTools));
        OnPropertyChanged(nameof(ShowVisibleBoardFilterPanel));
        OnPropertyChanged(nameof(IsFilesView));
        OnPropertyChanged(nameof(IsCalendarView));
        OnPropertyChanged(nameof(IsChatView));
        OnPropertyChanged(nameof(IsCanvaView));
        OnPropertyChanged(nameof(IsContentView));
        OnPropertyChanged(nameof(IsRevisionView));
        OnPropertyChanged(nameof(IsSettingsView));
        OnPropertyChanged(nameof(ShowOpenChatButton));
        if (value is "board" or "list" or "timeline") RefreshSectionThemeColors();
        // Any view other than revision releases the revision player, so the player never outlives
        // its view.
        if (value != "revision") ReleaseRevisionPlayer();
        // In a content-only board the content view loads nothing here; every other view stops
        // content music, passing true to the stop call.
        if (value == "content" && !IsContentOnly) _ = LoadContentAsync();
        else StopContentMusicPlayback(true);
        if (value == "files")
        {
            _ = LoadFilesAsync();
            _ = LoadSettingsAsync();
        }
        else if (value == "calendar")
            _ = LoadCalendarAsync();
        else if (value == "revision")
        {
            // Layout that depends on the viewport is raised before the revision load, so the first
            // page is measured against the current size.
            NotifyViewportDrivenLayout();
            _ = LoadRevisionAsync();
        }
        else if (value == "settings")
        {
            _ = LoadSettingsAsync();
        }
        else if (value == "canva")
            EnsureEmbeddedSceneBoard();
        else if (value is "list" or "board")
        {
            // Revision task ids are fetched in the background while the columns are rebuilt at
            // once; that rebuild uses whatever ids are already loaded.
            _ = EnsureRevisionTaskIdsLoadedAsync();
            RebuildBoardColumns();
        }
        else if (value == "timeline")
        {
            // The range is fitted first so the rebuild lays tasks out over the new range.
            AutoFitTimelineRange();
            RebuildTimelineTasks();
        }
        // Runs after the switch above, so leaving the canva view tears down the embedded scene
        // board whatever the new view is.
        if (value != "canva")
            _ = TearDownEmbeddedSceneBoardAsync();
    }

    /// <summary>
    /// The chat panel and the task detail pane take turns: opening chat closes the detail, then
    /// pane visibility is raised again.
    /// </summary>
    partial void OnShowProjectChatPanelChanged(bool value)
    {
        if (value)
            ShowTaskDetail = false;
        NotifyPaneVisibility();
    }

    partial void OnDashboardWidthChanged(double value)
    {
        OnPropertyChanged(nameof(DashboardMetricColumns));
        OnPropertyChanged(nameof(DashboardPanelColumns));
    }

    partial void OnDashboardFilterChanged(string value) => RefreshDashboardStats();
    partial void OnDashboardPersonChanged(DashboardPerson? value) => RefreshDashboardStats();
    partial void OnDashboardPeriodChanged(string value) => RefreshDashboardStats();

    /// <summary>
    /// _suppressDetailSave is set while the detail is being filled in code, so these handlers save
    /// only edits made by the user. A null selection is never sent.
    /// </summary>
    partial void OnSelectedStatusColumnChanged(MoveColumnItemViewModel? value)
    {
        if (_suppressDetailSave || value is null) return;
        _ = SaveDetailStatusAsync();
    }

    partial void OnSelectedDetailSectionChanged(ProjectSection? value)
    {
        if (_suppressDetailSave || value is null) return;
        _ = SaveDetailSectionAsync();
    }

    /// <summary>
    /// Start and due dates share one save, so changing either one sends both.
    /// </summary>
    partial void OnDetailStartDateChanged(DateTime? value)
    {
        if (_suppressDetailSave) return;
        _ = SaveDetailDatesAsync();
    }

    partial void OnDetailDueDateChanged(DateTime? value)
    {
        if (_suppressDetailSave) return;
        _ = SaveDetailDatesAsync();
    }

    partial void OnDetailIsPrivateChanged(bool value)
    {
        if (_suppressDetailSave) return;
        _ = SaveDetailPrivacyAsync();
    }

    /// <summary>
    /// Turning on stop grouping is undone at once when CanGroupListByStop is false. Stops load only
    /// when grouping is turned on; turning it off still rebuilds.
    /// </summary>
    partial void OnGroupListByStopChanged(bool value)
    {
        if (value && !CanGroupListByStop)
        {
            GroupListByStop = false;
            return;
        }
        CloseInlineComposers(null);
        OnPropertyChanged(nameof(ListGroups));
        OnPropertyChanged(nameof(CanCreateInListGroup));
        RebuildStopGroups();
        if (value)
            _ = LoadListStopsAsync();
    }

    partial void OnShowRevisionTasksChanged(bool value)
    {
        RebuildBoardColumns();
        if (!value)
            return;
        _ = EnsureRevisionTaskIdsLoadedAsync();
    }

    partial void OnListAssigneeQueryChanged(string value)
    {
        RebuildListAssigneeOptions();
    }

    partial void OnListEditStartDateChanged(DateTime? value)
    {
        if (!_suppressListDateSave)
            _ = SaveListDatesAsync();
    }

    partial void OnListEditDueDateChanged(DateTime? value)
    {
        if (!_suppressListDateSave)
            _ = SaveListDatesAsync();
    }

    partial void OnIsLoadingRevisionChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowRevisionEmptyState));
    }

    /// <summary>
    /// A new filter or search starts again from the first page of RevisionPageSize items before it
    /// is applied.
    /// </summary>
    partial void OnRevisionFilterChanged(string value)
    {
        OnPropertyChanged(nameof(IsRevisionFilterAll));
        OnPropertyChanged(nameof(IsRevisionFilterChannel));
        OnPropertyChanged(nameof(IsRevisionFilterFrame));
        _revisionVisibleLimit = RevisionPageSize;
        ApplyRevisionFilter();
    }

    partial void OnRevisionSearchChanged(string value)
    {
        _revisionVisibleLimit = RevisionPageSize;
        ApplyRevisionFilter();
    }

    partial void OnTimelineFocusDateChanged(DateTime value) => RebuildTimelineTasks();

    partial void OnTimelineScaleWeeksChanged(int value) => RebuildTimelineTasks();

    partial void OnTimelineWeekWidthChanged(double value)
    {
        OnPropertyChanged(nameof(TimelineDayWidth));
        OnPropertyChanged(nameof(TimelineZoomLabel));
        RebuildTimelineTasks();
    }

    [RelayCommand]
    private void ToggleBoardFilterPanel() => IsBoardFilterPanelOpen = !IsBoardFilterPanelOpen;

    [RelayCommand]
    private void ClearBoardFilters() => ClearFilters();

    [RelayCommand]
    private async Task OpenProjectFileMediaAsync(ProjectFileItemViewModel? file)
    {
        if (file is null) return;

        // The viewer gets every viewable image and video in the project, not just the clicked one;
        // the file name and id pick the opening item. When there are none, or the viewer returns
        // false, the file opens in the default app.
        if (file.IsViewableImage || file.IsViewableVideo)
        {
            var items = ProjectFiles
                .Where(f => f.IsViewableImage || f.IsViewableVideo)
                .Select(MediaViewerViewModel.FromProjectFile)
                .ToList();

            if (items.Count > 0
                && await _shell.ShowMediaViewerAsync(items, file.Name, file.Id))
                return;
        }

        await _appOpener.OpenFileWithDefaultAppAsync(file.Name, file.StorageName);
    }

    [RelayCommand]
    private void SetDetailTab(string? tabKey)
    {
        // Any key other than "Subtasks", null included, shows the Comments tab.
        SelectedDetailTab = tabKey == "Subtasks" ? "Subtasks" : "Comments";
    }

    /// <summary>
    /// Settles the pending breakdown decision; TrySetResult ignores a second click once it is
    /// settled.
    /// </summary>
    [RelayCommand]
    private void CancelBreakdownDoneGate()
    {
        _breakdownDecisionTcs?.TrySetResult(false);
    }

    [RelayCommand]
    private void ConfirmBreakdownUpload()
    {
        _breakdownDecisionTcs?.TrySetResult(true);
    }

    [RelayCommand]
    private async Task DeleteCalendarEventAsync(CalendarEventItemViewModel? item)
    {
        if (item is null)
            return;

        // The creator check runs before any call to the server, so a refused edit deletes nothing.
        if (!CanEditRevisionTask("Only the task creator can edit this event."))
            return;

        var deleted = await _apiService.DeleteCalendarEventAsync(item.EventId);

        if (!deleted)
        {
            SetStatusMessage(AppStrings.CalendarEventDeleteFailed, false);
            return;
        }

        // Milestones and plain events sit in separate collections; an item flagged as a milestone
        // but with no MilestoneId is removed from CalendarEvents.
        if (item.IsMilestone && item.MilestoneId.HasValue)
            CalendarMilestones.Remove(item);
        else
            CalendarEvents.Remove(item);

        await _shell.RefreshSidebarAsync();
        SetStatusMessage(AppStrings.CalendarEventDeleted);
    }

    [RelayCommand]
    private void InsertCommentMention(DirectoryUserViewModel? user)
    {
        if (user is null)
            return;

        if (InsertMentionAtCursor(user))
        {
            CommentMentionSuggestions.Clear();
            RebuildCommentMentionHighlights();
        }
    }

    [RelayCommand]
    private async Task PickCommentFilesAsync()
    {
        var options = new FilePickerOpenOptions
        {
            AllowMultiple = true,
            Title = AppStrings.CommentAttachFiles
        };
        // Pickers need the main window's storage provider; with no classic desktop lifetime
        // nothing happens.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime { MainWindow: { } mainWindow })
            return;

        var results = await mainWindow.StorageProvider.OpenFilePickerAsync(options);
        foreach (var file in results)
        {
            var localPath = file.Path.LocalPath;
            // Paths are compared case-insensitively, so picking the same file again, even with
            // other casing, is skipped.
            if (PendingCommentFiles.Any(p => string.Equals(p.LocalPath, localPath, StringComparison.OrdinalIgnoreCase)))
                continue;

            var info = new FileInfo(localPath);
            // Display names are made unique against files already pending. A file that is gone
            // when read gets size 0.
            PendingCommentFiles.Add(new PendingTaskCommentFile
            {
                LocalPath = localPath,
                FileName = FileDisplayTransform.MakeDisplayNameUnique(info.Name, PendingCommentFiles.Select(p => p.FileName), 4),
                FileSizeBytes = info.Exists ? info.Length : 0
            });
        }
    }

    [RelayCommand]
    private void RemoveCommentFile(PendingTaskCommentFile? file)
    {
        if (file is not null)
            PendingCommentFiles.Remove(file);
    }

    [RelayCommand]
    private void OpenCommentAttachment(TaskCommentAttachment? attachment)
    {
        if (attachment is null || Avalonia.Application.Current?.ApplicationLifetime
            is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
            return;

        _ = owner.Launcher.LaunchUriAsync(new Uri(_apiService.ResolveFileUrl(attachment.StorageName)));
    }

    [RelayCommand]
    private async Task AddCommentAsync()
    {
        await _taskCommentThread.SubmitTaskChatAsync();
    }

    [RelayCommand]
    private async Task SaveContentTaskAsync(ContentKindColumnViewModel? kind)
    {
        if (kind is null)
            return;
        var title = kind.NewTaskTitle.Trim();
        if (string.IsNullOrWhiteSpace(title))
            return;

        // Content tasks are created with medium priority, assigned to the current user when there
        // is one, and with no dependency.
        var task = await _apiService.CreateTaskAsync(
            _projectId,
            kind.SectionId,
            title,
            null,
            "medium",
            currentUser?.EmployeeId,
            dependsOnTaskId: null,
            "Assistant");
        if (task is null)
        {
            SetStatusMessage(AppStrings.ContentKindCreateTaskFailed, false);
            return;
        }

        kind.NewTaskTitle = "";
        await LoadContentTasksAsync();
    }

    [RelayCommand]
    private void ClearContentAssignee(ContentKindColumnViewModel? kind)
    {
        if (kind is null)
            return;
        // IsPendingAssignmentUpdate is held around the change, presumably so the kind column does
        // not react to each field it sets while it is being changed.
        kind.IsPendingAssignmentUpdate = true;
        kind.ClearAssignee();
        kind.IsPendingAssignmentUpdate = false;
    }

    [RelayCommand]
    private void ClearContentDueDate(ContentKindColumnViewModel? kind)
    {
        if (kind is null)
            return;
        kind.IsPendingAssignmentUpdate = true;
        kind.ClearDueDate();
        kind.IsPendingAssignmentUpdate = false;
    }

    [RelayCommand]
    private async Task AssignContentTaskToMeAsync(ContentKindColumnViewModel? kind)
    {
        if (kind is null || currentUser?.EmployeeId is not { } employeeId)
            return;
        kind.IsPendingAssignmentUpdate = true;
        kind.AssigneeEmployeeId = employeeId;
        kind.AssigneeDisplay = currentUser.EmployeeName ?? currentUser.KeyUser ?? "";
        // Takes the first status option, or "Silent" when there are none.
        kind.AssigneeStatus = kind.AssignmentStatusOptions.FirstOrDefault() ?? "Silent";
        await kind.UpdateAssignmentAsync(_apiService, _projectId);
        kind.IsPendingAssignmentUpdate = false;
    }

    [RelayCommand]
    private async Task SelectContentFileAsync(ContentFileItemViewModel? file)
    {
        if (file is null)
            return;
        // The update file is cleared before the comparison below, so the selection is compared
        // with whatever the clear leaves behind. A match stops the music and returns.
        ClearContentUpdateFile();
        if (ContentUpdateFile == file)
        {
            StopContentMusicPlayback();
            return;
        }
        ContentEditorScriptRenderer.ResetScrollRequest();
        ContentUpdateFile = file;
        ReloadSelectedContentEditor();
        // Restarts the voice level monitor for the new file when the visualizer is showing.
        if (ContentVoiceVisualizerVisible)
            BeginContentVoiceLevelMonitor();
        await file.LoadAttachmentRemarkAsync(_apiService);
    }

    [RelayCommand]
    private void PlayContentMusic()
    {
        if (ContentUpdateFile is not { IsMusic: true })
            return;
        _ = StartContentMusicPlaybackAsync();
    }

    [RelayCommand]
    private void PauseContentMusic() => PauseContentMusicPlayback();

    [RelayCommand]
    private void StopContentMusic() => StopContentMusicPlayback();

    [RelayCommand]
    private async Task ApproveContentFileAsync(ContentFileItemViewModel? file)
    {
        if (file is null)
            return;
        var approved = await _apiService.ApproveTaskFileAsync(file.Id);
        if (approved is null)
        {
            SetStatusMessage(AppStrings.RevisionApproveFailed, false);
            return;
        }
        // The server's answer is applied and decides the message: Approve == 1 counts as approved
        // and marks the task complete; any other value is handled as unapproved.
        file.ApplyDetail(approved);
        RefreshContentFileEditorFlags();
        await PersistContentTaskCompletionAsync(file.TaskId, approved.Approve == 1);
        MarkContentApprovalInDirectory(approved);
        SetStatusMessage(approved.Approve == 1
            ? AppStrings.RevisionApproveSucceeded
            : AppStrings.RevisionUnapproveSucceeded);
    }

    [RelayCommand]
    private async Task RevokeContentApprovalAsync(ContentKindColumnViewModel? kind)
    {
        if (kind?.ApprovedFile is not { } file)
            return;
        var approved = await _apiService.ApproveTaskFileAsync(file.Id, false);
        if (approved is null)
        {
            SetStatusMessage(AppStrings.RevisionApproveFailed, false);
            return;
        }
        file.ApplyDetail(approved);
        // Revoking clears the kind's approved file right away and always marks the task not
        // complete.
        kind.ApprovedFile = null;
        RefreshContentFileEditorFlags();
        await PersistContentTaskCompletionAsync(file.TaskId, false);
        MarkContentApprovalInDirectory(approved);
        SetStatusMessage(AppStrings.RevisionUnapproveSucceeded);
    }

    [RelayCommand]
    private async Task DownloadContentFileAsync(ContentFileItemViewModel? file)
    {
        if (file is null)
            return;
        await _appOpener.DownloadContentFileAsync(file.Name, file.StorageName,
            file.Id, file.Revision, file.IsLogicalDeleted, file.IsEmphasized);
    }

    [RelayCommand]
    private async Task OpenContentViewerAsync(ContentFileItemViewModel? file)
    {
        if (file is null)
            return;
        // The viewer shows a preview first. If the media viewer returns false for an image or
        // video, the style falls back to "card".
        ContentViewerFile = file;
        ContentViewerMediaUrl = null;
        ContentViewerViewStyle = "preview";
        await TryLoadContentViewerPreviewVideoAsync(file);

        if (file.IsViewableImage || file.IsViewableVideo)
        {
            var group = file.IsViewableImage ? ContentImages : ContentVideos;
            var items = group.Select(MediaViewerViewModel.FromContentFile).ToList();
            if (!await _shell.ShowMediaViewerAsync(items, file.Name, file.Id))
            {
                ContentViewerViewStyle = "card";
            }
        }
    }

    [RelayCommand]
    private void CloseContentViewer()
    {
        // Keeps the first saved offset; later closes do not overwrite it.
        ContentViewerSavedScrollOffset ??= ContentViewerScrollOffset;
        ContentViewerFile = null;
        ContentViewerMediaUrl = null;
    }

    [RelayCommand]
    private async Task OpenContentViewerFileExternallyAsync()
    {
        if (ContentViewerFile is null)
            return;
        await _appOpener.OpenFileWithDefaultAppAsync(ContentViewerFile.Name, ContentViewerFile.StorageName);
    }

    [RelayCommand]
    private async Task DownloadContentViewerFileAsync()
    {
        if (ContentViewerFile is null)
            return;
        await DownloadContentFileAsync(ContentViewerFile);
    }

    [RelayCommand]
    private async Task UploadContentFileAsync(ContentKindColumnViewModel? kind)
    {
        if (kind is null || !CanUploadContentFile || string.IsNullOrEmpty(ContentAccount?.KeyUser))
            return;

        var options = new FilePickerOpenOptions
        {
            AllowMultiple = false,
            Title = AppStrings.ContentKindUploadFile,
            FileTypeFilter =
            [
                new FilePickerFileType(AppStrings.ContentFileTypeAll)
                {
                    // "*.*" lets any file be chosen in the picker; the extension is checked
                    // against ContentAllowedFileExtensions after picking.
                    Patterns = ["*.*"]
                },
                ContentAllowedFilePickerFileType()
            ]
        };
        if (Avalonia.Application.Current?.ApplicationLifetime
            is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime { MainWindow: { } mainWindow })
            return;

        var results = await mainWindow.StorageProvider.OpenFilePickerAsync(options);
        var path = results.FirstOrDefault()?.Path.LocalPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;

        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (!ContentAllowedFileExtensions.Contains(ext))
        {
            SetStatusMessage(AppStrings.ContentFileTypeNotAllowed, false);
            return;
        }

        // The progress flag is cleared before the result check, so a failed upload never leaves it
        // on.
        IsContentUploadInProgress = true;
        var created = await _apiService.UploadTaskFileAsync(kind.SelectedTaskId!.Value, path, ContentAccount.KeyUser);
        IsContentUploadInProgress = false;
        if (created is null)
        {
            SetStatusMessage(AppStrings.FileUploadFailed, false);
            return;
        }

        // An upload with no attachment storage stops here: no remark is saved, nothing is reloaded
        // and no message is shown.
        if (string.IsNullOrEmpty(created.AttachmentStorage))
            return;
        // The remark is saved only after the file exists, because it is stored against the new
        // file's id.
        if (!string.IsNullOrWhiteSpace(ContentUploadRemark))
        {
            await _apiService.SaveTaskAttachmentRemarkAsync(created.Id, new TaskAttachmentRemarkPayload
            {
                Remark = ContentUploadRemark.Trim()
            });
        }

        ContentUploadRemark = null;
        await LoadContentAsync();
        SetStatusMessage(AppStrings.FileUploadSucceeded);
    }

    [RelayCommand]
    private async Task AddContentCommentAsync(ContentKindColumnViewModel? kind)
    {
        // With a kind, the comment comes from that kind's draft; otherwise it comes from the
        // detail comment. Both need a content account key.
        string? accountKey = null;
        string? comment = null;
        
        if (kind is not null)
        {
            accountKey = ContentAccount?.KeyUser;
            comment = kind.NewCommentDraft;
        }
        else if (ContentAccount is not null)
        {
            accountKey = ContentAccount.KeyUser;
            comment = ContentDetailComment;
        }

        if (string.IsNullOrWhiteSpace(accountKey) || string.IsNullOrWhiteSpace(comment))
            return;
            
        if (!CanAddContentComment)
            return;

        // The comment goes on the selected update file's task, whichever draft it came from.
        var created = await _apiService.AddTaskCommentAsync(
            ContentUpdateFile!.TaskId,
            accountKey,
            comment.Trim());

        IsSendingContentComment = false;
        if (created is null)
        {
            SetStatusMessage(AppStrings.ChatCommentAddFailed, false);
            return;
        }

        if (kind is not null)
        {
            kind.NewCommentDraft = null;
        }
        else
        {
            ContentDetailComment = null;
        }

        await LoadContentAsync();
    }

    [RelayCommand]
    private void OpenSelectedScript()
    {
        if (ContentViewerFile is null)
            return;

        ContentViewerViewStyle = "text";
        // Chapters are built from the editor text and the first one is picked; an empty list
        // leaves no chapter selected.
        var entries = BuildScriptChapterEntries(ContentViewerFile.EditorText);
        ContentViewerScriptChapterItems = new ObservableCollection<ScriptChapterPickerItem>(entries);
        ContentViewerSelectedScriptChapter = entries.FirstOrDefault();
    }

    [RelayCommand]
    private async Task SelectContentKindAsync(string? kindCode)
    {
        if (string.IsNullOrWhiteSpace(kindCode))
            return;

        // An unknown kind code falls back to a new "Assistant" kind column.
        var kind = ContentKinds.FirstOrDefault(k => string.Equals(k.KindCode, kindCode, StringComparison.Ordinal))
                   ?? ContentKindColumnViewModel.Create("Assistant");
        SelectedContentKind = kind;
        await LoadContentTasksAsync();
        ClearContentUpdateFile();
        // Music and text files are not selected on their own when the kind opens.
        if (kind.HasVisibleFiles && kind.SelectedFile is not null)
        {
            if (!kind.SelectedFile.IsMusic && !kind.SelectedFile.IsType(TaskFileItemViewModel.TaskFileTypeText))
                await SelectContentFileAsync(kind.SelectedFile);
        }
    }

    [RelayCommand]
    private void DiscardContentText() => ReloadSelectedContentEditor();

    [RelayCommand]
    private void DiscardContentChanges()
    {
        if (ContentUpdateFile is null)
            return;

        // A local draft exists only on this machine, so discarding it deletes the draft; a stored
        // file is just reloaded.
        if (ContentUpdateFile.IsLocalDraft)
            _ = DiscardContentFileAsync(ContentUpdateFile);
        else
            ReloadSelectedContentEditor();
    }

    [RelayCommand]
    private async Task SaveContentChangesAsync()
    {
        if (ContentUpdateFile is null)
            return;

        // Preview mode is switched off before saving.
        if (ContentUpdatePreviewMode)
            ContentUpdatePreviewMode = false;

        if (ContentUpdateFile.IsLocalDraft)
        {
            await SaveContentTextAsync();
            return;
        }

        // For attachments the description is saved first; metadata is saved only when that save
        // reports success.
        if (ContentUpdateFile.IsType(TaskFileItemViewModel.TaskFileTypeAttachment))
        {
            await SaveContentDescriptionAsync();
            if (ContentDetailDraftSaveSucceeded != true)
                return;
        }

        await SaveContentMetadataAsync();
    }
}
