// Stand-in for the VelteLin backend (not the real server): the in-memory store, the user of the
// running request, the socket hub and the small helpers every endpoint file shares. One lock
// (Gate) serialises all requests, so nothing here needs its own locking.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;
using VelteLin.Core.Json;
using VelteLin.Core.Models;

namespace VelteLin.Stub;

public sealed class User
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public byte[] Salt { get; set; } = [];
    public byte[] Hash { get; set; } = [];
    public bool IsActive { get; set; } = true;
    public string? ManualStatus { get; set; }
    public string? AvatarPath { get; set; }
    public bool ActivityTrackingOptOut { get; set; }
    public bool ListAutoExpandEnabled { get; set; }
    public List<string> RoleIds { get; set; } = [];
    public string CreatedAt { get; set; } = "";
}

/// <summary>An activity session opened by /sessions/start.</summary>
public sealed class Sess
{
    public string Id { get; set; } = "";
    public string UserId { get; set; } = "";
    public string? Platform { get; set; }
    public string? IpAddress { get; set; }
    public string StartedAt { get; set; } = Store.Now;
    public string? LastSeenAt { get; set; }
    public string? EndedAt { get; set; }
    public string? LogoutType { get; set; }
    public int Seconds => (int)(Store.Dt(EndedAt ?? LastSeenAt ?? StartedAt) - Store.Dt(StartedAt)).TotalSeconds;
}

/// <summary>One change to a task, for the task activity, daily report and supervision views.</summary>
public sealed class Act
{
    public string Id { get; set; } = "";
    public string UserId { get; set; } = "";
    public string? ActorName { get; set; }
    public string Kind { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string TaskId { get; set; } = "";
    public string TaskTitle { get; set; } = "";
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public string CreatedAt { get; set; } = "";
}

/// <summary>A resumable upload in progress.</summary>
public sealed class Upload
{
    public string Id { get; set; } = "";
    public CreateUploadSessionRequest Req { get; set; } = new();
    public MemoryStream Data { get; } = new();
}

/// <summary>Loose request body for the calls that post anonymous objects.</summary>
public sealed class Bag
{
    public string? FolderId { get; set; }
    public string? FileName { get; set; }
    public string? OutputKey { get; set; }
    public string? Source { get; set; }
    public string? OriginDepartmentId { get; set; }
    public string? Response { get; set; }
    public List<string>? UserIds { get; set; }
    public string? Role { get; set; }
    public string? Content { get; set; }
    public int? Version { get; set; }
    public List<MeetingAgendaItem>? Items { get; set; }
    public string? MessageId { get; set; }
    public string? AssigneeId { get; set; }
    public DateTimeOffset? DueAt { get; set; }
    public string? TaskId { get; set; }
    public bool? Pinned { get; set; }
    public string? SectionId { get; set; }
}

/// <summary>An open socket: its user, its room ("ch:id", "dm:a|b", "ue", "scene:pid" or "video:fileId") and its send queue.</summary>
public sealed class Sock(string userId, string room)
{
    public string UserId { get; } = userId;
    public string Room { get; } = room;
    public System.Threading.Channels.Channel<byte[]> Out { get; } = System.Threading.Channels.Channel.CreateUnbounded<byte[]>();
    /// <summary>On a scene-board socket: the viewer and where its cursor is.</summary>
    public ScenePresence? Cursor { get; set; }
}

public static class R
{
    public static IResult Ok(object? x) => x is null ? NotFound() : Results.Json(x, Store.O);
    public static IResult Err(int code, string detail) => Results.Json(new { detail }, Store.O, statusCode: code);
    public static IResult NotFound() => Err(404, "Not found");
    public static IResult Done => Results.Json(new OkResponse { Ok = true }, Store.O);
}

public sealed partial class Store
{
    public static readonly JsonSerializerOptions O = ApiJsonOptions.Default;
    public static string Now => DateTimeOffset.UtcNow.ToString("O");
    public static string Today => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd");
    public static string NewId() => Guid.NewGuid().ToString();
    public static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    public static DateTimeOffset Dt(string? s) => DateTimeOffset.TryParse(s, out var d) ? d : DateTimeOffset.MinValue;

