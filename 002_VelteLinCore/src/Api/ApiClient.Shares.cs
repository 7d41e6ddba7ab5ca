/*
 * Wraps the backend's REST endpoints for file favorites, logs, versions, tags, folder permissions
 * and sharing, share links, announcements, scores, notifications, presence, daily breaks, projects
 * and departments as typed async calls on one shared HttpClient. Most methods build a URL from
 * ApiBase, send one request, await EnsureSuccessOrThrowAsync, and only after it returns read the
 * body as JSON with ApiJsonOptions.Default. Methods returning lists or dictionaries substitute an
 * empty collection when the body deserializes to null, while single-object methods hand that null
 * to the caller. The class is partial, so _httpClient, _appSettings, _lanOverride and the URL
 * helpers live in its other parts, and nothing in this part changes their state. Each response is
 * disposed by a using declaration when its method returns, so only the deserialized result
 * outlives the call.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VelteLin.Core.Json;
using VelteLin.Core.Models;
using VelteLin.Core.Services;

namespace VelteLin.Core.Api;

public sealed partial class ApiClient : IApiClient
{
    public async Task RemoveFileFavoriteAsync(string fileId, CancellationToken cancellationToken = default)
    {
        // DELETE on the favorite sub-resource; no body is read, so success is decided entirely by
        // EnsureSuccessOrThrowAsync.
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/files/{fileId}/favorite", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<List<FileLog>> ListFileLogsAsync(string fileId, int limit = 50, CancellationToken cancellationToken = default)
    {
        // limit goes into the query as a plain integer, so the default asks for at most 50
        // entries, e.g. ".../files/f1/logs?limit=50".
        using var response = await _httpClient.GetAsync($"{ApiBase}/files/{fileId}/logs?limit={limit}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // A JSON null body yields an empty list rather than null, so callers can enumerate the
        // result without a null check.
        return await response.Content.ReadFromJsonAsync<List<FileLog>>(ApiJsonOptions.Default, cancellationToken) ?? new List<FileLog>();
    }

    public async Task<List<FolderLog>> ListFolderLogsAsync(string folderId, int limit = 50, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/folders/{folderId}/logs?limit={limit}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<FolderLog>>(ApiJsonOptions.Default, cancellationToken) ?? new List<FolderLog>();
    }

    public async Task<Folder?> UpdateFolderPermissionsAsync(string folderId, FolderPermissionsUpdate request, CancellationToken cancellationToken = default)
    {
        // PATCH sends the whole FolderPermissionsUpdate as JSON; the server's returned Folder is
        // passed back, and may be null if the body is JSON null.
        using var response = await _httpClient.PatchAsJsonAsync($"{ApiBase}/folders/{folderId}/permissions", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Folder>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<Folder?> UpdateFolderSharingAsync(string folderId, FolderSharingUpdate request, CancellationToken cancellationToken = default)
    {
        // Same shape as the permissions call but on the sharing sub-resource, so both updates
        // return the folder as the server sees it afterwards.
        using var response = await _httpClient.PatchAsJsonAsync($"{ApiBase}/folders/{folderId}/sharing", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Folder>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<List<FileVersion>> ListFileVersionsAsync(string fileId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/files/{fileId}/versions", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<FileVersion>>(ApiJsonOptions.Default, cancellationToken) ?? new List<FileVersion>();
    }

    /// <summary>
    /// Uploads a local file as multipart form data to replace a file's stored content;
    /// File.OpenRead throws before any request is made if the path cannot be opened.
    /// </summary>
    public async Task<AppFile?> ReplaceFileContentAsync(string fileId, string filePath, CancellationToken cancellationToken = default)
    {
        // Declared first so it is disposed last, after the content and request that read from it
        // during SendAsync.
        await using var stream = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        var streamContent = new StreamContent(stream);
        // The part is labelled as raw bytes whatever the file's real type, so the server receives
        // no type hint from the client.
        streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The form field is named "file" and carries only the file name, e.g. "C:\docs\a.pdf" is
        // sent as "a.pdf", never the local directory.
        content.Add(streamContent, "file", Path.GetFileName(filePath));
        // Unlike the other calls this one targets FilesApiBase and uses PUT through an explicit
        // HttpRequestMessage so the multipart content can be attached.
        using var request = new HttpRequestMessage(HttpMethod.Put, $"{FilesApiBase}/files/{fileId}/content");
        request.Content = content;
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AppFile>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<List<Tag>> ListTagsAsync(string? departmentId = null, CancellationToken cancellationToken = default)
    {
        // departmentId may be null; it is handed to WithDepartment unchanged to shape the URL.
        using var response = await _httpClient.GetAsync(WithDepartment($"{ApiBase}/files/tags", departmentId), cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<Tag>>(ApiJsonOptions.Default, cancellationToken) ?? new List<Tag>();
    }

    public async Task AddFileTagAsync(string fileId, string tagId, CancellationToken cancellationToken = default)
    {
        // The tag to attach travels in a JSON body, while removal below puts the tag id in the
        // path instead.
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/files/{fileId}/tags", new AddFileTagRequest { TagId = tagId }, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task RemoveFileTagAsync(string fileId, string tagId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/files/{fileId}/tags/{tagId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<ShareLinkResponse?> CreateShareLinkAsync(CreateShareLinkRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/share/links", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ShareLinkResponse>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<List<ShareLinkItem>> ListShareLinksAsync(string resourceType, string resourceId, CancellationToken cancellationToken = default)
    {
        // Both query values are escaped, so a resource id such as "a&b" becomes "a%26b" and cannot
        // split into a second parameter.
        var uri = $"{ApiBase}/share/links?resource_type={Uri.EscapeDataString(resourceType)}&resource_id={Uri.EscapeDataString(resourceId)}";
        using var response = await _httpClient.GetAsync(uri, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<ShareLinkItem>>(ApiJsonOptions.Default, cancellationToken) ?? new List<ShareLinkItem>();
    }

    public async Task<ShareLinkResponse?> ExtendShareLinkAsync(string token, int expiresHours, CancellationToken cancellationToken = default)
    {
        // The token is escaped into the path and the new lifetime goes in the body as
        // ExpiresHours; the returned ShareLinkResponse reflects the updated link.
        using var response = await _httpClient.PatchAsJsonAsync(
            $"{ApiBase}/share/links/{Uri.EscapeDataString(token)}",
            new ExtendShareLinkRequest { ExpiresHours = expiresHours },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ShareLinkResponse>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task RevokeShareLinkAsync(string token, CancellationToken cancellationToken = default)
    {
        // Revocation is a DELETE on the same token path that ExtendShareLinkAsync patches.
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/share/links/{Uri.EscapeDataString(token)}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<ShareInfo?> GetShareInfoAsync(string token, CancellationToken cancellationToken = default)
    {
        // Fetches public information about a share by its token alone; no share access token is
        // attached here.
        using var response = await _httpClient.GetAsync($"{ApiBase}/share/{Uri.EscapeDataString(token)}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ShareInfo>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<ShareVerifyResponse?> VerifySharePasswordAsync(string token, string password, CancellationToken cancellationToken = default)
    {
        // Sends the password in a JSON body; the response is read only on success, so a rejected
        // password surfaces through EnsureSuccessOrThrowAsync rather than as a null result.
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/share/{Uri.EscapeDataString(token)}/verify", new ShareVerifyRequest { Password = password }, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ShareVerifyResponse>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<List<ShareFileItem>> GetShareContentsAsync(string token, string? shareAccessToken = null, CancellationToken cancellationToken = default)
    {
        // Built as a request message instead of a plain GetAsync so CreateShareAccessRequest can
        // attach both the share token and the optional access token obtained after verification.
        using var request = CreateShareAccessRequest(HttpMethod.Get, $"{ApiBase}/share/{Uri.EscapeDataString(token)}/contents", token, shareAccessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<ShareFileItem>>(ApiJsonOptions.Default, cancellationToken) ?? new List<ShareFileItem>();
    }

    public async Task<byte[]> DownloadShareFileAsync(string token, string? fileId = null, string? shareAccessToken = null, CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace fileId selects the whole-share download; otherwise the
        // per-file path is used, with both ids escaped.
        var uri = string.IsNullOrWhiteSpace(fileId)
            ? $"{ApiBase}/share/{Uri.EscapeDataString(token)}/download"
            : $"{ApiBase}/share/{Uri.EscapeDataString(token)}/files/{Uri.EscapeDataString(fileId)}/download";
        using var request = CreateShareAccessRequest(HttpMethod.Get, uri, token, shareAccessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // The entire body is buffered into memory as a byte array, so very large downloads are
        // held in full before the caller sees any bytes.
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    /// <summary>
    /// Builds, without any network call, the same download URLs that DownloadShareFileAsync
    /// requests, so the two path shapes must be kept in step.
    /// </summary>
    public string BuildShareDownloadUrl(string token, string? fileId = null, string? shareAccessToken = null)
    {
        var baseUri = string.IsNullOrWhiteSpace(fileId)
            ? $"{ApiBase}/share/{Uri.EscapeDataString(token)}/download"
            : $"{ApiBase}/share/{Uri.EscapeDataString(token)}/files/{Uri.EscapeDataString(fileId)}/download";

        // Here the access token rides in the query string, e.g. token "t1", fileId "f/2", access
        // "x y" gives ".../share/t1/files/f%2F2/download?access=x%20y".
        if (!string.IsNullOrWhiteSpace(shareAccessToken))
        {
            return $"{baseUri}?access={Uri.EscapeDataString(shareAccessToken)}";
        }

        // With no access token the bare path is returned and no query string is appended at all.
        return baseUri;
    }

    public async Task<List<Announcement>> ListAnnouncementsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/announcements", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<Announcement>>(ApiJsonOptions.Default, cancellationToken) ?? new List<Announcement>();
    }

    public async Task<UserScoreLeaderboard?> GetUserScoreLeaderboardAsync(string period = "week", int limit = 10, CancellationToken cancellationToken = default)
    {
        // period is escaped and limit is written as an integer, so the defaults produce
        // "?period=week&limit=10".
        var uri = $"{ApiBase}/user-scores/leaderboard?period={Uri.EscapeDataString(period)}&limit={limit}";
        using var response = await _httpClient.GetAsync(uri, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<UserScoreLeaderboard>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<UserScoreMe?> GetUserScoreMeAsync(string period = "week", CancellationToken cancellationToken = default)
    {
        // Uses the same period parameter as the leaderboard but no limit, since it returns a
        // single score record.
        var uri = $"{ApiBase}/user-scores/me?period={Uri.EscapeDataString(period)}";
        using var response = await _httpClient.GetAsync(uri, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<UserScoreMe>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<List<Notification>> ListNotificationsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/notifications", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<Notification>>(ApiJsonOptions.Default, cancellationToken) ?? new List<Notification>();
    }

    public async Task<Notification?> MarkNotificationReadAsync(string notificationId, CancellationToken cancellationToken = default)
    {
        // PATCH with null content sends no request body; the read flag is implied by the path
        // alone.
        using var response = await _httpClient.PatchAsync($"{ApiBase}/notifications/{notificationId}/read", null, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Notification>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task MarkAllNotificationsReadAsync(CancellationToken cancellationToken = default)
    {
        // Marks every notification read in one POST, again without a body; nothing is returned to
        // the caller.
        using var response = await _httpClient.PostAsync($"{ApiBase}/notifications/read-all", null, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<Dictionary<string, string>> FetchPresenceAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/users/presence", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // The server wraps the map in a PresenceResponse; only its Presences dictionary is
        // returned.
        var result = await response.Content.ReadFromJsonAsync<PresenceResponse>(ApiJsonOptions.Default, cancellationToken);
        // Either a null response object or a null Presences property gives an empty dictionary, so
        // callers always receive a usable map.
        return result?.Presences ?? new Dictionary<string, string>();
    }

    public async Task<DailyBreakTotal?> GetDailyBreakAsync(string? breakDate = null, CancellationToken cancellationToken = default)
    {
        // With no usable date the query is left off entirely; otherwise it is escaped, e.g.
        // "2024-01-05" passes through as is.
        var uri = string.IsNullOrWhiteSpace(breakDate)
            ? $"{ApiBase}/breaks/daily"
            : $"{ApiBase}/breaks/daily?break_date={Uri.EscapeDataString(breakDate)}";
        using var response = await _httpClient.GetAsync(uri, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DailyBreakTotal>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<DailyBreakTotal?> AddDailyBreakSessionAsync(string breakDate, int sessionSeconds, CancellationToken cancellationToken = default)
    {
        // Normalizes input before sending: a blank date becomes null and seconds are clamped at
        // zero, so -30 is sent as 0 while 90 stays 90.
        var req = new DailyBreakSessionRequest
        {
            BreakDate = string.IsNullOrWhiteSpace(breakDate) ? null : breakDate,
            SessionSeconds = Math.Max(0, sessionSeconds),
        };
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/breaks/daily/sessions", req, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DailyBreakTotal>(ApiJsonOptions.Default, cancellationToken);
    }

    public Task<bool> TestConnectionAsync(string? backendBaseUrl = null, CancellationToken cancellationToken = default)
    {
        var fallback = (backendBaseUrl ?? _appSettings.BackendBaseUrl).TrimEnd('/');
        // The task from the probe is returned directly; no HTTP request is made through
        // _httpClient and EnsureSuccessOrThrowAsync is not involved.
        return NetworkRouteResolver.ProbeZallelorApiAsync(fallback, _lanOverride, cancellationToken);
    }

    public async Task<Folder?> RenameFolderAsync(string folderId, string name, CancellationToken cancellationToken = default)
    {
        // Renaming is a PATCH on the folder itself with only a Name in the body; the updated
        // Folder is returned.
        using var response = await _httpClient.PatchAsJsonAsync($"{ApiBase}/folders/{folderId}", new RenameRequest { Name = name }, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Folder>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task DeleteFolderAsync(string folderId, CancellationToken cancellationToken = default)
    {
        // DELETE on the folder path; no body is read.
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/folders/{folderId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<AppFile?> RenameFileAsync(string fileId, string name, CancellationToken cancellationToken = default)
    {
        // Uses the literal "files/{fileId}" path, whereas delete and get below build the path
        // through FileResourcePath.
        using var response = await _httpClient.PatchAsJsonAsync($"{ApiBase}/files/{fileId}", new RenameRequest { Name = name }, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AppFile>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task DeleteFileAsync(string fileId, CancellationToken cancellationToken = default)
    {
        // The resource path comes from FileResourcePath, so changes there alter both this delete
        // and GetFileAsync.
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/{FileResourcePath(fileId)}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<AppFile?> GetFileAsync(string fileId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/{FileResourcePath(fileId)}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // The file record is returned as deserialized; a JSON null body gives null.
        return await response.Content.ReadFromJsonAsync<AppFile>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<List<Project>> ListProjectsAsync(string? departmentId = null, CancellationToken cancellationToken = default)
    {
        // Same department scoping as ListTagsAsync, via WithDepartment with a possibly null
        // departmentId.
        using var response = await _httpClient.GetAsync(WithDepartment($"{ApiBase}/projects", departmentId), cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<Project>>(ApiJsonOptions.Default, cancellationToken) ?? new List<Project>();
    }

    public async Task<List<Department>> ListDepartmentsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/departments", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // Returns every department the server lists, with no filtering; a JSON null body gives an
        // empty list.
        return await response.Content.ReadFromJsonAsync<List<Department>>(ApiJsonOptions.Default, cancellationToken) ?? new List<Department>();
    }

    public async Task<Department?> GetDepartmentAsync(string departmentId, CancellationToken cancellationToken = default)
    {
        // departmentId is placed in the path as given, and a JSON null body is returned as null.
        using var response = await _httpClient.GetAsync($"{ApiBase}/departments/{departmentId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Department>(ApiJsonOptions.Default, cancellationToken);
    }
}
