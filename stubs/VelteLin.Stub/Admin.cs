// Stand-in for the VelteLin backend (not the real server): the /api/admin sections (departments,
// users, roles, settings, scores, trash, reports, logs, security, storage, backups, templates,
// naming standard, nav labels). Program.cs lets only users with admin:access in.
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelteLin.Core.Models;
using Node = VelteLin.Core.Models.AdminDefaultFolderTemplateNode;

namespace VelteLin.Stub;

public static class AdminApi
{
    public static void Map(RouteGroupBuilder api, Store s)
    {
        var g = api.MapGroup("/admin");
        g.MapGet("/departments/features", () => Store.FeatureKeys.Select(k => new DepartmentFeatureDef { Key = k, Label = k, ModuleKey = k.Split('.')[0], ParentKey = Store.Parent(k) }));
        g.MapGet("/departments", () => s.L<Department>().Select(s.DeptView).ToList());
        g.MapPost("/departments", (CreateDepartmentRequest r) => s.L<Department>().Any(d => d.Code == r.Code) ? R.Err(409, "This code is in use")
            : R.Ok(s.DeptView(s.Add(Store.Copy(r, new Department { StoredFeatures = r.EnabledFeatures ?? [] })))));
        g.MapPatch("/departments/{id}", (string id, UpdateDepartmentRequest r) => s.Patch<Department>(id, r, s.DeptView));
        g.MapDelete("/departments/{id}", (string id) => s.Del<Department>(id));
        g.MapPost("/departments/{id}/logo", async (string id, HttpRequest q) =>
        {
            var part = (await q.ReadFormAsync()).Files.FirstOrDefault();
            if (part is null) return R.Err(422, "file is required");
            var logo = s.SaveFile(part, null);
            s.Flags.Add("logo:" + logo.Id);
            return s.Edit<Department>(id, d => d.LogoUrl = $"/api/logos/{logo.Id}", s.DeptView);
        });
        // The client fetches a department's logo without signing in, so a logo is read on a path
        // of its own that only serves the files uploaded as logos.
        api.MapGet("/logos/{id}", (string id) => s.Flags.Contains("logo:" + id) ? s.Content(s.Get<AppFile>(id), null) : R.NotFound());
        g.MapDelete("/departments/{id}/logo", (string id) => s.Edit<Department>(id, d =>
        {
            s.Flags.Remove("logo:" + d.LogoUrl?.Split('/')[^1]);
            d.LogoUrl = null;
        }, s.DeptView));
        g.MapPut("/departments/{id}/features", (string id, SetDepartmentFeaturesRequest r) => s.Edit<Department>(id, d => d.StoredFeatures = r.EnabledFeatures, s.DeptView));
        g.MapGet("/departments/{id}/members", (string id) => s.Members(id));
        g.MapPut("/departments/{id}/members", (string id, SetDepartmentMembersRequest r) => s.Sets["members:" + id] = s.L<User>()
            .Where(u => r.UserIds.Contains(u.Id) || r.LeadUserIds.Contains(u.Id))
            .Select(u => new DepartmentMember { UserId = u.Id, DisplayName = u.DisplayName, Email = u.Email, IsLead = r.LeadUserIds.Contains(u.Id) }).ToList());

        g.MapGet("/stats", (string? department_ids) =>
        {
            var users = s.L<User>().Where(u => s.InDepts(u.Id, department_ids)).ToList();
            var files = s.Files().Where(f => department_ids is null || department_ids.Split(',').Contains(s.Dept.GetValueOrDefault(f.Id))).ToList();
            return new AdminStats { TotalUsers = users.Count, ActiveUsers = users.Count(u => u.IsActive), TotalFiles = files.Count, TotalStorageBytes = files.Sum(f => f.SizeBytes) };
        });
        g.MapGet("/users", () => s.L<User>().Select(s.AdminUserOf).ToList());
        g.MapPatch("/users/{id}/role", (string id, AdminUserRoleUpdate r) => s.Edit<User>(id, u =>
        {
            u.RoleIds = r.RoleIds.Where(x => s.Get<AdminRole>(x) != null).ToList();
            s.Audit("users", "role_change", "success", u.Email, u.DisplayName);
        }, s.AdminUserOf));
        g.MapPost("/users/{id}/activate", (string id) => s.Edit<User>(id, u => u.IsActive = true, s.AdminUserOf));
        g.MapDelete("/users/{id}", (string id) => s.Edit<User>(id, u => { u.IsActive = false; s.Audit("users", "deactivate", "success", u.Email, u.DisplayName); }, s.AdminUserOf));
        g.MapPatch("/users/{id}", (string id, AdminUserUpdateRequest r) => s.Edit<User>(id, u =>
        {
            Store.Copy(r, u);
            if (r.NewPassword is { Length: > 0 } pw) Store.SetPassword(u, pw);
        }, s.AdminUserOf));
        g.MapPost("/invites", (AdminInviteCreateRequest r) =>
            s.Add(new AdminInviteCreateResponse { Token = Store.Token(), ExpiresAt = DateTimeOffset.UtcNow.AddHours(r.ExpiresInHours).ToString("O") }));
        g.MapGet("/permissions", () => Store.PermissionKeys.Select(k => new AdminPermission { Key = k, Label = k }));
        g.MapGet("/roles", (string? department_id) => s.L<AdminRole>().Where(r => Store.InDept(r.DepartmentId, department_id)).OrderBy(r => r.SortOrder).ToList());
        g.MapPost("/roles", (AdminRoleCreateRequest r) => s.Add(Store.Copy(r, new AdminRole { SortOrder = s.L<AdminRole>().Count })));
        g.MapPatch("/roles/{id}", (string id, AdminRoleUpdateRequest r) => s.Patch<AdminRole>(id, r));
        g.MapPut("/roles/order", (AdminRoleOrderUpdateRequest r) =>
        {
            for (var i = 0; i < r.RoleIds.Count; i++)
                if (s.Get<AdminRole>(r.RoleIds[i]) is { } role) role.SortOrder = i;
            return s.L<AdminRole>().Where(x => Store.InDept(x.DepartmentId, r.DepartmentId)).OrderBy(x => x.SortOrder).ToList();
        });
        g.MapDelete("/roles/{id}", (string id) =>
        {
            if (s.Get<AdminRole>(id) is { IsSystemAdmin: true }) return R.Err(409, "The admin role cannot be deleted");
            foreach (var u in s.L<User>()) u.RoleIds.Remove(id);
            return s.Del<AdminRole>(id);
        });
        g.MapGet("/settings", () => s.Settings);
        g.MapPatch("/settings", (AdminSettingsUpdateRequest r) => { Store.Copy(r, s.Settings); s.Audit("settings", "update"); return s.Settings; });
        g.MapPost("/branding/logo", async (HttpRequest q) =>
        {
            var part = (await q.ReadFormAsync()).Files.FirstOrDefault();
            return part is null ? R.Err(422, "file is required")
                : R.Ok(new BrandingUploadResponse { Url = s.Settings.LogoUrl = $"/api/files/{s.SaveFile(part, null).Id}/download" });
        });

        g.MapGet("/user-scores/rules", () => new AdminScoringRulesResponse
        {
            Enabled = s.Settings.UserScoringEnabled, MinSessionHours = s.Settings.UserScoringMinSessionHours,
            CurrentFloor = s.L<AdminLeaderboardReset>().LastOrDefault()?.ResetDate,
            Rules = [new() { Key = "session_daily_goal", Points = s.Settings.UserScoringPointsSessionDailyGoal }, new() { Key = "task_done_approved", Points = s.Settings.UserScoringPointsTaskApproved },
                     new() { Key = "task_done_rejected", Points = s.Settings.UserScoringPointsTaskRejected }, new() { Key = "task_overdue_daily", Points = s.Settings.UserScoringPointsTaskOverdueDaily }],
        });
        g.MapPost("/user-scores/adjust", (AdminScoreAdjustRequest r) => R.Ok(s.Get<User>(r.UserId) is null ? null : s.Score(r.UserId, "admin_adjustment", r.Points, r.Note)));
        g.MapGet("/user-scores/events", (string? user_id, bool? adjustments_only, int? limit) => s.L<AdminScoreEvent>()
            .Where(e => (user_id is null || e.UserId == user_id) && (adjustments_only == false || e.RuleKey == "admin_adjustment")).Reverse().Take(limit ?? 50).ToList());
        g.MapDelete("/user-scores/events/{id}", (string id) => s.Del<AdminScoreEvent>(id));
        g.MapPost("/user-scores/resets", (AdminLeaderboardResetRequest r) => s.Add(new AdminLeaderboardReset { ResetDate = Store.Now, Note = r.Note, CreatedById = s.Me.Id }));
        g.MapGet("/user-scores/periods", () => s.Periods());
        g.MapGet("/user-scores/leaderboard", (string? period_id, int? limit) =>
        {
            var p = s.Periods().FirstOrDefault(x => x.Id == period_id) ?? s.Periods().Last();
            return new AdminPeriodLeaderboard { PeriodId = p.Id, StartDate = p.StartDate, EndDate = p.EndDate, Entries = s.Board(s.ScoreEvents(p.StartDate, p.EndDate), limit ?? 50) };
        });

        g.MapGet("/tags", (string? department_id) => s.L<AdminTag>().Where(t => Store.InDept(t.DepartmentId, department_id)).ToList());
        g.MapPost("/tags", (AdminTagCreateRequest r) => s.Add(Store.Copy(r, new AdminTag())));
        g.MapDelete("/tags/{id}", (string id) =>
        {
            foreach (var f in s.L<AppFile>()) f.Tags.RemoveAll(t => t.Id == id);
            return s.Del<AdminTag>(id);
        });
        g.MapGet("/announcements", () => s.L<Announcement>().AsEnumerable().Reverse().ToList());
        g.MapPost("/announcements", (AdminAnnouncementCreateRequest r) => s.Add(Store.Copy(r, new Announcement { MimeType = s.Get<AppFile>(r.FileId)?.MimeType })));
        g.MapPatch("/announcements/{id}", (string id, AdminAnnouncementUpdateRequest r) =>
            s.Patch<Announcement>(id, r, a => Store.With(a, a => a.MimeType = s.Get<AppFile>(a.FileId)?.MimeType)));
        g.MapDelete("/announcements/{id}", (string id) => s.Del<Announcement>(id));

        g.MapGet("/storage", () =>
        {
            var files = s.Files().ToList();
            return new AdminStorageInfo
            {
                TotalStorageBytes = files.Sum(f => f.SizeBytes), TotalFiles = files.Count,
                TopUsers = files.GroupBy(f => f.UploaderId ?? "").Select(x => new AdminStorageUser
                {
                    UserId = x.Key, DisplayName = s.Get<User>(x.Key)?.DisplayName ?? "", Email = s.Get<User>(x.Key)?.Email, FileCount = x.Count(), StorageBytes = x.Sum(f => f.SizeBytes),
                }).OrderByDescending(u => u.StorageBytes).Take(10).ToList(),
                LargestFiles = files.OrderByDescending(f => f.SizeBytes).Take(10).Select(f => Store.Copy(f, new AdminStorageFile())).ToList(),
            };
        });
        g.MapGet("/error-logs", (int? page, int? size, string? q, string? category) =>
        {
            var items = s.L<AdminErrorLog>().Where(e => (category is null || e.Category == category) && (q is null || e.Message.Contains(q, StringComparison.OrdinalIgnoreCase))).Reverse().ToList();
            var (p, z) = (Math.Max(1, page ?? 1), Math.Max(1, size ?? 50));
            return new AdminErrorLogListPage { Items = items.Skip((p - 1) * z).Take(z).ToList(), Total = items.Count, Page = p, Pages = (items.Count + z - 1) / z };
        });
        g.MapGet("/error-logs/{id}", (string id) => R.Ok(s.Get<AdminErrorLog>(id)));
        g.MapDelete("/error-logs", (string? category) => new AdminErrorLogClearResult
        {
            Deleted = s.L<AdminErrorLog>().RemoveAll(e => category is null or "all" || e.Category == category), Category = category ?? "all",
        });
        g.MapGet("/activity", (int? limit, string? user_id, string? from_date, string? to_date, string? department_ids) => s.L<AdminEvent>()
            .Where(e => (user_id is null || e.ActorIdentifier == s.Get<User>(user_id)?.Email) && (from_date is null || string.CompareOrdinal(Store.Day(e.OccurredAt), from_date) >= 0)
                && (to_date is null || string.CompareOrdinal(Store.Day(e.OccurredAt), to_date) <= 0)
                && s.InDepts(s.L<User>().FirstOrDefault(u => u.Email == e.ActorIdentifier)?.Id ?? "", department_ids))
            .Reverse().Take(limit ?? 100).ToList());
        g.MapGet("/security", (int? limit) =>
        {
            var ev = s.L<AdminEvent>();
            int Count(string action, string outcome, int days) =>
                ev.Count(e => e.Action == action && e.Outcome == outcome && Store.Dt(e.OccurredAt) > DateTimeOffset.UtcNow.AddDays(-days));
            return new AdminSecuritySummary
            {
                FailedLogins24H = Count("login", "failure", 1), SuccessfulLogins24H = Count("login", "success", 1), RoleChanges7D = Count("role_change", "success", 7),
                DeactivatedUsers30D = Count("deactivate", "success", 30), BannedIpsCount = s.L<AdminIpBan>().Count(Store.Active),
                RecentEvents = ev.AsEnumerable().Reverse().Take(limit ?? 50).ToList(),
            };
        });
        g.MapGet("/ip-bans", (bool? active_only) => s.L<AdminIpBan>().Where(b => active_only == false || Store.Active(b)).ToList());
        g.MapPost("/ip-bans", (AdminIpBanCreateRequest r) =>
        {
            s.L<AdminIpBan>().RemoveAll(b => b.IpAddress == r.IpAddress);
            return s.Add(new AdminIpBan { IpAddress = r.IpAddress, Reason = r.Reason, ExpiresAt = r.DurationMinutes is { } m ? DateTimeOffset.UtcNow.AddMinutes(m).ToString("O") : null });
        });
        g.MapDelete("/ip-bans/{ip}", (string ip) => s.L<AdminIpBan>().RemoveAll(b => b.IpAddress == ip) > 0 ? R.Done : R.NotFound());
        g.MapGet("/system-health", () => s.Health);
        g.MapPost("/system-health/run", () =>
        {
            // Consistency checks over the store: file contents, task projects, channel messages.
            bool[] checks =
            [
                s.L<AppFile>().All(f => s.Blob.ContainsKey(f.VersionId ?? "")), s.L<ProjectTask>().All(t => s.Proj(t.ProjectId) != null),
                s.L<Message>().All(m => m.ChannelId is null || s.Get<Channel>(m.ChannelId) != null),
            ];
            var passed = checks.Count(c => c);
            s.Health = new SystemHealth
            {
                Status = passed == checks.Length ? "healthy" : "degraded", Passed = passed, Failed = checks.Length - passed, Total = checks.Length,
                HealthPercent = 100 * passed / checks.Length, LastRunAt = Store.Now,
            };
            return R.Done;
        });
        g.MapGet("/server-metrics", () =>
        {
            var p = Process.GetCurrentProcess();
            var total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            var disk = new DriveInfo(AppContext.BaseDirectory);
            var used = disk.TotalSize - disk.AvailableFreeSpace;
            return new ServerMetrics
            {
                CpuPercent = Math.Round(100 * p.TotalProcessorTime.TotalSeconds / (DateTime.Now - p.StartTime).TotalSeconds / Environment.ProcessorCount, 1),
                MemoryUsedBytes = p.WorkingSet64, MemoryTotalBytes = total, MemoryPercent = Math.Round(100.0 * p.WorkingSet64 / total, 1),
                DiskUsedBytes = used, DiskTotalBytes = disk.TotalSize, DiskPercent = Math.Round(100.0 * used / disk.TotalSize, 1),
            };
        });
        // The stand-in's background jobs as their workers: the S3 backup, the health check and the
        // trash purge (its queue: trashed items past the retention days), each with its store state.
        g.MapGet("/workers/status", () =>
        {
            var expired = s.Trashed.Values.Count(at => Store.Dt(at).AddDays(s.Settings.TrashRetentionDays) < DateTimeOffset.UtcNow);
            Dictionary<string, JsonElement> Metrics(params (string Key, object? Value)[] m) => m.ToDictionary(x => x.Key, x => JsonSerializer.SerializeToElement(x.Value));
            return new WorkersStatus
            {
                Workers =
                [
                    new() { Id = "s3_backup", Label = "S3 backup", Status = s.BackupStatus.Status, ProgressPercent = s.BackupStatus.ProgressPercent, CurrentStep = s.BackupStatus.CurrentStep,
                            Error = s.BackupStatus.Error, LastRunAt = s.BackupStatus.LastRunAt, Metrics = Metrics(("backups", s.L<S3BackupItem>().Count)) },
                    new() { Id = "system_health", Label = "System health check", Status = s.Health.Status, CurrentStep = s.Health.CurrentStep, LastRunAt = s.Health.LastRunAt,
                            Metrics = Metrics(("passed", s.Health.Passed), ("failed", s.Health.Failed)) },
                    new() { Id = "trash_purge", Label = "Trash purge", Status = expired > 0 ? "pending" : "idle", QueueDepth = expired,
                            Metrics = Metrics(("trashed_items", s.Trashed.Count), ("retention_days", s.Settings.TrashRetentionDays)) },
                ],
            };
        });

        g.MapGet("/s3-backup/config", () => s.S3);
        g.MapPut("/s3-backup/config", (S3BackupConfigUpdate r) =>
        {
            Store.Copy(r, s.S3);
            // The secret only marks the config as complete; it is not kept or sent back.
            s.S3.SecretConfigured |= !string.IsNullOrEmpty(s.S3.SecretAccessKey);
            s.S3.SecretAccessKey = null;
            s.S3.Configured = !string.IsNullOrEmpty(s.S3.Bucket) && s.S3.SecretConfigured;
            return s.S3;
        });
        g.MapPost("/s3-backup/test-connection", () => s.S3.Configured ? R.Done : R.Err(400, "Backup storage is not configured"));
        g.MapGet("/s3-backup/status", () => s.BackupStatus);
        g.MapPost("/s3-backup/run", () =>
        {
            if (!s.S3.Configured) return R.Err(400, "Backup storage is not configured");
            var bytes = s.Blob.Values.Sum(b => (long)b.Length);
            var item = s.Add(new S3BackupItem { BackupId = Store.NewId(), StartedAt = Store.Now, CompletedAt = Store.Now, StorageSizeBytes = bytes, SizeBytes = bytes });
            s.BackupStatus = new S3BackupJobStatus { Status = "completed", ProgressPercent = 100, LastRunAt = item.CompletedAt };
            return R.Done;
        });
        g.MapGet("/s3-backup/backups", () => s.L<S3BackupItem>());
        g.MapDelete("/s3-backup/backups/{id}", (string id) => s.L<S3BackupItem>().RemoveAll(b => b.BackupId == id) > 0 ? R.Done : R.NotFound());

        g.MapGet("/trash", (string? tab, int? page, int? size, string? search) =>
        {
            var (p, z, folders) = (Math.Max(1, page ?? 1), Math.Max(1, size ?? 50), tab == "folders");
            string Exp(string at) => Store.Dt(at).AddDays(s.Settings.TrashRetentionDays).ToString("O");
            bool Hit(string id, string name) => s.Trashed.ContainsKey(id) && (search is null || name.Contains(search, StringComparison.OrdinalIgnoreCase));
            var files = s.L<AppFile>().Where(f => !folders && Hit(f.Id, f.Name)).Select(f => Store.Copy(f, new TrashFile { DeletedAt = s.Trashed[f.Id], ExpiresAt = Exp(s.Trashed[f.Id]) })).ToList();
            var dirs = s.L<Folder>().Where(f => folders && Hit(f.Id, f.Name)).Select(f => new TrashFolder { Id = f.Id, Name = f.Name, DeletedAt = s.Trashed[f.Id], ExpiresAt = Exp(s.Trashed[f.Id]) }).ToList();
            var total = files.Count + dirs.Count;
            return new TrashListPage
            {
                Tab = tab ?? "files", Files = files.Skip((p - 1) * z).Take(z).ToList(), Folders = dirs.Skip((p - 1) * z).Take(z).ToList(),
                Page = p, Size = z, Total = total, Pages = (total + z - 1) / z,
            };
        });
        g.MapPost("/trash/{kind}/{id}/restore", (string kind, string id) => s.Trashed.Remove(id) ? R.Done : R.NotFound());
        g.MapDelete("/trash/{kind}/{id}", (string kind, string id) => s.Purge(id));
        g.MapDelete("/trash/purge", () =>
        {
            foreach (var id in s.Trashed.Where(t => Store.Dt(t.Value).AddDays(s.Settings.TrashRetentionDays) < DateTimeOffset.UtcNow).Select(t => t.Key).ToList()) s.Purge(id);
            return R.Done;
        });
        g.MapDelete("/trash/clear", (string tab) =>
        {
            foreach (var id in s.Trashed.Keys.Where(k => tab == "folders" ? s.Get<Folder>(k) != null : s.Get<AppFile>(k) != null).ToList()) s.Purge(id);
            return R.Done;
        });

        g.MapGet("/reports/daily", (string date, string? department_ids) => s.DailyReport(date, department_ids));
        g.MapGet("/sessions", (string? date, string? user_id, string? department_ids) => s.AdminSessions(date, user_id, department_ids));
        g.MapGet("/contact-messages", (string? status, string? q, int? limit) => s.L<ContactMessage>()
            .Where(m => (status switch { "unread" => !m.IsRead, "read" => m.IsRead, _ => true }) && (q is null || new[] { m.Name, m.Email, m.Subject ?? "", m.Message }.Any(x => x.Contains(q, StringComparison.OrdinalIgnoreCase))))
            .Reverse().Take(limit ?? 100).ToList());
        g.MapPatch("/contact-messages/{id}/read", (string id) => s.Edit<ContactMessage>(id, m => (m.IsRead, m.ReadAt) = (true, m.ReadAt ?? Store.Now)));

        MapTemplates(g, s);
    }

