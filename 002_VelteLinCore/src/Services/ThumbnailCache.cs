namespace VelteLin.Core.Services;

/// <summary>
/// In-memory thumbnail bytes by file id, dropping the least recently used entries beyond
/// <see cref="Capacity"/>.
/// </summary>
public sealed class ThumbnailCache
{
    public const int Capacity = 500;
    private readonly Dictionary<string, LinkedListNode<(string Id, byte[] Bytes)>> _entries = new(StringComparer.Ordinal);
    private readonly LinkedList<(string Id, byte[] Bytes)> _order = new();
    private readonly object _gate = new();

    public bool TryGet(string fileId, out byte[]? bytes)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(fileId, out var node))
            {
                _order.Remove(node);
                _order.AddFirst(node);
                bytes = node.Value.Bytes;
                return true;
            }
        }

        bytes = null;
        return false;
    }

    public void Set(string fileId, byte[] bytes)
    {
        lock (_gate)
        {
            if (_entries.Remove(fileId, out var old))
                _order.Remove(old);
            _entries[fileId] = _order.AddFirst((fileId, bytes));
            if (_entries.Count > Capacity)
            {
                _entries.Remove(_order.Last!.Value.Id);
                _order.RemoveLast();
            }
        }
    }
}
