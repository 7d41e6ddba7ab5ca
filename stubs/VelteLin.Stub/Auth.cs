// Stand-in for the VelteLin backend (not the real server): sign-in, the signed-in user, users and
// presence, activity sessions, breaks, scores, announcements, roles and MCP keys.
using VelteLin.Core.Models;

namespace VelteLin.Stub;

public static class AuthApi
{
    public static void Map(RouteGroupBuilder g, Store s)
    {
        g.MapPost("/auth/login", (LoginRequest r, HttpContext c) =>
        {
            var u = s.L<User>().FirstOrDefault(x => x.Email.Equals(r.Email.Trim(), StringComparison.OrdinalIgnoreCase));
            var ip = c.Connection.RemoteIpAddress?.ToString();
            if (s.L<AdminIpBan>().Any(b => b.IpAddress == ip && (b.ExpiresAt is null || Store.Dt(b.ExpiresAt) > DateTimeOffset.UtcNow)))
                return R.Err(403, "This address is banned");
            var st = s.Settings;
            var since = DateTimeOffset.UtcNow.AddMinutes(-st.LoginLockoutWindowMinutes);
            if (st.LoginBruteforceProtectionEnabled && s.L<AdminEvent>().Count(e => e.Action == "login" && e.Outcome == "failure"
                    && e.ActorIdentifier == r.Email && Store.Dt(e.OccurredAt) > since) >= st.LoginMaxAttempts)
                return R.Err(429, "Too many failed sign-ins; try again later");
            var ok = u != null && Store.CheckPassword(u, r.Password);
            s.Audit("auth", "login", ok ? "success" : "failure", r.Email, u?.DisplayName);
            if (!ok) return R.Err(401, "Incorrect email or password");
            return u!.IsActive ? R.Ok(s.Issue(u)) : R.Err(403, "This account is not active");
        });
        g.MapPost("/auth/register", (RegisterRequest r) =>
        {
            var invite = s.L<AdminInviteCreateResponse>().FirstOrDefault(i => i.Token == r.InviteToken && Store.Dt(i.ExpiresAt) > DateTimeOffset.UtcNow);
            if (!s.Settings.RegistrationEnabled && invite is null) return R.Err(403, "Registration is disabled");
            if (string.IsNullOrWhiteSpace(r.Email) || string.IsNullOrEmpty(r.Password)) return R.Err(422, "Email and password are required");
            if (s.L<User>().Any(x => x.Email.Equals(r.Email.Trim(), StringComparison.OrdinalIgnoreCase))) return R.Err(409, "This email is already registered");
            if (invite != null) s.L<AdminInviteCreateResponse>().Remove(invite);
            // The first account of an empty server becomes its admin.
            var u = s.CreateUser(r.Email, r.Password, string.IsNullOrWhiteSpace(r.DisplayName) ? r.Email : r.DisplayName, s.L<User>().Count == 0);
            s.Audit("auth", "register", "success", u.Email, u.DisplayName);
            return R.Ok(Store.Copy(u, new RegisterResponse()));
        });
        g.MapPost("/auth/refresh", (RefreshRequest r) =>
            s.Refresh.TryGetValue(r.RefreshToken, out var uid) && s.Get<User>(uid) is { IsActive: true } u
                ? R.Ok(s.Issue(u)) : R.Err(401, "Invalid refresh token"));
        g.MapGet("/auth/registration-enabled", () => new RegistrationEnabledResponse
        {
            RegistrationEnabled = s.Settings.RegistrationEnabled, BootstrapRequired = s.L<User>().Count == 0,
        });
        g.MapGet("/auth/site-config", () => Store.Copy(s.Settings, new SiteConfig()));
        g.MapGet("/auth/me", () => s.MeOf(s.Me));
        g.MapPatch("/auth/me", (UpdateMeRequest r) => s.MeOf(Store.Copy(r, s.Me)));
        g.MapPatch("/auth/me/status", (UpdateStatusRequest r) =>
        {
            s.Me.ManualStatus = string.IsNullOrWhiteSpace(r.ManualStatus) ? null : r.ManualStatus;
            s.PushPresence(s.Me);
            return s.MeOf(s.Me);
        });
        g.MapPost("/auth/change-password", (ChangePasswordRequest r) =>
        {
            if (!Store.CheckPassword(s.Me, r.CurrentPassword)) return R.Err(400, "The current password is incorrect");
            Store.SetPassword(s.Me, r.NewPassword);
            return R.Done;
        });
        g.MapPatch("/auth/me/activity-tracking-opt-out", (ActivityTrackingOptOutRequest r) =>
            new ActivityTrackingOptOutResponse { OptOut = s.Me.ActivityTrackingOptOut = r.OptOut });
        g.MapDelete("/auth/me/activity-data", () =>
        {
            s.Blocks.RemoveAll(b => b.Uid == s.Me.Id);
            s.L<Sess>().RemoveAll(x => x.UserId == s.Me.Id);
            return R.Done;
        });
        // The website's contact form (no sign-in): the admin panel's Contact section lists what it stores.
        g.MapPost("/contact", (ContactMessage r) => s.Add(new ContactMessage { Name = r.Name, Email = r.Email, Subject = r.Subject, Message = r.Message }));
        g.MapPost("/client-crashes", (ClientCrashReport r) =>
        {
            s.Add(new AdminErrorLog
            {
                Level = r.IsTerminating ? "critical" : "error", Category = "client", Message = r.Message, Traceback = r.Traceback,
                Context = $"{r.Source} {r.AppVersion} {r.Os} {r.MachineName}".Trim(), UserId = s.Me.Id, UserDisplayName = s.Me.DisplayName,
            });
            return R.Done;
        });

        TrackingConfig Tracking(string? clientSessionId = null) => Store.Copy(s.Settings, new TrackingConfig
        {
            Enabled = !s.Me.ActivityTrackingOptOut, OptOut = s.Me.ActivityTrackingOptOut, ClientSessionId = clientSessionId,
            IdleThresholdSeconds = s.Settings.BreakIdleSeconds,
        });
        g.MapGet("/sessions/tracking-config", () => Tracking());
        g.MapPost("/sessions/start", (SessionStartRequest r, HttpContext c) =>
        {
            var x = s.Add(new Sess { UserId = s.Me.Id, Platform = r.Platform, IpAddress = c.Connection.RemoteIpAddress?.ToString() });
            return new SessionStartResponse { SessionId = x.Id, Tracking = Tracking(r.ClientSessionId) };
        });
        g.MapPost("/sessions/heartbeat", (SessionIdRequest r) => s.Edit<Sess>(r.SessionId, x => x.LastSeenAt = Store.Now, _ => new OkResponse { Ok = true }));
        g.MapPost("/sessions/end", (SessionEndRequest r) =>
            s.Edit<Sess>(r.SessionId, x => (x.EndedAt, x.LogoutType) = (Store.Now, r.LogoutType), _ => new OkResponse { Ok = true }));
        g.MapPost("/sessions/blocks", (ActivityBlocksRequest r) =>
        {
            var ack = new ActivityBlocksAck();
            foreach (var b in r.Blocks)
                if (s.Me.ActivityTrackingOptOut || b.EndedAt <= b.StartedAt)
                    ack.Rejected.Add(new() { ClientBlockId = b.ClientBlockId, Code = s.Me.ActivityTrackingOptOut ? "opted_out" : "invalid_range" });
                else if (!s.Blocks.Any(x => x.B.ClientBlockId == b.ClientBlockId))
                    s.Blocks.Add((s.Me.Id, b));
            return ack;
        });

        g.MapGet("/users/dm-directory", () => s.L<User>().Where(u => u.IsActive && u.Id != s.Me.Id).Select(s.Summary).ToList());
        g.MapGet("/users", (string? department_id) => s.L<User>()
            .Where(u => string.IsNullOrEmpty(department_id) || s.Members(department_id).Any(m => m.UserId == u.Id)).Select(s.Summary).ToList());
        g.MapGet("/users/presence", () => new PresenceResponse { Presences = s.L<User>().ToDictionary(u => u.Id, s.Presence) });
        g.MapGet("/users/{id}/supervision", (string id, string department_id, string? project_id) =>
            s.Get<User>(id) is { } u ? R.Ok(s.Supervision(u, department_id, project_id)) : R.NotFound());

        g.MapGet("/breaks/daily", (string? break_date) => new DailyBreakTotal
        {
            BreakDate = break_date ?? Store.Today, CompletedSeconds = s.Breaks.GetValueOrDefault(s.Me.Id + "|" + (break_date ?? Store.Today)),
        });
        g.MapPost("/breaks/daily/sessions", (DailyBreakSessionRequest r) =>
        {
            var day = r.BreakDate ?? Store.Today;
            var total = s.Breaks[s.Me.Id + "|" + day] = s.Breaks.GetValueOrDefault(s.Me.Id + "|" + day) + r.SessionSeconds;
            return new DailyBreakTotal { BreakDate = day, CompletedSeconds = total };
        });

        g.MapGet("/user-scores/leaderboard", (string? period, int? limit) => new UserScoreLeaderboard
        {
            Enabled = s.Settings.UserScoringEnabled, Period = period ?? "week",
            Entries = s.Board(s.ScoreEvents(s.PeriodStart(period ?? "week"), null), limit ?? 10),
        });
        g.MapGet("/user-scores/me", (string? period) =>
        {
            var mine = s.L<AdminScoreEvent>().Where(e => e.UserId == s.Me.Id).ToList();
            return new UserScoreMe
            {
                Enabled = s.Settings.UserScoringEnabled, Period = period ?? "week", TotalPoints = mine.Sum(e => e.Points),
                Rank = s.Board(s.ScoreEvents(s.PeriodStart(period ?? "week"), null), int.MaxValue).FirstOrDefault(e => e.UserId == s.Me.Id)?.Rank,
                Breakdown = mine.GroupBy(e => e.RuleKey).Select(x => new UserScoreBreakdownItem { RuleKey = x.Key, Points = x.Sum(e => e.Points), EventCount = x.Count() }).ToList(),
            };
        });

        g.MapGet("/announcements", () => s.L<Announcement>().AsEnumerable().Reverse().ToList());
        g.MapGet("/roles", (string? department_id) => s.L<AdminRole>().Where(r => Store.InDept(r.DepartmentId, department_id))
            .OrderBy(r => r.SortOrder).Select(r => Store.Copy(r, new RoleSimple())).ToList());

        g.MapGet("/mcp/scopes", () =>
        {
            var granted = s.Perms(s.Me);
            return new McpScopeOptions { Granted = granted, WriteScopes = granted.Where(k => k != "admin:access" && !k.EndsWith(":read")).ToList() };
        });
        g.MapGet("/mcp/tokens", () => s.Under<McpKey>(s.Me.Id).ToList());
        g.MapPost("/mcp/tokens", (McpKeyCreateRequest r) =>
            new McpKeyCreated { Token = s.Add(new McpKey { Name = r.Name, Scopes = r.Scopes ?? s.Perms(s.Me) }, s.Me.Id), Secret = Store.Token() });
        g.MapDelete("/mcp/tokens/{id}", (string id) => s.Del<McpKey>(id));
    }
}