    static void MapTemplates(RouteGroupBuilder g, Store s)
    {
        g.MapGet("/default-project-template", (string? department_id) => s.Under<AdminDefaultProjectTemplateSection>(department_id).OrderBy(x => x.SortOrder).ToList());
        g.MapPost("/default-project-template/sections", (AdminDefaultProjectTemplateSectionCreateRequest r) =>
            s.Add(Store.Copy(r, new AdminDefaultProjectTemplateSection { SortOrder = s.Under<AdminDefaultProjectTemplateSection>(r.DepartmentId).Count() }), r.DepartmentId ?? ""));
        g.MapPatch("/default-project-template/sections/{id}", (string id, AdminDefaultProjectTemplateSectionUpdateRequest r) => s.Patch<AdminDefaultProjectTemplateSection>(id, r));
        g.MapDelete("/default-project-template/sections/{id}", (string id) => s.Del<AdminDefaultProjectTemplateSection>(id));
        g.MapPost("/default-project-template/sections/{id}/tasks", (string id, AdminDefaultProjectTemplateTaskCreateRequest r) =>
            R.Ok(s.Get<AdminDefaultProjectTemplateSection>(id) is { } sec ? Store.With(Store.Stamp(Store.Copy(r, new AdminDefaultProjectTemplateTask
            {
                SectionId = id, SortOrder = sec.Tasks.Count, AssigneeName = s.Get<User>(r.AssigneeId)?.DisplayName,
                TaskType = r.EnableVideoUpload == true ? "video_upload" : null,
            })), sec.Tasks.Add) : null));
        g.MapPatch("/default-project-template/tasks/{id}", (string id, AdminDefaultProjectTemplateTaskUpdateRequest r) =>
            R.Ok(s.TemplateTask(id) is { } t ? Store.With(Store.Copy(r, t), t =>
            {
                t.AssigneeName = s.Get<User>(t.AssigneeId)?.DisplayName;
                // A video task is one whose uploads are videos; the client sends the switch, not the type.
                if (r.EnableVideoUpload is { } video) t.TaskType = video ? "video_upload" : null;
            }) : null));
        g.MapDelete("/default-project-template/tasks/{id}", (string id) =>
            s.L<AdminDefaultProjectTemplateSection>().Sum(x => x.Tasks.RemoveAll(t => t.Id == id)) > 0 ? R.Done : R.NotFound());
        g.MapGet("/default-project-template/board-columns", (string? department_id) => s.Under<AdminDefaultBoardColumn>(department_id).OrderBy(c => c.SortOrder).ToList());
        g.MapPost("/default-project-template/board-columns", (AdminDefaultBoardColumnCreateRequest r) =>
            s.Add(Store.Copy(r, new AdminDefaultBoardColumn { SortOrder = s.Under<AdminDefaultBoardColumn>(r.DepartmentId).Count() }), r.DepartmentId ?? ""));
        // A department has one done column: marking one clears the others.
        g.MapPatch("/default-project-template/board-columns/{id}", (string id, AdminDefaultBoardColumnUpdateRequest r) => s.Edit<AdminDefaultBoardColumn>(id, c =>
        {
            if (r.IsDoneColumn == true)
                foreach (var other in s.Under<AdminDefaultBoardColumn>(s.Of.GetValueOrDefault(id))) other.IsDoneColumn = false;
            Store.Copy(r, c);
        }));
        g.MapDelete("/default-project-template/board-columns/{id}", (string id) => s.Del<AdminDefaultBoardColumn>(id));

        g.MapGet("/default-folder-template", (string? department_id, string? layout_scope) => s.Under<Node>(department_id)
            .Where(n => n.LayoutScope == (layout_scope ?? "project") && s.NodeParent(n) is null).OrderBy(n => n.SortOrder).ToList());
        g.MapPost("/default-folder-template/nodes", (AdminDefaultFolderTemplateNodeCreateRequest r) =>
        {
            var parent = s.Get<Node>(r.ParentId);
            // A child belongs to its parent's department and layout, and keeps them when moved to the root.
            var dept = parent is null ? r.DepartmentId ?? "" : s.Of.GetValueOrDefault(parent.Id, "");
            var n = s.Add(Store.Copy(r, new Node { SortOrder = parent?.Children.Count ?? s.Under<Node>(dept).Count(x => s.NodeParent(x) is null && x.LayoutScope == r.LayoutScope) }), dept);
            n.LayoutScope = parent?.LayoutScope ?? n.LayoutScope;
            parent?.Children.Add(n);
            return n;
        });
        // One PATCH route takes three bodies: rename/renumber, settings (system_role and
        // naming_stage_code always sent) and move (parent_id always sent, null for the root).
        g.MapPatch("/default-folder-template/nodes/{id}", async (string id, HttpRequest q) =>
        {
            var j = (await JsonNode.ParseAsync(q.Body))?.AsObject() ?? new JsonObject();
            if (s.Get<Node>(id) is not { } n) return R.NotFound();
            Store.Copy(j.Deserialize<AdminDefaultFolderTemplateNodeUpdateRequest>(Store.O), n);
            if (j.ContainsKey("sort_order"))
            {
                // The node takes the asked place among its siblings, which are numbered again from 0.
                var siblings = s.Siblings(n).Where(x => x != n).OrderBy(x => x.SortOrder).ToList();
                siblings.Insert(Math.Clamp(n.SortOrder, 0, siblings.Count), n);
                Store.Renumber(siblings, ordered: true);
            }
            if (j.ContainsKey("system_role")) (n.SystemRole, n.NamingStageCode) = ((string?)j["system_role"], (string?)j["naming_stage_code"]);
            if (j.ContainsKey("parent_id") && s.Get<Node>((string?)j["parent_id"]) is var to && (to is null || !Store.Within(n, to)))
            {
                var left = s.Siblings(n).Where(x => x != n).ToList();
                s.NodeParent(n)?.Children.Remove(n);
                to?.Children.Add(n);
                Store.Renumber(left);
                n.SortOrder = int.MaxValue;
                Store.Renumber(s.Siblings(n));
            }
            return R.Ok(n);
        });
        g.MapDelete("/default-folder-template/nodes/{id}", (string id) =>
        {
            if (s.Get<Node>(id) is not { } n) return R.NotFound();
            var left = s.Siblings(n).Where(x => x != n).ToList();
            s.NodeParent(n)?.Children.Remove(n);
            s.L<Node>().RemoveAll(x => Store.Within(n, x));
            Store.Renumber(left);
            return R.Done;
        });
        // Every folder of the department's project layout, with the roles stored for it.
        g.MapGet("/default-folder-template/write-roles", (string? department_id) => s.Under<Node>(department_id).Where(n => n.LayoutScope == "project")
            .Select(n => new AdminFolderWriteRoleItem { NodeId = n.Id, RoleIds = s.Keep<List<AdminFolderWriteRoleItem>>("write-roles:" + department_id).FirstOrDefault(x => x.NodeId == n.Id)?.RoleIds ?? [] }).ToList());
        g.MapPut("/default-folder-template/write-roles", (string? department_id, AdminFolderWriteRolesUpdateRequest r) => s.Sets["write-roles:" + department_id] = r.Items);
        // Every section of the department's project template, with the folder stored for it.
        g.MapGet("/default-folder-template/archive-mappings", (string? department_id) => s.Under<AdminDefaultProjectTemplateSection>(department_id).OrderBy(x => x.SortOrder)
            .Select(x => new AdminArchiveMappingItem { SectionId = x.Id, FolderNodeId = s.Keep<List<AdminArchiveMappingItem>>("archive:" + department_id).FirstOrDefault(m => m.SectionId == x.Id)?.FolderNodeId }).ToList());
        g.MapPut("/default-folder-template/archive-mappings", (string? department_id, AdminArchiveMappingsUpdateRequest r) => s.Sets["archive:" + department_id] = r.Mappings);

        g.MapGet("/naming-standard/stages", (string? department_id) => s.Under<NamingStage>(department_id).OrderBy(x => x.SortOrder).ToList());
        g.MapPost("/naming-standard/stages", (NamingStageCreateRequest r) =>
            s.Add(Store.Copy(r, new NamingStage { Department = r.DepartmentId, SortOrder = s.Under<NamingStage>(r.DepartmentId).Count() }), r.DepartmentId ?? ""));
        g.MapPatch("/naming-standard/stages/{id}", (string id, NamingStageUpdateRequest r) => s.Patch<NamingStage>(id, r));
        g.MapDelete("/naming-standard/stages/{id}", (string id) => s.Del<NamingStage>(id));
        g.MapGet("/naming-standard/settings", (string? department_id) => s.Naming(department_id));
        g.MapPut("/naming-standard/settings", (string? department_id, NamingSettingsUpdateRequest r) => Store.Copy(r, s.Naming(department_id)));
        g.MapPost("/naming-standard/check", (NamingCheckRequest r) => s.CheckName(r));
        g.MapGet("/naming-rules", (string? department_id) => new AdminNamingRuleList
        {
            DepartmentId = department_id ?? "", Rules = s.L<AdminNamingRule>().Where(x => x.DepartmentId == (department_id ?? "")).ToList(),
        });
        g.MapPost("/naming-rules", (CreateNamingRuleRequest r) => s.Add(Store.Copy(r, new AdminNamingRule())));
        g.MapPatch("/naming-rules/{id}", (string id, UpdateNamingRuleRequest r) => s.Patch<AdminNamingRule>(id, r));
        g.MapDelete("/naming-rules/{id}", (string id) => s.Del<AdminNamingRule>(id));
        g.MapGet("/nav-labels", (string? department_id) => new AdminNavLabelList
        {
            DepartmentId = department_id ?? "", MaxLength = Store.NavLabelMax,
            Entries = Store.NavItems.Select(x => new AdminNavLabel { NavId = x.Key, DefaultLabel = x.Value, Label = s.Keep<List<AdminNavLabel>>("nav:" + department_id).FirstOrDefault(l => l.NavId == x.Key)?.Label }).ToList(),
        });
        g.MapPut("/nav-labels/{navId}", (string navId, string? department_id, UpdateNavLabelRequest r) =>
        {
            if (r.Label?.Length > Store.NavLabelMax) return R.Err(422, $"A label has at most {Store.NavLabelMax} characters");
            var list = s.Keep<List<AdminNavLabel>>("nav:" + department_id);
            list.RemoveAll(x => x.NavId == navId);
            var label = new AdminNavLabel { NavId = navId, DefaultLabel = Store.NavItems.GetValueOrDefault(navId, navId), Label = string.IsNullOrEmpty(r.Label) ? null : r.Label };
            if (label.Label != null) list.Add(label);
            return R.Ok(label);
        });
    }
}

