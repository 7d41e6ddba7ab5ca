/*
 * Wraps the server's REST endpoints for stickers, channel and DM state, search, folders and files
 * as one part of ApiClient. Each method builds a URL from ApiBase, or from FilesApiBase for
 * uploads, downloads and previews, and sends it through the shared _httpClient. It then passes the
 * reply to EnsureSuccessOrThrowAsync before reading the body with ApiJsonOptions.Default.
 * Collection results fall back to an empty list or map when the body is JSON null. UploadFileAsync
 * sends small files as one multipart POST and hands larger ones to UploadFileChunkedAsync, which
 * creates a session, PATCHes chunks at explicit offsets, completes the session, and deletes it if
 * anything fails.
 */
using System.Net.Http.Headers;
using VelteLin.Core.Json;
using System.Net.Http.Json;
using System.Net.WebSockets;
using VelteLin.Core.Models;

namespace VelteLin.Core.Api;

public sealed partial class ApiClient : IApiClient
{
    /// <summary>
    /// Sends the file at filePath as one multipart part named "file", with the file name taken from
    /// the path and the content type from GuessContentType. It returns the sticker described in the
    /// reply. The file is read while the request is sent, so it must stay readable until the POST
    /// completes.
    /// </summary>
    public async Task<ChatSticker> UploadStickerAsync(string filePath, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(filePath);
        // Disposing the multipart content also disposes the StreamContent added to it, while the
        // file stream is released by its own await using.
        using var content = new MultipartFormDataContent();
        var fileContent = new StreamContent(stream);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(GuessContentType(filePath));
        content.Add(fileContent, "file", Path.GetFileName(filePath));
        using var response = await _httpClient.PostAsync(ApiBase + "/stickers", content, cancellationToken);
        // The status is checked before the body is read, so an error reply never reaches the JSON
        // reader.
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ChatSticker>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// No bytes are sent here, unlike UploadStickerAsync. The sticker is made from a file the
    /// server already holds, named by fileId in a JSON body.
    /// </summary>
    public async Task<ChatSticker> AddStickerFromFileAsync(string fileId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            ApiBase + "/stickers/from-file",
            new StickerFromFileRequest { FileId = fileId },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ChatSticker>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task DeleteStickerAsync(string stickerId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync(ApiBase + "/stickers/" + stickerId, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// A JSON null body yields an empty map rather than null, so callers can enumerate the result
    /// without a null check. The same fallback is used by the other map and list getters below.
    /// </summary>
    public async Task<Dictionary<string, int>> GetChannelUnreadCountsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(ApiBase + "/channels/unread-counts", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Dictionary<string, int>>(ApiJsonOptions.Default, cancellationToken)
               ?? new Dictionary<string, int>();
    }

    public async Task<Dictionary<string, string>> GetProjectChatMapAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(ApiBase + "/channels/project-chat-map", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Dictionary<string, string>>(ApiJsonOptions.Default, cancellationToken)
               ?? new Dictionary<string, string>();
    }

    public async Task<Dictionary<string, ChatPreference>> GetChannelPreferencesAsync(
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(ApiBase + "/channels/preferences", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Dictionary<string, ChatPreference>>(ApiJsonOptions.Default, cancellationToken)
               ?? new Dictionary<string, ChatPreference>();
    }

    /// <summary>
    /// Sends the request object as a PATCH body and returns the preference in the reply.
    /// UpdateDmPreferenceAsync follows the same pattern, with partnerId in the path.
    /// </summary>
    public async Task<ChatPreference> UpdateChannelPreferenceAsync(
        string channelId,
        UpdateChatPreferenceRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync(
            ApiBase + "/channels/preferences/" + channelId,
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ChatPreference>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task<List<string>> GetDmPartnersAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(ApiBase + "/dm/partners", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<string>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<string>();
    }

    /// <summary>
    /// Query parameters are added only when given. A null limit, and a blank or whitespace-only
    /// before or parentId, are left out, and "?" is added only if at least one parameter was kept.
    /// For limit 50 and before "a b" the URL ends in "/messages?limit=50&amp;before=a%20b"; with no
    /// filters it ends in "/messages".
    /// </summary>
    public async Task<List<Message>> ListDmMessagesAsync(
        string recipientId,
        int? limit = null,
        string? before = null,
        string? parentId = null,
        CancellationToken cancellationToken = default)
    {
        var query = new List<string>();
        if (limit != null) query.Add($"limit={limit.Value}");
        if (!string.IsNullOrWhiteSpace(before)) query.Add("before=" + Uri.EscapeDataString(before));
        if (!string.IsNullOrWhiteSpace(parentId)) query.Add("parent_id=" + Uri.EscapeDataString(parentId));
        var url = ApiBase + "/dm/" + recipientId + "/messages";
        if (query.Count > 0) url += "?" + string.Join("&", query);
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<Message>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<Message>();
    }

    /// <summary>
    /// The edit, delete and reaction calls for a DM message all put partnerId and then messageId
    /// into the path.
    /// </summary>
    public async Task<Message> UpdateDmMessageAsync(string partnerId, string messageId,
        UpdateMessageRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync(
            $"{ApiBase}/dm/{partnerId}/messages/{messageId}", request, ApiJsonOptions.Default, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Message>(ApiJsonOptions.Default, cancellationToken);
    }

    public async Task DeleteDmMessageAsync(string partnerId, string messageId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"{ApiBase}/dm/{partnerId}/messages/{messageId}", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    /// <summary>
    /// The emoji goes in a JSON body, and the reply's list of reaction summaries is returned, or an
    /// empty list when the body is null.
    /// </summary>
    public async Task<List<MessageReactionSummary>> ToggleDmReactionAsync(string partnerId, string messageId, string emoji,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"{ApiBase}/dm/{partnerId}/messages/{messageId}/reactions",
            new ToggleReactionRequest { Emoji = emoji },
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<MessageReactionSummary>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<MessageReactionSummary>();
    }

    public async Task MarkDmReadAsync(string partnerId, CancellationToken cancellationToken = default)
    {
        // This is a POST with no body, so only the path and the status carry meaning.
        using var response = await _httpClient.PostAsync(ApiBase + "/dm/" + partnerId +
                                                           "/mark-read", null, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

    public async Task<Dictionary<string, int>> GetDmUnreadCountsAsync(
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(ApiBase + "/dm/unread-counts", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Dictionary<string, int>>(ApiJsonOptions.Default, cancellationToken)
               ?? new Dictionary<string, int>();
    }

    public async Task<Dictionary<string, ChatPreference>> GetDmPreferencesAsync(
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(ApiBase + "/dm/preferences", cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Dictionary<string, ChatPreference>>(ApiJsonOptions.Default, cancellationToken)
               ?? new Dictionary<string, ChatPreference>();
    }

    public async Task<ChatPreference> UpdateDmPreferenceAsync(
        string partnerId,
        UpdateChatPreferenceRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PatchAsJsonAsync(
            ApiBase + "/dm/preferences/" + partnerId,
            request,
            ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ChatPreference>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// q is always sent, so an empty query still yields "q=". The other filters follow only when
    /// non-null or non-blank; for example, query "cat" with limit 10 gives
    /// "/search?q=cat&amp;limit=10". A null body is replaced by a SearchResponse that carries only
    /// the query text in Q.
    /// </summary>
    public async Task<SearchResponse> SearchAsync(
        string query,
        string? types = null,
        int? limit = null,
        string? channelId = null,
        string? dmPartnerId = null,
        CancellationToken cancellationToken = default)
    {
        var parts = new List<string> { "q=" + Uri.EscapeDataString(query) };
        if (!string.IsNullOrWhiteSpace(types)) parts.Add("types=" + Uri.EscapeDataString(types));
        if (limit != null) parts.Add($"limit={limit.Value}");
        if (!string.IsNullOrWhiteSpace(channelId)) parts.Add("channel_id=" + Uri.EscapeDataString(channelId));
        if (!string.IsNullOrWhiteSpace(dmPartnerId))
            parts.Add("dm_partner_id=" + Uri.EscapeDataString(dmPartnerId));
        var url = ApiBase + "/search?" + string.Join("&", parts);
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<SearchResponse>(ApiJsonOptions.Default, cancellationToken)
               ?? new SearchResponse { Q = query };
    }

    /// <summary>
    /// When parentId is non-blank, only parent_id is sent and departmentId is ignored. Otherwise
    /// the base path and departmentId are given to WithDepartment.
    /// </summary>
    public async Task<List<Folder>> ListFoldersAsync(string? parentId = null, string? departmentId = null,
        CancellationToken cancellationToken = default)
    {
        var url = string.IsNullOrWhiteSpace(parentId)
            ? WithDepartment(ApiBase + "/folders", departmentId)
            : ApiBase + "/folders?parent_id=" + Uri.EscapeDataString(parentId);
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<Folder>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<Folder>();
    }

    /// <summary>
    /// cancellationToken comes before departmentId here, so a caller passing only a department must
    /// name that argument. departmentId is tested only for null, so an empty string still appends
    /// "?department_id=" with an empty value.
    /// </summary>
    public async Task<List<Folder>> ListSharedFoldersAsync(
        CancellationToken cancellationToken = default,
        string? departmentId = null)
    {
        var url = ApiBase + "/folders/shared" +
                  (departmentId is null ? "" : "?department_id=" + Uri.EscapeDataString(departmentId));
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<List<Folder>>(ApiJsonOptions.Default, cancellationToken)
               ?? new List<Folder>();
    }

    public async Task<Folder> CreateFolderAsync(CreateFolderRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(ApiBase + "/folders", request, ApiJsonOptions.Default,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<Folder>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// limit and sort=name are always sent, so the URL always has a query string, and limit
    /// defaults to 200. noFolder adds no_folder=true only when it is exactly true, so false and
    /// null act the same. favoritesOnly adds its flag only when true. For folderId "f1" and the
    /// defaults, the URL ends in "/files?limit=200&amp;sort=name&amp;folder_id=f1".
    /// </summary>
    public async Task<List<AppFile>> ListFilesAsync(
        string? folderId = null,
        bool? noFolder = null,
        bool favoritesOnly = false,
        int limit = 200,
        string? search = null,
        string? tagIds = null,
        string? tagMatch = null,
        string? departmentId = null,
        string? scope = null,
        CancellationToken cancellationToken = default)
    {
        var query = new List<string> { $"limit={limit}", "sort=name" };
        if (!string.IsNullOrWhiteSpace(folderId)) query.Add("folder_id=" + Uri.EscapeDataString(folderId));
        if (noFolder == true) query.Add("no_folder=true");
        if (favoritesOnly) query.Add("favorites_only=true");
        if (!string.IsNullOrWhiteSpace(search)) query.Add("search=" + Uri.EscapeDataString(search));
        if (!string.IsNullOrWhiteSpace(tagIds)) query.Add("tag_ids=" + Uri.EscapeDataString(tagIds));
        if (!string.IsNullOrWhiteSpace(tagMatch)) query.Add("tag_match=" + Uri.EscapeDataString(tagMatch));
        if (!string.IsNullOrWhiteSpace(departmentId)) query.Add("department_id=" + Uri.EscapeDataString(departmentId));
        if (!string.IsNullOrWhiteSpace(scope)) query.Add("scope=" + Uri.EscapeDataString(scope));
        var url = ApiBase + "/files?" + string.Join('&', query);
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        var files = await response.Content.ReadFromJsonAsync<List<AppFile>>(ApiJsonOptions.Default, cancellationToken)
                    ?? new List<AppFile>();
        // Each deserialized file is passed through ReferenceIdentity, and the results are
        // collected into a new list, which is what callers receive.
        return files.Select(ReferenceIdentity).ToList();
    }

    /// <summary>
    /// Files whose length is at least ChunkUploadThresholdBytes go to UploadFileChunkedAsync with
    /// every argument passed on. Smaller files go in a single multipart POST. FileInfo.Length
    /// throws for a missing path, before any request is made.
    /// </summary>
    public async Task<AppFile> UploadFileAsync(
        string filePath,
        string? folderId = null,
        IProgress<double>? progress = null,
        string? channelId = null,
        string? dmWithUserId = null,
        CancellationToken cancellationToken = default,
        string? fileName = null)
    {
        var fileInfo = new FileInfo(filePath);
        if (fileInfo.Length >= ChunkUploadThresholdBytes)
        {
            return await UploadFileChunkedAsync(filePath, folderId, progress, channelId, dmWithUserId,
                cancellationToken, fileName);
        }
        await using var stream = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        // Without a progress sink the stream is sent as plain StreamContent. With one, it is
        // wrapped in UploadProgressContent, given the stream length and a starting offset of 0,
        // because the whole file is one piece on this path.
        HttpContent fileContent = progress is null
            ? new StreamContent(stream)
            : new UploadProgressContent(stream, stream.Length, progress, 0L);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(GuessContentType(filePath));
        // When fileName is given, it replaces the name taken from the path.
        content.Add(fileContent, "file", fileName ?? Path.GetFileName(filePath));
        // Each optional form field is added only when its value is non-blank.
        if (!string.IsNullOrWhiteSpace(folderId))
            content.Add(new StringContent(folderId), "folder_id");
        if (!string.IsNullOrWhiteSpace(channelId))
            content.Add(new StringContent(channelId), "channel_id");
        if (!string.IsNullOrWhiteSpace(dmWithUserId))
            content.Add(new StringContent(dmWithUserId), "dm_with_user_id");
        using var response = await _httpClient.PostAsync(FilesApiBase + "/files", content, cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        // 1 is reported only after the status check passes, so a failed upload never reports
        // completion from this method.
        progress?.Report(1);
        return await response.Content.ReadFromJsonAsync<AppFile>(ApiJsonOptions.Default, cancellationToken);
    }

    /// <summary>
    /// Creates an upload session with MimeType left null, then sends the file in pieces of at most
    /// ChunkSizeBytes, each by PATCH with an Upload-Offset header. Afterwards it POSTs to the
    /// session's complete endpoint and returns the file from that reply. Any exception after the
    /// session exists leads to a DELETE of the session, and the exception is then rethrown.
    /// </summary>
    public async Task<AppFile> UploadFileChunkedAsync(
        string filePath,
        string? folderId = null,
        IProgress<double>? progress = null,
        string? channelId = null,
        string? dmWithUserId = null,
        CancellationToken cancellationToken = default,
        string? fileName = null)
    {
        var fileInfo = new FileInfo(filePath);
        var totalBytes = fileInfo.Length;
        var session = await CreateUploadSessionAsync(new CreateUploadSessionRequest
        {
            FileName = fileName ?? Path.GetFileName(filePath),
            TotalBytes = totalBytes,
            MimeType = null,
            FolderId = folderId,
            ChannelId = channelId,
            DmWithUserId = dmWithUserId
        }, cancellationToken);

        var uploadId = session.UploadId;
        // offset advances only after a successful PATCH, or is replaced by the value fetched after
        // a conflict.
        long offset = 0;
        try
        {
            await using var fileStream = File.OpenRead(filePath);
            var buffer = new byte[ChunkSizeBytes];
            while (offset < totalBytes)
            {
                // Seeking on every pass lets a conflict move the position. After offset is
                // replaced, the next read starts at the new offset rather than where the previous
                // read ended.
                fileStream.Position = offset;
                // Each read is capped by the bytes left. With a 4-byte chunk size and a 10-byte
                // file, the chunks are 4, 4 and 2 bytes at offsets 0, 4 and 8.
                var count = (int)Math.Min(ChunkSizeBytes, totalBytes - offset);
                var read = await fileStream.ReadAsync(buffer.AsMemory(0, count), cancellationToken);
                // If the file yields fewer bytes than its recorded length, the loop stops, and the
                // session is completed with what was sent so far.
                if (read <= 0) break;
                // One buffer is reused for every chunk, and each pass's content is disposed at the
                // end of that pass, before the buffer is refilled. With a progress sink, the chunk
                // is wrapped together with totalBytes and the current offset.
                HttpContent chunkContent = progress is null
                    ? new ByteArrayContent(buffer, 0, read)
                    : new UploadProgressContent(new MemoryStream(buffer, 0, read, false), totalBytes, progress, offset);
                using (chunkContent)
                {
                    chunkContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    using var request = new HttpRequestMessage(HttpMethod.Patch,
                        FilesApiBase + "/files/uploads/" + uploadId) { Content = chunkContent };
                    request.Headers.TryAddWithoutValidation("Upload-Offset", offset.ToString());
                    using var patchResponse = await _httpClient.SendAsync(request, cancellationToken);
                    // On 409 Conflict, offset is replaced by the value HeadUploadOffsetAsync
                    // returns for this upload. Progress is reported from that value, and the loop
                    // continues without throwing or advancing by the bytes just read.
                    if (patchResponse.StatusCode == System.Net.HttpStatusCode.Conflict)
                    {
                        offset = await HeadUploadOffsetAsync(uploadId, cancellationToken);
                        // Progress is a fraction of the whole file; 4 of 10 bytes reports 0.4.
                        progress?.Report(totalBytes > 0 ? (double)offset / totalBytes : 0);
                        continue;
                    }
                    await EnsureSuccessOrThrowAsync(patchResponse, cancellationToken);
                    // offset grows by the bytes actually read, not by count. In the 10-byte
                    // example, 8 + 2 reaches 10 and ends the loop.
                    offset += read;
                    progress?.Report(totalBytes > 0 ? (double)offset / totalBytes : 0);
                }
            }

            // Completion is posted once the loop ends, whether it reached totalBytes or stopped on
            // a short read.
            using var completeResponse = await _httpClient.PostAsync(
                FilesApiBase + "/files/uploads/" + uploadId + "/complete", null, cancellationToken);
            await EnsureSuccessOrThrowAsync(completeResponse, cancellationToken);
            progress?.Report(1);
            return await completeResponse.Content.ReadFromJsonAsync<AppFile>(ApiJsonOptions.Default, cancellationToken);
        }
        catch
        {
            // Every exception lands here, including cancellation and failed status checks, and the
            // server is asked to delete the session. The DELETE reply is not checked, and any
            // exception it raises is swallowed, so the original exception is the one rethrown.
            try
            {
                await _httpClient.DeleteAsync(FilesApiBase + "/files/uploads/" + uploadId, cancellationToken);
            }
            catch
            {
                // Best effort cleanup of multipart sessions.
            }

            // A bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
    }

    /// <summary>
    /// The whole body is buffered into one array, so memory use grows with the file's size. The
    /// path comes from FileContentPath, under FilesApiBase.
    /// </summary>
    public async Task<byte[]> DownloadFileAsync(string fileId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(FilesApiBase + "/" + FileContentPath(fileId), cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    public async Task<byte[]?> GetThumbnailAsync(string fileId, CancellationToken cancellationToken = default)
    {
        // An id beginning with "reference:" (ordinal, so case-sensitive) returns null with no
        // request. A 404 also returns null, so null means no thumbnail, while other failures still
        // go through the status check.
        if (fileId.StartsWith("reference:", StringComparison.Ordinal)) return null;
        using var response = await _httpClient.GetAsync(FilesApiBase + "/files/" + fileId + "/thumbnail",
            cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    /// <summary>
    /// The same "reference:" shortcut applies as for thumbnails. Both 202 Accepted and 404 return
    /// null, so the result alone does not tell a preview that isn't ready from one that doesn't
    /// exist. A non-blank variant is escaped into the query.
    /// </summary>
    public async Task<byte[]?> GetPreviewAsync(string fileId, CancellationToken cancellationToken = default, string? variant = null)
    {
        if (fileId.StartsWith("reference:", StringComparison.Ordinal)) return null;
        var url = string.IsNullOrWhiteSpace(variant)
            ? FilesApiBase + "/files/" + fileId + "/preview"
            : $"{FilesApiBase}/files/{fileId}/preview?variant={Uri.EscapeDataString(variant)}";
        using var response = await _httpClient.GetAsync(url, cancellationToken);
        if (response.StatusCode is System.Net.HttpStatusCode.Accepted or System.Net.HttpStatusCode.NotFound) return null;
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    public async Task AddFileFavoriteAsync(string fileId, CancellationToken cancellationToken = default)
    {
        // This is a POST with no body, and success is signalled only by returning without an
        // exception.
        using var response = await _httpClient.PostAsync(ApiBase + "/files/" + fileId + "/favorite", null,
            cancellationToken);
        await EnsureSuccessOrThrowAsync(response, cancellationToken);
    }

}
