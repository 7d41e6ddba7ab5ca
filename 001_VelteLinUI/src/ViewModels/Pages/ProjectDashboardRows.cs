using System.Windows.Input;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>One choice of the project dashboard's person filter; an empty id means the whole team.</summary>
public sealed record DashboardPerson(string Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// A task row of the project dashboard. Tone is "success", "warning", "danger", "info" or "muted".
/// </summary>
public sealed record DashboardRow(string Title, string Subtitle, string StatusText, string Tone, ICommand OpenCommand)
{
    public bool IsDanger => Tone == "danger";
    public bool IsReview => Tone == "warning";
    public bool IsInProgress => Tone == "info";
}

/// <summary>A section or team member with its share of the tasks (Percent is 0-100).</summary>
public sealed record DashboardSummaryRow(string Title, string ValueText, double Percent, string Detail, bool IsTeam = false);

/// <summary>One status of the dashboard's status breakdown, with its task count.</summary>
public sealed record DashboardStatusStatViewModel(string Label, int Count, string Tone)
{
    public bool IsSuccess => Tone == "success";
    public bool IsWarning => Tone == "warning";
    public bool IsMuted => Tone == "muted";
    public string DisplayText => $"{Label} {Count}";
}

/// <summary>A segment of a distribution bar: its value and the resource key of its brush.</summary>
public sealed record ProgressSegment(double Value, string BrushKey);
