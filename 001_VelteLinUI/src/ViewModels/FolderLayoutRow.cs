/*
 * Wraps one folder template node as an observable tree row. The constructor copies identity, sort
 * order, role and stage code from the node, while the name and the UI flags for selection,
 * expansion, drop target, renaming and adding a child stay observable. Indentation and move
 * availability are derived from depth and the sibling flags set at creation.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels;

public sealed partial class FolderLayoutRow : ObservableObject
{
    public string Id { get; }
    public int Depth { get; }
    public int SortOrder { get; }
    public string? SystemRole { get; }
    public string? NamingStageCode { get; }
    public FolderLayoutRow? Parent { get; }
    public ObservableCollection<FolderLayoutRow> Children { get; } = new();

    [ObservableProperty] private string _name;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isExpanded = true;
    [ObservableProperty] private bool _isDropTarget;
    [ObservableProperty] private bool _isRenaming;
    [ObservableProperty] private string _renameText = string.Empty;

    [ObservableProperty]
    private bool _isAddingChild;

    [ObservableProperty]
    private string _newChildName = string.Empty;

    public FolderLayoutRow(AdminDefaultFolderTemplateNode node, int depth, FolderLayoutRow? parent)
    {
        Id = node.Id;
        Depth = depth;
        Parent = parent;
        SortOrder = node.SortOrder;
        SystemRole = node.SystemRole;
        NamingStageCode = node.NamingStageCode;
        // Sets the backing field directly, so no change notification is raised during
        // construction.
        _name = node.Name;
    }

    public bool HasChildren => Children.Count > 0;
    /// <summary>
    /// Counts every row below this one recursively: two children, one of which has three, gives 2 +
    /// 3 = 5.
    /// </summary>
    public int DescendantCount => Children.Count + Children.Sum(c => c.DescendantCount);
    public bool IsFirstSibling { get; init; }
    public bool IsLastSibling { get; init; }
    public bool IsSystemNode => !string.IsNullOrWhiteSpace(SystemRole);
    public bool CanEdit => true;
    /// <summary>
    /// CanEdit is always true, so this depends only on sibling position.
    /// </summary>
    public bool CanMoveUp => CanEdit && !IsFirstSibling;
    public bool CanMoveDown => CanEdit && !IsLastSibling;
    /// <summary>
    /// Indent is 18 per level, so depth 2 gives a left margin of 36.
    /// </summary>
    public Thickness IndentMargin => new(Depth * 18, 2, 0, 2);
    public Thickness ChildIndentMargin => new((Depth + 1) * 18, 2, 0, 2);

    partial void OnIsAddingChildChanged(bool value)
    {
        // Starting to add a child forces the row open, while ending it leaves expansion unchanged.
        if (value) IsExpanded = true;
    }

    [RelayCommand]
    private void ToggleExpanded() => IsExpanded = !IsExpanded;
}
