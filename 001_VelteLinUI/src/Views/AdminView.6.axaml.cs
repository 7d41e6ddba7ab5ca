using Avalonia.Controls;

namespace VelteLin.UI.Views;

public partial class AdminView : UserControl
{
}
