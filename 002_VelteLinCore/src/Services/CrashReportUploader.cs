using VelteLin.Core.Api;
using VelteLin.Core.Models;

namespace VelteLin.Core.Services;

/// <summary>
/// Uploads pending crash logs from disk to POST /api/system/client-crash and deletes on success.
/// Flush calls are serialised so overlapping reconnect probes do not race duplicate uploads.
/// </summary>
public static class CrashReportUploader
{
    private static int _flushInFlight;

    public static Task FlushPendingAsync(
        IApiClient apiClient,
        CrashLogService? crashLog = null,
        CancellationToken cancellationToken = default) =>
        FlushPendingAsync(apiClient.SubmitClientCrashAsync, crashLog, cancellationToken);

    public static async Task FlushPendingAsync(
        Func<ClientCrashReport, CancellationToken, Task> submit,
        CrashLogService? crashLog = null,
        CancellationToken cancellationToken = default)
    {
        // Only one flush runs at a time; a call made while another is running returns at once
        // instead of waiting.
        if (Interlocked.CompareExchange(ref _flushInFlight, 1, 0) != 0)
            return;

        try
        {
            var store = crashLog ?? CrashLogService.Default;
            foreach (var report in store.ListPending())
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // Each upload gets its own 15 s limit so one stuck request cannot hold the
                    // flush open.
                    cts.CancelAfter(TimeSpan.FromSeconds(15));
                    await submit(report, cts.Token).ConfigureAwait(false);
                    // The file is deleted only after a successful submit; failures leave it for
                    // the next flush.
                    store.Delete(report.CrashId);
                }
                catch
                {
                    // Keep file; retry on next reconnect probe.
                }
            }
        }
        finally
        {
            // Always released, even on cancellation, so later flushes are not blocked forever.
            Interlocked.Exchange(ref _flushInFlight, 0);
        }
    }
}
