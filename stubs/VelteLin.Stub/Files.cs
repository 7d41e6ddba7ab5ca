// Stand-in for the VelteLin backend (not the real server): folders, files, uploads (single and
// resumable), content and versions, favourites, logs, tags, file references, naming preview and
// share links (the public share reads need no sign-in).
using System.IO.Compression;
using System.Text.RegularExpressions;
using VelteLin.Core.Models;

namespace VelteLin.Stub;

public static class FilesApi
{
    public static void Map(RouteGroupBuilder g, Store s)
    {
        g.MapGet("/folders", (string? parent_id, string? department_id) => s.Folders()
            .Where(f => f.ParentId == parent_id && (parent_id != null || Store.InDept(s.Dept.GetValueOrDefault(f.Id), department_id))).ToList());
        g.MapGet("/folders/shared", (string? department_id) => s.Folders()
            .Where(f => f.IsShared && (department_id is null || f.SharedDepartmentIds?.Contains(department_id) == true))
            .Select(f => Store.With(f, f =>
            {
                f.SharedFromDepartmentId = s.Dept.GetValueOrDefault(f.Id);
                f.SharedFromDepartmentName = s.Get<Department>(f.SharedFromDepartmentId)?.Name;
            })).ToList());
        g.MapPost("/folders", (CreateFolderRequest r) => s.NewFolder(r.Name, r.ParentId, r.FolderType ?? "normal", r.DepartmentId));
        g.MapPatch("/folders/{id}", (string id, RenameRequest r) => s.Edit<Folder>(id, f => { s.Log(id, "renamed", $"{f.Name} -> {r.Name}"); f.Name = r.Name; }));
        g.MapDelete("/folders/{id}", (string id) => s.Trash(id));
        g.MapGet("/folders/{id}/logs", (string id, int? limit) => s.Under<FileLog>(id).Reverse().Take(limit ?? 50).Select(l => Store.Copy(l, new FolderLog())).ToList());
        g.MapPatch("/folders/{id}/permissions", (string id, FolderPermissionsUpdate r) => s.Patch<Folder>(id, r));
        g.MapPatch("/folders/{id}/sharing", (string id, FolderSharingUpdate r) => s.Patch<Folder>(id, r));
        g.MapGet("/folders/{id}/references", (string id) => s.L<FileReference>().Where(r => r.FolderId == id)
            .Select(r => Store.With(r, r => r.CurrentVersionId = s.Get<AppFile>(r.FileId)?.VersionId)).ToList());
        g.MapPost("/folders/{id}/references", (string id, FileReference r) => R.Ok(s.Get<AppFile>(r.FileId) is { } f
            ? s.Add(new FileReference { FolderId = id, FileId = f.Id, TaskId = r.TaskId, Locked = r.Locked, VersionId = r.VersionId ?? f.VersionId, FileName = f.Name })
            : null));

        g.MapGet("/files", (string? folder_id, bool? no_folder, bool? favorites_only, int? limit, string? search, string? tag_ids, string? tag_match, string? department_id) =>
        {
            var tags = tag_ids?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? [];
            var list = s.Files().Where(f => (folder_id is null || f.FolderId == folder_id) && (no_folder != true || f.FolderId is null)
                    && (favorites_only != true || s.IsFav("file", f.Id)) && (search is null || f.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
                    && (tags.Length == 0 || (tag_match == "all" ? tags.All(t => f.Tags.Any(x => x.Id == t)) : tags.Any(t => f.Tags.Any(x => x.Id == t))))
                    && Store.InDept(s.Dept.GetValueOrDefault(f.Id), department_id))
                .Select(s.View).ToList();
            if (folder_id != null) list.AddRange(s.L<FileReference>().Where(r => r.FolderId == folder_id).Select(s.RefView).OfType<AppFile>());
            return list.OrderBy(f => f.Name).Take(limit ?? 200).ToList();
        });
        g.MapPost("/files", async (HttpRequest q) =>
        {
            var form = await q.ReadFormAsync();
            string? F(string key) => form[key].ToString() is { Length: > 0 } v ? v : null;
            return form.Files.Count == 0 ? R.Err(422, "file is required")
                : R.Ok(s.SaveFile(form.Files[0], s.UploadFolder(F("folder_id"), F("channel_id"), F("dm_with_user_id"))));
        });
        g.MapPost("/files/uploads", (CreateUploadSessionRequest r) => new UploadSession { UploadId = s.Add(new Upload { Req = r }).Id });
        g.MapMethods("/files/uploads/{id}", ["HEAD"], (string id, HttpResponse res) =>
        {
            if (s.Get<Upload>(id) is not { } u) return R.NotFound();
            res.Headers["Upload-Offset"] = u.Data.Length.ToString();
            return Results.Ok();
        });
        g.MapPatch("/files/uploads/{id}", async (string id, HttpRequest q) =>
        {
            if (s.Get<Upload>(id) is not { } u) return R.NotFound();
            if (!long.TryParse(q.Headers["Upload-Offset"], out var offset) || offset != u.Data.Length) return R.Err(409, "Upload-Offset does not match the stored bytes");
            await q.Body.CopyToAsync(u.Data);
            q.HttpContext.Response.Headers["Upload-Offset"] = u.Data.Length.ToString();
            return R.Done;
        });
        g.MapPost("/files/uploads/{id}/complete", (string id) =>
        {
            if (s.Get<Upload>(id) is not { } u) return R.NotFound();
            if (u.Data.Length != u.Req.TotalBytes) return R.Err(409, $"{u.Data.Length} of {u.Req.TotalBytes} bytes received");
            s.L<Upload>().Remove(u);
            return R.Ok(s.AddFile(u.Req.FileName, u.Req.MimeType, u.Data.ToArray(), s.UploadFolder(u.Req.FolderId, u.Req.ChannelId, u.Req.DmWithUserId)));
        });
        g.MapDelete("/files/uploads/{id}", (string id) => s.Del<Upload>(id));
        g.MapGet("/files/tags", (string? department_id) => s.L<AdminTag>().Where(t => Store.InDept(t.DepartmentId, department_id)).Select(t => Store.Copy(t, new Tag())).ToList());
        g.MapPost("/files/naming-preview", (Bag r) => s.NamingPreview(r.FolderId, r.FileName ?? ""));
        g.MapGet("/files/{id}", (string id) => R.Ok(s.Files().FirstOrDefault(f => f.Id == id) is { } f ? s.View(f) : null));
        g.MapPatch("/files/{id}", (string id, RenameRequest r) => s.Edit<AppFile>(id, f => { s.Log(id, "renamed", $"{f.Name} -> {r.Name}"); f.Name = r.Name; }, s.View));
        g.MapDelete("/files/{id}", (string id) => s.Trash(id));
        g.MapGet("/files/{id}/download", (string id) => s.Content(s.Get<AppFile>(id), null));
        g.MapGet("/files/{id}/thumbnail", (string id) => s.Image(id));
        g.MapGet("/files/{id}/preview", (string id, string? variant) => s.Image(id));
        g.MapPost("/files/{id}/favorite", (string id) => s.Fav("file", id, true));
        g.MapDelete("/files/{id}/favorite", (string id) => s.Fav("file", id, false));
        g.MapGet("/files/{id}/logs", (string id, int? limit) => s.Under<FileLog>(id).Reverse().Take(limit ?? 50).ToList());
        g.MapGet("/files/{id}/versions", (string id) => s.Under<FileVersion>(id).Reverse().Select(v => Store.With(v, v =>
            (v.IsCurrent, v.ContentAvailable) = (v.Id == s.Get<AppFile>(id)?.VersionId, s.Blob.ContainsKey(v.Id)))).ToList());
        g.MapPut("/files/{id}/content", async (string id, HttpRequest q) =>
        {
            if (s.Get<AppFile>(id) is not { } f) return R.NotFound();
            var part = (await q.ReadFormAsync()).Files.FirstOrDefault();
            if (part is null) return R.Err(422, "file is required");
            s.NewVersion(f, Store.Bytes(part));
            s.Log(id, "new_version", part.FileName);
            return R.Ok(s.View(f));
        });
        g.MapPost("/files/{id}/versions/{vid}/restore", (string id, string vid) =>
            s.Blob.TryGetValue(vid, out var data) && s.Under<FileVersion>(id).Any(v => v.Id == vid)
                ? s.Edit<AppFile>(id, f => { s.NewVersion(f, data); s.Log(id, "restored", vid); }, s.View) : R.NotFound());
        g.MapPost("/files/{id}/tags", (string id, AddFileTagRequest r) => s.Get<AdminTag>(r.TagId) is { } t
            ? s.Edit<AppFile>(id, f => { if (!f.Tags.Any(x => x.Id == t.Id)) f.Tags.Add(Store.Copy(t, new Tag())); }) : R.NotFound());
        g.MapDelete("/files/{id}/tags/{tagId}", (string id, string tagId) => s.Edit<AppFile>(id, f => f.Tags.RemoveAll(x => x.Id == tagId)));

        g.MapGet("/file-references/{id}", (string id) => R.Ok(s.Get<FileReference>(id) is { } r ? s.RefView(r) : null));
        g.MapPatch("/file-references/{id}", (string id, FileReference r) => s.Edit<FileReference>(id, x => x.VersionId = r.VersionId));
        g.MapDelete("/file-references/{id}", (string id) => s.Del<FileReference>(id));
        g.MapGet("/file-references/{id}/content", (string id) =>
            s.Get<FileReference>(id) is { } r ? s.Content(s.Get<AppFile>(r.FileId), r.VersionId) : R.NotFound());
        g.MapGet("/tasks/{id}/file-references", (string id) => s.L<FileReference>().Where(r => r.TaskId == id).ToList());

        g.MapPost("/share/links", (CreateShareLinkRequest r) =>
        {
            if (s.Get<AppFile>(r.ResourceId) is null && s.Get<Folder>(r.ResourceId) is null) return R.NotFound();
            var link = s.Add(new ShareLinkItem
            {
                Token = Store.Token(), ResourceType = r.ResourceType, ResourceId = r.ResourceId, HasPassword = !string.IsNullOrEmpty(r.Password),
                ExpiresAt = r.ExpiresHours > 0 ? DateTimeOffset.UtcNow.AddHours(r.ExpiresHours).ToString("O") : null,
            });
            if (link.HasPassword) s.SharePw[link.Token] = Store.HashPw(r.Password!);
            return R.Ok(new ShareLinkResponse { Token = link.Token, ExpiresAt = link.ExpiresAt });
        });
        g.MapGet("/share/links", (string resource_type, string resource_id) =>
            s.L<ShareLinkItem>().Where(l => l.ResourceType == resource_type && l.ResourceId == resource_id).ToList());
        g.MapPatch("/share/links/{token}", (string token, ExtendShareLinkRequest r) => R.Ok(s.Link(token, false) is { } l
            ? new ShareLinkResponse { Token = token, ExpiresAt = l.ExpiresAt = DateTimeOffset.UtcNow.AddHours(r.ExpiresHours).ToString("O") } : null));
        g.MapDelete("/share/links/{token}", (string token) => s.L<ShareLinkItem>().RemoveAll(l => l.Token == token) > 0 ? R.Done : R.NotFound());
        g.MapGet("/share/{token}", (string token) => R.Ok(s.Link(token, true) is { } l ? new ShareInfo
        {
            Name = s.Get<AppFile>(l.ResourceId)?.Name ?? s.Get<Folder>(l.ResourceId)?.Name ?? "", MimeType = s.Get<AppFile>(l.ResourceId)?.MimeType,
            ResourceType = l.ResourceType, RequiresPassword = l.HasPassword, ExpiresAt = l.ExpiresAt,
        } : null));
        g.MapPost("/share/{token}/verify", (string token, ShareVerifyRequest r) =>
        {
            if (s.Link(token, true) is not { } l) return R.NotFound();
            if (l.HasPassword && !Store.Verify(r.Password, s.SharePw[token])) return R.Err(403, "Wrong password");
            var access = Store.Token();
            s.ShareAccess[access] = token;
            return R.Ok(new ShareVerifyResponse { AccessToken = access });
        });
        g.MapGet("/share/{token}/contents", (string token, HttpRequest q) => s.Opened(token, q, l => R.Ok(s.Shared(l).Select(f => Store.Copy(f, new ShareFileItem())).ToList())));
        g.MapGet("/share/{token}/download", (string token, HttpRequest q) => s.Opened(token, q, l => s.ShareDownload(l, null)));
        g.MapGet("/share/{token}/files/{fileId}/download", (string token, string fileId, HttpRequest q) => s.Opened(token, q, l => s.ShareDownload(l, fileId)));
    }
}

public sealed partial class Store
{
    public IResult Content(AppFile? f, string? versionId) =>
        f != null && Blob.TryGetValue(versionId ?? f.VersionId ?? "", out var b) ? Results.File(b, f.MimeType, f.Name, enableRangeProcessing: true) : R.NotFound();
    public IResult Image(string id) => Get<AppFile>(id) is { MimeType: { } m } f && m.StartsWith("image/") ? Content(f, null) : R.NotFound();

