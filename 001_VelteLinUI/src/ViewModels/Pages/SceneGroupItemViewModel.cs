/*
 * Holds one scene group for binding. The ID is fixed at construction, while the name, sort order
 * and selection are observable, so the view updates when they change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public partial class SceneGroupItemViewModel : ObservableObject
{
    public SceneGroupItemViewModel(SceneGroup group)
    {
        Id = group.Id;
        Name = group.Name;
        SortOrder = group.SortOrder;
    }

    public string Id { get; }

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private int _sortOrder;

    [ObservableProperty]
    private bool _isSelected;
}
