/*
 * Wraps the server's admin HTTP endpoints as async methods on ApiClient: settings, user scores and
 * leaderboards, branding, tags, announcements, storage, error logs, activity, security and IP
 * bans, system health and metrics, and the default project template. Every method follows the same
 * sequence. It builds a URL under ApiBase, sometimes with hand-built query parameters, and sends
 * it through the shared _httpClient, serializing any JSON body with ApiJsonOptions.Default. It
 * then passes the response to EnsureSuccessOrThrowAsync and, where a result is returned,
 * deserializes the body with the same options. Methods that return lists substitute an empty list
 * when the body deserializes to null, and the methods keep no state of their own between calls.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using VelteLin.Core.Json;
using VelteLin.Core.Models;

namespace VelteLin.Core.Api;

public sealed partial class ApiClient
{
    /// <summary>
    /// Sends the update request as a PATCH body and returns the settings object that the server
    /// answers with, read back with the same JSON options used to write the request.
    /// </summary>
    public async Task<AdminSettings> UpdateAdminSettingsAsync(AdminSettingsUpdateRequest request, CancellationToken cancellationToken = default)
    {
        // The response is a using declaration, so it is disposed only when the method returns,
        // after the body has been read below. Every method here relies on this scoping to read
        // content from a live response.
        using var response = await _httpClient.PatchAsJsonAsync($"{ApiBase}/admin/settings", request, ApiJsonOptions.Default, cancellationToken);
        // EnsureSuccessOrThrowAsync is awaited before ReadFromJsonAsync in every method of this
        // file, so an exception raised there ends the call before the body is touched.
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminSettings>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<AdminScoringRulesResponse> GetAdminScoringRulesAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/admin/user-scores/rules", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminScoringRulesResponse>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Posts a manual score adjustment and returns the single score event from the response body.
    /// </summary>
    public async Task<AdminScoreEvent> AdjustAdminScoreAsync(AdminScoreAdjustRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/admin/user-scores/adjust", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminScoreEvent>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// The query is built by hand. adjustments_only is written in lowercase because bool.ToString
    /// would give "True" or "False", limit is sent exactly as passed, and user_id is appended only
    /// when userId holds non-whitespace text. Example: userId "a b", adjustmentsOnly false and
    /// limit 20 give "adjustments_only=false&amp;limit=20&amp;user_id=a%20b", while userId "  "
    /// drops the last pair.
    /// </summary>
    public async Task<List<AdminScoreEvent>> ListAdminScoreEventsAsync(string? userId = null, bool adjustmentsOnly = true, int limit = 50, CancellationToken cancellationToken = default)
    {
        var query = $"adjustments_only={(adjustmentsOnly ? "true" : "false")}&limit={limit}";
        if (!string.IsNullOrWhiteSpace(userId))
            query += "&user_id=" + Uri.EscapeDataString(userId);

        using var response = await _httpClient.GetAsync($"{ApiBase}/admin/user-scores/events?{query}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // ReadFromJsonAsync yields null when the body is JSON null, and ?? [] turns that into an
        // empty List, so callers can enumerate the result without a null check.
        return await response.Content.ReadFromJsonAsync<List<AdminScoreEvent>>(ApiJsonOptions.Default, cancellationToken)
               ?? [];
    }

    public async Task DeleteAdminScoreEventAsync(string eventId, CancellationToken cancellationToken = default)
    {
        // Uri.EscapeDataString keeps characters such as '/' or '?' in eventId inside one path
        // segment. A null eventId makes it throw ArgumentNullException before any request is sent.
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/admin/user-scores/events/{Uri.EscapeDataString(eventId)}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<AdminLeaderboardReset> CreateAdminLeaderboardResetAsync(AdminLeaderboardResetRequest request, CancellationToken cancellationToken = default)
    {
        // Posts the reset request and returns the reset record that the server sends back.
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/admin/user-scores/resets", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminLeaderboardReset>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<List<AdminLeaderboardPeriod>> ListAdminLeaderboardPeriodsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/admin/user-scores/periods", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<AdminLeaderboardPeriod>>(ApiJsonOptions.Default, cancellationToken)
               ?? [];
    }

    /// <summary>
    /// periodId is optional. With null, empty or whitespace input only "limit=50" is sent, and the
    /// server decides which period to use. Example: periodId "p 1" gives
    /// "limit=50&amp;period_id=p%201".
    /// </summary>
    public async Task<AdminPeriodLeaderboard> GetAdminPeriodLeaderboardAsync(string? periodId = null, int limit = 50, CancellationToken cancellationToken = default)
    {
        var query = $"limit={limit}";
        if (!string.IsNullOrWhiteSpace(periodId))
            query += "&period_id=" + Uri.EscapeDataString(periodId);

        using var response = await _httpClient.GetAsync($"{ApiBase}/admin/user-scores/leaderboard?{query}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminPeriodLeaderboard>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// The file is opened before any request is built, so a missing or unreadable path throws from
    /// File.OpenRead and nothing is sent.
    /// </summary>
    public async Task<BrandingUploadResponse> UploadAdminLogoAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // An await using declaration keeps the stream open until the method returns. PostAsync
        // reads the file through StreamContent while the request is sent, so the stream must
        // outlive the request.
        await using var stream = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        var streamContent = new StreamContent(stream);
        // The file part is always labelled application/octet-stream, whatever the file's
        // extension.
        streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        // The form field is named "file" and the reported filename is only the last path
        // component, for example "C:\img\logo.png" becomes "logo.png".
        content.Add(streamContent, "file", Path.GetFileName(filePath));

        using var response = await _httpClient.PostAsync($"{ApiBase}/admin/branding/logo", content, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<BrandingUploadResponse>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// The tags URL passes through WithDepartment together with departmentId, which may be null.
    /// </summary>
    public async Task<List<AdminTag>> ListAdminTagsAsync(string? departmentId = null, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(WithDepartment($"{ApiBase}/admin/tags", departmentId), cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<AdminTag>>(ApiJsonOptions.Default, cancellationToken)
               ?? [];
    }

    public async Task<AdminTag> CreateAdminTagAsync(string name, string? departmentId, CancellationToken cancellationToken = default)
    {
        // Unlike listing and deletion, creation sends departmentId inside the JSON body rather
        // than through WithDepartment.
        var request = new AdminTagCreateRequest { Name = name, DepartmentId = departmentId };
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/admin/tags", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminTag>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task DeleteAdminTagAsync(string tagId, string? departmentId = null, CancellationToken cancellationToken = default)
    {
        // Deletion builds the tag URL with WithDepartment, the same way ListAdminTagsAsync does,
        // so the same departmentId should be passed to both.
        using var response = await _httpClient.DeleteAsync(WithDepartment($"{ApiBase}/admin/tags/{tagId}", departmentId), cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<List<Announcement>> ListAdminAnnouncementsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/admin/announcements", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<Announcement>>(ApiJsonOptions.Default, cancellationToken)
               ?? [];
    }

    public async Task<Announcement> CreateAdminAnnouncementAsync(AdminAnnouncementCreateRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/admin/announcements", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Announcement>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<Announcement> UpdateAdminAnnouncementAsync(string id, AdminAnnouncementUpdateRequest request, CancellationToken cancellationToken = default)
    {
        // The announcement is addressed by id in the path. The changes travel as a PATCH body, and
        // the updated announcement is read back from the response.
        using var response = await _httpClient.PatchAsJsonAsync($"{ApiBase}/admin/announcements/{id}", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Announcement>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task DeleteAdminAnnouncementAsync(string id, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/admin/announcements/{id}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<AdminStorageInfo> GetAdminStorageAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/admin/storage", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminStorageInfo>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// page and size are always sent, with defaults 1 and 50. q and category are escaped and added
    /// only when they hold non-whitespace text. Example: page 2, size 25 and q "disk full" give
    /// "?page=2&amp;size=25&amp;q=disk%20full".
    /// </summary>
    public async Task<AdminErrorLogListPage> ListAdminErrorLogsAsync(
        int page = 1,
        int size = 50,
        string? q = null,
        string? category = null,
        CancellationToken cancellationToken = default)
    {
        var requestUri = $"{ApiBase}/admin/error-logs?page={page}&size={size}";
        if (!string.IsNullOrWhiteSpace(q))
            requestUri += "&q=" + Uri.EscapeDataString(q);
        if (!string.IsNullOrWhiteSpace(category))
            requestUri += "&category=" + Uri.EscapeDataString(category);

        using var response = await _httpClient.GetAsync(requestUri, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminErrorLogListPage>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<AdminErrorLog> GetAdminErrorLogAsync(string logId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/admin/error-logs/{logId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminErrorLog>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<AdminErrorLogClearResult> ClearAdminErrorLogsAsync(string? category = null, CancellationToken cancellationToken = default)
    {
        // category is the only possible parameter, so it is attached with '?' rather than '&'.
        // Without a category the URL has no query at all.
        var requestUri = $"{ApiBase}/admin/error-logs";
        if (!string.IsNullOrWhiteSpace(category))
            requestUri += "?category=" + Uri.EscapeDataString(category);

        // Builds an explicit DELETE HttpRequestMessage, disposed by using. Unlike the other
        // deletes in this file, it also reads a clear-result body from the response.
        using var request = new HttpRequestMessage(HttpMethod.Delete, requestUri);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminErrorLogClearResult>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<List<AdminEvent>> ListAdminActivityAsync(
        int limit = 100,
        string? userId = null,
        string? fromDate = null,
        string? toDate = null,
        string? departmentIds = null,
        CancellationToken cancellationToken = default)
    {
        // limit is always the first entry, so the joined list is never empty and the '?' in the
        // URL is always followed by a parameter.
        var parameters = new List<string> { $"limit={limit}" };
        if (!string.IsNullOrWhiteSpace(userId)) parameters.Add("user_id=" + Uri.EscapeDataString(userId));
        // fromDate and toDate are passed through as text with escaping only. They are not parsed
        // or checked for format here.
        if (!string.IsNullOrWhiteSpace(fromDate)) parameters.Add("from_date=" + Uri.EscapeDataString(fromDate));
        if (!string.IsNullOrWhiteSpace(toDate)) parameters.Add("to_date=" + Uri.EscapeDataString(toDate));
        // departmentIds is sent as one escaped value, so a comma-separated "d1,d2" becomes
        // "department_ids=d1%2Cd2".
        if (!string.IsNullOrWhiteSpace(departmentIds)) parameters.Add("department_ids=" + Uri.EscapeDataString(departmentIds));

        using var response = await _httpClient.GetAsync($"{ApiBase}/admin/activity?{string.Join("&", parameters)}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<AdminEvent>>(ApiJsonOptions.Default, cancellationToken)
               ?? [];
    }

    public async Task<AdminSecuritySummary> GetAdminSecurityAsync(int limit = 50, CancellationToken cancellationToken = default)
    {
        // limit is sent in the query exactly as given, and it is the only parameter.
        using var response = await _httpClient.GetAsync($"{ApiBase}/admin/security?limit={limit}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminSecuritySummary>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<List<AdminIpBan>> ListAdminIpBansAsync(bool activeOnly = true, CancellationToken cancellationToken = default)
    {
        // activeOnly is written in lowercase and defaults to true, so a call with no arguments
        // sends "active_only=true".
        using var response = await _httpClient.GetAsync($"{ApiBase}/admin/ip-bans?active_only={(activeOnly ? "true" : "false")}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<AdminIpBan>>(ApiJsonOptions.Default, cancellationToken)
               ?? [];
    }

    public async Task<AdminIpBan> CreateAdminIpBanAsync(AdminIpBanCreateRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/admin/ip-bans", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminIpBan>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task DeleteAdminIpBanAsync(string ipAddress, CancellationToken cancellationToken = default)
    {
        // Escaping matters for IP addresses: an IPv6 address such as "::1" becomes "%3A%3A1", so
        // its colons stay inside one path segment.
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/admin/ip-bans/{Uri.EscapeDataString(ipAddress)}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<SystemHealth> GetAdminSystemHealthAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/admin/system-health", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SystemHealth>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<ServerMetrics> GetAdminServerMetricsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/admin/server-metrics", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ServerMetrics>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task RunAdminSystemHealthAsync(CancellationToken cancellationToken = default)
    {
        // The run request is a POST with null content, so no body is sent. The response is only
        // checked and nothing is read from it.
        using var response = await _httpClient.PostAsync($"{ApiBase}/admin/system-health/run", null, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<List<AdminDefaultProjectTemplateSection>> GetDefaultProjectTemplateAsync(string? departmentId = null, CancellationToken cancellationToken = default)
    {
        // Template sections are listed through WithDepartment with the optional departmentId.
        using var response = await _httpClient.GetAsync(WithDepartment($"{ApiBase}/admin/default-project-template", departmentId), cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<AdminDefaultProjectTemplateSection>>(ApiJsonOptions.Default, cancellationToken)
               ?? [];
    }

    /// <summary>
    /// This create takes no departmentId argument and posts to the bare sections URL, so only the
    /// request body reaches the server.
    /// </summary>
    public async Task<AdminDefaultProjectTemplateSection> CreateDefaultProjectTemplateSectionAsync(AdminDefaultProjectTemplateSectionCreateRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/admin/default-project-template/sections", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminDefaultProjectTemplateSection>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<AdminDefaultProjectTemplateSection> UpdateDefaultProjectTemplateSectionAsync(string sectionId, AdminDefaultProjectTemplateSectionUpdateRequest request, string? departmentId = null, CancellationToken cancellationToken = default)
    {
        // sectionId fills the path segment, departmentId goes through WithDepartment, and the
        // changes are sent as a PATCH body.
        using var response = await _httpClient.PatchAsJsonAsync(
            WithDepartment($"{ApiBase}/admin/default-project-template/sections/{sectionId}", departmentId),
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminDefaultProjectTemplateSection>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task DeleteDefaultProjectTemplateSectionAsync(string sectionId, string? departmentId = null, CancellationToken cancellationToken = default)
    {
        // Uses the same URL shape as the update, so the same sectionId and departmentId pair
        // addresses the section being deleted.
        using var response = await _httpClient.DeleteAsync(WithDepartment($"{ApiBase}/admin/default-project-template/sections/{sectionId}", departmentId), cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<AdminDefaultProjectTemplateTask> CreateDefaultProjectTemplateTaskAsync(string sectionId, AdminDefaultProjectTemplateTaskCreateRequest request, string? departmentId = null, CancellationToken cancellationToken = default)
    {
        // Tasks are created under a section. The URL is the section path with /tasks appended and
        // then scoped by WithDepartment, and the response is read as one template task.
        using var response = await _httpClient.PostAsJsonAsync(
            WithDepartment($"{ApiBase}/admin/default-project-template/sections/{sectionId}/tasks", departmentId),
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminDefaultProjectTemplateTask>(ApiJsonOptions.Default, cancellationToken);
    }
}
