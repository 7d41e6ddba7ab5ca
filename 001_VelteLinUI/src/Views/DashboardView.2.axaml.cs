/*
 * Builds one clickable row of a task overview list: a button whose content is a five-column grid
 * holding an icon, the task title, its project name, a status badge and a due label. The texts and
 * style classes are bound by property name to the row's data context, while the click command is
 * looked up on the element named "Root".
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using VelteLin.UI.Controls;

namespace VelteLin.UI.Views
{
    public partial class DashboardView : UserControl
    {
        private partial class XamlClosure_51
        {
            public static object Build_1(IServiceProvider serviceProvider)
            {
                var row = new Button();
                row.Classes.Add("overview-row");
                // The command is read from the DataContext of the element named "Root", not from
                // the row's own item, so every row invokes the same command.
                row.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.OpenTaskCommand") { ElementName = "Root" });
                // A binding with no path yields the row's DataContext itself, so the clicked item
                // becomes the command parameter.
                row.Bind(Button.CommandParameterProperty, new ReflectionBinding());

                var grid = new Grid();
                row.Content = grid;
                grid.Classes.Add("overview-task-grid");
                // Two fixed columns lead and two close the row; the star columns share what is
                // left in a 2 to 1.6 ratio. For example, 360 spare pixels give the title 200 and
                // the project 160.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(28d, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(2d, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.6, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(150d, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(80d, GridUnitType.Pixel))
                };

                var icon = new OutlineIcon();
                // No column is set, so the icon sits in column 0.
                grid.Children.Add(icon);
                icon.Kind = MaterialIconKind.CircleOutline;
                icon.Width = 18d;
                icon.Height = 18d;
                // Binding to the resource observable, rather than reading it once, lets the colour
                // follow later changes to "Overview.Muted".
                icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("Overview.Muted"));
                icon.HorizontalAlignment = HorizontalAlignment.Left;

                var title = new TextBlock();
                grid.Children.Add(title);
                Grid.SetColumn(title, 1);
                title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
                title.VerticalAlignment = VerticalAlignment.Center;
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                // The right margin keeps trimmed text from running into the next column.
                title.Margin = new Thickness(0d, 0d, 12d, 0d);

                var project = new TextBlock();
                grid.Children.Add(project);
                Grid.SetColumn(project, 2);
                project.Bind(TextBlock.TextProperty, new ReflectionBinding("ProjectName"));
                project.Classes.Add("overview-muted");
                project.Classes.Add("overview-project");
                project.TextTrimming = TextTrimming.CharacterEllipsis;
                project.VerticalAlignment = VerticalAlignment.Center;
                project.Margin = new Thickness(0d, 0d, 12d, 0d);

                var status = new Border();
                grid.Children.Add(status);
                Grid.SetColumn(status, 3);
                status.Classes.Add("overview-status");
                // Each boolean adds or removes its class, so styles select on "progress" or
                // "review". If both are true, both classes apply.
                status.BindClass("progress", new ReflectionBinding("IsInProgress"), null);
                status.BindClass("review", new ReflectionBinding("IsInReview"), null);

                var statusText = new TextBlock();
                status.Child = statusText;
                statusText.Bind(TextBlock.TextProperty, new ReflectionBinding("StatusText"));
                statusText.FontSize = 13d;

                var due = new TextBlock();
                grid.Children.Add(due);
                Grid.SetColumn(due, 4);
                due.Bind(TextBlock.TextProperty, new ReflectionBinding("DueText"));
                due.Classes.Add("overview-muted");
                due.Classes.Add("overview-due");
                // "today" is present only while IsDueToday is true.
                due.BindClass("today", new ReflectionBinding("IsDueToday"), null);
                due.VerticalAlignment = VerticalAlignment.Center;

                return row;
            }
        }
    }
}
