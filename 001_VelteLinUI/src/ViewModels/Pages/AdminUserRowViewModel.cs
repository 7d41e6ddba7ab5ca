/*
 * Apply refreshes this user row in place, so an existing list entry can take newer AdminUser data.
 * The observable properties notify bound views, but Id, Roles and RoleIds are swapped without
 * notification.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public partial class AdminUserRowViewModel : ObservableObject
{
    public string Id { get; private set; } = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _displayName = string.Empty;
    /// <summary>
    /// ActiveLabel depends on IsActive, so it is re-notified with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveLabel))]
    private bool _isActive;
    public List<string> Roles { get; private set; } = [];
    public List<string> RoleIds { get; private set; } = [];
    [ObservableProperty] private string _rolesLabel = string.Empty;
    [ObservableProperty] private string _storageLabel = string.Empty;

    public AdminUserRowViewModel(AdminUser user) => Apply(user);

    public string ActiveLabel => IsActive ? "Aktif" : "Pasif";

    public void Apply(AdminUser user)
    {
        Id = user.Id;
        Email = user.Email;
        DisplayName = user.DisplayName;
        IsActive = user.IsActive;
        // ToList makes new lists, so later edits to the user's collections do not affect this row.
        Roles = user.Roles.ToList();
        RoleIds = user.RoleRefs.Select(r => r.Id).ToList();
        // A user with no roles shows a placeholder label instead of an empty string.
        RolesLabel = user.Roles.Count == 0 ? "Rol atanmamış" : string.Join(", ", user.Roles);
        StorageLabel = FormatBytes(user.StorageBytes);
    }

    /// <summary>
    /// Picks the largest unit that keeps the value at least 1. For example, 900 gives "900 B", 1500
    /// gives "1.5 KB" and 3221225472 gives "3 GB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / 1048576.0:0.#} MB";
        return $"{bytes / 1073741824.0:0.#} GB";
    }
}
