/*
 * Three commands of the department settings view model send role and project-template edits
 * through the API client and then reload from the server. Both role commands skip when no role is
 * selected or the role is a system admin, and each fills only some fields of the same update
 * request. Adding a template task clears the entry fields, reloads the template and reselects the
 * new task.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using Material.Icons;
using VelteLin.Core;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels;

public sealed partial class DepartmentSettingsViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task SaveRolePermissionsAsync()
    {
        if (SelectedRole is null || SelectedRole.IsSystemAdmin) return;

        // Rows with no effect are left out. True becomes "allow" and false becomes "deny", so rows
        // of true, null and false yield two entries.
        var permissions = RolePermissionRows
            .Where(r => r.Effect != null)
            .Select(r => new AdminPermissionEffect { Key = r.Key, Effect = r.Effect == true ? "allow" : "deny" })
            .ToList();

        await _services.ApiClient.UpdateAdminRoleAsync(SelectedRole.Id, new AdminRoleUpdateRequest { Permissions = permissions });
        await LoadRolesAsync();
    }

    [RelayCommand]
    private async Task AddTemplateTaskAsync()
    {
        if (SelectedTemplateSection is null || String.IsNullOrWhiteSpace(NewTemplateTaskTitle)) return;

        var created = await _services.ApiClient.CreateDefaultProjectTemplateTaskAsync(SelectedTemplateSection.Id, new AdminDefaultProjectTemplateTaskCreateRequest
        {
            Title = NewTemplateTaskTitle.Trim(),
            EnableVideoUpload = NewTemplateVideo.IsVideoUpload,
            VideoPriority = NewTemplateVideo.Priority,
            StartDate = NewTemplateTaskStartDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            DueDate = NewTemplateTaskDueDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        }, DepartmentId);

        NewTemplateTaskTitle = string.Empty;
        NewTemplateVideo.Reset(null, 1);
        await LoadProjectTemplateAsync();
        // The reload replaces the tasks, so the new one is matched by id and gives null if not
        // found.
        SelectedTemplateTask = SelectedTemplateSection?.Tasks.FirstOrDefault(t => t.Id == created.Id);
    }

    [RelayCommand]
    private async Task SaveRoleAsync()
    {
        if (SelectedRole is null || SelectedRole.IsSystemAdmin) return;
        await _services.ApiClient.UpdateAdminRoleAsync(SelectedRole.Id, new AdminRoleUpdateRequest
        {
            Name = EditRoleName.Trim(),
            Description = EditRoleDescription.Trim(),
            Color = SelectedRoleColorOption?.Key,
            Icon = SelectedRoleIconOption?.Kind?.ToString() ?? string.Empty,
        });
        await LoadRolesAsync();
    }
}
