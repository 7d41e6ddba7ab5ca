/*
 * Holds one timeline section's identity, its task rows and its collapse state, and derives the
 * header label, chevron and header brush from them. The brush is resolved in the constructor and
 * again by RefreshThemeColors, which also passes the section's colour key down to every row.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>One board section on the timeline, with a row for each of its tasks.</summary>
public sealed partial class TimelineSectionGroupViewModel : ObservableObject
{
    public TimelineSectionGroupViewModel(string sectionId, string sectionName, string? colorKey, bool isUnsectioned)
    {
        SectionId = sectionId;
        SectionName = sectionName;
        ColorKey = colorKey;
        IsUnsectioned = isUnsectioned;
        // HeaderLabel is computed on read and raises nothing itself, so without this hook its task
        // count would go stale as rows are added or removed.
        Tasks.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HeaderLabel));
        RefreshHeaderBrush();
    }

    public string SectionId { get; }
    public string SectionName { get; }
    public string? ColorKey { get; }
    public bool IsUnsectioned { get; }
    public ObservableCollection<TimelineTaskRowViewModel> Tasks { get; } = new();
    public string HeaderLabel => $"{SectionName} ({Tasks.Count})";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTasks), nameof(ChevronKind))]
    private bool _isCollapsed;

    [ObservableProperty]
    private IBrush _headerBrush = Brushes.Transparent;

    /// <summary>
    /// Collapsing raises ShowTasks and ChevronKind through the attribute above, so the row list and
    /// the chevron switch together.
    /// </summary>
    public bool ShowTasks => !IsCollapsed;

    public MaterialIconKind ChevronKind => IsCollapsed ? MaterialIconKind.ChevronRight : MaterialIconKind.ChevronDown;

    /// <summary>Re-resolves the section's colours after a theme switch.</summary>
    public void RefreshThemeColors()
    {
        RefreshHeaderBrush();
        foreach (var task in Tasks)
            task.RefreshThemeColors(ColorKey ?? "slate");
    }

    /// <summary>
    /// A null colour key falls back to "slate", the same key given to the rows.
    /// </summary>
    private void RefreshHeaderBrush() => HeaderBrush = SectionColorPalette.Resolve(ColorKey ?? "slate").Chip;
}
