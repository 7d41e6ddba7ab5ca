/*
 * Data types for dashboard rows: a project option, an action row pairing texts and flags with a
 * command, and a schedule row with a day count.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading;
using System.Timers;
using System.Windows.Input;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Components;
using Timer = System.Timers.Timer;

namespace VelteLin.UI.ViewModels.Pages;

public sealed record ManagerProjectOption(string Id, string Name)
{
    /// <summary>
    /// Controls that display items through ToString show Name rather than the record's generated
    /// text.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record ManagerActionRow(
    string Title, string Subtitle, string ActionText,
    string Badge, ICommand Command,
    DirectoryUserViewModel? User = null,
    bool IsDanger = false, bool IsWarning = false, bool IsSuccess = false);

public sealed class ManagerScheduleRow
{
    public ManagerScheduleRow(string title, int days, string label, string detail, ICommand command)
    {
        Title = title;
        Days = days;
        Label = label;
        Detail = detail;
        Command = command;
        // Maximum starts at 7 and is the only property that can be set after construction.
        Maximum = 7;
    }

    public string Title { get; }
    public int Days { get; }
    public string Label { get; }
    public string Detail { get; }
    public ICommand Command { get; }
    public int Maximum { get; set; }
    /// <summary>
    /// Only a positive Days counts as late: 2 gives true, 0 gives false.
    /// </summary>
    public bool IsLate => Days > 0;
}
