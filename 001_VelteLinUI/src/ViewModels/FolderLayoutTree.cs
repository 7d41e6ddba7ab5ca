/*
 * Turns a folder template node tree into display rows that carry depth, a parent link, first/last
 * sibling flags and expanded state, and offers helpers to flatten the rows, read back collapsed
 * ids and judge drag-and-drop moves. Build takes collapsed ids and CollapsedIds produces them
 * again, so expansion state survives a rebuild. The drop checks walk Parent links, so they depend
 * on rows made by Build.
 */
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels;

public static class FolderLayoutTree
{
    public static IReadOnlyList<FolderLayoutRow> Build(
        IEnumerable<AdminDefaultFolderTemplateNode> nodes,
        IReadOnlyCollection<string>? collapsedIds = null)
    {
        // Ids are compared ordinally, so case matters; a null set leaves every row expanded.
        var collapsed = collapsedIds == null
            ? new HashSet<string>(StringComparer.Ordinal)
            : collapsedIds.ToHashSet(StringComparer.Ordinal);
        var rows = new List<FolderLayoutRow>();
        BuildLevel(nodes, null, rows, 0, collapsed);
        return rows;
    }

    private static void BuildLevel(
        IEnumerable<AdminDefaultFolderTemplateNode> nodes,
        FolderLayoutRow? parent,
        IList<FolderLayoutRow> into,
        int depth,
        HashSet<string> collapsed)
    {
        // The first/last flags follow this sorted order, e.g. three siblings give first on the
        // first row and last on the third.
        var siblings = nodes.OrderBy(n => n.SortOrder).ToList();
        for (var i = 0; i < siblings.Count; i++)
        {
            var row = new FolderLayoutRow(siblings[i], depth, parent)
            {
                IsFirstSibling = i == 0,
                IsLastSibling = i == siblings.Count - 1,
                IsExpanded = !collapsed.Contains(siblings[i].Id),
            };
            // Children are filled into the row's own list before the row joins its parent's list.
            BuildLevel(siblings[i].Children, row, row.Children, depth + 1, collapsed);
            into.Add(row);
        }
    }

    /// <summary>
    /// Depth-first pre-order: each row comes before its descendants and after the rows that precede
    /// it.
    /// </summary>
    public static IEnumerable<FolderLayoutRow> Flatten(IEnumerable<FolderLayoutRow> rows)
    {
        foreach (var row in rows)
        {
            yield return row;
            foreach (var child in Flatten(row.Children))
                yield return child;
        }
    }

    public static IReadOnlyCollection<string> CollapsedIds(IEnumerable<FolderLayoutRow> rows)
        => Flatten(rows).Where(r => !r.IsExpanded).Select(r => r.Id).ToList();

    /// <summary>
    /// Starts at the candidate's parent, so a row is never its own descendant; rows are matched by
    /// reference, not by Id.
    /// </summary>
    public static bool IsDescendantOf(FolderLayoutRow candidate, FolderLayoutRow ancestor)
    {
        for (var current = candidate.Parent; current != null; current = current.Parent)
        {
            if (ReferenceEquals(current, ancestor))
                return true;
        }
        return false;
    }

    public static bool CanDrag(FolderLayoutRow row) => true;

    /// <summary>
    /// Refuses a drop onto the dragged row itself or onto one of its descendants, which would
    /// create a cycle.
    /// </summary>
    public static bool CanDrop(FolderLayoutRow dragged, FolderLayoutRow target)
        => CanDrag(dragged) && !ReferenceEquals(dragged, target) && !IsDescendantOf(target, dragged);

    /// <summary>
    /// A row whose parent is already null is at the root, so dropping it there is refused.
    /// </summary>
    public static bool CanDropAtRoot(FolderLayoutRow dragged) => CanDrag(dragged) && dragged.Parent != null;
}
