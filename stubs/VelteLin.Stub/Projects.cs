// Stand-in for the VelteLin backend (not the real server): departments (read side), projects,
// members, sections, board columns, tasks with comments, attachments, reminders and approvals,
// project content (chat, folders, subtitles, comments, revision videos, video comments and the
// video-review room /ws/video-review/{fileId} that passes them to the other reviewers),
// calendar, stops and the director panel.
using VelteLin.Core.Models;

namespace VelteLin.Stub;

public static class ProjectsApi
{
    public static void Map(RouteGroupBuilder g, Store s)
    {
        g.MapGet("/departments", () => s.L<Department>()
            .Where(d => s.IsAdmin(s.Me) || d.IsActive && s.Members(d.Id).Any(m => m.UserId == s.Me.Id)).Select(s.DeptView).ToList());
        g.MapGet("/departments/{id}", (string id) => R.Ok(s.Get<Department>(id) is { } d ? s.DeptView(d) : null));

        g.MapGet("/projects", (string? department_id) => s.L<Project>().Where(p => s.CanSee(p) && Store.InDept(p.DepartmentId, department_id)).Select(s.ProjView).ToList());
        g.MapPost("/projects", (CreateProjectRequest r) => s.ProjView(s.CreateProject(r)));
        g.MapGet("/projects/{id}", (string id) => R.Ok(s.Proj(id) is { } p && s.CanSee(p) ? s.ProjView(p) : null));
        g.MapPatch("/projects/{id}", (string id, UpdateProjectRequest r) => s.Patch<Project>(id, r, s.ProjView));
        g.MapDelete("/projects/{id}", (string id, bool? delete_files) =>
        {
            if (s.Proj(id) is not { } p) return R.NotFound();
            if (delete_files == true && p.FolderId != null) s.Trash(p.FolderId);
            s.L<ProjectTask>().RemoveAll(t => t.ProjectId == id);
            return s.Del<Project>(id);
        });
        g.MapPost("/projects/{id}/favorite", (string id) => s.Fav("project", id, true));
        g.MapDelete("/projects/{id}/favorite", (string id) => s.Fav("project", id, false));
        g.MapGet("/projects/{id}/members", (string id) => R.Ok(s.Proj(id)?.Members));
        g.MapPost("/projects/{id}/members", (string id, AddProjectMemberRequest r) => R.Ok(s.Proj(id) is { } p ? s.AddMember(p, r.UserId) : null));
        g.MapDelete("/projects/{id}/members/{uid}", (string id, string uid) => s.Edit<Project>(id, p => p.Members.RemoveAll(m => m.Id == uid)));
        g.MapGet("/projects/{id}/roles", (string id) => s.L<AdminRole>().Where(r => s.Flags.Contains($"prole:{id}:{r.Id}")).Select(r => Store.Copy(r, new RoleSimple())).ToList());
        g.MapPost("/projects/{id}/roles", (string id, AddProjectAllowedRoleRequest r) =>
        {
            if (s.Proj(id) is null || s.Get<AdminRole>(r.RoleId) is not { } role) return R.NotFound();
            s.Flags.Add($"prole:{id}:{role.Id}");
            return R.Ok(Store.Copy(role, new RoleSimple()));
        });
        g.MapDelete("/projects/{id}/roles/{rid}", (string id, string rid) => s.Flags.Remove($"prole:{id}:{rid}") ? R.Done : R.NotFound());
        g.MapGet("/projects/{id}/sections", (string id) => R.Ok(s.Proj(id)?.Sections.OrderBy(x => x.SortOrder).ToList()));
        g.MapPost("/projects/{id}/sections", (string id, CreateSectionRequest r) =>
            R.Ok(s.Proj(id) is { } p ? Store.With(Store.CopyNew<ProjectSection>(r), p.Sections.Add) : null));
        g.MapPatch("/projects/{id}/sections/{sid}", (string id, string sid, UpdateSectionRequest r) =>
            R.Ok(s.Proj(id)?.Sections.FirstOrDefault(x => x.Id == sid) is { } x ? Store.Copy(r, x) : null));
        g.MapDelete("/projects/{id}/sections/{sid}", (string id, string sid) => s.Edit<Project>(id, p => p.Sections.RemoveAll(x => x.Id == sid)));
        g.MapPut("/projects/{id}/board-columns", (string id, List<BoardColumn> cols) =>
            s.Edit<Project>(id, p => p.BoardColumns = cols.Select(c => Store.Stamp(c)).ToList(), p => p.BoardColumns));

        g.MapGet("/tasks", (string? project_id, string? assignee_id, string? department_id) => s.L<ProjectTask>()
            .Where(t => (project_id is null || t.ProjectId == project_id) && (assignee_id is null || t.AssigneeId == assignee_id)
                && s.Proj(t.ProjectId) is { } p && s.CanSee(p) && Store.InDept(p.DepartmentId, department_id)
                && (!t.IsPrivate || t.AssigneeId == s.Me.Id || p.OwnerId == s.Me.Id || s.IsAdmin(s.Me)))
            .Select(s.TaskView).ToList());
        g.MapPost("/tasks", (CreateTaskRequest r) => s.Proj(r.ProjectId) is null ? R.Err(404, "Project not found") : R.Ok(s.TaskView(s.NewTask(r))));
        g.MapGet("/tasks/{id}", (string id) => R.Ok(s.Get<ProjectTask>(id) is { } t ? s.TaskView(t) : null));
        g.MapPatch("/tasks/{id}", (string id, UpdateTaskRequest r) => s.UpdateTask(id, r));
        g.MapDelete("/tasks/{id}", (string id) => s.L<ProjectTask>().RemoveAll(t => t.Id == id || t.ParentTaskId == id) > 0 ? R.Done : R.NotFound());
        g.MapPost("/tasks/{id}/done-approval", (string id, TaskDoneApprovalRequest r) => s.Approve(id, r.Action));
        g.MapGet("/tasks/{id}/comments", (string id) => s.Under<TaskComment>(id).ToList());
        g.MapPost("/tasks/{id}/comments", (string id, CreateTaskCommentRequest r) =>
        {
            if (s.Get<ProjectTask>(id) is not { } t) return R.NotFound();
            var c = s.Add(new TaskComment
            {
                TaskId = id, AuthorId = s.Me.Id, AuthorName = s.Me.DisplayName, Content = r.Content,
                Attachments = s.FilesOf(r.AttachmentFileIds).Select(f => Store.Copy(f, new TaskCommentAttachment { FileId = f.Id })).ToList(),
            }, id);
            void Set(Notification n) => (n.ProjectId, n.TaskId) = (t.ProjectId, t.Id);
            s.Notify(t.AssigneeId, "task_comment", $"{s.Me.DisplayName} commented on {t.Title}", r.Content, Set);
            foreach (var uid in (r.MentionedUserIds ?? []).Where(u => u != t.AssigneeId)) s.Notify(uid, "mention", $"{s.Me.DisplayName} mentioned you", r.Content, Set);
            return R.Ok(c);
        });
        g.MapGet("/tasks/{id}/attachments", (string id) => R.Ok(s.Get<ProjectTask>(id) is { } t ? s.Attachments(t) : null));
        g.MapPost("/tasks/{id}/attachments", (string id, AddTaskAttachmentRequest r) =>
            R.Ok(s.Get<ProjectTask>(id) is { } t && s.Get<AppFile>(r.FileId) != null
                ? s.Attachments(Store.With(t, t => { if (!t.AttachmentIds.Contains(r.FileId)) t.AttachmentIds.Add(r.FileId); })).First(a => a.FileId == r.FileId) : null));
        g.MapDelete("/tasks/{id}/attachments/{fid}", (string id, string fid) => s.Edit<ProjectTask>(id, t => t.AttachmentIds.Remove(fid)));
        g.MapGet("/tasks/{id}/breakdown-status", (string id) => R.Ok(s.Get<ProjectTask>(id) is { } t ? new BreakdownStatus
        {
            IsBreakdownTask = t.TaskType == "breakdown", ValidAttachmentCount = t.AttachmentIds.Count,
            RequirementsMet = t.TaskType != "breakdown" || t.AttachmentIds.Count > 0,
        } : null));
        g.MapGet("/projects/{pid}/tasks/{id}/attachments-folder", (string pid, string id) => R.Ok(s.Proj(pid) is { } p && s.Get<ProjectTask>(id) is { } t
            ? new TaskAttachmentsFolder { FolderId = s.FolderFor("task:" + id, t.Title, p.FolderId) } : null));
        g.MapGet("/tasks/{id}/reminders", (string id) => s.Under<TaskReminder>(id).ToList());
        g.MapPost("/tasks/{id}/reminders", (string id, CreateTaskReminderRequest r) => s.Add(Store.Copy(r, new TaskReminder { TaskId = id }), id));
        g.MapDelete("/tasks/{id}/reminders/{rid}", (string id, string rid) => s.Del<TaskReminder>(rid));
        g.MapGet("/tasks/{id}/delivery-targets", (string id) => s.Keep<List<DeliveryTarget>>("targets:" + id));
        g.MapPut("/tasks/{id}/delivery-targets", (string id, List<DeliveryTarget> targets) => s.Sets["targets:" + id] = targets);
        g.MapPatch("/tasks/{id}/files/{fid}/output", (string id, string fid, Bag r) => s.Edit<AppFile>(fid, f => f.OutputKey = r.OutputKey ?? "default"));

        g.MapGet("/projects/{id}/chat-channel", (string id) => R.Ok(s.Proj(id) is { } p ? s.ChannelFor("chat:" + id, p.Name, p.DepartmentId) : null));
        g.MapGet("/projects/{id}/content-folders", (string id) => R.Ok(s.Proj(id) is { } p ? new ProjectContentFolders
        {
            SubtitlesFolderId = s.FolderFor("subtitles:" + id, "Subtitles", p.FolderId),
            ScriptsFolderId = s.FolderFor("scripts:" + id, "Scripts", p.FolderId),
            MusicFolderId = s.FolderFor("music:" + id, "Music", p.FolderId),
        } : null));
        g.MapGet("/projects/{id}/subtitle-languages", (string id) => s.Keep<List<ProjectSubtitleLanguage>>("subs:" + id).Select(s.SubView).ToList());
        g.MapPost("/projects/{id}/subtitle-languages/{code}", (string id, string code) => R.Ok(s.Proj(id) is { } p ? s.SubView(s.SubLang(p, code)) : null));
        g.MapPatch("/projects/{id}/subtitle-languages/{code}", (string id, string code, UpdateProjectSubtitleLanguageRequest r) =>
            R.Ok(s.Proj(id) is { } p ? s.SubView(Store.Copy(r, s.SubLang(p, code))) : null));
        g.MapGet("/projects/{id}/content/{kind}/comments", (string id, string kind, string? language) => s.Under<ProjectContentComment>($"{id}|{kind}|{language}").ToList());
        g.MapPost("/projects/{id}/content/{kind}/comments", (string id, string kind, string? language, CreateProjectContentCommentRequest r) =>
            s.Add(Store.Copy(r, new ProjectContentComment { AuthorId = s.Me.Id, AuthorName = s.Me.DisplayName, AuthorAvatarPath = s.Me.AvatarPath }), $"{id}|{kind}|{language}"));
        g.MapDelete("/projects/{id}/content/comments/{cid}", (string id, string cid) => s.Del<ProjectContentComment>(cid));
        g.MapPost("/projects/{id}/content/{kind}/task", (string id, string kind, SetContentTaskRequest r) =>
        {
            // The project keeps one task per content kind in ScriptsTaskId, SubtitlesTaskId or MusicTaskId.
            var prop = typeof(Project).GetProperty(char.ToUpperInvariant(kind[0]) + kind[1..] + "TaskId");
            if (s.Proj(id) is not { } p || prop is null) return R.NotFound();
            var t = s.Get<ProjectTask>(prop.GetValue(p) as string) ?? s.NewTask(new CreateTaskRequest { ProjectId = id, Title = kind });
            prop.SetValue(p, t.Id);
            s.UpdateTask(t.Id, Store.Copy(r, new UpdateTaskRequest()));
            return R.Ok(new ContentTaskResponse { Task = s.TaskView(t), Project = s.ProjView(p) });
        });
        g.MapGet("/projects/{id}/revisions-folder", (string id) => R.Ok(s.Proj(id) is { } p
            ? new RevisionsFolderResponse { FolderId = s.FolderFor("revisions:" + id, "Revisions", p.FolderId) } : null));
        g.MapGet("/projects/{id}/revision-videos", (string id) => s.Under<ProjectRevisionVideo>(id).OrderBy(v => v.SortOrder).ToList());
        g.MapPost("/projects/{id}/revision-videos", (string id, AddProjectRevisionVideoRequest r) => R.Ok(s.Get<AppFile>(r.FileId) is { } f && s.Proj(id) != null
            ? s.Add(new ProjectRevisionVideo { FileId = f.Id, FileName = f.Name, MimeType = f.MimeType, SizeBytes = f.SizeBytes, SortOrder = s.Under<ProjectRevisionVideo>(id).Count() }, id)
            : null));
        g.MapPatch("/projects/{id}/revision-videos/{vid}/activate", (string id, string vid) => s.Edit<ProjectRevisionVideo>(vid, v =>
        {
            foreach (var x in s.Under<ProjectRevisionVideo>(id)) x.IsActive = x == v;
            if (s.Proj(id) is { } p) p.RevisionVideoFileId = v.FileId;
        }));
        g.MapPatch("/projects/{id}/revision-videos/{vid}/lock", (string id, string vid, SetProjectRevisionVideoLockRequest r) =>
            s.Edit<ProjectRevisionVideo>(vid, v => v.IsLocked = r.Locked));
        g.MapDelete("/projects/{id}/revision-videos/{vid}", (string id, string vid) => s.Del<ProjectRevisionVideo>(vid));
        g.MapGet("/files/{id}/comments", (string id) => s.Under<VideoComment>(id).OrderBy(c => c.TimecodeSeconds).ToList());
        g.MapPost("/files/{id}/comments", (string id, CreateVideoCommentRequest r) =>
            s.ToReview(id, "comment_created", s.Add(s.NewVideoComment(r.Content, r.TimecodeSeconds, r.AttachmentFileIds), id)));
        g.MapPatch("/files/{id}/comments/{cid}", (string id, string cid, UpdateVideoCommentRequest r) =>
            s.Patch<VideoComment>(cid, r, c => s.ToReview(id, "comment_updated", c)));
        g.MapDelete("/files/{id}/comments/{cid}", (string id, string cid) => s.L<VideoComment>().RemoveAll(c => c.Id == cid) > 0
            ? R.Ok(s.ToReview(id, "comment_deleted", new OkResponse { Ok = true }, cid)) : R.NotFound());
        g.MapPost("/files/{id}/frame-revision-task", (string id, CreateVideoFrameRevisionRequest r) =>
        {
            if (s.ProjectOfFile(id) is not { } pid) return R.Err(404, "The video belongs to no project");
            var t = s.NewTask(new CreateTaskRequest
            {
                ProjectId = pid, Title = r.Title, Description = r.Content, SectionId = r.SectionId, AssigneeId = r.AssigneeId, DueDate = r.DueDate, AttachmentFileIds = [r.FrameFileId],
            });
            var c = s.Add(s.NewVideoComment(r.Content ?? r.Title, r.TimecodeSeconds, [r.FrameFileId]), id);
            (c.TaskId, c.RevisionKind) = (t.Id, r.RevisionKind);
            s.ToReview(id, "comment_created", c);
            return R.Ok(new VideoFrameRevisionResult { TaskId = t.Id, FrameFileId = r.FrameFileId, Comment = c });
        });
        g.MapGet("/projects/{id}/task-activity", (string id, int? limit) => s.L<Act>().Where(a => a.ProjectId == id).Reverse().Take(limit ?? 20)
            .Select(a => Store.Copy(a, new ProjectTaskActivity { Action = a.Kind })).ToList());
        g.MapGet("/projects/{id}/task-videos", (string id) => s.L<ProjectTask>().Where(t => t.ProjectId == id)
            .SelectMany(t => s.FilesOf(t.AttachmentIds).Where(f => f.MimeType?.StartsWith("video/") == true)
                .Select(f => new TaskVideo { Id = f.Id, TaskId = t.Id, TaskTitle = t.Title, FileId = f.Id, FileName = f.Name, CreatedAt = f.CreatedAt })).ToList());

        g.MapGet("/calendar", (string? start, string? end, string? project_id, string? department_id) => s.L<CalendarEvent>()
            .Where(e => (start is null || string.CompareOrdinal(e.EndDate ?? e.StartDate, Store.Day(start)) >= 0) && (end is null || string.CompareOrdinal(e.StartDate, Store.Day(end)) <= 0)
                && (project_id is null || e.ProjectId == project_id) && Store.InDept(e.DepartmentId, department_id)).ToList());
        g.MapPost("/calendar", (CreateCalendarEventRequest r) => s.Add(Store.Copy(r, new CalendarEvent { CreatedBy = s.Me.Id })));
        g.MapPatch("/calendar/{id}", (string id, UpdateCalendarEventRequest r) =>
            s.Patch<CalendarEvent>(id, r, e => Store.With(e, e => e.AssigneeName = s.Get<User>(e.AssigneeId)?.DisplayName)));
        g.MapDelete("/calendar/{id}", (string id) => s.Del<CalendarEvent>(id));

        g.MapGet("/department-stops/{did}", (string did) => s.Under<DepartmentStop>(did).OrderBy(x => x.SortOrder).ToList());
        g.MapPost("/department-stops/{did}", (string did, SaveDepartmentStopRequest r) =>
            s.Add(Store.Copy(r, new DepartmentStop { SortOrder = s.Under<DepartmentStop>(did).Count() }), did));
        g.MapPut("/department-stops/{did}/{sid}", (string did, string sid, SaveDepartmentStopRequest r) => s.Patch<DepartmentStop>(sid, r));
        g.MapDelete("/department-stops/{did}/{sid}", (string did, string sid) => s.Del<DepartmentStop>(sid));
        g.MapGet("/project-stops/{pid}", (string pid, int? utc_offset_minutes) =>
            R.Ok(s.Proj(pid) is { } p ? s.ProjectStops(p, DateTime.UtcNow.AddMinutes(utc_offset_minutes ?? 0).Date) : null));

        g.MapGet("/director-panel", (string department_id, string? project_id, int? days) => s.Director(department_id, project_id, days ?? 7));
        g.MapGet("/director-panel/measurements", (string department_id, string? project_id, string month) => s.Measurements(department_id, project_id, month));
        g.MapPost("/director-panel/revisions/{eventId}/classification", (string eventId, string department_id, Bag r) =>
        {
            var list = s.Keep<List<RevisionMeasurement>>("revisions:" + department_id);
            list.RemoveAll(x => x.Id == eventId);
            list.Add(new RevisionMeasurement { Id = eventId, Title = s.Get<ProjectTask>(eventId)?.Title ?? eventId, Source = r.Source, OriginDepartmentId = r.OriginDepartmentId });
            return R.Done;
        });
    }
}

