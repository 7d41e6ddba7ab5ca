// Stand-in for the VelteLin backend (not the real server): a project's scene workspace with its
// groups, scenes (layout and background files), asset states, locks, comments and notes, and
// the board's room (/ws/scene-board/{projectId}) that passes each change and cursor to the other viewers.
using System.Text.Json;
using VelteLin.Core.Models;

namespace VelteLin.Stub;

public static class ScenesApi
{
    public static void Map(RouteGroupBuilder api, Store s)
    {
        var g = api.MapGroup("/projects/{pid}");
        g.MapGet("/workspace", (string pid) => R.Ok(s.Ws(pid) is { } w ? s.View(w) : null));
        g.MapPatch("/scenes/{sid}/asset-state", (string pid, string sid, UpdateAssetStateRequest r) =>
            // Persist false moves the asset for the answer and the other viewers only, without saving it.
            R.Ok(s.State(pid, sid, r.Role) is { } st ? s.ToBoard(pid, "transform_updated", Store.Copy(r, r.Persist ? s.Touch(st) : Store.Clone(st)), x => new { SceneId = sid, State = x }) : null));
        g.MapPost("/scenes/{sid}/lock", (string pid, string sid, SceneLockRequest r) => s.Lock(pid, sid, r.Role, true));
        g.MapPost("/scenes/{sid}/unlock", (string pid, string sid, SceneLockRequest r) => s.Lock(pid, sid, r.Role, false));
        g.MapPost("/scenes/{sid}/comments", (string pid, string sid, CreateSceneCommentRequest r) =>
        {
            if (s.Ws(pid) is not { } w || !w.Scenes.ContainsKey(sid)) return R.NotFound();
            var c = Store.Stamp(Store.Copy(r, new SceneBoardComment { SceneId = sid, AuthorId = s.Me.Id, AuthorName = s.Me.DisplayName }));
            (w.CommentsBySceneId.TryGetValue(sid, out var list) ? list : w.CommentsBySceneId[sid] = []).Add(c);
            foreach (var uid in c.MentionedUserIds) s.Notify(uid, "mention", $"{s.Me.DisplayName} mentioned you", c.Content, n => n.ProjectId = pid);
            return R.Ok(s.ToBoard(pid, "comment_created", c, x => new { SceneId = sid, Comment = x }));
        });
        g.MapPatch("/scenes/{sid}/comments/{cid}", (string pid, string sid, string cid, UpdateSceneCommentRequest r) =>
            R.Ok(s.SceneComment(pid, sid, cid) is { } c ? s.ToBoard(pid, "comment_updated", Store.Copy(r, c), x => new { SceneId = sid, Comment = x }) : null));
        g.MapDelete("/scenes/{sid}/comments/{cid}", (string pid, string sid, string cid) =>
            s.Ws(pid)?.CommentsBySceneId.GetValueOrDefault(sid)?.RemoveAll(c => c.Id == cid) > 0
                ? R.Ok(s.ToBoard(pid, "comment_deleted", new OkResponse { Ok = true }, _ => new { SceneId = sid, CommentId = cid })) : R.NotFound());
        g.MapPost("/scenes/{sid}/comments/{cid}/reactions", (string pid, string sid, string cid, ToggleCommentReactionRequest r) =>
        {
            if (s.SceneComment(pid, sid, cid) is not { } c) return R.NotFound();
            var x = c.Reactions.FirstOrDefault(x => x.Emoji == r.Emoji) ?? Store.With(new CommentReactionSummary { Emoji = r.Emoji }, c.Reactions.Add);
            if (!x.UserIds.Remove(s.Me.Id)) x.UserIds.Add(s.Me.Id);
            (x.Count, x.Self) = (x.UserIds.Count, x.UserIds.Contains(s.Me.Id));
            c.Reactions.RemoveAll(y => y.Count == 0);
            return R.Ok(s.ToBoard(pid, "comment_updated", c, x => new { SceneId = sid, Comment = x }));
        });
        g.MapPost("/scene-groups", (string pid, CreateSceneGroupRequest r) => R.Ok(s.Ws(pid) is { } w ? Store.With(
            Store.Stamp(new SceneGroup { Name = r.Name ?? $"Group {w.GroupOrder.Count + 1}", SortOrder = w.GroupOrder.Count }),
            x => { w.Groups[x.Id] = x; w.GroupOrder.Add(x.Id); s.Structure(pid); }) : null));
        g.MapPatch("/scene-groups/reorder", (string pid, ReorderSceneGroupsRequest r) => s.EditWs(pid, w =>
        {
            w.GroupOrder = r.GroupIds.Where(w.Groups.ContainsKey).Concat(w.GroupOrder.Except(r.GroupIds)).ToList();
            for (var i = 0; i < w.GroupOrder.Count; i++) w.Groups[w.GroupOrder[i]].SortOrder = i;
        }));
        g.MapPatch("/scene-groups/{gid}", (string pid, string gid, UpdateSceneGroupRequest r) =>
            R.Ok(s.Ws(pid)?.Groups.GetValueOrDefault(gid) is { } x ? Store.With(Store.Copy(r, x), _ => s.Structure(pid)) : null));
        g.MapDelete("/scene-groups/{gid}", (string pid, string gid) => s.Ws(pid)?.Groups.ContainsKey(gid) != true ? R.NotFound() : s.EditWs(pid, w =>
        {
            w.Groups.Remove(gid);
            w.GroupOrder.Remove(gid);
            foreach (var sc in w.Scenes.Values.Where(x => x.GroupId == gid).ToList()) Store.RemoveScene(w, sc.Id);
            w.Notes.RemoveAll(n => n.GroupId == gid);
        }));
        g.MapPatch("/scenes/reorder", (string pid, ReorderScenesRequest r) => s.EditWs(pid, w =>
        {
            w.SceneOrder = r.SceneIds.Where(w.Scenes.ContainsKey).Concat(w.SceneOrder.Except(r.SceneIds)).ToList();
            for (var i = 0; i < w.SceneOrder.Count; i++) w.Scenes[w.SceneOrder[i]].SortOrder = i;
        }));
        g.MapDelete("/scenes/{sid}", (string pid, string sid) =>
            s.Ws(pid)?.Scenes.ContainsKey(sid) == true ? s.EditWs(pid, w => Store.RemoveScene(w, sid)) : R.NotFound());
        g.MapPost("/scenes/layouts/upload", async (string pid, HttpRequest q) =>
        {
            var form = await q.ReadFormAsync();
            var gid = form["group_id"].ToString();
            if (s.Ws(pid) is not { } w || !w.Groups.ContainsKey(gid)) return R.NotFound();
            foreach (var part in form.Files)
            {
                var file = s.SaveFile(part, s.FolderFor("scenes:" + pid, "Scenes", s.Proj(pid)!.FolderId));
                var sc = Store.Stamp(new ProjectScene { GroupId = gid, Name = Path.GetFileNameWithoutExtension(part.FileName), SortOrder = w.SceneOrder.Count, LayoutFile = s.Asset(w, file) });
                w.Scenes[sc.Id] = sc;
                w.SceneOrder.Add(sc.Id);
                w.AssetStatesBySceneId[sc.Id] = [s.NewState(sc.Id, file, "layout")];
            }
            s.Structure(pid);
            return R.Ok(s.View(w));
        });
        g.MapPost("/scenes/arrange-layouts", (string pid) => s.EditWs(pid, w =>
        {
            // Lays each group's layouts side by side in scene order, a small gap apart.
            foreach (var gid in w.GroupOrder)
            {
                double x = 0;
                foreach (var st in w.SceneOrder.Where(id => w.Scenes[id].GroupId == gid).SelectMany(id => w.AssetStatesBySceneId[id]).Where(st => st.Role == "layout"))
                {
                    (st.X, st.Y) = (x, 0);
                    x += st.Width + 24;
                }
            }
        }));
        g.MapPost("/scenes/{sid}/background", async (string pid, string sid, HttpRequest q) =>
        {
            var part = (await q.ReadFormAsync()).Files.FirstOrDefault();
            if (s.Ws(pid) is not { } w || w.Scenes.GetValueOrDefault(sid) is not { } sc || part is null) return R.NotFound();
            var file = s.SaveFile(part, s.FolderFor("scenes:" + pid, "Scenes", s.Proj(pid)!.FolderId));
            sc.BackgroundFile = s.Asset(w, file);
            w.AssetStatesBySceneId[sid].RemoveAll(x => x.Role == "background");
            w.AssetStatesBySceneId[sid].Add(s.NewState(sid, file, "background"));
            s.Structure(pid);
            return R.Ok(sc);
        });
        g.MapDelete("/scenes/{sid}/background", (string pid, string sid) => R.Ok(s.Ws(pid) is { } w && w.Scenes.GetValueOrDefault(sid) is { } sc
            ? Store.With(sc, sc => { sc.BackgroundFile = null; w.AssetStatesBySceneId[sid].RemoveAll(x => x.Role == "background"); s.Structure(pid); }) : null));
        g.MapPost("/scene-groups/{gid}/notes", (string pid, string gid, SceneNoteRequest r) =>
            R.Ok(s.Ws(pid) is { } w && w.Groups.ContainsKey(gid) ? s.ToBoard(pid, "note_updated", s.AddNote(w, gid, r, null), x => new { Note = x }) : null));
        g.MapPost("/scene-groups/{gid}/stickers", async (string pid, string gid, HttpRequest q) =>
        {
            var part = (await q.ReadFormAsync()).Files.FirstOrDefault();
            if (s.Ws(pid) is not { } w || !w.Groups.ContainsKey(gid) || part is null) return R.NotFound();
            var file = s.SaveFile(part, s.FolderFor("scenes:" + pid, "Scenes", s.Proj(pid)!.FolderId));
            return R.Ok(s.ToBoard(pid, "note_updated", s.AddNote(w, gid, new SceneNoteRequest { Kind = "sticker" }, s.Asset(w, file)), x => new { Note = x }));
        });
        g.MapPatch("/scene-notes/{nid}", (string pid, string nid, SceneNoteRequest r) =>
            R.Ok(s.Ws(pid)?.Notes.FirstOrDefault(n => n.Id == nid) is { } n
                ? s.ToBoard(pid, "note_updated", Store.Copy(r, Store.With(n, n =>
                {
                    // Users newly mentioned in the note are told, as for scene comments.
                    foreach (var uid in r.MentionedUserIds.Except(n.MentionedUserIds)) s.Notify(uid, "mention", $"{s.Me.DisplayName} mentioned you", r.Content, x => x.ProjectId = pid);
                    (n.UpdatedAt, n.UpdatedByName) = (Store.Now, s.Me.DisplayName);
                })), x => new { Note = x }) : null));
        g.MapDelete("/scene-notes/{nid}", (string pid, string nid) => s.Ws(pid)?.Notes.RemoveAll(n => n.Id == nid) > 0
            ? R.Ok(s.ToBoard(pid, "note_deleted", new OkResponse { Ok = true }, _ => new { NoteId = nid })) : R.NotFound());
    }
}