    /// <summary>A reference shown as a file: the source's data under a "reference:" identity.</summary>
    public AppFile? RefView(FileReference r)
    {
        if (Get<AppFile>(r.FileId) is not { } src) return null;
        var f = Clone(View(src));
        (f.ReferenceId, f.IsReference, f.FolderId, f.ReferenceLocked) = (r.Id, true, r.FolderId, r.Locked);
        f.UpdateAvailable = r.VersionId != null && r.VersionId != src.VersionId;
        f.VersionId = r.VersionId ?? src.VersionId;
        return f;
    }

    public UploadNamingPreview NamingPreview(string? folderId, string name)
    {
        var ext = Path.GetExtension(name).TrimStart('.');
        var rules = L<AdminNamingRule>().Where(r => r.IsEnabled && r.DepartmentId == Dept.GetValueOrDefault(folderId ?? "")
            && r.Extensions.Split(',', ' ', ';').Select(e => e.Trim().TrimStart('.')).Contains(ext, StringComparer.OrdinalIgnoreCase)).ToList();
        var ok = rules.Count == 0 || rules.Any(r => Glob(r.Pattern, name));
        return new UploadNamingPreview
        {
            HasRules = rules.Count > 0, IsValid = ok, ExpectedPatterns = rules.Select(r => r.Pattern).ToList(),
            Message = ok ? null : "The name matches none of this folder's naming rules.",
        };
    }
    /// <summary>Pattern match where * and ? are wildcards and a {token} stands for any text.</summary>
    public static bool Glob(string pattern, string name) => Regex.IsMatch(name,
        "^" + Regex.Replace(Regex.Escape(pattern), @"\\\{[^}]*}", ".+").Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);

