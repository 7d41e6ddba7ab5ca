namespace VelteLin.UI.Controls
{
    /// <summary>
    /// The activity history of a file or folder; its DataContext is an ActivityLogsOverlayViewModel.
    /// </summary>
    public partial class ActivityLogsOverlay : global::Avalonia.Controls.UserControl
    {
        public ActivityLogsOverlay()
        {
            InitializeComponent(true);
        }
    }
}
