using System.Linq;
using Avalonia.Media;
using Material.Icons;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>
/// Wraps one ProjectStop and turns its Status string into display values; each property is
/// recomputed from the wrapped stop on every read.
/// </summary>
public sealed class StopIndicatorViewModel
{
    public StopIndicatorViewModel(ProjectStop stop)
    {
        Stop = stop;
    }

    public ProjectStop Stop { get; }
    public string Name => Stop.Name;
    /// <summary>
    /// Status matching is exact and case-sensitive; any other status, including "pending", falls to
    /// CircleOutline.
    /// </summary>
    public MaterialIconKind IconKind => Stop.Status switch
    {
        "completed" => MaterialIconKind.CheckCircle,
        "overdue" => MaterialIconKind.AlertCircle,
        "unlinked" => MaterialIconKind.LinkOff,
        "undated" => MaterialIconKind.CalendarRemove,
        "incomplete" => MaterialIconKind.CloseCircle,
        _ => MaterialIconKind.CircleOutline
    };
    public string Symbol => Stop.Status switch { "completed" => "✓", "overdue" => "!", _ => "•" };
    public string Label => Stop.Status switch
    {
        "completed" => "Tamamlandı",
        "overdue" => $"{Stop.OverdueDays} gün geçti",
        "unlinked" => "Task bağlanmadı",
        "undated" => "Deadline yok",
        "incomplete" => "Task eksik",
        _ => "Plan dahilinde"
    };
    /// <summary>
    /// "pending" gets its own color here, while unknown statuses share the gray default.
    /// </summary>
    public IBrush Color => Brush.Parse(Stop.Status switch { "completed" => "#16A34A", "overdue" => "#DC2626", "pending" => "#2563EB", _ => "#64748B" });
    /// <summary>
    /// Example: stop "Alpha", overdue by 3 days, with tasks A and B gives "Alpha · 3 gün geçti",
    /// then A and B on their own lines.
    /// </summary>
    public string Description => $"{Name} · {Label}\n{string.Join("\n", Stop.TaskTitles)}";
}