public sealed partial class Store
{
    /// <summary>The longest nav label override accepted.</summary>
    public const int NavLabelMax = 40;
    /// <summary>The workspace's standard nav items (the shell modules' ids) and their default labels.</summary>
    public static readonly Dictionary<string, string> NavItems = new()
    {
        ["dashboard"] = "Ana sayfa", ["files"] = "Files", ["projects"] = "Proje Yönetimi", ["meetings"] = "Toplantılar", ["management"] = "Paneller",
    };
    public static bool Active(AdminIpBan b) => b.ExpiresAt is null || Dt(b.ExpiresAt) > DateTimeOffset.UtcNow;
    public bool InDepts(string userId, string? departmentIds) =>
        string.IsNullOrEmpty(departmentIds) || departmentIds.Split(',').Any(d => Members(d).Any(m => m.UserId == userId));
    public AdminDefaultProjectTemplateTask? TemplateTask(string id) => L<AdminDefaultProjectTemplateSection>().SelectMany(x => x.Tasks).FirstOrDefault(t => t.Id == id);
    public Node? NodeParent(Node n) => L<Node>().FirstOrDefault(x => x.Children.Contains(n));
    /// <summary>Numbers sibling nodes 0, 1, 2... in their order (by SortOrder unless already ordered).</summary>
    public static void Renumber(IEnumerable<Node> nodes, bool ordered = false)
    {
        var i = 0;
        foreach (var x in (ordered ? nodes : nodes.OrderBy(x => x.SortOrder)).ToList()) x.SortOrder = i++;
    }
    public IEnumerable<Node> Siblings(Node n) => NodeParent(n)?.Children
        ?? Under<Node>(Of.GetValueOrDefault(n.Id)).Where(x => NodeParent(x) is null && x.LayoutScope == n.LayoutScope);
    public static bool Within(Node root, Node x) => root == x || root.Children.Any(c => Within(c, x));
    public NamingSettings Naming(string? departmentId) => With(Keep<NamingSettings>("naming:" + departmentId), n => n.DepartmentId = departmentId ?? "");

