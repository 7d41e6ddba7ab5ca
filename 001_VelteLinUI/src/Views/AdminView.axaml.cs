using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.VisualTree;
using System.Linq;
using VelteLin.Core.Models;
using VelteLin.UI.ViewModels.Pages;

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
        // The markup's lists show their items through the row builders of AdminView.cs, .Users, .Workers,
        // .ItemTemplates and .IpBans; the section bar shows when the side nav can't (below the wide layout).
        DataTemplates.Add(new FuncDataTemplate<AdminSectionItem>((_, _) => NavTemplates.CreateNavGroupItem()));
        SectionBar.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)NavTemplates.CreateNavItemsPanel());
        SectionBar.ItemTemplate = new FuncDataTemplate<AdminSectionItem>((_, _) => NavTemplates.CreateNavButton());
        DataTemplates.Add(new FuncDataTemplate<AdminUserRowViewModel>((_, _) => CreateUserRow()));
        RoleOptions.ItemsPanel = new FuncTemplate<Panel?>(CreateOptionsPanel);
        DataTemplates.Add(new FuncDataTemplate<UserRoleOptionViewModel>((option, _) => option?.IsSystemAdmin == true ? CreateAdminToggle() : CreateOptionCheckBox()));
        DataTemplates.Add(new FuncDataTemplate<AdminIdToggleViewModel>((_, _) => ItemTemplates.BuildOption()));
        DataTemplates.Add(new FuncDataTemplate<AdminIpBan>((_, _) => ItemTemplates.BuildRemovableItem()));
        DataTemplates.Add(new FuncDataTemplate<AdminScoreEvent>((_, _) => ItemTemplates.BuildPendingDeletionItem()));
        DataTemplates.Add(new FuncDataTemplate<TrashItemViewModel>((_, _) => (DataContext as AdminViewModel)?.IsWideLayout == true
            ? ItemTemplates.BuildWideSearchResultItem() : ItemTemplates.BuildSearchResultItem()));
        WorkerList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildItemsPanel());
        DataTemplates.Add(new FuncDataTemplate<WorkerStatusItem>((_, _) => BuildEntryRow()));
        DataTemplates.Add(new FuncDataTemplate<WorkerDetailFieldRow>((_, _) => ItemTemplates.BuildTitledDescription()));
        ReportDepartments.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ItemTemplates.BuildItemsPanel());
    }

    /// <summary>
    /// A binding from a row builder's control to the enclosing AdminView (its DataContext holds the
    /// page's commands): an ElementName binding made in code has no name scope to look in.
    /// </summary>
    private static Binding PageBinding(string path) =>
        new(path) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(AdminView) } };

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
