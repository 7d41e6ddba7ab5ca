/*
 * Computes how wide each progress section's column should be and publishes that width as a styled
 * property that only the control itself sets. It recomputes the width when its size changes, when
 * its data context changes or it is attached to the visual tree, and when the view model's section
 * list changes. The space left after the fixed project and date columns is split evenly among the
 * sections, and the result is never less than a minimum taken from resources. It stops listening
 * to the section list when it leaves the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using VelteLin.UI.ViewModels.Pages;
using System;
using System.Collections.Specialized;

namespace VelteLin.UI.Controls;

public partial class ProgressMatrix : UserControl
{
    public static readonly StyledProperty<double> StageWidthProperty = AvaloniaProperty.Register<ProgressMatrix, double>(nameof(StageWidth), defaultBindingMode: BindingMode.OneWay);

    private ProgressMatrixViewModel? _viewModel;

    public ProgressMatrix()
    {
        InitializeComponent();
        SizeChanged += (_, _) => UpdateStageWidth();
        DataContextChanged += (_, _) => ObserveSections();
        AttachedToVisualTree += (_, _) => ObserveSections();
        DetachedFromVisualTree += (_, _) =>
        {
            if (_viewModel is not null)
                _viewModel.ProgressSections.CollectionChanged -= SectionsChanged;
            _viewModel = null;
        };
    }

    public double StageWidth
    {
        get => GetValue(StageWidthProperty);
        private set => SetValue(StageWidthProperty, value);
    }

    private void ObserveSections()
    {
        // Removing the handler from the previous view model first means a new data context or a
        // second attachment does not add a duplicate handler.
        if (_viewModel is not null)
            _viewModel.ProgressSections.CollectionChanged -= SectionsChanged;
        _viewModel = DataContext as ProgressMatrixViewModel;
        if (_viewModel is not null)
            _viewModel.ProgressSections.CollectionChanged += SectionsChanged;
        UpdateStageWidth();
    }

    private void SectionsChanged(object? sender, NotifyCollectionChangedEventArgs e) => UpdateStageWidth();

    private void UpdateStageWidth()
    {
        // Without a matching view model, StageWidth keeps its last value.
        if (_viewModel is null)
            return;
        // Each of these resources must exist and hold a double, otherwise the cast throws.
        var minimumStageWidth = (double)this.FindResource("Matrix.StageWidth")!;
        var fixedWidth = (double)this.FindResource("Matrix.ProjectWidth")! + (double)this.FindResource("Matrix.DateWidth")!;
        // With a width of 1000, fixed columns of 300 and 4 sections, this gives Floor(700/4) =
        // 175, raised to the minimum if that is larger. The Max(1, …) keeps an empty section list
        // from causing a division by zero.
        StageWidth = Math.Max(minimumStageWidth, Math.Floor((Bounds.Width - fixedWidth) / Math.Max(1, _viewModel.ProgressSections.Count)));
    }
}
