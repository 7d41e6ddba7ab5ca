/*
 * Gives ApiClient typed async calls for admin settings: the default project template's tasks and
 * board columns, the default folder template with its nodes, write roles and archive mappings,
 * naming stages, settings, checks and rules, navigation labels, worker status and S3 backup
 * configuration. Each call builds a URL from ApiBase and sends it through the shared _httpClient.
 * In most cases the URL first passes through WithDepartment with an optional department id.
 * ApiJsonOptions.Default is used both to write request bodies and to read replies. Every reply
 * goes to EnsureSuccessOrThrowAsync before any body is read, and this file keeps no state of its
 * own between calls.
 */
using System.Net.Http.Json;
using VelteLin.Core.Json;
using VelteLin.Core.Models;

namespace VelteLin.Core.Api;

public sealed partial class ApiClient
{
    // ---- Default project template: tasks ----

    public async Task<AdminDefaultProjectTemplateTask> UpdateDefaultProjectTemplateTaskAsync(
        string taskId,
        AdminDefaultProjectTemplateTaskUpdateRequest request,
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        // The task id is appended to the path as given, and the whole URL, not just the base, is
        // handed to WithDepartment. With taskId "t1", WithDepartment receives ApiBase +
        // "/admin/default-project-template/tasks/t1" together with departmentId, which may be
        // null.
        using var response = await _httpClient.PatchAsJsonAsync(
            WithDepartment(ApiBase + "/admin/default-project-template/tasks/" + taskId, departmentId),
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        // The status check is awaited before the body is touched. Reading first would try to parse
        // an error reply as a task model.
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // The null-forgiving operator only quiets the compiler. A reply body of JSON null still
        // yields null here despite the non-nullable return type, unlike the list getters below,
        // which substitute an empty list.
        return (await response.Content.ReadFromJsonAsync<AdminDefaultProjectTemplateTask>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Returns no data. A caller learns of success only from the call completing after the status
    /// check.
    /// </summary>
    public async Task DeleteDefaultProjectTemplateTaskAsync(
        string taskId,
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        // The using declaration disposes the response when the method ends. Since nothing is read
        // from the body, disposal is safe right after the check.
        using var response = await _httpClient.DeleteAsync(
            WithDepartment(ApiBase + "/admin/default-project-template/tasks/" + taskId, departmentId),
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    // ---- Default project template: board columns ----

    public async Task<List<AdminDefaultBoardColumn>> GetDefaultBoardColumnsAsync(
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        // Same department handling as the task calls, but on the collection path with no id
        // appended.
        using var response = await _httpClient.GetAsync(
            WithDepartment(ApiBase + "/admin/default-project-template/board-columns", departmentId),
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // A JSON null body becomes a new empty list, so callers can iterate without a null check.
        // Because an empty JSON array also gives an empty list, the two replies look the same to
        // the caller.
        return await response.Content.ReadFromJsonAsync<List<AdminDefaultBoardColumn>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<AdminDefaultBoardColumn>();
    }

    /// <summary>
    /// Unlike the update and delete calls for columns, create takes no department id and posts to
    /// the bare path without WithDepartment. The URL therefore carries no department part from this
    /// call.
    /// </summary>
    public async Task<AdminDefaultBoardColumn> CreateDefaultBoardColumnAsync(
        AdminDefaultBoardColumnCreateRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            ApiBase + "/admin/default-project-template/board-columns",
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // Same null-forgiving read as the task update: a JSON null reply surfaces as null to the
        // caller.
        return (await response.Content.ReadFromJsonAsync<AdminDefaultBoardColumn>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Mirrors the task update: PATCH with the column id on the path, an optional department, and
    /// the updated column read back.
    /// </summary>
    public async Task<AdminDefaultBoardColumn> UpdateDefaultBoardColumnAsync(
        string columnId,
        AdminDefaultBoardColumnUpdateRequest request,
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        // The column id is appended without escaping, then the full URL goes through
        // WithDepartment.
        using var response = await _httpClient.PatchAsJsonAsync(
            WithDepartment(ApiBase + "/admin/default-project-template/board-columns/" + columnId, departmentId),
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<AdminDefaultBoardColumn>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Deletes a column by id with the same department handling as the column update.
    /// </summary>
    public async Task DeleteDefaultBoardColumnAsync(
        string columnId,
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        // Only the status check decides the outcome; the body is ignored.
        using var response = await _httpClient.DeleteAsync(
            WithDepartment(ApiBase + "/admin/default-project-template/board-columns/" + columnId, departmentId),
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    // ---- Default folder template ----

    public async Task<List<AdminDefaultFolderTemplateNode>> GetDefaultFolderTemplateAsync(
        string? departmentId = null,
        CancellationToken cancellationToken = default,
        string layoutScope = "project")
    {
        // layoutScope sits after cancellationToken in the parameter list, so a caller passing it
        // positionally must also pass a token, or use a named argument. The scope is escaped with
        // Uri.EscapeDataString: the default gives ?layout_scope=project, and "my scope" would be
        // sent as my%20scope. WithDepartment then receives a URL that already holds a query
        // string.
        using var response = await _httpClient.GetAsync(
            WithDepartment(ApiBase + "/admin/default-folder-template?layout_scope=" + Uri.EscapeDataString(layoutScope), departmentId),
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // Falls back to an empty node list on a JSON null body, like the other list getters.
        return await response.Content.ReadFromJsonAsync<List<AdminDefaultFolderTemplateNode>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<AdminDefaultFolderTemplateNode>();
    }

    /// <summary>
    /// Node calls, unlike the template getter, take no department id and never call WithDepartment.
    /// </summary>
    public async Task<AdminDefaultFolderTemplateNode> CreateDefaultFolderTemplateNodeAsync(
        AdminDefaultFolderTemplateNodeCreateRequest request,
        CancellationToken cancellationToken = default)
    {
        // Posts to the nodes collection path; the created node, as the server returns it, is read
        // back.
        using var response = await _httpClient.PostAsJsonAsync(
            ApiBase + "/admin/default-folder-template/nodes",
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<AdminDefaultFolderTemplateNode>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Update, settings update and move all send PATCH to the same node URL. They differ only in
    /// the request type serialized as the body.
    /// </summary>
    public async Task<AdminDefaultFolderTemplateNode> UpdateDefaultFolderTemplateNodeAsync(
        string nodeId,
        AdminDefaultFolderTemplateNodeUpdateRequest request,
        CancellationToken cancellationToken = default)
    {
        // The server sees only the JSON fields, so which change applies depends on what the
        // request type writes.
        using var response = await _httpClient.PatchAsJsonAsync(
            ApiBase + "/admin/default-folder-template/nodes/" + nodeId,
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<AdminDefaultFolderTemplateNode>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Same endpoint and verb as the plain update, with a settings request body.
    /// </summary>
    public async Task<AdminDefaultFolderTemplateNode> UpdateDefaultFolderTemplateNodeSettingsAsync(
        string nodeId,
        AdminDefaultFolderTemplateNodeSettingsRequest request,
        CancellationToken cancellationToken = default)
    {
        // Returns the node as the server reports it after the change, read with the null-forgiving
        // operator.
        using var response = await _httpClient.PatchAsJsonAsync(
            ApiBase + "/admin/default-folder-template/nodes/" + nodeId,
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<AdminDefaultFolderTemplateNode>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Same endpoint and verb again, this time with a move request body.
    /// </summary>
    public async Task<AdminDefaultFolderTemplateNode> MoveDefaultFolderTemplateNodeAsync(
        string nodeId,
        AdminDefaultFolderTemplateNodeMoveRequest request,
        CancellationToken cancellationToken = default)
    {
        // The reply is the moved node. Its fields come only from the server's response, not from
        // the request.
        using var response = await _httpClient.PatchAsJsonAsync(
            ApiBase + "/admin/default-folder-template/nodes/" + nodeId,
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<AdminDefaultFolderTemplateNode>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Deletes a node by id with no department scoping.
    /// </summary>
    public async Task DeleteDefaultFolderTemplateNodeAsync(
        string nodeId,
        CancellationToken cancellationToken = default)
    {
        // The request is issued in one call; success is decided only by the following status
        // check.
        using var response = await _httpClient.DeleteAsync(ApiBase + "/admin/default-folder-template/nodes/" + nodeId, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    // ---- Naming standard stages ----

    public async Task<List<NamingStage>> ListNamingStagesAsync(
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        // Lists naming stages for an optional department via WithDepartment.
        using var response = await _httpClient.GetAsync(
            WithDepartment(ApiBase + "/admin/naming-standard/stages", departmentId),
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // A JSON null reply becomes an empty stage list.
        return await response.Content.ReadFromJsonAsync<List<NamingStage>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<NamingStage>();
    }

    /// <summary>
    /// Creates a stage by posting to the collection path, with no department id in the URL.
    /// </summary>
    public async Task<NamingStage> CreateNamingStageAsync(
        NamingStageCreateRequest request,
        CancellationToken cancellationToken = default)
    {
        // The created stage is read back from the reply body.
        using var response = await _httpClient.PostAsJsonAsync(
            ApiBase + "/admin/naming-standard/stages",
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<NamingStage>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Stage update, like stage create and delete, never calls WithDepartment.
    /// </summary>
    public async Task<NamingStage> UpdateNamingStageAsync(
        string stageId,
        NamingStageUpdateRequest request,
        CancellationToken cancellationToken = default)
    {
        // PATCH sends only what the update request serializes; the full stage comes back in the
        // reply.
        using var response = await _httpClient.PatchAsJsonAsync(
            ApiBase + "/admin/naming-standard/stages/" + stageId,
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<NamingStage>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Deletes a stage by id; nothing is read from the reply.
    /// </summary>
    public async Task DeleteNamingStageAsync(
        string stageId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync(
            ApiBase + "/admin/naming-standard/stages/" + stageId,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    // ---- Naming standard settings ----

    public async Task<NamingSettings> GetNamingSettingsAsync(
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        // A single settings object, not a list, so there is no empty fallback. A JSON null body
        // yields null despite the return type.
        using var response = await _httpClient.GetAsync(
            WithDepartment(ApiBase + "/admin/naming-standard/settings", departmentId),
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<NamingSettings>(ApiJsonOptions.Default, cancellationToken))!;
    }

    public async Task<NamingSettings> UpdateNamingSettingsAsync(
        NamingSettingsUpdateRequest request,
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        // Uses PUT rather than PATCH, with the department applied through WithDepartment as in the
        // getter.
        using var response = await _httpClient.PutAsJsonAsync(
            WithDepartment(ApiBase + "/admin/naming-standard/settings", departmentId),
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        // The settings read back after the check are the server's copy, which may differ from what
        // was sent.
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<NamingSettings>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Posts a check request to the admin naming-standard path with no department id and returns
    /// the server's result object.
    /// </summary>
    public async Task<NamingCheckResult> CheckNamingAsync(
        NamingCheckRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            ApiBase + "/admin/naming-standard/check",
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        // A failing status is handled before the result body is parsed.
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<NamingCheckResult>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Lists folder write roles; they share the default-folder-template path prefix with the
    /// template getter.
    /// </summary>
    public async Task<List<AdminFolderWriteRoleItem>> ListFolderWriteRolesAsync(
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(
            WithDepartment(ApiBase + "/admin/default-folder-template/write-roles", departmentId),
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // A JSON null body becomes an empty list.
        return await response.Content.ReadFromJsonAsync<List<AdminFolderWriteRoleItem>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<AdminFolderWriteRoleItem>();
    }

    /// <summary>
    /// PUT to the same path the list call reads, with the same department handling.
    /// </summary>
    public async Task<List<AdminFolderWriteRoleItem>> UpdateFolderWriteRolesAsync(
        AdminFolderWriteRolesUpdateRequest request,
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        // The request body is the whole update request, serialized with the shared options.
        using var response = await _httpClient.PutAsJsonAsync(
            WithDepartment(ApiBase + "/admin/default-folder-template/write-roles", departmentId),
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // The reply is read as the updated list. A JSON null reply gives an empty list, which
        // callers cannot tell apart from a server that returned no roles.
        return await response.Content.ReadFromJsonAsync<List<AdminFolderWriteRoleItem>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<AdminFolderWriteRoleItem>();
    }

    /// <summary>
    /// Lists archive mappings, scoped by department like the write roles.
    /// </summary>
    public async Task<List<AdminArchiveMappingItem>> ListArchiveMappingsAsync(
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(
            WithDepartment(ApiBase + "/admin/default-folder-template/archive-mappings", departmentId),
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // A JSON null body becomes an empty list.
        return await response.Content.ReadFromJsonAsync<List<AdminArchiveMappingItem>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<AdminArchiveMappingItem>();
    }

    /// <summary>
    /// PUT mirrors the write roles update: same path as the list call, and the updated list is read
    /// back.
    /// </summary>
    public async Task<List<AdminArchiveMappingItem>> UpdateArchiveMappingsAsync(
        AdminArchiveMappingsUpdateRequest request,
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync(
            WithDepartment(ApiBase + "/admin/default-folder-template/archive-mappings", departmentId),
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // The same empty-list fallback applies to the update reply.
        return await response.Content.ReadFromJsonAsync<List<AdminArchiveMappingItem>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<AdminArchiveMappingItem>();
    }

    /// <summary>
    /// Naming rules come back as a single list wrapper object, not a bare JSON array.
    /// </summary>
    public async Task<AdminNamingRuleList> ListNamingRulesAsync(
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(
            WithDepartment(ApiBase + "/admin/naming-rules", departmentId),
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // The fallback here is a new AdminNamingRuleList made with its parameterless constructor,
        // since the reply is an object rather than a list.
        return await response.Content.ReadFromJsonAsync<AdminNamingRuleList>(ApiJsonOptions.Default, cancellationToken)
               ?? new AdminNamingRuleList();
    }

    /// <summary>
    /// Creates a rule by posting to the bare collection path without WithDepartment.
    /// </summary>
    public async Task<AdminNamingRule> CreateNamingRuleAsync(
        CreateNamingRuleRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            ApiBase + "/admin/naming-rules",
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // The created rule is read back with the null-forgiving operator.
        return (await response.Content.ReadFromJsonAsync<AdminNamingRule>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// PATCH with the rule id appended as given; no department id is applied.
    /// </summary>
    public async Task<AdminNamingRule> UpdateNamingRuleAsync(
        string ruleId,
        UpdateNamingRuleRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync(
            ApiBase + "/admin/naming-rules/" + ruleId,
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<AdminNamingRule>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Deletes a rule by id; only the status check matters.
    /// </summary>
    public async Task DeleteNamingRuleAsync(
        string ruleId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync(
            ApiBase + "/admin/naming-rules/" + ruleId,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// Navigation labels are listed per department through a wrapper object, like naming rules.
    /// </summary>
    public async Task<AdminNavLabelList> ListNavLabelsAsync(
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(
            WithDepartment(ApiBase + "/admin/nav-labels", departmentId),
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // A JSON null body is replaced by a new AdminNavLabelList.
        return await response.Content.ReadFromJsonAsync<AdminNavLabelList>(ApiJsonOptions.Default, cancellationToken)
               ?? new AdminNavLabelList();
    }

    /// <summary>
    /// Takes a bare label string instead of a request model; the body is built inside the method.
    /// </summary>
    public async Task<AdminNavLabel> UpdateNavLabelAsync(
        string navId,
        string label,
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        // The UpdateNavLabelRequest is created here with only Label set, so callers supply just
        // navId and label. navId goes onto the path before WithDepartment sees the URL.
        using var response = await _httpClient.PutAsJsonAsync(
            WithDepartment(ApiBase + "/admin/nav-labels/" + navId, departmentId),
            new UpdateNavLabelRequest { Label = label },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // The reply is the updated label entry, read like the other single-object updates.
        return (await response.Content.ReadFromJsonAsync<AdminNavLabel>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// GET `/admin/workers/status` — background worker status.
    /// </summary>
    public async Task<WorkersStatus> GetWorkersStatusAsync(
        CancellationToken cancellationToken = default)
    {
        // Plain GET with no department or query parameters.
        using var response = await _httpClient.GetAsync(
            ApiBase + "/admin/workers/status",
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // A JSON null body gives null despite the non-nullable return type.
        return (await response.Content.ReadFromJsonAsync<WorkersStatus>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// GET `/admin/s3-backup/config` — S3 backup configuration.
    /// </summary>
    public async Task<S3BackupConfig> GetS3BackupConfigAsync(
        CancellationToken cancellationToken = default)
    {
        // Reads the backup configuration with no department scoping.
        using var response = await _httpClient.GetAsync(
            ApiBase + "/admin/s3-backup/config",
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<S3BackupConfig>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// PUT `/admin/s3-backup/config` — update S3 backup configuration.
    /// </summary>
    public async Task<S3BackupConfig> UpdateS3BackupConfigAsync(
        S3BackupConfigUpdate request,
        CancellationToken cancellationToken = default)
    {
        // Sends the whole update request with PUT and returns the configuration as the server
        // reports it afterward.
        using var response = await _httpClient.PutAsJsonAsync(
            ApiBase + "/admin/s3-backup/config",
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<S3BackupConfig>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// POST `/admin/s3-backup/test-connection` — test S3 connection.
    /// </summary>
    public async Task TestS3BackupConnectionAsync(
        CancellationToken cancellationToken = default)
    {
        // Passing null content sends a POST with no body. The call returns nothing, so the test
        // outcome is carried only by whether EnsureSuccessOrThrowAsync lets the response through.
        using var response = await _httpClient.PostAsync(
            ApiBase + "/admin/s3-backup/test-connection",
            null,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }
}