public sealed partial class Store
{
    public static string Day(string x) => x.Length > 10 ? x[..10] : x;
    public IEnumerable<AppFile> FilesOf(IEnumerable<string>? ids) => (ids ?? []).Select(Get<AppFile>).OfType<AppFile>();

    public ProjectMember? AddMember(Project p, string uid)
    {
        if (Get<User>(uid) is not { } u) return null;
        var m = p.Members.FirstOrDefault(x => x.Id == uid);
        if (m is null) p.Members.Add(m = new ProjectMember { Id = uid, DisplayName = u.DisplayName, AvatarPath = u.AvatarPath, IsOwner = uid == p.OwnerId });
        return m;
    }

    /// <summary>A new project gets its folder, members and the department template's columns, sections and tasks.</summary>
    public Project CreateProject(CreateProjectRequest r)
    {
        var p = Add(Copy(r, new Project { OwnerId = Me.Id, OwnerName = Me.DisplayName }));
        p.FolderId = NewFolder(p.Name, null, "project", p.DepartmentId).Id;
        p.EnabledFeatures = [.. Get<Department>(p.DepartmentId)?.StoredFeatures ?? []];
        foreach (var uid in (r.MemberIds ?? []).Append(Me.Id).Distinct()) AddMember(p, uid);
        p.BoardColumns = Under<AdminDefaultBoardColumn>(p.DepartmentId).OrderBy(c => c.SortOrder).Select(CopyNew<BoardColumn>).ToList();
        foreach (var sec in Under<AdminDefaultProjectTemplateSection>(p.DepartmentId).OrderBy(x => x.SortOrder))
        {
            var section = With(CopyNew<ProjectSection>(sec), p.Sections.Add);
            foreach (var tt in sec.Tasks.OrderBy(x => x.SortOrder))
            {
                var t = NewTask(new CreateTaskRequest { ProjectId = p.Id, Title = tt.Title, SectionId = section.Id, AssigneeId = tt.AssigneeId, StartDate = tt.StartDate, DueDate = tt.DueDate });
                (t.TaskType, t.VideoPriority) = (tt.TaskType, tt.VideoPriority);
                FromTemplate[t.Id] = tt.Id;
            }
        }
        return p;
    }

