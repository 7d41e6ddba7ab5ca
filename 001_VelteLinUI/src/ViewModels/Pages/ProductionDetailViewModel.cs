/*
 * Holds the state of a production section detail page, which starts out loading. SetRows rebuilds
 * the section list: sections are ordered by SortOrder and then Id, each gets the tasks whose
 * SectionId matches it, and a final group collects tasks with no section or an unknown one. Each
 * section computes a done count, a percentage and labels from its tasks, and turns each task into
 * display strings. IsEmpty is re-raised whenever IsLoading, Error or the rows change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>
/// Üretim bölümü detay sayfasının durumu — section'lar ve görevleri.
/// </summary>
public partial class ProductionDetailViewModel : ObservableObject
{
    public ProductionDetailViewModel(string title)
    {
        Title = title;
        // Starting in the loading state keeps IsEmpty false until the first SetRows call or an
        // error.
        _isLoading = true;
        _error = "";
        Sections = [];
    }

    public string Title { get; }

    public bool IsEmpty => !IsLoading && Error.Length == 0 && Sections.Count == 0;
    public ObservableCollection<ProductionSectionDetail> Sections { get; }

    public void SetRows(IReadOnlyList<ProjectSection> sections, IReadOnlyList<ProjectTask> tasks, bool completed)
    {
        Sections.Clear();
        // The ordinal Id tie-break keeps the order stable when sections share a SortOrder.
        foreach (ProjectSection section in sections.OrderBy(s => s.SortOrder).ThenBy(s => s.Id, StringComparer.Ordinal))
            Sections.Add(new ProductionSectionDetail(
                section.Name,
                [.. tasks.Where(t => t.SectionId == section.Id)],
                completed));

        HashSet<string> known = sections.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        // Tasks whose SectionId matches none of the given sections are grouped with unassigned
        // ones, so every task still appears once on the page.
        List<ProjectTask> unassigned = [.. tasks.Where(t => t.SectionId == null || !known.Contains(t.SectionId))];
        if (unassigned.Count > 0)
            Sections.Add(new ProductionSectionDetail("Section atanmamış", unassigned, completed));
        // Changing the collection raises no change for IsEmpty on its own, so it is raised here by
        // hand.
        OnPropertyChanged(nameof(IsEmpty));
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isLoading;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    private string _error;
}

public sealed class ProductionSectionDetail
{
    public ProductionSectionDetail(string name, IReadOnlyList<ProjectTask> tasks, bool completed)
    {
        Name = name;
        Tasks = [.. tasks
            .OrderBy(t => t.SortOrder)
            .ThenBy(t => t.Id, StringComparer.Ordinal)
            .Select(task => new ProductionTaskDetail(task, completed))];
        int done = tasks.Count(task => string.Equals(task.Status, "done", StringComparison.OrdinalIgnoreCase));
        // Done is counted ignoring case. Three done out of 4 gives 75, shown as "3/4 task
        // tamamlandı · %75". An empty section gives 0 instead of dividing by zero.
        Progress = tasks.Count == 0 ? 0 : 100d * done / tasks.Count;
        TaskCountLabel = $"{done}/{tasks.Count} görev";
        ProgressLabel = tasks.Count == 0
            ? "Bu section’da task yok"
            : $"{done}/{tasks.Count} task tamamlandı · %{Progress:0}";
        // The theme is read once, here, and the resulting status is stored with the section.
        Status = new ProgressCellViewModel("", ProgressStatusResolver.Resolve(
            tasks, completed, Services.SectionColorPalette.IsDarkThemeActive()), Avalonia.Media.Brushes.Transparent);
    }

    public string Name { get; }
    public double Progress { get; }
    public string ProgressLabel { get; }
    public string TaskCountLabel { get; }
    public bool HasTasks => Tasks.Count > 0;
    public IReadOnlyList<ProductionTaskDetail> Tasks { get; }
    public ProgressCellViewModel Status { get; }
}

public sealed class ProductionTaskDetail
{
    public ProductionTaskDetail(ProjectTask task, bool completed)
    {
        Title = task.Title;
        Assignee = string.IsNullOrWhiteSpace(task.AssigneeName) ? "Atanmamış" : task.AssigneeName;
        // Keeps only the text before the first 'T', dropping the time part of an ISO-style
        // timestamp.
        DueDate = string.IsNullOrWhiteSpace(task.DueDate) ? "—" : task.DueDate.Split('T')[0];
        Status = new ProgressCellViewModel("", ProgressStatusResolver.Resolve(
            [task], completed, Services.SectionColorPalette.IsDarkThemeActive()), Avalonia.Media.Brushes.Transparent);
        // A null or unrecognised approval status is shown as a dash.
        Approval = task.DoneApprovalStatus switch
        {
            "approved" => "Onaylandı",
            "pending_supervisor" => "Süpervizör onayı bekliyor",
            "pending_director" => "Yönetmen onayı bekliyor",
            "rejected" => "Reddedildi",
            _ => "—",
        };
    }

    public string Title { get; }
    public string Assignee { get; }
    public string DueDate { get; }
    public string Approval { get; }
    public ProgressCellViewModel Status { get; }
}
