/*
 * Code-behind for an Avalonia user control whose constructor only loads its markup.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace VelteLin.UI.Views;

[ExcludeFromCodeCoverage]
#pragma warning disable AXSG0010
#pragma warning disable AXSG0100
public partial class ProjectsListView : UserControl
{
	public ProjectsListView()
	{
		// Builds the child controls from the paired XAML; without it the view stays empty.
		InitializeComponent();
	}
}
