/*
 * Reflows a dashboard to its current width whenever its size changes, and scrolls the approval
 * panel into view on request.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace VelteLin.UI.Views;

public partial class ManagerDashboardView : UserControl
{
    public ManagerDashboardView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => UpdateWidth();
    }

    void UpdateWidth()
    {
        var narrow = Bounds.Width < 640;
        Classes.Set("narrow", narrow);
        var compact = Bounds.Width < 1050;
        // Two width thresholds give three layouts: for example, a width of 800 is compact but not
        // narrow, so the metrics get two columns.
        Metrics.Columns = narrow ? 1 : compact ? 2 : 4;
        Header.ColumnDefinitions = new ColumnDefinitions(narrow ? "*" : "*,Auto");
        Grid.SetColumn(Filters, narrow ? 0 : 1);
        Grid.SetRow(Filters, narrow ? 1 : 0);
        // Both panel grids follow one rule: when compact, they drop to a single column and the
        // side panel moves to a second row, 16 units below.
        foreach (var (panels, approval, columns) in new[] {
            (PrimaryPanels, ApprovalPanel, "3*,2*"),
            (MiddlePanels, AgendaPanel, "3*,2*") })
        {
            panels.ColumnDefinitions = new ColumnDefinitions(compact ? "*" : columns);
            panels.RowSpacing = compact ? 16 : 0;
            Grid.SetColumn(approval, compact ? 0 : 1);
            Grid.SetRow(approval, compact ? 1 : 0);
        }
    }

    void ShowApprovals(object? sender, RoutedEventArgs e) => ApprovalPanel.BringIntoView();
}
