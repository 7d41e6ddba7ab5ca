/*
 * Builds a project-by-section progress grid: one header per distinct section across all projects,
 * and one row per project whose cells show each section's status. SetProjects groups tasks by
 * project, derives ordered section keys and a change signature per project, rebuilds the headers
 * only when their keys, labels or the theme change, then reuses, replaces, moves or trims rows so
 * the row collection ends up in project order. Rows are rebuilt whenever headers change, because
 * cells are laid out in header order.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class ProgressMatrixViewModel : ObservableObject
{
    public string Title { get; init; } = "Proje ilerlemesi";
    /// <summary>
    /// Changes here also raise ShowEmptyProgress, since that flag is computed from this value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyProgress))]
    private bool _isLoadingProgress;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyProgress))]
    private string _error = "";
    public ObservableCollection<ProgressSectionHeaderViewModel> ProgressSections { get; } = new();
    public ObservableCollection<ProgressMatrixRowViewModel> ProgressRows { get; } = new();
    /// <summary>
    /// Fixed legend built from the light-theme status variants, whatever theme is active; the empty
    /// key and transparent brush mean the entries belong to no column.
    /// </summary>
    public IReadOnlyList<ProgressCellViewModel> ProgressLegend { get; } =
    [
        new("", ProgressStatusInfo.NotStarted(dark: false), Brushes.Transparent),
        new("", ProgressStatusInfo.InProgress(dark: false), Brushes.Transparent),
        new("", ProgressStatusInfo.CompletedApproved(dark: false), Brushes.Transparent),
    ];
    /// <summary>
    /// Null until the first SetProjects call, so the first call always counts as a theme change and
    /// fills the headers.
    /// </summary>
    private bool? _lastDarkTheme;
    private static readonly CultureInfo TurkishCulture = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Keys go through the same normalization as lookups, so "  Rig " and "RIG" both find Purple;
    /// labels not listed fall back to Slate.
    /// </summary>
    private static readonly Dictionary<string, SectionThemeColors> SectionHeaderColors =
        new(StringComparer.Ordinal)
        {
            [NormalizeSectionKey("Senaryo")] = SectionThemeColors.Green,
            [NormalizeSectionKey("Pilot ses")] = SectionThemeColors.Blue,
            [NormalizeSectionKey("Şarkı")] = SectionThemeColors.Rose,
            [NormalizeSectionKey("Konsept Tasarım")] = SectionThemeColors.Teal,
            [NormalizeSectionKey("Karakter Tasarımı")] = SectionThemeColors.Slate,
            [NormalizeSectionKey("Modelsheet")] = SectionThemeColors.Slate,
            [NormalizeSectionKey("Animatik")] = SectionThemeColors.Amber,
            [NormalizeSectionKey("Rig")] = SectionThemeColors.Purple,
            [NormalizeSectionKey("Props")] = SectionThemeColors.Rose,
            [NormalizeSectionKey("Lay Out")] = SectionThemeColors.Green,
            [NormalizeSectionKey("BG")] = SectionThemeColors.Slate,
            [NormalizeSectionKey("İllüstrasyon")] = SectionThemeColors.Purple,
            [NormalizeSectionKey("Animasyon")] = SectionThemeColors.Teal,
            [NormalizeSectionKey("Kabakurgu")] = SectionThemeColors.Amber,
            [NormalizeSectionKey("Seslendirme")] = SectionThemeColors.Blue,
            [NormalizeSectionKey("Müzik&fx&mix")] = SectionThemeColors.Yellow,
            [NormalizeSectionKey("Compositing")] = SectionThemeColors.Teal,
            [NormalizeSectionKey("Altyazı")] = SectionThemeColors.Blue,
            [NormalizeSectionKey("Outro")] = SectionThemeColors.Rose,
            [NormalizeSectionKey("Yayın Kopyası")] = SectionThemeColors.Slate,
        };
    /// <summary>
    /// Init-only; these stay null unless whoever creates the view model assigns them.
    /// </summary>
    public ICommand OpenProgressDetailCommand { get; init; } = null!;
    public ICommand OpenProgressProjectCommand { get; init; } = null!;
    public bool HasProgressRows => ProgressRows.Count > 0;
    /// <summary>
    /// True only when nothing is loading, no error text is set and there are no rows.
    /// </summary>
    public bool ShowEmptyProgress => !IsLoadingProgress && Error.Length == 0 && !HasProgressRows;
    public string ProgressProjectCountLabel => $"{ProgressRows.Count} proje";

    public void SetProjects(
        IReadOnlyList<Project> projects,
        IReadOnlyList<ProjectTask> tasks,
        Func<Project, bool> canOpenSettings)
    {
        var dark = SectionColorPalette.IsDarkThemeActive();
        // Tasks are bucketed once by ProjectId so each project looks up its own list instead of
        // scanning all tasks.
        var tasksByProject = tasks.GroupBy(task => task.ProjectId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
        var rowSources = projects.Select(project =>
        {
            var projectTasks = tasksByProject.GetValueOrDefault(project.Id) ?? new List<ProjectTask>();
            var orderedSections = project.Sections
                .OrderBy(section => section.SortOrder)
                .ThenBy(section => section.Id, StringComparer.Ordinal)
                .ToList();
            var knownSectionIds = orderedSections.Select(section => section.Id).ToHashSet(StringComparer.Ordinal);
            var sectionNames = orderedSections.Select(section => section.Name).ToList();
            // Tasks with no section, or pointing at a section the project doesn't define, get an
            // extra trailing column.
            if (projectTasks.Any(task => task.SectionId is null || !knownSectionIds.Contains(task.SectionId)))
                sectionNames.Add("Section atanmamış");

            var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
            // Repeated names get a per-name counter, so two sections called "Rig" become keys
            // "rig:0" and "rig:1" and stay separate columns.
            var sections = sectionNames.Select(sectionName =>
            {
                var normalized = NormalizeSectionKey(sectionName);
                occurrences.TryGetValue(normalized, out var occurrence);
                occurrences[normalized] = occurrence + 1;
                return (Key: $"{normalized}:{occurrence}", Label: sectionName);
            }).ToList();

            return (
                Project: project,
                Tasks: projectTasks,
                Sections: sections,
                SourceSignature: SourceSignature(project, projectTasks, canOpenSettings(project), dark));
        }).ToList();

        var headers = new List<ProgressSectionHeaderViewModel>();
        // Headers keep first-seen order across projects; a key shared by several projects yields a
        // single column.
        foreach (var section in rowSources.SelectMany(row => row.Sections).DistinctBy(section => section.Key))
        {
            var colors = SectionHeaderColors.TryGetValue(
                NormalizeSectionKey(section.Label), out var themeColors
            ) ? themeColors.ForTheme(dark) : SectionThemeColors.Slate.ForTheme(dark);
            headers.Add(new ProgressSectionHeaderViewModel(
                section.Key, section.Label, colors.Header, colors.Background, colors.Foreground));
        }

        // Only key and label are compared; colors can differ only with the theme, and a theme
        // change is caught by the first test.
        var headersChanged = _lastDarkTheme != dark || ProgressSections.Count != headers.Count ||
            ProgressSections.Zip(headers).Any(pair =>
                pair.First.Key != pair.Second.Key || pair.First.Label != pair.Second.Label);
        if (headersChanged)
        {
            // Cleared and refilled rather than patched, since row cells are matched to headers by
            // position.
            ProgressSections.Clear();
            foreach (var header in headers) ProgressSections.Add(header);
        }
        _lastDarkTheme = dark;

        var existingRows = ProgressRows.ToDictionary(row => row.ProjectId, StringComparer.Ordinal);
        for (var targetIndex = 0; targetIndex < rowSources.Count; targetIndex++)
        {
            var source = rowSources[targetIndex];
            var project = source.Project;
            var canOpen = canOpenSettings(project);

            // A row is kept as-is only when the columns are unchanged and every field that feeds
            // its cells, including theme and open permission, is identical.
            if (!headersChanged && existingRows.TryGetValue(project.Id, out var reusable) &&
                reusable.SourceSignature == source.SourceSignature)
            {
                // Index -1 means the row was removed from the collection in an earlier step, so it
                // is inserted back at its target position.
                var reusableIndex = ProgressRows.IndexOf(reusable);
                if (reusableIndex < 0) ProgressRows.Insert(targetIndex, reusable);
                else if (reusableIndex != targetIndex) ProgressRows.Move(reusableIndex, targetIndex);
                continue;
            }

            var detail = new ProductionDetailViewModel(project.Name);
            detail.SetRows(project.Sections, source.Tasks, project.IsCompleted);
            detail.IsLoading = false;
            // Keys are paired with detail.Sections by position, so that list must follow the same
            // order as the section list built above and be at least as long.
            var sectionsByKey = source.Sections.Select((section, sectionIndex) => (section.Key, detail.Sections[sectionIndex]))
                .ToDictionary(section => section.Key, section => section.Item2, StringComparer.Ordinal);
            // One cell per header in header order; projects without that section get a NotRequired
            // cell in the column's body color.
            var cells = ProgressSections.Select(header => sectionsByKey.TryGetValue(
                header.Key, out var section)
                    ? new ProgressCellViewModel(
                        header.Key, section.Status, header.BodyBrush,
                        section.ProgressLabel, section.TaskCountLabel)
                    : new ProgressCellViewModel(
                        header.Key, ProgressStatusInfo.NotRequired(dark), header.BodyBrush)
            ).ToList();
            var row = new ProgressMatrixRowViewModel(project, cells, canOpen)
            {
                Detail = detail,
                SourceSignature = source.SourceSignature,
            };
            // An existing row for the project is replaced in place and then moved, rather than
            // removed and re-added.
            var existingIndex = existingRows.TryGetValue(project.Id, out reusable)
                ? ProgressRows.IndexOf(reusable) : -1;
            if (existingIndex < 0) ProgressRows.Insert(targetIndex, row);
            else
            {
                ProgressRows[existingIndex] = row;
                if (existingIndex != targetIndex) ProgressRows.Move(existingIndex, targetIndex);
            }
        }
        while (ProgressRows.Count > rowSources.Count) ProgressRows.RemoveAt(ProgressRows.Count - 1);
        // These are computed from ProgressRows, and collection edits don't raise property changes
        // for them.
        OnPropertyChanged(nameof(HasProgressRows));
        OnPropertyChanged(nameof(ShowEmptyProgress));
        OnPropertyChanged(nameof(ProgressProjectCountLabel));
    }

    /// <summary>
    /// Flattens every input that affects a row into one comparable string; project, section and
    /// task order is fixed by sorting so the same data always gives the same text.
    /// </summary>
    private static string SourceSignature(
        Project project, IReadOnlyList<ProjectTask> tasks, bool canOpenSettings, bool dark)
    {
        var key = new StringBuilder();
        Add(project.Name); Add(project.StartDate); Add(project.EndDate); Add(project.OwnerId);
        Add(project.IsCompleted.ToString()); Add(canOpenSettings.ToString()); Add(dark.ToString());
        foreach (var section in project.Sections.OrderBy(section => section.SortOrder)
                     .ThenBy(section => section.Id))
        {
            Add(section.Id); Add(section.Name); Add(section.SortOrder.ToString(CultureInfo.InvariantCulture));
        }
        foreach (var task in tasks.OrderBy(task => task.Id, StringComparer.Ordinal))
        {
            Add(task.Id); Add(task.SectionId); Add(task.Title); Add(task.AssigneeName);
            Add(task.DueDate); Add(task.Status); Add(task.DoneApprovalStatus);
            Add(task.SortOrder.ToString(CultureInfo.InvariantCulture));
        }
        return key.ToString();

        void Add(string? value)
        {
            // Each value is length-prefixed: "ab" becomes "2:ab|", "" becomes "0:|" and null
            // becomes "-1:|", so null and empty differ and a "|" inside a value can't shift field
            // boundaries.
            key.Append(value?.Length ?? -1).Append(':').Append(value).Append('|');
        }
    }

    private static string NormalizeSectionKey(string name) => name.Trim().ToLower(TurkishCulture);
}
