/*
 * Builds a dashboard control whose layout follows its own width. On resize, the overview switches
 * between one and two columns, and the side column and header actions move below the main content.
 * Task rows are then reflowed. Rows are found by the "overview-task-grid" class in the visual tree
 * on every layout pass, so rows added later also take the current breakpoint.
 */
namespace VelteLin.UI.Views;

using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.VisualTree;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        Styles.Add(new StyleInclude(new Uri("avares://VelteLin.UI/")) { Source = new Uri("/Styles/Dashboard.axaml", UriKind.Relative) });
        BuildLayout();
        SizeChanged += (_, _) => ArrangeOverview();
        LayoutUpdated += (_, _) => ArrangeTaskColumns();
    }

    private void ArrangeOverview()
    {
        // For example, width 800 gives a single star column with the side column in row 1, while
        // width 1200 gives a 1.65:1 split.
        var compact = Bounds.Width < 1050;
        Classes.Set("compact", compact);
        Columns.ColumnDefinitions = new ColumnDefinitions(compact ? "*" : "1.65*,*");
        Grid.SetColumn(SideColumn, compact ? 0 : 1);
        Grid.SetRow(SideColumn, compact ? 1 : 0);
        Metrics.Columns = Bounds.Width < 600 ? 1 : 3;
        Grid.SetColumn(HeaderActions, Bounds.Width < 760 ? 0 : 1);
        Grid.SetRow(HeaderActions, Bounds.Width < 760 ? 1 : 0);
        HeaderActions.Margin = Bounds.Width < 760 ? new Thickness(0, 14, 0, 0) : new Thickness(0);
        ArrangeTaskColumns();
    }

    private void ArrangeTaskColumns()
    {
        var phone = Bounds.Width < 600;
        var two = Bounds.Width < 1050;
        Classes.Set("phone", phone);
        foreach (var row in this.GetVisualDescendants().OfType<Grid>().Where(g => g.Classes.Contains("overview-task-grid")))
        {
            var stacked = phone;
            var status = two ? 0 : 1.6;
            // A row already in the target state is left alone, so that repeated layout passes do
            // not rebuild it.
            if (row.ColumnDefinitions[2].Width.Value == status && row.Classes.Contains("phone-row") == stacked)
                continue;

            row.Classes.Set("phone-row", stacked);
            // Zero-width columns hide cells; phone rows move the status badge to a second row.
            row.ColumnDefinitions = new ColumnDefinitions(stacked ? "28,*,0,0,70" : two ? "28,*,0,150,80" : "28,2*,1.6*,150,80");
            row.RowDefinitions = new RowDefinitions(stacked ? "Auto,Auto" : "Auto");
            var badge = row.Children.OfType<Border>().FirstOrDefault(b => b.Classes.Contains("overview-status"));
            if (badge is not null)
            {
                Grid.SetColumn(badge, stacked ? 1 : 3);
                Grid.SetRow(badge, stacked ? 1 : 0);
                badge.Margin = stacked ? new Thickness(0, 8, 0, 0) : new Thickness(0);
            }
        }
    }
}