    public ShareLinkItem? Link(string token, bool live) => L<ShareLinkItem>().FirstOrDefault(l =>
        l.Token == token && (!live || l.ExpiresAt is null || Dt(l.ExpiresAt) > DateTimeOffset.UtcNow));
    /// <summary>Serves a live share if it has no password or the request carries an access token from verify.</summary>
    public IResult Opened(string token, HttpRequest q, Func<ShareLinkItem, IResult> then)
    {
        var auth = q.Headers.Authorization.ToString();
        return Link(token, true) is not { } l ? R.NotFound()
            : !l.HasPassword || auth.StartsWith("Bearer ") && ShareAccess.GetValueOrDefault(auth[7..]) == token ? then(l) : R.Err(403, "This share needs its password");
    }
    public List<AppFile> Shared(ShareLinkItem l) => l.ResourceType == "folder"
        ? Files().Where(f => f.FolderId == l.ResourceId).ToList() : Files().Where(f => f.Id == l.ResourceId).ToList();
    public IResult ShareDownload(ShareLinkItem l, string? fileId)
    {
        var files = Shared(l);
        if (fileId != null || l.ResourceType != "folder") return Content(files.FirstOrDefault(f => fileId is null || f.Id == fileId), null);
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var f in files)
            {
                using var e = zip.CreateEntry(f.Name).Open();
                e.Write(Blob[f.VersionId!]);
            }
        return Results.File(ms.ToArray(), "application/zip", (Get<Folder>(l.ResourceId)?.Name ?? "share") + ".zip");
    }
}
