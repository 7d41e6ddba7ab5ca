/*
 * Loads the department settings tabs on first view and runs the tags, roles and stops editors.
 * Each load method fetches for DepartmentId through the API client, then refills the bound
 * collections, putting back the earlier selection by id where it keeps one. Every write command
 * runs inside RunAsync with a success message and reloads its list after the write. Permission
 * rows and role control options are rebuilt for the selected role and watch their items so the two
 * unsaved-change flags stay current.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels;

/// <summary>Lazy tab loading, and the tags, roles and stops tabs.</summary>
public sealed partial class DepartmentSettingsViewModel
{
    /// <summary>Loads a tab's data the first time it is shown for the open department; a failed
    /// load is shown as the error and tried again on the next visit.</summary>
    private async Task EnsureTabLoadedAsync(string tab)
    {
        // HashSet.Add returns false for a tab already recorded, so a repeat visit does nothing;
        // marking before the load also stops a second visit during the load from starting another
        // one. Without a department nothing is loaded or marked.
        if (Department is null || !_loadedTabs.Add(tab))
            return;
        try
        {
            // A tab with no loader completes at once but stays marked. The two folder tabs share
            // one loader yet are marked apart, so visiting the second one loads the layout again.
            await (tab switch
            {
                TabFeatures => LoadFeaturesAsync(),
                TabMembers => LoadMembersAsync(),
                TabTags => LoadTagsAsync(),
                TabRoles => LoadRolesAsync(),
                TabStops => LoadDepartmentStopsAsync(),
                TabProjectTemplate => LoadProjectTemplateAsync(),
                TabNavLabels => LoadNavLabelsAsync(),
                TabFolders or TabDepartmentFolders => LoadFolderLayoutAsync(),
                TabFolderRules => LoadFolderRulesAsync(),
                TabNaming => LoadNamingAsync(),
                _ => Task.CompletedTask,
            });
        }
        catch (Exception exception)
        {
            // Unmarking lets the next visit to the tab retry the load.
            _loadedTabs.Remove(tab);
            ErrorMessage = exception.Message;
        }
    }

    // ---- Tags ----

    public bool CanAddTag => !IsBusy && !string.IsNullOrWhiteSpace(NewTagName);

    private async Task LoadTagsAsync()
    {
        // Fetched before clearing, so a failed fetch leaves the previous tags on screen.
        var tags = await _services.ApiClient.ListAdminTagsAsync(DepartmentId);
        Tags.Clear();
        foreach (var tag in tags.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase))
            Tags.Add(tag);
    }

    [RelayCommand]
    private Task RefreshTagsAsync() => RunAsync(LoadTagsAsync, "Etiketler yenilendi.");

    [RelayCommand]
    private Task AddTagAsync() => RunAsync(async () =>
    {
        // A blank or whitespace-only name sends nothing; a real name is trimmed before it is
        // created.
        if (string.IsNullOrWhiteSpace(NewTagName))
            return;
        await _services.ApiClient.CreateAdminTagAsync(NewTagName.Trim(), DepartmentId);
        // Cleared only after the create succeeded, so a failed create keeps the typed name.
        NewTagName = string.Empty;
        await LoadTagsAsync();
    }, "Etiket eklendi.");

    [RelayCommand]
    private Task DeleteTagAsync(AdminTag? tag) => RunAsync(async () =>
    {
        if (tag is null)
            return;
        await _services.ApiClient.DeleteAdminTagAsync(tag.Id, DepartmentId);
        await LoadTagsAsync();
    }, "Etiket silindi.");

    // ---- Roles ----

    /// <summary>Roles in display order; the selection is kept by id across reloads.</summary>
    private async Task LoadRolesAsync()
    {
        // The permission catalogue is fetched once and kept for later loads; only the roles are
        // fetched each time.
        if (_permissions.Count == 0)
            _permissions.AddRange(await _services.ApiClient.ListAdminPermissionsAsync());
        var roles = await _services.ApiClient.ListAdminRolesAsync(DepartmentId);
        // Taken before Roles is cleared so the same role can be chosen again; if it is gone the
        // first role is selected, or null when the department has none.
        var selectedId = SelectedRole?.Id;
        Roles.Clear();
        foreach (var role in roles.OrderBy(r => r.SortOrder))
            Roles.Add(role);
        // HasRoles is computed, so its change is raised by hand.
        OnPropertyChanged(nameof(HasRoles));
        SelectedRole = Roles.FirstOrDefault(r => r.Id == selectedId) ?? Roles.FirstOrDefault();
    }

    [RelayCommand]
    private Task RefreshRolesAsync() => RunAsync(LoadRolesAsync, "Roller yenilendi.");

    private void EnsureRoleAppearanceOptions()
    {
        // Colour and icon choices are built on first use and reused afterwards.
        if (RoleColorOptions.Count == 0)
            foreach (var key in RolePalette.ColorKeys)
                RoleColorOptions.Add(new RoleColorOption(key, SectionColorPalette.Resolve(key).Chip));
        if (RoleIconOptions.Count == 0)
        {
            // The first entry has no icon kind, letting a role have no icon.
            RoleIconOptions.Add(new RoleIconOption(null, "Simge yok"));
            foreach (var kind in RolePalette.IconChoices)
                RoleIconOptions.Add(new RoleIconOption(kind, kind.ToString()));
        }
    }

    private void NotifyRolePreview()
    {
        OnPropertyChanged(nameof(RolePreviewBrush));
        OnPropertyChanged(nameof(RolePreviewBackground));
        OnPropertyChanged(nameof(RolePreviewBorder));
        OnPropertyChanged(nameof(RolePreviewIconKind));
    }

    /// <summary>One row per permission with the selected role's allow (true), deny (false) or no
    /// entry (null).</summary>
    private void RebuildRolePermissionRows()
    {
        // Old rows are unhooked before they are dropped, so their later changes no longer touch
        // the dirty flag.
        foreach (var row in RolePermissionRows)
            row.PropertyChanged -= OnRolePermissionRowChanged;
        RolePermissionRows.Clear();
        // New rows start unchanged, so the flag starts false even when no role is selected.
        HasRolePermissionChanges = false;
        if (SelectedRole is not { } role)
            return;
        foreach (var permission in _permissions)
        {
            // Case-insensitive: "Allow" gives true, "DENY" gives false, and a missing entry or any
            // other text gives null. The bool? cast gives the switch a nullable result type.
            var effect = role.EffectFor(permission.Key)?.ToLowerInvariant() switch
            {
                "allow" => true,
                "deny" => (bool?)false,
                _ => null,
            };
            var row = new RolePermissionRow(permission, effect, IsLockedGrant(role, permission.Key));
            row.PropertyChanged += OnRolePermissionRowChanged;
            RolePermissionRows.Add(row);
        }
    }

    private void OnRolePermissionRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Recomputed over every row, so undoing the only changed row clears the flag again.
        if (e.PropertyName == nameof(RolePermissionRow.Effect))
            HasRolePermissionChanges = RolePermissionRows.Any(r => r.IsDirty);
    }

    /// <summary>The department's other roles, ticked where the selected role controls them.</summary>
    private void RebuildRoleControlOptions()
    {
        foreach (var option in RoleControlOptions)
            option.PropertyChanged -= OnRoleControlOptionChanged;
        RoleControlOptions.Clear();
        HasRoleControlChanges = false;
        if (SelectedRole is not { } role)
            return;
        // The selected role is left out, so it never appears as controlling itself.
        foreach (var other in Roles.Where(r => r.Id != role.Id))
        {
            var option = new RoleControlOption(other.Id, other.Name, role.ControlledRoleIds.Contains(other.Id));
            option.PropertyChanged += OnRoleControlOptionChanged;
            RoleControlOptions.Add(option);
        }
    }

    private void OnRoleControlOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RoleControlOption.IsSelected))
            HasRoleControlChanges = RoleControlOptions.Any(o => o.IsDirty);
    }

    [RelayCommand]
    private Task AddRoleAsync() => RunAsync(async () =>
    {
        if (string.IsNullOrWhiteSpace(NewRoleName))
            return;
        // A blank description is sent as null; name and description are trimmed.
        var created = await _services.ApiClient.CreateAdminRoleAsync(new AdminRoleCreateRequest
        {
            Name = NewRoleName.Trim(),
            Description = string.IsNullOrWhiteSpace(NewRoleDescription) ? null : NewRoleDescription.Trim(),
            DepartmentId = DepartmentId,
        });
        NewRoleName = string.Empty;
        NewRoleDescription = string.Empty;
        await LoadRolesAsync();
        // The new role is selected after the reload; if it is not in the list, the earlier
        // selection stays.
        SelectedRole = Roles.FirstOrDefault(r => r.Id == created.Id) ?? SelectedRole;
    }, "Rol eklendi.");

    [RelayCommand]
    private Task SaveRoleControlsAsync() => RunAsync(async () =>
    {
        // No selection or the system admin role sends nothing.
        if (SelectedRole is null || SelectedRole.IsSystemAdmin)
            return;
        await _services.ApiClient.UpdateAdminRoleAsync(SelectedRole.Id, new AdminRoleUpdateRequest
        {
            ControlledRoleIds = RoleControlOptions.Where(o => o.IsSelected).Select(o => o.RoleId).ToList(),
        });
        await LoadRolesAsync();
    }, "Rol yönetimi kaydedildi.");

    [RelayCommand]
    private Task MoveRoleUpAsync() => MoveRoleAsync(-1);

    [RelayCommand]
    private Task MoveRoleDownAsync() => MoveRoleAsync(1);

    /// <summary>Swaps the selected role with its neighbour and sends the whole department order; a
    /// move past either end is refused before RunAsync, so no success is shown for it.</summary>
    private Task MoveRoleAsync(int delta)
    {
        var order = Roles.Select(r => r.Id).ToList();
        // No selection or the system admin role gives -1, so neither can be moved.
        var index = SelectedRole is { IsSystemAdmin: false } role ? order.IndexOf(role.Id) : -1;
        var target = index + delta;
        // With three roles, index 0 and delta -1 gives target -1, and index 2 and delta +1 gives
        // target 3; both are refused, and the status is cleared so no earlier success message
        // stays on screen.
        if (index < 0 || target < 0 || target >= order.Count)
        {
            StatusMessage = string.Empty;
            return Task.CompletedTask;
        }
        (order[index], order[target]) = (order[target], order[index]);
        // The whole department order is sent; moving b up in [a, b, c] sends [b, a, c].
        return RunAsync(async () =>
        {
            await _services.ApiClient.ReorderAdminRolesAsync(order, DepartmentId);
            await LoadRolesAsync();
        }, "Rol sırası güncellendi.");
    }

    // ---- Stops ----

    /// <summary>Stops in order, and every template task (as "section · task") for the stop's
    /// task picker.</summary>
    private async Task LoadDepartmentStopsAsync()
    {
        var stops = await _services.ApiClient.ListDepartmentStopsAsync(DepartmentId);
        // Picker tasks come from the department's default template, flattened by section order and
        // then task order within each section.
        var sections = await _services.ApiClient.GetDefaultProjectTemplateAsync(DepartmentId);
        StopTemplateTasks.Clear();
        foreach (var section in sections.OrderBy(s => s.SortOrder))
            foreach (var task in section.Tasks.OrderBy(t => t.SortOrder))
                StopTemplateTasks.Add(new StopTemplateTaskOption(task.Id, $"{section.Name} · {task.Title}"));
        // Unlike roles there is no fallback: a stop that no longer exists leaves nothing selected,
        // which puts the editor in new-stop mode.
        var selectedId = SelectedDepartmentStop?.Id;
        DepartmentStops.Clear();
        foreach (var stop in stops.OrderBy(s => s.SortOrder))
            DepartmentStops.Add(stop);
        // Set only after both fetches succeeded.
        StopsLoaded = true;
        SelectedDepartmentStop = DepartmentStops.FirstOrDefault(s => s.Id == selectedId);
    }

    [RelayCommand]
    private Task RefreshDepartmentStopsAsync() => RunAsync(LoadDepartmentStopsAsync, "Duraklar yenilendi.");

    /// <summary>Clears the selection so the editor makes a new stop.</summary>
    [RelayCommand]
    private void NewDepartmentStop() => SelectedDepartmentStop = null;

    /// <summary>Saves the editor as the selected stop, or as a new one when none is selected; an
    /// empty name is refused before RunAsync, so no success is shown for it.</summary>
    [RelayCommand]
    private Task SaveDepartmentStopAsync()
    {
        // A blank or whitespace-only name is refused and the status cleared, so no earlier success
        // message stays.
        if (string.IsNullOrWhiteSpace(DepartmentStopName))
        {
            StatusMessage = string.Empty;
            return Task.CompletedTask;
        }
        return RunAsync(async () =>
        {
            // A null stop id asks the API to create a new stop; otherwise the selected stop is
            // updated with the trimmed name and the ticked tasks.
            var saved = await _services.ApiClient.SaveDepartmentStopAsync(DepartmentId, SelectedDepartmentStop?.Id,
                new SaveDepartmentStopRequest
                {
                    Name = DepartmentStopName.Trim(),
                    TemplateTaskIds = StopTemplateTasks.Where(t => t.IsSelected).Select(t => t.Id).ToList(),
                });
            await LoadDepartmentStopsAsync();
            // Selects the saved stop after the reload; when the API returns null or the id is not
            // found, nothing is selected.
            SelectedDepartmentStop = DepartmentStops.FirstOrDefault(s => s.Id == saved?.Id);
        }, "Durak kaydedildi.");
    }

    [RelayCommand]
    private Task DeleteDepartmentStopAsync(DepartmentStop? stop) => RunAsync(async () =>
    {
        // The command parameter wins, then the selected stop; with neither there is nothing to
        // delete.
        if ((stop ?? SelectedDepartmentStop) is not { } target)
            return;
        await _services.ApiClient.DeleteDepartmentStopAsync(DepartmentId, target.Id);
        // Clears the editor at once when the deleted stop was the one open; the reload would also
        // find it gone.
        if (SelectedDepartmentStop?.Id == target.Id)
            SelectedDepartmentStop = null;
        await LoadDepartmentStopsAsync();
    }, "Durak silindi.");
}
