/*
 * Avalonia user control whose constructor builds its layout from markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using VelteLin.UI.Controls;

namespace VelteLin.UI.Views;

public partial class ScenarioEditorView : UserControl
{
    public ScenarioEditorView()
    {
        // Named controls from the markup are unavailable until this runs.
        InitializeComponent();
    }
}
