/*
 * An HttpMessageHandler for tests that logs each request's method, absolute URL, first
 * Upload-Offset header and body length. It then returns whatever response the supplied responder
 * builds for that request.
 */
using System.Net;

namespace VelteLin.Tests;

/// <summary>Answers each request from the test's responder and keeps what was sent.</summary>
public sealed class RecordingHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<(HttpMethod Method, string Url, string? Offset, long BodyLength)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Reads the whole content to count its bytes; a request without content is logged with a
        // length of 0.
        var body = request.Content is null ? 0 : (await request.Content.ReadAsByteArrayAsync(cancellationToken)).LongLength;
        request.Headers.TryGetValues("Upload-Offset", out var offsets);
        // The list is locked while adding, so requests sent concurrently through one client are
        // all recorded.
        lock (Requests)
            Requests.Add((request.Method, request.RequestUri!.AbsoluteUri, offsets?.FirstOrDefault(), body));
        return respond(request);
    }

    /// <summary>
    /// Builds a UTF-8 application/json response, with status 200 unless another status is given.
    /// </summary>
    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
}
