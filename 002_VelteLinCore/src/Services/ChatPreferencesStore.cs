/*
 * Holds mute and favorite flags in memory, per channel and per direct-message partner, behind one
 * lock. Values are copied on the way in and on the way out, so callers never share a stored
 * object. Changed is raised after every write, outside the lock.
 */
using VelteLin.Core.Models;

namespace VelteLin.Core.Services;

public sealed class ChatPreferencesStore
{
    /// <summary>
    /// Keys are compared ordinally, so ids that differ only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, ChatPreference> _channels = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ChatPreference> _dms = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public event Action? Changed;

    /// <summary>
    /// Clears the map and refills it; Changed fires once for the whole batch, not once per entry.
    /// </summary>
    public void ReplaceChannels(IReadOnlyDictionary<string, ChatPreference> prefs)
    {
        lock (_gate)
        {
            _channels.Clear();
            foreach (var (id, pref) in prefs)
                _channels[id] = Clone(pref);
        }

        Changed?.Invoke();
    }

    public void ReplaceDms(IReadOnlyDictionary<string, ChatPreference> prefs)
    {
        lock (_gate)
        {
            _dms.Clear();
            foreach (var (id, pref) in prefs)
                _dms[id] = Clone(pref);
        }

        Changed?.Invoke();
    }

    public void SetChannel(string channelId, ChatPreference pref)
    {
        lock (_gate)
            _channels[channelId] = Clone(pref);

        Changed?.Invoke();
    }

    public void SetDm(string partnerId, ChatPreference pref)
    {
        lock (_gate)
            _dms[partnerId] = Clone(pref);

        Changed?.Invoke();
    }

    public ChatPreference GetChannel(string channelId)
    {
        // An unknown id returns a new default preference rather than null, and nothing is stored
        // for it.
        lock (_gate)
            return _channels.TryGetValue(channelId, out var pref) ? Clone(pref) : new ChatPreference();
    }

    public ChatPreference GetDm(string partnerId)
    {
        lock (_gate)
            return _dms.TryGetValue(partnerId, out var pref) ? Clone(pref) : new ChatPreference();
    }

    public bool IsChannelMuted(string channelId) => GetChannel(channelId).Muted;

    public bool IsDmMuted(string partnerId) => GetDm(partnerId).Muted;

    /// <summary>
    /// Copies only Muted and Favorite; any other member of ChatPreference takes its default value.
    /// </summary>
    private static ChatPreference Clone(ChatPreference pref) => new()
    {
        Muted = pref.Muted,
        Favorite = pref.Favorite
    };
}
