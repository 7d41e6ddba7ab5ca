/*
 * Builds two Avalonia item templates for the admin view in code: a user row and a scan summary.
 * Each call returns a new control tree. Text comes from bindings against the item's data context,
 * and colours come from theme resource observables, so the controls follow later changes to
 * either.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace VelteLin.UI.Views;

public partial class AdminView : UserControl
{
    private static partial class Templates
    {
        /// <summary>
        /// Lays out a bordered row with role and update time on the left, a Remove link on the
        /// right, and a read-only audit box underneath.
        /// </summary>
        public static object BuildUserRow(IServiceProvider serviceProvider)
        {
            var role = new TextBlock();
            role.Bind(TextBlock.TextProperty, new Binding("Role"));
            role.FontWeight = FontWeight.SemiBold;
            // Binding to the resource observable, rather than reading the resource once, lets the
            // foreground follow later changes to "Admin.Text".
            role.Bind(TextBlock.ForegroundProperty, role.GetResourceObservable("Admin.Text"));

            var updated = new TextBlock();
            updated.Bind(TextBlock.TextProperty, new Binding("UpdatedAt"));
            updated.FontSize = 11.0;
            updated.Bind(TextBlock.ForegroundProperty, updated.GetResourceObservable("Admin.Muted"));

            var info = new StackPanel { Spacing = 2.0 };
            Grid.SetColumn(info, 0);
            info.Children.Add(role);
            info.Children.Add(updated);

            var remove = new Button();
            Grid.SetColumn(remove, 1);
            remove.Classes.Add("link");
            remove.Content = "Remove";
            // The row's own data context is the user item, so the command is taken from the
            // DataContext of the element named "Root" instead.
            remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveUserCommand") { ElementName = "Root" });
            // An empty binding passes the whole row item as the parameter, which tells the command
            // which user to remove.
            remove.Bind(Button.CommandParameterProperty, new Binding());
            remove.Bind(Visual.IsVisibleProperty, new Binding("IsNotSelf"));

            // "*,Auto" gives column 0 the remaining width and sizes column 1 to the button. The
            // Grid.SetColumn calls above place the two children.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            header.Children.Add(info);
            header.Children.Add(remove);

            var audit = new TextBox();
            audit.Classes.Add("quiet");
            audit.Bind(TextBox.TextProperty, new Binding("RecentAudit"));
            audit.IsReadOnly = true;
            audit.AcceptsReturn = true;
            audit.TextWrapping = TextWrapping.Wrap;
            audit.MaxHeight = 160.0;
            // A null or empty RecentAudit hides the box. Otherwise it shows, wrapped and capped at
            // 160 high.
            audit.Bind(Visual.IsVisibleProperty, new Binding("RecentAudit") { Converter = StringConverters.IsNotNullOrEmpty });

            var content = new StackPanel { Spacing = 6.0 };
            content.Children.Add(header);
            content.Children.Add(audit);

            var row = new Border();
            row.Classes.Add("admin-row");
            row.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);
            row.Child = content;
            return row;
        }

        /// <summary>
        /// Shows RedactionHits as a bold, ellipsis-trimmed title above a muted line of start,
        /// completion and redaction values.
        /// </summary>
        public static object BuildScanSummary(IServiceProvider serviceProvider)
        {
            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("RedactionHits"));
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.FontWeight = FontWeight.SemiBold;
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("Admin.Text"));

            var details = new TextBlock { FontSize = 11.0 };
            details.Bind(TextBlock.ForegroundProperty, details.GetResourceObservable("Admin.Muted"));

            var started = new Run();
            started.Bind(Run.TextProperty, new Binding("LastScanStarted"));
            details.Inlines!.Add(started);

            // The literal runs sit between the bound runs, so the line reads "start · completed ·
            // hits".
            details.Inlines.Add(new Run { Text = " · " });

            var completed = new Run();
            completed.Bind(Run.TextProperty, new Binding("LastScanCompleted"));
            details.Inlines.Add(completed);

            details.Inlines.Add(new Run { Text = " · " });

            var redactions = new Run();
            redactions.Bind(Run.TextProperty, new Binding("RedactionHits"));
            details.Inlines.Add(redactions);

            var panel = new StackPanel { Spacing = 2.0 };
            panel.Children.Add(title);
            panel.Children.Add(details);
            return panel;
        }
    }
}
