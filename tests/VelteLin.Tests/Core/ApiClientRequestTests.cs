/*
 * Tests how ApiClient builds requests, maps failed responses to errors and uploads large files in
 * chunks. A RecordingHandler answers each request from a delegate and keeps every request it saw,
 * so each test checks the exact URLs, methods, offset headers and body sizes that were sent. In
 * the chunk tests the delegate scripts replies by method, path and offset to drive the resume and
 * cleanup paths.
 */
using System.Net;
using VelteLin.Core.Api;
using VelteLin.Core.Services;

namespace VelteLin.Tests.Core;

public sealed class ApiClientRequestTests
{
    /// <summary>
    /// Gives each test its own client over the recording handler; the backend base keeps its
    /// trailing slash, and the expected URLs show that joining it with "/api/..." does not double
    /// the slash.
    /// </summary>
    private static (ApiClient Api, RecordingHandler Handler) Create(
        Func<HttpRequestMessage, HttpResponseMessage> respond, string filesBaseUrl = "")
    {
        var handler = new RecordingHandler(respond);
        var settings = new TestSettings { BackendBaseUrl = "http://api.test/", FilesBaseUrl = filesBaseUrl };
        return (new ApiClient(new HttpClient(handler), settings, new LanConnectOverride()), handler);
    }

    [Fact]
    public async Task Department_query_is_added_only_for_a_real_id_and_escaped()
    {
        var (api, handler) = Create(_ => RecordingHandler.Json("[]"));

        // "a b" must become department_id=a%20b, while a whitespace-only id and an omitted id add
        // no query; the three recorded URLs are compared in call order.
        await api.ListUsersAsync("a b");
        await api.ListUsersAsync("  ");
        await api.ListUsersAsync();

        Assert.Equal(
            ["http://api.test/api/users?department_id=a%20b", "http://api.test/api/users", "http://api.test/api/users"],
            handler.Requests.Select(r => r.Url));
    }

    [Theory]
    [InlineData("", "http://api.test/api/files/f1/thumbnail")]
    [InlineData(" https://files.test/ ", "https://files.test/api/files/f1/thumbnail")]
    public async Task File_calls_use_the_files_host_or_fall_back_to_the_backend(string filesBase, string expected)
    {
        // The one-byte body lets the thumbnail download succeed. The first case has no files host
        // and falls back to the backend; the second shows that the files host is trimmed of spaces
        // and of its trailing slash.
        var (api, handler) = Create(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([1]) }, filesBase);

        await api.GetThumbnailAsync("f1");

        Assert.Equal(expected, handler.Requests.Single().Url);
    }

    [Fact]
    public async Task A_failed_status_throws_with_the_server_detail_or_the_status()
    {
        // Only /me answers 422 with a detail array of msg objects; every other path gets a bare
        // 403 with no body.
        var (api, _) = Create(r => r.RequestUri!.AbsolutePath.EndsWith("/me")
            ? RecordingHandler.Json("""{"detail":[{"msg":"a"},{"msg":"b"}]}""", HttpStatusCode.UnprocessableEntity)
            : new HttpResponseMessage(HttpStatusCode.Forbidden));

        var withDetail = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetMeAsync());
        var withoutDetail = await Assert.ThrowsAsync<HttpRequestException>(() => api.ListUsersAsync());

        // Detail messages are joined with "; " in their order, a bodiless failure falls back to
        // the status number, and both exceptions carry the response status.
        Assert.Equal(("a; b", HttpStatusCode.UnprocessableEntity), (withDetail.Message, withDetail.StatusCode));
        Assert.Equal(("Request failed with status 403", HttpStatusCode.Forbidden), (withoutDetail.Message, withoutDetail.StatusCode));
    }

    [Fact]
    public async Task A_large_file_goes_up_in_16_MiB_chunks_and_resumes_from_the_server_offset_after_a_conflict()
    {
        // A file of exactly the threshold size already takes the chunked path, and the offsets
        // below show its size is 50 MiB: three 16 MiB chunks plus a 2 MiB tail.
        const long size = ApiClient.ChunkUploadThresholdBytes;
        var path = Path.GetTempFileName();
        using (var file = File.OpenWrite(path)) file.SetLength(size);
        // Lets the 409 fire only once, so the retried chunk at the same offset goes through.
        var conflictSent = false;
        var (api, handler) = Create(r =>
        {
            // The method is checked first, so the header is read only on PATCH requests; the chunk
            // at 32 MiB is refused once.
            if (r.Method == HttpMethod.Patch && r.Headers.GetValues("Upload-Offset").Single() == "33554432" && !conflictSent)
            {
                conflictSent = true;
                return new HttpResponseMessage(HttpStatusCode.Conflict);
            }
            // Every offset probe reports 16 MiB, meaning only the first chunk was stored, so the
            // client must resend from there.
            if (r.Method == HttpMethod.Head)
            {
                var head = new HttpResponseMessage(HttpStatusCode.OK);
                head.Headers.Add("Upload-Offset", "16777216");
                return head;
            }
            return r.Method == HttpMethod.Post && r.RequestUri!.AbsolutePath == "/api/files/uploads"
                ? RecordingHandler.Json("""{"upload_id":"u1"}""")
                : RecordingHandler.Json("""{"id":"f1","name":"big.bin"}""");
        });
        var progress = new List<double>();

        try
        {
            var uploaded = await api.UploadFileAsync(path, "folder", new SyncProgress(progress.Add), fileName: "big.bin");
            Assert.Equal("f1", uploaded.Id);
        }
        finally { File.Delete(path); }

        var patches = handler.Requests.Where(r => r.Method == HttpMethod.Patch).ToList();
        // Trace: 0, 16 MiB and 32 MiB (refused), then HEAD answers 16 MiB, so 16 MiB, 32 MiB and
        // 48 MiB are sent; two chunks go out twice.
        Assert.Equal(["0", "16777216", "33554432", "16777216", "33554432", "50331648"], patches.Select(p => p.Offset));
        // 50 MiB minus 48 MiB leaves 2 MiB, so the last chunk is sent short and not padded.
        Assert.Equal(2 * 1024 * 1024, patches[^1].BodyLength);
        Assert.EndsWith("/api/files/uploads/u1/complete", handler.Requests[^1].Url);
        Assert.Equal(1, progress[^1]);
    }

    [Fact]
    public async Task A_failed_chunk_deletes_the_upload_session_and_rethrows()
    {
        var path = Path.GetTempFileName();
        using (var file = File.OpenWrite(path)) file.SetLength(ApiClient.ChunkUploadThresholdBytes);
        var (api, handler) = Create(r => r.Method == HttpMethod.Patch
            ? new HttpResponseMessage(HttpStatusCode.InternalServerError)
            : RecordingHandler.Json("""{"upload_id":"u2"}"""));

        try
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => api.UploadFileAsync(path));
        }
        finally { File.Delete(path); }

        // After the failed chunk, and before the exception reaches the caller, the client sends a
        // DELETE for the upload session.
        Assert.Equal((HttpMethod.Delete, "http://api.test/api/files/uploads/u2"), (handler.Requests[^1].Method, handler.Requests[^1].Url));
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts reports through the captured synchronization context,
    /// this calls the action on the reporting thread, so every value is in the list before the
    /// assertions run.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