    public ProjectTask NewTask(CreateTaskRequest r)
    {
        var p = Proj(r.ProjectId)!;
        var t = Add(Copy(r, new ProjectTask
        {
            Status = p.BoardColumns.OrderBy(c => c.SortOrder).FirstOrDefault()?.ColumnId ?? "todo",
            TaskType = r.EnableVideoUpload ? "video_upload" : null,
            SortOrder = L<ProjectTask>().Count(x => x.ProjectId == p.Id), StatusChangedAt = Now, AttachmentIds = r.AttachmentFileIds ?? [],
        }));
        if (t.VideoPriority < 1) t.VideoPriority = 1;
        t.AssigneeName = Get<User>(t.AssigneeId)?.DisplayName;
        Activity(t, "created", null, t.Title);
        NotifyAssigned(t);
        return t;
    }

    void NotifyAssigned(ProjectTask t) =>
        Notify(t.AssigneeId, "task_assigned", $"{Me.DisplayName} assigned you {t.Title}", t.Title, n => (n.ProjectId, n.TaskId) = (t.ProjectId, t.Id));

    void Activity(ProjectTask t, string kind, string? old, string? now) => Add(new Act
    {
        UserId = Me.Id, ActorName = Me.DisplayName, Kind = kind, ProjectId = t.ProjectId, TaskId = t.Id, TaskTitle = t.Title, OldValue = old, NewValue = now,
    });

