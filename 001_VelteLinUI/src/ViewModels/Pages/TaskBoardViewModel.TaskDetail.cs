/*
 * Runs the task detail pane of the board. It copies the selected task into editable draft
 * properties and turns each user edit into a partial UpdateTaskRequest. After each server reply it
 * brings the card, the cached _allTasks rows and the drafts back in step. Every edit command ends
 * in PatchSelectedTaskAsync and then PatchTaskAsync, which applies the returned task, resyncs the
 * drafts and may reload or rebuild the board. The same code fills the files tab from task
 * attachments and project chat files, feeds an attachment gallery, sizes the resizable detail pane
 * from the viewport, and loads stops for list grouping.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.ViewModels.Components;
using Material.Icons;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// With no card, every target is allowed. With a card, the active target is always allowed and
    /// CanMoveTaskToColumn decides the rest. BlockedReason is filled only for a disallowed target,
    /// so passing null clears every reason.
    /// </summary>
    private void UpdateMoveTargetAvailability(TaskCardViewModel? card)
    {
        foreach (var target in MoveTargets)
        {
            target.IsAllowed = card is null || target.IsActive || CanMoveTaskToColumn(card, target.ColumnId);
            target.BlockedReason = target.IsAllowed || card is null
                ? string.Empty
                : MoveBlockReason(card, target.ColumnId);
        }
    }

    public bool CanChangeDetailSelections =>
        CanEditTask && !IsSavingDetail;

    /// <summary>
    /// Both the "overview" and "details" tab keys show the same details content.
    /// </summary>
    public bool IsDetailsDetailTab =>
        DetailTab is "overview" or "details";

    public bool IsCommentsDetailTab => DetailTab == "comments";

    public bool IsFilesDetailTab => DetailTab == "files";

    /// <summary>
    /// Rebuilt from Comments.Count, so it must be re-notified whenever the comment list changes, as
    /// SyncDetailDraftsFromSelectedTask does.
    /// </summary>
    public string CommentsTabLabel => $"Yorumlar ({Comments.Count})";

    /// <summary>
    /// The null-forgiving operator holds because a non-blank AssigneeId can only be read from a
    /// non-null SelectedTask.
    /// </summary>
    public string SelectedAssigneeBadge =>
        !string.IsNullOrWhiteSpace(SelectedTask?.Task.AssigneeId)
            ? SelectedTask!.AssigneeName
            : "Atanmadı";

    /// <summary>
    /// The flag is raised for the whole copy and lowered in finally, so it is reset even if a step
    /// throws. With no task the drafts are cleared and chips, priorities and pickers are still
    /// rebuilt, but the badge, label and done-state notifications are skipped.
    /// </summary>
    private void SyncDetailDraftsFromSelectedTask()
    {
        _suppressDetailSave = true;
        try
        {
            DetailSaveError = string.Empty;
            var task = SelectedTask?.Task;
            // VideoPriority falls back to 1 when there is no task or the task has no value.
            DetailVideoTask.Reset(task?.TaskType, task?.VideoPriority ?? 1);
            if (task is null)
            {
                SelectedStatusColumn = null;
                SelectedDetailSection = null;
                DetailStartDate = null;
                DetailDueDate = null;
                DetailIsPrivate = false;
                RebuildAssigneeChips();
                RebuildPriorityOptions();
                SyncDetailPickers();
                return;
            }

            // The status match ignores case, so a status "Done" finds column "done". No match
            // leaves null, which turns SaveDetailStatusAsync into a no-op.
            SelectedStatusColumn = MoveTargets.FirstOrDefault(m =>
                string.Equals(m.ColumnId, task.Status, StringComparison.OrdinalIgnoreCase));
            SelectedDetailSection = Sections.FirstOrDefault(s => s.Id == task.SectionId);
            // Parsed dates are cut to midnight, and a string that TryParseTaskDate cannot read
            // leaves the picker empty.
            DetailStartDate = TryParseTaskDate(task.StartDate)?.Date;
            DetailDueDate = TryParseTaskDate(task.DueDate)?.Date;
            DetailIsPrivate = task.IsPrivate;
            RebuildAssigneeChips();
            RebuildPriorityOptions();
            SyncDetailPickers();
            OnPropertyChanged(nameof(SelectedAssigneeBadge));
            OnPropertyChanged(nameof(CommentsTabLabel));
            NotifySelectedTaskDoneState();
        }
        finally
        {
            _suppressDetailSave = false;
        }
    }

    /// <summary>
    /// Always rebuilds the same four options in urgent, high, medium, low order. Each option gets
    /// the current priority so it can compare itself against it; an empty string is passed when
    /// nothing is selected.
    /// </summary>
    private void RebuildPriorityOptions()
    {
        var selected = SelectedTask?.Priority ?? string.Empty;
        PriorityOptions.Clear();
        PriorityOptions.Add(new TaskPriorityOptionViewModel(
            "urgent",
            "Acil",
            "#FFE4E6",
            "#BE123C",
            "#FECDD3",
            selected));
        PriorityOptions.Add(new TaskPriorityOptionViewModel(
            "high",
            "Yüksek",
            "#FFEDD5",
            "#C2410C",
            "#FED7AA",
            selected));
        PriorityOptions.Add(new TaskPriorityOptionViewModel(
            "medium",
            "Normal",
            "#FEF9C3",
            "#A16207",
            "#FDE68A",
            selected));
        PriorityOptions.Add(new TaskPriorityOptionViewModel(
            "low",
            "Düşük",
            "#F1F5F9",
            "#475569",
            "#E2E8F0",
            selected));
    }

    /// <summary>
    /// Chips come in a fixed order: the unassigned chip (only with CanAssignTask), the signed-in
    /// user, then every other member sorted by display name ignoring case. The user is excluded
    /// from that last pass so they never appear twice. Without CanAssignTask only the self chip
    /// remains, if someone is signed in.
    /// </summary>
    private void RebuildAssigneeChips()
    {
        var selectedId = SelectedTask?.Task.AssigneeId;
        var me = _services.AuthService.CurrentUser;
        AssigneeChips.Clear();
        if (CanAssignTask)
            AssigneeChips.Add(TaskAssigneeChipViewModel.Unassigned(string.IsNullOrWhiteSpace(selectedId)));

        if (me is not null)
        {
            AssigneeChips.Add(TaskAssigneeChipViewModel.FromSelf(
                me.Id,
                me.DisplayName,
                string.Equals(me.Id, selectedId, StringComparison.Ordinal)));
        }

        if (CanAssignTask)
        {
            foreach (var member in ProjectMembers
                         .Where(m => me is null
                                     || !string.Equals(m.Id, me.Id, StringComparison.Ordinal))
                         .OrderBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase))
            {
                AssigneeChips.Add(TaskAssigneeChipViewModel.FromMember(
                    member,
                    string.Equals(member.Id, selectedId, StringComparison.Ordinal)));
            }
        }

        // Both depend on the signed-in user and the selected task, so they are refreshed together
        // with the chips.
        OnPropertyChanged(nameof(CanAssignToMe));
        OnPropertyChanged(nameof(ShowAssignToMeButton));
    }

    /// <summary>Kendine atama: zaten ben değilsem.</summary>
    public bool CanAssignToMe
    {
        get
        {
            var me = _services.AuthService.CurrentUser;
            if (me is null || SelectedTask is null)
                return false;
            // Also true for an unassigned task, because a null AssigneeId never equals me.Id.
            return !string.Equals(SelectedTask.Task.AssigneeId, me.Id, StringComparison.Ordinal);
        }
    }

    public bool ShowAssignToMeButton =>
        SelectedTask is not null && CanAssignToMe;

    [RelayCommand]
    private async Task AssignTaskToMeAsync()
    {
        if (SelectedTask is null)
            return;

        var me = _services.AuthService.CurrentUser;
        if (me is null)
            return;

        await PatchSelectedTaskAsync(new UpdateTaskRequest { AssigneeId = me.Id });
    }

    [RelayCommand]
    private async Task SetTaskPriorityAsync(string? priority)
    {
        if (SelectedTask is null)
            return;
        if (!CanEditTask)
        {
            ErrorMessage = "Task düzenleme izniniz yok.";
            return;
        }

        // Picking the current priority again clears it: current "high" and a pick of "HIGH" sends
        // an empty string. A null pick also sends an empty string.
        var nextPriority = string.Equals(SelectedTask.Priority, priority, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : priority ?? string.Empty;
        await PatchSelectedTaskAsync(new UpdateTaskRequest { Priority = nextPriority });
    }

    [RelayCommand]
    private async Task SetTaskAssigneeAsync(TaskAssigneeChipViewModel? chip)
    {
        if (SelectedTask is null || chip is null)
            return;

        var me = _services.AuthService.CurrentUser;
        // Only a chip whose UserId equals the signed-in user skips the permission check. Every
        // other chip, including one with a blank UserId, needs CanAssignTask.
        var isAssigningSelf = me is not null
                              && !string.IsNullOrWhiteSpace(chip.UserId)
                              && string.Equals(chip.UserId, me.Id, StringComparison.Ordinal);
        if (!isAssigningSelf && !CanAssignTask)
        {
            ErrorMessage = "Task atama izniniz yok.";
            return;
        }

        // A null UserId is sent as an empty string.
        await PatchSelectedTaskAsync(new UpdateTaskRequest { AssigneeId = chip.UserId ?? string.Empty });
    }

    [RelayCommand]
    private async Task SaveDetailStatusAsync()
    {
        if (SelectedTask is null || SelectedStatusColumn is null)
            return;
        // Status goes through the column-move path rather than a patch. The drafts are resynced
        // afterwards so the status picker shows the task's actual status after the move, whether
        // it succeeded or was refused.
        await MoveTaskToColumnAsync(SelectedTask, SelectedStatusColumn.ColumnId);
        SyncDetailDraftsFromSelectedTask();
    }

    [RelayCommand]
    private async Task SaveDetailSectionAsync()
    {
        if (SelectedTask is null || SelectedDetailSection is null)
            return;
        if (!CanMoveTask)
        {
            ErrorMessage = "Task sürükleme izniniz yok.";
            return;
        }

        await PatchSelectedTaskAsync(new UpdateTaskRequest { SectionId = SelectedDetailSection.Id });
    }

    [RelayCommand]
    private async Task SaveDetailDatesAsync()
    {
        if (SelectedTask is null)
            return;
        if (!CanEditTask)
        {
            ErrorMessage = "Task düzenleme izniniz yok.";
            // Resyncing on refusal puts the date pickers back to the task's stored dates.
            SyncDetailDraftsFromSelectedTask();
            return;
        }

        // Both fields are always non-null strings, so every date save triggers the full LoadAsync
        // in PatchTaskAsync. A cleared picker is sent as an empty string.
        await PatchSelectedTaskAsync(new UpdateTaskRequest
        {
            StartDate = DetailStartDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        ?? string.Empty,
            DueDate = DetailDueDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                      ?? string.Empty
        });
    }

    [RelayCommand]
    private async Task SaveDetailPrivacyAsync()
    {
        if (SelectedTask is null)
            return;
        if (!CanEditTask)
        {
            ErrorMessage = "Task düzenleme izniniz yok.";
            // Resyncing on refusal flips the privacy toggle back to the task's stored value.
            SyncDetailDraftsFromSelectedTask();
            return;
        }

        await PatchSelectedTaskAsync(new UpdateTaskRequest { IsPrivate = DetailIsPrivate });
    }

    private async Task PatchSelectedTaskAsync(UpdateTaskRequest request)
    {
        if (SelectedTask is null)
            return;
        await PatchTaskAsync(SelectedTask, request, rebuildBoard: true);
    }

    /// <summary>
    /// Sends the request, then applies the returned task to the card, its list metadata and the
    /// cached _allTasks row. Detail properties are refreshed only when the card is still the
    /// selected one. Date changes reload everything, and the board is rebuilt last when asked.
    /// </summary>
    private async Task PatchTaskAsync(
        TaskCardViewModel card,
        UpdateTaskRequest request,
        bool rebuildBoard = false)
    {
        IsSavingDetail = true;
        DetailSaveError = string.Empty;
        try
        {
            var updated = await _services.ApiClient.UpdateTaskAsync(card.Task.Id, request);
            ApplyTaskUpdate(card, updated);
            ApplyTaskListMeta(card);
            // The cached row is replaced by id, so the dependency picker and the files tab read
            // from _allTasks see the new values.
            var row = _allTasks.FirstOrDefault(t => t.Id == updated.Id);
            if (row is not null)
            {
                var index = _allTasks.IndexOf(row);
                _allTasks[index] = updated;
            }

            if (SelectedTask?.Task.Id == card.Task.Id)
            {
                OnPropertyChanged(nameof(SelectedAssigneeLabel));
                OnPropertyChanged(nameof(SelectedAssigneeBadge));
                OnPropertyChanged(nameof(SelectedIsUnassigned));
                SyncDetailDraftsFromSelectedTask();
            }

            // Any non-null date field, even an empty string, triggers a full reload before the
            // optional board rebuild.
            if (request.StartDate is not null || request.DueDate is not null)
                await LoadAsync();

            if (rebuildBoard)
                RebuildBoardColumns();
        }
        catch (Exception ex)
        {
            // The message goes both to the page error and to the detail pane. A resync first drops
            // the picker values that failed to save.
            ErrorMessage = ex.Message;
            if (SelectedTask?.Task.Id == card.Task.Id)
                SyncDetailDraftsFromSelectedTask();
            DetailSaveError = ex.Message;
        }
        finally
        {
            // Cleared on success and on failure. IsSavingDetail gates CanChangeDetailSelections
            // and SaveDetailSelectionAsync.
            IsSavingDetail = false;
        }
    }

    /// <summary>
    /// Reserves the smaller of 320 or 40% of the viewport, plus 12. A 1000 width gives 1000 - 320 -
    /// 12 = 668. A 500 width gives 500 - 200 - 12 = 288. A negative result is clamped to 0.
    /// </summary>
    public double TaskDetailMaximumWidth =>
        Math.Max(0, ViewportWidth - Math.Min(320, ViewportWidth * 0.4) - 12);

    /// <summary>
    /// Never exceeds the maximum: with a 288 maximum the minimum is 288, not 360.
    /// </summary>
    public double TaskDetailMinimumWidth =>
        Math.Min(360, TaskDetailMaximumWidth);

    public bool CanResizeTaskDetail =>
        IsWideLayout && ShowDetailPane;

    public void ResizeTaskDetail(double width)
    {
        // NaN and infinite widths from a drag are ignored rather than stored.
        if (!double.IsFinite(width))
            return;
        // Math.Clamp throws if the minimum is above the maximum. That cannot happen here because
        // the minimum is derived as at most the maximum.
        _preferredTaskDetailWidth = Math.Clamp(width, TaskDetailMinimumWidth, TaskDetailMaximumWidth);
        NotifyViewportDrivenLayout();
    }

    private void SyncDetailPickers()
    {
        var task = SelectedTask?.Task;
        // Search text and open state are reset only when the selected task changes. A resync after
        // saving the same task keeps the picker open with its search.
        if (_detailPickerTaskId != task?.Id)
        {
            DependencyPicker.Search = NotificationPicker.Search = string.Empty;
            DependencyPicker.IsOpen = NotificationPicker.IsOpen = false;
            _detailPickerTaskId = task?.Id;
        }

        // The task is left out of its own dependency options. Each picker's callback patches only
        // its own id list.
        DependencyPicker.Sync(
            _allTasks.Where(t => t.Id != task?.Id).Select(t => new SelectionOption(t.Id, t.Title)),
            task?.DependencyTaskIds ?? [],
            ids => SaveDetailSelectionAsync(new UpdateTaskRequest { DependencyTaskIds = ids }));
        NotificationPicker.Sync(
            ProjectMembers.Select(m => new SelectionOption(m.Id, m.DisplayName)),
            task?.NotificationRecipientIds ?? [],
            ids => SaveDetailSelectionAsync(new UpdateTaskRequest { NotificationRecipientIds = ids }));
    }

    private async Task SaveDetailSelectionAsync(UpdateTaskRequest request)
    {
        // A picker change made while another patch is in flight is dropped. A refusal here sets
        // only DetailSaveError, not the page error.
        if (SelectedTask is null || IsSavingDetail)
            return;
        if (!CanEditTask)
        {
            DetailSaveError = "Task düzenleme izniniz yok.";
            return;
        }

        await PatchSelectedTaskAsync(request);
    }

    public FileGalleryViewModel? AttachmentGallery { get; private set; }

    private void InitializeAttachmentGallery()
    {
        // Clicking an image or video opens the media viewer over every image and video in the
        // gallery, starting at the clicked file. Any other file goes to _openAsset when it is set.
        AttachmentGallery = new FileGalleryViewModel(_services, file =>
        {
            if (AssetDetailViewModel.IsImageFile(file) || AssetDetailViewModel.IsVideoFile(file))
            {
                MediaViewer.Open(
                    AttachmentGallery!.Items.Select(i => i.File)
                        .Where(f => AssetDetailViewModel.IsImageFile(f)
                                    || AssetDetailViewModel.IsVideoFile(f))
                        .ToList(),
                    file.Id);
                return;
            }
            _openAsset?.Invoke(file.Id);
        });
        // Every change to Attachments rebuilds the whole gallery file list from the attachment
        // rows.
        Attachments.CollectionChanged += (_, _) =>
            AttachmentGallery.SetFiles(Attachments.Select(c => new AppFile
            {
                Id = c.FileId,
                Name = c.Name,
                MimeType = c.MimeType,
                PreviewStatus = c.PreviewStatus,
                VideoStatus = c.VideoStatus
            }));
    }

    public bool HasTaskFiles => TaskFileItems.Count > 0;

    public bool HasChatFiles => ChatFileItems.Count > 0;

    /// <summary>
    /// Does nothing unless the files view is shown. Both lists are cleared and announced up front
    /// so stale items vanish while loading.
    /// </summary>
    private async Task LoadFilesAsync()
    {
        if (!IsFilesView)
            return;

        IsLoadingFiles = true;
        FilesErrorMessage = string.Empty;
        TaskFileItems.Clear();
        ChatFileItems.Clear();
        NotifyFileCollectionsChanged();

        try
        {
            // Attachments for all cached tasks are fetched concurrently. A task whose request
            // fails contributes an empty list instead of failing the whole load.
            var attachmentLists = await Task.WhenAll(
                _allTasks.Select(async t =>
                {
                    try
                    {
                        return await _services.ApiClient.ListTaskAttachmentsAsync(t.Id);
                    }
                    catch
                    {
                        return new List<TaskAttachment>();
                    }
                }).ToList());

            // Removes duplicates by FileId, keeping the first occurrence in _allTasks order.
            var seenAttachmentIds = new HashSet<string>(StringComparer.Ordinal);
            var orderedAttachments = new List<TaskAttachment>();
            foreach (var list in attachmentLists)
            {
                foreach (var attachment in list)
                {
                    if (seenAttachmentIds.Add(attachment.FileId))
                        orderedAttachments.Add(attachment);
                }
            }

            // A failed metadata lookup leaves meta null, and the item is still built from the
            // attachment alone.
            var taskItems = await Task.WhenAll(orderedAttachments.Select(async attachment =>
            {
                AppFile? meta = null;
                try
                {
                    meta = await _services.ApiClient.GetFileAsync(attachment.FileId);
                }
                catch
                {
                }

                return ProjectFileItemViewModel.FromTaskAttachment(attachment, meta);
            }));
            foreach (var item in taskItems)
                TaskFileItems.Add(item);

            // Chat-file errors are swallowed, so the chat list stays empty while the task files
            // already added remain. At most 100 chat files are requested, listed newest first.
            try
            {
                var channel = await _services.ApiClient.GetProjectChatChannelAsync(ProjectId);
                var chatFolder = await _services.ApiClient.GetChannelFilesFolderAsync(channel.Id);
                var chatFiles = await _services.ApiClient.ListFilesAsync(chatFolder.FolderId, limit: 100);
                foreach (var file in chatFiles.OrderByDescending(f => f.CreatedAt))
                    ChatFileItems.Add(ProjectFileItemViewModel.FromChatFile(file));
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            // Reached only by errors the inner handlers do not absorb.
            FilesErrorMessage = ex.Message;
        }
        finally
        {
            IsLoadingFiles = false;
            NotifyFileCollectionsChanged();

            // Built in finally, so the files-tab media is refreshed even after a failure, with
            // chat files placed before task files.
            var galleryFiles = new List<AppFile>();
            foreach (var item in ChatFileItems)
            {
                galleryFiles.Add(new AppFile
                {
                    Id = item.FileId,
                    Name = item.Name,
                    MimeType = item.MimeType
                });
            }

            foreach (var item in TaskFileItems)
            {
                galleryFiles.Add(new AppFile
                {
                    Id = item.FileId,
                    Name = item.Name,
                    MimeType = item.MimeType
                });
            }

            RebuildFilesTabMedia(galleryFiles);
        }
    }

    private void NotifyFileCollectionsChanged()
    {
        OnPropertyChanged(nameof(HasTaskFiles));
        OnPropertyChanged(nameof(HasChatFiles));
    }

    [RelayCommand]
    private void OpenProjectFile(ProjectFileItemViewModel? item)
    {
        if (item is null)
            return;
        // _openAsset is used when set; otherwise only a status hint is shown.
        if (_openAsset is not null)
        {
            _openAsset(item.FileId);
            return;
        }

        SetStatusHint($"Open asset unavailable for {item.Name}");
    }

    [RelayCommand]
    private async Task OpenTaskFromFileAsync(ProjectFileItemViewModel? item)
    {
        if (item is null || string.IsNullOrWhiteSpace(item.TaskId))
            return;
        // Searches only cards currently in Columns, so a task missing from the board is not
        // selected and nothing happens.
        var card = Columns
            .SelectMany(c => c.Tasks)
            .FirstOrDefault(t => t.Task.Id == item.TaskId);
        if (card is not null)
            await SelectTaskAsync(card);
    }

    [RelayCommand]
    private void ViewAllTaskFiles()
    {
        if (TaskFileItems.Count == 0)
        {
            SetStatusHint("No task files yet.");
            return;
        }

        // Opens the first task file, in attachment order.
        OpenProjectFile(TaskFileItems[0]);
    }

    /// <summary>Liste görünümü: bölüm veya durak gruplaması.</summary>
    public IEnumerable<SectionTaskGroupViewModel> ListGroups =>
        GroupListByStop ? StopGroups : SectionGroups;

    public bool CanGroupListByStop => HasFeature("project.stops");

    /// <summary>
    /// New tasks can be created inside a list group only when grouping by section.
    /// </summary>
    public bool CanCreateInListGroup => CanCreateTask && !GroupListByStop;

    private async Task LoadListStopsAsync()
    {
        // _loadingListStops stops a second load from starting while one is awaited, and the call
        // is skipped without the stops feature.
        if (_loadingListStops || !CanGroupListByStop)
            return;

        _loadingListStops = true;
        try
        {
            _listStops = await _services.ApiClient.ListProjectStopsAsync(ProjectId);
            RebuildStopGroups();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Reset in finally so that a failed load can be retried.
            _loadingListStops = false;
        }
    }
}
