using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelteLin.UI.Controls;

public partial class RevisionComposer : UserControl
{
    /// <summary>
    /// Code-behind for the revision form; bindings resolve against TaskBoardViewModel, which holds the revision form.
    /// </summary>
    public RevisionComposer()
    {
        // Loads the compiled XAML; must run before any named child is accessed.
        InitializeComponent();
    }
}
