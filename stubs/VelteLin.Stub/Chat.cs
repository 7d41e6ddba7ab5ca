// Stand-in for the VelteLin backend (not the real server): channels, channel folders, messages,
// DMs, read marks and unread counts, stickers, search, notifications and the three WebSockets
// (/ws/channels/{id}, /ws/dm/{userId}, /ws/user-events); the scene-board and video-review rooms
// share the socket code here and live in Scenes.cs and Projects.cs.
using System.Net.WebSockets;
using System.Text.Json;
using VelteLin.Core.Models;

namespace VelteLin.Stub;

public static class ChatApi
{
    public static void Map(RouteGroupBuilder g, Store s)
    {
        g.MapGet("/channels", (string? department_id) =>
            s.L<Channel>().Where(c => !s.Hidden.Contains(c.Id) && Store.InDept(c.DepartmentId, department_id)).ToList());
        g.MapPost("/channels", (CreateChannelRequest r) => s.Add(Store.Copy(r, new Channel())));
        g.MapPatch("/channels/{id}", (string id, UpdateChannelRequest r) => s.Patch<Channel>(id, r));
        g.MapGet("/channels/folders", () => s.L<ChannelFolder>().OrderBy(f => f.SortOrder).ToList());
        g.MapPost("/channels/folders", (CreateChannelFolderRequest r) => s.Add(Store.Copy(r, new ChannelFolder { SortOrder = s.L<ChannelFolder>().Count })));
        g.MapPatch("/channels/folders/{id}", (string id, UpdateChannelFolderRequest r) => s.Patch<ChannelFolder>(id, r));
        g.MapDelete("/channels/folders/{id}", (string id) =>
        {
            foreach (var c in s.L<Channel>().Where(c => c.FolderId == id)) c.FolderId = null;
            return s.Del<ChannelFolder>(id);
        });
        g.MapPatch("/channels/{id}/folder", (string id, SetChannelFolderRequest r) => s.Edit<Channel>(id, c => c.FolderId = r.FolderId));
        g.MapGet("/channels/{id}/messages", (string id, int? limit, string? before, string? parent_id, bool? thread_roots_only) =>
            s.Page(s.L<Message>().Where(m => m.ChannelId == id), limit, before, parent_id, thread_roots_only == true));
        g.MapPatch("/channels/{cid}/messages/{id}", (string cid, string id, UpdateMessageRequest r) => s.EditMessage(id, r));
        g.MapDelete("/channels/{cid}/messages/{id}", (string cid, string id) => s.DeleteMessage(id));
        g.MapPost("/channels/{cid}/messages/{id}/reactions", (string cid, string id, ToggleReactionRequest r) => s.React(id, r.Emoji));
        g.MapGet("/channels/{cid}/messages/{id}/receipts", (string cid, string id) => R.Ok(s.Get<Message>(id) is { } m ? s.Receipts(m) : null));
        g.MapPost("/channels/{id}/mark-read", (string id) => { s.MarkRead(s.Me.Id, "ch:" + id); return R.Done; });
        g.MapGet("/channels/{id}/files-folder", (string id) =>
            new FilesFolderOut { FolderId = s.FolderFor("channel:" + id, s.Get<Channel>(id)?.Name ?? id, null) });
        g.MapGet("/channels/unread-counts", () => s.L<Message>().Where(m => m.ChannelId != null && !s.IsReadBy(s.Me.Id, m))
            .GroupBy(m => m.ChannelId!).ToDictionary(x => x.Key, x => x.Count()));
        g.MapGet("/channels/project-chat-map", () => s.Made.Where(k => k.Key.StartsWith("chat:")).ToDictionary(k => k.Key[5..], k => k.Value));
        g.MapGet("/channels/preferences", () => s.Prefs("ch"));
        g.MapPatch("/channels/preferences/{id}", (string id, UpdateChatPreferenceRequest r) => s.SetPref("ch", id, r));

        g.MapGet("/stickers", () => s.L<ChatSticker>());
        g.MapPost("/stickers", async (HttpRequest q) =>
        {
            var f = (await q.ReadFormAsync()).Files.FirstOrDefault();
            return f is null ? R.Err(422, "file is required")
                : R.Ok(s.Add(new ChatSticker { Name = Path.GetFileNameWithoutExtension(f.FileName), FileId = s.SaveFile(f, null).Id }));
        });
        g.MapPost("/stickers/from-file", (StickerFromFileRequest r) =>
            R.Ok(s.Get<AppFile>(r.FileId) is { } f ? s.Add(new ChatSticker { Name = Path.GetFileNameWithoutExtension(f.Name), FileId = f.Id }) : null));
        g.MapDelete("/stickers/{id}", (string id) => s.Del<ChatSticker>(id));

        g.MapGet("/dm/partners", () => s.L<Message>().Where(m => m.RecipientId != null && (m.SenderId == s.Me.Id || m.RecipientId == s.Me.Id))
            .Select(m => m.SenderId == s.Me.Id ? m.RecipientId! : m.SenderId!).Distinct().ToList());
        g.MapGet("/dm/{uid}/messages", (string uid, int? limit, string? before, string? parent_id) =>
            s.Page(s.L<Message>().Where(m => m.RecipientId != null && Store.RoomOf(m) == "dm:" + Store.Pair(s.Me.Id, uid)), limit, before, parent_id, false));
        g.MapPatch("/dm/{uid}/messages/{id}", (string uid, string id, UpdateMessageRequest r) => s.EditMessage(id, r));
        g.MapDelete("/dm/{uid}/messages/{id}", (string uid, string id) => s.DeleteMessage(id));
        g.MapPost("/dm/{uid}/messages/{id}/reactions", (string uid, string id, ToggleReactionRequest r) => s.React(id, r.Emoji));
        g.MapPost("/dm/{uid}/mark-read", (string uid) => { s.MarkRead(s.Me.Id, "dm:" + Store.Pair(s.Me.Id, uid)); return R.Done; });
        g.MapGet("/dm/unread-counts", () => s.L<Message>().Where(m => m.RecipientId == s.Me.Id && !s.IsReadBy(s.Me.Id, m))
            .GroupBy(m => m.SenderId!).ToDictionary(x => x.Key, x => x.Count()));
        g.MapGet("/dm/preferences", () => s.Prefs("dm"));
        g.MapPatch("/dm/preferences/{id}", (string id, UpdateChatPreferenceRequest r) => s.SetPref("dm", id, r));

        g.MapGet("/search", (string q, string? types, int? limit, string? channel_id, string? dm_partner_id) => s.Search(q, types, limit, channel_id, dm_partner_id));

        g.MapGet("/notifications", () => s.Under<Notification>(s.Me.Id).Reverse().ToList());
        g.MapPatch("/notifications/{id}/read", (string id) => s.Edit<Notification>(id, n => n.ReadAt ??= Store.Now));
        g.MapPost("/notifications/read-all", () =>
        {
            foreach (var n in s.Under<Notification>(s.Me.Id)) n.ReadAt ??= Store.Now;
            return R.Done;
        });
    }

