using Avalonia.Controls;

namespace VelteLin.UI.Views
{
    /// <summary>
    /// NotificationDockView
    /// </summary>
    public partial class NotificationDockView : UserControl
    {
        public NotificationDockView()
        {
            InitializeComponent(true);
        }
    }
}
