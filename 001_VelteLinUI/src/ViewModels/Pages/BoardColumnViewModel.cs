/*
 * Wraps one board column for display, exposing its task cards as an observable list along with
 * header, accent and empty-state values derived from that list. The constructor re-raises those
 * derived values whenever the list changes. Observable flags hold drop-target highlighting and an
 * inline composer for a new task title.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using System.Collections.ObjectModel;

namespace VelteLin.UI.ViewModels.Pages;

public partial class BoardColumnViewModel : ObservableObject
{
    public BoardColumnViewModel(BoardColumn column)
    {
        Column = column;
        // These count-based properties have no setters, so without this handler their bindings
        // would go stale after cards are added or removed.
        Tasks.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(TaskCount));
            OnPropertyChanged(nameof(HeaderLabel));
            OnPropertyChanged(nameof(ShowEmptyDoneHint));
        };
    }

    public BoardColumn Column { get; }

    public ObservableCollection<TaskCardViewModel> Tasks { get; } = new();

    public string Label => Column.Label;

    public IBrush AccentBrush => SectionColorPalette.ResolveAccent(Column.Accent).Chip;

    public bool IsEmpty => Tasks.Count == 0;

    public int TaskCount => Tasks.Count;

    /// <summary>
    /// A column labelled "Doing" with 3 cards shows "Doing (3)".
    /// </summary>
    public string HeaderLabel => $"{Label} ({TaskCount})";

    /// <summary>
    /// Any one match marks the column as done: the model flag, an id equal to "done" ignoring case,
    /// or a label containing "DONE" anywhere, such as "Done today".
    /// </summary>
    public bool IsDoneColumn =>
        Column.IsDoneColumn ||
        string.Equals(Column.ColumnId, "done", StringComparison.OrdinalIgnoreCase) ||
        Label.Contains("DONE", StringComparison.OrdinalIgnoreCase);

    public bool ShowEmptyDoneHint => IsDoneColumn && IsEmpty;

    [ObservableProperty]
    private bool _isDropTarget;

    /// <summary>
    /// Toggling this also raises Composer.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Composer))]
    private bool _isComposerOpen;

    /// <summary>The composer host; non-null only while it is open.</summary>
    public BoardColumnViewModel? Composer => IsComposerOpen ? this : null;

    [ObservableProperty]
    private string _composerTitle = string.Empty;
}