    public IResult UpdateTask(string id, UpdateTaskRequest r)
    {
        if (Get<ProjectTask>(id) is not { } t) return R.NotFound();
        var (status, assignee, title, section) = (t.Status, t.AssigneeId, t.Title, t.SectionId);
        Copy(r, t);
        if (r.EnableVideoUpload is { } upload) t.TaskType = upload ? "video_upload" : null;
        if (t.AssigneeId == "") t.AssigneeId = null;
        if (t.ParentTaskId == "") t.ParentTaskId = null;
        var done = DoneOf(t);
        if (t.Status != status)
        {
            t.StatusChangedAt = Now;
            Activity(t, "status", status, t.Status);
            t.DoneApprovalStatus = t.Status == done ? "pending_supervisor" : status == done ? null : t.DoneApprovalStatus;
        }
        if (t.AssigneeId != assignee)
        {
            t.AssigneeName = Get<User>(t.AssigneeId)?.DisplayName;
            Activity(t, "assigned", assignee, t.AssigneeId);
            NotifyAssigned(t);
        }
        if (t.Title != title) Activity(t, "title", title, t.Title);
        if (t.SectionId != section) Activity(t, "section", section, t.SectionId);
        return R.Ok(TaskView(t));
    }

    /// <summary>Two-step approval of a task in the done column: supervisor, then director.</summary>
    public IResult Approve(string id, string action)
    {
        if (Get<ProjectTask>(id) is not { } t) return R.NotFound();
        var next = (action, t.DoneApprovalStatus) switch
        {
            ("approve", "pending_supervisor") => "pending_director",
            ("approve", "pending_director") => "approved",
            ("reject", "pending_supervisor" or "pending_director") => "rejected",
            ("revert", _) => null,
            _ => "invalid",
        };
        if (next == "invalid") return R.Err(409, $"Cannot {action} a task whose approval is {t.DoneApprovalStatus ?? "not requested"}");
        t.DoneApprovalStatus = next;
        if (next is "rejected" or null)
        {
            var back = Proj(t.ProjectId)?.BoardColumns.Where(c => c.ColumnId != DoneOf(t)).OrderBy(c => c.SortOrder).LastOrDefault()?.ColumnId ?? "in_progress";
            Activity(t, "status", t.Status, back);
            (t.Status, t.StatusChangedAt) = (back, Now);
        }
        if (Settings.UserScoringEnabled && t.AssigneeId != null && next is "approved" or "rejected")
            Score(t.AssigneeId, "task_" + next, next == "approved" ? Settings.UserScoringPointsTaskApproved : Settings.UserScoringPointsTaskRejected, t.Title);
        return R.Ok(TaskView(t));
    }

