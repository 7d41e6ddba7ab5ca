/*
 * Wraps admin, trash, report, session, contact-message, file-reference, task-delivery,
 * director-panel and MCP-key endpoints as async calls over the shared _httpClient. Each call
 * builds a URL from ApiBase or FilesApiBase, sends the request, passes the response to
 * EnsureSuccessOrThrowAsync, and only then reads JSON with ApiJsonOptions.Default. On a
 * non-success status, EnsureSuccessOrThrowAsync throws HttpRequestException. Its message comes
 * from GetErrorDetailAsync, which flattens the body's "detail" field. File ids prefixed
 * "reference:" are routed to file-reference paths by FileResourcePath and FileContentPath, and
 * ReferenceIdentity rewrites an AppFile into that prefixed form.
 */
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using VelteLin.Core.Json;
using VelteLin.Core.Models;

namespace VelteLin.Core.Api;

public sealed partial class ApiClient : IApiClient
{
    /// <summary>S3/TOS yedek iş defteri (yönetici).</summary>
    public async Task<S3BackupJobStatus> GetS3BackupStatusAsync(CancellationToken cancellationToken = default)
    {
        // The using declaration disposes the response when the method ends, after its content has
        // been read; the status check must come before deserializing so error bodies are never
        // parsed as the model.
        using var response = await _httpClient.GetAsync($"{ApiBase}/admin/s3-backup/status", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<S3BackupJobStatus>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// POST with null content sends no body, and nothing is read from a successful response.
    /// </summary>
    public async Task RunS3BackupAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync($"{ApiBase}/admin/s3-backup/run", null, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<List<S3BackupItem>> ListS3BackupsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/admin/s3-backup/backups", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // The null-coalescing to an empty list turns a JSON null body into an empty collection, so
        // callers can iterate without a null check.
        return await response.Content.ReadFromJsonAsync<List<S3BackupItem>>(ApiJsonOptions.Default, cancellationToken) ?? [];
    }

    public async Task DeleteS3BackupAsync(string backupId, CancellationToken cancellationToken = default)
    {
        // backupId is escaped so it stays one path segment, e.g. "a/b" becomes "a%2Fb" instead of
        // adding a level to the path.
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/admin/s3-backup/backups/{Uri.EscapeDataString(backupId)}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<TrashListPage> ListTrashAsync(string tab = "files", int page = 1, int size = 50, string? search = null, CancellationToken cancellationToken = default)
    {
        // tab is escaped while page and size are integers written as-is; the defaults give
        // ".../admin/trash?tab=files&page=1&size=50".
        var query = $"{ApiBase}/admin/trash?tab={Uri.EscapeDataString(tab)}&page={page}&size={size}";
        // A null, empty or whitespace search is left out of the query entirely rather than sent as
        // an empty parameter.
        if (!string.IsNullOrWhiteSpace(search))
        {
            query += $"&search={Uri.EscapeDataString(search)}";
        }
        using var response = await _httpClient.GetAsync(query, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<TrashListPage>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task RestoreTrashFileAsync(string fileId, CancellationToken cancellationToken = default)
    {
        // fileId is placed in the path as given, so it must already be a valid single path
        // segment.
        using var response = await _httpClient.PostAsync($"{ApiBase}/admin/trash/files/{fileId}/restore", null, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task RestoreTrashFolderAsync(string folderId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync($"{ApiBase}/admin/trash/folders/{folderId}/restore", null, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task DeleteTrashFileAsync(string fileId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/admin/trash/files/{fileId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task DeleteTrashFolderAsync(string folderId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/admin/trash/folders/{folderId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task PurgeExpiredTrashAsync(CancellationToken cancellationToken = default)
    {
        // No criteria are sent; the request carries only the path.
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/admin/trash/purge", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task ClearTrashAsync(string tab, CancellationToken cancellationToken = default)
    {
        // tab is escaped into the query the same way as in ListTrashAsync.
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/admin/trash/clear?tab={Uri.EscapeDataString(tab)}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<DailyReport> GetDailyReportAsync(string date, string? departmentIds = null, CancellationToken cancellationToken = default)
    {
        // date is sent as the given string after escaping; its format is not checked here.
        string query = $"{ApiBase}/admin/reports/daily?date={Uri.EscapeDataString(date)}";
        if (!string.IsNullOrWhiteSpace(departmentIds))
        {
            query += $"&department_ids={Uri.EscapeDataString(departmentIds)}";
        }
        using var response = await _httpClient.GetAsync(query, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DailyReport>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<List<AdminSession>> ListAdminSessionsAsync(string? date = null, string? userId = null, string? departmentIds = null, CancellationToken cancellationToken = default)
    {
        // Only supplied filters are collected; e.g. userId "u1" and departmentIds "d1,d2" with no
        // date give "/admin/sessions?user_id=u1&department_ids=d1%2Cd2".
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(date))
        {
            parts.Add($"date={Uri.EscapeDataString(date)}");
        }
        if (!string.IsNullOrWhiteSpace(userId))
        {
            parts.Add($"user_id={Uri.EscapeDataString(userId)}");
        }
        if (!string.IsNullOrWhiteSpace(departmentIds))
        {
            parts.Add($"department_ids={Uri.EscapeDataString(departmentIds)}");
        }
        string query = $"{ApiBase}/admin/sessions";
        // With no filters the URL stays the bare path, with no trailing "?".
        if (parts.Count > 0)
        {
            query += $"?{string.Join("&", parts)}";
        }
        using var response = await _httpClient.GetAsync(query, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<AdminSession>>(ApiJsonOptions.Default, cancellationToken) ?? [];
    }

    public async Task<List<ContactMessage>> ListContactMessagesAsync(string status = "all", string? q = null, int limit = 100, CancellationToken cancellationToken = default)
    {
        // status and limit are always sent, even at their defaults; q is added only when it is not
        // blank.
        string path = $"{ApiBase}/admin/contact-messages?status={Uri.EscapeDataString(status)}&limit={limit}";
        if (!string.IsNullOrWhiteSpace(q))
        {
            path += $"&q={Uri.EscapeDataString(q)}";
        }
        using var response = await _httpClient.GetAsync(path, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<ContactMessage>>(ApiJsonOptions.Default, cancellationToken) ?? [];
    }

    public async Task<ContactMessage?> MarkContactMessageReadAsync(string messageId, CancellationToken cancellationToken = default)
    {
        // PATCH with no body; the response is parsed as the message, and a JSON null body yields
        // null.
        using var response = await _httpClient.PatchAsync($"{ApiBase}/admin/contact-messages/{messageId}/read", null, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ContactMessage>(ApiJsonOptions.Default, cancellationToken);
    }

    public string BuildFileDownloadUrl(string fileId, string? accessToken = null)
    {
        // Builds a relative URL only; e.g. "abc" gives "{FilesApiBase}/files/abc/download" and
        // "reference:r9" gives "{FilesApiBase}/file-references/r9/content".
        string relativeUrl = $"{FilesApiBase}/{FileContentPath(fileId)}";
        // The path carries no query of its own, so "?" is the right separator; a blank token adds
        // nothing.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            relativeUrl += $"?token={Uri.EscapeDataString(accessToken)}";
        }

        return relativeUrl;
    }

    public async Task<string?> GetErrorDetailAsync(HttpResponseMessage response, CancellationToken cancellationToken = default)
    {
        // Any failure while reading or parsing, including an empty or non-JSON body or
        // cancellation, returns null, so EnsureSuccessOrThrowAsync falls back to its status-code
        // message.
        try
        {
            await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using JsonDocument doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            JsonElement root = doc.RootElement;
            // TryGetProperty throws InvalidOperationException when the root is not an object (for
            // example a bare array or string), and the catch turns that into null.
            if (!root.TryGetProperty("detail", out JsonElement detail))
            {
                return null;
            }

            // Array example: [{"msg":"a"},{"msg":"b"}] gives "a; b"; items that are not objects or
            // lack "msg" use their raw JSON text, and blank results are dropped. A non-string
            // "msg" makes GetString throw, which ends in null.
            return detail.ValueKind switch
            {
                JsonValueKind.String => detail.GetString(),
                JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                    .Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out JsonElement msg)
                        ? msg.GetString()
                        : item.ToString())
                    .Where(s => !string.IsNullOrWhiteSpace(s))),
                JsonValueKind.Object => DescribeErrorObject(detail),
                _ => detail.ToString()
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>detail nesnesi için kullanıcı mesajı üretir.</summary>
    private static string DescribeErrorObject(JsonElement detail)
    {
        // message counts only when it is a JSON string; otherwise the whole detail object is
        // returned as raw JSON text.
        string? message = detail.TryGetProperty("message", out JsonElement m)
            && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
        if (string.IsNullOrWhiteSpace(message))
        {
            return detail.ToString();
        }

        // expected_example is checked first, so when both it and expected_patterns are present,
        // only the example is shown.
        if (detail.TryGetProperty("expected_example", out JsonElement exp)
            && exp.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(exp.GetString()))
        {
            return $"{message}\nBeklenen ad: {exp.GetString()}";
        }

        if (detail.TryGetProperty("expected_patterns", out JsonElement pats)
            && pats.ValueKind == JsonValueKind.Array)
        {
            // Patterns are joined with the separator literal; e.g. ["A_*","B_*"] gives "A_* veya
            // B_*". A non-string item makes GetString throw, and the caller's catch then yields
            // null.
            string text = string.Join(" veya ", pats.EnumerateArray()
                .Select(p => p.GetString())
                .Where(p => !string.IsNullOrWhiteSpace(p)));
            if (!string.IsNullOrWhiteSpace(text))
            {
                return $"{message}\nBeklenen ad: {text}";
            }
        }

        // Reached when neither hint is usable, including an empty or all-blank pattern array.
        return message;
    }

    private async Task<UploadSession> CreateUploadSessionAsync(CreateUploadSessionRequest request, CancellationToken cancellationToken)
    {
        // The request body is serialized with the same options used to read responses, so property
        // naming matches in both directions.
        using var response = await _httpClient.PostAsJsonAsync(
            $"{FilesApiBase}/files/uploads",
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<UploadSession>(ApiJsonOptions.Default, cancellationToken);
    }

    private async Task<long> HeadUploadOffsetAsync(string uploadId, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Head, $"{FilesApiBase}/files/uploads/{uploadId}");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // Upload-Offset is read from the response headers; if it is missing or not a whole number,
        // the offset is 0. With several values, only the first is parsed.
        return response.Headers.TryGetValues("Upload-Offset", out var values)
            && long.TryParse(values.FirstOrDefault(), out long offset)
            ? offset
            : 0;
    }

    private static HttpRequestMessage CreateShareAccessRequest(HttpMethod method, string url, string shareToken, string? shareAccessToken)
    {
        // There are two ways to authorize. With a shareAccessToken, it goes in a Bearer header and
        // the URL is left untouched. Without one, shareToken is appended as the "access" query
        // parameter, e.g. "/s/x?y=1" becomes "/s/x?y=1&access=tok".
        if (string.IsNullOrWhiteSpace(shareAccessToken))
        {
            // An ordinal check for an existing "?" picks "&" or "?", so a URL that already has a
            // query is not given a second "?".
            string separator = url.Contains('?', StringComparison.Ordinal) ? "&" : "?";
            url = $"{url}{separator}access={Uri.EscapeDataString(shareToken)}";
        }

        // The caller owns the returned request and is responsible for disposing it after sending.
        var request = new HttpRequestMessage(method, url);
        if (!string.IsNullOrWhiteSpace(shareAccessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", shareAccessToken);
        }

        return request;
    }

    private async Task EnsureSuccessOrThrowAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Any 2xx status returns without touching the body, so the caller can still read the
        // content.
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // This consumes the response content, so after a failure nothing else can read the body.
        string? detail = await GetErrorDetailAsync(response, cancellationToken);
        // Without a parsed detail, the message uses the numeric status, e.g. 404 gives "Request
        // failed with status 404"; StatusCode is also attached so callers can branch on it.
        throw new HttpRequestException(
            detail ?? $"Request failed with status {(int)response.StatusCode}",
            null,
            response.StatusCode);
    }

    private static string GuessContentType(string filePath)
    {
        // The extension is lowercased so ".PNG" matches ".png"; a missing or unknown extension
        // falls back to application/octet-stream.
        return Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".svg" => "image/svg+xml",
            ".mp4" => "video/mp4",
            ".webm" => "video/webm",
            ".pdf" => "application/pdf",
            _ => "application/octet-stream"
        };
    }

    private static string FileResourcePath(string fileId)
    {
        // The prefix test is ordinal and case-sensitive; "reference:r9" is stripped to
        // "file-references/r9", while "Reference:r9" stays under "files/".
        return fileId.StartsWith("reference:", StringComparison.Ordinal)
            ? $"file-references/{fileId["reference:".Length..]}"
            : $"files/{fileId}";
    }

    private static string FileContentPath(string fileId)
    {
        // The same prefix test picks the suffix: references use "/content" and plain files use
        // "/download".
        return $"{FileResourcePath(fileId)}{(fileId.StartsWith("reference:", StringComparison.Ordinal) ? "/content" : "/download")}";
    }

    private static AppFile ReferenceIdentity(AppFile file)
    {
        // Only a file with a ReferenceId is changed. Its original Id is copied to SourceFileId
        // before Id is overwritten, because reversing those two steps would lose it. E.g. Id "f1"
        // with ReferenceId "r9" becomes SourceFileId "f1" and Id "reference:r9"; the same instance
        // is returned.
        if (file.ReferenceId is not null)
        {
            file.SourceFileId = file.Id;
            file.Id = $"reference:{file.ReferenceId}";
        }
        return file;
    }

    public async Task<FileReference> CreateFileReferenceAsync(
        string folderId, string fileId, string? taskId, bool locked,
        string? versionId = null, CancellationToken cancellationToken = default)
    {
        // The anonymous object carries fileId, taskId, locked and versionId; how null taskId or
        // versionId appear in the body depends on ApiJsonOptions.Default.
        using var response = await _httpClient.PostAsJsonAsync(
            $"{ApiBase}/folders/{folderId}/references",
            new { fileId, taskId, locked, versionId },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<FileReference>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<AppFile> RestoreFileVersionAsync(string fileId, string versionId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync($"{ApiBase}/files/{fileId}/versions/{versionId}/restore", null, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AppFile>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<List<DeliveryTarget>> GetDeliveryTargetsAsync(string taskId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/tasks/{taskId}/delivery-targets", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<DeliveryTarget>>(ApiJsonOptions.Default, cancellationToken) ?? [];
    }

    public async Task<List<DeliveryTarget>> SaveDeliveryTargetsAsync(string taskId, List<DeliveryTarget> targets, CancellationToken cancellationToken = default)
    {
        // PUT sends the whole target list, and the list parsed from the response is returned, or
        // an empty list for a JSON null body.
        using var response = await _httpClient.PutAsJsonAsync(
            $"{ApiBase}/tasks/{taskId}/delivery-targets", targets, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<DeliveryTarget>>(ApiJsonOptions.Default, cancellationToken) ?? [];
    }

    public async Task SetTaskFileOutputAsync(string taskId, string fileId, string outputKey, string? supersedesFileId = null, CancellationToken cancellationToken = default)
    {
        // supersedesFileId may be null, and it is sent alongside outputKey in the PATCH body.
        using var response = await _httpClient.PatchAsJsonAsync(
            $"{ApiBase}/tasks/{taskId}/files/{fileId}/output",
            new { outputKey, supersedesFileId },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<List<FileReference>> GetTaskFileReferencesAsync(string taskId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/tasks/{taskId}/file-references", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<FileReference>>(ApiJsonOptions.Default, cancellationToken) ?? [];
    }

    public async Task<List<FileReference>> GetFolderFileReferencesAsync(string folderId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/folders/{folderId}/references", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<FileReference>>(ApiJsonOptions.Default, cancellationToken) ?? [];
    }

    public async Task UpdateFileReferenceAsync(string referenceId, string versionId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync(
            $"{ApiBase}/file-references/{referenceId}", new { versionId }, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    // ---- Yönetici paneli ----
    private static string DirectorScope(string departmentId, string? projectId)
        => "department_id=" + Uri.EscapeDataString(departmentId)
           + (string.IsNullOrEmpty(projectId) ? "" : "&project_id=" + Uri.EscapeDataString(projectId));

    /// <summary>
    /// path is appended directly after "/director-panel", so it must begin with "?" or "/". Unlike
    /// the list calls above, a JSON null body throws InvalidOperationException instead of returning
    /// a default.
    /// </summary>
    private async Task<T> DirectorGetAsync<T>(string path, CancellationToken ct)
    {
        using var response = await _httpClient.GetAsync(ApiBase + "/director-panel" + path, ct);
        await this.EnsureSuccessOrThrowAsync(response, ct);
        return await response.Content.ReadFromJsonAsync<T>(ApiJsonOptions.Default, ct) ?? throw new InvalidOperationException("Panel yanıtı boş.");
    }

    /// <summary>
    /// E.g. departmentId "d1", projectId null and days 30 give
    /// "{ApiBase}/director-panel?department_id=d1&amp;days=30".
    /// </summary>
    public Task<DirectorOverview> GetDirectorOverviewAsync(string departmentId, string? projectId, int days, CancellationToken ct = default)
        => this.DirectorGetAsync<DirectorOverview>($"?{DirectorScope(departmentId, projectId)}&days={days}", ct);

    /// <summary>
    /// month is escaped; season_a and season_b are added only when they have values, so null
    /// seasons leave no empty parameters.
    /// </summary>
    public Task<DirectorMeasurements> GetDirectorMeasurementsAsync(string departmentId, string? projectId, string month, int? seasonA = null, int? seasonB = null, CancellationToken ct = default)
        => this.DirectorGetAsync<DirectorMeasurements>(
            "/measurements?" + DirectorScope(departmentId, projectId) + "&month=" + Uri.EscapeDataString(month)
            + (seasonA.HasValue ? $"&season_a={seasonA}" : "") + (seasonB.HasValue ? $"&season_b={seasonB}" : ""), ct);

    /// <summary>
    /// DirectorScope gets a null project, so only department_id is sent; eventId is escaped as one
    /// path segment.
    /// </summary>
    public async Task ClassifyDirectorRevisionAsync(string departmentId, string eventId, string source, string? originDepartmentId, CancellationToken ct = default)
    {
        using var response = await this._httpClient.PostAsJsonAsync(
            $"{this.ApiBase}/director-panel/revisions/{Uri.EscapeDataString(eventId)}/classification?{DirectorScope(departmentId, null)}",
            new { source, originDepartmentId }, ApiJsonOptions.Default, ct);
        await this.EnsureSuccessOrThrowAsync(response, ct);
    }

    public async Task<McpScopeOptions> GetMcpScopesAsync(CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await _httpClient.GetAsync($"{ApiBase}/mcp/scopes", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // A JSON null body returns null here, since no fallback is applied.
        return await response.Content.ReadFromJsonAsync<McpScopeOptions>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<List<McpKey>> ListMcpKeysAsync(CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await _httpClient.GetAsync($"{ApiBase}/mcp/tokens", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // As with the other list calls, a JSON null body becomes an empty list.
        return await response.Content.ReadFromJsonAsync<List<McpKey>>(ApiJsonOptions.Default, cancellationToken) ?? [];
    }
}
