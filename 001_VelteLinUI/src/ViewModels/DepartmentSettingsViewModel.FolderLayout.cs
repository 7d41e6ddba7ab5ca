/*
 * Holds the state of the department settings dialog: which tab is shown, which tabs the
 * department's enabled features allow, and the editing workflow for the folder layout tree. Open
 * loads a Department into the form fields and resets the tab availability flags, and tab changes
 * are checked against busy state and feature gates. Folder edits go through RunFolderAsync into
 * RunAsync, which drops an action while another is running, sets a status or error message, and
 * turns HTTP failures into Turkish text. Each successful edit reloads the tree through
 * LoadFolderLayoutAsync. The rest of the class declares the collections and input fields behind
 * the features, members, naming, template, roles, stops and tags tabs.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Api;
using VelteLin.Core.Models;
using Material.Icons;
using System.Collections.ObjectModel;
using VelteLin.UI.ViewModels.Components;
using VelteLin.Core;
using System.Net.Http;

namespace VelteLin.UI.ViewModels;

public sealed partial class DepartmentSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// The callback is only invoked through NotifyShellAsync, which ignores any exception it
    /// throws.
    /// </summary>
    public DepartmentSettingsViewModel(AppServices services, Func<Task> onDepartmentChanged)
    {
        _services = services;
        _onDepartmentChanged = onDepartmentChanged;
    }

    public bool ShowGeneral => ActiveTab == TabGeneral;
    public bool ShowFeatures => ActiveTab == TabFeatures;
    public bool ShowMembers => ActiveTab == TabMembers;
    public bool ShowTags => ActiveTab == TabTags;
    public bool ShowRoles => ActiveTab == TabRoles;
    public bool ShowStops => ActiveTab == TabStops;
    /// <summary>
    /// The stops tab only exists for departments that enabled the project.stops feature.
    /// </summary>
    public bool CanShowStops => Has("project.stops");

    public bool ShowProjectTemplate => ActiveTab == TabProjectTemplate;
    public bool ShowNavLabels => ActiveTab == TabNavLabels;
    /// <summary>
    /// One flag covers both folder tabs, so the same tree view serves the project and the
    /// department layouts; IsDepartmentFolderLayout tells them apart.
    /// </summary>
    public bool ShowFolders => ActiveTab is TabFolders or TabDepartmentFolders;
    /// <summary>True for the department root layout; false for per-project folders.</summary>
    public bool IsDepartmentFolderLayout => ActiveTab == TabDepartmentFolders;
    public bool ShowFolderRules => ActiveTab == TabFolderRules;
    public bool ShowNaming => ActiveTab == TabNaming;

    /// <summary>
    /// With no Department loaded this returns false, so every feature-gated tab reports
    /// unavailable, for example after Close.
    /// </summary>
    private bool Has(string featureKey) => Department?.EnabledFeatures.Contains(featureKey) ?? false;

    /// <summary>
    /// The project-folder tab only shows when the department opted into the folder system.
    /// </summary>
    public bool CanShowFolders => Has("files.folder_template");
    public bool CanShowDepartmentFolders => Has("files.department_folders");
    /// <summary>
    /// Folder rules also need the project folder feature: a department with only files.folder_rules
    /// enabled gets no rules tab.
    /// </summary>
    public bool CanShowFolderRules => CanShowFolders && Has("files.folder_rules");
    /// <summary>The Naming tab hosts stages (animation.naming_standard) and patterns
    /// (files.naming_rules); show it when either feature is active.</summary>
    public bool CanShowNaming => ShowNamingStages || ShowNamingPatterns;
    public bool ShowNamingStages => Has("animation.naming_standard");
    public bool ShowNamingPatterns => Has("files.naming_rules");

    /// <summary>
    /// Tabs without a feature gate fall through to true, and so does any unknown string, so only
    /// gated tabs whose feature is off are refused here.
    /// </summary>
    private bool TabIsAvailable(string tab) => tab switch
    {
        TabStops => CanShowStops,
        TabFolders => CanShowFolders,
        TabDepartmentFolders => CanShowDepartmentFolders,
        TabFolderRules => CanShowFolderRules,
        TabNaming => CanShowNaming,
        _ => true,
    };

    /// <summary>
    /// The CanShow and naming flags are computed from Department and have no backing fields, so
    /// they are raised by hand whenever the department changes.
    /// </summary>
    private void RefreshTabAvailability()
    {
        OnPropertyChanged(nameof(CanShowStops));
        OnPropertyChanged(nameof(CanShowFolders));
        OnPropertyChanged(nameof(CanShowDepartmentFolders));
        OnPropertyChanged(nameof(CanShowFolderRules));
        OnPropertyChanged(nameof(CanShowNaming));
        OnPropertyChanged(nameof(ShowNamingStages));
        OnPropertyChanged(nameof(ShowNamingPatterns));
        // If the current tab is now gated off it falls back to General; for example, Stops stays
        // active only if the new department also has project.stops.
        if (!TabIsAvailable(ActiveTab))
            ActiveTab = TabGeneral;
    }
    /// <summary>
    /// A message made only of whitespace counts as no message.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool HasStatus => !string.IsNullOrWhiteSpace(StatusMessage);

    public void Open(Department department)
    {
        // Department is assigned first so the feature checks in RefreshTabAvailability read the
        // new department's features.
        Department = department;
        // Clearing the loaded-tab record makes every tab load again for the new department instead
        // of keeping the previous one's data.
        _loadedTabs.Clear();
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        Name = department.Name ?? string.Empty;
        Code = department.Code ?? string.Empty;
        Description = department.Description ?? string.Empty;
        // An empty or whitespace Color falls back to "slate", the same default the field starts
        // with.
        SelectedColor = string.IsNullOrWhiteSpace(department.Color) ? "slate" : department.Color;
        OnPropertyChanged(nameof(Department));
        OnPropertyChanged(nameof(DepartmentId));
        OnPropertyChanged(nameof(Title));
        RefreshTabAvailability();
        IsOpen = true;
        // General is selected even when the previous tab is still available, so each opening
        // starts on the same tab.
        ActiveTab = TabGeneral;
        // Both loads are started without being awaited, so Open returns before their data arrives.
        EnsureTabLoadedAsync(TabGeneral);
        RefreshLogoPreviewAsync();
    }

    [RelayCommand]
    private void Close()
    {
        IsOpen = false;
        // Clearing Department makes RunAsync refuse to run and turns every feature-gated tab off.
        Department = null;
    }

    [RelayCommand]
    private void SelectTab(string tab)
    {
        // Tab changes are ignored while an action is running, and blank or feature-disabled tabs
        // are ignored at any time.
        if (!IsBusy && !string.IsNullOrWhiteSpace(tab) && TabIsAvailable(tab))
            ActiveTab = tab;
    }

    private async Task RunAsync(Func<Task> action, string successMessage)
    {
        // A call made while another action is running is dropped rather than queued, and nothing
        // runs without a department.
        if (Department is null || IsBusy)
            return;
        IsBusy = true;
        // Both messages are cleared first, so afterwards at most one of them is set: the success
        // text or the exception message.
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        try
        {
            await action();
            StatusMessage = successMessage;
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
        finally
        {
            // Runs on success and on failure, so a thrown action never leaves the dialog stuck in
            // the busy state.
            IsBusy = false;
        }
    }

    private async Task NotifyShellAsync()
    {
        // Any exception from the constructor's callback is discarded, so it never shows up as an
        // error message in this dialog.
        try
        {
            await _onDepartmentChanged();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Tab keys are compared ordinally; Open clears the set for each department.
    /// </summary>
    private readonly HashSet<string> _loadedTabs = new(StringComparer.Ordinal);

    [ObservableProperty]
    private string _errorMessage = string.Empty;
    [ObservableProperty]
    private string _statusMessage = string.Empty;
    [ObservableProperty]
    private string _activeTab = TabGeneral;
    public ObservableCollection<FolderLayoutRow> FolderRows { get; } = [];
    /// <summary>
    /// The first option's null value is what SaveFolderSettingsAsync sends as SystemRole to clear a
    /// folder's role; the other values are role codes the server validates.
    /// </summary>
    public ObservableCollection<FolderSettingOption> FolderRoleOptions { get; } =
    [
        new(null, "Rol yok"),
        new("revisions", "Revizyon dosyaları"),
        new("scene_plan_parent", "Sahne planları"),
        new("archive_root", "Arşiv kökü"),
    ];
    /// <summary>
    /// Starts with only the null option; LoadFolderLayoutAsync rebuilds it on each reload.
    /// </summary>
    public ObservableCollection<FolderSettingOption> FolderStageOptions { get; } =
    [
        new(null, "Aşama yok"),
    ];

    /// <summary>Folder → writer-role rows.</summary>
    public ObservableCollection<FolderWriteRoleRow> WriteRoleRows { get; } = [];
    /// <summary>Archive destination mappings.</summary>
    public ObservableCollection<ArchiveMappingRow> ArchiveRows { get; } = [];
    /// <summary>Destination picker options — every folder defined in the department layout.</summary>
    public ObservableCollection<FolderNodeOption> ArchiveFolderOptions { get; } = [];

    /// <summary>
    /// FolderRows holds the top-level rows, with children reached through Flatten, so this checks
    /// only for at least one root. LoadFolderLayoutAsync raises its change notice by hand.
    /// </summary>
    public bool HasFolderRows => FolderRows.Count > 0;
    public bool HasSelectedFolderRow => SelectedFolderRow is not null;
    /// <summary>
    /// Folder role and stage settings are offered only for the project layout, never for the
    /// department root layout.
    /// </summary>
    public bool ShowFolderBehavior => HasSelectedFolderRow && !IsDepartmentFolderLayout;
    public string FolderLayoutDescription => IsDepartmentFolderLayout
        ? "Bu klasörler bölüm ve projelerden bağımsız olarak departman kökünde oluşur. Ekleme, adlandırma ve taşıma işlemleri hemen uygulanır."
        : "Bu departmanda açılan her proje bu ağaçtan kurulur. Alt klasör ekleyebilir, adını ve görevini değiştirebilir veya klasörü taşıyabilirsiniz.";
    public string FolderDeleteHint => IsDepartmentFolderLayout
        ? "Yalnızca düzen tanımı kaldırılır. Oluşturulmuş klasörler ve içindeki dosyalar korunur."
        : "Bu işlem geri alınamaz. Yalnızca şablonu değiştirir; daha önce açılmış projelerin klasörlerine dokunmaz.";
    public bool HasWriteRoleRows => WriteRoleRows.Count > 0;
    public bool HasArchiveRows => ArchiveRows.Count > 0;
    public bool ShowFolderDeleteConfirm => FolderPendingDelete is not null;
    /// <summary>
    /// Example: a row with DescendantCount 3 gets the question naming 3 subfolders, a row with 0
    /// gets the short form, and no pending row gives an empty string.
    /// </summary>
    public string FolderDeleteQuestion => FolderPendingDelete is { } row
        ? row.DescendantCount != 0
            ? $"“{row.Name}” klasörü ve içindeki {row.DescendantCount} alt klasör silinsin mi?"
            : $"“{row.Name}” klasörü silinsin mi?"
        : string.Empty;

    [ObservableProperty]
    private string _newRootFolderName = string.Empty;

    private async Task LoadFolderLayoutAsync()
    {
        // The department id and layout scope are captured before the request so a stale response
        // can be recognised after each await.
        var departmentId = DepartmentId;
        var layoutScope = IsDepartmentFolderLayout ? "department" : "project";
        var tree = await _services.ApiClient.GetDefaultFolderTemplateAsync(departmentId, layoutScope: layoutScope);
        // If the dialog switched department or folder tab while the request was in flight, for
        // example from project to department folders, the result is discarded.
        if (DepartmentId != departmentId
            || layoutScope != (IsDepartmentFolderLayout ? "department" : "project"))
            return;
        FolderStageOptions.Clear();
        FolderStageOptions.Add(new FolderSettingOption(null, "Aşama yok"));
        // Stage options are loaded only for the project layout, and only when the department uses
        // naming stages.
        if (ShowNamingStages && !IsDepartmentFolderLayout)
        {
            var namingStages = await _services.ApiClient.ListNamingStagesAsync(DepartmentId);
            foreach (var stage in namingStages)
                FolderStageOptions.Add(new FolderSettingOption(
                    stage.Code, $"{stage.Code} · {stage.Label}"));
        }
        // Checked again because the stage request is a second await during which the department or
        // tab could change.
        if (DepartmentId != departmentId
            || layoutScope != (IsDepartmentFolderLayout ? "department" : "project"))
            return;
        // Selection and collapsed state are read from the old rows before they are cleared, so a
        // reload keeps the same branches folded and the same folder selected by Id.
        var selectedId = SelectedFolderRow?.Id;
        var collapsed = FolderLayoutTree.CollapsedIds(FolderRows);
        FolderRows.Clear();
        foreach (var row in FolderLayoutTree.Build(tree, collapsed))
            FolderRows.Add(row);
        OnPropertyChanged(nameof(HasFolderRows));
        // If the selected folder no longer exists, for example after a delete, no row matches and
        // the selection becomes null.
        SelectedFolderRow = FolderLayoutTree.Flatten(FolderRows)
            .FirstOrDefault(row => row.Id == selectedId);
    }

    [RelayCommand]
    private void SelectFolderRow(FolderLayoutRow row) => SelectedFolderRow = row;

    [RelayCommand]
    private Task SaveFolderSettingsAsync()
    {
        // Without a selected row there is nothing to save, so no request is sent.
        if (SelectedFolderRow is not { } row)
            return Task.CompletedTask;
        return RunFolderAsync(async () =>
        {
            await _services.ApiClient.UpdateDefaultFolderTemplateNodeSettingsAsync(row.Id,
                new AdminDefaultFolderTemplateNodeSettingsRequest
                {
                    SystemRole = SelectedFolderRoleOption?.Value,
                    NamingStageCode = ShowNamingStages
                        ? SelectedFolderStageOption?.Value
                        : row.NamingStageCode,
                });
            await LoadFolderLayoutAsync();
        }, "Klasör davranışı kaydedildi.");
    }

    /// <summary>Runs a folder-tree action and re-raises failures in Turkish.</summary>
    private Task RunFolderAsync(Func<Task> action, string successMessage) =>
        RunAsync(async () =>
        {
            // Only HttpRequestException messages are translated; any other exception reaches
            // RunAsync unchanged.
            try
            {
                await action();
            }
            catch (HttpRequestException exception)
            {
                // The translated text becomes the message RunAsync shows, and the original
                // exception is kept as the inner exception.
                throw new InvalidOperationException(TranslateFolderError(exception.Message), exception);
            }
        }, successMessage);

    /// <summary>
    /// The whole exception message must equal one of these strings exactly (ordinal match); any
    /// other text, including a longer message, is passed through unchanged.
    /// </summary>
    private static string TranslateFolderError(string detail) => detail switch
    {
        "A folder with this name already exists at this level" => "Bu adda bir klasör aynı seviyede zaten var.",
        "Folder node cannot be moved under its descendant" => "Bir klasör kendi altındaki bir klasörün içine taşınamaz.",
        "Folder node cannot be its own parent" => "Bir klasör kendi altına taşınamaz.",
        "Folder name is required" => "Klasör adı boş olamaz.",
        "Folder layouts cannot be mixed" => "Klasörler farklı düzenler veya departmanlar arasında taşınamaz.",
        "Managed folder is outside the department layout" => "Klasör departman düzeni dışında; konumunu Dosyalar ekranından kontrol edin.",
        "Unknown system_role" => "Bilinmeyen klasör rolü.",
        "System role already assigned in this department" => "Bu rol başka bir klasöre atanmış.",
        "Unknown naming stage for department" => "Aşama kodu bu departmanda bulunamadı.",
        _ => detail,
    };

    /// <summary>At most one inline editor is open at a time across the whole tree.</summary>
    private void CloseFolderEditors()
    {
        // Resets the root editor and every row's editors across the whole depth of the tree,
        // discarding any name typed but not committed.
        IsAddingRootFolder = false;
        NewRootFolderName = string.Empty;
        foreach (var row in FolderLayoutTree.Flatten(FolderRows))
        {
            row.IsAddingChild = false;
            row.NewChildName = string.Empty;
            row.IsRenaming = false;
        }
    }

    [RelayCommand]
    private void BeginAddRootFolder()
    {
        // Other open editors are closed first so only one inline editor is open at a time.
        CloseFolderEditors();
        IsAddingRootFolder = true;
    }

    [RelayCommand]
    private void CancelAddRootFolder()
    {
        IsAddingRootFolder = false;
        NewRootFolderName = string.Empty;
    }

    [RelayCommand]
    private Task CommitAddRootFolderAsync()
    {
        // A blank name closes the editor without contacting the server.
        if (string.IsNullOrWhiteSpace(NewRootFolderName))
        {
            CancelAddRootFolder();
            return Task.CompletedTask;
        }
        return RunFolderAsync(async () =>
        {
            // Root folders carry the department id and the active layout scope; child folders send
            // only ParentId.
            await _services.ApiClient.CreateDefaultFolderTemplateNodeAsync(
                new AdminDefaultFolderTemplateNodeCreateRequest
                {
                    Name = NewRootFolderName.Trim(),
                    DepartmentId = DepartmentId,
                    LayoutScope = IsDepartmentFolderLayout ? "department" : "project",
                });
            // The editor closes only after the create succeeds; on failure it stays open with the
            // typed name so the user can correct it.
            CancelAddRootFolder();
            await LoadFolderLayoutAsync();
        }, "Kök klasör eklendi.");
    }

    [RelayCommand]
    private void BeginAddChildFolder(FolderLayoutRow? row)
    {
        // Rows with CanEdit false cannot get children, and the command does nothing for them.
        if (row is null || !row.CanEdit)
            return;
        CloseFolderEditors();
        // The row is selected too, so the behaviour panel follows the folder being edited.
        SelectedFolderRow = row;
        row.IsAddingChild = true;
    }

    [RelayCommand]
    private void CancelAddChildFolder(FolderLayoutRow? row)
    {
        if (row is null)
            return;
        row.IsAddingChild = false;
        row.NewChildName = string.Empty;
    }

    [RelayCommand]
    private Task CommitAddChildFolderAsync(FolderLayoutRow? row)
    {
        // A missing row or a blank name just closes the child editor without a request.
        if (row is null || string.IsNullOrWhiteSpace(row.NewChildName))
        {
            CancelAddChildFolder(row);
            return Task.CompletedTask;
        }
        // The trimmed name is captured before the request starts, and the editor closes only after
        // the create succeeds.
        var name = row.NewChildName.Trim();
        return RunFolderAsync(async () =>
        {
            await _services.ApiClient.CreateDefaultFolderTemplateNodeAsync(
                new AdminDefaultFolderTemplateNodeCreateRequest
                {
                    Name = name,
                    ParentId = row.Id,
                });
            CancelAddChildFolder(row);
            await LoadFolderLayoutAsync();
        }, "Alt klasör eklendi.");
    }

    [RelayCommand]
    private void BeginRenameFolder(FolderLayoutRow? row)
    {
        if (row is null || !row.CanEdit)
            return;
        CloseFolderEditors();
        SelectedFolderRow = row;
        // The rename box starts from the current name, so committing it unchanged sends nothing.
        row.RenameText = row.Name;
        row.IsRenaming = true;
    }

    [RelayCommand]
    private void CancelRenameFolder(FolderLayoutRow? row)
    {
        if (row is null)
            return;
        row.IsRenaming = false;
        row.RenameText = row.Name;
    }

    [RelayCommand]
    private Task CommitRenameFolderAsync(FolderLayoutRow? row)
    {
        if (row is null || string.IsNullOrWhiteSpace(row.RenameText))
        {
            CancelRenameFolder(row);
            return Task.CompletedTask;
        }
        var name = row.RenameText.Trim();
        // Compared after trimming and ordinally: "Renders " against "Renders" sends no request,
        // but "renders" does.
        if (string.Equals(name, row.Name, StringComparison.Ordinal))
        {
            CancelRenameFolder(row);
            return Task.CompletedTask;
        }
        return RunFolderAsync(async () =>
        {
            await _services.ApiClient.UpdateDefaultFolderTemplateNodeAsync(row.Id,
                new AdminDefaultFolderTemplateNodeUpdateRequest { Name = name });
            // Only reached when the update succeeds; on failure the rename editor stays open with
            // the typed text.
            row.IsRenaming = false;
            await LoadFolderLayoutAsync();
        }, "Klasör yeniden adlandırıldı.");
    }

    [RelayCommand]
    private Task MoveFolderUpAsync(FolderLayoutRow? row) => MoveFolderAsync(row, -1);

    [RelayCommand]
    private Task MoveFolderDownAsync(FolderLayoutRow? row) => MoveFolderAsync(row, 1);

    /// <summary>Swaps a sibling's order with its neighbour; siblings keep normalised order.</summary>
    private Task MoveFolderAsync(FolderLayoutRow? row, int delta)
    {
        // Rows that cannot move in the requested direction, such as the first row moving up,
        // return without a request.
        if (row is null || (delta < 0 ? !row.CanMoveUp : !row.CanMoveDown))
            return Task.CompletedTask;
        return RunFolderAsync(async () =>
        {
            await _services.ApiClient.UpdateDefaultFolderTemplateNodeAsync(row.Id,
                new AdminDefaultFolderTemplateNodeUpdateRequest
                {
                    SortOrder = row.SortOrder + delta,
                });
            await LoadFolderLayoutAsync();
        }, "Sıra güncellendi.");
    }

    /// <summary>Nests a row under <paramref name="newParent"/>, dropped from the tree.</summary>
    public Task MoveFolderUnderAsync(FolderLayoutRow row, FolderLayoutRow newParent)
    {
        // Drops that CanDrop rejects make no request; server-side refusals, such as moving under a
        // descendant, still come back as translated errors.
        if (!FolderLayoutTree.CanDrop(row, newParent))
            return Task.CompletedTask;
        return MoveFolderToParentAsync(row, newParent.Id);
    }

    /// <summary>Promotes a row to a root folder, dropped on empty tree space.</summary>
    public Task MoveFolderToRootAsync(FolderLayoutRow row)
    {
        if (!FolderLayoutTree.CanDropAtRoot(row))
            return Task.CompletedTask;
        return MoveFolderToParentAsync(row, null);
    }

    /// <summary>
    /// A null parentId moves the node to the root level.
    /// </summary>
    private Task MoveFolderToParentAsync(FolderLayoutRow row, string? parentId) =>
        RunFolderAsync(async () =>
        {
            await _services.ApiClient.MoveDefaultFolderTemplateNodeAsync(row.Id,
                new AdminDefaultFolderTemplateNodeMoveRequest { ParentId = parentId });
            await LoadFolderLayoutAsync();
        }, "Klasör taşındı.");

    [RelayCommand]
    private void RequestDeleteFolder(FolderLayoutRow? row)
    {
        if (row is null || !row.CanEdit)
            return;
        // Only marks the row; nothing is deleted until ConfirmDeleteFolderAsync runs.
        FolderPendingDelete = row;
    }

    [RelayCommand]
    private void CancelDeleteFolder() => FolderPendingDelete = null;

    [RelayCommand]
    private Task ConfirmDeleteFolderAsync()
    {
        if (FolderPendingDelete is not { } target)
            return Task.CompletedTask;
        return RunFolderAsync(async () =>
        {
            await _services.ApiClient.DeleteDefaultFolderTemplateNodeAsync(target.Id);
            // The pending row and the selection are cleared only after the delete succeeds; on
            // failure the confirmation stays visible next to the error.
            FolderPendingDelete = null;
            SelectedFolderRow = null;
            await LoadFolderLayoutAsync();
        }, "Klasör silindi.");
    }

    /// <summary>
    /// The Features tab is not feature-gated in TabIsAvailable, so it is shown for every
    /// department.
    /// </summary>
    public ObservableCollection<DepartmentFeatureToggle> Features { get; } = [];

    /// <summary>Features grouped by their service domain — what the Features tab renders.</summary>
    public ObservableCollection<DepartmentFeatureGroup> FeatureGroups { get; } = [];

    public ObservableCollection<DepartmentMemberToggle> Members { get; } = [];
    /// <summary>Filtered, selectable users for the quick add-member panel.</summary>
    public ObservableCollection<DepartmentMemberToggle> MemberCandidates { get; } = [];
    private readonly List<DepartmentMemberToggle> _directory = [];

    [ObservableProperty]
    private string _name = string.Empty;
    [ObservableProperty]
    private string _code = string.Empty;
    [ObservableProperty]
    private string _description = string.Empty;
    [ObservableProperty]
    private string _selectedColor = "slate";
    [ObservableProperty]
    private string _memberFilter = string.Empty;

    /// <summary>
    /// These back the Naming tab, which CanShowNaming shows when either naming feature is enabled.
    /// </summary>
    public ObservableCollection<NamingStage> Stages { get; } = [];
    public ObservableCollection<NamingRuleRow> NamingRules { get; } = [];
    public ObservableCollection<AdminNamingRuleToken> NamingTokens { get; } = [];
    [ObservableProperty]
    private string _episodeCodePrefix = "KU";
    [ObservableProperty]
    private string _newStageCode = string.Empty;
    [ObservableProperty]
    private string _newStageLabel = string.Empty;
    [ObservableProperty]
    private string _newRuleExtensions = string.Empty;
    [ObservableProperty]
    private string _newRulePattern = string.Empty;
    [ObservableProperty]
    private string _newRuleDescription = string.Empty;
    [ObservableProperty]
    private string _checkFileName = string.Empty;
    [ObservableProperty]
    private string _checkResult = string.Empty;

    /// <summary>Department-wide labels for standard workspace navigation items.</summary>
    public ObservableCollection<NavLabelRow> NavLabels { get; } = [];

    /// <summary>Search/multi-select dependency picker for the template task being added.</summary>
    public SearchMultiSelectViewModel TemplateDependencyPicker { get; } = new()
    {
        Placeholder = "Önce tamamlanacak görev ara…",
        IconKind = MaterialIconKind.LinkVariant,
    };
    /// <summary>Video target defined on a newly typed template task; only used while video is on.</summary>
    public VideoTaskSettingsViewModel NewTemplateVideo { get; } = new();
    /// <summary>Video target of an expanded template task row; null while collapsed.</summary>
    public VideoTaskSettingsViewModel EditTemplateVideo { get; } = new();

    /// <summary>Template sections in display order, each holding its ordered tasks.</summary>
    public ObservableCollection<TemplateSectionRow> TemplateSections { get; } = [];
    /// <summary>Create targets available to task auto folder creation.</summary>
    public ObservableCollection<FolderNodeOption> TemplateTaskFolderOptions { get; } = [];
    /// <summary>Ordered, management-owned board columns/lanes for opened projects.</summary>
    public ObservableCollection<BoardColumnTemplateRow> TemplateBoardColumns { get; } = [];

    /// <summary>
    /// New fields hold the add forms' input and Edit fields the open editor's copy; both section
    /// colours default to "slate", the same default used for the department colour.
    /// </summary>
    [ObservableProperty]
    private string _newTemplateSectionName = string.Empty;
    [ObservableProperty]
    private string _newTemplateSectionColor = "slate";
    [ObservableProperty]
    private string _editTemplateSectionName = string.Empty;
    [ObservableProperty]
    private string _editTemplateSectionColor = "slate";
    [ObservableProperty]
    private string _newTemplateTaskTitle = string.Empty;
    [ObservableProperty]
    private string _editTemplateTaskTitle = string.Empty;
    [ObservableProperty]
    private string _newBoardColumnLabel = string.Empty;
    [ObservableProperty]
    private string _boardColumnMessage = string.Empty;

    /// <summary>Departman rolleri + izin ızgarası. Roller bu listede ham AdminRole olarak tutulur.</summary>
    public ObservableCollection<AdminRole> Roles { get; } = [];
    public ObservableCollection<RoleColorOption> RoleColorOptions { get; } = [];
    public ObservableCollection<RoleIconOption> RoleIconOptions { get; } = [];
    public ObservableCollection<RolePermissionRow> RolePermissionRows { get; } = [];
    public ObservableCollection<RoleControlOption> RoleControlOptions { get; } = [];
    private readonly List<AdminPermission> _permissions = [];

    [ObservableProperty]
    private string _newRoleName = string.Empty;
    [ObservableProperty]
    private string _newRoleDescription = string.Empty;
    [ObservableProperty]
    private string _editRoleName = string.Empty;
    [ObservableProperty]
    private string _editRoleDescription = string.Empty;

    /// <summary>Departman aşamaları & tarihleri (kartlar).</summary>
    public ObservableCollection<DepartmentStop> DepartmentStops { get; } = [];
    /// <summary>Dropdown kaynağı: şablon görevleri.</summary>
    public ObservableCollection<StopTemplateTaskOption> StopTemplateTasks { get; } = [];

    [ObservableProperty]
    private string _departmentStopName = string.Empty;

    /// <summary>
    /// The Tags tab is never gated by TabIsAvailable, so tags can be edited for every department.
    /// </summary>
    public ObservableCollection<AdminTag> Tags { get; } = [];
    [ObservableProperty]
    private string _newTagName = string.Empty;
}