    public List<TaskAttachment> Attachments(ProjectTask t) => FilesOf(t.AttachmentIds)
        .Select(f => Copy(f, new TaskAttachment { FileId = f.Id, TaskId = t.Id, TaskTitle = t.Title, CanonicalFileId = f.Id })).ToList();

    public ProjectSubtitleLanguage SubLang(Project p, string code)
    {
        var list = Keep<List<ProjectSubtitleLanguage>>("subs:" + p.Id);
        return list.FirstOrDefault(c => c.Code == code) ?? With(new ProjectSubtitleLanguage
        {
            Code = code, FolderId = FolderFor($"subtitles:{p.Id}:{code}", code, FolderFor("subtitles:" + p.Id, "Subtitles", p.FolderId)),
        }, list.Add);
    }
    public ProjectSubtitleLanguage SubView(ProjectSubtitleLanguage l) { l.FileCount = Files().Count(f => f.FolderId == l.FolderId); return l; }

    /// <summary>Tells the video's other reviewers (room "video:{fileId}") about a comment, and hands the value on.</summary>
    public T ToReview<T>(string fileId, string type, T value, string? deletedId = null) where T : notnull
    {
        Push(k => k.Room == "video:" + fileId && k.UserId != Me.Id,
            deletedId is null ? new { Type = type, Comment = value } : new { Type = type, CommentId = deletedId });
        return value;
    }
    public VideoComment NewVideoComment(string content, double? timecode, List<string>? fileIds) => new()
    {
        AuthorId = Me.Id, AuthorName = Me.DisplayName, Content = content, TimecodeSeconds = timecode,
        Attachments = FilesOf(fileIds).Select(f => Copy(f, new VideoCommentAttachment { FileId = f.Id })).ToList(),
    };
    public string? ProjectOfFile(string fileId) =>
        L<ProjectTask>().FirstOrDefault(t => t.AttachmentIds.Contains(fileId))?.ProjectId
        ?? L<ProjectRevisionVideo>().Where(v => v.FileId == fileId).Select(v => Of.GetValueOrDefault(v.Id)).FirstOrDefault()
        ?? L<Project>().FirstOrDefault(p => p.RevisionVideoFileId == fileId)?.Id;

