using VelteLin.Core.Api;
using VelteLin.Core.Models;

namespace VelteLin.Core.Services;

/// <summary>Upload limits for the pending activity queue.</summary>
public static class ActivityBatchQueue
{
    public const int DefaultBatchSize = 20;
    public const int MaxBackoffMs = 60_000;

    public static Task<ActivityBlocksAck> SubmitActivityBlocksAsync(this IApiClient api, ActivityBatch batch,
        CancellationToken cancellationToken = default) => api.SubmitActivityBlocksAsync(batch.Blocks, cancellationToken);
}

/// <summary>
/// The oldest pending blocks, in queue order. BatchId is the last block's client id, the cursor
/// that <see cref="ActivityPendingQueue.AdvanceCursor"/> moves past once the server accepts them.
/// </summary>
public sealed record ActivityBatch(string BatchId, IReadOnlyList<ActivityBlockPayload> Blocks);
