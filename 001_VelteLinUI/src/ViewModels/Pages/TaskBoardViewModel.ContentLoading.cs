/*
 * Keeps the task board's calendar, task comments and content view in sync with API data, mostly by
 * updating observable collections in place so that existing view models survive a reload. Calendar
 * events are grouped by local day and reconciled against `_calendarEventsById`, the snapshot of
 * the last event list. The comment composer stages picked files, uploads them into the task's
 * attachment folder, posts the comment and then refreshes the attachment list, with
 * `IsSendingComment` gating every edit while this runs. The content view fills the scripts, music
 * and subtitles columns in a fixed order: project, folders, files, tasks, presence, comments and
 * music player.
 */
#nullable enable

using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Comments;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Updates `CalendarDayGroups` in place instead of rebuilding it, so unchanged day groups and
    /// event items keep their view model instances. An event whose `StartDate` does not parse is
    /// left out of the groups but is still stored in the snapshot at the end.
    /// </summary>
    private void ReconcileCalendarEvents(IReadOnlyList<CalendarEvent> events)
    {
        // A failed parse maps to `DateTime.MinValue`, which the `Where` then drops. `GroupBy`
        // yields groups in order of first key appearance, so the groups come out in ascending day
        // order, and within a day events stay ordered by their raw `StartDate` string.
        List<IGrouping<DateTime, (CalendarEvent Event, DateTime Day)>> orderedGroups = events
            .Select(e => (Event: e, Day: DateTime.TryParse(e.StartDate, out var d) ? d.ToLocalTime().Date : DateTime.MinValue))
            .Where(item => item.Day != DateTime.MinValue)
            .OrderBy(item => item.Day)
            .ThenBy(item => item.Event.StartDate, StringComparer.Ordinal)
            .GroupBy(item => item.Day)
            .ToList();

        // Each day appears in at most one existing group because groups are only created per
        // distinct key, so `ToDictionary` does not meet duplicate days here.
        Dictionary<DateTime, CalendarDayGroupViewModel> groupsByDay = CalendarDayGroups.ToDictionary(group => group.Day);

        // After pass i, slots 0..i hold the target groups in order. Stale groups are pushed toward
        // the tail and trimmed by the loop after this one. An existing group's current index is
        // never below `groupIndex`, so `Move` only pulls items forward.
        for (var groupIndex = 0; groupIndex < orderedGroups.Count; groupIndex++)
        {
            var orderedGroup = orderedGroups[groupIndex];
            if (!groupsByDay.TryGetValue(orderedGroup.Key, out var dayGroup))
            {
                dayGroup = new CalendarDayGroupViewModel(orderedGroup.Key);
                CalendarDayGroups.Insert(groupIndex, dayGroup);
            }
            else
            {
                var currentIndex = CalendarDayGroups.IndexOf(dayGroup);
                if (currentIndex != groupIndex)
                    CalendarDayGroups.Move(currentIndex, groupIndex);
            }

            // An event that changed day is not found in its new group's dictionary, so it gets a
            // fresh item there. Its old item falls to the tail of the old group and is trimmed
            // below.
            var itemsById = dayGroup.Events.ToDictionary(item => item.Id, StringComparer.Ordinal);
            var orderedEvents = orderedGroup.Select(item => item.Event).ToList();
            for (var itemIndex = 0; itemIndex < orderedEvents.Count; itemIndex++)
            {
                var calendarEvent = orderedEvents[itemIndex];
                if (!itemsById.TryGetValue(calendarEvent.Id, out var itemViewModel))
                {
                    dayGroup.Events.Insert(itemIndex, new CalendarEventItemViewModel(calendarEvent));
                    continue;
                }

                // An existing item is only re-applied when the event is missing from the previous
                // snapshot or any compared field differs, which avoids needless property
                // notifications.
                if (!_calendarEventsById.TryGetValue(calendarEvent.Id, out var previousEvent) ||
                    !SameCalendarEvent(previousEvent, calendarEvent))
                    itemViewModel.Apply(calendarEvent);

                var currentItemIndex = dayGroup.Events.IndexOf(itemViewModel);
                if (currentItemIndex != itemIndex)
                    dayGroup.Events.Move(currentItemIndex, itemIndex);
            }

            // Items matched or inserted fill the first `orderedEvents.Count` slots, so anything
            // left after them is stale.
            while (dayGroup.Events.Count > orderedEvents.Count)
                dayGroup.Events.RemoveAt(dayGroup.Events.Count - 1);
        }

        while (CalendarDayGroups.Count > orderedGroups.Count)
            CalendarDayGroups.RemoveAt(CalendarDayGroups.Count - 1);

        // The snapshot is rebuilt from the full input list, including unparsable events. When an
        // `Id` repeats, the last event with that `Id` wins.
        _calendarEventsById.Clear();
        foreach (var calendarEvent in events)
            _calendarEventsById[calendarEvent.Id] = calendarEvent;
        OnPropertyChanged(nameof(HasCalendarEvents));
    }

    /// <summary>
    /// `Id` is not compared because the caller already pairs events by `Id`. String fields use
    /// ordinal equality, so a change in case or whitespace counts as a change.
    /// </summary>
    private static bool SameCalendarEvent(CalendarEvent a, CalendarEvent b)
    {
        return a.Title == b.Title
            && a.StartDate == b.StartDate
            && a.EndDate == b.EndDate
            && a.ProjectId == b.ProjectId
            && a.AssigneeId == b.AssigneeId
            && a.AssigneeName == b.AssigneeName
            && a.FileId == b.FileId
            && a.CreatedBy == b.CreatedBy
            && a.CreatedAt == b.CreatedAt;
    }

    /// <summary>
    /// The server delete runs first, and local collections are only touched if it succeeds. On
    /// failure the UI keeps the event and the message goes to `CalendarErrorMessage`.
    /// </summary>
    [RelayCommand]
    private async Task DeleteCalendarEventAsync(CalendarEventItemViewModel? item)
    {
        if (item is null) return;

        try
        {
            await _services.ApiClient.DeleteCalendarEventAsync(item.Id);
            StatusMessage = "Event deleted.";

            _calendarEventsById.Remove(item.Id);
            // Iterates over a copy because removing an emptied group changes `CalendarDayGroups`
            // during the loop. It stops at the first group holding the `Id`, and a day left with
            // no events is removed.
            foreach (var group in CalendarDayGroups.ToList())
            {
                var calendarEvent = group.Events.FirstOrDefault(evt => evt.Id == item.Id);
                if (calendarEvent is null) continue;
                group.Events.Remove(calendarEvent);
                if (group.Events.Count == 0)
                    CalendarDayGroups.Remove(group);
                break;
            }
            OnPropertyChanged(nameof(HasCalendarEvents));
        }
        catch (Exception ex)
        {
            CalendarErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Derived from `CommentMentionCandidates`, so any code that changes the candidates must raise
    /// the change for this property itself, as `InsertCommentMention` does.
    /// </summary>
    public bool ShowCommentMentions => CommentMentionCandidates.Count > 0;

    /// <summary>
    /// Once the shared user directory has loaded, the draft-change handler is re-run with the
    /// current draft so that it sees the loaded users.
    /// </summary>
    private async Task LoadCommentMentionUsersAsync()
    {
        await UserDirectory.Shared(_services).EnsureLoadedAsync();
        OnCommentDraftChanged(CommentDraft);
    }

    [RelayCommand]
    private void InsertCommentMention(DirectoryUserViewModel? user)
    {
        // Ignored while a comment is being sent, so the draft cannot be changed mid-send.
        if (user is null || IsSendingComment)
            return;

        CommentDraft = MentionParser.ReplaceActiveToken(CommentDraft, user.DisplayName);
        CommentMentionCandidates.Clear();
        OnPropertyChanged(nameof(ShowCommentMentions));
    }

    /// <summary>
    /// Each call adds another handler, so repeated calls would rebuild the rows more than once per
    /// change.
    /// </summary>
    private void InitializeCommentRows()
    {
        Comments.CollectionChanged += (_, _) => RebuildCommentRows();
    }

    /// <summary>
    /// The gallery is watched as well because previews prefer gallery items; a gallery change can
    /// swap a fallback item for the real one.
    /// </summary>
    private void BindCommentPreviewGallery()
    {
        AttachmentGallery.Items.CollectionChanged += (_, _) => RebuildCommentRows();
    }

    /// <summary>
    /// Rebuilds every row from scratch on any change. Image and video attachments become previews,
    /// and all other attachments are listed as plain files.
    /// </summary>
    private void RebuildCommentRows()
    {
        CommentRows.Clear();

        foreach (var comment in Comments)
        {
            List<TaskCommentAttachmentPreview> previews = [];
            List<TaskCommentAttachment> otherFiles = [];

            foreach (var attachment in comment.Attachments)
            {
                // Built only so the media-type checks and the fallback gallery item can work from
                // the attachment's id, name and MIME type.
                var file = new AppFile
                {
                    Id = attachment.FileId,
                    Name = attachment.Name,
                    MimeType = attachment.MimeType
                };

                if (AssetDetailViewModel.IsImageFile(file) || AssetDetailViewModel.IsVideoFile(file))
                {
                    // Reuses the matching gallery item when one is loaded, so opening a preview
                    // shares the gallery's state; otherwise it builds a standalone item from the
                    // file.
                    var item = AttachmentGallery.Items.FirstOrDefault(item => item.Id == attachment.FileId)
                        ?? ExplorerItemViewModel.FromFile(file);
                    previews.Add(new TaskCommentAttachmentPreview(attachment, item));
                }
                else
                {
                    otherFiles.Add(attachment);
                }
            }

            CommentRows.Add(new TaskCommentRow(
                comment,
                UserDirectory.Shared(_services).Resolve(comment.AuthorId, comment.AuthorName),
                previews,
                otherFiles));
        }
    }

    /// <summary>
    /// Only called after a successful post, so after a failure the staged files and their
    /// `UploadedId` values are kept for a retry.
    /// </summary>
    private void ResetCommentComposer()
    {
        CommentDraft = string.Empty;
        CommentFiles.Clear();
    }

    [RelayCommand]
    private async Task PickCommentFilesAsync()
    {
        // Checked before the picker opens; `StageCommentFiles` checks again after the await,
        // because the state can change while the picker is open.
        if (!CanUploadTaskFiles || IsSendingComment) return;
        var files = await _services.FilePicker.OpenFilesAsync(new FileOpenPickRequest
        {
            AllowMultiple = true,
            Title = "Yoruma dosya ekle"
        });
        StageCommentFiles(files);
    }

    /// <summary>
    /// Public, so files can be staged without the picker. It uses the same gates as the picker
    /// command.
    /// </summary>
    public void StageCommentFiles(IEnumerable<PickedFile> files)
    {
        if (!CanUploadTaskFiles || IsSendingComment) return;

        foreach (var file in files)
            CommentFiles.Add(new PendingTaskCommentFile(file));
    }

    [RelayCommand]
    private void RemoveCommentFile(PendingTaskCommentFile? file)
    {
        if (!IsSendingComment && file is not null)
            CommentFiles.Remove(file);
    }

    /// <summary>
    /// Opens the attachment through the gallery when it is loaded there; otherwise it passes the
    /// file id to the `_openAsset` callback, and nothing happens when that callback is null.
    /// </summary>
    [RelayCommand]
    private void OpenCommentAttachment(TaskCommentAttachment? attachment)
    {
        if (attachment is null) return;

        var item = AttachmentGallery.Items.FirstOrDefault(file => file.Id == attachment.FileId);
        if (item is not null)
        {
            AttachmentGallery.OpenCommand.Execute(item);
            return;
        }

        _openAsset?.Invoke(attachment.FileId);
    }

    /// <summary>
    /// Sends text, mentions and staged files as one comment. The draft must have text or at least
    /// one file, and only one send can run at a time.
    /// </summary>
    [RelayCommand]
    private async Task AddCommentAsync()
    {
        if (SelectedTask is null || IsSendingComment)
            return;
        if (string.IsNullOrWhiteSpace(CommentDraft) && CommentFiles.Count == 0)
            return;

        // The task, trimmed text, mention ids and file list are captured before the first await,
        // so edits made during the upload do not affect this send.
        var task = SelectedTask.Task;
        var content = CommentDraft!.Trim();
        var mentionedIds = MentionParser
            .ResolveMentionedIds(content, UserDirectory.Shared(_services).Users)
            .ToList();
        var files = CommentFiles.ToList();
        IsSendingComment = true;
        ErrorMessage = string.Empty;

        try
        {
            if (files.Count > 0)
            {
                if (!CanUploadTaskFiles)
                    throw new InvalidOperationException("Bu göreve şu anda dosya yüklenemiyor.");

                var folder = await _services.ApiClient.GetTaskAttachmentsFolderAsync(ProjectId, task.Id);
                foreach (var file in files)
                {
                    // Skips files uploaded by an earlier failed attempt, because `UploadedId`
                    // stays on the pending file when the send throws later.
                    if (file.UploadedId is not null) continue;
                    var uploaded = await _services.UploadWithNamingAsync(file.File, folder.FolderId);
                    file.UploadedId = uploaded.Id;
                }
            }

            var comment = await _services.ApiClient.AddTaskCommentAsync(task.Id, new CreateTaskCommentRequest
            {
                Content = content,
                MentionedUserIds = mentionedIds,
                AttachmentFileIds = files.Select(file => file.UploadedId).ToList()
            });
            // If the user switched tasks during the await, the comment is already saved on the
            // server but is not added to the other task's list.
            if (SelectedTask?.Task.Id != task.Id)
                return;
            Comments.Add(comment);
            ResetCommentComposer();
            OnPropertyChanged(nameof(CommentsTabLabel));
            // Uploaded files land in the task's attachment folder, so the attachment list is
            // reloaded. The selected task is checked again after that await.
            if (files.Count > 0)
            {
                var uploaded = await _services.ApiClient.ListTaskAttachmentsAsync(task.Id);
                if (SelectedTask?.Task.Id == task.Id)
                {
                    Attachments.Clear();
                    foreach (var attachment in uploaded)
                        Attachments.Add(attachment);
                }
            }
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
        finally
        {
            // Runs on success, early return and failure alike, so the composer never stays locked.
            IsSendingComment = false;
        }
    }

    // ─── Content views (Scripts · Music · Subtitles) ───────────────────

    public ContentKindColumnViewModel SubtitlesColumn { get; }
    public ContentKindColumnViewModel ScriptsColumn { get; }
    public ContentKindColumnViewModel MusicColumn { get; }

    /// <summary>
    /// Builds a new array on every read, in the order scripts, music, subtitles.
    /// </summary>
    public IReadOnlyList<ContentKindColumnViewModel> ContentColumns =>
        new[] { ScriptsColumn, MusicColumn, SubtitlesColumn };

    /// <summary>
    /// Computed on each read from the current user; code that changes owner or role data must raise
    /// the change, as `LoadContentAsync` does.
    /// </summary>
    public bool CanApproveContent
    {
        get
        {
            var me = _services.AuthService.CurrentUser;
            return me is not null && IsAdminOrProjectOwner(me);
        }
    }

    public bool ShowContentMusicPlayer =>
        IsContentView && MusicColumn.HasSelectedFile && ContentMusicAvailable;

    /// <summary>
    /// The flag keeps repeated content loads from subscribing the same handler twice;
    /// `ReleaseContentPresenceHook` undoes it once.
    /// </summary>
    private void EnsureContentPresenceHooked()
    {
        if (_contentPresenceHooked)
            return;
        _services.UserEvents.PresenceUpdated += OnContentPresenceUpdated;
        _contentPresenceHooked = true;
    }

    private void ReleaseContentPresenceHook()
    {
        if (!_contentPresenceHooked)
            return;
        _services.UserEvents.PresenceUpdated -= OnContentPresenceUpdated;
        _contentPresenceHooked = false;
    }

    /// <summary>
    /// The event may arrive off the UI thread, so the map update and the comment updates are posted
    /// to the dispatcher. Only comments by that author are touched.
    /// </summary>
    private void OnContentPresenceUpdated(string userId, string status, string? activity)
    {
        if (string.IsNullOrWhiteSpace(userId))
            return;

        Dispatcher.UIThread.Post(() =>
        {
            _contentPresenceByUserId[userId] = status;
            foreach (var column in ContentColumns)
            {
                foreach (var comment in column.Comments)
                {
                    if (string.Equals(comment.AuthorId, userId, StringComparison.Ordinal))
                        comment.SetPresence(status);
                }
            }
        });
    }

    /// <summary>
    /// On any fetch failure the map becomes empty, so every comment shows as offline instead of
    /// keeping stale states.
    /// </summary>
    private async Task RefreshContentPresenceAsync()
    {
        try
        {
            _contentPresenceByUserId = await _services.ApiClient.FetchPresenceAsync();
        }
        catch
        {
            _contentPresenceByUserId = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        ApplyContentPresenceToComments();
    }

    private void ApplyContentPresenceToComments()
    {
        foreach (var column in ContentColumns)
        {
            foreach (var comment in column.Comments)
                ApplyPresenceToComment(comment);
        }
    }

    /// <summary>
    /// A blank author id or a user missing from the map both show as "offline".
    /// </summary>
    private void ApplyPresenceToComment(ContentCommentItemViewModel comment)
    {
        if (string.IsNullOrWhiteSpace(comment.AuthorId)
            || !_contentPresenceByUserId.TryGetValue(comment.AuthorId, out var status))
        {
            comment.SetPresence("offline");
            return;
        }

        comment.SetPresence(status);
    }

    /// <summary>
    /// Steps run in sequence and any exception stops the rest, showing only `ContentErrorMessage`.
    /// Task loading swallows its own errors, so a missing task does not abort the load. Project
    /// fields are copied only in content-only mode.
    /// </summary>
    private async Task LoadContentAsync()
    {
        if (!IsContentView) return;
        IsLoadingContent = true;
        ContentErrorMessage = string.Empty;
        try
        {
            EnsureContentPresenceHooked();
            var project = await _services.ApiClient.GetProjectAsync(ProjectId);
            _contentProject = project;
            _dashboardProject = project;
            if (IsContentOnly)
            {
                _projectOwnerId = project.OwnerId;
                _projectIsPassive = project.IsPassive;
                _projectIsCompleted = project.IsCompleted;
                _enabledFeatures = project.EnabledFeatures;
                OnPropertyChanged(nameof(CanApproveContent));
            }
            var folders = await _services.ApiClient.GetProjectContentFoldersAsync(ProjectId);
            _contentFolders = folders;

            var subtitleLang = await _services.ApiClient.EnsureProjectSubtitleLanguageAsync(
                ProjectId, SubtitleLanguageCode);
            // The subtitle language record's folder wins; the project's subtitles folder is the
            // fallback. A blank folder yields an empty list without an API call.
            var subtitleFolderId = subtitleLang.FolderId ?? folders.SubtitlesFolderId;

            var subtitleFiles = string.IsNullOrWhiteSpace(subtitleFolderId)
                ? new List<AppFile>()
                : await _services.ApiClient.ListFilesAsync(subtitleFolderId);

            var scriptFiles = string.IsNullOrWhiteSpace(folders.ScriptsFolderId)
                ? new List<AppFile>()
                : await _services.ApiClient.ListFilesAsync(folders.ScriptsFolderId);

            var musicFiles = string.IsNullOrWhiteSpace(folders.MusicFolderId)
                ? new List<AppFile>()
                : await _services.ApiClient.ListFilesAsync(folders.MusicFolderId);

            PopulateContentColumn(ScriptsColumn, scriptFiles, project.ActiveScriptFileId, folders.ScriptsFolderId, project.ScriptsApproved);
            // The language's active file is used before the project's, and the column counts as
            // approved if either the language or the project is approved.
            PopulateContentColumn(
                SubtitlesColumn,
                subtitleFiles,
                subtitleLang.ActiveFileId ?? project.ActiveSubtitleFileId,
                subtitleFolderId,
                subtitleLang.Approved || project.SubtitlesApproved);

            PopulateContentColumn(MusicColumn, musicFiles, project.ActiveMusicFileId, folders.MusicFolderId, project.MusicApproved);
            SyncContentColumnPrerequisites();

            EnsureContentAssigneeOptions(project);
            await LoadContentTasksAsync(project);
            await RefreshContentPresenceAsync();
            await LoadContentCommentsAsync(SubtitlesColumn);
            await LoadContentCommentsAsync(ScriptsColumn);
            await LoadContentCommentsAsync(MusicColumn);
            PrepareContentMusicPlayer();
            if (IsContentOnly)
                await OpenInlineSelectedContentAsync();
        }
        catch (Exception ex)
        {
            ContentErrorMessage = ex.Message;
        }
        finally
        {
            IsLoadingContent = false;
        }
    }

    /// <summary>
    /// Keeps the user's selection across reloads. Files are ordered active first, then by name
    /// ignoring case. For example, files b, a, c with c active give the order c, a, b, and c is
    /// selected when nothing was selected before.
    /// </summary>
    private void PopulateContentColumn(
        ContentKindColumnViewModel column,
        List<AppFile> files,
        string? activeFileId,
        string? folderId,
        bool isApproved)
    {
        column.FolderId = folderId ?? string.Empty;
        column.ActiveFileId = activeFileId;
        column.IsApproved = isApproved;

        var previousSelectedId = column.SelectedFile?.FileId;

        column.Files.Clear();
        foreach (var file in files
                     .OrderByDescending(f => string.Equals(f.Id, activeFileId, StringComparison.Ordinal))
                     .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
        {
            var isActive = !string.IsNullOrWhiteSpace(activeFileId)
                && string.Equals(file.Id, activeFileId, StringComparison.Ordinal);
            // With a previous selection, only that file is marked; otherwise the active file is.
            // If the previous file is gone, nothing is marked and the fallback below picks the
            // active file, then the first file.
            var shouldSelect = !string.IsNullOrWhiteSpace(previousSelectedId)
                ? string.Equals(file.Id, previousSelectedId, StringComparison.Ordinal)
                : isActive;
            column.Files.Add(new ContentFileItemViewModel(column, file, isActive, shouldSelect));
        }

        column.SelectedFile = column.Files.FirstOrDefault(f => f.IsSelected)
            ?? column.Files.FirstOrDefault(f => f.IsActive)
            ?? column.Files.FirstOrDefault();

        // Aligns every item's `IsSelected` with the chosen `SelectedFile`, so stale flags from
        // construction are cleared.
        foreach (var f in column.Files)
            f.IsSelected = column.SelectedFile?.FileId == f.FileId;
    }

    /// <summary>
    /// Only fills the list when it is empty, so members already loaded are kept.
    /// </summary>
    private void EnsureContentAssigneeOptions(Project project)
    {
        if (ProjectMembers.Count > 0) return;
        foreach (var member in project.Members.OrderBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase))
            ProjectMembers.Add(member);
        EnsureCurrentUserInProjectMembers();
    }

    public event Action<ProjectTask, Project>? ContentTaskSaved;

    /// <summary>
    /// All three columns use the first board column flagged as done, or the literal "done" when
    /// none is flagged.
    /// </summary>
    private async Task LoadContentTasksAsync(Project project)
    {
        foreach (var column in ContentColumns)
            column.DoneStatusId = project.BoardColumns.FirstOrDefault(c => c.IsDoneColumn)?.ColumnId ?? "done";

        await LoadContentTaskAsync(SubtitlesColumn, project.SubtitlesTaskId);
        await LoadContentTaskAsync(ScriptsColumn, project.ScriptsTaskId);
        await LoadContentTaskAsync(MusicColumn, project.MusicTaskId);
    }

    /// <summary>
    /// A blank id or a failed fetch both clear the column's task instead of throwing.
    /// </summary>
    private async Task LoadContentTaskAsync(ContentKindColumnViewModel column, string? taskId)
    {
        if (string.IsNullOrWhiteSpace(taskId))
        {
            column.ApplyTask(null);
            return;
        }

        try
        {
            var task = await _services.ApiClient.GetTaskAsync(taskId);
            column.ApplyTask(task);
        }
        catch
        {
            column.ApplyTask(null);
        }
    }

    [RelayCommand]
    private async Task SaveContentTaskAsync(ContentKindColumnViewModel? column)
    {
        // Skipped while a save is running or when validation of the column's edits fails.
        if (column is null || column.IsSavingTask || !ValidateContentTaskEdit(column))
            return;

        await ApplyContentTaskAsync(column, column.SelectedAssignee?.Id, column.DueDate);
    }

    [RelayCommand]
    private void ClearContentAssignee(ContentKindColumnViewModel? column)
    {
        if (column is not null && !column.IsSavingTask)
            column.SelectedAssignee = null;
    }

    [RelayCommand]
    private void ClearContentDueDate(ContentKindColumnViewModel? column)
    {
        if (column is not null && !column.IsSavingTask)
            column.DueDate = null;
    }

    /// <summary>
    /// When the draft has due-date or recipient edits and the user cannot edit the task, the draft
    /// is reset first, so the passed due date comes from the reset column. `SelectedAssignee` is
    /// null if the user is not in `ProjectMembers`, but `me.Id` is still sent.
    /// </summary>
    [RelayCommand]
    private async Task AssignContentTaskToMeAsync(ContentKindColumnViewModel? column)
    {
        var me = _services.AuthService.CurrentUser;
        if (column is null || me is null || column.IsSavingTask)
            return;
        if (column.DueDateChanged || column.RecipientsChanged)
        {
            if (!CanEditTask)
                column.ResetTaskDraft();
        }

        column.SelectedAssignee = ProjectMembers.FirstOrDefault(m => string.Equals(m.Id, me.Id, StringComparison.Ordinal));
        await ApplyContentTaskAsync(column, me.Id, column.DueDate);
    }
}