    public List<ProjectStop> ProjectStops(Project p, DateTime today) => Under<DepartmentStop>(p.DepartmentId).OrderBy(x => x.SortOrder).Select(st =>
    {
        var tasks = L<ProjectTask>().Where(t => t.ProjectId == p.Id && st.TemplateTaskIds.Contains(FromTemplate.GetValueOrDefault(t.Id) ?? "")).ToList();
        var overdue = tasks.Where(t => !Completed(t) && ProjectDashboard.Date(t.DueDate) < today)
            .Select(t => (today - ProjectDashboard.Date(t.DueDate)!.Value).Days).DefaultIfEmpty(0).Max();
        return new ProjectStop
        {
            Id = st.Id, Name = st.Name, SortOrder = st.SortOrder, TaskIds = tasks.Select(t => t.Id).ToList(), TaskTitles = tasks.Select(t => t.Title).ToList(),
            LatestTaskDate = tasks.Select(t => t.DueDate).Where(d => d != null).Max(), OverdueDays = overdue,
            Status = tasks.Count > 0 && tasks.All(Completed) ? "done" : overdue > 0 ? "overdue" : "pending",
        };
    }).ToList();

    List<ProjectTask> DeptTasks(string departmentId, string? projectId) => L<ProjectTask>()
        .Where(t => Proj(t.ProjectId)?.DepartmentId == departmentId && (projectId is null || t.ProjectId == projectId)).ToList();

