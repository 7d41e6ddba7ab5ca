/*
 * Wraps a board column as one target in a move list, with bindable flags for the current column,
 * for whether a move there is permitted and for the reason shown when it isn't.
 */
using Avalonia;

namespace VelteLin.UI.ViewModels.Pages;

public partial class MoveColumnItemViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public MoveColumnItemViewModel(VelteLin.Core.Models.BoardColumn column)
    {
        Column = column;
    }

    public VelteLin.Core.Models.BoardColumn Column { get; }
    public string ColumnId => Column.ColumnId;
    public string Label => Column.Label;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isActive;

    /// <summary>
    /// Targets start allowed; a caller blocks one by clearing this and filling BlockedReason.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isAllowed = true;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _blockedReason = string.Empty;
}