public sealed partial class Store
{
    public string PeriodStart(string period)
    {
        var now = DateTimeOffset.UtcNow;
        var start = period switch
        {
            "day" => now.Date,
            "week" => now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7)),
            "month" => new DateTime(now.Year, now.Month, 1),
            _ => DateTime.MinValue,
        };
        var floor = L<AdminLeaderboardReset>().LastOrDefault()?.ResetDate;
        var s = new DateTimeOffset(start, TimeSpan.Zero).ToString("O");
        return floor != null && string.CompareOrdinal(floor, s) > 0 ? floor : s;
    }
    public IEnumerable<AdminScoreEvent> ScoreEvents(string? from, string? to) => L<AdminScoreEvent>()
        .Where(e => (from is null || string.CompareOrdinal(e.CreatedAt, from) >= 0) && (to is null || string.CompareOrdinal(e.CreatedAt, to) < 0));
    public List<UserScoreLeaderboardEntry> Board(IEnumerable<AdminScoreEvent> events, int limit) => events
        .GroupBy(e => e.UserId).Select(x => (U: Get<User>(x.Key), P: x.Sum(e => e.Points))).Where(x => x.U != null)
        .OrderByDescending(x => x.P).Select((x, i) => new UserScoreLeaderboardEntry
        {
            UserId = x.U!.Id, DisplayName = x.U.DisplayName, AvatarPath = x.U.AvatarPath, Points = x.P, Rank = i + 1,
        }).Take(limit).ToList();
    public AdminScoreEvent Score(string? userId, string rule, int points, string? note = null) => Add(new AdminScoreEvent
    {
        UserId = userId ?? "", UserDisplayName = Get<User>(userId)?.DisplayName, RuleKey = rule, Points = points, Note = note,
    });

    public SupervisionProfile Supervision(User u, string departmentId, string? projectId)
    {
        var tasks = L<ProjectTask>().Where(t => t.AssigneeId == u.Id && (projectId is null || t.ProjectId == projectId)
            && Proj(t.ProjectId) is { } p && InDept(p.DepartmentId, departmentId)).ToList();
        var open = tasks.Where(t => !Completed(t)).ToList();
        var done = tasks.Where(Completed).ToList();
        var blocks = Blocks.Where(b => b.Uid == u.Id && b.B.State == "active" && b.B.StartedAt.UtcDateTime.Date == DateTime.UtcNow.Date).Select(b => b.B).ToList();
        var hourly = new int[24];
        foreach (var b in blocks) hourly[b.StartedAt.UtcDateTime.Hour] += (int)(b.EndedAt - b.StartedAt).TotalSeconds;
        SupervisionTask T(ProjectTask t) => new()
        {
            Id = t.Id, Title = t.Title, ProjectName = Proj(t.ProjectId)?.Name, StatusLabel = t.Status, ApprovalStatus = t.DoneApprovalStatus,
            DueDate = t.DueDate is null ? null : Dt(t.DueDate), ChangedAt = Dt(t.StatusChangedAt), ScheduleState = Schedule(t),
        };
        // Against the due day: an open task is late once the day has passed; a done one is ahead
        // when it was finished before the day, late when after it.
        string? Schedule(ProjectTask t) => t.DueDate is null ? null
            : (Completed(t) ? Dt(t.StatusChangedAt).UtcDateTime.Date : DateTime.UtcNow.Date).CompareTo(Dt(t.DueDate).UtcDateTime.Date) switch
            {
                > 0 => "late", < 0 when Completed(t) => "ahead", _ => "on_time",
            };
        bool Within(ProjectTask t, int days) => Dt(t.StatusChangedAt) > DateTimeOffset.UtcNow.AddDays(-days);
        return new SupervisionProfile
        {
            UserId = u.Id, GeneratedAt = DateTimeOffset.UtcNow, Timezone = "UTC", Presence = Presence(u), CanViewActivity = !u.ActivityTrackingOptOut,
            ActiveSeconds = hourly.Sum(), BreakSeconds = Breaks.GetValueOrDefault(u.Id + "|" + Today), HourlyActiveSeconds = [.. hourly],
            FirstActivityAt = blocks.Count == 0 ? null : blocks.Min(b => b.StartedAt), OpenTaskCount = open.Count,
            DeliveredFortnight = done.Count(t => Within(t, 14)), CurrentTaskId = open.FirstOrDefault(t => t.Status != "todo")?.Id,
            OpenTasks = open.Select(T).ToList(), CompletedThisWeek = done.Where(t => Within(t, 7)).Select(T).ToList(),
            PendingApprovals = tasks.Where(Pending).Select(T).ToList(), OngoingTasks = open.Where(t => t.Status != "todo" && !Pending(t)).Select(T).ToList(),
        };
    }
}
