// Stand-in for the VelteLin backend (not the real server): meetings with their participants,
// lifecycle, notes, agenda, decisions, pins, files and attendance. Each meeting has a chat
// channel; a change to the meeting sends "meeting_updated" to that channel's sockets.
using VelteLin.Core.Models;

namespace VelteLin.Stub;

public static class MeetingsApi
{
    public static void Map(RouteGroupBuilder api, Store s)
    {
        var g = api.MapGroup("/meetings");
        g.MapGet("", (string department_id, string? q, int? offset, int? limit) => s.L<Meeting>()
            .Where(m => m.DepartmentId == department_id && (s.Part(m.Id, s.Me.Id) != null || s.IsAdmin(s.Me))
                && (string.IsNullOrEmpty(q) || m.Title.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(m => m.StartsAt).Skip(offset ?? 0).Take(limit ?? 100).Select(s.MeetView).ToList());
        g.MapPost("", (MeetingSaveRequest r) =>
        {
            var m = s.Add(Store.Copy(r, new Meeting { Version = 1 }));
            m.ChannelId = s.ChannelFor("meeting:" + m.Id, m.Title, m.DepartmentId).Id;
            s.Invite(m, s.Me.Id, "host").Invitation = "accepted";
            foreach (var uid in r.ParticipantIds) s.Invite(m, uid, "participant");
            if (r.StartNow == true) (m.Status, m.StartedAt) = ("active", DateTimeOffset.UtcNow);
            return s.MeetView(m);
        });
        g.MapGet("/{id}", (string id) => R.Ok(s.Get<Meeting>(id) is { } m ? s.MeetView(m) : null));
        g.MapPut("/{id}", (string id, MeetingSaveRequest r) => s.EditMeeting(id, r.Version, m =>
        {
            Store.Copy(r, m);
            foreach (var uid in r.ParticipantIds) s.Invite(m, uid, "participant");
        }));
        g.MapGet("/{id}/participants", (string id) => s.Parts(id).Select(p => Store.With(p, p => p.InRoom = s.Under<MeetingAttendance>(id + "|" + p.UserId).Any(a => a.LeftAt is null))).ToList());
        g.MapPost("/{id}/lifecycle/{action}", (string id, string action) => s.EditMeeting(id, null, m =>
        {
            var now = DateTimeOffset.UtcNow;
            if (action is "end" or "cancel") (m.Status, m.EndedAt) = (action == "end" ? "ended" : "cancelled", now);
            else (m.Status, m.StartedAt, m.EndedAt) = ("active", m.StartedAt ?? now, null);
        }));
        g.MapPost("/{id}/invitation-response", (string id, Bag r) =>
            R.Ok(s.Part(id, s.Me.Id) is { } p ? Store.With(p, p => p.Invitation = r.Response ?? p.Invitation) : null));
        g.MapPost("/{id}/invitations", (string id, Bag r) => s.EditMeeting(id, null, m =>
        {
            foreach (var uid in r.UserIds ?? []) s.Invite(m, uid, "participant");
        }));
        g.MapPatch("/{id}/participants/{uid}", (string id, string uid, Bag r) => R.Ok(s.Part(id, uid) is { } p ? Store.With(p, p => p.Role = r.Role ?? p.Role) : null));
        g.MapDelete("/{id}/participants/{uid}", (string id, string uid) => s.Parts(id).RemoveAll(p => p.UserId == uid) > 0 ? R.Done : R.NotFound());
        g.MapPut("/{id}/notes", (string id, Bag r) => s.EditMeeting(id, r.Version, m => m.Notes = r.Content ?? ""));
        g.MapPut("/{id}/agenda", (string id, Bag r) => s.EditMeeting(id, r.Version, m =>
            m.Agenda = (r.Items ?? []).Select((a, i) => Store.With(a, a => (a.Id, a.Position) = (a.Id is { Length: > 0 } ? a.Id : Store.NewId(), i))).ToList()));
        g.MapPost("/{id}/decisions", (string id, Bag r) => s.EditMeeting(id, r.Version, m =>
            m.Decisions.Add(Store.Copy(r, new MeetingDecision { Id = Store.NewId(), ActorId = s.Me.Id, CreatedAt = DateTimeOffset.UtcNow }))));
        g.MapPut("/{id}/decisions/{did}", (string id, string did, Bag r) => s.Get<Meeting>(id)?.Decisions.FirstOrDefault(d => d.Id == did) is { } d
            ? s.EditMeeting(id, r.Version, m => Store.Copy(r, d)) : R.NotFound());
        g.MapPost("/{id}/decisions/{did}/revoke", (string id, string did) => s.Get<Meeting>(id)?.Decisions.FirstOrDefault(d => d.Id == did) is { } d
            ? s.EditMeeting(id, null, m => d.RevokedAt = DateTimeOffset.UtcNow) : R.NotFound());
        g.MapPost("/{id}/decisions/{did}/task", (string id, string did, Bag r) =>
        {
            if (s.Get<Meeting>(id) is not { ProjectId: { } pid } m || s.Proj(pid) is null || m.Decisions.FirstOrDefault(d => d.Id == did) is not { } d)
                return R.Err(404, "The meeting has no project or no such decision");
            var t = s.NewTask(new CreateTaskRequest { ProjectId = pid, Title = d.Content, SectionId = r.SectionId, AssigneeId = d.AssigneeId, DueDate = d.DueAt?.ToString("yyyy-MM-dd") });
            s.EditMeeting(id, null, _ => d.TaskId = t.Id);
            return R.Ok(new MeetingTaskResult { TaskId = t.Id });
        });
        g.MapPost("/{id}/pins", (string id, Bag r) => s.EditMeeting(id, null, m =>
        {
            m.PinnedMessageIds.Remove(r.MessageId ?? "");
            if (r.Pinned == true && r.MessageId != null) m.PinnedMessageIds.Add(r.MessageId);
        }));
        g.MapGet("/{id}/files", (string id, int? offset, int? limit) => R.Ok(s.Get<Meeting>(id) is { } m
            ? s.FilesOf(s.L<Message>().Where(x => x.ChannelId == m.ChannelId && x.FileId != null).Select(x => x.FileId!))
                .Skip(offset ?? 0).Take(limit ?? 100).Select(f => Store.Copy(f, new MeetingFile())).ToList() : null));
        g.MapPost("/{id}/attendance", (string id) => R.Ok(s.Get<Meeting>(id) is null ? null : s.Add(new MeetingAttendance { JoinedAt = DateTimeOffset.UtcNow }, id + "|" + s.Me.Id)));
        g.MapPut("/{id}/attendance/{sid}", (string id, string sid) => R.Ok(s.Get<MeetingAttendance>(sid)));
        g.MapDelete("/{id}/attendance/{sid}", (string id, string sid) => s.Edit<MeetingAttendance>(sid, a => a.LeftAt ??= DateTimeOffset.UtcNow));
    }
}

public sealed partial class Store
{
    public List<MeetingParticipant> Parts(string meetingId) => Keep<List<MeetingParticipant>>("participants:" + meetingId);
    public MeetingParticipant? Part(string meetingId, string userId) => Parts(meetingId).FirstOrDefault(p => p.UserId == userId);
    public MeetingParticipant Invite(Meeting m, string userId, string role)
    {
        if (Part(m.Id, userId) is { } p) return p;
        p = new MeetingParticipant { UserId = userId, DisplayName = Get<User>(userId)?.DisplayName ?? "", Role = role };
        Parts(m.Id).Add(p);
        return p;
    }
    public Meeting MeetView(Meeting m)
    {
        var me = Part(m.Id, Me.Id);
        (m.Role, m.Invitation) = (me?.Role ?? "participant", me?.Invitation ?? "pending");
        m.UnreadCount = L<Message>().Count(x => x.ChannelId == m.ChannelId && !IsReadBy(Me.Id, x));
        return m;
    }
    /// <summary>Applies a change if the caller's version is current, bumps the version and tells the room.</summary>
    public IResult EditMeeting(string id, int? version, Action<Meeting> change)
    {
        if (Get<Meeting>(id) is not { } m) return R.NotFound();
        if (version is { } v && v != m.Version) return R.Err(409, "The meeting was changed meanwhile; reload it");
        change(m);
        m.Version++;
        Push(k => k.Room == "ch:" + m.ChannelId, new WsEvent { Type = "meeting_updated", ChannelId = m.ChannelId });
        return R.Ok(MeetView(m));
    }
}
