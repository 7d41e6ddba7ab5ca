namespace VelteLin.Core.Services;

/// <summary>
/// Unread message counts per channel and per DM partner, as the server reported them plus what
/// arrived live since. Changed is raised after every change, outside the lock.
/// </summary>
public sealed class UnreadStore
{
    private readonly Dictionary<string, int> _channels = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _dms = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public event Action? Changed;

    public int TotalUnread
    {
        get
        {
            lock (_gate)
                return _channels.Values.Sum() + _dms.Values.Sum();
        }
    }

    public int GetChannel(string channelId) => Get(_channels, channelId);
    public int GetDm(string userId) => Get(_dms, userId);
    public void ClearChannel(string channelId) => Update(() => _channels.Remove(channelId));
    public void ClearDm(string userId) => Update(() => _dms.Remove(userId));
    public void IncrementChannel(string channelId) => Update(() => _channels[channelId] = _channels.GetValueOrDefault(channelId) + 1);
    public void IncrementDm(string userId) => Update(() => _dms[userId] = _dms.GetValueOrDefault(userId) + 1);
    public void ReplaceChannels(IReadOnlyDictionary<string, int> counts) => Update(() => Replace(_channels, counts));
    public void ReplaceDms(IReadOnlyDictionary<string, int> counts) => Update(() => Replace(_dms, counts));

    private int Get(Dictionary<string, int> counts, string id)
    {
        lock (_gate)
            return counts.GetValueOrDefault(id);
    }

    private static void Replace(Dictionary<string, int> target, IReadOnlyDictionary<string, int> counts)
    {
        target.Clear();
        foreach (var (id, count) in counts)
        {
            if (count > 0)
                target[id] = count;
        }
    }

    private void Update(Action change)
    {
        lock (_gate)
            change();
        Changed?.Invoke();
    }
}