    /// <summary>Serves one WebSocket: registers it in its room (before the upgrade answers, so
    /// nothing sent after the client is connected is missed), stores and broadcasts what it sends.</summary>
    public static async Task Socket(HttpContext c, Store s, string kind, string? id)
    {
        if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
        User? u = null;
        Sock? k = null;
        await s.Locked(() =>
        {
            u = s.UserByToken(c.Request.Query["token"]);
            var room = u is null ? null : kind switch
            {
                "channels" when s.Get<Channel>(id) != null => "ch:" + id,
                "dm" when s.Get<User>(id) != null => "dm:" + Store.Pair(u.Id, id!),
                "user-events" => "ue",
                "scene-board" when s.Ws(id!) != null => "scene:" + id,
                "video-review" when s.Get<AppFile>(id) != null => "video:" + id,
                _ => null,
            };
            if (room is null) return;
            s.Socks.Add(k = new Sock(u!.Id, room));
            if (room == "ue" && s.Socks.Count(x => x.Room == "ue" && x.UserId == u.Id) == 1) s.PushPresence(u);
            if (kind == "scene-board") { s.Me = u; s.JoinBoard(k, id!); }
        });
        if (u is null || k is null) { c.Response.StatusCode = u is null ? 401 : 404; return; }
        WebSocket? ws = null;
        Task pump = Task.CompletedTask;
        try
        {
            ws = await c.WebSockets.AcceptWebSocketAsync();
            pump = Task.Run(async () =>
            {
                await foreach (var b in k.Out.Reader.ReadAllAsync()) await ws.SendAsync(b, WebSocketMessageType.Text, true, default);
            });
            var buf = new byte[1 << 16];
            while (true)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do { r = await ws.ReceiveAsync(buf, c.RequestAborted); ms.Write(buf, 0, r.Count); }
                while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
                if (r.MessageType == WebSocketMessageType.Close) break;
                if (kind == "scene-board")
                    await s.Locked(() => s.MoveCursor(k, ms.ToArray()));
                else if (JsonSerializer.Deserialize<WsOutgoingMessage>(ms.ToArray(), Store.O) is { } m)
                    await s.Locked(() => { s.Me = u; s.OnSocket(k, kind, id, m); });
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or JsonException) { }
        finally
        {
            await s.Locked(() =>
            {
                s.Socks.Remove(k);
                if (k.Room == "ue" && !s.Socks.Any(x => x.Room == "ue" && x.UserId == u.Id)) s.PushPresence(u);
                if (kind == "scene-board") s.LeaveBoard(k);
            });
            k.Out.Writer.TryComplete();
            try { await pump; } catch (Exception) { /* the peer is gone */ }
            if (ws?.State is WebSocketState.Open or WebSocketState.CloseReceived)
                try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default); } catch (WebSocketException) { }
            ws?.Dispose();
        }
    }
}

