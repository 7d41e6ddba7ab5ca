/*
 * A selectable role option that copies the id, name and system-admin flag from an AdminRole and
 * exposes an observable IsSelected, which starts with the value the caller passes in.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public partial class UserRoleOptionViewModel : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public UserRoleOptionViewModel(AdminRole role, bool isSelected)
    {
        Id = role.Id;
        Name = role.Name;
        IsSystemAdmin = role.IsSystemAdmin;
        IsSelected = isSelected;
    }

    public string Id { get; }
    public string Name { get; }
    public bool IsSystemAdmin { get; }
}
