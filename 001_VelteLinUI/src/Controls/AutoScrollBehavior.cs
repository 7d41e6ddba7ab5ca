/*
 * Setting the AutoScrollToEnd attached property to true subscribes a property-change handler on
 * the scroll viewer, and setting it to false only unsubscribes. A private IsPinned attached value
 * records per viewer whether the view sits within PinTolerance of the bottom. Offset changes
 * update that flag, and Extent or Viewport changes scroll to the end only while it is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace VelteLin.UI.Controls
{
    /// <summary>
    /// Keeps a chat-style scroll viewer pinned to its end when content is appended,
    /// until the user deliberately scrolls away from the end.
    /// </summary>
    public static class AutoScrollBehavior
    {
        public static readonly AttachedProperty<bool> AutoScrollToEndProperty =
            AvaloniaProperty.RegisterAttached<ScrollViewer, bool>("AutoScrollToEnd", typeof(AutoScrollBehavior));

        /// <summary>
        /// Defaults to true, so a newly enabled viewer starts pinned.
        /// </summary>
        private static readonly AttachedProperty<bool> IsPinnedProperty =
            AvaloniaProperty.RegisterAttached<ScrollViewer, bool>("IsPinned", typeof(AutoScrollBehavior), defaultValue: true);

        private const double PinTolerance = 16;

        static AutoScrollBehavior()
        {
            AutoScrollToEndProperty.Changed.AddClassHandler<ScrollViewer>((viewer, args) =>
            {
                // Unsubscribing first keeps repeated true assignments from adding the handler
                // twice.
                viewer.PropertyChanged -= OnViewerPropertyChanged;
                if (args.GetNewValue<bool>())
                {
                    viewer.SetValue(IsPinnedProperty, true);
                    viewer.PropertyChanged += OnViewerPropertyChanged;
                    ScrollToEnd(viewer);
                }
            });
        }

        public static void SetAutoScrollToEnd(ScrollViewer viewer, bool value) =>
            viewer.SetValue(AutoScrollToEndProperty, value);

        public static bool GetAutoScrollToEnd(ScrollViewer viewer) =>
            viewer.GetValue(AutoScrollToEndProperty);

        private static void OnViewerPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
        {
            if (sender is not ScrollViewer viewer)
                return;

            if (args.Property == ScrollViewer.OffsetProperty)
            {
                // The posted ScrollToEnd also changes Offset and comes back through here,
                // re-pinning because it then sits at the end.
                viewer.SetValue(IsPinnedProperty, IsAtEnd(viewer));
            }
            else if (args.Property == ScrollViewer.ExtentProperty || args.Property == ScrollViewer.ViewportProperty)
            {
                if (viewer.GetValue(IsPinnedProperty))
                    ScrollToEnd(viewer);
            }
        }

        /// <summary>
        /// With an extent of 1000 and a viewport of 400, an offset of 590 gives 990 &gt;= 984 and
        /// stays pinned, while 580 gives 980 and unpins.
        /// </summary>
        private static bool IsAtEnd(ScrollViewer viewer) =>
            viewer.Offset.Y + viewer.Viewport.Height >= viewer.Extent.Height - PinTolerance;

        private static void ScrollToEnd(ScrollViewer viewer) =>
            Dispatcher.UIThread.Post(viewer.ScrollToEnd, DispatcherPriority.Loaded);
    }
}
