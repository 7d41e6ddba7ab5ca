/*
 * Holds the admin page's save commands, IP-ban and MCP key commands, and the loaders that fill the
 * storage, worker/S3 backup, trash, reports, contact and error-log panels. Each save command
 * builds an AdminSettingsUpdateRequest that sets only its own section's fields, sends it through
 * _services.ApiClient inside RunBusyAsync, and then sets StatusMessage. Several commands reload
 * their section afterwards. The loaders start their independent API calls together, wait on
 * Task.WhenAll, and then clear and refill the bound collections. Report department options are
 * fetched once, and their selection feeds ReportDepartmentIdsParam; toggling a department notifies
 * the derived properties and then reloads reports and activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LibVLCSharp.Shared;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.ViewModels.Pages;

public partial class AdminViewModel : ViewModelBase
{
    [RelayCommand] private async Task RefreshActivityAsync() => await RunBusyAsync(LoadActivityAsync);

    /// <summary>
    /// Starts the server-side health check, then reloads the server section straight away, so it
    /// shows whatever the server reports at that moment; the status text only claims that the check
    /// was started.
    /// </summary>
    [RelayCommand]
    private async Task RunSystemHealthAsync()
        => await RunBusyAsync(async () =>
        {
            await _services.ApiClient.RunAdminSystemHealthAsync();
            await LoadServerAsync();
            StatusMessage = "System health check started.";
        });

    [RelayCommand]
    private async Task AddIpBanAsync()
    {
        // Does nothing if no address is entered or a command is already busy. A blank reason goes
        // out as null, and the duration text is sent as whatever ParseOptionalInt returns.
        if (string.IsNullOrWhiteSpace(NewBanIpAddress) || IsBusy) return;
        await RunBusyAsync(async () =>
        {
            await _services.ApiClient.CreateAdminIpBanAsync(new AdminIpBanCreateRequest
            {
                IpAddress = NewBanIpAddress.Trim(),
                Reason = string.IsNullOrWhiteSpace(NewBanReason) ? null : NewBanReason.Trim(),
                DurationMinutes = ParseOptionalInt(NewBanDurationMinutes)
            });
            // The form is cleared only after the create call has returned; if that call throws,
            // these lines are skipped and the input stays for a retry.
            NewBanIpAddress = string.Empty;
            NewBanReason = string.Empty;
            NewBanDurationMinutes = string.Empty;
            await LoadSecurityAsync();
            StatusMessage = "IP ban added.";
        });
    }

    [RelayCommand]
    private async Task RemoveIpBanAsync(AdminIpBan? ban)
    {
        // The ban is deleted by its IpAddress, and the list is then reloaded from the server
        // rather than edited locally.
        if (ban is null || IsBusy) return;
        await RunBusyAsync(async () =>
        {
            await _services.ApiClient.DeleteAdminIpBanAsync(ban.IpAddress);
            await LoadSecurityAsync();
            StatusMessage = "IP ban removed.";
        });
    }

    [RelayCommand]
    private async Task SaveNotificationsAsync()
        => await RunBusyAsync(async () =>
        {
            // Only the two reminder fields are set on the request.
            await _services.ApiClient.UpdateAdminSettingsAsync(new AdminSettingsUpdateRequest
            {
                MessageUnreadReminderEnabled = MessageUnreadReminderEnabled,
                MessageUnreadReminderSeconds = MessageUnreadReminderSeconds
            });
            StatusMessage = "Notification settings saved.";
        });

    [RelayCommand]
    private async Task SavePresenceAsync()
        => await RunBusyAsync(async () =>
        {
            // Sends the six break and work-hours fields together as one request.
            await _services.ApiClient.UpdateAdminSettingsAsync(new AdminSettingsUpdateRequest
            {
                BreakIdleEnabled = BreakIdleEnabled,
                BreakIdleSeconds = BreakIdleSeconds,
                BreakSuppressNotifications = BreakSuppressNotifications,
                WorkHoursEnabled = WorkHoursEnabled,
                WorkHoursStart = WorkHoursStart,
                WorkHoursEnd = WorkHoursEnd
            });
            // Refresh the session's SiteConfig so the admin's own presence settings
            // take effect immediately, without needing a logout.
            try
            {
                // SiteConfig is assigned before the auth-state event is raised, so listeners
                // re-reading it see the new values. If the fetch fails, the catch swallows it and
                // the save is still reported as done, because the settings call above already
                // succeeded.
                _services.AuthService.SiteConfig = await _services.ApiClient.GetSiteConfigAsync();
                _services.AuthService.RaiseAuthStateChanged();
            }
            catch
            {
                // Picks up the change on next login/site-config load.
            }
            StatusMessage = "Presence settings saved.";
        });

    [RelayCommand]
    private async Task SaveLoginSecurityAsync()
        => await RunBusyAsync(async () =>
        {
            // A null parse result is sent as 0 here, whereas the IP-ban form sends a null duration
            // as null.
            var banDuration = ParseOptionalInt(LoginBanDurationMinutes);
            await _services.ApiClient.UpdateAdminSettingsAsync(new AdminSettingsUpdateRequest
            {
                LoginBruteforceProtectionEnabled = LoginBruteforceEnabled,
                LoginMaxAttempts = LoginMaxAttempts,
                LoginLockoutWindowMinutes = LoginLockoutWindowMinutes,
                LoginBanDurationMinutes = banDuration ?? 0
            });
            StatusMessage = "Login security settings saved.";
        });

    [RelayCommand]
    private async Task SaveStoragePathAsync()
    {
        if (string.IsNullOrWhiteSpace(NewStoragePath) || IsBusy) return;
        await RunBusyAsync(async () =>
        {
            // StorageRoot and the migration state come from the settings the server returns, not
            // from the typed path, so the view shows what the server actually applied.
            var settings = await _services.ApiClient.UpdateAdminSettingsAsync(new AdminSettingsUpdateRequest
            {
                StorageRoot = NewStoragePath.Trim()
            });
            StorageRoot = settings.StorageRoot ?? string.Empty;
            ApplyStorageMigration(settings.StorageMigration);
            NewStoragePath = string.Empty;
            StatusMessage = "Storage path updated; migration may have started.";
        });
    }

    [RelayCommand]
    private async Task SaveProjectViewsAsync()
        => await RunBusyAsync(async () =>
        {
            // Sends the Ids of every toggle marked admin-only; when none are marked, an empty list
            // is sent rather than null.
            await _services.ApiClient.UpdateAdminSettingsAsync(new AdminSettingsUpdateRequest
            {
                ProjectViewAdminOnlyIds = ProjectViewToggles.Where(t => t.IsAdminOnly).Select(t => t.Id).ToList()
            });
            StatusMessage = "Project view visibility saved.";
        });

    [RelayCommand]
    private async Task SaveSidebarNavAsync()
        => await RunBusyAsync(async () =>
        {
            await _services.ApiClient.UpdateAdminSettingsAsync(new AdminSettingsUpdateRequest
            {
                SidebarAdminOnlyNavIds = SidebarNavToggles.Where(t => t.IsAdminOnly).Select(t => t.Id).ToList()
            });
            StatusMessage = "Sidebar nav visibility saved.";
        });

    // MCP (Model Context Protocol) API keys.

    public string McpEndpoint => (_services.AppSettings?.BackendBaseUrl ?? "http://localhost:8000").TrimEnd('/') + "/mcp";

    /// <summary>
    /// True once a key has been created in this view; it gates CopyMcpKeySecretAsync, because the
    /// secret is kept only in NewMcpKeySecret.
    /// </summary>
    public bool HasNewMcpKeySecret => !string.IsNullOrEmpty(NewMcpKeySecret);

    private async Task LoadMcpKeysAsync()
    {
        // The list is cleared before the await, so if the list call throws, McpKeys is left empty.
        McpKeys.Clear();
        foreach (var key in await _services.ApiClient.ListMcpKeysAsync())
            McpKeys.Add(key);
    }

    [RelayCommand]
    private async Task CreateMcpKeyAsync()
    {
        // Validation happens before RunBusyAsync and sends nothing on failure; only ErrorMessage
        // is set.
        if (string.IsNullOrWhiteSpace(NewMcpKeyName))
        {
            ErrorMessage = "Anahtar için bir ad girin.";
            return;
        }
        // Accepts whole days from 0 to 3650 inclusive. For example, "30" passes, while "-1",
        // "3651" or "abc" stop here.
        if (!int.TryParse(NewMcpKeyDays, out var days) || days < 0 || days > 3650)
        {
            ErrorMessage = "Süreyi 0 ile 3650 gün arasında girin. 0 = süresiz.";
            return;
        }
        await RunBusyAsync(async () =>
        {
            // Build the scope list in the UI and send JSON.
            var allowWrite = NewMcpKeyAllowWrite;
            // Both checkbox values are captured once, so the scope list, the request and the check
            // below use the same values even if the boxes change during the awaits.
            var allowAdmin = NewMcpKeyAllowAdmin;
            // The scope list is fetched from the server on every create and narrowed by ForKey
            // using the two flags.
            var scopes = (await _services.ApiClient.GetMcpScopesAsync()).ForKey(allowWrite, allowAdmin);
            var created = await _services.ApiClient.CreateMcpKeyAsync(new McpKeyCreateRequest
            {
                Name = NewMcpKeyName.Trim(),
                Scopes = scopes,
                AllowWrite = allowWrite,
                AllowAdmin = allowAdmin,
                ExpireDays = days
            });
            // Determine Admin from the authoritative server response: if the Admin checkbox was
            // not honoured, revoke the key rather than silently handing out a key the
            // admin didn't intend to create.
            if (created.Token.Scopes.Contains("admin:access") != allowAdmin)
            {
                // Revokes in both directions of mismatch: Admin was checked but the returned
                // scopes lack "admin:access", or it was unchecked but they contain it. The throw
                // then skips storing the secret and clearing the form.
                await _services.ApiClient.RevokeMcpKeyAsync(created.Token.Id);
                throw new InvalidOperationException("Sunucu istenen Admin yetkisini uygulamadı. Anahtar iptal edildi.");
            }
            // The secret is kept only here; after it is stored, the key list is reloaded.
            NewMcpKeySecret = created.Secret;
            NewMcpKeyName = string.Empty;
            StatusMessage = "Anahtar oluşturuldu. Gizli değeri şimdi kopyalayın; tekrar gösterilmeyecek.";
            await LoadMcpKeysAsync();
        });
    }

    [RelayCommand]
    private async Task CopyMcpKeySecretAsync()
    {
        if (HasNewMcpKeySecret)
        {
            // Does nothing unless a secret from this view's last successful create is present.
            await CopyTextAsync(NewMcpKeySecret);
            StatusMessage = "MCP API anahtarı panoya kopyalandı.";
        }
    }

    [RelayCommand]
    private async Task CopyMcpEndpointAsync()
    {
        // McpEndpoint trims trailing slashes from BackendBaseUrl before appending "/mcp", so a
        // base URL ending in "/" does not produce a doubled slash.
        await CopyTextAsync(McpEndpoint);
        StatusMessage = "MCP adresi panoya kopyalandı.";
    }

    [RelayCommand]
    private async Task RevokeMcpKeyAsync(McpKey? key)
    {
        if (key is null)
            return;
        await RunBusyAsync(async () =>
        {
            // After the server revoke succeeds, the same instance passed to the command is removed
            // locally, with no reload.
            await _services.ApiClient.RevokeMcpKeyAsync(key.Id);
            McpKeys.Remove(key);
            StatusMessage = key.Name + " anahtarı iptal edildi.";
        });
    }

    /// <summary>
    /// Compared in lower case; any value other than "client" or "server" gets the clear-all label.
    /// </summary>
    public string ClearErrorLogsButtonLabel => ErrorLogCategoryFilter.ToLowerInvariant() switch
    {
        "client" => "Clear client logs",
        "server" => "Clear server logs",
        _ => "Clear all logs"
    };

    public bool CanCopyErrorLogDetail => !string.IsNullOrWhiteSpace(ErrorLogDetail);

    public bool HasSelectedErrorLog => SelectedErrorLog is not null;

    public bool HasSelectedTrashItem => SelectedTrashItem is not null;

    public bool HasSelectedContact => SelectedContact is not null;

    /// <summary>
    /// This and ShowWorkerDetail are exact opposites, so either the worker list or one worker's
    /// detail is shown, never both.
    /// </summary>
    public bool ShowWorkerList => SelectedWorker is null;

    public bool ShowWorkerDetail => SelectedWorker is not null;

    public bool WorkerDetailHasError => !string.IsNullOrWhiteSpace(WorkerDetailError);

    public bool HasWorkerDetailMetrics => WorkerDetailMetrics.Count > 0;

    /// <summary>
    /// Case-insensitive, so "Files" also counts; any other tab value makes LoadTrashAsync list
    /// folders.
    /// </summary>
    public bool ShowTrashFiles => string.Equals(TrashTab, "files", StringComparison.OrdinalIgnoreCase);

    // Only when the report actually has at least one user with daily activity.
    public bool CanDownloadDailyReportZip =>
        _loadedDailyReport is not null
        && _loadedDailyReport.Users.Any(DailyReportMarkdownHelper.UserHasDailyActivity);

    public string? ReportDepartmentIdsParam
    {
        get
        {
            // Joins the selected Ids with commas (Ids 3 and 7 give "3,7"). With nothing selected
            // it returns null, so the report calls get no department filter.
            var ids = ReportDepartmentOptions.Where(option => option.IsSelected).Select(option => option.Id).ToList();
            return ids.Count == 0 ? null : string.Join(",", ids);
        }
    }

    public bool IsReportScopeFiltered => ReportDepartmentOptions.Any(o => o.IsSelected);

    public bool HasReportDepartmentOptions => ReportDepartmentOptions.Count > 0;

    public string ReportScopeLabel
    {
        get
        {
            var names = ReportDepartmentOptions.Where(option => option.IsSelected).Select(option => option.Name).ToList();
            // Falls back to "All departments" when nothing is selected, matching the null filter
            // above.
            return names.Count == 0 ? "All departments" : string.Join(", ", names);
        }
    }

    private async Task LoadStorageAsync()
    {
        // Both requests are started before awaiting so they run concurrently. If either fails,
        // WhenAll rethrows before any property below is set, so the panel is not half-updated.
        var storageTask = _services.ApiClient.GetAdminStorageAsync();
        var settingsTask = _services.ApiClient.GetAdminSettingsAsync();
        await Task.WhenAll(storageTask, settingsTask);
        var storage = await storageTask;
        StorageSummary = $"{FormatBytes(storage.TotalStorageBytes)} · {storage.TotalFiles} files";
        StorageTopUsers.Clear();
        foreach (var u in storage.TopUsers)
            StorageTopUsers.Add(new AdminStorageUserRow(u));
        StorageLargestFiles.Clear();
        foreach (var f in storage.LargestFiles)
            StorageLargestFiles.Add(new AdminStorageFileRow(f));
        // The task has already completed, so this await only takes its result.
        var settings = await settingsTask;
        StorageRoot = settings.StorageRoot ?? string.Empty;
        ApplyStorageMigration(settings.StorageMigration);
        CleanupVersionRetentionEnabled = settings.CleanupVersionRetentionEnabled;
        CleanupVersionRetentionCount = settings.CleanupVersionRetentionCount;
        CleanupUnusedFilesEnabled = settings.CleanupUnusedFilesEnabled;
        CleanupUnusedFilesDays = settings.CleanupUnusedFilesDays;
        CleanupUnusedFilesMinSizeMb = settings.CleanupUnusedFilesMinSizeMb;
        TrashRetentionDays = settings.TrashRetentionDays;
    }

    private async Task LoadWorkersAsync()
    {
        var workersTask = _services.ApiClient.GetWorkersStatusAsync();
        var configTask = _services.ApiClient.GetS3BackupConfigAsync();
        var statusTask = _services.ApiClient.GetS3BackupStatusAsync();
        var backupsTask = _services.ApiClient.ListS3BackupsAsync();
        await Task.WhenAll(workersTask, configTask, statusTask, backupsTask);
        var workers = await workersTask;
        WorkersRedisLabel = workers.RedisAvailable ? "Redis available" : "Redis unavailable";
        // The selected worker's Id is remembered before the list is cleared, then matched
        // case-insensitively against the new list. If that worker is gone, SelectedWorker becomes
        // null and the view falls back to the list.
        var selectedId = SelectedWorker?.Id;
        Workers.Clear();
        foreach (var w in workers.Workers)
            Workers.Add(w);
        if (!string.IsNullOrWhiteSpace(selectedId))
            SelectedWorker = Workers.FirstOrDefault(w => string.Equals(w.Id, selectedId, StringComparison.OrdinalIgnoreCase));
        var config = await configTask;
        S3Bucket = config.Bucket ?? string.Empty;
        S3Prefix = config.Prefix ?? string.Empty;
        // A missing region falls back to us-east-1.
        S3Region = config.Region ?? "us-east-1";
        S3EndpointUrl = config.EndpointUrl ?? string.Empty;
        S3AccessKeyId = config.AccessKeyId ?? string.Empty;
        // The secret field is always blanked; only SecretConfigured tells whether the server
        // already holds one.
        S3SecretAccessKey = string.Empty;
        S3SecretConfigured = config.SecretConfigured;
        S3ScheduleEnabled = config.ScheduleEnabled;
        S3ScheduleIntervalHours = config.ScheduleIntervalHours;
        var status = await statusTask;
        // For example, status "running" at 40% with no current step and no error gives "running ·
        // 40% · -".
        S3JobStatusLabel = $"{status.Status} · {status.ProgressPercent}% · {status.CurrentStep ?? "-"}" +
                           (string.IsNullOrWhiteSpace(status.Error) ? string.Empty : " · " + status.Error);
        S3Backups.Clear();
        foreach (var b in await backupsTask)
            S3Backups.Add(b);
    }

    private async Task LoadTrashAsync()
    {
        // Only the first 100 items are loaded. The label uses at least 1 for the page count, so a
        // page count of 0 shows as "/1".
        var page = await _services.ApiClient.ListTrashAsync(
            TrashTab,
            page: 1,
            size: 100,
            search: string.IsNullOrWhiteSpace(TrashSearch) ? null : TrashSearch.Trim());
        TrashPageLabel = $"{page.Tab}: {page.Total} items (page {page.Page}/{Math.Max(page.Pages, 1)})";
        TrashItems.Clear();
        // Only the list matching the tab is used; the other list in the page is ignored.
        if (ShowTrashFiles)
        {
            foreach (var f in page.Files)
                TrashItems.Add(TrashItemViewModel.FromFile(f));
        }
        else
        {
            foreach (var fd in page.Folders)
                TrashItems.Add(TrashItemViewModel.FromFolder(fd));
        }
        // Selects the first item, or null when the list is empty.
        SelectedTrashItem = TrashItems.FirstOrDefault();
    }

    private async Task LoadReportsAsync()
    {
        // Options must exist before ReportDepartmentIdsParam is read, or the filter would always
        // be empty.
        await EnsureReportDepartmentOptionsAsync();

        var date = FormatReportDate();
        // Date and filter are read once, so both calls use the same scope.
        var depParam = ReportDepartmentIdsParam;
        var reportTask = _services.ApiClient.GetDailyReportAsync(date, depParam);
        var sessionsTask = _services.ApiClient.ListAdminSessionsAsync(date: date, departmentIds: depParam);
        await Task.WhenAll(reportTask, sessionsTask);
        var report = await reportTask;
        _loadedDailyReport = report;
        // CanDownloadDailyReportZip is computed from a plain field, so its change has to be raised
        // by hand after the field is set.
        OnPropertyChanged(nameof(CanDownloadDailyReportZip));

        var scope = DailyReportMarkdownHelper.ScopeLabel(report);
        DailyReportUsers.Clear();
        foreach (var user in report.Users)
            DailyReportUsers.Add(new DailyReportUserRow(report.Date, user, scope));
        Sessions.Clear();
        foreach (var s in await sessionsTask)
            Sessions.Add(new AdminSessionRow(s));
    }

    private async Task EnsureReportDepartmentOptionsAsync()
    {
        // The fetch runs only while the list is empty. A failure sets ErrorMessage without
        // throwing, so the reports still load unfiltered, and the next load tries again.
        if (ReportDepartmentOptions.Count > 0)
            return;
        try
        {
            foreach (var dep in await _services.ApiClient.AdminListDepartmentsAsync())
                ReportDepartmentOptions.Add(new ReportDepartmentOption(dep.Id, dep.Name));
            NotifyReportScopeChanged();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    private void NotifyReportScopeChanged()
    {
        // These four properties are computed from ReportDepartmentOptions and raise nothing
        // themselves, so every change to the options or their selection has to call this method.
        OnPropertyChanged(nameof(ReportDepartmentIdsParam));
        OnPropertyChanged(nameof(ReportScopeLabel));
        OnPropertyChanged(nameof(IsReportScopeFiltered));
        OnPropertyChanged(nameof(HasReportDepartmentOptions));
    }

    [RelayCommand]
    private async Task ToggleReportDepartmentAsync(ReportDepartmentOption? option)
    {
        // Ignored while busy, so a click during a reload does not change the filter.
        if (option is null || IsBusy)
            return;
        // The selection flips and is announced before the reload, so the label updates at once.
        option.IsSelected = !option.IsSelected;
        NotifyReportScopeChanged();
        await RunBusyAsync(ReloadDepartmentScopedOpsAsync);
    }

    [RelayCommand]
    private async Task ClearReportDepartmentFilterAsync()
    {
        // A no-op when no department is selected.
        if (IsBusy || !IsReportScopeFiltered)
            return;
        foreach (var option in ReportDepartmentOptions)
            option.IsSelected = false;
        NotifyReportScopeChanged();
        await RunBusyAsync(ReloadDepartmentScopedOpsAsync);
    }

    private async Task ReloadDepartmentScopedOpsAsync()
    {
        // Reports load first; if they throw, activity is not reloaded.
        await LoadReportsAsync();
        await LoadActivityAsync();
    }

    private async Task LoadContactAsync()
    {
        // Fetches at most 100 messages; a blank query goes out as null, otherwise it is trimmed.
        var messages = await _services.ApiClient.ListContactMessagesAsync(
            ContactStatusFilter,
            string.IsNullOrWhiteSpace(ContactQuery) ? null : ContactQuery.Trim(),
            100);
        ContactMessages.Clear();
        foreach (var m in messages)
            ContactMessages.Add(m);
        SelectedContact = ContactMessages.FirstOrDefault();
    }

    private async Task LoadErrorLogDetailAsync(string id)
    {
        try
        {
            // Failures are shown inside the detail text instead of ErrorMessage, so the copy
            // command still has something to copy.
            var detail = await _services.ApiClient.GetAdminErrorLogAsync(id);
            ErrorLogDetail = FormatErrorLogDetail(detail);
        }
        catch (Exception ex)
        {
            ErrorLogDetail = ex.Message;
        }
    }

    /// <summary>
    /// Four header lines are always written. HTTP, user, IP and user-agent lines appear only when
    /// present, then a blank line and the message. Context and traceback follow, each after a blank
    /// line. With no optional data the result is Id, Level, Category, Created, a blank line,
    /// "Message:" and the message.
    /// </summary>
    internal static string FormatErrorLogDetail(AdminErrorLog detail)
    {
        var lines = new List<string>
        {
            "Id: " + detail.Id,
            "Level: " + detail.Level,
            "Category: " + detail.Category,
            "Created: " + detail.CreatedAt
        };
        // Written if either the method or the path is present, with the status code in
        // parentheses.
        if (!string.IsNullOrWhiteSpace(detail.HttpMethod) || !string.IsNullOrWhiteSpace(detail.HttpPath))
            lines.Add($"HTTP: {detail.HttpMethod} {detail.HttpPath} ({detail.StatusCode})");
        if (!string.IsNullOrWhiteSpace(detail.UserDisplayName) || !string.IsNullOrWhiteSpace(detail.UserId))
            lines.Add($"User: {detail.UserDisplayName ?? "(unknown)"} ({detail.UserId})");
        if (!string.IsNullOrWhiteSpace(detail.IpAddress))
            lines.Add("IP: " + detail.IpAddress);
        if (!string.IsNullOrWhiteSpace(detail.UserAgent))
            lines.Add("User-Agent: " + detail.UserAgent);
        lines.Add(string.Empty);
        lines.Add("Message:");
        lines.Add(detail.Message ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(detail.Context))
        {
            lines.Add(string.Empty);
            lines.Add("Context:");
            lines.Add(TryPrettyJson(detail.Context));
        }
        if (!string.IsNullOrWhiteSpace(detail.Traceback))
        {
            lines.Add(string.Empty);
            lines.Add("Traceback:");
            lines.Add(detail.Traceback);
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Parses the text and writes it back indented, so {"a":1} spreads over several lines. Anything
    /// that fails to parse comes back unchanged.
    /// </summary>
    private static string TryPrettyJson(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            return JsonSerializer.Serialize(doc.RootElement, new JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            return raw;
        }
    }

    [RelayCommand]
    private async Task CopyErrorLogDetailAsync()
    {
        // Does nothing when the detail is blank, matching CanCopyErrorLogDetail.
        if (string.IsNullOrWhiteSpace(ErrorLogDetail))
            return;
        await CopyTextAsync(ErrorLogDetail);
        StatusMessage = "Error log copied.";
    }
}
