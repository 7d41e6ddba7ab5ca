/*
 * Wraps one Project as a read-only card for display, copying its fields once in the constructor,
 * with IsSelected as the only mutable, observable state. The three status flags and StatusLabel
 * all give completion priority over passivity, so a project marked both passive and completed
 * shows only as complete.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public partial class ProjectCardViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public ProjectCardViewModel(Project project)
    {
        ProjectId = project.Id;
        Name = project.Name;
        Description = project.Description ?? string.Empty;
        ScheduleLabel = $"Task takvimi: {project.TaskStartDate ?? "—"} → {project.TaskEndDate ?? "—"}";
        HasDescription = !string.IsNullOrWhiteSpace(Description);
        // Takes the first character of the trimmed name, uppercased: "  beta" gives "B", while a
        // null, empty or whitespace-only name gives "?".
        Initial = string.IsNullOrWhiteSpace(Name) ? "?" : char.ToUpperInvariant(Name.Trim()[0]).ToString();
        IsPassive = project.IsPassive;
        IsCompleted = project.IsCompleted;
    }

    public string ProjectId { get; }
    public string Name { get; }
    public string Description { get; }
    public string ScheduleLabel { get; }
    public bool HasDescription { get; }
    public string Initial { get; }
    public bool IsPassive { get; }
    public bool IsCompleted { get; }
    public bool IsActiveStatus => !IsPassive && !IsCompleted;
    /// <summary>
    /// A completed project is never reported as passive here, even when IsPassive is true.
    /// </summary>
    public bool IsPassiveStatus => IsPassive && !IsCompleted;
    public bool IsCompletedStatus => IsCompleted;

    public string StatusLabel => IsCompleted ? "Complete" : IsPassive ? "Passive" : "Active";

    protected static IBrush BrushFrom(string hex)
        => new SolidColorBrush(Color.Parse(hex));
}
