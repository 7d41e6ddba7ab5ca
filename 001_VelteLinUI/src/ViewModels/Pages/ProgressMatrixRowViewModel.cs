using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>
/// İlerleme matrix tablosundaki bir satır (tek proje). Project metadatasını
/// (başlangıç/bitiş, baş harf rozeti) ve her bölüm sütunu için status
/// cell'lerini içinde taşır.
/// </summary>
public class ProgressMatrixRowViewModel : ObservableObject
{
    public ProductionDetailViewModel? Detail { get; init; }

    /// <summary>
    /// Satırın kaynak verisinden türetilmiş imza.
    /// </summary>
    public string SourceSignature { get; init; } = string.Empty;

    /// <summary>
    /// The cells list is copied into a new collection, so changes to the caller's list afterwards
    /// do not reach Cells.
    /// </summary>
    public ProgressMatrixRowViewModel(Project project,
                                      IReadOnlyList<ProgressCellViewModel> cells,
                                      bool canOpenSettings)
    {
        ProjectId      = project.Id;
        ProjectName    = project.Name;
        CanOpenSettings = canOpenSettings;

        StartLabel     = FormatDatePart(project.StartDate);
        EndLabel       = FormatDatePart(project.EndDate);
        // With a missing end date this reads, e.g., "2024-03-01 → Yok".
        DateRangeLabel = $"{StartLabel} → {EndLabel}";
        // HasDates is false only when both dates are missing or blank; one known date is enough to
        // show the range.
        HasDates       = StartLabel != "Yok" || EndLabel != "Yok";

        Cells = new ObservableCollection<ProgressCellViewModel>(cells);
    }

    public string ProjectId { get; }
    public string ProjectName { get; }
    public bool CanOpenSettings { get; }

    public string StartLabel { get; }
    public string EndLabel { get; }
    public string DateRangeLabel { get; }
    public bool HasDates { get; }

    /// <summary>
    /// Proje adının büyük harfe çevrilmiş ilk grafemi.
    /// </summary>
    public string Initial
    {
        get
        {
            // A null, empty or whitespace-only name shows "?" instead of throwing in
            // GetNextTextElement.
            if (string.IsNullOrWhiteSpace(ProjectName)) return "?";
            // Takes a whole text element, not a char, so a surrogate pair or a letter plus
            // combining mark stays intact before upper-casing.
            return System.Globalization.StringInfo.GetNextTextElement(ProjectName).ToUpperInvariant();
        }
    }

    public ObservableCollection<ProgressCellViewModel> Cells { get; }

    /// <summary>
    /// Keeps only the part before 'T', e.g. "2024-03-01T09:00:00Z" gives "2024-03-01"; a value that
    /// starts with 'T' gives an empty part and so "Yok".
    /// </summary>
    private static string FormatDatePart(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return "Yok";
        var datePart = iso.Split('T')[0];
        return string.IsNullOrWhiteSpace(datePart) ? "Yok" : datePart;
    }
}

/// <summary>
/// Tek bir hücre — header hangi sütuna ait, status hangi etiket, hücrenin
/// arka planı (column band ya da pill).
/// </summary>
public sealed class ProgressCellViewModel
{
    public ProgressCellViewModel(string sectionKey,
                                 ProgressStatusInfo status,
                                 IBrush columnBrush)
    {
        SectionKey  = sectionKey;
        Label       = status.Label;
        StatusKey   = status.Key;
        PillBrush   = new SolidColorBrush(status.Background, 1);
        TextBrush   = new SolidColorBrush(status.Foreground, 1);
        ColumnBrush = columnBrush;
    }

    /// <summary>
    /// Var olan bir hücrenin status bilgisini yüzde/görev sayısı bilgisiyle
    /// birlikte taşıyan variant.
    /// </summary>
    public ProgressCellViewModel(string sectionKey,
                                 ProgressCellViewModel status,
                                 IBrush columnBrush,
                                 string progressLabel,
                                 string taskCountLabel = "")
    {
        SectionKey     = sectionKey;
        Label          = status.Label;
        StatusKey      = status.StatusKey;
        PillBrush      = status.PillBrush;
        TextBrush      = status.TextBrush;
        ColumnBrush    = columnBrush;
        ProgressLabel  = progressLabel;
        TaskCountLabel = taskCountLabel;
    }

    public string SectionKey { get; }
    public string Label { get; }
    public string StatusKey { get; }
    public IBrush PillBrush { get; }
    public IBrush TextBrush { get; }
    public IBrush ColumnBrush { get; }
    /// <summary>"75%" formatlı yüzde bilgisi.</summary>
    public string ProgressLabel { get; } = "—";
    /// <summary>"6/8" formatlı görev sayısı bilgisi.</summary>
    public string TaskCountLabel { get; } = "—";
    /// <summary>
    /// Both completed keys map to the same check icon; any key not listed here, including
    /// "not_required", falls back to the unchecked icon.
    /// </summary>
    public bool IsCompleted => StatusKey is "completed_pending" or "completed_approved";
    public bool IsInProgress => StatusKey == "in_progress";
    public bool IsNotStarted => StatusKey == "not_started";
    public Material.Icons.MaterialIconKind StatusIcon =>
        IsCompleted ? Material.Icons.MaterialIconKind.CheckCircle
                    : IsInProgress ? Material.Icons.MaterialIconKind.Autorenew
                                   : Material.Icons.MaterialIconKind.RadioButtonUnchecked;
}