    public List<AdminLeaderboardPeriod> Periods()
    {
        var resets = L<AdminLeaderboardReset>();
        return Enumerable.Range(0, resets.Count + 1).Select(i => new AdminLeaderboardPeriod
        {
            Id = i == 0 ? "first" : resets[i - 1].Id, StartDate = i == 0 ? null : resets[i - 1].ResetDate, EndDate = i < resets.Count ? resets[i].ResetDate : null,
            IsCurrent = i == resets.Count, Label = $"{(i == 0 ? "start" : Day(resets[i - 1].ResetDate))} - {(i < resets.Count ? Day(resets[i].ResetDate) : "now")}",
        }).ToList();
    }

    /// <summary>Finds a stage code among the name's parts and checks the episode prefix.</summary>
    public NamingCheckResult CheckName(NamingCheckRequest r)
    {
        var prefix = r.EpisodeCode ?? Naming(r.DepartmentId).EpisodeCodePrefix;
        var parts = Path.GetFileNameWithoutExtension(r.FileName).Split('_', '-', '.', ' ');
        var stage = Under<NamingStage>(r.DepartmentId).Where(x => x.IsEnabled).FirstOrDefault(x => parts.Contains(x.Code, StringComparer.OrdinalIgnoreCase));
        var ok = stage != null && r.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        // A name built the department's way: its prefix, an enabled stage's code and a version.
        var example = Under<NamingStage>(r.DepartmentId).Where(x => x.IsEnabled).OrderBy(x => x.SortOrder).FirstOrDefault()?.Code;
        return new NamingCheckResult
        {
            FileName = r.FileName, IsValid = ok, Stage = stage?.Code, Level = stage is null ? null : stage.IsPlanLevel ? "plan" : "scene",
            Scene = parts.Select(p => int.TryParse(p, out var n) ? n : (int?)null).FirstOrDefault(n => n != null),
            Version = parts.FirstOrDefault(p => p.Length > 1 && p[0] is 'v' or 'V' && p[1..].All(char.IsDigit)),
            Reason = ok ? null : stage is null ? "No naming stage code in the name" : $"The name must start with {prefix}",
            ExpectedExample = ok ? null : example is null ? "no stage is enabled" : $"{prefix}01_{example}_010_v01{Path.GetExtension(r.FileName)}",
        };
    }

