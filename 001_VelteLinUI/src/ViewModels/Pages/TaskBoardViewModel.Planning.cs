/*
 * Handles the revision side of the task board and part of project settings. It uploads revision
 * videos with progress reporting and lets the user activate, lock or remove them. It creates frame
 * revision tasks from a captured player frame, or bulk channel revisions from pasted text that
 * contains timecodes. It also toggles tasks between done and the initial column, and loads project
 * members and roles for the settings and files views. Most actions set a busy flag, call the API
 * client and then reload through LoadRevisionAsync or LoadAsync, so local state is rebuilt from
 * the server. Failures are shown in an error-message property rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class TaskBoardViewModel
{
    /// <summary>
    /// The validate callback runs first on the local path. Any exception from validation, the
    /// upload or the add call ends up in RevisionErrorMessage, and the finally block resets every
    /// upload indicator whether the upload succeeded or not.
    /// </summary>
    private async Task UploadRevisionVideoFileAsync(PickedFile file, Func<string, Task> validate)
    {
        IsRevisionUploading = true;
        RevisionUploadProgress = 0;
        RevisionUploadFileName = file.Name;
        RevisionUploadStatus = "Video kontrol ediliyor…";
        IsRevisionUploadIndeterminate = true;
        // Generation token for this upload. The finally block bumps the field again, so a progress
        // report that arrives late (for example captured generation 5 while the field is now 6) is
        // dropped instead of repainting a finished upload.
        var generation = ++_revisionUploadGeneration;
        // Cleared once the transfer ends, so late transfer reports cannot overwrite the completion
        // and attach status text set afterwards.
        var reportingTransfer = true;
        try
        {
            await validate(file.LocalPath);
            RevisionUploadStatus = "Yükleme hazırlanıyor…";
            var rev = await _services.ApiClient.GetProjectRevisionsFolderAsync(ProjectId);
            var totalBytes = new FileInfo(file.LocalPath).Length;
            var upProgress = new Progress<double>(value =>
            {
                if (!IsRevisionUploading || generation != _revisionUploadGeneration || !reportingTransfer)
                    return;
                // NaN and infinite reports are skipped so they never reach the percentage and byte
                // formatting.
                if (!double.IsFinite(value))
                    return;

                // Example: value 0.456 with totalBytes 10,000,000 shows %45 and about 4,560,000
                // bytes of the total. At 1 the bar turns indeterminate because the server is still
                // verifying the file.
                RevisionUploadProgress = Math.Clamp(value, 0, 1);
                IsRevisionUploadIndeterminate = RevisionUploadProgress >= 1;
                RevisionUploadStatus = RevisionUploadProgress >= 1
                    ? "Yükleme %100 · Sunucu dosyayı doğruluyor…"
                    : $"Video yükleniyor · %{Math.Floor(RevisionUploadProgress * 100):0} · {SharedFileTypeHelper.FormatSize((long)(totalBytes * RevisionUploadProgress))} / {SharedFileTypeHelper.FormatSize(totalBytes)}";
            });
            var uploaded = await _services.UploadWithNamingAsync(file.LocalPath, rev.FolderId, upProgress);
            // Transfer is finished; any further progress callbacks are ignored from here on.
            reportingTransfer = false;

            RevisionUploadProgress = 1;
            IsRevisionUploadIndeterminate = true;
            RevisionUploadStatus = "Yükleme tamamlandı · Revizyona ekleniyor…";

            var addResult = await _services.ApiClient.AddProjectRevisionVideoAsync(ProjectId, uploaded.Id);
            // The active video id is what CreateFrameRevisionTaskAsync and
            // CreateBulkChannelRevisionsAsync attach new tasks to; both refuse to run without it.
            _activeRevisionVideoFileId = addResult.FileId;
            await LoadRevisionAsync();
        }
        catch (Exception ex)
        {
            RevisionErrorMessage = ex.Message;
        }
        finally
        {
            reportingTransfer = false;
            // Invalidates the captured generation so queued progress callbacks become no-ops.
            _revisionUploadGeneration++;
            IsRevisionUploading = false;
            RevisionUploadProgress = 0;
            RevisionUploadStatus = string.Empty;
            RevisionUploadFileName = string.Empty;
            IsRevisionUploadIndeterminate = false;
        }
    }

    [RelayCommand]
    private async Task ActivateRevisionVideoAsync(RevisionVideoChipViewModel? chip)
    {
        // Chips that cannot be activated are ignored silently, without an error message.
        if (chip is null || !chip.CanActivate)
            return;
        IsRevisionSaving = true;
        RevisionErrorMessage = string.Empty;
        try
        {
            var activated = await _services.ApiClient.ActivateProjectRevisionVideoAsync(ProjectId, chip.Id);
            _activeRevisionVideoFileId = activated.FileId;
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

    [RelayCommand]
    private async Task ToggleRevisionVideoLockAsync(RevisionVideoChipViewModel? chip)
    {
        if (chip is null)
            return;
        IsRevisionSaving = true;
        RevisionErrorMessage = string.Empty;
        try
        {
            var result = await _services.ApiClient.SetProjectRevisionVideoLockAsync(
                ProjectId, chip.Id, !chip.IsLocked);
            // Takes the lock state from the server response, not from the requested value.
            chip.IsLocked = result.IsLocked;
            // Re-raised so that whether the latest video can be removed is re-evaluated after a
            // lock change.
            OnPropertyChanged(nameof(CanRemoveLatestRevisionVideo));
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

    [RelayCommand]
    private async Task RemoveLatestRevisionVideoAsync()
    {
        if (!CanRemoveLatestRevisionVideo)
        {
            RevisionErrorMessage = "Yalnızca son (kilitsiz) revizyon videosu kaldırılabilir.";
            return;
        }

        // Only the last entry of RevisionVideos is deleted; earlier videos are never removed by
        // this command.
        var last = RevisionVideos[^1];
        IsRevisionSaving = true;
        RevisionErrorMessage = string.Empty;
        try
        {
            await _services.ApiClient.DeleteProjectRevisionVideoAsync(ProjectId, last.Id);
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

    [RelayCommand]
    private async Task CreateFrameRevisionTaskAsync()
    {
        if (string.IsNullOrWhiteSpace(_activeRevisionVideoFileId))
        {
            RevisionErrorMessage = "Önce bir revizyon videosu yükleyin.";
            return;
        }

        if (string.IsNullOrWhiteSpace(RevisionTaskTitle))
        {
            RevisionErrorMessage = "Revizyon başlığı zorunlu.";
            return;
        }

        // If a player is attached but its position is 0, the timecode falls back to 0 seconds
        // instead of failing.
        if (!TryParseTimecode(RevisionTaskTimecode, out var seconds))
        {
            // Manual timecode empty/invalid → sync from the active player
            // position.
            if (RevisionPlayerSeconds > 0 || RevisionMediaPlayer is not null)
                seconds = Math.Max(0, RevisionPlayerSeconds);
            else
            {
                RevisionErrorMessage = "Geçersiz timecode (örn. 01:23:456 veya 1:23).";
                return;
            }
        }

        IsRevisionTaskSaving = true;
        RevisionErrorMessage = string.Empty;
        try
        {
            // The frame snapshot is uploaded before the task is created, so a capture or upload
            // failure aborts without creating a task.
            var frameFileId = await UploadRevisionFrameImageAsync();
            var created = await _services.ApiClient.CreateVideoFrameRevisionTaskAsync(
                _activeRevisionVideoFileId,
                new CreateVideoFrameRevisionRequest
                {
                    Title = RevisionTaskTitle.Trim(),
                    FrameFileId = frameFileId,
                    TimecodeSeconds = seconds,
                    SectionId = SelectedRevisionSection?.Id,
                    Content = string.IsNullOrWhiteSpace(RevisionTaskContent) ? null : RevisionTaskContent.Trim(),
                    AssigneeId = SelectedRevisionAssignee?.Id,
                    RevisionKind = "frame"
                });

            RevisionTaskTitle = string.Empty;
            RevisionTaskContent = string.Empty;
            await LoadAsync();
            await LoadRevisionAsync();
            // Shows at most the first 8 characters of the new task id; for example, an id "abc" is
            // shown whole as abc….
            StatusMessage = $"Frame revizyon eklendi ({created.TaskId[..Math.Min(8, created.TaskId.Length)]}…).";
        }
        catch (Exception ex)
        {
            RevisionErrorMessage = ex.Message;
        }
        finally
        {
            IsRevisionTaskSaving = false;
        }
    }

    [RelayCommand]
    private async Task CreateBulkChannelRevisionsAsync()
    {
        if (string.IsNullOrWhiteSpace(_activeRevisionVideoFileId))
        {
            RevisionErrorMessage = "Önce bir revizyon videosu yükleyin.";
            return;
        }

        // Produces one item for each timecode found, not one for each line.
        var items = ParseBulkRevisionItems(BulkRevisionInput);
        if (items.Count == 0)
        {
            RevisionErrorMessage = "Metinde geçerli timecode bulunamadı.";
            return;
        }

        IsBulkRevisionProcessing = true;
        RevisionErrorMessage = string.Empty;
        BulkRevisionStatus = $"0 / {items.Count}";
        var ok = 0;
        var fail = 0;
        try
        {
            // A single placeholder image is uploaded once and shared by every task created in this
            // batch.
            var frameFileId = await UploadPlaceholderFrameAsync();
            foreach (var (seconds, displayTc, content) in items)
            {
                // Each item is created independently, so one failure is counted and the loop goes
                // on. Example: 5 items with 1 failure ends with Başarılı: 4 · Hatalı: 1.
                try
                {
                    await _services.ApiClient.CreateVideoFrameRevisionTaskAsync(
                        _activeRevisionVideoFileId,
                        new CreateVideoFrameRevisionRequest
                        {
                            Title = $"Revizyon {displayTc}",
                            FrameFileId = frameFileId,
                            TimecodeSeconds = seconds,
                            SectionId = SelectedRevisionSection?.Id,
                            Content = content,
                            AssigneeId = SelectedRevisionAssignee?.Id,
                            RevisionKind = "channel"
                        });
                    ok++;
                }
                catch
                {
                    fail++;
                }

                BulkRevisionStatus = $"{ok + fail} / {items.Count}";
            }

            // The input is cleared even when some items failed.
            BulkRevisionInput = string.Empty;
            await LoadAsync();
            await LoadRevisionAsync();
            BulkRevisionStatus = $"Başarılı: {ok} · Hatalı: {fail}";
        }
        catch (Exception ex)
        {
            RevisionErrorMessage = ex.Message;
        }
        finally
        {
            IsBulkRevisionProcessing = false;
        }
    }

    /// <summary>
    /// The folder is resolved as the cached project folder, then the project's own FolderId, then
    /// the revisions folder. The captured snapshot file is always deleted afterwards, even if the
    /// upload fails.
    /// </summary>
    private async Task<string> UploadRevisionFrameImageAsync()
    {
        var snapshotPath = await CaptureRevisionFrameSnapshotAsync();

        try
        {
            var folderId = _projectFolderId
                           ?? (await _services.ApiClient.GetProjectAsync(ProjectId)).FolderId
                           ?? (await _services.ApiClient.GetProjectRevisionsFolderAsync(ProjectId)).FolderId;
            var uploaded = await _services.UploadWithNamingAsync(snapshotPath, folderId);
            return uploaded.Id;
        }
        finally
        {
            try
            {
                // Delete errors are swallowed so that cleanup never hides the upload result or its
                // exception.
                File.Delete(snapshotPath);
            }
            catch
            {
                // ignore
            }
        }
    }

    private Task<string> CaptureRevisionFrameSnapshotAsync()
        => RevisionPlayback.CaptureFrameAsync();

    /// <summary>
    /// Example: 83.4567 s rounds to 83457 ms, giving 01:23:457. Minutes do not wrap into hours, so
    /// 3725 s gives 62:05:000. Negative input is clamped to 00:00:000.
    /// </summary>
    private static string FormatRevisionTimecode(double seconds)
    {
        var ms = (long)Math.Round(Math.Max(0, seconds) * 1000);
        var min = ms / 60_000;
        var sec = (ms / 1000) % 60;
        var milli = ms % 1000;
        return $"{min:D2}:{sec:D2}:{milli:D3}";
    }

    private async Task<string> UploadPlaceholderFrameAsync()
    {
        var folderId = _projectFolderId
                       ?? (await _services.ApiClient.GetProjectAsync(ProjectId)).FolderId
                       ?? (await _services.ApiClient.GetProjectRevisionsFolderAsync(ProjectId)).FolderId;
        // A GUID in the name keeps concurrent temp files from colliding.
        var temp = Path.Combine(Path.GetTempPath(), $"veltelin-rev-frame-{Guid.NewGuid():N}.png");
        await File.WriteAllBytesAsync(temp, PlaceholderPng);
        try
        {
            var uploaded = await _services.UploadWithNamingAsync(temp, folderId);
            return uploaded.Id;
        }
        finally
        {
            try
            {
                File.Delete(temp);
            }
            catch
            {
                // ignore
            }
        }
    }

    [RelayCommand]
    private async Task OpenRevisionTaskAsync(RevisionTaskItemViewModel? item)
    {
        if (item is null)
            return;

        // Uses the board's existing card when the task is in a column. Otherwise it wraps the task
        // in a new card so that tasks hidden from the board can still be opened.
        var card = Columns.SelectMany(c => c.Tasks).FirstOrDefault(t => t.Task.Id == item.TaskId)
                   ?? new TaskCardViewModel(item.Task, null, null);
        await SelectTaskAsync(card);
        NotifySelectedTaskDoneState();
    }

    [RelayCommand]
    private void OpenRevisionTaskPreview(RevisionTaskItemViewModel? item)
    {
        if (item is null)
            return;

        // Highlights only the clicked row.
        foreach (var row in RevisionTasks)
            row.IsSelected = row.TaskId == item.TaskId;

        var focusId = item.PreviewFileId;
        if (string.IsNullOrWhiteSpace(focusId))
        {
            // With no preview file, the row opens the task detail instead. The call is not
            // awaited.
            _ = OpenRevisionTaskAsync(item);
            return;
        }

        // Gallery source in order of preference: the revision gallery, then the item's image
        // files, then all of its media files. If none of these has files, the task detail opens.
        var files = _revisionGalleryFiles.Count > 0
            ? _revisionGalleryFiles
            : item.MediaFiles.Where(AssetDetailViewModel.IsImageFile).ToList();

        if (files.Count == 0)
            files = item.MediaFiles.ToList();
        if (files.Count == 0)
        {
            _ = OpenRevisionTaskAsync(item);
            return;
        }

        MediaViewer.Open(files, focusId);
    }

    [RelayCommand]
    private async Task ToggleRevisionDoneAsync(RevisionTaskItemViewModel? item)
    {
        if (item is null)
            return;

        // The done column is the first column flagged as done, or "done" if none is flagged. A
        // done item goes back to InitialColumnId; any other item goes to the done column.
        var doneCol = Columns.FirstOrDefault(c => c.IsDoneColumn)?.Column.ColumnId ?? "done";
        var targetStatus = item.IsDone ? InitialColumnId : doneCol;
        RevisionErrorMessage = string.Empty;

        var depWarn = DependencyBlockReason(item.Task);
        // Dependencies are checked only when a task moves away from the initial column, so
        // reopening is never blocked by them. The hierarchy check below applies in both
        // directions.
        if (targetStatus != InitialColumnId && !string.IsNullOrEmpty(depWarn))
        {
            RevisionErrorMessage = depWarn;
            return;
        }

        var hierarchyWarn = HierarchyBlockReason(item.Task, targetStatus);
        if (!string.IsNullOrEmpty(hierarchyWarn))
        {
            RevisionErrorMessage = hierarchyWarn;
            return;
        }

        try
        {
            var updated = await _services.ApiClient.UpdateTaskAsync(item.TaskId, new UpdateTaskRequest { Status = targetStatus });
            // The server's result is mirrored into the row, the backing _allTasks entry and the
            // board card, so all three views agree.
            item.ApplyStatus(updated, Columns);

            var source = _allTasks.FirstOrDefault(t => t.Id == updated.Id);
            if (source is not null)
                source.Status = updated.Status;

            var card = Columns.SelectMany(c => c.Tasks).FirstOrDefault(t => t.Task.Id == updated.Id);
            if (card is not null)
                ApplyTaskUpdate(card, updated);
            else if (SelectedTask?.Task.Id == updated.Id)
            {
                ApplyTaskUpdate(SelectedTask, updated);
                SyncDetailDraftsFromSelectedTask();
            }

            NotifySelectedTaskDoneState();
            OnPropertyChanged(nameof(RevisionCompletionLabel));
            OnPropertyChanged(nameof(RevisionCompletionPercent));
        }
        catch (Exception ex)
        {
            RevisionErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ToggleSelectedTaskDoneAsync()
    {
        if (SelectedTask is null)
            return;

        // Prefer the inline revision list row so completion mirrors the list.
        var revisionRow = _filteredRevisionTasks.FirstOrDefault(t => t.TaskId == SelectedTask.Task.Id)
                          ?? RevisionTasks.FirstOrDefault(t => t.TaskId == SelectedTask.Task.Id);
        // Revision tasks go through ToggleRevisionDoneAsync so its dependency and hierarchy checks
        // apply.
        if (revisionRow is not null)
        {
            await ToggleRevisionDoneAsync(revisionRow);
            return;
        }

        var doneCol = Columns.FirstOrDefault(c => c.IsDoneColumn)?.Column.ColumnId ?? "done";
        // The status comparison ignores case. Revision rows instead decide by item.IsDone.
        var selectedDone = string.Equals(SelectedTask.Status, doneCol, StringComparison.OrdinalIgnoreCase);
        var targetColumn = selectedDone
            ? InitialColumnId
            : doneCol;

        await MoveTaskToColumnAsync(SelectedTask, targetColumn);
        NotifySelectedTaskDoneState();
    }

    /// <summary>
    /// Uses the same done-column rule as the toggle commands: the first done-flagged column, with
    /// "done" as the fallback.
    /// </summary>
    public bool SelectedTaskIsDone
    {
        get
        {
            if (SelectedTask is null) return false;
            var doneCol = Columns.FirstOrDefault(c => c.IsDoneColumn)?.Column.ColumnId ?? "done";
            return string.Equals(SelectedTask.Status, doneCol, StringComparison.OrdinalIgnoreCase);
        }
    }

    public string SelectedTaskDoneLabel => SelectedTaskIsDone ? "Done" : "Done yap";

    /// <summary>
    /// These computed properties do not raise change events themselves, so this must be called
    /// after anything changes the selected task's status.
    /// </summary>
    private void NotifySelectedTaskDoneState()
    {
        OnPropertyChanged(nameof(SelectedTaskIsDone));
        OnPropertyChanged(nameof(SelectedTaskDoneLabel));
    }


    /// <summary>
    /// Input is split on CR and LF, with entries trimmed and empty lines dropped. Every regex match
    /// that parses becomes an item whose content is the whole line, so two timecodes on one line
    /// give two items with the same content.
    /// </summary>
    private static List<(double Seconds, string DisplayTc, string Content)> ParseBulkRevisionItems(string input)
    {
        var list = new List<(double, string, string)>();
        var lines = input.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var line in lines)
        {
            var matches = BulkTimecodeRegex.Matches(line);
            foreach (System.Text.RegularExpressions.Match m in matches)
            {
                if (!TryParseTimecode(m.Value, out var seconds))
                    continue;

                // A 4-character match gets a leading zero for display; for example, 1:23 becomes
                // 01:23.
                var display = m.Value.Length == 4 ? "0" + m.Value : m.Value;
                list.Add((seconds, display, line));
            }
        }

        return list;
    }

    /// <summary>
    /// Accepted formats: plain seconds (83.5); m:s (1:23 gives 83); mm:ss:mmm with exactly three
    /// millisecond digits (01:23:456 gives 83.456); h:m:s (01:23:45 gives 5025, because its last
    /// part has two digits); and h:m:s:frames at 25 fps (0:00:10:12 gives 10.48).
    /// </summary>
    private static bool TryParseTimecode(string? raw, out double seconds)
    {
        seconds = 0;
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var trimmed = raw.Trim();
        var parts = trimmed.Split(':');
        try
        {
            if (parts.Length == 1 && double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var s))
            {
                // Negative results are clamped to 0 in every branch except the millisecond one.
                seconds = Math.Max(0, s);
                return true;
            }

            if (parts.Length == 2 && int.TryParse(parts[0], out var m) &&
                double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var sec))
            {
                seconds = Math.Max(0, m * 60 + sec);
                return true;
            }

            if (parts.Length == 3 &&
                int.TryParse(parts[0], out var tm) &&
                int.TryParse(parts[1], out var ts) &&
                int.TryParse(parts[2], out var ms) &&
                parts[2].Length == 3)
            {
                // Out-of-range parts are rejected here outright, without falling through to the
                // h:m:s branch.
                if (tm < 0 || ts < 0 || ts >= 60 || ms < 0 || ms >= 1000)
                    return false;
                seconds = tm * 60d + ts + ms / 1000d;
                return true;
            }

            if (parts.Length == 3 &&
                int.TryParse(parts[0], out var h) &&
                int.TryParse(parts[1], out var mi) &&
                double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var s2))
            {
                seconds = Math.Max(0, h * 3600 + mi * 60 + s2);
                return true;
            }

            if (parts.Length == 4 &&
                int.TryParse(parts[0], out var h2) &&
                int.TryParse(parts[1], out var m2) &&
                int.TryParse(parts[2], out var s3) &&
                int.TryParse(parts[3], out var f))
            {
                seconds = Math.Max(0, h2 * 3600 + m2 * 60 + s3 + f / 25d);
                return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// The user needs the Admin role or project ownership, and also the files:folder:delete
    /// permission. Both checks are ordinal and case-sensitive, and no signed-in user means false.
    /// </summary>
    public bool CanDeleteProject
    {
        get
        {
            var user = _services.AuthService.CurrentUser;
            if (user is null)
                return false;

            var isAdmin = user.Roles.Contains("Admin", StringComparer.Ordinal);
            var isOwner = string.Equals(_projectOwnerId, user.Id, StringComparison.Ordinal);
            return (isAdmin || isOwner)
                   && user.Permissions.Contains("files:folder:delete", StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Runs only in the settings or files view. The project is fetched first so its owner id can
    /// flag members. Members and allowed roles are filled before the available lists, which exclude
    /// them.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        if (!IsSettingsView && !IsFilesView)
            return;

        IsLoadingSettings = true;
        SettingsErrorMessage = string.Empty;
        try
        {
            var project = await _services.ApiClient.GetProjectAsync(ProjectId);
            ApplyProjectGeneralSettings(project);

            // The collection is emptied before the fetch, so it stays empty if the request fails.
            ProjectMembers.Clear();
            var members = await _services.ApiClient.ListProjectMembersAsync(ProjectId);
            foreach (var member in members.OrderBy(m => m.DisplayName))
            {
                member.IsOwner = !string.IsNullOrWhiteSpace(project.OwnerId)
                                 && string.Equals(member.Id, project.OwnerId, StringComparison.Ordinal);
                ProjectMembers.Add(member);
            }

            ProjectAllowedRoles.Clear();
            var roles = await _services.ApiClient.ListProjectAllowedRolesAsync(ProjectId);
            foreach (var role in roles.OrderBy(r => r.Name))
                ProjectAllowedRoles.Add(role);

            await RefreshAvailableUsersAsync();
            await RefreshAvailableRolesAsync();
        }
        catch (Exception ex)
        {
            SettingsErrorMessage = ex.Message;
        }
        finally
        {
            IsLoadingSettings = false;
        }
    }

    private void ApplyProjectGeneralSettings(Project project)
    {
        SettingsProjectName = project.Name;
        SettingsDescription = project.Description ?? string.Empty;
        // Season and episode numbers are shown as at least 1.
        SettingsSeasonNumber = Math.Max(1, project.SeasonNumber);
        SettingsEpisodeNumber = Math.Max(1, project.EpisodeNumber);
        SettingsIsPrivate = project.IsPrivate;
        SettingsIsCompleted = project.IsCompleted;
        SettingsIsPassive = project.IsPassive;
        // Completed takes precedence over passive when both flags are set.
        SettingsStatus = project.IsCompleted ? "Complete" : project.IsPassive ? "Passive" : "Active";
        SettingsRoleBasedTaskVisibility = project.RoleBasedTaskVisibility;
        SettingsStartDate = TryParseProjectDate(project.StartDate);
        SettingsEndDate = TryParseProjectDate(project.EndDate);
        SettingsOwnerName = string.IsNullOrWhiteSpace(project.OwnerName) ? "Owner" : project.OwnerName;
        ProjectName = project.Name;
        // The owner id feeds CanDeleteProject, so its change event is raised right after.
        _projectOwnerId = project.OwnerId;
        OnPropertyChanged(nameof(CanDeleteProject));
    }

    private async Task RefreshAvailableUsersAsync()
    {
        AvailableUsersToAdd.Clear();
        // Only active users of the active department who are not already members are offered. The
        // first one is preselected, or null when the list is empty.
        var users = await _services.ApiClient.ListUsersAsync(_services.DepartmentContext.ActiveDepartmentId);
        var memberIds = ProjectMembers.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var user in users
                     .Where(u => u.IsActive && !memberIds.Contains(u.Id))
                     .OrderBy(u => u.DisplayName))
        {
            AvailableUsersToAdd.Add(user);
        }

        SelectedUserToAdd = AvailableUsersToAdd.FirstOrDefault();
    }

    private async Task RefreshAvailableRolesAsync()
    {
        AvailableRolesToAdd.Clear();
        var roles = await _services.ApiClient.ListRolesAsync(_services.DepartmentContext.ActiveDepartmentId);
        var allowedIds = ProjectAllowedRoles.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var role in roles
                     .Where(r => !allowedIds.Contains(r.Id))
                     .OrderBy(r => r.Name))
        {
            AvailableRolesToAdd.Add(role);
        }

        SelectedRoleToAdd = AvailableRolesToAdd.FirstOrDefault();
    }

    [RelayCommand]
    private void BeginDeleteProject()
    {
        if (!CanDeleteProject || IsDeletingProject)
            return;

        DeleteProjectErrorMessage = string.Empty;
        // File deletion is preselected each time the confirmation opens.
        DeleteProjectFiles = true;
        ShowDeleteProjectConfirm = true;
    }

    [RelayCommand]
    private void CancelDeleteProject()
    {
        // The dialog cannot be dismissed while a deletion is in progress.
        if (IsDeletingProject)
            return;

        ShowDeleteProjectConfirm = false;
        DeleteProjectErrorMessage = string.Empty;
    }
}