public sealed partial class Store
{
    public ProjectSceneWorkspace? Ws(string pid) => Proj(pid) is null ? null : With(Keep<ProjectSceneWorkspace>("workspace:" + pid), w => w.ProjectId = pid);
    public IResult EditWs(string pid, Action<ProjectSceneWorkspace> change)
    {
        if (Ws(pid) is not { } w) return R.NotFound();
        change(w);
        Structure(pid);
        return R.Ok(View(w));
    }
    public ProjectSceneWorkspace View(ProjectSceneWorkspace w)
    {
        foreach (var r in w.CommentsBySceneId.Values.SelectMany(l => l).SelectMany(c => c.Reactions)) r.Self = r.UserIds.Contains(Me.Id);
        return w;
    }
    public SceneAssetState? State(string pid, string sid, string role) => Ws(pid)?.AssetStatesBySceneId.GetValueOrDefault(sid)?.FirstOrDefault(x => x.Role == role);
    public SceneBoardComment? SceneComment(string pid, string sid, string cid) => Ws(pid)?.CommentsBySceneId.GetValueOrDefault(sid)?.FirstOrDefault(c => c.Id == cid);
    public SceneAssetState Touch(SceneAssetState st) { (st.UpdatedAt, st.UpdatedByName) = (Now, Me.DisplayName); return st; }
    public SceneAssetFile Asset(ProjectSceneWorkspace w, AppFile f) => w.AssetsById[f.Id] = Copy(f, new SceneAssetFile());
    public SceneAssetState NewState(string sid, AppFile f, string role) => new()
    {
        SceneId = sid, FileId = f.Id, Role = role, ZIndex = role == "layout" ? 1 : 0, UploadedAt = Now, UploadedByName = Me.DisplayName,
    };
    public static void RemoveScene(ProjectSceneWorkspace w, string sid)
    {
        w.Scenes.Remove(sid);
        w.SceneOrder.Remove(sid);
        w.AssetStatesBySceneId.Remove(sid);
        w.CommentsBySceneId.Remove(sid);
        w.Locks.RemoveAll(l => l.SceneId == sid);
    }
    public SceneNote AddNote(ProjectSceneWorkspace w, string gid, SceneNoteRequest r, SceneAssetFile? file) => With(Copy(r, new SceneNote
    {
        Id = NewId(), GroupId = gid, File = file, AuthorName = Me.DisplayName, UpdatedAt = Now, UpdatedByName = Me.DisplayName,
    }), w.Notes.Add);

