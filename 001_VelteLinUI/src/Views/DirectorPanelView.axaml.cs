/*
 * Recomputes layout values on the view model whenever the control resizes or gets a new data
 * context, deriving column counts and panel width from the current width.
 */
using System;
using Avalonia.Controls;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class DirectorPanelView : UserControl
{
    public DirectorPanelView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => Resize();
        DataContextChanged += (_, _) => Resize();
    }

    private void Resize()
    {
        if (DataContext is not DirectorPanelViewModel vm)
            return;

        vm.PanelColumns = Bounds.Width < 850 ? 1 : 2;
        vm.MetricColumns = Bounds.Width < 550 ? 1 : (Bounds.Width < 1100 ? 2 : 4);
        // At width 1000 there are 2 columns, so each panel gets (1000 - 48) / 2 = 476; Math.Max
        // keeps widths below 48 at 1.
        vm.PanelWidth = Math.Max(1, (Bounds.Width - 48) / vm.PanelColumns);
        Classes.Set("compact", Bounds.Width < 550);
    }
}
