/*
 * Builds, in code rather than markup, the editable row shown for each board column in the
 * department settings. The text fields bind to the row item's Name, Key and Order. The buttons
 * bind to commands on the view's own DataContext and pass the row item as their parameter, so one
 * set of commands serves every row. The item's IsEndColumn flag switches between showing a caption
 * and showing a button that makes the column the end column.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using VelteLin.UI.Controls;

namespace VelteLin.UI.Views;

public partial class DepartmentSettingsView : UserControl
{
	/// <summary>
	/// Each read of this property creates a new template. The template ignores its data argument
	/// and builds a fresh row for each item, and the row's bindings reach the item through the
	/// inherited DataContext.
	/// </summary>
	private IDataTemplate ColumnRowTemplate => new FuncDataTemplate<object>((_, _) => BuildColumnRow());

	private Control BuildColumnRow()
	{
		var row = new Border();
		row.Classes.Add("settings-row");

		var section = new StackPanel();
		section.Classes.Add("settings-section");
		row.Child = section;

		var columns = new AdaptiveColumns
		{
			FirstColumnWidth = new GridLength(1, GridUnitType.Star),
			CollapseAt = 680
		};
		columns.Classes.Add("settings-columns");
		section.Children.Add(columns);

		var nameField = new SectionHeading { Title = "Kolon adı" };
		nameField.Classes.Add("settings-field");
		var nameBox = new TextBox
		{
			VerticalAlignment = VerticalAlignment.Center,
			PlaceholderText = "Kolon adı"
		};
		nameBox.Classes.Add("quiet");
		nameBox.Bind(TextBox.TextProperty, new Binding("Name"));
		nameField.Content = nameBox;
		columns.Children.Add(nameField);

		// The key field fills whatever width is left, the order field stays 80 units wide, and 8
		// units separate them.
		var idGrid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,80"),
			ColumnSpacing = 8
		};
		columns.Children.Add(idGrid);

		var keyField = new SectionHeading { Title = "Kolon kimliği" };
		keyField.Classes.Add("settings-field");
		var keyBox = new TextBox
		{
			VerticalAlignment = VerticalAlignment.Center,
			FontFamily = new FontFamily("Consolas,Courier New"),
			PlaceholderText = "column_id"
		};
		keyBox.Classes.Add("quiet");
		keyBox.Bind(TextBox.TextProperty, new Binding("Key"));
		keyField.Content = keyBox;
		idGrid.Children.Add(keyField);

		var orderField = new SectionHeading { Title = "Sıra" };
		// This puts the order field in the grid's second, 80-wide column, while the key field
		// stays in the default column 0.
		Grid.SetColumn(orderField, 1);
		orderField.Classes.Add("settings-field");
		var orderBox = new TextBox { VerticalAlignment = VerticalAlignment.Center };
		orderBox.Classes.Add("quiet");
		// Order is edited as text, and the binding's conversion turns the text into the item's
		// value.
		orderBox.Bind(TextBox.TextProperty, new Binding("Order"));
		ToolTip.SetTip(orderBox, "Sıra");
		orderField.Content = orderBox;
		idGrid.Children.Add(orderField);

		var actions = new WrapPanel { Orientation = Orientation.Horizontal };
		section.Children.Add(actions);

		var endCaption = new TextBlock
		{
			Text = "bitiş kolonu",
			FontWeight = FontWeight.SemiBold,
			Margin = new Avalonia.Thickness(0, 0, 8, 8),
			VerticalAlignment = VerticalAlignment.Center
		};
		// If the resource is missing or is not a double, the caption keeps its default font size.
		if (this.TryFindResource("Settings.CaptionSize", out var captionSize) && captionSize is double size)
			endCaption.FontSize = size;
		// Binding to the resource observable keeps the colour in step if the resource changes
		// after the row is built.
		endCaption.Bind(TextBlock.ForegroundProperty, endCaption.GetResourceObservable("App.Shell.Foreground"));
		endCaption.Bind(IsVisibleProperty, new Binding("IsEndColumn"));
		actions.Children.Add(endCaption);

		var makeEndButton = new Button
		{
			Content = "bitiş kolonu yap",
			Margin = new Avalonia.Thickness(0, 0, 8, 8),
			VerticalAlignment = VerticalAlignment.Center
		};
		makeEndButton.Classes.Add("outline");
		// The negated binding shows this button exactly when the end caption is hidden, so each
		// row shows one or the other.
		makeEndButton.Bind(IsVisibleProperty, new Binding("!IsEndColumn"));
		// Source = this resolves the path against the view rather than the row item, which reaches
		// the command on the view's DataContext.
		makeEndButton.Bind(Button.CommandProperty, new Binding("DataContext.SetEndColumnCommand") { Source = this });
		// A binding with no path yields the row's own DataContext, so the command receives the
		// column item this row shows.
		makeEndButton.Bind(Button.CommandParameterProperty, new Binding());
		actions.Children.Add(makeEndButton);

		var saveButton = new Button
		{
			Margin = new Avalonia.Thickness(0, 0, 8, 8),
			Content = "Kaydet",
			VerticalAlignment = VerticalAlignment.Center
		};
		saveButton.Classes.Add("outline");
		saveButton.Bind(Button.CommandProperty, new Binding("DataContext.SaveColumnCommand") { Source = this });
		saveButton.Bind(Button.CommandParameterProperty, new Binding());
		actions.Children.Add(saveButton);

		var deleteButton = new Button
		{
			Margin = new Avalonia.Thickness(0, 0, 8, 8),
			Content = "Sil",
			VerticalAlignment = VerticalAlignment.Center
		};
		deleteButton.Classes.Add("outline");
		deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteColumnCommand") { Source = this });
		deleteButton.Bind(Button.CommandParameterProperty, new Binding());
		actions.Children.Add(deleteButton);

		return row;
	}
}
