/*
 * Holds the observable state behind a department settings view: string keys for each settings tab,
 * selection and edit state for the project template, role, stop and folder tabs, and the busy and
 * open flags. Each [ObservableProperty] field is turned by the CommunityToolkit.Mvvm source
 * generator into a public property that raises change notifications. Department and the two values
 * computed from it tolerate a null department, so bindings still get usable text before one is
 * assigned.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels;

public sealed partial class DepartmentSettingsViewModel : ViewModelBase
{
    private readonly AppServices _services;
    /// <summary>
    /// Kept as a Func&lt;Task&gt; rather than an Action so that invoking it returns a task the
    /// caller can await.
    /// </summary>
    private readonly Func<Task> _onDepartmentChanged;

    /// <summary>Sekme anahtarları — MainWindowViewModel.SelectDepartmentTabCommand ile eşleşir.</summary>
    public const string TabGeneral = "general";
    public const string TabFeatures = "features";
    public const string TabMembers = "members";
    public const string TabTags = "tags";
    public const string TabRoles = "roles";
    public const string TabStops = "stops";
    public const string TabProjectTemplate = "project-template";
    public const string TabNavLabels = "nav-labels";
    public const string TabFolders = "folders";
    public const string TabDepartmentFolders = "department-folders";
    public const string TabFolderRules = "folder-rules";
    public const string TabNaming = "naming";

    // Adlandırma adım ekleme/seçme state'i
    [ObservableProperty] private bool _namingEnforced;
    [ObservableProperty] private bool _newStageIsPlanLevel;
    [ObservableProperty] private bool _checkPassed;
    /// <summary>0 = sınırsız, aksi hâlde karakter üst sınırı (canlı sayaç için ViewModel'de tutulur).</summary>
    [ObservableProperty] private int _navLabelMaxLength;
    /// <summary>
    /// A plain field, not an observable property, so assigning it raises no change notification by
    /// itself.
    /// </summary>
    private IReadOnlyList<RoleColorOption> _departmentColors;

    /// <summary>Proje şablonu sekmesi (kolon + yapı + alanlar).</summary>
    [ObservableProperty] private TemplateSectionRow? _selectedTemplateSection;
    [ObservableProperty] private TemplateTaskRow? _selectedTemplateTask;
    [ObservableProperty] private int _editTemplateSectionIndex;
    [ObservableProperty] private int _editTemplateTaskIndex;
    [ObservableProperty] private DateTime? _newTemplateTaskStartDate;
    [ObservableProperty] private DateTime? _newTemplateTaskDueDate;
    [ObservableProperty] private DateTime? _editTemplateTaskStartDate;
    [ObservableProperty] private DateTime? _editTemplateTaskDueDate;
    [ObservableProperty] private FolderNodeOption? _selectedTemplateTaskFolder;

    /// <summary>Roller ve Oturum listesindeki aktif rol.</summary>
    [ObservableProperty] private AdminRole? _selectedRole;
    [ObservableProperty] private RoleColorOption? _selectedRoleColorOption;
    [ObservableProperty] private RoleIconOption? _selectedRoleIconOption;
    [ObservableProperty] private bool _hasRolePermissionChanges;
    [ObservableProperty] private bool _hasRoleControlChanges;

    [ObservableProperty] private DepartmentStop? _selectedDepartmentStop;
    [ObservableProperty] private bool _stopsLoaded;
    [ObservableProperty] private bool _hasHiddenCandidates;
    /// <summary>En fazla bu kadar departman adayı gösterilir (listbox şişmesini önler).</summary>
    private const int UnfilteredCandidateLimit = 12;
    /// <summary>
    /// Written with its full Avalonia namespace because the using directives above do not import
    /// Avalonia.Media.Imaging.
    /// </summary>
    [ObservableProperty] private Avalonia.Media.Imaging.Bitmap? _logoPreview;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// Has a non-nullable type, yet DepartmentId and Title below both handle the case where it is
    /// null.
    /// </summary>
    public Department Department { get; private set; }
    public string DepartmentId
    {
        // Returns string.Empty instead of null when no department is set, so consumers never
        // receive a null id.
        get => Department?.Id ?? string.Empty;
    }

    /// <summary>
    /// With no department this is just "Departman ayarları"; for a department named "Sales" it
    /// becomes "Sales · Departman ayarları".
    /// </summary>
    public string Title => Department == null ? "Departman ayarları" : $"{Department.Name} · Departman ayarları";

    [ObservableProperty] private FolderLayoutRow? _selectedFolderRow;
    [ObservableProperty] private FolderSettingOption? _selectedFolderRoleOption;
    [ObservableProperty] private FolderSettingOption? _selectedFolderStageOption;
    [ObservableProperty] private bool _isAddingRootFolder;
    [ObservableProperty] private FolderLayoutRow? _folderPendingDelete;
}
