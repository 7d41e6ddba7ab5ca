namespace VelteLin.UI.ViewModels.Pages;

/// <summary>What the Gantt row was generated from — events, tasks, or a project aggregate.</summary>
public enum GanttItemSource
{
    /// <summary>From a calendar event.</summary>
    Event,
    /// <summary>From a calendar-linked task (generated read-only row).</summary>
    Task,
    /// <summary>Aggregate M→S→부스 provisional row for one project.</summary>
    Project,
}
