using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;
using System.Linq;

namespace VelteLin.UI.Views;

public partial class AdminView : UserControl
{
    public AdminView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => UpdateLayoutForWidth();
        // Layout decisions use the header's width, which can change after the view's own size
        // does, so both events re-run the update.
        PageHeader.SizeChanged += (_, _) => UpdateLayoutForWidth();
    }

    /// <summary>
    /// Worked example: a header width of 800 gives 2 metric columns and 2 action columns, and the
    /// header actions stay beside the title.
    /// </summary>
    private void UpdateLayoutForWidth()
    {
        var width = Bounds.Width;
        // This compact flag uses the view's own width, not the header's.
        Classes.Set("compact", width < 900);

        // Use PageHeader for "actual" layout decisions
        var headerWidth = PageHeader.Bounds.Width;
        // Before the first layout pass the header's bounds are zero. Returning here keeps every
        // grid from dropping to one column, but the compact class above is still set.
        if (headerWidth <= 0) return;

        // Adjust overview grids
        OverviewMetrics.Columns = headerWidth < 640
            ? 1
            : headerWidth < 1000
                ? 2
                : 3;

        OverviewActions.Columns = headerWidth < 500
            ? 1
            : headerWidth < 1100
                ? 2
                : 4;

        // Header actions wrap below on narrow header widths
        var headerCompact = headerWidth < 740;
        PageHeader.ColumnDefinitions = new ColumnDefinitions(headerCompact ? "*" : "*,Auto");
        PageHeader.RowDefinitions = new RowDefinitions(headerCompact ? "Auto,Auto" : "Auto");
        PageHeader.RowSpacing = 16;

        Grid.SetColumn(HeaderActions, headerCompact ? 0 : 1);
        Grid.SetRow(HeaderActions, headerCompact ? 1 : 0);

        // Admin form grids — stack fields when narrow
        foreach (var grid in this.GetVisualDescendants()
                     .OfType<UniformGrid>()
                     .Where(g => g.Classes.Contains("admin-form-grid")))
        {
            grid.Columns = headerWidth < 740 ? 1 : 2;
        }

        // Two-column layouts — stack vertically when narrow.
        foreach (var grid in this.GetVisualDescendants()
                     .OfType<Grid>()
                     .Where(g => g.Classes.Contains("admin-paired")))
        {
            var stack = headerWidth < 740;
            grid.ColumnDefinitions = new ColumnDefinitions(stack ? "*" : "*,*");
            grid.RowDefinitions = new RowDefinitions(stack ? "Auto,Auto" : "Auto");
            for (int i = 0; i < grid.Children.Count; i++)
            {
                // Stacked: child i goes to row i, column 0. Side by side: child i goes to column
                // i, row 0.
                Grid.SetColumn(grid.Children[i], stack ? 0 : i);
                Grid.SetRow(grid.Children[i], stack ? i : 0);
            }
        }
    }
}
