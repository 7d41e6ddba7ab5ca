/*
 * Keeps an episode list view subscribed to its view model's DepartmentContext events only while it
 * is attached to the visual tree, and fits its layout to the available width. Attaching, detaching
 * and data-context changes all go through ObserveFeatures. It unhooks the old context, hooks the
 * new one and then forces one refresh. Size changes of the control or of its list pane recompute
 * the layout.
 */
using System;
using Avalonia.Controls;
using VelteLin.Core.Services;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class EpisodesListView : UserControl
{
    private DepartmentContext? _features;
    private bool _attached;

    public EpisodesListView() : base()
    {
        InitializeComponent(true);
        SizeChanged += (_, _) => UpdateEditorWidth();
        this.FindControl<DockPanel>("EpisodeListPane")!.SizeChanged +=
            (_, _) => UpdateEditorWidth();
        AttachedToVisualTree += (_, _) =>
        {
            _attached = true;
            ObserveFeatures();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _attached = false;
            ObserveFeatures();
        };
        DataContextChanged += (_, _) => ObserveFeatures();
    }

    private void ObserveFeatures()
    {
        if (_features is not null)
        {
            _features.DepartmentsChanged -= FeaturesChanged;
            _features.ActiveDepartmentChanged -= FeaturesChanged;
        }

        // Null while detached, so a detached view keeps no handlers on the context.
        _features = _attached
            ? (DataContext as EpisodesListViewModel)?.FeatureContext
            : null;
        if (_features is not null)
        {
            _features.DepartmentsChanged += FeaturesChanged;
            _features.ActiveDepartmentChanged += FeaturesChanged;
        }

        // The sender here is the view, so this call refreshes availability but never runs
        // RefreshCommand.
        FeaturesChanged(this, EventArgs.Empty);
    }

    private void FeaturesChanged(object? sender, EventArgs e)
    {
        if (DataContext is not EpisodesListViewModel vm) return;
        vm.RefreshProductionAvailability();
        if (sender is DepartmentContext && vm.CanShowStatusPanel)
            vm.RefreshCommand.Execute(null);
    }

    private void UpdateEditorWidth()
    {
        var pane = this.FindControl<DockPanel>("EpisodeListPane");
        double paneWidth = pane?.Bounds.Width ?? Bounds.Width;
        // A 500-wide pane gets the compact class. Falls back to the control's own width when the
        // pane is missing.
        Classes.Set("compact", paneWidth < 560);

        if (this.FindControl<Border>("EpisodeEditorPane") is not { } editor) return;
        // For example, at 1200 wide the editor sits in column 1 and is 540 wide. Below 1000 it
        // spans both columns at auto width.
        var stacked = Bounds.Width < 1000;
        Grid.SetColumn(editor, stacked ? 0 : 1);
        Grid.SetColumnSpan(editor, stacked ? 2 : 1);
        editor.Width = stacked ? double.NaN : Bounds.Width * 0.45;
        editor.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
    }
}
