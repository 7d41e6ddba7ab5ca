namespace VelteLin.UI.ViewModels.Pages;

/// <summary>One week column of the timeline header, placed at Left pixels from the grid's start.</summary>
public sealed class TimelineWeekHeaderViewModel
{
    private TimelineWeekHeaderViewModel(DateTime weekStart, double left)
    {
        WeekStart = weekStart;
        Left = left;
        Label = TaskBoardViewModel.FormatWeekRange(weekStart);
    }

    public DateTime WeekStart { get; }
    public double Left { get; }
    public string Label { get; }

    public static TimelineWeekHeaderViewModel From(DateTime weekStart, double left) => new(weekStart, left);
}
