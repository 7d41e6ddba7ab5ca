namespace VelteLin.UI.Controls
{
    public partial class FileDetailOverlay : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Markup compiled with typed bindings expects a FileDetailOverlayViewModel as DataContext.
        /// </summary>
        public FileDetailOverlay()
        {
            // Must run before use; it builds the child controls from the markup.
            InitializeComponent(true);
        }
    }
}
