/*
 * Builds, in code, the controls for several templates of the department settings view: an empty
 * wrap panel, a 28-pixel shield badge, a stack panel with 10 spacing, and a collapsible group
 * whose header button shows or hides a list of feature toggles. Bindings without a source resolve
 * against the data context of each templated item, and resource lookups follow the resource tree
 * the built control ends up attached to. Build_10 hands each feature item to Build_11 through a
 * FuncDataTemplate, passing along the same service provider it received.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views
{
    public partial class DepartmentSettingsView : UserControl
    {
        private partial class XamlClosure_52
        {
			public static object Build_7(global::System.IServiceProvider p)
			{
				return new WrapPanel();
			}

			public static object Build_8(System.IServiceProvider p)
			{
				var border = new Border
				{
					Width = 28.0,
					Height = 28.0
				};
				border.Bind(Border.BackgroundProperty, new Binding("Background"));
				border.Bind(Border.CornerRadiusProperty, border.GetResourceObservable("Settings.ControlRadius"));
				border.Bind(ToolTip.TipProperty, new Binding("Description"));
				// Description feeds both the tooltip and the accessible name, so assistive tools
				// announce the same text a pointer user sees.
				border.Bind(AutomationProperties.NameProperty, new Binding("Description"));

				var icon = new MaterialIcon
				{
					Kind = MaterialIconKind.ShieldHalfFull,
					Width = 18.0,
					Height = 18.0
				};
				icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("App.AccentForeground"));
				border.Child = icon;

				return border;
			}

			public static object Build_9(System.IServiceProvider p)
			{
				var stackPanel = new StackPanel();
				// Spacing is set at Template priority, so a local value assigned later on the
				// panel takes precedence over it.
				stackPanel.SetValue(StackPanel.SpacingProperty, 10.0, BindingPriority.Template);
				return stackPanel;
			}

			public static object Build_10(System.IServiceProvider p)
			{
				var stackPanel = new StackPanel
				{
					Spacing = 4.0
				};

				var toggleButton = new Button
				{
					Padding = new Thickness(4.0, 2.0, 4.0, 2.0),
					HorizontalAlignment = HorizontalAlignment.Left
				};
				toggleButton.Classes.Add("shell-nav");
				toggleButton.Bind(Button.CommandProperty, new Binding("ToggleExpandedCommand"));
				ToolTip.SetTip(toggleButton, "Aç / kapat");
				stackPanel.Children.Add(toggleButton);

				var header = new StackPanel
				{
					Orientation = Orientation.Horizontal,
					Spacing = 6.0
				};
				toggleButton.Content = header;

				var chevronPanel = new Panel
				{
					Width = 14.0,
					Height = 14.0
				};
				header.Children.Add(chevronPanel);

				var expandedIcon = new MaterialIcon
				{
					Width = 14.0,
					Height = 14.0,
					Kind = MaterialIconKind.ChevronDown
				};
				// This chevron and the one below bind to opposite values of IsExpanded, so exactly
				// one of them is visible in the 14-pixel panel at a time.
				expandedIcon.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
				chevronPanel.Children.Add(expandedIcon);

				var collapsedIcon = new MaterialIcon
				{
					Width = 14.0,
					Height = 14.0,
					Kind = MaterialIconKind.ChevronRight
				};
				collapsedIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
				chevronPanel.Children.Add(collapsedIcon);

				var label = new TextBlock
				{
					FontWeight = FontWeight.SemiBold,
					VerticalAlignment = VerticalAlignment.Center
				};
				label.Bind(TextBlock.TextProperty, new Binding("LabelText"));
				label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("Settings.CaptionSize"));
				label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("App.Shell.Foreground"));
				header.Children.Add(label);

				var features = new ItemsControl
				{
					Margin = new Thickness(14.0, 0.0, 0.0, 0.0),
					ItemTemplate = new FuncDataTemplate<DepartmentFeatureToggle>((_, _) => (Control)Build_11(p))
				};
				features.Bind(ItemsControl.ItemsSourceProperty, new Binding("VisibleFeatures"));
				// The list shares IsExpanded with the chevrons, so toggling the command collapses
				// the list and flips the arrow together.
				features.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
				stackPanel.Children.Add(features);

				return stackPanel;
			}
        }
    }
}