    /// <summary>The permission keys the client checks (its own strings); the admin role has them all.</summary>
    public static readonly string[] PermissionKeys =
    [
        "admin:access", "files:read", "files:write", "files:share:create", "files:folder:delete",
        "files:export:read", "files:export:upload", "files:export:rename", "files:export:move", "files:export:delete",
        "meetings:create", "meetings:write", "planner:episode:create", "planner:task:create", "planner:task:edit",
        "planner:task:move", "planner:task:delete", "planner:task:assign", "planner:task:approve_supervisor",
        "planner:task:approve_director",
    ];

    /// <summary>Features.cs keys plus those the UI modules check (DepartmentContext.HasFeature).</summary>
    public static readonly string[] FeatureKeys = typeof(Features).GetFields().Select(f => (string)f.GetValue(null)!)
        .Concat(["meetings", "project.dashboard", "project.production_overview", "project.stops"]).Distinct().ToArray();

    public static string? Parent(string key) => key.StartsWith("project.") ? "projects" : null;

    public readonly SemaphoreSlim Gate = new(1, 1);
    public readonly IConfiguration Config;
    public User Me = null!;
    public AdminSettings Settings = new();
    public S3BackupConfig S3 = new();
    public S3BackupJobStatus BackupStatus = new() { Status = "idle" };
    public SystemHealth Health = new() { Status = "not_run" };
    readonly Dictionary<Type, object> _cols = [];
    /// <summary>Owner or parent key of a stored item (a notification's user, a comment's task...).</summary>
    public readonly Dictionary<string, string> Of = [];
    /// <summary>Department of a folder or file.</summary>
    public readonly Dictionary<string, string> Dept = [];
    /// <summary>Items made on demand (project chat, channel files folder...), by key.</summary>
    public readonly Dictionary<string, string> Made = [];
    public readonly Dictionary<string, byte[]> Blob = [];
    public readonly Dictionary<string, string> Trashed = [];
    public readonly HashSet<string> Flags = [];
    public readonly HashSet<string> Hidden = [];
    public readonly Dictionary<string, object> Sets = [];
    public readonly Dictionary<string, (string Uid, DateTimeOffset Exp)> Access = [];
    public readonly Dictionary<string, string> Refresh = [];
    public readonly Dictionary<string, (byte[] Salt, byte[] Hash)> SharePw = [];
    public readonly Dictionary<string, string> ShareAccess = [];
    public readonly Dictionary<string, int> Breaks = [];
    public readonly Dictionary<string, string> FromTemplate = [];
    public readonly List<(string Uid, ActivityBlockPayload B)> Blocks = [];
    public readonly List<Sock> Socks = [];

    public Store(IConfiguration config)
    {
        Config = config;
        Settings.RegistrationEnabled = config.GetValue("Stub:RegistrationEnabled", false);
        if (config["Stub:AdminEmail"] is { Length: > 0 } email)
            CreateUser(email, config["Stub:AdminPassword"] is { Length: > 0 } pw ? pw
                : throw new InvalidOperationException("Stub:AdminPassword must be given with Stub:AdminEmail."),
                config["Stub:AdminName"] ?? email, admin: true);
    }

    // ---- generic collection helpers ----
    public List<T> L<T>() => (List<T>)(_cols.TryGetValue(typeof(T), out var l) ? l : _cols[typeof(T)] = new List<T>());
    public T? Get<T>(string? id) where T : class => id is null ? null : L<T>().FirstOrDefault(x => IdOf(x) == id);
    public T Add<T>(T x, string? of = null) where T : notnull
    {
        Stamp(x);
        L<T>().Add(x);
        if (of != null) Of[IdOf(x)!] = of;
        return x;
    }
    public IEnumerable<T> Under<T>(string? key) where T : notnull => L<T>().Where(x => Of.GetValueOrDefault(IdOf(x) ?? "") == (key ?? ""));
    public IResult Del<T>(string id) where T : class => L<T>().RemoveAll(x => IdOf(x) == id) > 0 ? R.Done : R.NotFound();
    public IResult Edit<T>(string? id, Action<T> change, Func<T, object?>? view = null) where T : class
    {
        if (Get<T>(id) is not { } x) return R.NotFound();
        change(x);
        return R.Ok(view is null ? x : view(x));
    }
    public IResult Patch<T>(string? id, object req, Func<T, object?>? view = null) where T : class => Edit<T>(id, x => Copy(req, x), view);
    public T Keep<T>(string key) where T : new() => (T)(Sets.TryGetValue(key, out var v) ? v : Sets[key] = new T());