    public IResult Lock(string pid, string sid, string role, bool on)
    {
        if (Ws(pid) is not { } w || State(pid, sid, role) is not { } st) return R.NotFound();
        if (w.Locks.FirstOrDefault(l => l.SceneId == sid && l.Role == role) is { } held && held.LockedById != Me.Id)
            return R.Err(409, $"Locked by {held.LockedByName}");
        w.Locks.RemoveAll(l => l.SceneId == sid && l.Role == role);
        if (on) w.Locks.Add(new SceneBoardLock { SceneId = sid, Role = role, LockedById = Me.Id, LockedByName = Me.DisplayName });
        (st.LockedById, st.LockedByName) = on ? (Me.Id, Me.DisplayName) : (null, null);
        return R.Ok(ToBoard(pid, on ? "asset_locked" : "asset_unlocked", st, x => new { SceneId = sid, State = x }));
    }

    // ---- the board's room: "scene:{pid}" ----
    /// <summary>Sends a change to the project's other board viewers as {type, ...fields} and hands the value on.</summary>
    public T ToBoard<T>(string pid, string type, T value, Func<T, object> fields)
    {
        var frame = JsonSerializer.SerializeToNode(fields(value), O)!.AsObject();
        frame["type"] = type;
        Push(k => k.Room == "scene:" + pid && k.UserId != Me.Id, frame);
        return value;
    }
    /// <summary>Groups, scenes or backgrounds changed: the other viewers reload the workspace.</summary>
    public void Structure(string pid) => ToBoard(pid, "structure_changed", 0, _ => new { });
    List<ScenePresence> Viewers(string room) => Socks.Where(k => k.Room == room && k.Cursor != null).Select(k => k.Cursor!).ToList();

