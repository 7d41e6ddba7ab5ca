/*
 * Code-behind for the meetings page. It registers the data templates that build a row for each
 * item type. It also keeps a three-column grid in step with the control's width and the view
 * model's pane flags. A change of width breakpoint rewrites the view model's pane flags, and every
 * resize or change to ShowRooms, ShowSummary or Accepted re-applies the columns and pane
 * placement.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using VelteLin.Core.Models;
using VelteLin.UI.ViewModels.Pages;
namespace VelteLin.UI.Views;
public partial class MeetingsView : UserControl
{
    MeetingsViewModel? _vm;
    /// <summary>
    /// A value of -1 means no breakpoint has been applied yet, so the next layout pass always
    /// writes the pane flags.
    /// </summary>
    int _breakpoint = -1;
    public MeetingsView()
    {
        InitializeComponent();
        AddHandler(PointerPressedEvent, OnShortcutRowPointerPressed, RoutingStrategies.Tunnel);
        // The markup's lists show their items through the row builders of
        // MeetingsView.Decisions, .Agenda, .Participants and .AgendaEditor.
        var scope = this.FindNameScope()!;
        DataTemplates.Add(new FuncDataTemplate<MeetingRow>((_, _) => BuildSideRoomTemplate(scope)));
        DataTemplates.Add(new FuncDataTemplate<DecisionRow>((_, _) => BuildDecisionTemplate(scope)));
        DataTemplates.Add(new FuncDataTemplate<AgendaRow>((row, _) => row.Control = BuildAgendaRow()));
        DataTemplates.Add(new FuncDataTemplate<MeetingPerson>((_, _) => BuildParticipantRow()));
        DataTemplates.Add(new FuncDataTemplate<UserChoice>((_, _) => BuildCheckItem()));
        DataTemplates.Add(new FuncDataTemplate<AgendaEditRow>(BuildAgendaItem));
        DataTemplates.Add(new FuncDataTemplate<Project>(BuildNameItem));
        LifecycleWarning.Content = BuildWarningRow();
        SizeChanged += (_,_) => UpdateLayoutMode();
        // The old view model is unsubscribed before the new one is taken. Resetting the breakpoint
        // forces the new view model to receive fresh pane flags.
        DataContextChanged += (_,_) => { if(_vm!=null) _vm.PropertyChanged -= Changed; _vm=DataContext as MeetingsViewModel; if(_vm!=null) _vm.PropertyChanged += Changed; _breakpoint=-1; UpdateLayoutMode(); };
    }
    void Changed(object? sender, PropertyChangedEventArgs e) { if(e.PropertyName is nameof(MeetingsViewModel.ShowRooms) or nameof(MeetingsViewModel.ShowSummary) or nameof(MeetingsViewModel.Accepted)) UpdateLayoutMode(); }
    void UpdateLayoutMode()
    {
        // Bounds width is zero before the first layout, so nothing is applied yet.
        if(_vm==null || Bounds.Width<=0) return;
        // For example, a width of 900 gives 1 and a width of 1200 gives 2.
        int bp = Bounds.Width<760 ? 0 : Bounds.Width<1180 ? 1 : 2;
        if(bp!=_breakpoint)
        {
            // This is set before the flags are written, so a re-entry through Changed finds a
            // matching breakpoint and leaves the flags alone.
            _breakpoint=bp;
            _vm.IsNarrow = bp==0;
            // When narrow, the rooms list shows only while nothing is selected.
            _vm.ShowRooms = bp>0 || !_vm.HasSelection;
            _vm.ShowSummary = bp==2;
        }
        Workspace.ColumnDefinitions = bp==0 ? new ColumnDefinitions("*,0,0")
            : new ColumnDefinitions($"{(_vm.ShowRooms?260:0)},*,{(bp==2 && _vm.ShowSummary && _vm.Accepted ?290:0)}");
        Grid.SetColumn(MainPane, bp==0 ? 0 : 1);
        Grid.SetColumn(RoomPane, 0);
        RoomPane.IsVisible = _vm.ShowRooms;
        // When narrow, the main pane and the rooms list never share the single column.
        MainPane.IsVisible = bp>0 || !_vm.ShowRooms;
        SummaryPane.IsVisible = _vm.ShowSummary && _vm.Accepted;
        // At medium width, the summary spans all columns, right-aligned at 310 wide, and its
        // ZIndex of 5 keeps it above the other panes.
        Grid.SetColumn(SummaryPane, bp==2 ? 2 : 0);
        Grid.SetColumnSpan(SummaryPane, bp==2 ? 1 : 3);
        SummaryPane.HorizontalAlignment = bp==2 || bp==0 ? Avalonia.Layout.HorizontalAlignment.Stretch : Avalonia.Layout.HorizontalAlignment.Right;
        SummaryPane.Width = bp==1 ? 310 : double.NaN;
        SummaryPane.ZIndex = 5;
    }
}