    public static string? IdOf(object x) => x.GetType().GetProperty("Id")?.GetValue(x) as string;
    public static T With<T>(T x, Action<T> a) { a(x); return x; }
    public static T Clone<T>(T x) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(x, O), O)!;
    public static bool InDept(string? itemDept, string? wanted) => string.IsNullOrEmpty(wanted) || itemDept is null || itemDept == wanted;

    /// <summary>Fills an empty Id with a new Guid and an empty CreatedAt with the time now.</summary>
    public static T Stamp<T>(T x) where T : notnull
    {
        foreach (var name in new[] { "Id", "CreatedAt" })
            if (x.GetType().GetProperty(name) is { CanWrite: true } p && p.PropertyType == typeof(string) && string.IsNullOrEmpty((string?)p.GetValue(x)))
                p.SetValue(x, name == "Id" ? NewId() : Now);
        return x;
    }

    /// <summary>Copies every non-null property of src onto the same-named property of dst.</summary>
    public static T Copy<T>(object? src, T dst) where T : notnull
    {
        if (src is null) return dst;
        foreach (var p in src.GetType().GetProperties())
            if (p.GetIndexParameters().Length == 0 && dst.GetType().GetProperty(p.Name) is { CanWrite: true } q
                && p.GetValue(src) is { } v && q.PropertyType.IsInstanceOfType(v))
                q.SetValue(dst, v);
        return dst;
    }
    public static T CopyNew<T>(object src) where T : notnull, new()
    {
        var x = Copy(src, new T());
        x.GetType().GetProperty("Id")?.SetValue(x, NewId());
        return x;
    }

    // ---- users, tokens, roles ----
    static byte[] Pbkdf2(string pw, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(pw, salt, 100_000, HashAlgorithmName.SHA256, 32);
    public static (byte[] Salt, byte[] Hash) HashPw(string pw) { var salt = RandomNumberGenerator.GetBytes(16); return (salt, Pbkdf2(pw, salt)); }
    public static bool Verify(string pw, (byte[] Salt, byte[] Hash) h) => CryptographicOperations.FixedTimeEquals(Pbkdf2(pw, h.Salt), h.Hash);
    public static void SetPassword(User u, string pw) => (u.Salt, u.Hash) = HashPw(pw);
    public static bool CheckPassword(User u, string pw) => Verify(pw, (u.Salt, u.Hash));

    public User CreateUser(string email, string pw, string name, bool admin)
    {
        var u = Add(new User { Email = email.Trim(), DisplayName = name.Trim() });
        SetPassword(u, pw);
        if (admin)
            u.RoleIds.Add((L<AdminRole>().FirstOrDefault(r => r.IsSystemAdmin)
                ?? Add(new AdminRole { Name = "Admin", IsSystemAdmin = true, Permissions = [new() { Key = "admin:access" }] })).Id);
        return u;
    }

    public TokenResponse Issue(User u)
    {
        var (a, r) = (Token(), Token());
        Access[a] = (u.Id, DateTimeOffset.UtcNow.AddSeconds(Config.GetValue("Stub:AccessTokenSeconds", 900)));
        Refresh[r] = u.Id;
        return new TokenResponse { AccessToken = a, RefreshToken = r };
    }

    public User? UserByToken(string? t) =>
        t != null && Access.TryGetValue(t, out var a) && a.Exp > DateTimeOffset.UtcNow && Get<User>(a.Uid) is { IsActive: true } u ? u : null;

    public List<AdminRole> RolesOf(User u) => L<AdminRole>().Where(r => u.RoleIds.Contains(r.Id)).OrderBy(r => r.SortOrder).ToList();
    public List<string> Perms(User u)
    {
        var roles = RolesOf(u);
        return roles.Any(r => r.IsSystemAdmin) ? [.. PermissionKeys]
            : roles.SelectMany(r => r.Permissions).Select(p => p.Key).Distinct().Where(k => roles.Any(r => r.HasAllow(k))).ToList();
    }
    public bool IsAdmin(User u) => Perms(u).Contains("admin:access");

    public MeResponse MeOf(User u) => Copy(u, new MeResponse { Roles = RolesOf(u).Select(r => r.Name).ToList(), Permissions = Perms(u) });
    public UserSummary Summary(User u)
    {
        var r = RolesOf(u).FirstOrDefault();
        return Copy(u, new UserSummary { RoleName = r?.Name, RoleColor = r?.Color, RoleIcon = r?.Icon });
    }
    public AdminUser AdminUserOf(User u) => Copy(u, new AdminUser
    {
        Roles = RolesOf(u).Select(r => r.Name).ToList(),
        RoleRefs = RolesOf(u).Select(r => Copy(r, new RoleSimple())).ToList(),
        StorageBytes = Files().Where(f => f.UploaderId == u.Id).Sum(f => f.SizeBytes),
    });

    public void Audit(string category, string action, string outcome = "success", string? actor = null, string? name = null) =>
        Add(new AdminEvent { Category = category, Action = action, Outcome = outcome, ActorIdentifier = actor ?? Me?.Email, ActorName = name ?? Me?.DisplayName, OccurredAt = Now });

    // ---- departments ----
    public List<DepartmentMember> Members(string? deptId) => Keep<List<DepartmentMember>>("members:" + deptId);
    public Department DeptView(Department d)
    {
        d.EnabledFeatures = d.StoredFeatures.Concat(d.StoredFeatures.Select(Parent).OfType<string>()).Distinct().ToList();
        return d;
    }

    // ---- sockets, presence, notifications ----
    public void Push(Func<Sock, bool> who, object evt)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(evt, evt.GetType(), O);
        foreach (var k in Socks.Where(who)) k.Out.Writer.TryWrite(bytes);
    }
    public string Presence(User u) => Socks.Any(k => k.Room == "ue" && k.UserId == u.Id) ? u.ManualStatus ?? "online" : "offline";
    public void PushPresence(User u) => Push(k => k.Room == "ue", new { Type = "presence", UserId = u.Id, Status = Presence(u), Activity = u.ManualStatus });

