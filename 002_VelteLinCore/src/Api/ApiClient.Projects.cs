/*
 * Wraps the server's REST endpoints for admin departments, projects, project members, allowed
 * roles, sections, board columns, tasks and task comments as typed async calls on the shared
 * ApiClient partial class. Each method takes the same path: build a URL from ApiBase and the route
 * arguments, send it through the shared _httpClient, pass the response to
 * EnsureSuccessOrThrowAsync, and only after that returns deserialize the body with
 * ApiJsonOptions.Default. Calls that return a list replace a null deserialization result with an
 * empty list, while calls that return one object hand null straight back to the caller. Apart from
 * the shared client and base address, the file keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using VelteLin.Core.Json;
using VelteLin.Core.Models;

namespace VelteLin.Core.Api;

public sealed partial class ApiClient : IApiClient
{
    /// <summary>
    /// Reads the catalog of department feature definitions; a body that deserializes to null
    /// becomes an empty list, so callers can enumerate the result without a null check.
    /// </summary>
    public async Task<List<DepartmentFeatureDef>> ListDepartmentFeatureCatalogAsync(
        CancellationToken cancellationToken = default)
    {
        // The using declaration disposes the response when the method exits, which is after the
        // body below has been read, so the content stream is still available for deserialization.
        using var response = await _httpClient.GetAsync($"{ApiBase}/admin/departments/features", cancellationToken);
        // The body is read only after this call returns, so the status is handled before any
        // parsing; reading first would try to parse whatever error body the server sent as a
        // feature list.
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<DepartmentFeatureDef>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<DepartmentFeatureDef>();
    }

    /// <summary>
    /// Same GET, check and parse sequence as the catalog call, returning every department the admin
    /// endpoint lists, or an empty list when the body deserializes to null.
    /// </summary>
    public async Task<List<Department>> AdminListDepartmentsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/admin/departments", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<Department>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<Department>();
    }

    /// <summary>
    /// The request is serialized with the same ApiJsonOptions.Default used to read replies, so
    /// property naming matches in both directions; returns the created department, or null when the
    /// body is the JSON literal null.
    /// </summary>
    public async Task<Department?> AdminCreateDepartmentAsync(CreateDepartmentRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response =
            await _httpClient.PostAsJsonAsync($"{ApiBase}/admin/departments", request, ApiJsonOptions.Default,
                cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Department>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Uses PATCH, so the request is sent as a partial update of the department identified by
    /// departmentId, and the department parsed from the reply is returned.
    /// </summary>
    public async Task<Department?> AdminUpdateDepartmentAsync(string departmentId, UpdateDepartmentRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response =
            await _httpClient.PatchAsJsonAsync($"{ApiBase}/admin/departments/{departmentId}", request,
                ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Department>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Uploads a local image file as the department logo in a multipart form and returns the
    /// department parsed from the server's reply.
    /// </summary>
    public async Task<Department?> AdminUploadDepartmentLogoAsync(string departmentId, string filePath,
        CancellationToken cancellationToken = default)
    {
        // The file is opened before any request is built, so a missing or unreadable path fails
        // here without contacting the server; await using keeps the stream open until the send
        // below has finished reading from it.
        await using var stream = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        // StreamContent reads from the stream while the request is being sent, which is why the
        // stream's lifetime has to cover the PostAsync call.
        var fileContent = new StreamContent(stream);
        // The part is always labelled application/octet-stream, whatever the file's extension or
        // actual format.
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The form field is named file and only the last path segment is sent as the filename, so
        // /tmp/logos/dept.png goes out as dept.png.
        content.Add(fileContent, "file", Path.GetFileName(filePath));
        using var response =
            await _httpClient.PostAsync($"{ApiBase}/admin/departments/{departmentId}/logo", content,
                cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Department>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Removes the logo through DELETE on the logo sub-resource and returns the department from the
    /// reply rather than nothing, so callers get its state after removal.
    /// </summary>
    public async Task<Department?> AdminDeleteDepartmentLogoAsync(string departmentId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/admin/departments/{departmentId}/logo",
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Department>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// PUT sends the request to the features sub-resource, and the department parsed from the reply
    /// is returned.
    /// </summary>
    public async Task<Department?> AdminSetDepartmentFeaturesAsync(string departmentId,
        SetDepartmentFeaturesRequest request, CancellationToken cancellationToken = default)
    {
        using var response =
            await _httpClient.PutAsJsonAsync($"{ApiBase}/admin/departments/{departmentId}/features", request,
                ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Department>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Lists the members of one department, falling back to an empty list when the body
    /// deserializes to null.
    /// </summary>
    public async Task<List<DepartmentMember>> AdminListDepartmentMembersAsync(string departmentId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/admin/departments/{departmentId}/members",
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<DepartmentMember>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<DepartmentMember>();
    }

    /// <summary>
    /// PUT sends the member request for the department, and the reply is parsed as the member list
    /// and returned, empty if the body deserializes to null.
    /// </summary>
    public async Task<List<DepartmentMember>> AdminSetDepartmentMembersAsync(string departmentId,
        SetDepartmentMembersRequest request, CancellationToken cancellationToken = default)
    {
        using var response =
            await _httpClient.PutAsJsonAsync($"{ApiBase}/admin/departments/{departmentId}/members", request,
                ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<DepartmentMember>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<DepartmentMember>();
    }

    /// <summary>
    /// Nothing is read from the body; once the status check returns, the call completes and the
    /// response is disposed unread.
    /// </summary>
    public async Task AdminDeleteDepartmentAsync(string departmentId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/admin/departments/{departmentId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// Fetches one project by id; a body of JSON null yields null rather than an exception.
    /// </summary>
    public async Task<Project?> GetProjectAsync(string projectId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/projects/{projectId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Project>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Posts the new-project request and returns the project parsed from the reply, or null for a
    /// null body.
    /// </summary>
    public async Task<Project?> CreateProjectAsync(CreateProjectRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response =
            await _httpClient.PostAsJsonAsync($"{ApiBase}/projects", request, ApiJsonOptions.Default,
                cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Project>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// PATCH with the update request; the returned project is the one parsed from the server's
    /// reply.
    /// </summary>
    public async Task<Project?> UpdateProjectAsync(string projectId, UpdateProjectRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response =
            await _httpClient.PatchAsJsonAsync($"{ApiBase}/projects/{projectId}", request, ApiJsonOptions.Default,
                cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Project>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Deletes a project; deleteFiles defaults to false and is always sent as an explicit query
    /// flag.
    /// </summary>
    public async Task DeleteProjectAsync(string projectId, bool deleteFiles = false,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync(
            $"{ApiBase}/projects/{projectId}?delete_files={deleteFiles.ToString().ToLowerInvariant()}",
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// Marks the project as a favorite; only the status matters, no body is parsed.
    /// </summary>
    public async Task AddProjectFavoriteAsync(string projectId, CancellationToken cancellationToken = default)
    {
        // Passing null as content sends the POST without a request body.
        using var response = await _httpClient.PostAsync($"{ApiBase}/projects/{projectId}/favorite", null,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task RemoveProjectFavoriteAsync(string projectId, CancellationToken cancellationToken = default)
    {
        // DELETE on the same favorite path used by AddProjectFavoriteAsync.
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/projects/{projectId}/favorite", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// Lists a project's members, with an empty list substituted when the body deserializes to
    /// null.
    /// </summary>
    public async Task<List<ProjectMember>> ListProjectMembersAsync(string projectId,
        CancellationToken cancellationToken = default)
    {
        using var response =
            await _httpClient.GetAsync($"{ApiBase}/projects/{projectId}/members", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<ProjectMember>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<ProjectMember>();
    }

    public async Task<ProjectMember?> AddProjectMemberAsync(string projectId, string userId,
        CancellationToken cancellationToken = default)
    {
        // Only the user id is sent, wrapped in an AddProjectMemberRequest so it serializes as a
        // JSON object rather than a bare string.
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/projects/{projectId}/members",
            new AddProjectMemberRequest { UserId = userId },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // The created membership is parsed from the reply; null if the server answers with JSON
        // null.
        return await response.Content.ReadFromJsonAsync<ProjectMember>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task RemoveProjectMemberAsync(string projectId, string userId,
        CancellationToken cancellationToken = default)
    {
        // Both ids go into the path as given, identifying the membership to remove.
        using var response =
            await _httpClient.DeleteAsync($"{ApiBase}/projects/{projectId}/members/{userId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// Lists roles, optionally scoped to a department; departmentId may be null.
    /// </summary>
    public async Task<List<RoleSimple>> ListRolesAsync(string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        using var response =
            await _httpClient.GetAsync(WithDepartment($"{ApiBase}/roles", departmentId), cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<RoleSimple>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<RoleSimple>();
    }

    public async Task<List<RoleSimple>> ListProjectAllowedRolesAsync(string projectId,
        CancellationToken cancellationToken = default)
    {
        // Lists the roles allowed on one project, empty when the body deserializes to null.
        using var response = await _httpClient.GetAsync($"{ApiBase}/projects/{projectId}/roles", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<RoleSimple>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<RoleSimple>();
    }

    public async Task<RoleSimple?> AddProjectAllowedRoleAsync(string projectId, string roleId,
        CancellationToken cancellationToken = default)
    {
        // The role id is wrapped in an AddProjectAllowedRoleRequest body rather than put in the
        // path, unlike the removal call below.
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/projects/{projectId}/roles",
            new AddProjectAllowedRoleRequest { RoleId = roleId },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<RoleSimple>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task RemoveProjectAllowedRoleAsync(string projectId, string roleId,
        CancellationToken cancellationToken = default)
    {
        // Removal addresses the role by path segment under the project's roles collection.
        using var response =
            await _httpClient.DeleteAsync($"{ApiBase}/projects/{projectId}/roles/{roleId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<List<ProjectSection>> ListProjectSectionsAsync(string projectId,
        CancellationToken cancellationToken = default)
    {
        // Lists the project's sections, with an empty list substituted for a null body.
        using var response =
            await _httpClient.GetAsync($"{ApiBase}/projects/{projectId}/sections", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<ProjectSection>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<ProjectSection>();
    }

    public async Task<ProjectSection?> CreateProjectSectionAsync(string projectId, CreateSectionRequest request,
        CancellationToken cancellationToken = default)
    {
        // Creates a section under the project and returns the section parsed from the reply.
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/projects/{projectId}/sections", request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectSection>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<ProjectSection?> UpdateProjectSectionAsync(string projectId, string sectionId,
        UpdateSectionRequest request, CancellationToken cancellationToken = default)
    {
        // Both project and section ids are needed to address the section for the PATCH.
        using var response = await _httpClient.PatchAsJsonAsync(
            $"{ApiBase}/projects/{projectId}/sections/{sectionId}", request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectSection>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task DeleteProjectSectionAsync(string projectId, string sectionId,
        CancellationToken cancellationToken = default)
    {
        // Deletes the section; the call ends once the status check returns, with no body parsed.
        using var response =
            await _httpClient.DeleteAsync($"{ApiBase}/projects/{projectId}/sections/{sectionId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// Sends the caller's whole column list as a JSON array in a PUT and returns the list parsed
    /// from the reply, empty when the body deserializes to null.
    /// </summary>
    public async Task<List<BoardColumn>> UpdateProjectBoardColumnsAsync(string projectId, List<BoardColumn> columns,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync($"{ApiBase}/projects/{projectId}/board-columns", columns,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<BoardColumn>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<BoardColumn>();
    }

    /// <summary>
    /// Lists tasks filtered by any combination of project, assignee and department, each filter
    /// optional.
    /// </summary>
    public async Task<List<ProjectTask>> ListTasksAsync(string? projectId = null, string? assigneeId = null,
        string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        // Only filters that are not null, empty or whitespace are added, so a blank string behaves
        // the same as omitting the filter.
        var query = new List<string>();
        // Values are percent-encoded with Uri.EscapeDataString, so projectId "p 1" becomes
        // project_id=p%201.
        if (!string.IsNullOrWhiteSpace(projectId)) query.Add($"project_id={Uri.EscapeDataString(projectId)}");
        if (!string.IsNullOrWhiteSpace(assigneeId)) query.Add($"assignee_id={Uri.EscapeDataString(assigneeId)}");
        // With no filters the URL is plain tasks with no trailing question mark; with both it is
        // tasks?project_id=...&assignee_id=..., and the result then goes through WithDepartment
        // with departmentId.
        var url = WithDepartment(query.Count == 0 ? $"{ApiBase}/tasks" : $"{ApiBase}/tasks?{string.Join('&', query)}",
            departmentId);
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<ProjectTask>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<ProjectTask>();
    }

    /// <summary>
    /// Fetches a single task by id; null is returned if the body is JSON null.
    /// </summary>
    public async Task<ProjectTask?> GetTaskAsync(string taskId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/tasks/{taskId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectTask>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// PATCH with the update request; the task returned is the one parsed from the server's reply.
    /// </summary>
    public async Task<ProjectTask?> UpdateTaskAsync(string taskId, UpdateTaskRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response =
            await _httpClient.PatchAsJsonAsync($"{ApiBase}/tasks/{taskId}", request, ApiJsonOptions.Default,
                cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectTask>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Submits a done-approval action for a task; the action string is not checked here and is sent
    /// as given inside a TaskDoneApprovalRequest.
    /// </summary>
    public async Task<ProjectTask?> SubmitTaskDoneApprovalAsync(string taskId, string action,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/tasks/{taskId}/done-approval",
            new TaskDoneApprovalRequest { Action = action },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // The task parsed from the reply is returned so callers can see its state after the
        // action.
        return await response.Content.ReadFromJsonAsync<ProjectTask>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Creates a task from the request and returns the task parsed from the reply, or null for a
    /// null body.
    /// </summary>
    public async Task<ProjectTask?> CreateTaskAsync(CreateTaskRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response =
            await _httpClient.PostAsJsonAsync($"{ApiBase}/tasks", request, ApiJsonOptions.Default,
                cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ProjectTask>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Lists a task's comments, with an empty list substituted when the body deserializes to null.
    /// </summary>
    public async Task<List<TaskComment>> ListTaskCommentsAsync(string taskId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/tasks/{taskId}/comments", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<TaskComment>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<TaskComment>();
    }

    /// <summary>
    /// Posts a new comment on the task and returns the comment parsed from the server's reply.
    /// </summary>
    public async Task<TaskComment?> AddTaskCommentAsync(string taskId, CreateTaskCommentRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/tasks/{taskId}/comments", request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<TaskComment>(ApiJsonOptions.Default, cancellationToken);
    }
}
