/*
 * Keeps a persisted queue of activity blocks and a sequence counter in one JSON file under the
 * user's application-data folder, with a client instance id in a separate file beside it. Each
 * queue call takes _gate, reads the whole file into a QueueState, changes it and writes it all
 * back, so nothing is held in memory between calls. Uploaders read a batch with PeekBatch, send
 * it, then call AdvanceCursor with the batch id to drop those rows; until then they stay on disk.
 * Size is bounded twice: 5000 rows on enqueue and 5 MiB on write.
 */
using System.Linq;
using System.Text.Json;
using VelteLin.Core.Json;
using VelteLin.Core.Models;

namespace VelteLin.Core.Services;

/// <summary>
/// Durable local queue so desktop activity can still be uploaded after a
/// crash or long offline window. Stored in a single JSON file next to
/// other per-user app data (APPDATA/VelteLin/...).
/// </summary>
public sealed class ActivityPendingQueue
{
    /// <summary>
    /// Enqueue keeps at most this many rows by discarding the oldest.
    /// </summary>
    private const int MaxPendingItems = 5000;
    /// <summary>
    /// 5 MiB, compared against the UTF-8 byte count of the serialized JSON before writing.
    /// </summary>
    private const int MaxFileBytes = 5 * 1024 * 1024;
    private readonly string _path;
    /// <summary>
    /// Guards the read-modify-write cycle on _path; methods ending in Unlocked expect the caller to
    /// hold it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// SpecialFolderOption.Create also creates the application-data folder if it is missing, and
    /// the app subfolder is created here too.
    /// </summary>
    public ActivityPendingQueue()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "VelteLin");
        Directory.CreateDirectory(root);
        _path = Path.Combine(root, "activity-pending-blocks.json");
    }

    /// <summary>
    /// Returns the stored value and persists value + 1, so an absent or empty file yields 0 first,
    /// then 1, 2 and so on; WipeAll keeps this counter.
    /// </summary>
    public int NextSequence()
    {
        lock (_gate)
        {
            var state = ReadStateUnlocked();
            var value = state.Sequence;
            state.Sequence = value + 1;
            WriteStateUnlocked(state);
            return value;
        }
    }

    public void Enqueue(ActivityBlockPayload block)
    {
        lock (_gate)
        {
            var state = ReadStateUnlocked();
            // At the cap the oldest row is dropped first, so with 5000 rows queued the count is
            // still 5000 after the append.
            if (state.Pending.Count >= MaxPendingItems)
            {
                state.Pending.RemoveAt(0);
            }

            state.Pending.Add(block);
            WriteStateUnlocked(state);
        }
    }

    public IReadOnlyList<ActivityBlockPayload> ListPending(int limit = 20)
    {
        lock (_gate)
        {
            var rows = ReadStateUnlocked().Pending;
            // A limit of zero or less returns every row; both branches return a new list rather
            // than the stored one.
            if (limit <= 0 || rows.Count <= limit)
            {
                return rows.ToList();
            }

            return rows.Take(limit).ToList();
        }
    }

    /// <summary>Null when nothing is pending; the rows stay queued until AdvanceCursor.</summary>
    public ActivityBatch? PeekBatch(int size)
    {
        // The rows come from one locked read, but the lock is released before AdvanceCursor. The
        // batch id is the last returned row's ClientBlockId: with size 20 and 50 queued, the batch
        // holds the first 20 rows and takes the 20th row's id.
        var rows = ListPending(size);
        return rows.Count == 0 ? null : new ActivityBatch(rows[^1].ClientBlockId, rows);
    }

    /// <summary>
    /// Drops every row up to and including the batch's last block. A cursor no longer queued (the
    /// cap or a wipe removed it) drops nothing.
    /// </summary>
    public void AdvanceCursor(string batchId)
    {
        lock (_gate)
        {
            var state = ReadStateUnlocked();
            // FindIndex takes the first row whose ClientBlockId equals batchId; an index of 4
            // removes rows 0 through 4. Rows enqueued after PeekBatch are appended after it and
            // survive.
            var index = state.Pending.FindIndex(row => row.ClientBlockId == batchId);
            if (index < 0)
            {
                return;
            }

            state.Pending.RemoveRange(0, index + 1);
            WriteStateUnlocked(state);
        }
    }

    public void RemoveByClientBlockIds(IEnumerable<string> ids)
    {
        // Blank ids are dropped and duplicates collapse; an empty set returns before the file is
        // read or written.
        var set = ids
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);
        if (set.Count == 0)
        {
            return;
        }

        lock (_gate)
        {
            var state = ReadStateUnlocked();
            // The file is rewritten even when no row matched.
            state.Pending = state.Pending
                .Where(row => !set.Contains(row.ClientBlockId))
                .ToList();
            WriteStateUnlocked(state);
        }
    }

    public void WipeAll()
    {
        lock (_gate)
        {
            var state = ReadStateUnlocked();
            // Pending rows are cleared but Sequence is carried over, so later NextSequence values
            // continue past the ones already issued.
            WriteStateUnlocked(new QueueState
            {
                Sequence = state.Sequence,
                Pending = new List<ActivityBlockPayload>()
            });
        }
    }

    /// <summary>
    /// This method does not take _gate and uses its own file. A stored value is returned trimmed. A
    /// missing, blank or unreadable file yields a new GUID in 36-character hyphenated form, and if
    /// saving it fails, the next call creates a different one.
    /// </summary>
    public string EnsureClientInstanceId()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "VelteLin");
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "activity-client-instance-id");
        try
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                if (!string.IsNullOrWhiteSpace(existing))
                {
                    return existing;
                }
            }
        }
        catch
        {
            // ignore and recreate
        }

        var created = Guid.NewGuid().ToString("D");
        try
        {
            File.WriteAllText(path, created);
        }
        catch
        {
            // ignore persistence failures
        }

        return created;
    }

    /// <summary>
    /// Any missing or malformed file reads as an empty state, with Sequence 0 and no
    /// pending rows. A file that exists but cannot be read throws instead.
    /// </summary>
    private QueueState ReadStateUnlocked()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new QueueState();
            }

            var json = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<QueueState>(json, ApiJsonOptions.Default) ?? new QueueState();
        }
        catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
        {
            // A malformed file reads as empty, and the next write replaces it, so its rows are not
            // kept.
            return new QueueState();
        }
    }

    private void WriteStateUnlocked(QueueState state)
    {
        // The passed state is trimmed in place when the output is too large.
        var json = JsonSerializer.Serialize(state, ApiJsonOptions.Default);
        var bytes = System.Text.Encoding.UTF8.GetByteCount(json);
        // Above 5 MiB, only the newest 2500 rows are kept before serializing again; Sequence is
        // unaffected.
        if (bytes > MaxFileBytes)
        {
            state.Pending = state.Pending.TakeLast(2500).ToList();
            json = JsonSerializer.Serialize(state, ApiJsonOptions.Default);
        }
        File.WriteAllText(_path, json);
    }

    /// <summary>
    /// Root JSON shape of the file; property names follow ApiJsonOptions.Default.
    /// </summary>
    private sealed class QueueState
    {
        public int Sequence { get; set; }
        public List<ActivityBlockPayload> Pending { get; set; } = new();
    }
}
