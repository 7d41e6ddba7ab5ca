/*
 * Builds in code the pieces of a worker list: a title block, a panel that stacks the items, and
 * one clickable row per worker. Each piece binds to properties of whatever item becomes its
 * DataContext, so the same builder serves every row. Colours are drawn from named resources
 * instead of fixed brushes. Clicking a row sends that row's item to a command that lives on the
 * page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

namespace VelteLin.UI.Views;

public partial class AdminView : UserControl
{
	/// <summary>
	/// Stacks two text lines bound to Title and Subtitle. Their colours come from resource
	/// observables, so they follow any later change to those resources.
	/// </summary>
	private static Control BuildTitleItem()
	{
		var root = new StackPanel { Spacing = 2.0 };

		var title = new TextBlock { FontWeight = FontWeight.SemiBold };
		root.Children.Add(title);
		title.Bind(TextBlock.TextProperty, new Binding("Title"));
		title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("Admin.Text"));

		var subtitle = new TextBlock { FontSize = 11.0 };
		root.Children.Add(subtitle);
		subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
		subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("Admin.Muted"));

		return root;
	}

	private static Control BuildItemsPanel()
	{
		var panel = new StackPanel();
		// Template priority sits below a local value, so a Spacing set directly on the panel later
		// still wins over this default.
		panel.SetValue(StackPanel.SpacingProperty, 2.0, BindingPriority.Template);
		return panel;
	}

	private static Control BuildEntryRow()
	{
		var button = new Button
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
			Background = new ImmutableSolidColorBrush(16777215u),
			BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0),
			Padding = new Thickness(12.0, 10.0, 12.0, 10.0),
			Cursor = new Cursor(StandardCursorType.Hand)
		};
		// The command comes from the enclosing AdminView's DataContext rather than the row item.
		// Row items need no command of their own.
		button.Bind(Button.CommandProperty, PageBinding("DataContext.OpenWorkerDetailCommand"));
		// An empty binding passes the row's own DataContext as the parameter, so the page command
		// receives the clicked worker item itself.
		button.Bind(Button.CommandParameterProperty, new Binding());

		// The fixed 160-pixel first column keeps names aligned across rows. Status takes the
		// remaining width, and the auto column is as wide as the badge and chevron.
		var grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions
			{
				new ColumnDefinition(new GridLength(160.0, GridUnitType.Pixel)),
				new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
				new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
			}
		};
		button.Content = grid;

		var name = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
		grid.Children.Add(name);
		Grid.SetColumn(name, 0);
		name.Bind(TextBlock.TextProperty, new Binding("Label"));
		name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("Admin.Text"));

		var description = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
		grid.Children.Add(description);
		Grid.SetColumn(description, 1);
		description.Bind(TextBlock.TextProperty, new Binding("Status"));
		description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("Admin.Muted"));

		var trailing = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8.0,
			VerticalAlignment = VerticalAlignment.Center
		};
		grid.Children.Add(trailing);
		Grid.SetColumn(trailing, 2);

		var badge = new Border
		{
			CornerRadius = new CornerRadius(999.0, 999.0, 999.0, 999.0),
			Padding = new Thickness(8.0, 2.0, 8.0, 2.0)
		};
		trailing.Children.Add(badge);
		badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("App.DoneRejectedBg"));
		// The badge and its fixed text show only while the item's HasError is true; otherwise the
		// row holds just the chevron.
		badge.Bind(Visual.IsVisibleProperty, new Binding("HasError"));

		var badgeText = new TextBlock
		{
			Text = "hata",
			FontSize = 11.0,
			FontWeight = FontWeight.SemiBold
		};
		badge.Child = badgeText;
		badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("App.DoneRejectedFg"));

		var chevron = new MaterialIcon
		{
			Kind = MaterialIconKind.ChevronRight,
			Width = 18.0,
			Height = 18.0
		};
		trailing.Children.Add(chevron);
		// MaterialIcon takes its colour from the templated-control Foreground property, so that
		// property is the one bound here.
		chevron.Bind(TemplatedControl.ForegroundProperty, chevron.GetResourceObservable("Admin.Muted"));

		return button;
	}
}
