/*
 * Builds in code a bordered card with a task-title text box, a video settings panel and Add and
 * Cancel buttons, and returns that card as the root of the template. Bindings that concern the
 * item use the data context the card inherits. Commands and video settings come instead from the
 * DataContext of the element named "Root" in the name scope. Enter and the Add button both run
 * AddTaskCommand, and Escape and Cancel both run CancelCommand, each passing the same item as the
 * parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using VelteLin.UI.Controls;

namespace VelteLin.UI.Views;

public partial class TaskBoardView : UserControl
{
    private partial class XamlClosure_80
    {
        /// <summary>
        /// Gets the owning TaskBoardView and the "Root" element from the service provider first,
        /// because RootBinding captures root and the text box handler needs view.
        /// </summary>
        public static object Build_8(global::System.IServiceProvider p)
        {
            var view = (TaskBoardView)((IRootObjectProvider)p.GetService(typeof(IRootObjectProvider))!).RootObject;
            var nameScope = (INameScope?)p.GetService(typeof(INameScope));
            var root = nameScope?.Find("Root");

            // Prefixes "DataContext." so the path resolves against Root's data context rather than
            // the card's item; for example, "AddTaskCommand" becomes the path
            // "DataContext.AddTaskCommand".
            Binding RootBinding(string path) => new Binding("DataContext." + path) { Source = root };

            var border = new Border
            {
                BorderThickness = new Thickness(1, 1, 1, 1),
                CornerRadius = new CornerRadius(ClickMoveTolerance),
                Padding = new Thickness(8, 8, 8, 8)
            };
            // Resource observables keep both brushes in step when the resource values change.
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("App.CardBackground"));
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("App.Border"));

            var panel = new StackPanel { Spacing = 8 };
            border.Child = panel;

            var textBox = new TextBox
            {
                MinHeight = 34,
                PlaceholderText = "New task title..."
            };
            panel.Children.Add(textBox);
            // The binding has no Source, so Text follows the inherited data context, which is the
            // item this card was built for.
            textBox.Bind(TextBox.TextProperty, new Binding("Text"));
            textBox.AttachedToVisualTree += view.InlineComposer_OnAttached;

            var enterBinding = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
            enterBinding.Bind(KeyBinding.CommandProperty, RootBinding("AddTaskCommand"));
            // The text box's DataContext is the same item the buttons pass through an empty
            // Binding, so keyboard and button commands receive the same parameter.
            enterBinding.Bind(KeyBinding.CommandParameterProperty, new Binding("DataContext") { Source = textBox });
            textBox.KeyBindings.Add(enterBinding);

            var escapeBinding = new KeyBinding { Gesture = KeyGesture.Parse("Escape") };
            escapeBinding.Bind(KeyBinding.CommandProperty, RootBinding("CancelCommand"));
            escapeBinding.Bind(KeyBinding.CommandParameterProperty, new Binding("DataContext") { Source = textBox });
            textBox.KeyBindings.Add(escapeBinding);

            var videoSettings = new VideoTaskSettings();
            panel.Children.Add(videoSettings);
            // Replaces the inherited item context, so this control binds to Root's VideoSettings
            // instead of the task item.
            videoSettings.Bind(StyledElement.DataContextProperty, RootBinding("VideoSettings"));

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            panel.Children.Add(buttons);

            var addButton = new Button
            {
                Content = "Add task",
                Padding = new Thickness(12, 6, 12, 6)
            };
            addButton.Classes.Add("primary");
            buttons.Children.Add(addButton);
            addButton.Bind(Button.CommandProperty, RootBinding("AddTaskCommand"));
            // An empty Binding yields the button's own inherited DataContext, which is the same
            // item the text box shows.
            addButton.Bind(Button.CommandParameterProperty, new Binding());

            var cancelButton = new Button
            {
                Content = "Cancel",
                Padding = new Thickness(12, 6, 12, 6)
            };
            cancelButton.Classes.Add("outline");
            buttons.Children.Add(cancelButton);
            cancelButton.Bind(Button.CommandProperty, RootBinding("CancelCommand"));
            cancelButton.Bind(Button.CommandParameterProperty, new Binding());

            return border;
        }
    }
}