    /// <summary>A viewer opened the board: it gets the workspace and who is there, the others the new list.</summary>
    public void JoinBoard(Sock k, string pid)
    {
        k.Cursor = new ScenePresence { UserId = Me.Id, UserName = Me.DisplayName };
        Push(x => x == k, new { Type = "joined", Workspace = View(Ws(pid)!), Users = Viewers(k.Room) });
        Push(x => x.Room == k.Room && x != k, new { Type = "presence", Users = Viewers(k.Room) });
    }
    /// <summary>A cursor frame from a viewer ({x, y, scene_id, group_id, visible}) goes to the others.</summary>
    public void MoveCursor(Sock k, byte[] frame)
    {
        if (k.Cursor is not { } p || JsonSerializer.Deserialize<BoardCursor>(frame, O) is not { } f) return;
        (p.CursorX, p.CursorY, p.SceneId, p.GroupId, p.Visible) = (f.X, f.Y, f.SceneId, f.GroupId, f.Visible);
        Push(x => x.Room == k.Room && x != k, new { Type = "cursor", Presence = p });
    }
    public void LeaveBoard(Sock k)
    {
        if (!Socks.Any(x => x.Room == k.Room && x.UserId == k.UserId))
            Push(x => x.Room == k.Room, new { Type = "user_left", k.UserId });
    }
}

/// <summary>The cursor frame a board viewer sends.</summary>
public sealed class BoardCursor
{
    public double X { get; set; }
    public double Y { get; set; }
    public string? SceneId { get; set; }
    public string? GroupId { get; set; }
    public bool Visible { get; set; }
}