    public DirectorOverview Director(string departmentId, string? projectId, int days)
    {
        var tasks = DeptTasks(departmentId, projectId);
        DirectorItem I(ProjectTask t) => new()
        {
            Id = t.Id, Title = t.Title, Label = t.DoneApprovalStatus ?? t.Status, ProjectId = t.ProjectId, ProjectName = Proj(t.ProjectId)?.Name, Assignee = t.AssigneeName, Date = t.DueDate,
        };
        var projects = L<Project>().Where(p => p.DepartmentId == departmentId).ToList();
        return new DirectorOverview
        {
            Projects = projects.Select(p => new DirectorChoice { Id = p.Id, Name = p.Name }).ToList(),
            Approvals = tasks.Where(Pending).Select(I).ToList(),
            Upcoming = tasks.Where(t => ProjectDashboard.Upcoming(t, DoneOf(t), DateTime.Today, days)).Select(I).ToList(),
            Risks = tasks.Where(t => ProjectDashboard.Overdue(t, DoneOf(t), DateTime.Today)).Select(I).ToList(),
            Decisions = L<Meeting>().Where(m => m.DepartmentId == departmentId && (projectId is null || m.ProjectId == projectId))
                .SelectMany(m => m.Decisions.Where(d => d.RevokedAt is null).Select(d => new DirectorItem
                {
                    Id = d.Id, Title = d.Content, Label = m.Title, ProjectId = m.ProjectId, ProjectName = Proj(m.ProjectId)?.Name,
                    Assignee = Get<User>(d.AssigneeId)?.DisplayName, Date = d.DueAt?.ToString("yyyy-MM-dd"),
                })).ToList(),
            Videos = projects.Where(p => projectId is null || p.Id == projectId).SelectMany(p => Under<ProjectRevisionVideo>(p.Id)
                .Select(v => new DirectorItem { Id = v.Id, Title = v.FileName, ProjectId = p.Id, ProjectName = p.Name, Label = v.VideoStatus, Date = v.CreatedAt })).ToList(),
        };
    }

    public DirectorMeasurements Measurements(string departmentId, string? projectId, string month)
    {
        var tasks = DeptTasks(departmentId, projectId);
        var due = tasks.Where(t => t.DueDate?.StartsWith(month) == true).ToList();
        var onTime = due.Count(t => Completed(t) && string.CompareOrdinal(Day(t.StatusChangedAt), Day(t.DueDate!)) <= 0);
        var revisions = Keep<List<RevisionMeasurement>>("revisions:" + departmentId);
        return new DirectorMeasurements
        {
            Month = month, ApprovalCount = tasks.Count(t => t.DoneApprovalStatus == "approved" && t.StatusChangedAt.StartsWith(month)),
            Revisions = revisions, RevisionTotal = revisions.Count,
            Delivery = new DeliveryMeasurement { Count = due.Count, OnTime = onTime, Rate = due.Count == 0 ? null : (double)onTime / due.Count },
            Seasons = L<Project>().Where(p => p.DepartmentId == departmentId).Select(p => p.SeasonNumber).Distinct().Order().ToList(),
            Departments = L<Department>().Select(d => new DirectorChoice { Id = d.Id, Name = d.Name }).ToList(),
        };
    }
}
