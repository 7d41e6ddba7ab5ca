/*
 * Wraps the server's REST endpoints for tasks, project content, per-file video comments, the
 * calendar and the project workspace as async methods on the partial ApiClient. Each method
 * follows the same order: build a URL under ApiBase, send one request through the shared
 * _httpClient, await EnsureSuccessOrThrowAsync on the response, and only then, for methods that
 * return data, deserialize the body with ApiJsonOptions.Default. List-returning methods substitute
 * an empty list when the body deserializes to null, while single-object methods hand back whatever
 * the deserializer produced. Each response is declared with using var, so it is disposed at method
 * exit and never escapes to callers. The caller's cancellation token is forwarded to both the send
 * and the body read.
 */
using System.Net.Http.Json;
using VelteLin.Core.Json;
using VelteLin.Core.Models;

namespace VelteLin.Core.Api;

public sealed partial class ApiClient : IApiClient
{
    // --- Task API Methods ---

    public async Task DeleteTaskAsync(string taskId, CancellationToken cancellationToken = default)
    {
        // Sends DELETE with taskId placed into the path as given; no body is read, so awaiting the
        // status check is the whole result.
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/tasks/{taskId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// Lists the attachments linked to one task; this path sits directly under /tasks, whereas the
    /// attachments-folder lookup below is nested under a project.
    /// </summary>
    public async Task<List<TaskAttachment>> ListTaskAttachmentsAsync(string taskId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/tasks/{taskId}/attachments", cancellationToken);
        // The status check runs before the body is read, so the JSON deserializer only ever sees a
        // response that has already passed EnsureSuccessOrThrowAsync.
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // A body of literal JSON null makes ReadFromJsonAsync return null, and the ?? turns that
        // into an empty list so callers can iterate without a null check; an empty or malformed
        // body is outside this fallback and surfaces from the deserializer instead.
        return await response.Content.ReadFromJsonAsync<List<TaskAttachment>>(ApiJsonOptions.Default, cancellationToken)
            ?? new List<TaskAttachment>();
    }

    public async Task<BreakdownStatus> GetTaskBreakdownStatusAsync(string taskId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/tasks/{taskId}/breakdown-status", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // No fallback is applied to single objects: the ! only suppresses the compiler's nullable
        // warning, and whatever the deserializer returns is passed straight to the caller.
        return await response.Content.ReadFromJsonAsync<BreakdownStatus>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task<TaskAttachment> AddTaskAttachmentAsync(string taskId, string fileId, CancellationToken cancellationToken = default)
    {
        // Links a file by id rather than sending file content: the body is an
        // AddTaskAttachmentRequest carrying only FileId, serialized with the same
        // ApiJsonOptions.Default used to read responses.
        using var response = await _httpClient.PostAsJsonAsync(
            $"{ApiBase}/tasks/{taskId}/attachments",
            new AddTaskAttachmentRequest { FileId = fileId },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<TaskAttachment>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task RemoveTaskAttachmentAsync(string taskId, string fileId, CancellationToken cancellationToken = default)
    {
        // Removal addresses the attachment by fileId, the same id given to AddTaskAttachmentAsync,
        // not by a separate attachment id.
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/tasks/{taskId}/attachments/{fileId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<TaskAttachmentsFolder> GetTaskAttachmentsFolderAsync(string projectId, string taskId, CancellationToken cancellationToken = default)
    {
        // Unlike the other task endpoints here, this one is nested under the project, so callers
        // must supply the projectId that owns the task as well as the taskId.
        using var response = await _httpClient.GetAsync($"{ApiBase}/projects/{projectId}/tasks/{taskId}/attachments-folder", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<TaskAttachmentsFolder>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task<List<TaskReminder>> ListTaskRemindersAsync(string taskId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/tasks/{taskId}/reminders", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // Same null-to-empty-list fallback as the attachment list.
        return await response.Content.ReadFromJsonAsync<List<TaskReminder>>(ApiJsonOptions.Default, cancellationToken)
            ?? new List<TaskReminder>();
    }

    public async Task<TaskReminder> CreateTaskReminderAsync(string taskId, CreateTaskReminderRequest request, CancellationToken cancellationToken = default)
    {
        // The caller-built CreateTaskReminderRequest is serialized as the POST body unchanged, and
        // the TaskReminder is read back from the response body.
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/tasks/{taskId}/reminders", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<TaskReminder>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task DeleteTaskReminderAsync(string taskId, string reminderId, CancellationToken cancellationToken = default)
    {
        // Reminder deletion needs both ids because the reminder path is nested under its task.
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/tasks/{taskId}/reminders/{reminderId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    // --- Content API Methods ---

    public async Task<Channel> GetProjectChatChannelAsync(string projectId, CancellationToken cancellationToken = default)
    {
        // Only issues a GET for the channel tied to the project; nothing is created or changed by
        // this call.
        using var response = await _httpClient.GetAsync($"{ApiBase}/projects/{projectId}/chat-channel", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Channel>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task<ProjectContentFolders> GetProjectContentFoldersAsync(string projectId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/projects/{projectId}/content-folders", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectContentFolders>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task<List<ProjectSubtitleLanguage>> ListProjectSubtitleLanguagesAsync(string projectId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/projects/{projectId}/subtitle-languages", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // Same null-to-empty-list fallback as the other list methods.
        return await response.Content.ReadFromJsonAsync<List<ProjectSubtitleLanguage>>(ApiJsonOptions.Default, cancellationToken)
            ?? new List<ProjectSubtitleLanguage>();
    }

    public async Task<ProjectSubtitleLanguage> EnsureProjectSubtitleLanguageAsync(string projectId, string languageCode, CancellationToken cancellationToken = default)
    {
        // POST with null content sends no request body; the language code in the path alone
        // identifies the target. Uri.EscapeDataString keeps the code inside one path segment:
        // "pt-BR" passes through unchanged, while "en US" becomes "en%20US".
        using var response = await _httpClient.PostAsync(
            $"{ApiBase}/projects/{projectId}/subtitle-languages/{Uri.EscapeDataString(languageCode)}",
            null,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectSubtitleLanguage>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task<ProjectSubtitleLanguage> UpdateProjectSubtitleLanguageAsync(
        string projectId,
        string languageCode,
        UpdateProjectSubtitleLanguageRequest request,
        CancellationToken cancellationToken = default)
    {
        // PATCH to the same escaped path as EnsureProjectSubtitleLanguageAsync, this time carrying
        // the caller's UpdateProjectSubtitleLanguageRequest as the JSON body.
        using var response = await _httpClient.PatchAsJsonAsync(
            $"{ApiBase}/projects/{projectId}/subtitle-languages/{Uri.EscapeDataString(languageCode)}",
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectSubtitleLanguage>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task<List<ProjectContentComment>> ListProjectContentCommentsAsync(
        string projectId,
        string kind,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        // kind is escaped as a path segment while projectId is placed as given; with kind "a b"
        // the path ends in "/content/a%20b/comments".
        var url = $"{ApiBase}/projects/{projectId}/content/{Uri.EscapeDataString(kind)}/comments";
        // Null, empty or whitespace-only language means no filter at all: the query string is left
        // off entirely rather than sent as an empty "language=".
        if (!string.IsNullOrWhiteSpace(language))
        {
            // The URL has no query yet, so '?' starts it; for language "fr" the URL ends in
            // "/comments?language=fr".
            url += $"?language={Uri.EscapeDataString(language)}";
        }

        using var response = await _httpClient.GetAsync(url, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<ProjectContentComment>>(ApiJsonOptions.Default, cancellationToken)
            ?? new List<ProjectContentComment>();
    }

    public async Task<ProjectContentComment> CreateProjectContentCommentAsync(
        string projectId,
        string kind,
        CreateProjectContentCommentRequest request,
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        // Builds the URL exactly as ListProjectContentCommentsAsync does, so a create with a given
        // kind and language posts to the same address a later list call with those values reads
        // from.
        var url = $"{ApiBase}/projects/{projectId}/content/{Uri.EscapeDataString(kind)}/comments";
        if (!string.IsNullOrWhiteSpace(language))
        {
            url += $"?language={Uri.EscapeDataString(language)}";
        }

        // The optional language travels only in the query string; this method does not add it to
        // the request object it serializes.
        using var response = await _httpClient.PostAsJsonAsync(url, request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectContentComment>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task DeleteProjectContentCommentAsync(string projectId, string commentId, CancellationToken cancellationToken = default)
    {
        // Deletion takes neither kind nor language: the comment id under the project's content
        // path is the only selector.
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/projects/{projectId}/content/comments/{commentId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<ContentTaskResponse> SetContentTaskAsync(
        string projectId,
        string kind,
        SetContentTaskRequest request,
        CancellationToken cancellationToken = default)
    {
        // Posts the caller's SetContentTaskRequest to the per-kind task path, escaping kind the
        // same way the comment methods do.
        using var response = await _httpClient.PostAsJsonAsync(
            $"{ApiBase}/projects/{projectId}/content/{Uri.EscapeDataString(kind)}/task",
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ContentTaskResponse>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task<RevisionsFolderResponse> GetProjectRevisionsFolderAsync(string projectId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/projects/{projectId}/revisions-folder", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<RevisionsFolderResponse>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task<List<ProjectRevisionVideo>> ListProjectRevisionVideosAsync(string projectId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/projects/{projectId}/revision-videos", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // Same null-to-empty-list fallback as the other list methods.
        return await response.Content.ReadFromJsonAsync<List<ProjectRevisionVideo>>(ApiJsonOptions.Default, cancellationToken)
            ?? new List<ProjectRevisionVideo>();
    }

    public async Task<ProjectRevisionVideo> AddProjectRevisionVideoAsync(string projectId, string fileId, CancellationToken cancellationToken = default)
    {
        // Registers the file named by fileId as a revision video by sending only that id, wrapped
        // in an AddProjectRevisionVideoRequest.
        using var response = await _httpClient.PostAsJsonAsync(
            $"{ApiBase}/projects/{projectId}/revision-videos",
            new AddProjectRevisionVideoRequest { FileId = fileId },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectRevisionVideo>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task<ProjectRevisionVideo> ActivateProjectRevisionVideoAsync(string projectId, string revisionVideoId, CancellationToken cancellationToken = default)
    {
        // PATCH with null content: the video is chosen purely by revisionVideoId in the path, and
        // the updated ProjectRevisionVideo is read from the response.
        using var response = await _httpClient.PatchAsync(
            $"{ApiBase}/projects/{projectId}/revision-videos/{revisionVideoId}/activate", null, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectRevisionVideo>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task<ProjectRevisionVideo> SetProjectRevisionVideoLockAsync(string projectId, string revisionVideoId, bool locked, CancellationToken cancellationToken = default)
    {
        // Locking and unlocking share this one endpoint; the bool is wrapped in
        // SetProjectRevisionVideoLockRequest so the body is a JSON object rather than a bare true
        // or false.
        using var response = await _httpClient.PatchAsJsonAsync(
            $"{ApiBase}/projects/{projectId}/revision-videos/{revisionVideoId}/lock",
            new SetProjectRevisionVideoLockRequest { Locked = locked },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectRevisionVideo>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task DeleteProjectRevisionVideoAsync(string projectId, string revisionVideoId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/projects/{projectId}/revision-videos/{revisionVideoId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<List<VideoComment>> ListVideoCommentsAsync(string fileId, CancellationToken cancellationToken = default)
    {
        // Video comments are addressed by file id, not by project or revision-video id.
        using var response = await _httpClient.GetAsync($"{ApiBase}/files/{fileId}/comments", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<VideoComment>>(ApiJsonOptions.Default, cancellationToken)
            ?? new List<VideoComment>();
    }

    public async Task<VideoComment> AddVideoCommentAsync(string fileId, CreateVideoCommentRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/files/{fileId}/comments", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<VideoComment>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task<VideoComment> UpdateVideoCommentAsync(string fileId, string commentId, UpdateVideoCommentRequest request, CancellationToken cancellationToken = default)
    {
        // Update uses PATCH with commentId nested under the file, the same path shape
        // DeleteVideoCommentAsync uses.
        using var response = await _httpClient.PatchAsJsonAsync($"{ApiBase}/files/{fileId}/comments/{commentId}", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<VideoComment>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task DeleteVideoCommentAsync(string fileId, string commentId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/files/{fileId}/comments/{commentId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<VideoFrameRevisionResult> CreateVideoFrameRevisionTaskAsync(string fileId, CreateVideoFrameRevisionRequest request, CancellationToken cancellationToken = default)
    {
        // Posts the caller's request unmodified to the per-file frame-revision-task endpoint and
        // returns the VideoFrameRevisionResult read from the response.
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/files/{fileId}/frame-revision-task", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<VideoFrameRevisionResult>(ApiJsonOptions.Default, cancellationToken)!;
    }

    // --- Calendar & Workspace ---

    public async Task<List<CalendarEvent>> ListCalendarEventsAsync(
        string? start = null,
        string? end = null,
        string? projectId = null,
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        // Collects only the filters that were supplied, each escaped first, so an '&' or '='
        // inside a value is sent encoded and cannot split the query.
        var parameters = new List<string>();
        // Whitespace-only values count as absent, exactly like null.
        if (!string.IsNullOrWhiteSpace(start)) parameters.Add("start=" + Uri.EscapeDataString(start));
        if (!string.IsNullOrWhiteSpace(end)) parameters.Add("end=" + Uri.EscapeDataString(end));
        if (!string.IsNullOrWhiteSpace(projectId)) parameters.Add("project_id=" + Uri.EscapeDataString(projectId));
        if (!string.IsNullOrWhiteSpace(departmentId)) parameters.Add("department_id=" + Uri.EscapeDataString(departmentId));

        // With no filters the bare /calendar URL is used, so no trailing '?' is sent. Example:
        // projectId "p1" and departmentId "d 2" with no start or end give
        // "/calendar?project_id=p1&department_id=d%202"; parameters appear in the order start,
        // end, project_id, department_id.
        var queryString = parameters.Count > 0 ? $"{ApiBase}/calendar?" + string.Join('&', parameters) : $"{ApiBase}/calendar";

        using var response = await _httpClient.GetAsync(queryString, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // Same null-to-empty-list fallback as the other list methods.
        return await response.Content.ReadFromJsonAsync<List<CalendarEvent>>(ApiJsonOptions.Default, cancellationToken)
            ?? new List<CalendarEvent>();
    }

    public async Task<CalendarEvent> CreateCalendarEventAsync(CreateCalendarEventRequest request, CancellationToken cancellationToken = default)
    {
        // Create posts to the /calendar collection itself, while update and delete below address a
        // single event by eventId under it.
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/calendar", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CalendarEvent>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task<CalendarEvent> UpdateCalendarEventAsync(string eventId, UpdateCalendarEventRequest request, CancellationToken cancellationToken = default)
    {
        // PATCH sends the caller's UpdateCalendarEventRequest as the body and returns the
        // CalendarEvent read from the response.
        using var response = await _httpClient.PatchAsJsonAsync($"{ApiBase}/calendar/{eventId}", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<CalendarEvent>(ApiJsonOptions.Default, cancellationToken)!;
    }

    public async Task DeleteCalendarEventAsync(string eventId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/calendar/{eventId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<ProjectSceneWorkspace> GetProjectWorkspaceAsync(string projectId, CancellationToken cancellationToken = default)
    {
        // Fetches the whole ProjectSceneWorkspace in one GET; like the other single-object reads,
        // no fallback is applied if the body deserializes to null.
        using var response = await _httpClient.GetAsync($"{ApiBase}/projects/{projectId}/workspace", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectSceneWorkspace>(ApiJsonOptions.Default, cancellationToken)!;
    }
}