    /// <summary>Stores a notification for another user and pushes it to that user's user-events sockets.</summary>
    public void Notify(string? userId, string kind, string title, string? body, Action<Notification> set)
    {
        if (userId is null || userId == Me.Id || Get<User>(userId) is null) return;
        var n = Add(new Notification { Kind = kind, Title = title, Body = body, ActorId = Me.Id, ActorName = Me.DisplayName }, userId);
        set(n);
        var frame = JsonSerializer.SerializeToNode(n, O)!.AsObject();
        frame["type"] = "notification";
        if (kind == "dm") { frame["sender_id"] = Me.Id; frame["sender_name"] = Me.DisplayName; }
        Push(k => k.Room == "ue" && k.UserId == userId, frame);
    }

    // ---- files and folders ----
    public IEnumerable<AppFile> Files() => L<AppFile>().Where(f => !Trashed.ContainsKey(f.Id));
    public IEnumerable<Folder> Folders() => L<Folder>().Where(f => !Trashed.ContainsKey(f.Id));
    public AppFile View(AppFile f) { f.IsFavorite = IsFav("file", f.Id); return f; }
    public bool IsFav(string kind, string id) => Flags.Contains($"fav:{kind}:{Me.Id}:{id}");
    public IResult Fav(string kind, string id, bool on)
    {
        var k = $"fav:{kind}:{Me.Id}:{id}";
        if (on) Flags.Add(k); else Flags.Remove(k);
        return R.Done;
    }
    public void Log(string id, string action, string? details) => Add(new FileLog { Action = action, ActorName = Me?.DisplayName, Details = details }, id);

    public Folder NewFolder(string name, string? parent, string type = "normal", string? dept = null)
    {
        var f = Add(new Folder { Name = name, ParentId = parent, FolderType = type, OwnerId = Me?.Id });
        if ((dept ?? (parent is null ? null : Dept.GetValueOrDefault(parent))) is { } d) Dept[f.Id] = d;
        // A department's top-level folder is one of its library folders (permissions and sharing apply to those).
        f.IsLibraryFolder = parent is null && dept is not null;
        Log(f.Id, "created", name);
        return f;
    }
    /// <summary>The folder made once for key (a channel's files, a task's attachments...).</summary>
    public string FolderFor(string key, string name, string? parent) =>
        Made.TryGetValue(key, out var id) && Get<Folder>(id) != null ? id : Made[key] = NewFolder(name, parent).Id;
    public Channel ChannelFor(string key, string name, string? dept) =>
        Made.TryGetValue(key, out var id) && Get<Channel>(id) is { } c ? c
            : With(Add(new Channel { Name = name, DepartmentId = dept }), c => { Made[key] = c.Id; Hidden.Add(c.Id); });

