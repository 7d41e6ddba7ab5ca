/*
 * Runs the admin page's commands for error logs, cleanup and S3 backup settings, trash, daily
 * report export, contact messages, the worker detail panel, and scoring. Most async commands
 * return early while IsBusy is set and run their work inside RunBusyAsync. That work builds a
 * request from bound properties, sends it through _services.ApiClient, reloads the affected list
 * through a Load*Async method, and then sets StatusMessage. Scoring data loads per tab: ScoringTab
 * drives the three Show*Tab flags, and LoadScoringTabAsync uses them to choose one loader.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class AdminViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task ClearErrorLogsAsync()
    {
        if (IsBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // Any casing of "all" becomes lowercase "all"; any other filter is sent trimmed. For
            // example, "ALL" is sent as "all" and " auth " as "auth". The same value appears in
            // the status text.
            var category = string.Equals(ErrorLogCategoryFilter, "all", StringComparison.OrdinalIgnoreCase)
                ? "all"
                : ErrorLogCategoryFilter.Trim();
            var result = await _services.ApiClient.ClearAdminErrorLogsAsync(category);
            // Paging and the selected log are reset before the reload, because the selected entry
            // may have been one of the deleted logs.
            ErrorLogPage = 1;
            SelectedErrorLog = null;
            ErrorLogDetail = string.Empty;
            await LoadErrorLogsAsync();
            StatusMessage = $"Cleared {result.Deleted} {category} log(s).";
        });
    }

    [RelayCommand]
    private async Task SearchErrorLogsAsync()
    {
        if (IsBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // A new search always starts from the first page, so a filter applied while on a later
            // page does not land past the last page of results.
            ErrorLogPage = 1;
            await LoadErrorLogsAsync();
            StatusMessage = ErrorLogPageLabel;
        });
    }

    [RelayCommand]
    private async Task SaveCleanupSettingsAsync()
    {
        if (IsBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // Only the cleanup-related fields are set on the request; other settings properties
            // stay at their defaults in this object.
            await _services.ApiClient.UpdateAdminSettingsAsync(new AdminSettingsUpdateRequest
            {
                CleanupVersionRetentionEnabled = CleanupVersionRetentionEnabled,
                CleanupVersionRetentionCount = CleanupVersionRetentionCount,
                CleanupUnusedFilesEnabled = CleanupUnusedFilesEnabled,
                CleanupUnusedFilesDays = CleanupUnusedFilesDays,
                CleanupUnusedFilesMinSizeMb = CleanupUnusedFilesMinSizeMb,
                TrashRetentionDays = TrashRetentionDays
            });
            StatusMessage = "Cleanup settings saved.";
        });
    }

    [RelayCommand]
    private async Task SaveS3ConfigAsync()
    {
        if (IsBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // Bucket, prefix and region are sent trimmed. A blank endpoint, key id or secret is
            // sent as null. The secret is sent untrimmed when present.
            await _services.ApiClient.UpdateS3BackupConfigAsync(new S3BackupConfigUpdate
            {
                Bucket = S3Bucket.Trim(),
                Prefix = S3Prefix.Trim(),
                Region = S3Region.Trim(),
                EndpointUrl = string.IsNullOrWhiteSpace(S3EndpointUrl) ? null : S3EndpointUrl.Trim(),
                AccessKeyId = string.IsNullOrWhiteSpace(S3AccessKeyId) ? null : S3AccessKeyId.Trim(),
                SecretAccessKey = string.IsNullOrWhiteSpace(S3SecretAccessKey) ? null : S3SecretAccessKey,
                ScheduleEnabled = S3ScheduleEnabled,
                ScheduleIntervalHours = S3ScheduleIntervalHours
            });
            // The secret is cleared only after the update call returns, so it is not kept in the
            // view model, and a later save with the field left blank sends null.
            S3SecretAccessKey = string.Empty;
            await LoadWorkersAsync();
            StatusMessage = "S3 backup config saved.";
        });
    }

    [RelayCommand]
    private async Task TestS3ConnectionAsync()
    {
        if (IsBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // If the test call throws, execution leaves the lambda before the success message is
            // set.
            await _services.ApiClient.TestS3BackupConnectionAsync();
            StatusMessage = "S3 connection OK.";
        });
    }

    [RelayCommand]
    private async Task RunS3BackupAsync()
    {
        if (IsBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            await _services.ApiClient.RunS3BackupAsync();
            await LoadWorkersAsync();
            StatusMessage = "S3 backup started.";
        });
    }

    [RelayCommand]
    private async Task DeleteS3BackupAsync(S3BackupItem? item)
    {
        // A null backup item from the command parameter is ignored, the same as a call made while
        // busy.
        if (item is null || IsBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            await _services.ApiClient.DeleteS3BackupAsync(item.BackupId);
            await LoadWorkersAsync();
            StatusMessage = "Backup deleted.";
        });
    }

    [RelayCommand]
    private async Task SearchTrashAsync()
    {
        // LoadTrashAsync is passed directly as the delegate; no status message is set.
        await RunBusyAsync(LoadTrashAsync);
    }

    [RelayCommand]
    private async Task RestoreTrashAsync()
    {
        if (SelectedTrashItem is null || IsBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // IsFile chooses between the file and folder endpoints; the same split is used for
            // permanent delete below.
            if (SelectedTrashItem.IsFile)
            {
                await _services.ApiClient.RestoreTrashFileAsync(SelectedTrashItem.Id);
            }
            else
            {
                await _services.ApiClient.RestoreTrashFolderAsync(SelectedTrashItem.Id);
            }

            await LoadTrashAsync();
            StatusMessage = "Restored.";
        });
    }

    [RelayCommand]
    private async Task DeleteTrashPermanentAsync()
    {
        if (SelectedTrashItem is null || IsBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            if (SelectedTrashItem.IsFile)
            {
                await _services.ApiClient.DeleteTrashFileAsync(SelectedTrashItem.Id);
            }
            else
            {
                await _services.ApiClient.DeleteTrashFolderAsync(SelectedTrashItem.Id);
            }

            await LoadTrashAsync();
            StatusMessage = "Permanently deleted.";
        });
    }

    [RelayCommand]
    private async Task PurgeExpiredTrashAsync()
    {
        if (IsBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            await _services.ApiClient.PurgeExpiredTrashAsync();
            await LoadTrashAsync();
            StatusMessage = "Expired trash purged.";
        });
    }

    [RelayCommand]
    private async Task ClearTrashTabAsync()
    {
        if (IsBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // TrashTab is passed to the API as it stands and reused in the status text.
            await _services.ApiClient.ClearTrashAsync(TrashTab);
            await LoadTrashAsync();
            StatusMessage = $"Cleared {TrashTab} trash.";
        });
    }

    [RelayCommand]
    private async Task LoadReportDateAsync()
    {
        await RunBusyAsync(LoadReportsAsync);
    }

    [RelayCommand]
    private async Task DownloadDailyReportZipAsync()
    {
        // Requires a loaded report and CanDownloadDailyReportZip. IsDailyReportDownloading is
        // managed by hand here instead of through RunBusyAsync, so a second click during the save
        // does nothing.
        if (_loadedDailyReport is null || !CanDownloadDailyReportZip || IsDailyReportDownloading)
        {
            return;
        }

        IsDailyReportDownloading = true;
        try
        {
            // The ZIP bytes are built in memory before the picker opens, so they exist even if the
            // save is cancelled.
            var bytes = DailyReportMarkdownHelper.BuildDailyReportZip(_loadedDailyReport);
            var file = await _services.FilePicker.SaveFileAsync(new FileSavePickRequest
            {
                Title = "Save daily report ZIP",
                SuggestedFileName = DailyReportMarkdownHelper.DailyReportZipFileName(_loadedDailyReport),
                DefaultExtension = "zip"
            });
            // A cancelled picker returns with no status message; the finally block still clears
            // IsDailyReportDownloading.
            if (file is null)
            {
                return;
            }

            // A local path is written directly. Otherwise the picker's stream callback is used,
            // and the stream is disposed by await using.
            if (!string.IsNullOrWhiteSpace(file.LocalPath))
            {
                await File.WriteAllBytesAsync(file.LocalPath, bytes);
            }
            else if (file.OpenWriteAsync is not null)
            {
                await using var stream = await file.OpenWriteAsync(CancellationToken.None);
                await stream.WriteAsync(bytes);
            }

            StatusMessage = $"Daily report ZIP saved — {DailyReportMarkdownHelper.ScopeLabel(_loadedDailyReport)}.";
        }
        catch (Exception ex)
        {
            // Any failure while building, picking or writing is shown through ErrorMessage instead
            // of being rethrown.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsDailyReportDownloading = false;
        }
    }

    [RelayCommand]
    private void ToggleDailyReportUser(DailyReportUserRow? row)
    {
        if (row is null)
        {
            return;
        }

        // Flips the row's own expanded state; a null parameter is ignored.
        row.IsExpanded = !row.IsExpanded;
    }

    [RelayCommand]
    private void ToggleSessionRow(AdminSessionRow? row)
    {
        if (row is null)
        {
            return;
        }

        row.IsExpanded = !row.IsExpanded;
    }

    [RelayCommand]
    private async Task SearchContactAsync()
    {
        await RunBusyAsync(LoadContactAsync);
    }

    [RelayCommand]
    private async Task OpenContactAsync(ContactMessage? message)
    {
        // The selection is set before the guard, so a null, already-read or busy case still
        // updates SelectedContact without an API call.
        SelectedContact = message;
        if (message is null || message.IsRead || IsBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            var updated = await _services.ApiClient.MarkContactMessageReadAsync(message.Id);
            // The server's read state is copied onto the existing object instead of replacing it
            // in its list.
            message.IsRead = updated.IsRead;
            message.ReadAt = updated.ReadAt;
            StatusMessage = "Marked as read.";
        });
    }

    [RelayCommand]
    private void OpenWorkerDetail(WorkerStatusItem? worker)
    {
        if (worker is not null)
        {
            // A null worker leaves the current selection unchanged; CloseWorkerDetail is the way
            // to clear it.
            SelectedWorker = worker;
        }
    }

    [RelayCommand]
    private void CloseWorkerDetail()
    {
        SelectedWorker = null;
    }

    [RelayCommand]
    private async Task RefreshWorkerDetailAsync()
    {
        await RunBusyAsync(LoadWorkersAsync);
    }

    /// <summary>
    /// Rebuilds both detail collections from the given worker; null clears them and the three
    /// labels. HasWorkerDetailMetrics is raised explicitly on both paths once the metrics
    /// collection has changed.
    /// </summary>
    private void ApplyWorkerDetail(WorkerStatusItem? worker)
    {
        WorkerDetailFields.Clear();
        WorkerDetailMetrics.Clear();
        if (worker is null)
        {
            WorkerDetailStatusLabel = string.Empty;
            WorkerDetailError = string.Empty;
            WorkerDetailSummary = string.Empty;
            OnPropertyChanged(nameof(HasWorkerDetailMetrics));
            return;
        }

        WorkerDetailStatusLabel = worker.Status;
        WorkerDetailError = string.IsNullOrWhiteSpace(worker.Error) ? string.Empty : worker.Error.Trim();
        WorkerDetailSummary = worker.HasError
            ? $"{worker.Label} is reporting an error. Review the failure reason and metrics below."
            : $"{worker.Label} is {worker.Status}.";

        WorkerDetailFields.Add(new WorkerDetailFieldRow("Status", worker.Status));
        // A missing queue depth, progress or step shows an em dash instead of an empty cell.
        WorkerDetailFields.Add(new WorkerDetailFieldRow("Queue depth", worker.QueueDepth?.ToString() ?? "—"));
        WorkerDetailFields.Add(new WorkerDetailFieldRow(
            "Progress",
            worker.ProgressPercent is { } progress ? $"{progress}%" : "—"));
        WorkerDetailFields.Add(new WorkerDetailFieldRow(
            "Current step",
            string.IsNullOrWhiteSpace(worker.CurrentStep) ? "—" : worker.CurrentStep));
        WorkerDetailFields.Add(new WorkerDetailFieldRow("Last run", FormatWorkerTimestamp(worker.LastRunAt)));
        // The Redis row comes from the page-level WorkersRedisLabel, not from the worker itself.
        WorkerDetailFields.Add(new WorkerDetailFieldRow("Redis", WorkersRedisLabel));

        if (worker.Metrics is { Count: > 0 })
        {
            // Metrics are sorted by ordinal key comparison so the order is the same on every
            // refresh. Under this comparison uppercase sorts before lowercase, for example "Z"
            // before "a".
            foreach (var (key, value) in worker.Metrics.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                WorkerDetailMetrics.Add(new WorkerDetailFieldRow(
                    FormatMetricKey(key),
                    FormatMetricValue(value)));
            }
        }

        OnPropertyChanged(nameof(HasWorkerDetailMetrics));
    }

    private static string FormatWorkerTimestamp(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "—";
        }

        // A parsable timestamp is shown in local time as day, abbreviated month, year and 24-hour
        // time. Unparsable text is shown unchanged.
        return DateTimeOffset.TryParse(value, out var parsed)
            ? parsed.ToLocalTime().ToString("d MMM yyyy HH:mm:ss")
            : value;
    }

    /// <summary>
    /// Underscores become spaces, for example "queue_depth" becomes "queue depth".
    /// </summary>
    private static string FormatMetricKey(string key)
        => key.Replace('_', ' ');

    /// <summary>
    /// Null and blank strings show an em dash, booleans show lowercase words, numbers show their
    /// JSON text, and objects or arrays show their raw JSON.
    /// </summary>
    private static string FormatMetricValue(JsonElement value)
        => value.ValueKind switch
        {
            JsonValueKind.Null => "—",
            JsonValueKind.String => string.IsNullOrWhiteSpace(value.GetString()) ? "—" : value.GetString()!,
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.Object or JsonValueKind.Array => value.GetRawText(),
            _ => value.ToString()
        };

    /// <summary>
    /// Falls back to today when no report date is chosen, giving a four-digit year, then month,
    /// then day separated by hyphens.
    /// </summary>
    private string FormatReportDate() => (ReportDate ?? DateTime.Today).ToString("yyyy-MM-dd");

    /// <summary>
    /// The tab flags ignore case. A ScoringTab value matching none of them shows no tab, and
    /// LoadScoringTabAsync then loads nothing.
    /// </summary>
    public bool ShowScoringRulesTab =>
        string.Equals(ScoringTab, "rules", StringComparison.OrdinalIgnoreCase);

    public bool ShowScoringAdjustTab =>
        string.Equals(ScoringTab, "adjust", StringComparison.OrdinalIgnoreCase);

    public bool ShowScoringBoardTab =>
        string.Equals(ScoringTab, "board", StringComparison.OrdinalIgnoreCase);

    [RelayCommand]
    private void SetScoringTab(string? tab)
    {
        // A blank tab name is ignored so the current tab stays selected.
        if (string.IsNullOrWhiteSpace(tab))
        {
            return;
        }

        ScoringTab = tab;
    }

    private async Task LoadScoringAsync()
    {
        // Users load first and the tab data second, one after the other.
        await LoadUsersAsync();
        await LoadScoringTabAsync();
    }

    private async Task LoadScoringTabAsync()
    {
        if (ShowScoringRulesTab)
        {
            await LoadScoringRulesAsync();
        }
        else if (ShowScoringAdjustTab)
        {
            await LoadScoringAdjustmentsAsync();
        }
        else if (ShowScoringBoardTab)
        {
            await LoadScoringPeriodsAndBoardAsync();
        }
    }

    private async Task LoadScoringRulesAsync()
    {
        // The rules response sets the enabled flag, minimum hours and floor, and seeds the point
        // drafts from matching rule keys. The settings call that follows overwrites the enabled
        // flag, minimum hours and all four point drafts, so the settings values win when the two
        // differ.
        var rules = await _services.ApiClient.GetAdminScoringRulesAsync();
        UserScoringEnabled = rules.Enabled;
        // Invariant culture keeps a dot as the decimal separator whatever the user's locale, for
        // example 1.5 rather than 1,5.
        UserScoringMinSessionHours = rules.MinSessionHours.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ScoringCurrentFloor = rules.CurrentFloor;
        ScoringRules.Clear();
        foreach (var rule in rules.Rules)
        {
            ScoringRules.Add(rule);
            ApplyRulePointsToDraft(rule);
        }

        var settings = await _services.ApiClient.GetAdminSettingsAsync();
        UserScoringEnabled = settings.UserScoringEnabled;
        UserScoringMinSessionHours = settings.UserScoringMinSessionHours
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        PointsSessionDailyGoal = settings.UserScoringPointsSessionDailyGoal
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        PointsTaskApproved = settings.UserScoringPointsTaskApproved
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        PointsTaskRejected = settings.UserScoringPointsTaskRejected
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        PointsTaskOverdueDaily = settings.UserScoringPointsTaskOverdueDaily
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void ApplyRulePointsToDraft(AdminScoringRule rule)
    {
        var value = rule.Points.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Rule keys not listed here leave every draft unchanged.
        switch (rule.Key)
        {
            case "session_daily_goal":
                PointsSessionDailyGoal = value;
                break;
            case "task_done_approved":
                PointsTaskApproved = value;
                break;
            case "task_done_rejected":
                PointsTaskRejected = value;
                break;
            case "task_overdue_daily":
                PointsTaskOverdueDaily = value;
                break;
        }
    }

    private async Task LoadScoringAdjustmentsAsync()
    {
        // Fetches adjustment events for all users, capped at 50, and replaces the list contents.
        var events = await _services.ApiClient.ListAdminScoreEventsAsync(
            userId: null,
            adjustmentsOnly: true,
            limit: 50);
        ScoringAdjustments.Clear();
        foreach (var ev in events)
        {
            ScoringAdjustments.Add(ev);
        }
    }

    private async Task LoadScoringPeriodsAndBoardAsync()
    {
        var periods = await _services.ApiClient.ListAdminLeaderboardPeriodsAsync();
        ScoringPeriods.Clear();
        foreach (var period in periods)
        {
            ScoringPeriods.Add(period);
        }

        // The current period is preferred, then the first period; with no periods the selection is
        // null and a null id is passed to the leaderboard call.
        SelectedScoringPeriod = ScoringPeriods.FirstOrDefault(p => p.IsCurrent)
            ?? ScoringPeriods.FirstOrDefault();
        await LoadSelectedScoringLeaderboardAsync();
    }

    private async Task LoadSelectedScoringLeaderboardAsync()
    {
        var periodId = SelectedScoringPeriod?.Id;
        // The leaderboard is requested with a limit of 50 entries for the chosen period.
        var board = await _services.ApiClient.GetAdminPeriodLeaderboardAsync(periodId, 50);
        ScoringLeaderboard.Clear();
        foreach (var entry in board.Entries)
        {
            ScoringLeaderboard.Add(entry);
        }
    }

    [RelayCommand]
    private async Task SaveScoringRulesAsync()
    {
        await RunBusyAsync(async () =>
        {
            // Only UserScoringEnabled is sent. The reload then overwrites the point drafts with
            // the server's values, discarding unsaved edits to them.
            await _services.ApiClient.UpdateAdminSettingsAsync(new AdminSettingsUpdateRequest
            {
                UserScoringEnabled = UserScoringEnabled
            });
            await LoadScoringRulesAsync();
            StatusMessage = "Puan kuralları kaydedildi.";
        });
    }

    [RelayCommand]
    private async Task SubmitScoringAdjustAsync()
    {
        await RunBusyAsync(async () =>
        {
            // Validation runs inside the busy wrapper, reports through ErrorMessage and returns
            // before any API call.
            if (ScoringAdjustUser is null)
            {
                ErrorMessage = "Kullanıcı seçin.";
                return;
            }

            // Accepts signed integers in the range −100 to +100 except 0. For example, "+5" gives
            // 5, while "0", "150" and "abc" are rejected.
            if (!TryParseBoundedInt(ScoringAdjustPoints, -100, 100, out var points) || points == 0)
            {
                ErrorMessage = "Puan −100…+100 arasında ve sıfır olmamalı.";
                return;
            }

            await _services.ApiClient.AdjustAdminScoreAsync(new AdminScoreAdjustRequest
            {
                UserId = ScoringAdjustUser.Id,
                Points = points,
                Note = string.IsNullOrWhiteSpace(ScoringAdjustNote) ? null : ScoringAdjustNote.Trim()
            });
            // Only the note is cleared after a successful adjustment; the selected user and points
            // remain for a repeat entry.
            ScoringAdjustNote = string.Empty;
            await LoadScoringAdjustmentsAsync();
            StatusMessage = "Manuel puan kaydedildi.";
        });
    }

    [RelayCommand]
    private async Task DeleteScoringAdjustmentAsync(AdminScoreEvent? item)
    {
        if (item is null)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            await _services.ApiClient.DeleteAdminScoreEventAsync(item.Id);
            await LoadScoringAdjustmentsAsync();
            StatusMessage = "Manuel puan silindi.";
        });
    }

    [RelayCommand]
    private void BeginScoringReset()
    {
        // The reset is two steps: this command only shows the confirmation, and
        // ConfirmScoringResetAsync performs the reset.
        ShowScoringResetConfirm = true;
    }

    [RelayCommand]
    private void CancelScoringReset()
    {
        ShowScoringResetConfirm = false;
    }

    [RelayCommand]
    private async Task ConfirmScoringResetAsync()
    {
        await RunBusyAsync(async () =>
        {
            await _services.ApiClient.CreateAdminLeaderboardResetAsync(new AdminLeaderboardResetRequest
            {
                Note = string.IsNullOrWhiteSpace(ScoringResetNote) ? null : ScoringResetNote.Trim()
            });
            // The confirmation is hidden and the note cleared only after the reset call returns;
            // the board then reloads with the current period reselected.
            ShowScoringResetConfirm = false;
            ScoringResetNote = string.Empty;
            await LoadScoringPeriodsAndBoardAsync();
            StatusMessage = "Leaderboard sıfırlandı (soft cutoff).";
        });
    }

    private static bool TryParseBoundedInt(string? raw, int min, int max, out int value)
    {
        // On a false result the caller ignores value. For out-of-range input it still holds the
        // parsed number; for unparsable input it is 0.
        value = 0;
        if (!int.TryParse((raw ?? string.Empty).Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value))
        {
            return false;
        }

        return value >= min && value <= max;
    }
}
