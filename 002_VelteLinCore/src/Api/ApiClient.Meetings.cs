/*
 * Wraps the backend's meeting, MCP key, project activity, scene note, stop, supervision, task
 * video and upload-naming endpoints as typed async methods on the partial ApiClient. Each method
 * builds a URL from ApiBase and sends it through the shared _httpClient. It then passes the
 * response to EnsureSuccessOrThrowAsync, and only after that does it deserialize any result with
 * ApiJsonOptions.Default. All meeting calls go through MeetingRequestAsync, which roots paths at
 * /meetings, attaches an optional JSON body and maps 204 to default. The non-meeting list reads
 * turn a null body into an empty list.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelteLin.Core.Json;
using VelteLin.Core.Models;

namespace VelteLin.Core.Api;

public sealed partial class ApiClient : IApiClient
{
    /// <summary>
    /// Posts the request to /mcp/tokens and returns the created key deserialized from the body, or
    /// null when the JSON body is null.
    /// </summary>
    public async Task<McpKeyCreated?> CreateMcpKeyAsync(
        McpKeyCreateRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(ApiBase + "/mcp/tokens", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<McpKeyCreated>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Deletes one token by id; escaping keeps characters such as '/' or '?' inside a single path
    /// segment.
    /// </summary>
    public async Task RevokeMcpKeyAsync(string id, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync(ApiBase + "/mcp/tokens/" + Uri.EscapeDataString(id), cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    private static string Escape(string value) => Uri.EscapeDataString(value);
    /// <summary>
    /// Shared pipeline for every meeting endpoint: it builds the URL, serializes body as JSON when
    /// present, sends, checks the status, then deserializes T. Callers that return a plain Task
    /// pass JsonElement as T and ignore the result.
    /// </summary>
    private async Task<T?> MeetingRequestAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // Empty paths and pure query strings attach directly, and anything else gets a slash
        // first: "" gives /meetings, "?q=x" gives /meetings?q=x, "m1/notes" gives
        // /meetings/m1/notes.
        using var request = new HttpRequestMessage(method, ApiBase + "/meetings" + (string.IsNullOrEmpty(path) || path.StartsWith('?') ? path : "/" + path));
        if (body is not null) request.Content = JsonContent.Create(body, options: ApiJsonOptions.Default);
        using var response = await _httpClient.SendAsync(request, ct);
        await EnsureSuccessOrThrowAsync(response, ct);
        // A 204 carries no body, and reading an empty body as JSON would throw. So default is
        // returned instead: null for reference types, an undefined JsonElement for the
        // discard-only calls.
        if (response.StatusCode == HttpStatusCode.NoContent) return default;
        return await response.Content.ReadFromJsonAsync<T>(ApiJsonOptions.Default, ct);
    }
    /// <summary>
    /// Builds the decision payload from the five decision fields.
    /// </summary>
    private static Dictionary<string, object?> DecisionBody(MeetingDecision d, int version)
    {
        var body = new Dictionary<string, object?> { ["content"] = d.Content, ["message_id"] = d.MessageId, ["assignee_id"] = d.AssigneeId, ["due_at"] = d.DueAt, ["task_id"] = d.TaskId };
        // New decisions (null or empty Id) carry no version; existing ones send it, e.g. Id "d7"
        // with version 3 adds version = 3.
        if (!string.IsNullOrEmpty(d.Id)) body["version"] = version;
        return body;
    }
    /// <summary>
    /// Pages one department's meetings 100 at a time, with offset as the starting index; an empty
    /// query still sends q= with no value.
    /// </summary>
    public Task<List<Meeting>> ListMeetingsAsync(string departmentId, string query = "", int offset = 0, CancellationToken ct = default) =>
        MeetingRequestAsync<List<Meeting>>(HttpMethod.Get, $"?department_id={Escape(departmentId)}&q={Escape(query)}&offset={offset}&limit=100", null, ct)!;
    public Task<Meeting?> GetMeetingAsync(string id, CancellationToken ct = default) => MeetingRequestAsync<Meeting>(HttpMethod.Get, Escape(id), null, ct);
    public Task<List<MeetingParticipant>?> GetMeetingParticipantsAsync(string id, CancellationToken ct = default) => MeetingRequestAsync<List<MeetingParticipant>>(HttpMethod.Get, Escape(id)+"/participants", null, ct);
    /// <summary>
    /// A null id creates the meeting with a POST to /meetings itself; any other id updates it with
    /// a PUT to /meetings/{id}.
    /// </summary>
    public Task<Meeting?> SaveMeetingAsync(string? id, MeetingSaveRequest body, CancellationToken ct = default) =>
        MeetingRequestAsync<Meeting>(id is null ? HttpMethod.Post : HttpMethod.Put, id is null ? "" : Escape(id), body, ct);
    /// <summary>
    /// The action becomes the last path segment under lifecycle and is escaped like the id.
    /// </summary>
    public Task<Meeting?> ChangeMeetingStateAsync(string id, string action, CancellationToken ct = default) => MeetingRequestAsync<Meeting>(HttpMethod.Post, Escape(id)+"/lifecycle/"+Escape(action), null, ct);
    /// <summary>
    /// The anonymous object's member names are the source of the JSON field names under
    /// ApiJsonOptions.Default; the reply is read as a JsonElement and dropped.
    /// </summary>
    public Task RespondToMeetingAsync(string id, string response, CancellationToken ct = default) => MeetingRequestAsync<JsonElement>(HttpMethod.Post, Escape(id)+"/invitation-response", new { response }, ct);
    public Task InviteToMeetingAsync(string id, List<string> userIds, CancellationToken ct = default) => MeetingRequestAsync<JsonElement>(HttpMethod.Post, Escape(id)+"/invitations", new { user_ids = userIds }, ct);
    public Task SetMeetingRoleAsync(string id, string userId, string role, CancellationToken ct = default) => MeetingRequestAsync<JsonElement>(HttpMethod.Patch, Escape(id)+"/participants/"+Escape(userId), new { role }, ct);
    public Task RemoveMeetingParticipantAsync(string id, string userId, CancellationToken ct = default) => MeetingRequestAsync<JsonElement>(HttpMethod.Delete, Escape(id)+"/participants/"+Escape(userId), null, ct);
    public Task SaveMeetingNotesAsync(string id, string content, int version, CancellationToken ct = default) => MeetingRequestAsync<JsonElement>(HttpMethod.Put, Escape(id)+"/notes", new { content, version }, ct);
    /// <summary>
    /// Only id, title and status of each agenda item are sent. The projection is lazy and is
    /// enumerated while the body is serialized.
    /// </summary>
    public Task SaveMeetingAgendaAsync(string id, List<MeetingAgendaItem> items, int version, CancellationToken ct = default) => MeetingRequestAsync<JsonElement>(HttpMethod.Put, Escape(id)+"/agenda", new { version, items = items.Select(i => new { id = i.Id, title = i.Title, status = i.Status }) }, ct);
    /// <summary>
    /// Chooses create or update from decision.Id: an empty Id gives a POST to /decisions, otherwise
    /// a PUT to /decisions/{Id}, matching whether DecisionBody adds version.
    /// </summary>
    public Task SaveMeetingDecisionAsync(string id, MeetingDecision decision, int version, CancellationToken ct = default) =>
        MeetingRequestAsync<JsonElement>(string.IsNullOrEmpty(decision.Id) ? HttpMethod.Post : HttpMethod.Put, Escape(id)+"/decisions"+(string.IsNullOrEmpty(decision.Id)?"":"/"+Escape(decision.Id)), DecisionBody(decision, version), ct);
    public Task RevokeMeetingDecisionAsync(string id, string decisionId, CancellationToken ct = default) => MeetingRequestAsync<JsonElement>(HttpMethod.Post, Escape(id)+"/decisions/"+Escape(decisionId)+"/revoke", null, ct);
    /// <summary>
    /// Turns a decision into a task in the given section and returns the MeetingTaskResult read
    /// from the body.
    /// </summary>
    public Task<MeetingTaskResult?> CreateMeetingTaskAsync(string id, string decisionId, string sectionId, CancellationToken ct = default) => MeetingRequestAsync<MeetingTaskResult>(HttpMethod.Post, Escape(id)+"/decisions/"+Escape(decisionId)+"/task", new { section_id = sectionId }, ct);
    /// <summary>
    /// One endpoint both pins and unpins; the pinned flag selects which.
    /// </summary>
    public Task PinMeetingMessageAsync(string id, string messageId, bool pinned, CancellationToken ct = default) => MeetingRequestAsync<JsonElement>(HttpMethod.Post, Escape(id)+"/pins", new { message_id = messageId, pinned }, ct);
    /// <summary>
    /// Pages files 100 at a time; because the path starts with the id, MeetingRequestAsync inserts
    /// the slash before it.
    /// </summary>
    public Task<List<MeetingFile>?> GetMeetingFilesAsync(string id, int offset = 0, CancellationToken ct = default) => MeetingRequestAsync<List<MeetingFile>>(HttpMethod.Get, $"{Escape(id)}/files?offset={offset}&limit=100", null, ct);
    /// <summary>
    /// Join, heartbeat and leave share the /attendance path. Join posts to it, while heartbeat
    /// (PUT) and leave (DELETE) address one session by its id beneath it.
    /// </summary>
    public Task<MeetingAttendance?> JoinMeetingAsync(string id, CancellationToken ct = default) => MeetingRequestAsync<MeetingAttendance>(HttpMethod.Post, Escape(id)+"/attendance", null, ct);
    public Task<MeetingAttendance?> HeartbeatMeetingAsync(string id, string sessionId, CancellationToken ct = default) => MeetingRequestAsync<MeetingAttendance>(HttpMethod.Put, Escape(id)+"/attendance/"+Escape(sessionId), null, ct);
    public Task LeaveMeetingAsync(string id, string sessionId, CancellationToken ct = default) => MeetingRequestAsync<JsonElement>(HttpMethod.Delete, Escape(id)+"/attendance/"+Escape(sessionId), null, ct);

    /// <summary>
    /// Asks for 20 entries through the fixed limit; a null JSON body becomes an empty list.
    /// </summary>
    public async Task<List<ProjectTaskActivity>> ListProjectTaskActivityAsync(
        string projectId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(
            ApiBase + "/projects/" + Uri.EscapeDataString(projectId) + "/task-activity?limit=20",
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<ProjectTaskActivity>>(
            ApiJsonOptions.Default,
            cancellationToken) ?? [];
    }
    /// <summary>
    /// Sends the file as multipart form data in a field named file, under its local file name.
    /// File.OpenRead throws before any request if the file cannot be opened.
    /// </summary>
    public async Task<SceneNote> UploadSceneStickerAsync(
        string projectId,
        string groupId,
        string filePath,
        CancellationToken cancellationToken = default)
    {

        // Disposing the multipart content when the method ends also disposes the added
        // StreamContent and, with it, the open file stream.
        using var content = new MultipartFormDataContent();
        content.Add(new StreamContent(File.OpenRead(filePath)), "file", Path.GetFileName(filePath));
        using var response = await _httpClient.PostAsync(
            $"{ApiBase}/projects/{projectId}/scene-groups/{groupId}/stickers",
            content,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SceneNote>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<SceneNote> CreateSceneNoteAsync(
        string projectId,
        string groupId,
        SceneNoteRequest request,
        CancellationToken cancellationToken = default)
    {

        using var response = await _httpClient.PostAsJsonAsync(
            $"{ApiBase}/projects/{projectId}/scene-groups/{groupId}/notes",
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SceneNote>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Create posts under a scene group, while update and delete address the note directly under
    /// scene-notes/{noteId} and need no group id.
    /// </summary>
    public async Task<SceneNote> UpdateSceneNoteAsync(
        string projectId,
        string noteId,
        SceneNoteRequest request,
        CancellationToken cancellationToken = default)
    {

        using var response = await _httpClient.PatchAsJsonAsync(
            $"{ApiBase}/projects/{projectId}/scene-notes/{noteId}",
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SceneNote>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task DeleteSceneNoteAsync(
        string projectId,
        string noteId,
        CancellationToken cancellationToken = default)
    {

        using var response = await _httpClient.DeleteAsync(
            $"{ApiBase}/projects/{projectId}/scene-notes/{noteId}",
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// Recomputed on every read from the local clock's current offset, e.g. UTC+03:00 gives
    /// utc_offset_minutes=180 and UTC-05:00 gives -300.
    /// </summary>
    private static string StopDateQuery =>
        $"utc_offset_minutes={(int)DateTimeOffset.Now.Offset.TotalMinutes}";

    public async Task<List<ProjectStop>> ListProjectStopsAsync(
        string projectId,
        CancellationToken cancellationToken = default)
    {
        // Only the project stop list sends the local UTC offset; the department stop list sends
        // none.
        using var response = await _httpClient.GetAsync(
            $"{ApiBase}/project-stops/{projectId}?{StopDateQuery}",
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<ProjectStop>>(
            ApiJsonOptions.Default,
            cancellationToken) ?? [];
    }

    public async Task<List<DepartmentStop>> ListDepartmentStopsAsync(
        string departmentId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(
            ApiBase + "/department-stops/" + departmentId,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<DepartmentStop>>(
            ApiJsonOptions.Default,
            cancellationToken) ?? [];
    }

    /// <summary>
    /// A null stopId creates the stop with a POST to the department's collection; otherwise a PUT
    /// goes to /{stopId}. The saved stop is read back from the body.
    /// </summary>
    public async Task<DepartmentStop?> SaveDepartmentStopAsync(
        string departmentId,
        string? stopId,
        SaveDepartmentStopRequest request,
        CancellationToken cancellationToken = default)
    {
        var path = ApiBase + "/department-stops/" + departmentId +
            (stopId is null ? "" : "/" + stopId);
        using var response = stopId is null
            ? await _httpClient.PostAsJsonAsync(path, request, ApiJsonOptions.Default, cancellationToken)
            : await _httpClient.PutAsJsonAsync(path, request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<DepartmentStop>(
            ApiJsonOptions.Default,
            cancellationToken);
    }

    public async Task DeleteDepartmentStopAsync(
        string departmentId,
        string stopId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync(
            $"{ApiBase}/department-stops/{departmentId}/{stopId}",
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// projectId comes after the cancellation token; a null, empty or whitespace value leaves
    /// project_id off the query.
    /// </summary>
    public async Task<SupervisionProfile> GetSupervisionProfileAsync(
        string userId,
        string departmentId,
        CancellationToken cancellationToken = default,
        string? projectId = null)
    {
        var url =
            $"{ApiBase}/users/{Uri.EscapeDataString(userId)}/supervision?department_id={Uri.EscapeDataString(departmentId)}";
        if (!string.IsNullOrWhiteSpace(projectId))
            url += "&project_id=" + Uri.EscapeDataString(projectId);
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // A null body throws InvalidOperationException instead of returning null, so callers
        // always get a profile or an exception.
        return await response.Content.ReadFromJsonAsync<SupervisionProfile>(
                   ApiJsonOptions.Default,
                   cancellationToken)
               ?? throw new InvalidOperationException("Profil yanıtı boş.");
    }
    /// <summary>
    /// A null JSON body becomes an empty list.
    /// </summary>
    public async Task<List<TaskVideo>> ListProjectTaskVideosAsync(
        string projectId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(
            ApiBase + "/projects/" + projectId + "/task-videos",
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<TaskVideo>>(
            ApiJsonOptions.Default,
            cancellationToken
        ) ?? [];
    }

    /// <summary>
    /// Posts the folder and file name to the naming-preview endpoint and returns its
    /// UploadNamingPreview, or null for a null body.
    /// </summary>
    public async Task<UploadNamingPreview?> PreviewUploadNameAsync(
        string folderId,
        string fileName,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            ApiBase + "/files/naming-preview",
            new { folder_id = folderId, file_name = fileName },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<UploadNamingPreview>(
            ApiJsonOptions.Default,
            cancellationToken);
    }
}
