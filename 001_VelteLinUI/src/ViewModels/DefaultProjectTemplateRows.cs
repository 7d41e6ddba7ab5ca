/*
 * Wraps template sections and their tasks in observable rows for editing; each section row builds
 * one task row per task and shows a summary from its index and task count. Only names, colors,
 * titles and upload folder labels raise change notifications, while ids, order, dates and
 * dependencies are fixed when the row is built.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels;

public sealed partial class TemplateSectionRow : ObservableObject
{
    public ObservableCollection<TemplateTaskRow> Tasks { get; } = new();

    public TemplateSectionRow(AdminDefaultProjectTemplateSection section)
    {
        Id = section.Id;
        SortOrder = section.SortOrder;
        _name = section.Name;
        // A blank or whitespace-only color falls back to "slate", the same as the field default.
        _color = string.IsNullOrWhiteSpace(section.Color) ? "slate" : section.Color;
        // Tasks are added in ascending SortOrder, whatever order the source holds them in.
        foreach (var task in section.Tasks.OrderBy(t => t.SortOrder)) Tasks.Add(new TemplateTaskRow(task));
    }

    public string Id { get; }
    public int SortOrder { get; }
    /// <summary>
    /// Computed on each read, e.g. SortOrder 2 with 3 tasks gives "Index 2 · 3 görev".
    /// </summary>
    public string Summary => $"Index {SortOrder} · " + (Tasks.Count == 0 ? "görev yok" : $"{Tasks.Count} görev");

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _color = "slate";
}

public sealed partial class TemplateTaskRow : ObservableObject
{
    public TemplateTaskRow(AdminDefaultProjectTemplateTask task)
    {
        Id = task.Id;
        SectionId = task.SectionId;
        SortOrder = task.SortOrder;
        UploadFolderNodeId = task.UploadFolderNodeId;
        TaskType = task.TaskType;
        VideoPriority = task.VideoPriority;
        // A null or unparseable date string becomes null; a parsed value keeps only its date part.
        StartDate = DateTime.TryParse(task.StartDate, out var start) ? start.Date : (DateTime?)null;
        DueDate = DateTime.TryParse(task.DueDate, out var due) ? due.Date : (DateTime?)null;
        // Copies the ids into a new list, so changes to this list leave the source sequence alone.
        DependencyTaskIds = task.DependencyTaskIds.ToList();
        _title = task.Title;
    }

    public string Id { get; }
    public string SectionId { get; }
    public int SortOrder { get; }
    public string UploadFolderNodeId { get; }
    public string TaskType { get; }
    public int VideoPriority { get; }
    public DateTime? StartDate { get; }
    public DateTime? DueDate { get; }
    public List<string> DependencyTaskIds { get; internal set; } = new();

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _uploadFolderLabel = string.Empty;
}
