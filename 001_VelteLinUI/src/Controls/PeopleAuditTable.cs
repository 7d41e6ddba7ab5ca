/*
 * Avalonia user control with no behavior of its own; its constructor only loads the content
 * defined in its XAML markup.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;

namespace VelteLin.UI.Controls;

public partial class PeopleAuditTable : UserControl
{
    public PeopleAuditTable()
    {
        InitializeComponent();
    }
}