public sealed partial class Store
{
    readonly Dictionary<string, long> _seq = [];
    long _lastSeq;
    /// <summary>Per user and room: the last message sequence read, and when.</summary>
    readonly Dictionary<string, (long Seq, string At)> _read = [];
    readonly Dictionary<string, ChatPreference> _prefs = [];

    public async Task Locked(Action a)
    {
        await Gate.WaitAsync();
        try { a(); } finally { Gate.Release(); }
    }

    public static string Pair(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
    public static string RoomOf(Message m) => m.ChannelId is { } c ? "ch:" + c : "dm:" + Pair(m.SenderId!, m.RecipientId!);
    public void MarkRead(string uid, string room) => _read[uid + "|" + room] = (_lastSeq, Now);
    public bool IsReadBy(string uid, Message m) =>
        m.SenderId == uid || _read.TryGetValue(uid + "|" + RoomOf(m), out var r) && r.Seq >= _seq.GetValueOrDefault(m.Id);
    static WsEvent Ev(string type, Message m) => Copy(m, new WsEvent { Type = type });

    public void OnSocket(Sock k, string kind, string? id, WsOutgoingMessage m)
    {
        string? channel = kind == "channels" ? id : null, to = kind == "dm" ? id : null;
        if (m.Type == "message" && (channel ?? to) != null && (!string.IsNullOrWhiteSpace(m.Content) || m.FileId != null))
            Post(Copy(m, new Message { ChannelId = channel, RecipientId = to, SenderId = Me.Id, SenderName = Me.DisplayName }));
        else if (m.Type is "typing_start" or "typing_stop")
            Push(x => x.Room == k.Room && x != k, new WsEvent
            {
                Type = "typing", ChannelId = channel, RecipientId = to, UserId = Me.Id, UserName = Me.DisplayName, IsTyping = m.Type == "typing_start",
            });
    }

    /// <summary>Stores a message, sends it to its room, and tells the other users (unread count, mention, DM).</summary>
    public Message Post(Message m)
    {
        Add(m);
        _seq[m.Id] = ++_lastSeq;
        MarkRead(Me.Id, RoomOf(m));
        Push(k => k.Room == RoomOf(m), Ev("message", m));
        if (m.ChannelId != null)
        {
            Push(k => k.Room == "ue" && k.UserId != Me.Id, new { Type = "message", m.ChannelId });
            foreach (var u in L<User>().Where(u => u.IsActive && m.Content.Contains("@" + u.DisplayName, StringComparison.OrdinalIgnoreCase)).ToList())
                Notify(u.Id, "mention", $"{Me.DisplayName} mentioned you", m.Content, n => (n.ChannelId, n.MessageId) = (m.ChannelId, m.Id));
        }
        else
        {
            Push(k => k.Room == "ue" && k.UserId == m.RecipientId, new { Type = "message", SenderId = Me.Id });
            Notify(m.RecipientId, "dm", Me.DisplayName, m.Content, n => n.MessageId = m.Id);
        }
        return m;
    }

    public List<Message> Page(IEnumerable<Message> q, int? limit, string? before, string? parentId, bool rootsOnly)
    {
        var all = q.ToList();
        foreach (var m in all)
        {
            m.ReplyCount = all.Count(x => x.ParentId == m.Id);
            if (m.RecipientId != null) m.IsRead = IsReadBy(m.RecipientId, m);
        }
        var cut = before != null && _seq.TryGetValue(before, out var b) ? b : long.MaxValue;
        return all.Where(m => (parentId is null ? m.ParentId is null && (!rootsOnly || m.ReplyCount > 0) : m.ParentId == parentId) && _seq[m.Id] < cut)
            .TakeLast(limit ?? 50).ToList();
    }

    public IResult EditMessage(string id, UpdateMessageRequest r)
    {
        if (Get<Message>(id) is not { } m) return R.NotFound();
        if (m.SenderId != Me.Id) return R.Err(403, "Only the sender can edit a message");
        Copy(r, m);
        Push(k => k.Room == RoomOf(m), Ev("message_updated", m));
        return R.Ok(m);
    }

    public IResult DeleteMessage(string id)
    {
        if (Get<Message>(id) is not { } m) return R.NotFound();
        if (m.SenderId != Me.Id && !IsAdmin(Me)) return R.Err(403, "Only the sender can delete a message");
        L<Message>().Remove(m);
        Push(k => k.Room == RoomOf(m), new WsEvent { Type = "message_deleted", MessageId = m.Id, ParentId = m.ParentId, ChannelId = m.ChannelId });
        return R.Done;
    }

    public IResult React(string id, string emoji)
    {
        if (Get<Message>(id) is not { } m) return R.NotFound();
        var r = m.Reactions.FirstOrDefault(x => x.Emoji == emoji) ?? With(new MessageReactionSummary { Emoji = emoji }, m.Reactions.Add);
        if (!r.UserIds.Remove(Me.Id)) r.UserIds.Add(Me.Id);
        r.Count = r.UserIds.Count;
        m.Reactions.RemoveAll(x => x.Count == 0);
        Push(k => k.Room == RoomOf(m), new WsEvent { Type = "reaction_updated", MessageId = m.Id, ParentId = m.ParentId, Reactions = m.Reactions });
        return R.Ok(m.Reactions);
    }

    public MessageReceipts Receipts(Message m)
    {
        var others = L<User>().Where(u => u.Id != m.SenderId).ToList();
        MessageReceiptUser Row(User u) => new() { UserId = u.Id, DisplayName = u.DisplayName, At = _read.GetValueOrDefault(u.Id + "|" + RoomOf(m)).At };
        return new MessageReceipts
        {
            ReadBy = others.Where(u => IsReadBy(u.Id, m)).Select(Row).ToList(),
            DeliveredTo = others.Where(u => IsReadBy(u.Id, m) || Socks.Any(k => k.UserId == u.Id)).Select(Row).ToList(),
        };
    }

    public Dictionary<string, ChatPreference> Prefs(string kind) =>
        _prefs.Where(p => p.Key.StartsWith($"{Me.Id}|{kind}|")).ToDictionary(p => p.Key.Split('|')[2], p => p.Value);
    public ChatPreference SetPref(string kind, string id, UpdateChatPreferenceRequest r)
    {
        var key = $"{Me.Id}|{kind}|{id}";
        return Copy(r, _prefs.TryGetValue(key, out var p) ? p : _prefs[key] = new ChatPreference());
    }

    public SearchResponse Search(string q, string? types, int? limit, string? channelId, string? dmPartnerId)
    {
        bool Has(string? text) => text?.Contains(q, StringComparison.OrdinalIgnoreCase) == true;
        bool Want(string t) => string.IsNullOrEmpty(types) || types.Split(',').Contains(t);
        var hits = new List<SearchHit>();
        foreach (var m in L<Message>().Where(m => Has(m.Content)))
        {
            var dm = m.RecipientId != null;
            if (dm ? (m.SenderId == Me.Id || m.RecipientId == Me.Id) && Want("dm_message") && (dmPartnerId is null || RoomOf(m) == "dm:" + Pair(Me.Id, dmPartnerId))
                   : Want("message") && (channelId is null || m.ChannelId == channelId) && dmPartnerId is null)
                hits.Add(new SearchHit
                {
                    EntityType = dm ? "dm_message" : "message", EntityId = m.Id, Title = m.SenderName, Snippet = m.Content,
                    ChannelId = m.ChannelId, SenderId = m.SenderId, RecipientId = m.RecipientId, UpdatedAt = m.CreatedAt,
                });
        }
        if (Want("file"))
            hits.AddRange(Files().Where(f => Has(f.Name)).Select(f => new SearchHit
            {
                EntityType = "file", EntityId = f.Id, Title = f.Name, FolderId = f.FolderId, FolderType = Get<Folder>(f.FolderId)?.FolderType, UpdatedAt = f.UpdatedAt,
            }));
        if (Want("task"))
            hits.AddRange(L<ProjectTask>().Where(t => Has(t.Title) || Has(t.Description)).Select(t => new SearchHit
            {
                EntityType = "task", EntityId = t.Id, Title = t.Title, Snippet = t.Description, ProjectId = t.ProjectId, UpdatedAt = t.StatusChangedAt,
            }));
        if (Want("user"))
            hits.AddRange(L<User>().Where(u => Has(u.DisplayName) || Has(u.Email)).Select(u => new SearchHit { EntityType = "user", EntityId = u.Id, Title = u.DisplayName, Snippet = u.Email }));
        return new SearchResponse { Q = q, Total = hits.Count, Hits = hits.Take(limit ?? 50).ToList() };
    }
}
