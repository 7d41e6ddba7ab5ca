/*
 * Runs the task board's commands: inline task composers in columns and section groups, opening a
 * task's detail panel, moving tasks between columns, done-approval actions, title edits, task
 * creation, attachments, deletion, reminders, and the lifetimes of the embedded project chat and
 * scene board. Most commands follow one path: check permissions and drafts, call the API client
 * through _services, then fold the result back into view state. Changed tasks go through
 * ApplyTaskUpdate, which updates the card, the cached _allTasks list, section groups, dependency
 * indicators and dashboard stats. Creation instead reloads the whole board with LoadAsync. The
 * commands share SelectedTask, StatusMessage, ErrorMessage and IsDetailBusy, and DisposeAsync
 * waits for InitialContentLoad before it unhooks handlers and disposes child view models.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Components;
using Avalonia;
using Avalonia.Threading;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Hints reuse StatusMessage, but the success flag is forced to false so a hint never keeps the
    /// flag an earlier confirmation set.
    /// </summary>
    internal void SetStatusHint(string message)
    {
        StatusMessage = message;
        StatusMessageIsSuccess = false;
    }

    /// <summary>
    /// Called after every composer open or close so that bindings re-read BoardColumnBodyHeight.
    /// </summary>
    void NotifyComposerLayout()
    {
        OnPropertyChanged(nameof(BoardColumnBodyHeight));
    }

    /// <summary>
    /// Compares by reference, so only the exact column or group passed in stays open, and passing
    /// null closes every composer on the board.
    /// </summary>
    void CloseInlineComposers(object? except = null)
    {
        foreach (var col in Columns)
        {
            if (!ReferenceEquals(col, except))
                col.IsComposerOpen = false;
        }

        foreach (var group in SectionGroups)
        {
            if (!ReferenceEquals(group, except))
                group.IsComposerOpen = false;
        }

        NotifyComposerLayout();
    }

    /// <summary>
    /// Records the column as the preferred target for a later CreateTaskAsync and drops any section
    /// preference. A null column still clears both preferences and closes all composers, then shows
    /// a hint instead of opening one.
    /// </summary>
    [RelayCommand]
    void BeginCreateInColumn(BoardColumnViewModel column)
    {
        PreferredCreateColumnId = column?.Column.ColumnId;
        PreferredCreateSectionId = null;
        CloseInlineComposers(column);
        if (column == null)
        {
            SetStatusHint("Enter a title, then Add task.");
            return;
        }

        StatusMessage = string.Empty;
        column.IsComposerOpen = true;
        NotifyComposerLayout();
    }

    [RelayCommand]
    void CancelCreateInColumn(BoardColumnViewModel column)
    {
        // Clearing PreferredCreateColumnId keeps a cancelled column from becoming the target of a
        // later top-level CreateTaskAsync.
        if (column == null)
            return;
        column.IsComposerOpen = false;
        column.ComposerTitle = string.Empty;
        PreferredCreateColumnId = null;
        NotifyComposerLayout();
    }

    [RelayCommand]
    async Task ConfirmCreateInColumnAsync(BoardColumnViewModel column)
    {
        if (column == null)
            return;

        // The title is read before ComposerTitle is cleared below, because the clear happens
        // before the await.
        var title = column.ComposerTitle;
        if (string.IsNullOrWhiteSpace(title))
        {
            ErrorMessage = "Enter a title, then Add task.";
            return;
        }

        column.IsComposerOpen = false;
        column.ComposerTitle = string.Empty;
        NotifyComposerLayout();
        // No section id is passed, so CreateTaskCoreAsync falls back to PreferredCreateSectionId
        // or the project's first section.
        await CreateTaskCoreAsync(title, column.Column.ColumnId);
    }

    [RelayCommand]
    async Task SelectTaskAsync(TaskCardViewModel task)
    {
        // A null card works as "deselect" and closes the detail panel.
        if (task == null)
        {
            CloseTaskDetail();
            return;
        }

        // Compared before SelectedTask is overwritten. Reselecting the open task only re-pulses
        // its spotlight and keeps the loaded comments, attachments and drafts.
        var alreadyOpen = SelectedTask?.Task.Id == task.Task.Id;
        SelectedTask = task;
        ShowTaskDetail = true;
        task.PulseSpotlight();
        if (alreadyOpen)
            return;

        // A different task resets every detail draft and collection before loading, so nothing
        // from the previous task stays visible while the new one loads.
        ResetCommentComposer();
        Comments.Clear();
        Attachments.Clear();
        Reminders.Clear();
        DetailTab = "details";
        StatusMessage = string.Empty;
        ReminderAtDraft = DefaultReminderAt();
        ReminderNoteDraft = string.Empty;
        SyncDetailDraftsFromSelectedTask();
        await LoadTaskDetailAsync(task.Task.Id);
        // Raised after the awaited load so the label is re-read once detail data has been filled
        // in.
        OnPropertyChanged(nameof(CommentsTabLabel));
        // The breakdown status load is started without awaiting, so this command finishes once the
        // detail load is done.
        if (ShowBreakdownTab)
            _ = LoadBreakdownStatusAsync(task.Task.Id);
    }

    [RelayCommand]
    void CloseTaskDetail()
    {
        // While the project chat panel is open, closing acts on the chat panel only and leaves the
        // task detail flags as they are.
        if (ShowProjectChatPanel)
        {
            CloseProjectChatPanel();
            return;
        }

        ShowTaskDetail = false;
        ShowDeleteDialog = false;
    }

    [RelayCommand]
    async Task MoveTaskAsync(string columnId)
    {
        if (SelectedTask == null || string.IsNullOrWhiteSpace(columnId))
            return;

        // Works on whichever card is selected; the move itself also refreshes move targets, and
        // this second refresh runs even when the move was refused.
        await MoveTaskToColumnAsync(SelectedTask, columnId);
        RefreshMoveTargetActive();
    }

    /// <summary>Moves a task to another column.</summary>
    public async Task MoveTaskToColumnAsync(TaskCardViewModel task, string columnId)
    {
        // Gates run in this order, and the first one that fails stops the move: same column
        // (silent no-op), move permission, done-locked card, dependency block, hierarchy block,
        // breakdown check. Only then is the API called.
        if (task == null || string.IsNullOrWhiteSpace(columnId) || task.Task.Status == columnId)
            return;

        if (!CanMoveTask)
        {
            ErrorMessage = "Task sürükleme izniniz yok.";
            return;
        }

        if (task.IsDoneLocked)
        {
            ErrorMessage = "Onaylanmış task taşınamaz.";
            return;
        }

        // Dependency metadata is recomputed first so IsDependencyBlocked reflects the current
        // tasks rather than a stale flag.
        ApplyTaskDependencyMeta(task);
        // Moving back to InitialColumnId is always allowed past dependencies. For example, a
        // blocked task can return to the initial column but cannot go to any other column.
        if (columnId != InitialColumnId && task.IsDependencyBlocked)
        {
            ErrorMessage = task.DependencyBlockedReason;
            return;
        }

        var hierarchyReason = HierarchyBlockReason(task.Task, columnId);
        if (!string.IsNullOrEmpty(hierarchyReason))
        {
            ErrorMessage = hierarchyReason;
            return;
        }

        // A false result ends the move without an API call.
        if (!await CheckBreakdownBeforeDoneAsync(task, columnId))
            return;

        try
        {
            // Only the status is sent; the server's returned task is what gets applied, and
            // RedistributeTask then places the card under its new column.
            var updated = await _services.ApiClient.UpdateTaskAsync(task.Task.Id,
                new UpdateTaskRequest { Status = columnId });
            ApplyTaskUpdate(task, updated);
            if (SelectedTask?.Task.Id == task.Task.Id)
                SelectedTask = task;
            RedistributeTask(task);
            RefreshMoveTargetActive();
            RefreshDashboardStats();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    async Task ApproveTaskDoneAsync(TaskCardViewModel card) => await SubmitDoneApprovalAsync(card, "approve");

    [RelayCommand]
    async Task RejectTaskDoneAsync(TaskCardViewModel card) => await SubmitDoneApprovalAsync(card, "reject");

    [RelayCommand]
    async Task RevertTaskDoneAsync(TaskCardViewModel card) => await SubmitDoneApprovalAsync(card, "revert");

    async Task SubmitDoneApprovalAsync(TaskCardViewModel? card, string action)
    {
        // Failing the permission check returns silently, with no error message.
        if (card == null || !CanSubmitDoneApproval(card, action))
            return;

        ApplyTaskDependencyMeta(card);
        if (action == "approve" && card.IsDependencyBlocked)
        {
            ErrorMessage = card.DependencyBlockedReason;
            return;
        }

        // Approval is checked against subtasks. Reject and revert are checked as if the task were
        // moving to "in_progress", since undoing done sends it back into work.
        var hierarchyReason = action == "approve"
            ? SubtaskBlockReason(card.Task)
            : HierarchyBlockReason(card.Task, "in_progress");
        if (!string.IsNullOrEmpty(hierarchyReason))
        {
            ErrorMessage = hierarchyReason;
            return;
        }

        try
        {
            var updated = await _services.ApiClient.SubmitTaskDoneApprovalAsync(card.Task.Id, action);
            ApplyTaskUpdate(card, updated);
            RedistributeTask(card);
            RefreshMoveTargetActive();
            RefreshDashboardStats();
            // For example, approving a card in pending_supervisor may return pending_director,
            // which gives the supervisor-approval message. Approving from pending_director returns
            // another status and gives the task-approved message. Any other action keeps the
            // current message.
            StatusMessage = action switch
            {
                "approve" =>
                    string.Equals(updated.DoneApprovalStatus, "pending_director", StringComparison.OrdinalIgnoreCase)
                        ? "Supervisor onayı verildi."
                        : "Task onaylandı.",
                "reject" => "Task reddedildi.",
                "revert" => "Onay geri alındı.",
                _ => StatusMessage
            };
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Approve and reject are allowed only for the permission that matches the current stage,
    /// compared case-insensitively. pending_supervisor needs CanApproveSupervisor, pending_director
    /// needs CanApproveDirector, and any other status, including null, is refused. Revert ignores
    /// the status and depends only on CanRevertDoneApproval.
    /// </summary>
    bool CanSubmitDoneApproval(TaskCardViewModel card, string action)
    {
        var status = card.Task.DoneApprovalStatus;
        return action switch
        {
            "revert" => CanRevertDoneApproval,
            "approve" or "reject" when string.Equals(status, "pending_supervisor", StringComparison.OrdinalIgnoreCase) => CanApproveSupervisor,
            "approve" or "reject" when string.Equals(status, "pending_director", StringComparison.OrdinalIgnoreCase) => CanApproveDirector,
            _ => false
        };
    }

    void ApplyTaskUpdate(TaskCardViewModel card, ProjectTask updated)
    {
        // The section is looked up from the server's SectionId. When none resolves, the card gets
        // no section name and falls back to the task's own color.
        var section = ResolveSection(updated.SectionId);
        card.Apply(updated, section?.Name, section?.Color ?? updated.Color);
        ConfigureCardApproval(card);
        ApplyTaskListMeta(card);

        // Replacing the cached entry matters because later board rebuilds read _allTasks. A task
        // missing from the cache (index -1) is not added here.
        var index = _allTasks.FindIndex(t => t.Id == updated.Id);
        if (index >= 0)
            _allTasks[index] = updated;

        if (SelectedTask?.Task.Id == card.Task.Id)
        {
            SelectedTask = card;
            NotifySelectedTaskDoneState();
        }

        // The section groups, dependency indicators and stats are all rebuilt after every single
        // task update, since one task's status can change the others' blocked state.
        RebuildSectionGroupsFromSections();
        RefreshDependencyIndicators();
        RefreshDashboardStats();
        // A subtask change may affect its parent, so the parent is refreshed in the background
        // without being awaited.
        if (!string.IsNullOrWhiteSpace(updated.ParentTaskId))
            _ = RefreshParentTaskAsync(updated.ParentTaskId);
    }

    [RelayCommand]
    void BeginEditTitle()
    {
        if (SelectedTask == null)
            return;
        if (!CanEditTask)
        {
            ErrorMessage = "Task düzenleme izniniz yok.";
            return;
        }
        // The dialog draft starts from the card's current title.
        EditTitleDraft = SelectedTask.Title;
        ShowEditTitleDialog = true;
    }

    [RelayCommand]
    void CancelEditTitle()
    {
        ShowEditTitleDialog = false;
    }

    [RelayCommand]
    async Task ConfirmEditTitleAsync()
    {
        if (SelectedTask == null || string.IsNullOrWhiteSpace(EditTitleDraft))
            return;

        // The card is captured so the server result is applied to the task being edited, even if
        // SelectedTask changes during the await.
        var editTask = SelectedTask;
        IsDetailBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var updated = await _services.ApiClient.UpdateTaskAsync(
                editTask.Task.Id,
                new UpdateTaskRequest { Title = EditTitleDraft.Trim() });
            ApplyTaskUpdate(editTask, updated);
            OnPropertyChanged(nameof(SelectedAssigneeLabel));
            // The dialog closes only on success; on failure it stays open with the error shown.
            ShowEditTitleDialog = false;
            StatusMessage = "Title updated.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsDetailBusy = false;
        }
    }

    [RelayCommand]
    async Task CopyTitleAsync()
    {
        if (SelectedTask == null)
            return;

        try
        {
            // Clipboard failures are shown as errors rather than thrown out of the command.
            await _services.Clipboard.SetTextAsync(SelectedTask.Title);
            StatusMessage = "Title copied.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    async Task CreateTaskAsync()
    {
        CloseInlineComposers();
        // Uses the column and section preferences recorded by BeginCreateInColumn. The form title
        // is cleared only when creation succeeded, so a failed attempt keeps the text.
        if (await CreateTaskCoreAsync(NewTaskTitle, PreferredCreateColumnId, PreferredCreateSectionId))
            NewTaskTitle = string.Empty;
    }

    async Task<bool> CreateTaskCoreAsync(
        string title,
        string? columnId = null,
        string? sectionId = null)
    {
        // Returns false on every refusal or failure, so callers know whether to clear their draft.
        if (!CanCreateTask)
        {
            ErrorMessage = "Task oluşturma izniniz yok.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(title))
        {
            ErrorMessage = "Enter a title, then Add task.";
            return false;
        }

        ErrorMessage = string.Empty;
        try
        {
            // The project is fetched fresh so the section fallback uses the server's current
            // sections. For example, sections with SortOrder 2 and 1 resolve to the one with 1.
            var project = await _services.ApiClient.GetProjectAsync(ProjectId);
            var section = sectionId
                          ?? PreferredCreateSectionId
                          ?? project.Sections.OrderBy(s => s.SortOrder).FirstOrDefault()?.Id;
            var openedSection = false;
            // With no section available, including an empty id, a "Genel" section at sort order 0
            // is created first and the task goes into it.
            if (string.IsNullOrWhiteSpace(section))
            {
                var created = await _services.ApiClient.CreateProjectSectionAsync(ProjectId,
                    new CreateSectionRequest { Name = "Genel", SortOrder = 0 });
                section = created.Id;
                openedSection = true;
            }

            var status = columnId
                ?? Columns.FirstOrDefault()?.Column.ColumnId
                ?? "todo";
            await _services.ApiClient.CreateTaskAsync(new CreateTaskRequest
            {
                ProjectId = ProjectId,
                SectionId = section,
                Title = title.Trim(),
                EnableVideoUpload = NewVideoTask.IsVideoUpload,
                VideoPriority = NewVideoTask.Priority,
                Status = status
            });
            // After a successful create, the preferences and the video draft are reset and the
            // whole board is reloaded, instead of inserting a card locally.
            PreferredCreateColumnId = null;
            PreferredCreateSectionId = null;
            NewVideoTask.Reset();
            await LoadAsync();
            StatusMessage = openedSection
                ? "Bu projede bölüm yoktu; “Genel” bölümü açıldı ve task eklendi."
                : "Task added.";
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return false;
        }
    }

    [RelayCommand]
    async Task UploadAttachmentAsync()
    {
        if (SelectedTask == null)
            return;
        if (!CanUploadTaskFiles)
        {
            ErrorMessage = "Görev incelemede veya onaylı; yeni dosya için yeniden açın.";
            return;
        }

        // The task, output key and superseded file are captured before the picker opens, so
        // changing the selection during the dialog does not retarget the upload.
        var uploadTask = SelectedTask.Task;
        // With no delivery target the output key is "default". The superseded id prefers the
        // revision's canonical file id over its file id and is null when no revision is selected.
        var outputKey = Delivery.SelectedTarget?.OutputKey ?? "default";
        var supersedesId = Delivery.SelectedRevision?.CanonicalFileId
            ?? Delivery.SelectedRevision?.FileId;

        var picked = await _services.FilePicker.OpenFilesAsync(new FileOpenPickRequest
        {
            AllowMultiple = false,
            Title = uploadTask.TaskType == "video_upload" ? "Video yükle (MP4)" : "Attach file to task"
        });
        // A cancelled or empty pick returns before the busy flag is set.
        if (picked.Count == 0)
            return;

        IsDetailBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Video tasks accept only an .mp4 extension, compared case-insensitively: "clip.MP4"
            // passes and "clip.mov" fails. The thrown exception lands in the catch and becomes
            // ErrorMessage.
            if (uploadTask.TaskType == "video_upload"
                && !string.Equals(System.IO.Path.GetExtension(picked[0].Name), ".mp4", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("MP4 video seçin.");

            // The order matters: find the task's folder, upload into it, register the file as the
            // output for the key, then attach it to the task.
            var taskFolder = await _services.ApiClient.GetTaskAttachmentsFolderAsync(ProjectId, uploadTask.Id);
            var uploaded = await _services.UploadWithNamingAsync(picked[0], taskFolder.FolderId);
            await _services.ApiClient.SetTaskFileOutputAsync(
                uploadTask.Id, uploaded.Id, outputKey, supersedesId);
            var attachment = await _services.ApiClient.AddTaskAttachmentAsync(uploadTask.Id, uploaded.Id);
            // The attachment is listed only if the same task is still selected after the awaits.
            if (SelectedTask?.Task.Id == uploadTask.Id)
                Attachments.Add(attachment);
            StatusMessage = $"Attached {attachment.Name}";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsDetailBusy = false;
        }
    }

    [RelayCommand]
    async Task RemoveAttachmentAsync(TaskAttachment attachment)
    {
        if (SelectedTask == null || attachment == null)
            return;

        IsDetailBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            await _services.ApiClient.RemoveTaskAttachmentAsync(SelectedTask.Task.Id, attachment.FileId);
            // The local list changes only after the server removal succeeds.
            Attachments.Remove(attachment);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsDetailBusy = false;
        }
    }

    [RelayCommand]
    void BeginDeleteTask()
    {
        if (SelectedTask == null)
            return;
        if (!CanDeleteTask)
        {
            ErrorMessage = "Task silme izniniz yok.";
            return;
        }
        // Only opens the confirmation; nothing is deleted until ConfirmDeleteTaskAsync.
        DeleteDialogMessage = $"Delete task “{SelectedTask.Title}”? This cannot be undone.";
        ShowDeleteDialog = true;
    }

    [RelayCommand]
    void CancelDeleteTask()
    {
        ShowDeleteDialog = false;
    }

    [RelayCommand]
    async Task ConfirmDeleteTaskAsync()
    {
        if (SelectedTask == null)
            return;

        // The id is captured before the await so the removals below target the deleted task.
        var taskId = SelectedTask.Task.Id;
        IsDetailBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            await _services.ApiClient.DeleteTaskAsync(taskId);
            // The cached list goes too, or the next board rebuild from it brings the card back.
            _allTasks.RemoveAll(t => t.Id == taskId);
            // Every column is searched, since the card's column is not looked up.
            foreach (var col in Columns)
            {
                var card = col.Tasks.FirstOrDefault(t => t.Task.Id == taskId);
                if (card != null)
                    col.Tasks.Remove(card);
            }

            ShowDeleteDialog = false;
            // The selection and detail collections are cleared after the delete so nothing still
            // refers to the removed task.
            SelectedTask = null;
            Comments.Clear();
            Attachments.Clear();
            Reminders.Clear();
            CloseTaskDetail();
            StatusMessage = "Task deleted.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsDetailBusy = false;
        }
    }

    [RelayCommand]
    async Task AddReminderAsync()
    {
        if (SelectedTask == null || string.IsNullOrWhiteSpace(ReminderAtDraft))
            return;

        // The trimmed draft must pass TryNormalizeRemindAt; a failure shows its error and makes no
        // API call.
        if (!TryNormalizeRemindAt(ReminderAtDraft.Trim(), out var remindAt, out var normalizeError))
        {
            ErrorMessage = normalizeError;
            return;
        }

        IsDetailBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var reminder = await _services.ApiClient.CreateTaskReminderAsync(SelectedTask.Task.Id,
                new CreateTaskReminderRequest
                {
                    RemindAt = remindAt,
                    Note = string.IsNullOrWhiteSpace(ReminderNoteDraft) ? null : ReminderNoteDraft.Trim()
                });
            Reminders.Add(TaskReminderItemViewModel.From(reminder));
            ReminderNoteDraft = string.Empty;
            // Drafts are reset only after success, so a failed request keeps what the user typed.
            ReminderAtDraft = DefaultReminderAt();
            StatusMessage = "Reminder added.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsDetailBusy = false;
        }
    }

    [RelayCommand]
    async Task DeleteReminderAsync(TaskReminderItemViewModel reminder)
    {
        if (SelectedTask == null || reminder == null)
            return;

        IsDetailBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            await _services.ApiClient.DeleteTaskReminderAsync(SelectedTask.Task.Id, reminder.Id);
            // Removed locally only after the server delete succeeds.
            Reminders.Remove(reminder);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsDetailBusy = false;
        }
    }

    [RelayCommand]
    async Task OpenProjectChatAsync()
    {
        ErrorMessage = string.Empty;
        ChatStatusMessage = string.Empty;
        // The detail panel is hidden and the chat panel shown before loading, so the loading state
        // appears in the chat panel.
        ShowTaskDetail = false;
        ShowProjectChatPanel = true;
        IsLoadingChat = true;
        try
        {
            var channel = await _services.ApiClient.GetProjectChatChannelAsync(ProjectId);
            ProjectChatChannelId = channel.Id;
            // The == false comparison means only an explicit false from the channel locks writing.
            // A passive or completed project locks it regardless.
            var chatLocked = channel.CanWrite == false || _projectIsPassive || _projectIsCompleted;
            // Completed takes priority over passive, so a project that is both shows the completed
            // message.
            var lockMessage = _projectIsCompleted
                ? "Bu bölüm tamamlandığı için mesaj gönderilemez."
                : _projectIsPassive
                    ? "Bu bölüm pasif olduğu için mesaj gönderilemez."
                    : "Bu sohbete mesaj gönderilemez.";
            // An existing embedded chat is reused, and only its lock state is updated. A new one
            // gets CloseProjectChatPanel as its back action.
            if (EmbeddedProjectChat == null)
            {
                EmbeddedProjectChat = new ChannelStreamViewModel(
                    _services,
                    ProjectChatChannelId!,
                    ProjectName,
                    goBack: CloseProjectChatPanel,
                    isEmbedded: true,
                    isMessagingLocked: chatLocked,
                    messagingLockedMessage: lockMessage);
            }
            else
            {
                EmbeddedProjectChat.IsMessagingLocked = chatLocked;
                EmbeddedProjectChat.MessagingLockedMessage = lockMessage;
            }

            OnPropertyChanged(nameof(CanOpenProjectChatInMain));
        }
        catch (Exception ex)
        {
            ChatStatusMessage = ex.Message;
        }
        finally
        {
            IsLoadingChat = false;
        }
    }

    [RelayCommand]
    void CloseProjectChatPanel()
    {
        ShowProjectChatPanel = false;
        // Teardown runs without being awaited; the panel hides at once, and the next open builds a
        // fresh embedded chat.
        _ = TearDownEmbeddedProjectChatAsync();
    }

    [RelayCommand]
    async Task OpenProjectChatInMainAsync()
    {
        // Needs the navigation callback supplied to this view model; without it, it reports an
        // error and stops.
        if (_openChannel == null)
        {
            ErrorMessage = "Chat navigation is unavailable.";
            return;
        }

        ErrorMessage = string.Empty;
        try
        {
            // Uses the cached channel id when present and fetches it only otherwise.
            if (string.IsNullOrWhiteSpace(ProjectChatChannelId))
            {
                var channel = await _services.ApiClient.GetProjectChatChannelAsync(ProjectId);
                ProjectChatChannelId = channel.Id;
            }

            _openChannel(ProjectChatChannelId!);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    void SetViewLayout(string layout)
    {
        // "chat" does not change ViewLayout; it toggles the embedded chat panel open or closed.
        if (layout == "chat")
        {
            if (ShowProjectChatPanel)
            {
                CloseProjectChatPanel();
                return;
            }

            _ = OpenProjectChatAsync();
            return;
        }

        // Names outside this list, and tabs that TabIsAvailable refuses, are ignored. "whiteboard"
        // is stored as "canva", so both names show the same view.
        if (layout is "board" or "files" or "canva" or "list" or "timeline" or "calendar"
            or "revision" or "settings" or "dashboard" or "whiteboard" or "content")
        {
            if (!TabIsAvailable(layout))
                return;

            ViewLayout = layout == "whiteboard" ? "canva" : layout;
        }
    }

    void EnsureEmbeddedSceneBoard()
    {
        // Created lazily once and reused until torn down.
        if (EmbeddedSceneBoard != null)
            return;

        EmbeddedSceneBoard = new SceneBoardViewModel(_services, ProjectId, ProjectName, embedded: true);
    }

    async Task TearDownEmbeddedSceneBoardAsync()
    {
        if (EmbeddedSceneBoard == null)
            return;

        // The field is cleared before the await so nothing reaches the instance while it is being
        // disposed.
        var sceneBoard = EmbeddedSceneBoard;
        EmbeddedSceneBoard = null;
        await sceneBoard.DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Waiting for the initial content load first keeps that load from running against handlers
        // and children that are being released.
        await InitialContentLoad;
        Layout.PropertyChanged -= OnLayoutChanged;
        _dashboardTimer.Stop();
        _dashboardTimer.Tick -= DashboardTick;
        _dashboardActivityRequest++;
        // Application.Current can be null, and the theme handler is unhooked only when an
        // application exists.
        if (Avalonia.Application.Current is { } app)
            app.ActualThemeVariantChanged -= OnActualThemeVariantChanged;
        // Handlers are removed from the columns currently in ContentColumns.
        foreach (var column in ContentColumns)
            column.PropertyChanged -= OnContentColumnChanged;
        DisposeContentComments();
        AttachmentGallery.Dispose();
        ReleaseRevisionPlayer();
        await TearDownEmbeddedSceneBoardAsync();
        await TearDownEmbeddedProjectChatAsync();
    }

    async Task TearDownEmbeddedProjectChatAsync()
    {
        if (EmbeddedProjectChat == null)
            return;

        var chat = EmbeddedProjectChat;
        EmbeddedProjectChat = null;
        await chat.DisposeAsync();
    }

    async Task LoadChatAsync()
    {
        // Does nothing unless the chat view or the chat panel is showing.
        if (!IsChatView && !ShowProjectChatPanel)
            return;

        IsLoadingChat = true;
        ChatStatusMessage = string.Empty;
        // The list is cleared and the derived properties raised before the fetch, so the view
        // shows the empty loading state. They are raised again in finally for the final state,
        // even after an error.
        ChatMessages.Clear();
        OnPropertyChanged(nameof(HasChatMessages));
        OnPropertyChanged(nameof(ShowOpenChatButton));
        OnPropertyChanged(nameof(CanOpenProjectChatInMain));
        try
        {
            var channel = await _services.ApiClient.GetProjectChatChannelAsync(ProjectId);
            ProjectChatChannelId = channel.Id;
            // At most 50 messages are requested, then sorted by CreatedAt so the oldest appear
            // first.
            var messages = await _services.ApiClient.ListMessagesAsync(channel.Id, limit: 50);
            foreach (var message in messages.OrderBy(m => m.CreatedAt))
                ChatMessages.Add(message);
        }
        catch (Exception ex)
        {
            ChatStatusMessage = ex.Message;
        }
        finally
        {
            IsLoadingChat = false;
            OnPropertyChanged(nameof(HasChatMessages));
            OnPropertyChanged(nameof(ShowOpenChatButton));
            OnPropertyChanged(nameof(CanOpenProjectChatInMain));
        }
    }
}
