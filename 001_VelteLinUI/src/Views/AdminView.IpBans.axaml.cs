/*
 * Builds, in code, the Avalonia controls used as item templates in the admin page's lists: a
 * removable IP-ban row, a one-line usage summary, a titled description and a checkbox option. Each
 * builder returns a fresh control whose text and state come from bindings against the row's
 * DataContext. Colours come through BindResource, so they follow the "Admin.Text" and
 * "Admin.Muted" resources rather than fixed brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class AdminView : UserControl
{
    private static partial class ItemTemplates
    {
        public static Control BuildRemovableItem()
        {
            // The star column lets the texts take all spare width, while the Auto column keeps the
            // remove button at its natural width on the right.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };

            var texts = new StackPanel { Spacing = 2 };
            Grid.SetColumn(texts, 0);
            grid.Children.Add(texts);

            var title = new TextBlock { FontWeight = FontWeight.SemiBold };
            // The path resolves against the row's DataContext, so the bound item needs IpAddress
            // and Reason properties.
            title.Bind(TextBlock.TextProperty, new Binding("IpAddress"));
            BindResource(title, TextBlock.ForegroundProperty, "Admin.Text");
            texts.Children.Add(title);

            var subtitle = new TextBlock { FontSize = 11 };
            subtitle.Bind(TextBlock.TextProperty, new Binding("Reason"));
            BindResource(subtitle, TextBlock.ForegroundProperty, "Admin.Muted");
            texts.Children.Add(subtitle);

            var removeButton = new Button
            {
                Content = "Kaldır",
                MinHeight = 40
            };
            Grid.SetColumn(removeButton, 1);
            removeButton.Classes.Add("outline");
            // The command lives on the page's data, not on the row, so it is looked up through the
            // enclosing AdminView.
            removeButton.Bind(Button.CommandProperty, PageBinding("DataContext.RemoveIpBanCommand"));
            // A binding with no path yields the DataContext itself, so the command receives the
            // whole ban item to remove.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(removeButton);

            return grid;
        }

        /// <summary>
        /// The pieces join into one wrapped line, for example Name "A", Used 3, Total 5, Status
        /// "ok" gives "A ·  3/5  · ok".
        /// </summary>
        public static Control BuildUsageSummary()
        {
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            BindResource(text, TextBlock.ForegroundProperty, "Admin.Muted");

            var name = new Run();
            name.Bind(Run.TextProperty, new Binding("Name"));
            // Plain strings added to Inlines become their own runs, so the separators sit between
            // the bound runs without extra bindings.
            text.Inlines!.Add(name);

            text.Inlines.Add(new Run { Text = " · " });
            text.Inlines.Add(" ");

            var used = new Run();
            used.Bind(Run.TextProperty, new Binding("Used"));
            text.Inlines.Add(used);

            text.Inlines.Add(new Run { Text = "/" });

            var total = new Run();
            total.Bind(Run.TextProperty, new Binding("Total"));
            text.Inlines.Add(total);

            text.Inlines.Add(" ");
            text.Inlines.Add(new Run { Text = " · " });

            var status = new Run();
            status.Bind(Run.TextProperty, new Binding("Status"));
            text.Inlines.Add(status);

            return text;
        }

        public static Control BuildTitledDescription()
        {
            var panel = new StackPanel { Spacing = 2 };

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            title.Bind(TextBlock.TextProperty, new Binding("Label"));
            BindResource(title, TextBlock.ForegroundProperty, "Admin.Text");
            panel.Children.Add(title);

            // With MaxHeight 48 and character trimming, a long Value wraps for a few lines and
            // then ends in an ellipsis instead of stretching the row.
            var description = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 48,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            description.Bind(TextBlock.TextProperty, new Binding("Value"));
            BindResource(description, TextBlock.ForegroundProperty, "Admin.Muted");
            panel.Children.Add(description);

            return panel;
        }

        public static Control BuildOption()
        {
            var checkBox = new CheckBox();
            checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
            // Ticking the box writes back to IsAdminOnly.
            checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsAdminOnly"));
            checkBox.Margin = new Thickness(0, 2, 0, 2);
            return checkBox;
        }

        private static void BindResource(Control control, AvaloniaProperty property, string key)
        {
            // A resource observable re-evaluates when the key's value changes or the control moves
            // in the tree, so the brush follows theme switches.
            control.Bind(property, control.GetResourceObservable(key));
        }
    }
}
