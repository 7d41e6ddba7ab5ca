/*
 * Turns stored default kanban columns into editable rows and gives the wizards shared helpers for
 * editing that list. A row is built from an AdminDefaultBoardColumn, with blank style classes
 * replaced by defaults. The static helpers act on the same row collection: they turn labels into
 * column ids, keep a single done column, check for id collisions, validate the whole list, and
 * pick the next sort order.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels;

/// <summary>Varsayılan kanban kolonunun düzenlenebilir satır hali (<see cref="AdminDefaultBoardColumn"/>).</summary>
public sealed partial class BoardColumnTemplateRow : ObservableObject
{
    /// <summary>
    /// Copied from the stored column and left empty for new rows; IsColumnIdTaken compares it
    /// ordinally to skip the row being edited.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    [ObservableProperty]
    private string _columnId = string.Empty;

    [ObservableProperty]
    private string _label = string.Empty;

    [ObservableProperty]
    private string _accent = "bg-slate-500";

    [ObservableProperty]
    private string _headerBg = "bg-slate-50 border-slate-200";

    [ObservableProperty]
    private int _sortOrder;

    [ObservableProperty]
    private bool _isDoneColumn;

    public BoardColumnTemplateRow()
    {
    }

    public BoardColumnTemplateRow(AdminDefaultBoardColumn column)
    {
        Id = column.Id;
        _columnId = column.ColumnId;
        _label = column.Label;
        // Blank or whitespace style values fall back to the same defaults as the field
        // initializers, so a loaded row never has empty classes.
        _accent = string.IsNullOrWhiteSpace(column.Accent) ? "bg-slate-500" : column.Accent;
        _headerBg = string.IsNullOrWhiteSpace(column.HeaderBg) ? "bg-slate-50 border-slate-200" : column.HeaderBg;
        _sortOrder = column.SortOrder;
        _isDoneColumn = column.IsDoneColumn;
    }
}

/// <summary>Kolon şablonu listesine ilişkin saf yardımcılar — departman ve proje sihirbazları aynısını paylaşır.</summary>
public static class BoardColumnTemplate
{
    public static string ToColumnId(string label)
    {
        // Lowercases, turns each non-letter/digit into '_' and trims edge underscores; "  To Do! "
        // becomes "to_do". Unicode letters such as Turkish ones are kept.
        var slug = new string(label.Trim().ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray()).Trim('_');
        // Collapses runs of underscores one pass at a time: "a - b" gives "a___b", then "a__b",
        // then "a_b".
        while (slug.Contains("__", System.StringComparison.Ordinal))
            slug = slug.Replace("__", "_", System.StringComparison.Ordinal);
        // If nothing usable remains (e.g. "!!!"), the id is "col_" plus 8 hex digits of a new
        // Guid, 12 characters in all, and differs on every call.
        return string.IsNullOrWhiteSpace(slug) ? $"col_{System.Guid.NewGuid():N}"[..12] : slug;
    }

    /// <summary>Bitiş kolonu bir anda yalnızca bir tane olabilir; yeni atama önceki işareti temizler.</summary>
    public static void SelectDoneColumn(IEnumerable<BoardColumnTemplateRow> rows, BoardColumnTemplateRow? target)
    {
        // A null target leaves every flag untouched, so this cannot clear the done column.
        if (target is null) return;
        foreach (var row in rows)
            row.IsDoneColumn = ReferenceEquals(row, target);
    }

    /// <summary>
    /// Rows whose Id equals exceptId (null counts as empty) are skipped; column ids match
    /// case-insensitively, so "Done" collides with "done".
    /// </summary>
    public static bool IsColumnIdTaken(IEnumerable<BoardColumnTemplateRow> rows, string columnId, string? exceptId = null)
        => rows.Any(r => !string.Equals(r.Id, exceptId ?? string.Empty, System.StringComparison.Ordinal)
            && string.Equals(r.ColumnId, columnId, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>Null = geçerli.</summary>
    public static string? DescribeProblem(IReadOnlyList<BoardColumnTemplateRow> rows)
    {
        // An empty list is valid, so the done-column rule applies only once columns exist.
        if (rows.Count == 0) return null;
        if (rows.Any(r => string.IsNullOrWhiteSpace(r.Label))) return "Kolon adı boş olamaz.";
        // Checks run in order (blank label, duplicate id, done count), and only the first problem
        // is returned.
        var taken = rows.GroupBy(r => r.ColumnId, System.StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        if (taken is not null) return $"'{taken.Key}' kolon kimliği bu departmanda birden fazla kez kullanılmış.";
        var doneCount = rows.Count(r => r.IsDoneColumn);
        return doneCount switch
        {
            0 => "Bir kolon bitiş kolonu olarak işaretlenmeli.",
            1 => null,
            _ => "Yalnızca bir kolon bitiş kolonu olabilir.",
        };
    }

    /// <summary>
    /// Uses the maximum plus one rather than the count, so gaps stay: orders 0, 2, 5 give 6.
    /// </summary>
    public static int NextSortOrder(IReadOnlyList<BoardColumnTemplateRow> rows)
        => rows.Count == 0 ? 0 : rows.Max(r => r.SortOrder) + 1;
}
