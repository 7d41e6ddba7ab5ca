namespace VelteLin.UI.ViewModels.Pages;

/// <summary>Calendar event kind — color + label (Outlook category style).</summary>
public enum CalendarEventKind
{
    /// <summary>
    /// Each kind picks an event color and label, so adding a kind needs a color and a label too.
    /// </summary>
    Deadline,
    Meeting,
    Task,
    Event,
    Other,
}
