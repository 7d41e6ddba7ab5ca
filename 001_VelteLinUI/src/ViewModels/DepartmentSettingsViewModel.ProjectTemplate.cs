/*
 * Backs several department settings tabs: menu label renaming, the default project template
 * (sections, tasks, board columns, task upload folders and task dependencies), the tab header and
 * toolbar routing, the department color choices, and the availability flags for role editing.
 * Every command runs its work through RunAsync with a success message and calls the API client
 * scoped to DepartmentId. Most commands then reload the affected list from the server instead of
 * patching rows locally. LoadProjectTemplateAsync builds the folder options before the section
 * rows, so each task's folder label can be resolved, and it restores the previous section and task
 * selection by id. Properties that depend on the active tab are computed, so the view only sees a
 * tab change when RefreshTabPresentation raises them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using VelteLin.Core.Api;
using VelteLin.Core.Models;
using Avalonia.Media;
using Material.Icons;
using VelteLin.UI.Services;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.UI.ViewModels.Components;

namespace VelteLin.UI.ViewModels;

public sealed partial class DepartmentSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Reads NavLabelMaxLength on every get, so the limit shown follows the last value loaded from
    /// the server.
    /// </summary>
    public string NavLabelHint =>
        $"Boş bırakılan ad varsayılana döner. En fazla {NavLabelMaxLength} karakter.";

    private async Task LoadNavLabelsAsync()
    {
        var response = await _services.ApiClient.ListNavLabelsAsync(DepartmentId);
        // The maximum length comes from the server on each load rather than being fixed in the
        // client.
        NavLabelMaxLength = response.MaxLength;
        // The rows are rebuilt from scratch, so edits that were not saved are discarded on reload.
        NavLabels.Clear();
        foreach (var entry in response.Entries)
        {
            NavLabels.Add(new NavLabelRow(entry));
        }

        // HasNavLabels is computed from the collection, so it has to be raised by hand after the
        // refill.
        OnPropertyChanged(nameof(HasNavLabels));
    }

    [RelayCommand]
    private Task SaveNavLabelAsync(NavLabelRow row) =>
        RunAsync(async () =>
        {
            if (row is null)
            {
                return;
            }

            // The label is sent as typed, without trimming; the server's reply is what the row
            // finally shows.
            var updated = await _services.ApiClient.UpdateNavLabelAsync(row.Id, row.Label, DepartmentId);
            // Copies the server's result back into the row, so the row shows the label the server
            // actually stored. This and the shell notice are skipped if the update call throws.
            row.Apply(updated);
            await NotifyShellAsync();
        }, "Menü adı kaydedildi.");

    [RelayCommand]
    private Task ResetNavLabelAsync(NavLabelRow row) =>
        RunAsync(async () =>
        {
            if (row is null)
            {
                return;
            }

            // An empty label is the reset request, matching the hint text that a blank name
            // returns to the default.
            var updated = await _services.ApiClient.UpdateNavLabelAsync(row.Id, string.Empty, DepartmentId);
            row.Apply(updated);
            await NotifyShellAsync();
        }, "Menü adı varsayılana döndürüldü.");

    [RelayCommand]
    private Task RefreshNavLabelsAsync() => RunAsync(LoadNavLabelsAsync, "Menü adları yenilendi.");

    /// <summary>
    /// Any tab value not listed, including the general tab, falls through to the general title.
    /// </summary>
    public string ActiveTabTitle =>
        ActiveTab switch
        {
            TabFeatures => "Özellikler",
            TabMembers => "Üyeler",
            TabTags => "Etiketler",
            TabRoles => "Roller",
            TabProjectTemplate => "Proje bölümleri",
            TabStops => "Duraklar",
            TabNavLabels => "Menü adları",
            TabFolders => "Bölüm/proje klasörleri",
            TabDepartmentFolders => "Departman klasörleri",
            TabFolderRules => "Klasör kuralları",
            TabNaming => "Dosya adlandırma",
            _ => "Genel"
        };

    public string ActiveTabDescription =>
        ActiveTab switch
        {
            TabFeatures => "Departmanın kullanacağı özellikleri ve eklentileri seçin.",
            TabMembers => "Departmana erişebilen kişileri düzenleyin.",
            TabTags => "Dosyaları düzenlemek için departmana özel etiketler oluşturun.",
            TabRoles => "Rolleri, yetkileri ve yönetim sırasını düzenleyin.",
            TabProjectTemplate => "Yeni projelerin bölüm, görev ve pano şablonlarını hazırlayın.",
            TabStops => "Proje ilerlemesini takip edeceğiniz durakları tanımlayın.",
            TabNavLabels => "Sol menüde görünen adları departmanınıza uyarlayın.",
            TabFolders => "Yeni projelerin başlangıç klasör yapısını düzenleyin.",
            TabDepartmentFolders => "Bölüm ve projelerden bağımsız departman klasörlerini düzenleyin.",
            TabFolderRules => "Teslim izinlerini ve arşiv hedeflerini belirleyin.",
            TabNaming => "Dosya adları için ortak bir standart oluşturun.",
            _ => "Departman kimliğini ve görünümünü düzenleyin."
        };

    /// <summary>
    /// Only the general, features and members tabs have a single page-level save. The other tabs
    /// save per row, and their null value hides the button through HasPrimarySave.
    /// </summary>
    public System.Windows.Input.ICommand? PrimarySaveCommand =>
        ActiveTab switch
        {
            TabGeneral => SaveGeneralCommand,
            TabFeatures => SaveFeaturesCommand,
            TabMembers => SaveMembersCommand,
            _ => null
        };

    public bool HasPrimarySave => PrimarySaveCommand is not null;

    /// <summary>
    /// The two folder tabs share one refresh command because both read the same folder layout.
    /// </summary>
    public System.Windows.Input.ICommand? ActiveRefreshCommand =>
        ActiveTab switch
        {
            TabTags => RefreshTagsCommand,
            TabRoles => RefreshRolesCommand,
            TabProjectTemplate => RefreshProjectTemplateCommand,
            TabStops => RefreshDepartmentStopsCommand,
            TabNavLabels => RefreshNavLabelsCommand,
            TabFolders or TabDepartmentFolders => RefreshFolderLayoutCommand,
            TabFolderRules => RefreshFolderRulesCommand,
            TabNaming => RefreshNamingCommand,
            _ => null
        };

    public bool HasActiveRefresh => ActiveRefreshCommand is not null;

    public IReadOnlyList<RoleColorOption> DepartmentColors =>
        _departmentColors ??= new[] { "slate", "indigo", "blue", "teal", "green", "amber", "rose" }
            .Concat(SectionColorPalette.ColorKeys)
            .Distinct()
            .Select(key => new RoleColorOption(key, SectionColorPalette.Resolve(key, false).Chip))
            .ToArray();

    /// <summary>
    /// Depends on the ordering above: the first seven entries are the fixed keys listed in
    /// DepartmentColors.
    /// </summary>
    public IEnumerable<RoleColorOption> FeaturedDepartmentColors => DepartmentColors.Take(7);

    public RoleColorOption? SelectedDepartmentColor
    {
        // Returns null when SelectedColor matches no known key, so the picker shows nothing
        // selected instead of a wrong color.
        get => DepartmentColors.FirstOrDefault(color => color.Key == SelectedColor);
        set
        {
            // Null is ignored, so clearing the picker's selection leaves the stored color
            // unchanged.
            if (value is not null)
            {
                SelectedColor = value.Key;
            }
        }
    }

    /// <summary>
    /// Each computed property that depends on ActiveTab must be raised by name; without this call
    /// the header text and toolbar buttons keep showing the previous tab.
    /// </summary>
    private void RefreshTabPresentation()
    {
        OnPropertyChanged(nameof(ActiveTabTitle));
        OnPropertyChanged(nameof(ActiveTabDescription));
        OnPropertyChanged(nameof(PrimarySaveCommand));
        OnPropertyChanged(nameof(HasPrimarySave));
        OnPropertyChanged(nameof(ActiveRefreshCommand));
        OnPropertyChanged(nameof(HasActiveRefresh));
    }

    public bool HasTemplateSections => TemplateSections.Count > 0;
    public bool HasTemplateBoardColumns => TemplateBoardColumns.Count > 0;
    public bool HasSelectedTemplateSection => SelectedTemplateSection is not null;
    public bool HasSelectedTemplateTask => SelectedTemplateTask is not null;
    /// <summary>
    /// Clamped so an empty list gives 0 instead of -1; for example, with 4 sections the highest
    /// index is 3.
    /// </summary>
    public int MaxTemplateSectionIndex => Math.Max(0, TemplateSections.Count - 1);
    /// <summary>
    /// With no section selected, the task count is treated as 0, so the result is also 0.
    /// </summary>
    public int MaxTemplateTaskIndex => Math.Max(0, (SelectedTemplateSection?.Tasks.Count ?? 0) - 1);
    public bool CanAddTemplateSection =>
        !IsBusy && !string.IsNullOrWhiteSpace(NewTemplateSectionName);
    public bool CanAddBoardColumn =>
        !IsBusy && !string.IsNullOrWhiteSpace(NewBoardColumnLabel);
    public bool CanAddTemplateTask =>
        !IsBusy && SelectedTemplateSection is not null && !string.IsNullOrWhiteSpace(NewTemplateTaskTitle);

    /// <summary>
    /// Offers every task across all sections except the selected one, so a task cannot depend on
    /// itself; each option is labeled "section · task". When no task is selected, no task is
    /// excluded.
    /// </summary>
    private void SyncTemplateDependencies()
    {
        var target = SelectedTemplateTask;
        TemplateDependencyPicker.Sync(
            TemplateSections.SelectMany(section => section.Tasks
                .Where(task => task.Id != target?.Id)
                .Select(task => new SelectionOption(task.Id, $"{section.Name} · {task.Title}"))),
            target?.DependencyTaskIds ?? [],
            ids => RunAsync(async () =>
            {
                // The callback captured target when the picker was synced. If the user has since
                // selected another task, the save is dropped rather than applied to the wrong
                // task.
                if (target is null || SelectedTemplateTask?.Id != target.Id)
                {
                    return;
                }

                var updated = await _services.ApiClient.UpdateDefaultProjectTemplateTaskAsync(
                    target.Id,
                    new AdminDefaultProjectTemplateTaskUpdateRequest { DependencyTaskIds = ids },
                    DepartmentId);
                // Stores the list the server returned, not the ids that were sent.
                target.DependencyTaskIds = updated.DependencyTaskIds.ToList();
                if (SelectedTemplateTask?.Id == target.Id)
                {
                    // Re-syncs so the picker reflects the stored dependencies, but only while the
                    // same task is still selected.
                    SyncTemplateDependencies();
                }
            }, "Görev bağımlılıkları kaydedildi."));
    }

    private FolderNodeOption? FindTemplateTaskFolder(string? nodeId) =>
        TemplateTaskFolderOptions.FirstOrDefault(o => string.Equals(o.Id ?? string.Empty, nodeId ?? string.Empty, StringComparison.Ordinal))
        ?? TemplateTaskFolderOptions.FirstOrDefault();

    private async Task LoadProjectTemplateAsync()
    {
        // The default entry is added first with a null id, so index 0 is always the fallback that
        // the lookup helpers pick.
        TemplateTaskFolderOptions.Clear();
        TemplateTaskFolderOptions.Add(new FolderNodeOption(null, "Varsayılan (task klasörü)"));
        // When folders cannot be shown, the default entry is the only choice.
        if (CanShowFolders)
        {
            var tree = await _services.ApiClient.GetDefaultFolderTemplateAsync(DepartmentId, default, "project");
            // The empty prefix leaves top-level folder names without a leading separator.
            CollectTemplateTaskFolders(tree, string.Empty);
        }

        await LoadBoardColumnsAsync();

        // The row objects are replaced below, so the selection is remembered by id and looked up
        // again after the rebuild.
        var selectedSectionId = SelectedTemplateSection?.Id;
        var selectedTaskId = SelectedTemplateTask?.Id;
        TemplateSections.Clear();
        var sections = await _services.ApiClient.GetDefaultProjectTemplateAsync(DepartmentId);
        foreach (var section in sections.OrderBy(s => s.SortOrder))
        {
            var row = new TemplateSectionRow(section);
            foreach (var task in row.Tasks)
            {
                // This works only because the folder options were filled above; otherwise every
                // label would fall back to the default path.
                task.UploadFolderLabel = DescribeTemplateTaskFolder(task.UploadFolderNodeId);
            }

            TemplateSections.Add(row);
        }

        OnPropertyChanged(nameof(HasTemplateSections));
        OnPropertyChanged(nameof(MaxTemplateSectionIndex));
        // Falls back to the first section when the previous one no longer exists or nothing was
        // selected.
        SelectedTemplateSection = TemplateSections.FirstOrDefault(s => s.Id == selectedSectionId)
                                  ?? TemplateSections.FirstOrDefault();
        // A task is restored only if one was selected before; if its id is gone, the first task of
        // the selected section is chosen instead.
        if (SelectedTemplateSection is not null && selectedTaskId is not null)
        {
            SelectedTemplateTask = SelectedTemplateSection.Tasks.FirstOrDefault(t => t.Id == selectedTaskId)
                                   ?? SelectedTemplateSection.Tasks.FirstOrDefault();
        }
    }

    private async Task LoadBoardColumnsAsync()
    {
        TemplateBoardColumns.Clear();
        foreach (var column in (await _services.ApiClient.GetDefaultBoardColumnsAsync(DepartmentId))
                 .OrderBy(c => c.SortOrder))
        {
            TemplateBoardColumns.Add(new BoardColumnTemplateRow(column));
        }

        OnPropertyChanged(nameof(HasTemplateBoardColumns));
        // DescribeProblem returns null when the column set is acceptable, which becomes an empty
        // message.
        BoardColumnMessage = BoardColumnTemplate.DescribeProblem(TemplateBoardColumns.ToList()) ?? string.Empty;
    }

    /// <summary>
    /// Walks depth-first and sorts each level by SortOrder. For example, "Docs" with a child
    /// "Final" adds "Docs" and then "Docs / Final".
    /// </summary>
    private void CollectTemplateTaskFolders(IEnumerable<AdminDefaultFolderTemplateNode> nodes, string prefix)
    {
        foreach (var node in nodes.OrderBy(n => n.SortOrder))
        {
            var path = string.IsNullOrEmpty(prefix) ? node.Name : $"{prefix} / {node.Name}";
            TemplateTaskFolderOptions.Add(new FolderNodeOption(node.Id, path));
            CollectTemplateTaskFolders(node.Children, path);
        }
    }

    private string DescribeTemplateTaskFolder(string? nodeId) =>
        TemplateTaskFolderOptions.FirstOrDefault(o => string.Equals(o.Id, nodeId, StringComparison.Ordinal))?.Path
        ?? TemplateTaskFolderOptions.FirstOrDefault()?.Path
        ?? string.Empty;

    [RelayCommand]
    private Task AddTemplateSectionAsync() => RunAsync(async () =>
    {
        var created = await _services.ApiClient.CreateDefaultProjectTemplateSectionAsync(
            new AdminDefaultProjectTemplateSectionCreateRequest
            {
                Name = NewTemplateSectionName.Trim(),
                Color = string.IsNullOrWhiteSpace(NewTemplateSectionColor) ? "slate" : NewTemplateSectionColor.Trim(),
                DepartmentId = DepartmentId
            });
        // The inputs are cleared only after the create call succeeds, so a failed request keeps
        // what the user typed.
        NewTemplateSectionName = string.Empty;
        NewTemplateSectionColor = "slate";
        await LoadProjectTemplateAsync();
        // Selecting the new section overrides the selection that the reload just restored.
        SelectedTemplateSection = TemplateSections.FirstOrDefault(s => s.Id == created.Id);
    }, "Bölüm eklendi.");

    [RelayCommand]
    private Task SaveTemplateSectionAsync() => RunAsync(async () =>
    {
        // A blank name is silently ignored rather than sent.
        if (SelectedTemplateSection is null || string.IsNullOrWhiteSpace(EditTemplateSectionName))
        {
            return;
        }

        await _services.ApiClient.UpdateDefaultProjectTemplateSectionAsync(
            SelectedTemplateSection.Id,
            new AdminDefaultProjectTemplateSectionUpdateRequest
            {
                Name = EditTemplateSectionName.Trim(),
                SortOrder = EditTemplateSectionIndex,
                Color = string.IsNullOrWhiteSpace(EditTemplateSectionColor) ? "slate" : EditTemplateSectionColor.Trim()
            }, DepartmentId);
        await LoadProjectTemplateAsync();
    }, "Bölüm kaydedildi.");

    [RelayCommand]
    private Task DeleteTemplateSectionAsync(TemplateSectionRow? row) => RunAsync(async () =>
    {
        // The row argument comes from a per-row button; without one, the command acts on the
        // current selection.
        var target = row ?? SelectedTemplateSection;
        if (target is null)
        {
            return;
        }

        await _services.ApiClient.DeleteDefaultProjectTemplateSectionAsync(target.Id, DepartmentId);
        // Clearing the selection first makes the reload fall back to the first remaining section.
        if (SelectedTemplateSection?.Id == target.Id)
        {
            SelectedTemplateSection = null;
        }

        await LoadProjectTemplateAsync();
    }, "Bölüm silindi.");

    [RelayCommand]
    private Task SaveTemplateTaskAsync() => RunAsync(async () =>
    {
        if (SelectedTemplateTask is null || string.IsNullOrWhiteSpace(EditTemplateTaskTitle))
        {
            return;
        }

        await _services.ApiClient.UpdateDefaultProjectTemplateTaskAsync(
            SelectedTemplateTask.Id,
            new AdminDefaultProjectTemplateTaskUpdateRequest
            {
                Title = EditTemplateTaskTitle.Trim(),
                SortOrder = EditTemplateTaskIndex,
                EnableVideoUpload = EditTemplateVideo.CanChooseType ? EditTemplateVideo.IsVideoUpload : null,
                VideoPriority = EditTemplateVideo.Priority,
                StartDate = EditTemplateTaskStartDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
                DueDate = EditTemplateTaskDueDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
                UploadFolderNodeId = SelectedTemplateTaskFolder?.Id ?? string.Empty
            }, DepartmentId);
        await LoadProjectTemplateAsync();
    }, "Görev kaydedildi.");

    [RelayCommand]
    private Task DeleteTemplateTaskAsync(TemplateTaskRow? row) => RunAsync(async () =>
    {
        var target = row ?? SelectedTemplateTask;
        if (target is null)
        {
            return;
        }

        await _services.ApiClient.DeleteDefaultProjectTemplateTaskAsync(target.Id, DepartmentId);
        // Clearing the selection first means the reload keeps the section but picks its first
        // task.
        if (SelectedTemplateTask?.Id == target.Id)
        {
            SelectedTemplateTask = null;
        }

        await LoadProjectTemplateAsync();
    }, "Görev silindi.");

    [RelayCommand]
    private Task AddBoardColumnAsync() => RunAsync(async () =>
    {
        if (string.IsNullOrWhiteSpace(NewBoardColumnLabel))
        {
            return;
        }

        var label = NewBoardColumnLabel.Trim();
        // Aynı adla iki kolon kimliği üretmemek için önceden kontrol et.
        var columnId = BoardColumnTemplate.ToColumnId(label);
        // The id is checked against the loaded columns before any request; the exception goes to
        // RunAsync, and nothing is created.
        if (BoardColumnTemplate.IsColumnIdTaken(TemplateBoardColumns, columnId, null))
        {
            throw new InvalidOperationException(
                $"'{columnId}' kolon kimliği bu departmanda zaten var.");
        }

        await _services.ApiClient.CreateDefaultBoardColumnAsync(
            new AdminDefaultBoardColumnCreateRequest
            {
                ColumnId = columnId,
                Label = label,
                SortOrder = BoardColumnTemplate.NextSortOrder(TemplateBoardColumns.ToList()),
                IsDoneColumn = TemplateBoardColumns.Count == 0,
                DepartmentId = DepartmentId
            });
        NewBoardColumnLabel = string.Empty;
        await LoadBoardColumnsAsync();
    }, "Kolon eklendi.");

    [RelayCommand]
    private Task SaveBoardColumnAsync(BoardColumnTemplateRow? row) => RunAsync(async () =>
    {
        if (row is null || string.IsNullOrWhiteSpace(row.Label))
        {
            return;
        }

        // A blank column id is regenerated from the label; otherwise the typed id is trimmed and
        // kept.
        var columnId = string.IsNullOrWhiteSpace(row.ColumnId)
            ? BoardColumnTemplate.ToColumnId(row.Label)
            : row.ColumnId.Trim();
        // Passing row.Id excludes the row itself, so saving a column under its own unchanged id
        // does not count as a clash.
        if (BoardColumnTemplate.IsColumnIdTaken(TemplateBoardColumns, columnId, row.Id))
        {
            throw new InvalidOperationException(
                $"'{columnId}' kolon kimliği bu departmanda zaten var.");
        }

        await _services.ApiClient.UpdateDefaultBoardColumnAsync(
            row.Id,
            new AdminDefaultBoardColumnUpdateRequest
            {
                ColumnId = columnId,
                Label = row.Label.Trim(),
                SortOrder = row.SortOrder
            }, DepartmentId);
        await LoadBoardColumnsAsync();
    }, "Kolon kaydedildi.");

    [RelayCommand]
    private Task SetDoneBoardColumnAsync(BoardColumnTemplateRow? row) => RunAsync(async () =>
    {
        // A row with no server id cannot be updated, so it is ignored.
        if (row is null || string.IsNullOrWhiteSpace(row.Id))
        {
            return;
        }

        // Local rows are updated before the request, and only this row is sent with IsDoneColumn
        // set; the reload then shows the state the server stored.
        BoardColumnTemplate.SelectDoneColumn(TemplateBoardColumns, row);
        await _services.ApiClient.UpdateDefaultBoardColumnAsync(
            row.Id,
            new AdminDefaultBoardColumnUpdateRequest { IsDoneColumn = true },
            DepartmentId);
        await LoadBoardColumnsAsync();
    }, "Bitiş kolonu değiştirildi.");

    [RelayCommand]
    private Task DeleteBoardColumnAsync(BoardColumnTemplateRow? row) => RunAsync(async () =>
    {
        if (row is null)
        {
            return;
        }

        await _services.ApiClient.DeleteDefaultBoardColumnAsync(row.Id, DepartmentId);
        // Reloading also recomputes BoardColumnMessage for the remaining columns.
        await LoadBoardColumnsAsync();
    }, "Kolon silindi.");

    [RelayCommand]
    private Task RefreshProjectTemplateAsync() => RunAsync(LoadProjectTemplateAsync, "Şablon yenilendi.");

    public IReadOnlyList<string> TemplateColorKeys => SectionColorPalette.ColorKeys;

    public bool HasRoles => Roles.Count > 0;
    public bool HasSelectedRole => SelectedRole is not null;
    /// <summary>
    /// The system admin role is shown read-only; CanEditSelectedRole is its negation whenever a
    /// role is selected.
    /// </summary>
    public bool IsSelectedRoleReadOnly => SelectedRole?.IsSystemAdmin == true;
    public bool CanEditSelectedRole => SelectedRole is not null && !SelectedRole.IsSystemAdmin;
    public bool CanAddRole => !IsBusy && !string.IsNullOrWhiteSpace(NewRoleName);
    public bool CanSaveRole => !IsBusy && CanEditSelectedRole && !string.IsNullOrWhiteSpace(EditRoleName);
    public bool CanSaveRolePermissions => !IsBusy && CanEditSelectedRole && HasRolePermissionChanges;
    public bool CanSaveRoleControls => !IsBusy && CanEditSelectedRole && HasRoleControlChanges;
    public bool CanMoveRole => !IsBusy && CanEditSelectedRole;
    /// <summary>
    /// With no color chosen, a null key is passed to Resolve.
    /// </summary>
    public IBrush RolePreviewBrush => SectionColorPalette.Resolve(SelectedRoleColorOption?.Key).Bar;
    public IBrush RolePreviewBackground => SectionColorPalette.Resolve(SelectedRoleColorOption?.Key).SoftBackground;
    public IBrush RolePreviewBorder => SectionColorPalette.Resolve(SelectedRoleColorOption?.Key).Border;
    /// <summary>
    /// Falls back to the account icon when no icon option is selected.
    /// </summary>
    public MaterialIconKind RolePreviewIconKind => SelectedRoleIconOption?.Kind ?? MaterialIconKind.Account;

    /// <summary>
    /// Only the "admin:access" grant on the system admin role is locked; every other grant, on any
    /// role, stays editable.
    /// </summary>
    private static bool IsLockedGrant(AdminRole role, string permissionKey) =>
        role.IsSystemAdmin && permissionKey == "admin:access";
}