    public static byte[] Bytes(IFormFile f) { using var ms = new MemoryStream(); f.CopyTo(ms); return ms.ToArray(); }
    public AppFile SaveFile(IFormFile f, string? folderId, string? name = null) =>
        AddFile(name ?? f.FileName, f.ContentType is "application/octet-stream" or "" ? null : f.ContentType, Bytes(f), folderId);

    public AppFile AddFile(string name, string? mime, byte[] data, string? folderId)
    {
        if (mime is null && new FileExtensionContentTypeProvider().TryGetContentType(name, out var guessed)) mime = guessed;
        var f = Add(new AppFile
        {
            Name = name, MimeType = mime ?? "application/octet-stream", FolderId = folderId, FolderName = Get<Folder>(folderId)?.Name,
            UploaderId = Me.Id, UploaderName = Me.DisplayName, VideoStatus = mime?.StartsWith("video/") == true ? "ready" : "none",
        });
        if (folderId != null && Dept.TryGetValue(folderId, out var d)) Dept[f.Id] = d;
        NewVersion(f, data);
        Log(f.Id, "uploaded", name);
        return f;
    }
    public void NewVersion(AppFile f, byte[] data)
    {
        var v = Add(new FileVersion { VersionNumber = Under<FileVersion>(f.Id).Count() + 1, SizeBytes = data.Length, CreatedBy = Me.DisplayName }, f.Id);
        Blob[v.Id] = data;
        (f.VersionId, f.VersionNumber, f.SizeBytes, f.UpdatedAt) = (v.Id, v.VersionNumber, data.Length, Now);
    }
    public string? UploadFolder(string? folder, string? channel, string? dm) =>
        folder ?? (channel != null ? FolderFor("channel:" + channel, Get<Channel>(channel)?.Name ?? channel, null)
            : dm != null ? FolderFor("dm:" + Pair(Me.Id, dm), "Direct messages", null) : null);
    public IResult Trash(string id)
    {
        if (Get<AppFile>(id) is null && Get<Folder>(id) is null) return R.NotFound();
        Trashed[id] = Now;
        Log(id, "deleted", null);
        return R.Done;
    }
    public IResult Purge(string id)
    {
        if (!Trashed.Remove(id)) return R.NotFound();
        foreach (var v in Under<FileVersion>(id).ToList()) { Blob.Remove(v.Id); L<FileVersion>().Remove(v); }
        L<AppFile>().RemoveAll(f => f.Id == id);
        if (L<Folder>().RemoveAll(f => f.Id == id) > 0)
            foreach (var f in L<AppFile>().Where(x => x.FolderId == id).ToList()) { Trashed[f.Id] = Now; Purge(f.Id); }
        return R.Done;
    }

    // ---- projects and tasks ----
    public Project? Proj(string? id) => Get<Project>(id);
    public bool CanSee(Project p) => !p.IsPrivate || p.OwnerId == Me.Id || p.Members.Any(m => m.Id == Me.Id) || IsAdmin(Me);
    public Project ProjView(Project p) { p.IsFavorite = IsFav("project", p.Id); return p; }
    public string DoneOf(ProjectTask t) => ProjectDashboard.DoneColumn(Proj(t.ProjectId)?.BoardColumns ?? []);
    public bool Completed(ProjectTask t) => ProjectDashboard.Completed(t, DoneOf(t));
    public bool Pending(ProjectTask t) => ProjectDashboard.Pending(t, DoneOf(t));
    public ProjectTask TaskView(ProjectTask t)
    {
        var subs = L<ProjectTask>().Where(x => x.ParentTaskId == t.Id).ToList();
        (t.SubtaskIds, t.SubtaskCount, t.CompletedSubtaskCount) = (subs.Select(x => x.Id).ToList(), subs.Count, subs.Count(Completed));
        // Files can be added until the task waits for approval or is approved (the client's "incelemede veya onaylı").
        t.CanUploadFiles = t.DoneApprovalStatus is not ("pending_supervisor" or "pending_director" or "approved");
        return t;
    }
}
