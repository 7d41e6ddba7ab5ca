/*
 * Scene asset state, scene comments, scene groups, scene layouts and backgrounds, and admin users,
 * roles, invites, permissions and settings are reached here as typed async HTTP calls on the
 * partial ApiClient. Every method builds a URL from ApiBase and the given ids and sends it through
 * the shared _httpClient. It then awaits EnsureSuccessOrThrowAsync on the response, and only after
 * that returns does it read the body, so that check always sits between sending and reading.
 * Request and response bodies both use ApiJsonOptions.Default, so one set of JSON rules applies in
 * both directions. Each response is disposed when its method ends, and the same cancellation token
 * goes to the send and to the body read.
 */
namespace VelteLin.Core.Api;

using System.Net.Http.Json;
using VelteLin.Core.Json;
using VelteLin.Core.Models;

public sealed partial class ApiClient : IApiClient
{
    /// <summary>
    /// Sends the caller's request object unchanged as a PATCH body and returns the scene's asset
    /// state deserialized from the reply.
    /// </summary>
    public async Task<SceneAssetState> UpdateSceneAssetStateAsync(
        string projectId,
        string sceneId,
        UpdateAssetStateRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync(
            $"{ApiBase}/projects/{projectId}/scenes/{sceneId}/asset-state",
            request,
            ApiJsonOptions.Default,
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SceneAssetState>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Lock and unlock differ only in the last path segment, /lock versus /unlock. Both post a
    /// SceneLockRequest whose Role defaults to "layout", so a call that gives no role acts on that
    /// role.
    /// </summary>
    public async Task<SceneAssetState> LockSceneAssetAsync(
        string projectId,
        string sceneId,
        string role = "layout",
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"{ApiBase}/projects/{projectId}/scenes/{sceneId}/lock",
            new SceneLockRequest { Role = role },
            ApiJsonOptions.Default,
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SceneAssetState>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Mirrors LockSceneAssetAsync on the /unlock path, and the role is sent as given. Nothing here
    /// checks it against an earlier lock call.
    /// </summary>
    public async Task<SceneAssetState> UnlockSceneAssetAsync(
        string projectId,
        string sceneId,
        string role = "layout",
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"{ApiBase}/projects/{projectId}/scenes/{sceneId}/unlock",
            new SceneLockRequest { Role = role },
            ApiJsonOptions.Default,
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SceneAssetState>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Only the emoji is posted, to the comment's reactions path. The reply is read as the whole
    /// SceneBoardComment, so the caller gets the comment as the server returns it, not a separate
    /// reaction record.
    /// </summary>
    public async Task<SceneBoardComment> ToggleSceneCommentReactionAsync(
        string projectId,
        string sceneId,
        string commentId,
        string emoji,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"{ApiBase}/projects/{projectId}/scenes/{sceneId}/comments/{commentId}/reactions",
            new ToggleCommentReactionRequest { Emoji = emoji },
            ApiJsonOptions.Default,
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SceneBoardComment>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Posts the caller-built request to the scene's comments collection and returns the comment
    /// deserialized from the reply.
    /// </summary>
    public async Task<SceneBoardComment> AddSceneCommentAsync(
        string projectId,
        string sceneId,
        CreateSceneCommentRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"{ApiBase}/projects/{projectId}/scenes/{sceneId}/comments",
            request,
            ApiJsonOptions.Default,
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SceneBoardComment>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// PATCHes the comment at the same path that DeleteSceneCommentAsync targets, so only the HTTP
    /// verb tells the two calls apart.
    /// </summary>
    public async Task<SceneBoardComment> UpdateSceneCommentAsync(
        string projectId,
        string sceneId,
        string commentId,
        UpdateSceneCommentRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync(
            $"{ApiBase}/projects/{projectId}/scenes/{sceneId}/comments/{commentId}",
            request,
            ApiJsonOptions.Default,
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SceneBoardComment>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Returns no value and never reads the response body. Success is known only because
    /// EnsureSuccessOrThrowAsync returned.
    /// </summary>
    public async Task DeleteSceneCommentAsync(
        string projectId,
        string sceneId,
        string commentId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync(
            $"{ApiBase}/projects/{projectId}/scenes/{sceneId}/comments/{commentId}",
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// The name may be null and is still wrapped in CreateSceneGroupRequest. How a null name
    /// appears in the JSON depends on ApiJsonOptions.Default.
    /// </summary>
    public async Task<SceneGroup> CreateSceneGroupAsync(
        string projectId,
        string? name = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            ApiBase + "/projects/" + projectId + "/scene-groups",
            new CreateSceneGroupRequest { Name = name },
            ApiJsonOptions.Default,
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SceneGroup>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Unlike creation, the signature requires a name here. It is wrapped in
    /// UpdateSceneGroupRequest and sent as a PATCH to the group's own path.
    /// </summary>
    public async Task<SceneGroup> UpdateSceneGroupAsync(
        string projectId,
        string groupId,
        string name,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync(
            $"{ApiBase}/projects/{projectId}/scene-groups/{groupId}",
            new UpdateSceneGroupRequest { Name = name },
            ApiJsonOptions.Default,
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SceneGroup>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Deleting a group returns the whole ProjectSceneWorkspace instead of nothing, so the caller
    /// receives the workspace as the server reports it after the removal.
    /// </summary>
    public async Task<ProjectSceneWorkspace> DeleteSceneGroupAsync(
        string projectId,
        string groupId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync(
            $"{ApiBase}/projects/{projectId}/scene-groups/{groupId}",
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectSceneWorkspace>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// The ids are sent in the order given. For example, ["g2", "g1"] goes out in that order, and
    /// the reply is the resulting workspace.
    /// </summary>
    public async Task<ProjectSceneWorkspace> ReorderSceneGroupsAsync(
        string projectId,
        IReadOnlyList<string> groupIds,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync(
            ApiBase + "/projects/" + projectId + "/scene-groups/reorder",
            new ReorderSceneGroupsRequest { GroupIds = groupIds.ToList() },
            ApiJsonOptions.Default,
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectSceneWorkspace>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Same shape as ReorderSceneGroupsAsync but with scene ids on /scenes/reorder. An empty list
    /// is not rejected here and is sent as an empty array.
    /// </summary>
    public async Task<ProjectSceneWorkspace> ReorderScenesAsync(
        string projectId,
        IReadOnlyList<string> sceneIds,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync(
            ApiBase + "/projects/" + projectId + "/scenes/reorder",
            new ReorderScenesRequest { SceneIds = sceneIds.ToList() },
            ApiJsonOptions.Default,
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectSceneWorkspace>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Uploads one or more layout files in a single multipart POST tied to one group, and returns
    /// the resulting workspace.
    /// </summary>
    public async Task<ProjectSceneWorkspace> UploadSceneLayoutsAsync(
        string projectId,
        string groupId,
        IReadOnlyList<string> filePaths,
        CancellationToken cancellationToken = default)
    {
        // This check runs before any file is opened or any request is sent, so an empty list never
        // reaches the server.
        if (filePaths.Count == 0)
            throw new ArgumentException("At least one file path is required.", nameof(filePaths));

        using var content = new MultipartFormDataContent();
        // The group id travels as a plain form field named group_id, placed before all of the file
        // parts.
        content.Add(new StringContent(groupId), "group_id");

        // Opened streams are tracked so that the finally block can close every file opened so far.
        // If the third of three paths cannot be opened, File.OpenRead throws and the first two
        // streams are still disposed.
        var streams = new List<FileStream>();
        try
        {
            foreach (var filePath in filePaths)
            {
                // Each stream is added to the list right after it opens and before it is wrapped,
                // so an exception while wrapping still leaves it in the cleanup list.
                var stream = File.OpenRead(filePath);
                streams.Add(stream);
                var fileContent = new StreamContent(stream);
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                // Every file goes under the same field name, "files", with a file name taken from
                // its path, so "C:\art\s01.png" is sent as "s01.png". The content type is fixed to
                // application/octet-stream whatever the file holds.
                content.Add(fileContent, "files", Path.GetFileName(filePath));
            }

            // The request body is read from the open streams during this call, so they must stay
            // open until it finishes. That is why their disposal waits for the finally block.
            using var response = await _httpClient.PostAsync(
                ApiBase + "/projects/" + projectId + "/scenes/layouts/upload",
                content,
                cancellationToken);

            await EnsureSuccessOrThrowAsync(response, cancellationToken);
            // The reply is deserialized inside the try, so the streams are closed only after the
            // workspace has been read.
            return await response.Content.ReadFromJsonAsync<ProjectSceneWorkspace>(ApiJsonOptions.Default, cancellationToken);
        }
        finally
        {
            // Runs on success, failure and cancellation alike. Disposing a FileStream that the
            // multipart content also disposes later does no harm.
            foreach (var stream in streams)
                await stream.DisposeAsync();
        }
    }

    /// <summary>
    /// Single-file counterpart of UploadSceneLayoutsAsync. It sends one file under the field "file"
    /// with no group field, and the reply is the updated ProjectScene rather than the workspace.
    /// </summary>
    public async Task<ProjectScene> AssignSceneBackgroundAsync(
        string projectId,
        string sceneId,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // Null, empty and whitespace-only paths stop here. Any other path goes to File.OpenRead,
        // which throws before a request is made if the file cannot be opened.
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("A file path is required.", nameof(filePath));

        // The stream is declared before the multipart content, so at the end of the method the
        // content is disposed first and the stream last.
        await using var stream = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        var fileContent = new StreamContent(stream);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        content.Add(fileContent, "file", Path.GetFileName(filePath));

        using var response = await _httpClient.PostAsync(
            $"{ApiBase}/projects/{projectId}/scenes/{sceneId}/background",
            content,
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectScene>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// A DELETE with no request body, after which the reply is read as the scene.
    /// </summary>
    public async Task<ProjectScene> RemoveSceneBackgroundAsync(
        string projectId,
        string sceneId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync(
            $"{ApiBase}/projects/{projectId}/scenes/{sceneId}/background",
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectScene>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Like group deletion, removing a scene returns the whole workspace rather than nothing.
    /// </summary>
    public async Task<ProjectSceneWorkspace> DeleteSceneAsync(
        string projectId,
        string sceneId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync(
            $"{ApiBase}/projects/{projectId}/scenes/{sceneId}",
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectSceneWorkspace>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// POSTs with null content, so the request has no body. The only input is the project id in the
    /// path, and the reply is read as the workspace.
    /// </summary>
    public async Task<ProjectSceneWorkspace> ArrangeSceneLayoutsAsync(
        string projectId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync(
            ApiBase + "/projects/" + projectId + "/scenes/arrange-layouts",
            content: null,
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectSceneWorkspace>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// departmentIds is a single string, not a list. When it is null, empty or whitespace, the
    /// query string is left off entirely.
    /// </summary>
    public async Task<AdminStats> GetAdminStatsAsync(string? departmentIds = null, CancellationToken cancellationToken = default)
    {
        var url = ApiBase + "/admin/stats";
        if (!string.IsNullOrWhiteSpace(departmentIds))
        {
            // EscapeDataString encodes the whole value, so "a&b" becomes "a%26b" and cannot start
            // a second query parameter.
            url += "?department_ids=" + Uri.EscapeDataString(departmentIds);
        }

        using var response = await _httpClient.GetAsync(url, cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminStats>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// A body that deserializes to null yields an empty list, so callers can iterate the result
    /// without a null check. The other list-returning methods below use the same fallback.
    /// </summary>
    public async Task<List<AdminUser>> ListAdminUsersAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(ApiBase + "/admin/users", cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<AdminUser>>(ApiJsonOptions.Default, cancellationToken)
            ?? new List<AdminUser>();
    }

    /// <summary>
    /// Sends the full roleIds list as RoleIds in a PATCH to the user's /role path and reads the
    /// reply as the user record.
    /// </summary>
    public async Task<AdminUser> UpdateAdminUserRoleAsync(string userId, IReadOnlyList<string> roleIds, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync(
            ApiBase + "/admin/users/" + userId + "/role",
            new AdminUserRoleUpdate { RoleIds = roleIds.ToList() },
            ApiJsonOptions.Default,
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminUser>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Activation is a POST with no body, while deactivation below is a DELETE on the user path
    /// itself. Neither reads a response body.
    /// </summary>
    public async Task ActivateAdminUserAsync(string userId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync(
            ApiBase + "/admin/users/" + userId + "/activate",
            content: null,
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task DeactivateAdminUserAsync(string userId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync(ApiBase + "/admin/users/" + userId, cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// PATCHes the same user path that DeactivateAdminUserAsync deletes, so the HTTP verb alone
    /// separates updating a user from deactivating one.
    /// </summary>
    public async Task<AdminUser> UpdateAdminUserAsync(
        string userId,
        AdminUserUpdateRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync(
            ApiBase + "/admin/users/" + userId,
            request,
            ApiJsonOptions.Default,
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminUser>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// expiresInHours defaults to 24 and is sent without a range check, so 0 or a negative value
    /// reaches the server as given.
    /// </summary>
    public async Task<AdminInviteCreateResponse> CreateAdminInviteAsync(
        int expiresInHours = 24,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            ApiBase + "/admin/invites",
            new AdminInviteCreateRequest { ExpiresInHours = expiresInHours },
            ApiJsonOptions.Default,
            cancellationToken);

        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminInviteCreateResponse>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<List<AdminPermission>> ListAdminPermissionsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(ApiBase + "/admin/permissions", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<AdminPermission>>(ApiJsonOptions.Default, cancellationToken)
            ?? new List<AdminPermission>();
    }

    /// <summary>
    /// The optional department id is applied to the URL through WithDepartment.
    /// ReorderAdminRolesAsync instead carries it in the request body.
    /// </summary>
    public async Task<List<AdminRole>> ListAdminRolesAsync(string? departmentId = null, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(WithDepartment(ApiBase + "/admin/roles", departmentId), cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<AdminRole>>(ApiJsonOptions.Default, cancellationToken)
            ?? new List<AdminRole>();
    }

    /// <summary>
    /// Posts the caller's request to the roles collection and reads the reply as the created role.
    /// </summary>
    public async Task<AdminRole> CreateAdminRoleAsync(AdminRoleCreateRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(ApiBase + "/admin/roles", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminRole>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<AdminRole> UpdateAdminRoleAsync(string roleId, AdminRoleUpdateRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync(ApiBase + "/admin/roles/" + roleId, request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminRole>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Uses PUT rather than PATCH. The body carries the role ids in their given order plus an
    /// optional department id, and the reply is read as a list that falls back to empty when null.
    /// </summary>
    public async Task<List<AdminRole>> ReorderAdminRolesAsync(
        IReadOnlyList<string> roleIds,
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        // A blank departmentId such as "" or "  " is turned into null before sending, so blank and
        // missing departments produce the same request.
        using var response = await _httpClient.PutAsJsonAsync(
            ApiBase + "/admin/roles/order",
            new AdminRoleOrderUpdateRequest
            {
                RoleIds = roleIds.ToList(),
                DepartmentId = string.IsNullOrWhiteSpace(departmentId) ? null : departmentId
            },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<AdminRole>>(ApiJsonOptions.Default, cancellationToken)
            ?? new List<AdminRole>();
    }

    /// <summary>
    /// Scopes the delete through WithDepartment, as ListAdminRolesAsync does, and reads no response
    /// body.
    /// </summary>
    public async Task DeleteAdminRoleAsync(string roleId, string? departmentId = null, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync(WithDepartment(ApiBase + "/admin/roles/" + roleId, departmentId), cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// A plain GET on /admin/settings that follows the same check-then-read order as the calls
    /// above.
    /// </summary>
    public async Task<AdminSettings> GetAdminSettingsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(ApiBase + "/admin/settings", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<AdminSettings>(ApiJsonOptions.Default, cancellationToken);
    }
}