    public DailyReport DailyReport(string date, string? departmentIds)
    {
        var ids = departmentIds?.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList() ?? [];
        return new DailyReport
        {
            Date = date, DepartmentIds = ids, DepartmentNames = ids.Select(d => Get<Department>(d)?.Name ?? d).ToList(),
            Users = L<User>().Where(u => InDepts(u.Id, departmentIds)).Select(u =>
            {
                var acts = L<Act>().Where(a => a.UserId == u.Id && a.CreatedAt.StartsWith(date)).ToList();
                List<TaskActivityReport> Acts(string kind) => acts.Where(a => a.Kind == kind).Select(a => Copy(a, new TaskActivityReport())).ToList();
                return new DailyReportUser
                {
                    UserId = u.Id, UserName = u.DisplayName, UserAvatar = u.AvatarPath, TasksCreated = Acts("created"), TasksStatusChanged = Acts("status"),
                    TasksAssigned = Acts("assigned"), TasksTitleUpdated = Acts("title"), TasksMovedSection = Acts("section"),
                    FilesUploaded = Files().Where(f => f.UploaderId == u.Id && f.CreatedAt.StartsWith(date)).Select(f => Copy(f, new FileUploadReport { FileId = f.Id })).ToList(),
                    MessagesSent = L<Message>().Where(m => m.SenderId == u.Id && m.ChannelId != null && m.CreatedAt.StartsWith(date))
                        .Select(m => Copy(m, new ChannelMessageReport { ChannelName = Get<Channel>(m.ChannelId)?.Name })).ToList(),
                };
            }).ToList(),
        };
    }

