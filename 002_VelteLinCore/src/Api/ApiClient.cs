/*
 * Wraps the backend's REST API in typed async methods for authentication, profile, activity
 * sessions, users, channels, channel folders, messages, reactions, receipts and stickers. Each
 * method builds a URL under ApiBase, sends the request through the one shared HttpClient, and
 * passes the response to EnsureSuccessOrThrowAsync before reading the body. Request and response
 * bodies both use ApiJsonOptions.Default. The base URLs are rebuilt from IAppSettings on every
 * call, so a changed backend address is used by the next request without a new client. Methods
 * that return lists turn a JSON null body into an empty list; single-object methods do not check
 * for null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using VelteLin.Core.Json;
using VelteLin.Core.Models;
using VelteLin.Core.Services;

namespace VelteLin.Core.Api;

public sealed partial class ApiClient : IApiClient
{
    /// <summary>
    /// Size in bytes: 50 × 1024 × 1024 = 52,428,800 (50 MiB); the L suffix makes the multiplication
    /// 64-bit.
    /// </summary>
    public const long ChunkUploadThresholdBytes = 50L * 1024 * 1024;

    /// <summary>
    /// Size in bytes: 16 × 1024 × 1024 = 16,777,216 (16 MiB), computed as an int.
    /// </summary>
    public const int ChunkSizeBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Every request in this class goes through this instance, so any handlers, timeouts or default
    /// headers configured on it apply to all calls.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Read each time ApiBase or FilesApiBase is evaluated rather than cached, so URLs follow the
    /// current settings.
    /// </summary>
    private readonly IAppSettings _appSettings;
    private readonly LanConnectOverride _lanOverride;

    /// <summary>
    /// Arguments are stored without null checks; a null settings object only fails when the first
    /// URL is built.
    /// </summary>
    public ApiClient(HttpClient httpClient, IAppSettings appSettings, LanConnectOverride lanOverride)
    {
        _httpClient = httpClient;
        _appSettings = appSettings;
        _lanOverride = lanOverride;
    }

    private string ApiBase => _appSettings.BackendBaseUrl.TrimEnd('/') + "/api";

    /// <summary>
    /// Appends an optional department_id filter to a URL; a null, empty or whitespace-only id
    /// returns the URL unchanged.
    /// </summary>
    private static string WithDepartment(string url, string? departmentId)
    {
        if (string.IsNullOrWhiteSpace(departmentId))
            return url;
        // Chooses '&' when the URL already has a query and '?' otherwise, and escapes the id:
        // "…/api/users" with "d 1" gives "…/api/users?department_id=d%201".
        return url + (url.Contains('?') ? '&' : '?') + "department_id=" + Uri.EscapeDataString(departmentId);
    }

    /// <summary>
    /// Base for file endpoints: FilesBaseUrl when it is set, otherwise the same backend base that
    /// ApiBase uses.
    /// </summary>
    private string FilesApiBase
    {
        get
        {
            var f = _appSettings.FilesBaseUrl?.Trim().TrimEnd('/');
            // Covers a null setting (the ?. yields null) and an empty or whitespace-only one (Trim
            // yields ""), falling back to BackendBaseUrl.
            if (string.IsNullOrWhiteSpace(f))
                f = _appSettings.BackendBaseUrl.TrimEnd('/');
            return f + "/api";
        }
    }

    /// <summary>
    /// Posts the credentials as JSON and deserializes the TokenResponse; the body is read only
    /// after EnsureSuccessOrThrowAsync returns.
    /// </summary>
    public async Task<TokenResponse> LoginAsync(LoginRequest request, CancellationToken cancellationToken = default)
    {
        // The using declaration keeps the response alive until the body has been read and disposes
        // it when the method exits, including when an exception is thrown.
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/auth/login", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // The ! operator only silences the nullable warning; a body of JSON null reaches the
        // caller as null.
        return (await response.Content.ReadFromJsonAsync<TokenResponse>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Same request/check/read sequence as LoginAsync, against the registration endpoint.
    /// </summary>
    public async Task<RegisterResponse> RegisterAsync(RegisterRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/auth/register", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<RegisterResponse>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// GET with no body; returns the profile of whoever the shared HttpClient's request identifies.
    /// </summary>
    public async Task<MeResponse> GetMeAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/auth/me", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<MeResponse>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// PATCH with the request serialized as JSON; the server's updated profile is returned as a
    /// MeResponse.
    /// </summary>
    public async Task<MeResponse> UpdateMeAsync(UpdateMeRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync($"{ApiBase}/auth/me", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<MeResponse>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Targets the status sub-resource of the same profile and also returns the whole MeResponse.
    /// </summary>
    public async Task<MeResponse> UpdateStatusAsync(UpdateStatusRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync($"{ApiBase}/auth/me/status", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<MeResponse>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Returns no value: any response body is left unread once the status check passes.
    /// </summary>
    public async Task ChangePasswordAsync(ChangePasswordRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/auth/change-password", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// Wraps the bool in an ActivityTrackingOptOutRequest so callers don't build the DTO
    /// themselves.
    /// </summary>
    public async Task<ActivityTrackingOptOutResponse> SetActivityTrackingOptOutAsync(bool optOut, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync(
            $"{ApiBase}/auth/me/activity-tracking-opt-out",
            new ActivityTrackingOptOutRequest { OptOut = optOut },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<ActivityTrackingOptOutResponse>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// DELETE with no body; the result is only the outcome of the status check.
    /// </summary>
    public async Task DeleteMyActivityDataAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/auth/me/activity-data", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// Posts the crash report as JSON; nothing is read back from the response.
    /// </summary>
    public async Task SubmitClientCrashAsync(ClientCrashReport report, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/client-crashes", report, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// Fetches the tracking configuration from the sessions endpoint and deserializes it as
    /// TrackingConfig.
    /// </summary>
    public async Task<TrackingConfig> GetTrackingConfigAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/sessions/tracking-config", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<TrackingConfig>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Packs platform and the caller-chosen client session id into a SessionStartRequest and
    /// returns the server's SessionStartResponse.
    /// </summary>
    public async Task<SessionStartResponse> StartActivitySessionAsync(string platform, string clientSessionId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"{ApiBase}/sessions/start",
            new SessionStartRequest { Platform = platform, ClientSessionId = clientSessionId },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<SessionStartResponse>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Sends only the session id; success is signalled by the status check alone.
    /// </summary>
    public async Task HeartbeatActivitySessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"{ApiBase}/sessions/heartbeat",
            new SessionIdRequest { SessionId = sessionId },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// The logoutType string is passed through unchanged inside SessionEndRequest.
    /// </summary>
    public async Task EndActivitySessionAsync(string sessionId, string logoutType, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"{ApiBase}/sessions/end",
            new SessionEndRequest { SessionId = sessionId, LogoutType = logoutType },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// Sends a batch of activity blocks and returns the server's acknowledgement.
    /// </summary>
    public async Task<ActivityBlocksAck> SubmitActivityBlocksAsync(IReadOnlyList<ActivityBlockPayload> blocks, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"{ApiBase}/sessions/blocks",
            new ActivityBlocksRequest { Blocks = blocks.ToList() },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<ActivityBlocksAck>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Deserializes a RegistrationEnabledResponse from the auth endpoint.
    /// </summary>
    public async Task<RegistrationEnabledResponse> GetRegistrationEnabledAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/auth/registration-enabled", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<RegistrationEnabledResponse>(ApiJsonOptions.Default, cancellationToken))!;
    }

    public async Task<SiteConfig> GetSiteConfigAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/auth/site-config", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<SiteConfig>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Fetches the DM directory list of users.
    /// </summary>
    public async Task<List<UserSummary>> ListDmDirectoryAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/users/dm-directory", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // The ?? fallback turns a JSON null body into an empty list, so callers can enumerate
        // without a null check.
        return await response.Content.ReadFromJsonAsync<List<UserSummary>>(ApiJsonOptions.Default, cancellationToken) ?? new List<UserSummary>();
    }

    /// <summary>
    /// Lists users, optionally filtered by department through WithDepartment.
    /// </summary>
    public async Task<List<UserSummary>> ListUsersAsync(string? departmentId = null, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(WithDepartment($"{ApiBase}/users", departmentId), cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<UserSummary>>(ApiJsonOptions.Default, cancellationToken) ?? new List<UserSummary>();
    }

    /// <summary>
    /// Same department filtering as ListUsersAsync, applied to the channels endpoint.
    /// </summary>
    public async Task<List<Channel>> ListChannelsAsync(string? departmentId = null, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(WithDepartment($"{ApiBase}/channels", departmentId), cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<Channel>>(ApiJsonOptions.Default, cancellationToken) ?? new List<Channel>();
    }

    public async Task<Channel> CreateChannelAsync(CreateChannelRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/channels", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<Channel>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// channelId is interpolated into the path as given; the PATCH body carries the changes and the
    /// updated Channel is returned.
    /// </summary>
    public async Task<Channel> UpdateChannelAsync(string channelId, UpdateChannelRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync($"{ApiBase}/channels/{channelId}", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<Channel>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Lists folders; a JSON null body becomes an empty list.
    /// </summary>
    public async Task<List<ChannelFolder>> ListChannelFoldersAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/channels/folders", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<ChannelFolder>>(ApiJsonOptions.Default, cancellationToken) ?? new List<ChannelFolder>();
    }

    public async Task<ChannelFolder> CreateChannelFolderAsync(CreateChannelFolderRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"{ApiBase}/channels/folders", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<ChannelFolder>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// The folder id goes in the path; the returned ChannelFolder is the server's updated copy.
    /// </summary>
    public async Task<ChannelFolder> UpdateChannelFolderAsync(string folderId, UpdateChannelFolderRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync($"{ApiBase}/channels/folders/{folderId}", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<ChannelFolder>(ApiJsonOptions.Default, cancellationToken))!;
    }

    public async Task DeleteChannelFolderAsync(string folderId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/channels/folders/{folderId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// Puts folderId in the request body as given, including null, and returns the channel as the
    /// server reports it afterwards.
    /// </summary>
    public async Task<Channel> SetChannelFolderAsync(string channelId, string? folderId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync(
            $"{ApiBase}/channels/{channelId}/folder",
            new SetChannelFolderRequest { FolderId = folderId },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<Channel>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Builds an optional query string for paging and thread filtering, then returns the messages,
    /// or an empty list for a JSON null body.
    /// </summary>
    public async Task<List<Message>> ListMessagesAsync(
        string channelId,
        int? limit = null,
        string? before = null,
        string? parentId = null,
        bool threadRootsOnly = false,
        CancellationToken cancellationToken = default)
    {
        // Parameters are collected first so that "?" is added only when at least one is present,
        // and always in this fixed order.
        var parts = new List<string>();
        // Only null is skipped: 0 or a negative limit is still sent as limit=0 or limit=-5.
        if (limit is { } lim)
            parts.Add($"limit={lim}");
        // A whitespace-only cursor is treated as absent; other values are escaped.
        if (!string.IsNullOrWhiteSpace(before))
            parts.Add("before=" + Uri.EscapeDataString(before));
        if (!string.IsNullOrWhiteSpace(parentId))
            parts.Add("parent_id=" + Uri.EscapeDataString(parentId));
        if (threadRootsOnly)
            parts.Add("thread_roots_only=true");
        var url = $"{ApiBase}/channels/{channelId}/messages";
        // limit 50, before "abc" and threadRootsOnly give
        // "…/messages?limit=50&before=abc&thread_roots_only=true"; with no parameters the bare
        // path is requested.
        if (parts.Count > 0)
            url += "?" + string.Join("&", parts);

        using var response = await _httpClient.GetAsync(url, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<Message>>(ApiJsonOptions.Default, cancellationToken) ?? new List<Message>();
    }
    /// <summary>
    /// PATCHes one message in a channel and returns the edited Message.
    /// </summary>
    public async Task<Message> UpdateChannelMessageAsync(
        string channelId,
        string messageId,
        UpdateMessageRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync(
            $"{ApiBase}/channels/{channelId}/messages/{messageId}",
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<Message>(ApiJsonOptions.Default, cancellationToken))!;
    }

    /// <summary>
    /// Both ids go into the path; success is shown only by the status check.
    /// </summary>
    public async Task DeleteChannelMessageAsync(string channelId, string messageId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync(
            $"{ApiBase}/channels/{channelId}/messages/{messageId}",
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// One endpoint adds or removes the caller's reaction; the server's reaction summaries are
    /// returned, or an empty list for a JSON null body.
    /// </summary>
    public async Task<List<MessageReactionSummary>> ToggleChannelReactionAsync(
        string channelId,
        string messageId,
        string emoji,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"{ApiBase}/channels/{channelId}/messages/{messageId}/reactions",
            new ToggleReactionRequest { Emoji = emoji },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<MessageReactionSummary>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<MessageReactionSummary>();
    }

    /// <summary>
    /// Reads the receipts of one message as a MessageReceipts.
    /// </summary>
    public async Task<MessageReceipts> GetChannelMessageReceiptsAsync(
        string channelId,
        string messageId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(
            $"{ApiBase}/channels/{channelId}/messages/{messageId}/receipts",
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<MessageReceipts>(ApiJsonOptions.Default, cancellationToken)!;
    }

    /// <summary>
    /// Marks the whole channel as read for the requesting user.
    /// </summary>
    public async Task MarkChannelReadAsync(string channelId, CancellationToken cancellationToken = default)
    {
        // Passing null content sends a POST with no request body.
        using var response = await _httpClient.PostAsync($"{ApiBase}/channels/{channelId}/mark-read", null, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// Returns the files folder linked to the channel, as FilesFolderOut.
    /// </summary>
    public async Task<FilesFolderOut> GetChannelFilesFolderAsync(string channelId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/channels/{channelId}/files-folder", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<FilesFolderOut>(ApiJsonOptions.Default, cancellationToken)!;
    }

    /// <summary>
    /// Lists the available stickers; a JSON null body becomes an empty list.
    /// </summary>
    public async Task<List<ChatSticker>> ListStickersAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"{ApiBase}/stickers", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<ChatSticker>>(ApiJsonOptions.Default, cancellationToken) ?? new List<ChatSticker>();
    }
}
