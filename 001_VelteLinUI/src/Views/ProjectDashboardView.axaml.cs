/*
 * Adapts the dashboard layout to the control's current width and passes that width to a task board
 * view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class ProjectDashboardView : UserControl
{
    public ProjectDashboardView()
    {
        InitializeComponent();
        // Runs on every resize and on each data context change, so a newly attached view model
        // also gets the current width.
        SizeChanged += (_, _) => UpdateLayoutWidth();
        DataContextChanged += (_, _) => UpdateLayoutWidth();
    }

    private void UpdateLayoutWidth()
    {
        if (DataContext is TaskBoardViewModel viewModel)
        {
            viewModel.DashboardWidth = Bounds.Width;
        }

        // Below 950 (e.g. 800), the grid becomes one column and the deliveries panel moves to row
        // 1, under the primary panels.
        var narrow = Bounds.Width < 950;
        PrimaryPanels.ColumnDefinitions = new ColumnDefinitions(narrow ? "*" : "3*,2*");
        Grid.SetColumn(DeliveriesPanel, narrow ? 0 : 1);
        Grid.SetRow(DeliveriesPanel, narrow ? 1 : 0);

        // Below 620, the "narrow" style class is set and the filters move under the header,
        // left-aligned with a 12 top margin.
        var mobile = Bounds.Width < 620;
        Classes.Set("narrow", mobile);
        DashboardHeader.ColumnDefinitions = new ColumnDefinitions(mobile ? "*" : "*,Auto");
        Grid.SetColumn(DashboardFilters, mobile ? 0 : 1);
        Grid.SetRow(DashboardFilters, mobile ? 1 : 0);
        DashboardFilters.HorizontalAlignment = mobile
            ? Avalonia.Layout.HorizontalAlignment.Left
            : Avalonia.Layout.HorizontalAlignment.Right;
        DashboardFilters.Margin = mobile ? new Thickness(0, 12, 0, 0) : new Thickness(0);
    }
}
