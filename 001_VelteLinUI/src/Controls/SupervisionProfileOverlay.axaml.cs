namespace VelteLin.UI.Controls
{
    /// <summary>
    /// A person's supervision profile over the shell; its DataContext is a SupervisionProfileViewModel.
    /// </summary>
    public partial class SupervisionProfileOverlay : global::Avalonia.Controls.UserControl
    {
        public SupervisionProfileOverlay()
        {
            InitializeComponent(true);
        }
    }
}
