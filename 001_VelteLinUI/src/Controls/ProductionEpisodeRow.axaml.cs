/*
 * Shows an episode row that opens its production detail when tapped or activated with Enter or
 * Space, and rearranges its grid as its width changes. Both input handlers call one method, which
 * runs the open command of the enclosing status panel's list view model with this row's data.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Controls;

public partial class ProductionEpisodeRow : UserControl
{
    public ProductionEpisodeRow()
    {
        InitializeComponent();
        SizeChanged += (_, _) => Reflow();
    }

    private void OnRowTapped(object? sender, TappedEventArgs e)
    {
        // Taps that start inside a button, combo box or scroll bar are left to that control, so
        // using it doesn't also open the detail.
        if (e.Source is Visual source && source.GetSelfAndVisualAncestors().Any(v => v is Button or ComboBox or ScrollBar))
            return;
        OpenDetail();
        e.Handled = true;
    }

    private void OnRowKeyDown(object? sender, KeyEventArgs e)
    {
        if (!IsFocused || e.Key is not (Key.Enter or Key.Space)) return;
        OpenDetail();
        e.Handled = true;
    }

    private void OpenDetail()
    {
        // Does nothing unless the row and an ancestor panel both carry the expected view models.
        if (DataContext is EpisodesListCardViewModel row && this.FindAncestorOfType<EpisodeStatusPanel>()?.DataContext is EpisodesListViewModel vm)
            vm.OpenProductionDetailCommand.Execute(row);
    }

    private void Reflow()
    {
        // Below 900 wide the parts stack in one column: at 600, Progress moves to row 1 and
        // Preview to row 2.
        var narrow = Bounds.Width < 900;
        Layout.ColumnDefinitions = new ColumnDefinitions(narrow ? "*" : "1*,4*,2*");
        Layout.RowDefinitions = new RowDefinitions(narrow ? "Auto,Auto,Auto" : "Auto");
        Grid.SetColumn(Progress, narrow ? 0 : 1); Grid.SetRow(Progress, narrow ? 1 : 0);
        Grid.SetColumn(Preview, narrow ? 0 : 2); Grid.SetRow(Preview, narrow ? 2 : 0);
        // Below 420, Watch also drops beneath the preview content.
        var compact = Bounds.Width < 420;
        PreviewLayout.ColumnDefinitions = new ColumnDefinitions(compact ? "*" : "*,Auto");
        PreviewLayout.RowDefinitions = new RowDefinitions(compact ? "Auto,Auto" : "Auto");
        Grid.SetColumn(Watch, compact ? 0 : 1); Grid.SetRow(Watch, compact ? 1 : 0);
    }
}
