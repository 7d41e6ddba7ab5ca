/*
 * Keeps the department settings view model's derived state in step with its observable properties:
 * each partial method runs after the matching generated property changes. Most handlers only
 * re-raise change notifications for computed Can*, Has* and Show* properties so bindings re-read
 * them. Selection handlers do more: they copy the newly selected row into the edit fields and
 * reset dependent pickers and lists. The tab handler also clears messages, resets folder state and
 * starts loading the chosen tab without waiting for it.
 */
using System.Runtime.InteropServices;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels;

public sealed partial class DepartmentSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Busy state feeds every command-availability flag listed here, so each one is re-announced
    /// whenever IsBusy flips and bound buttons re-evaluate together.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanAddTag));
        OnPropertyChanged(nameof(CanAddRole));
        OnPropertyChanged(nameof(CanSaveRole));
        OnPropertyChanged(nameof(CanSaveRolePermissions));
        OnPropertyChanged(nameof(CanSaveRoleControls));
        OnPropertyChanged(nameof(CanMoveRole));
        OnPropertyChanged(nameof(CanAddTemplateSection));
        OnPropertyChanged(nameof(CanAddTemplateTask));
        OnPropertyChanged(nameof(CanAddBoardColumn));
        OnPropertyChanged(nameof(CanAddStage));
        OnPropertyChanged(nameof(CanAddRule));
        OnPropertyChanged(nameof(CanCheck));
    }

    /// <summary>
    /// HasError is computed from ErrorMessage, so it has no change event of its own and is
    /// announced here.
    /// </summary>
    partial void OnErrorMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(HasError));
    }

    partial void OnStatusMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(HasStatus));
    }

    partial void OnActiveTabChanged(string value)
    {
        // Messages from the previous tab are cleared so they never appear under the newly chosen
        // tab.
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        RefreshTabPresentation();
        OnPropertyChanged(nameof(ShowGeneral));
        OnPropertyChanged(nameof(ShowFeatures));
        OnPropertyChanged(nameof(ShowMembers));
        OnPropertyChanged(nameof(ShowTags));
        OnPropertyChanged(nameof(ShowRoles));
        OnPropertyChanged(nameof(ShowStops));
        OnPropertyChanged(nameof(ShowProjectTemplate));
        OnPropertyChanged(nameof(ShowNavLabels));
        OnPropertyChanged(nameof(ShowFolders));
        OnPropertyChanged(nameof(IsDepartmentFolderLayout));
        OnPropertyChanged(nameof(FolderLayoutDescription));
        OnPropertyChanged(nameof(FolderDeleteHint));
        OnPropertyChanged(nameof(ShowFolderBehavior));
        // On the folder tab, editors, pending delete, selection and rows are all reset, and the
        // tab name is dropped from _loadedTabs. That removal has to happen before the
        // EnsureTabLoadedAsync call at the end of this method, so the folder tab is no longer
        // recorded as loaded when that call runs.
        if (ShowFolders)
        {
            CloseFolderEditors();
            FolderPendingDelete = null;
            SelectedFolderRow = null;
            FolderRows.Clear();
            OnPropertyChanged(nameof(HasFolderRows));
            _loadedTabs.Remove(value);
        }
        OnPropertyChanged(nameof(ShowFolderRules));
        OnPropertyChanged(nameof(ShowNaming));
        // The returned task is discarded, so this handler returns before the tab finishes loading.
        _ = EnsureTabLoadedAsync(value);
    }

    partial void OnSelectedFolderRowChanged(FolderLayoutRow? value)
    {
        OnPropertyChanged(nameof(HasSelectedFolderRow));
        OnPropertyChanged(nameof(ShowFolderBehavior));
        // When value is null, this picks an option whose Value is null if one exists, otherwise
        // the selection becomes null.
        SelectedFolderRoleOption = FolderRoleOptions.FirstOrDefault(option => option.Value == value?.SystemRole);
        SelectedFolderStageOption = FolderStageOptions.FirstOrDefault(option => option.Value == value?.NamingStageCode);
        // Flatten walks the nested rows, and reference equality makes the selected instance the
        // only row flagged, even if another row holds equal data.
        foreach (var row in FolderLayoutTree.Flatten(FolderRows))
            row.IsSelected = ReferenceEquals(row, value);
    }

    partial void OnFolderPendingDeleteChanged(FolderLayoutRow? value)
    {
        OnPropertyChanged(nameof(ShowFolderDeleteConfirm));
        OnPropertyChanged(nameof(FolderDeleteQuestion));
    }

    partial void OnSelectedColorChanged(string value)
    {
        OnPropertyChanged(nameof(ColorPreviewBrush));
        OnPropertyChanged(nameof(SelectedDepartmentColor));
    }

    partial void OnLogoPreviewChanged(Bitmap? value)
    {
        OnPropertyChanged(nameof(HasLogoPreview));
    }

    /// <summary>
    /// Every change to the filter text rebuilds the member lists.
    /// </summary>
    partial void OnMemberFilterChanged(string value) => RebuildMemberLists();

    partial void OnNewStageCodeChanged(string value) => OnPropertyChanged(nameof(CanAddStage));

    partial void OnNewStageLabelChanged(string value) => OnPropertyChanged(nameof(CanAddStage));

    partial void OnNewRuleExtensionsChanged(string value) => OnPropertyChanged(nameof(CanAddRule));

    partial void OnNewRulePatternChanged(string value) => OnPropertyChanged(nameof(CanAddRule));

    partial void OnCheckFileNameChanged(string value) => OnPropertyChanged(nameof(CanCheck));

    partial void OnCheckResultChanged(string value) => OnPropertyChanged(nameof(HasCheckResult));

    partial void OnNavLabelMaxLengthChanged(int value) =>
        OnPropertyChanged(nameof(NavLabelHint));

    partial void OnSelectedTemplateSectionChanged(TemplateSectionRow? value)
    {
        OnPropertyChanged(nameof(HasSelectedTemplateSection));
        OnPropertyChanged(nameof(CanAddTemplateTask));
        EditTemplateSectionName = value?.Name ?? string.Empty;
        // A missing or whitespace color falls back to "slate".
        EditTemplateSectionColor = string.IsNullOrWhiteSpace(value?.Color) ? "slate" : value.Color;
        EditTemplateSectionIndex = value?.SortOrder ?? 0;
        OnPropertyChanged(nameof(MaxTemplateTaskIndex));
        NewTemplateTaskTitle = string.Empty;
        // Picking a section also selects its first task, which runs OnSelectedTemplateTaskChanged.
        // A null section, or one with no tasks, leaves no task selected.
        SelectedTemplateTask = value?.Tasks.FirstOrDefault();
    }

    partial void OnSelectedTemplateTaskChanged(TemplateTaskRow? value)
    {
        OnPropertyChanged(nameof(HasSelectedTemplateTask));
        EditTemplateTaskTitle = value?.Title ?? string.Empty;
        EditTemplateTaskIndex = value?.SortOrder ?? 0;
        // Without a task, the video editor resets with a null type and priority 1.
        EditTemplateVideo.Reset(value?.TaskType, value?.VideoPriority ?? 1);
        EditTemplateTaskStartDate = value?.StartDate;
        EditTemplateTaskDueDate = value?.DueDate;
        SelectedTemplateTaskFolder = FindTemplateTaskFolder(value?.UploadFolderNodeId);
        // The dependency picker's search is cleared and the picker closed before
        // SyncTemplateDependencies runs for the new task.
        TemplateDependencyPicker.Search = string.Empty;
        TemplateDependencyPicker.IsOpen = false;
        SyncTemplateDependencies();
    }

    partial void OnNewTemplateSectionNameChanged(string value) => OnPropertyChanged(nameof(CanAddTemplateSection));

    partial void OnNewTemplateTaskTitleChanged(string value) => OnPropertyChanged(nameof(CanAddTemplateTask));

    partial void OnNewBoardColumnLabelChanged(string value) => OnPropertyChanged(nameof(CanAddBoardColumn));

    partial void OnSelectedRoleChanged(AdminRole? value)
    {
        OnPropertyChanged(nameof(HasSelectedRole));
        OnPropertyChanged(nameof(IsSelectedRoleReadOnly));
        OnPropertyChanged(nameof(CanEditSelectedRole));
        OnPropertyChanged(nameof(CanSaveRole));
        OnPropertyChanged(nameof(CanSaveRolePermissions));
        OnPropertyChanged(nameof(CanSaveRoleControls));
        OnPropertyChanged(nameof(CanMoveRole));
        EditRoleName = value?.Name ?? string.Empty;
        EditRoleDescription = value?.Description ?? string.Empty;
        // The appearance option lists are prepared before the color and icon lookups below search
        // them.
        EnsureRoleAppearanceOptions();
        // Color keys match case-insensitively, and an unmatched or null color falls back to the
        // first option. For example, a role color "Blue" matches the key "blue".
        SelectedRoleColorOption = RoleColorOptions.FirstOrDefault(o =>
            string.Equals(o.Key, value?.Color, StringComparison.OrdinalIgnoreCase)) ?? RoleColorOptions.FirstOrDefault();
        var iconKind = RolePalette.ParseIcon(value?.Icon);
        SelectedRoleIconOption = RoleIconOptions.FirstOrDefault(o => o.Kind == iconKind) ?? RoleIconOptions.FirstOrDefault();
        // The permission and control rows are rebuilt for the new role after the edit fields are
        // filled.
        RebuildRolePermissionRows();
        RebuildRoleControlOptions();
    }

    partial void OnNewRoleNameChanged(string value) => OnPropertyChanged(nameof(CanAddRole));

    partial void OnEditRoleNameChanged(string value) => OnPropertyChanged(nameof(CanSaveRole));

    /// <summary>
    /// Color and icon changes both refresh the role preview through NotifyRolePreview.
    /// </summary>
    partial void OnSelectedRoleColorOptionChanged(RoleColorOption? value) => NotifyRolePreview();

    partial void OnSelectedRoleIconOptionChanged(RoleIconOption? value) => NotifyRolePreview();

    partial void OnHasRolePermissionChangesChanged(bool value) => OnPropertyChanged(nameof(CanSaveRolePermissions));

    partial void OnHasRoleControlChangesChanged(bool value) => OnPropertyChanged(nameof(CanSaveRoleControls));

    partial void OnSelectedDepartmentStopChanged(DepartmentStop? value)
    {
        DepartmentStopName = value?.Name ?? string.Empty;
        // Each template task is marked selected only if the stop's TemplateTaskIds contains its
        // Id. With no stop selected, every task is cleared.
        foreach (var task in StopTemplateTasks)
            task.IsSelected = value?.TemplateTaskIds.Contains(task.Id) ?? false;
    }

    partial void OnNewTagNameChanged(string value) => OnPropertyChanged(nameof(CanAddTag));

}