    public List<AdminSession> AdminSessions(string? date, string? userId, string? departmentIds) => L<Sess>()
        .Where(x => (date is null || x.StartedAt.StartsWith(date)) && (userId is null || x.UserId == userId) && InDepts(x.UserId, departmentIds))
        .GroupBy(x => (x.UserId, Day: Day(x.StartedAt))).Select(day =>
        {
            var u = Get<User>(day.Key.UserId);
            var devices = day.GroupBy(x => (x.IpAddress, x.Platform)).Select(d => new AdminDevice
            {
                IpAddress = d.Key.IpAddress, Platform = d.Key.Platform, IsActive = d.Any(x => x.EndedAt is null), TotalDurationSeconds = d.Sum(x => x.Seconds),
                Sessions = d.Select(x => new AdminDeviceSessionDetail { StartedAt = x.StartedAt, EndedAt = x.EndedAt, DurationSeconds = x.EndedAt is null ? null : x.Seconds, LogoutType = x.LogoutType }).ToList(),
                FocusStats = Blocks.Where(b => d.Any(x => x.Id == b.B.SessionId)).GroupBy(b => b.B.AppName ?? b.B.AppCategory ?? "")
                    .Select(a => new AdminFocusStat { App = a.Key, DurationSeconds = a.Sum(b => (int)(b.B.EndedAt - b.B.StartedAt).TotalSeconds) }).ToList(),
            }).ToList();
            return new AdminSession
            {
                UserId = day.Key.UserId, UserEmail = u?.Email, UserDisplayName = u?.DisplayName, Date = day.Key.Day,
                DeviceCount = devices.Count, TotalDurationSeconds = devices.Sum(d => d.TotalDurationSeconds), Devices = devices,
            };
        }).ToList();
}
