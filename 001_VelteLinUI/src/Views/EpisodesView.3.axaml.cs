/*
 * Builds the visual tree for one project row in code: a Border holding a ProjectListColumns layout
 * with a full-width open button underneath, a read-only summary (initial badge, name, path,
 * dates), a status badge and a strip of action buttons. Display values bind to the row's own
 * DataContext, while every command is read from the enclosing EpisodesView's DataContext through
 * ViewModelBinding. Each command gets the row item itself as its CommandParameter. CreateMutedText
 * and CreateRowAction hold the repeated setup for the secondary text lines and the icon buttons.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.Controls;

namespace VelteLin.UI.Views;

public partial class EpisodesView : UserControl
{
    private partial class XamlClosure_55
    {
        public static object Build_2(IServiceProvider serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("episode-row");
            row.Classes.Add("project-list-row");
            // The "selected" style class follows IsSelected, so styles targeting the selected row
            // react to the item's own selection flag.
            row.BindClass("selected", new Binding("IsSelected"), null);

            var columns = new ProjectListColumns { ColumnSpacing = 16d };
            row.Child = columns;

            // This button is added first and spans three columns, so the later children draw over
            // it. A colour with zero alpha makes it invisible while it still covers the row as one
            // large click target.
            var openArea = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                BorderThickness = new Thickness(0d, 0d, 0d, 0d),
                Padding = new Thickness(0d, 0d, 0d, 0d),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            openArea.Classes.Add("episode-open");
            Grid.SetColumnSpan(openArea, 3);
            AutomationProperties.SetName(openArea, "Projeyi aç");
            openArea.Bind(Button.CommandProperty, ViewModelBinding("OpenProjectCommand"));
            // An empty Binding passes the row's DataContext, the project item, as the command
            // parameter.
            openArea.Bind(Button.CommandParameterProperty, new Binding());
            columns.Children.Add(openArea);

            // With hit testing off, clicks over the name and path fall through to the open button
            // underneath instead of being swallowed by the text.
            var summary = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 18d,
                IsHitTestVisible = false
            };
            columns.Children.Add(summary);

            var initialBadge = new Border();
            initialBadge.Classes.Add("project-initial");
            summary.Children.Add(initialBadge);

            var initialText = new TextBlock
            {
                FontSize = 20d,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            initialText.Bind(TextBlock.TextProperty, new Binding("Initial"));
            // The foreground tracks the ProjectListing.Accent resource as seen from this
            // TextBlock, so it follows changes to that resource rather than being read once.
            initialText.Bind(TextBlock.ForegroundProperty, initialText.GetResourceObservable("ProjectListing.Accent"));
            initialBadge.Child = initialText;

            var details = new StackPanel
            {
                Spacing = 4d,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(details, 1);
            summary.Children.Add(details);

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            details.Children.Add(title);

            // Long paths are cut with an ellipsis so the row keeps its height; the date lines
            // below are optional.
            var pathText = CreateMutedText("Path");
            pathText.TextTrimming = TextTrimming.CharacterEllipsis;
            details.Children.Add(pathText);

            var shootingDate = CreateMutedText("ShootingDate");
            // The line is hidden when HasShootingDate is false, so a project without a date leaves
            // no empty gap in the StackPanel.
            shootingDate.Bind(Visual.IsVisibleProperty, new Binding("HasShootingDate"));
            shootingDate.TextTrimming = TextTrimming.CharacterEllipsis;
            details.Children.Add(shootingDate);

            var createdAt = CreateMutedText("CreatedAt");
            createdAt.Bind(Visual.IsVisibleProperty, new Binding("HasCreatedAt"));
            details.Children.Add(createdAt);

            var status = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = false
            };
            // The badge ignores hit testing too, so clicks on the status also reach the open
            // button.
            Grid.SetColumn(status, 1);
            status.Classes.Add("project-status");
            // Each flag sets or clears its own class independently, so the styles decide what
            // happens when more than one is true.
            status.BindClass("active", new Binding("IsDefault"), null);
            status.BindClass("pending", new Binding("IsPending"), null);
            status.BindClass("complete", new Binding("IsComplete"), null);
            columns.Children.Add(status);

            var statusText = new TextBlock();
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            status.Child = statusText;

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8d,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(actions, 2);
            columns.Children.Add(actions);

            var activate = new Button { Content = "Etkinleştir" };
            activate.Classes.Add("primary");
            // The activate button appears only while CanActivate is true.
            activate.Bind(Visual.IsVisibleProperty, new Binding("CanActivate"));
            activate.Bind(Button.CommandProperty, ViewModelBinding("ActivateCommand"));
            activate.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(activate);

            // Toggles the row's project as a favourite (ToggleFavoriteCommand). Both stars
            // are layered in one Panel, and only one shows at a time through IsFavorite and its
            // negation.
            var favorite = CreateRowAction("Favori durumunu değiştir", "ToggleFavoriteCommand");
            var favoriteIcons = new Panel();
            var favoriteOn = new MaterialIcon { Kind = MaterialIconKind.Star };
            favoriteOn.Bind(Visual.IsVisibleProperty, new Binding("IsFavorite"));
            favoriteOn.Bind(TemplatedControl.ForegroundProperty, favoriteOn.GetResourceObservable("App.Warning"));
            favoriteIcons.Children.Add(favoriteOn);
            var favoriteOff = new MaterialIcon { Kind = MaterialIconKind.StarOutline };
            // The "!" prefix negates IsFavorite, so exactly one of the two stars is visible for
            // any value of the flag.
            favoriteOff.Bind(Visual.IsVisibleProperty, new Binding("!IsFavorite"));
            favoriteIcons.Children.Add(favoriteOff);
            favorite.Content = favoriteIcons;
            actions.Children.Add(favorite);

            var taskBoard = CreateRowAction("Görev panosu", "OpenTaskBoardCommand");
            taskBoard.Content = new MaterialIcon { Kind = (MaterialIconKind)1610 };
            actions.Children.Add(taskBoard);

            // A second explicit open button calls the same command as the row-wide area, giving
            // the action a tooltip and a focusable target.
            var openProject = CreateRowAction("Projeyi aç", "OpenProjectCommand");
            openProject.Content = new MaterialIcon { Kind = (MaterialIconKind)1728 };
            actions.Children.Add(openProject);

            return row;
        }

        /// <summary>
        /// The returned block has the "project-muted" class and its Text bound to the given path on
        /// the row's DataContext; callers set trimming and visibility themselves.
        /// </summary>
        private static TextBlock CreateMutedText(string textPath)
        {
            var text = new TextBlock();
            text.Classes.Add("project-muted");
            text.Bind(TextBlock.TextProperty, new Binding(textPath));
            return text;
        }

        /// <summary>
        /// The label serves as both tooltip and automation name. The command comes from the view
        /// and the parameter is the row item, so callers only set Content before adding the button.
        /// </summary>
        private static Button CreateRowAction(string label, string commandName)
        {
            var button = new Button();
            button.Classes.Add("project-row-action");
            ToolTip.SetTip(button, label);
            AutomationProperties.SetName(button, label);
            button.Bind(Button.CommandProperty, ViewModelBinding(commandName));
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        /// <summary>
        /// FindAncestor walks up to the nearest EpisodesView and reads DataContext plus the given
        /// name. For example, "ActivateCommand" becomes the path "DataContext.ActivateCommand" on
        /// that view, not on the row item.
        /// </summary>
        private static Binding ViewModelBinding(string commandName)
        {
            return new Binding("DataContext." + commandName)
            {
                Mode = BindingMode.OneWay,
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(EpisodesView)
                }
            };
        }
    }
}
