/*
 * Holds a weekly matrix with one row per project. Each row carries one cell per day with that
 * day's due count. Cells keep the order they were given.
 */
using System.Collections.ObjectModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>
/// Haftalık matris tablosunda bir proje satırı: her gün için teslim sayısı.
/// </summary>
public sealed class CalendarMatrixRowViewModel
{
    public CalendarMatrixRowViewModel(string projectId,
                                      string projectName,
                                      IReadOnlyList<CalendarMatrixCellViewModel> cells)
    {
        ProjectId   = projectId;
        ProjectName = projectName;
        // Cells are copied in the caller's order and nothing is sorted here.
        foreach (var c in cells) Cells.Add(c);
    }

    public string ProjectId { get; }
    public string ProjectName { get; }
    public ObservableCollection<CalendarMatrixCellViewModel> Cells { get; } = new();
}

public sealed class CalendarMatrixCellViewModel
{
    public CalendarMatrixCellViewModel(DateTime date, int dueCount)
    {
        Date     = date;
        DueCount = dueCount;
    }

    public DateTime Date { get; }
    public int DueCount { get; }
    public bool HasDue => DueCount > 0;
    /// <summary>
    /// A zero or negative count shows a dot. A count of 3 shows "3", and HasDue is true only above
    /// zero.
    /// </summary>
    public string Label => DueCount <= 0 ? "·" : DueCount.ToString();
}
