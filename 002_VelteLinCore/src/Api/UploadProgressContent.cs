/*
 * HttpContent that streams a seekable source from the position it had at construction to its end,
 * reporting upload progress as a 0–1 fraction. Progress adds the bytes counted before this body
 * (offset) to the bytes sent now and divides by totalBytes, so one piece of a larger upload can
 * report progress for the whole file. A report is always sent at the start and at the end. Between
 * them, a report goes out only after a 0.1% change or once 100 ms have passed. The content owns
 * the source and disposes it.
 */
using System.Diagnostics;
using System.Net;

namespace VelteLin.Core.Api;

internal sealed class UploadProgressContent : HttpContent
{
    private readonly Stream _source;
    private readonly IProgress<double> _progress;
    private readonly long _totalBytes, _offset, _start, _length;
    private double _lastProgress;
    private long _lastReportTimestamp;

    public UploadProgressContent(Stream source, long totalBytes, IProgress<double> progress, long offset = 0)
    {
        _source = source;
        _progress = progress;
        _totalBytes = totalBytes;
        _offset = offset;
        // The length is fixed here, e.g. position 100 and Length 1000 give 900 bytes, and it is
        // also given to TryComputeLength.
        _start = source.Position;
        _length = source.Length - _start;
    }

    protected override bool TryComputeLength(out long length)
    {
        length = _length;
        return true;
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        => SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override async Task SerializeToStreamAsync(
        Stream stream,
        TransportContext? context,
        CancellationToken cancellationToken)
    {
        _source.Position = _start;
        var buffer = new byte[64 * 1024];
        var sent = 0L;
        cancellationToken.ThrowIfCancellationRequested();
        Report(sent, force: true);
        while (sent < _length)
        {
            var count = await _source.ReadAsync(
                buffer.AsMemory(0, (int)Math.Min(buffer.Length, _length - sent)),
                cancellationToken);
            // A zero read before _length bytes are sent means the source shrank, so sending stops
            // instead of producing a short body.
            if (count == 0)
                throw new EndOfStreamException("Upload source changed while sending.");
            await stream.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
            sent += count;
            Report(sent, force: sent == _length);
        }
    }

    private void Report(long sent, bool force)
    {
        // E.g. offset 4 MB, sent 1 MB and total 10 MB give 0.5; a total of zero reports 1.
        var progress = _totalBytes > 0
            ? Math.Clamp((double)(_offset + sent) / _totalBytes, 0, 1)
            : 1;
        // HTTP bodies flush in many writes. Report changes that can update
        // native UI, not every 64 KiB socket write.
        if (!force &&
            progress - _lastProgress < 0.001 &&
            Stopwatch.GetElapsedTime(_lastReportTimestamp) < TimeSpan.FromMilliseconds(100))
            return;
        _lastProgress = progress;
        _lastReportTimestamp = Stopwatch.GetTimestamp();
        _progress.Report(progress);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _source.Dispose();
        base.Dispose(disposing);
    }
}
