using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.UI.Controls;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels;

/// <summary>
/// ViewModel for a department's settings surface. Owns rename / code-edit
/// state plus the named-standards reference editor.
/// </summary>
public sealed partial class DepartmentSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// The source generator turns each field into a public property that raises PropertyChanged and
    /// calls a partial OnXChanged hook. The null! initialisers only quiet nullable warnings, so
    /// every string field is null until assigned, and bindings or hooks that run earlier will see
    /// null.
    /// </summary>
    [ObservableProperty] private string _newRootFolderName = null!;

    /// <summary>
    /// Single-click 'delete folder' request: row's Delete button sets
    /// this, OnFolderPendingDeleteChanged fires the confirmation dialog,
    /// confirm/cancel resolves and clears.
    /// </summary>
    [ObservableProperty] private FolderLayoutRow? _folderPendingDelete;

    /// <summary>
    /// Department name (H4 label).
    /// </summary>
    [ObservableProperty] private string _name = null!;

    /// <summary>Department code.</summary>
    [ObservableProperty] private string _code = null!;

    /// <summary>
    /// Free-text department description. Like the other strings, it starts as null rather than
    /// empty.
    /// </summary>
    [ObservableProperty] private string _description = null!;
    /// <summary>
    /// Colour currently picked for the department. It is held as text, so nothing here checks its
    /// format.
    /// </summary>
    [ObservableProperty] private string _selectedColor = null!;
    /// <summary>
    /// Bitmap shown as the logo preview; null means no logo is shown. Assigning a new bitmap raises
    /// a change notification but leaves the old instance as it was.
    /// </summary>
    [ObservableProperty] private Avalonia.Media.Imaging.Bitmap? _logoPreview;

    /// <summary>Filter text for the named-standards picker.</summary>
    [ObservableProperty] private string _memberFilter = null!;

    /// <summary>True when at least one unreferenced library entry is hidden by the
    /// current filter — drives the picker empty-state message.</summary>
    [ObservableProperty] private bool _hasHiddenCandidates;

    /// <summary>Enforce Naming toggle.</summary>
    [ObservableProperty] private bool _namingEnforced;

    /// <summary>Prefix rendered before "{N}" in generated episode codes
    /// (e.g. "NDS" → NDS1, NDS2, …).</summary>
    [ObservableProperty] private string _episodeCodePrefix = null!;

    /// <summary>Stage code for the new Stage being added (3+ alphanumeric,
    /// e.g. "002").</summary>
    [ObservableProperty] private string _newStageCode = null!;

    /// <summary>
    /// Display label for the Stage row being added, paired with NewStageCode.
    /// </summary>
    [ObservableProperty] private string _newStageLabel = null!;

    /// <summary>When checked, the new row lands as a Plan-level Stage folder
    /// on disk (not a department subfolder).</summary>
    [ObservableProperty] private bool _newStageIsPlanLevel;

    /// <summary>Extensions/alternation matched case-insensitively for the new
    /// NamingRule (e.g. "psd|tif").</summary>
    [ObservableProperty] private string _newRuleExtensions = null!;

    /// <summary>Anchored filename regex matched against each in-scope
    /// extension-bearing file's basename.</summary>
    [ObservableProperty] private string _newRulePattern = null!;

    /// <summary>Free-text rule description.</summary>
    [ObservableProperty] private string _newRuleDescription = null!;

    /// <summary>Filename for the input field in the per-rule dryrun-check block.</summary>
    [ObservableProperty] private string _checkFileName = null!;

    /// <summary>Result text shown below the input field (match descriptions or "no match").</summary>
    [ObservableProperty] private string _checkResult = null!;

    /// <summary>True when the most recent check returned at least one match;
    /// drives the green "works!" color on <see cref="CheckResult"/>.</summary>
    [ObservableProperty] private bool _checkPassed;

    /// <summary>Workspace-wide ceiling on FolderLayoutRow.NavLabel length,
    /// shown beside the "Nav Labels:" checkbox.</summary>
    [ObservableProperty] private int _navLabelMaxLength;

    /// <summary>Section whose tasks are currently shown in the Template.md
    /// override editor.</summary>
    [ObservableProperty] private TemplateSectionRow? _selectedTemplateSection;

    /// <summary>Task pre-selected in template mode.</summary>
    [ObservableProperty] private TemplateTaskRow? _selectedTemplateTask;

    /// <summary>Section name typed into the Add Section form.</summary>
    [ObservableProperty] private string _newTemplateSectionName = null!;

    /// <summary>Hex color typed into the Add Section form.</summary>
    [ObservableProperty] private string _newTemplateSectionColor = null!;

    /// <summary>Section name typed into the Edit form.</summary>
    [ObservableProperty] private string _editTemplateSectionName = null!;

    /// <summary>Section hex color typed into the Edit form.</summary>
    [ObservableProperty] private string _editTemplateSectionColor = null!;

    /// <summary>Index of the section currently loaded into the Edit
    /// form.</summary>
    [ObservableProperty] private int _editTemplateSectionIndex;

    /// <summary>0-based task index driving the Edit panel.</summary>
    [ObservableProperty] private int _editTemplateTaskIndex;

    /// <summary>Date pickers for the Add and Edit task forms.</summary>
    [ObservableProperty] private DateTime? _newTemplateTaskStartDate;
    /// <summary>
    /// Null means no date is picked. Nothing here enforces that the due date falls on or after the
    /// start date, so any such ordering must be checked where the task is created.
    /// </summary>
    [ObservableProperty] private DateTime? _newTemplateTaskDueDate;
    /// <summary>
    /// Start date for the task loaded into the Edit form. It is separate from the Add form's dates,
    /// so editing never changes what the Add form holds.
    /// </summary>
    [ObservableProperty] private DateTime? _editTemplateTaskStartDate;
    /// <summary>
    /// Due date for the task in the Edit form. Null means no due date is set.
    /// </summary>
    [ObservableProperty] private DateTime? _editTemplateTaskDueDate;

    /// <summary>Add-task form's title input.</summary>
    [ObservableProperty] private string _newTemplateTaskTitle = null!;
}
