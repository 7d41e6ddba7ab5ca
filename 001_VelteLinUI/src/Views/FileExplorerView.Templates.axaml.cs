/*
 * Builds the file explorer's list templates in code rather than markup: a four-column file row,
 * horizontal wrap panels, removable tag badges and tag suggestion buttons. Each data template
 * accepts any item and binds properties by name, so the names must match the items at run time.
 * Badge and suggestion buttons get their commands from the enclosing view's DataContext through
 * ViewBinding, and the bound item itself becomes the command parameter. Theme brushes come from
 * resource lookups, so they follow resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VelteLin.UI.ViewModels.Pages;
using System.Threading;

namespace VelteLin.UI.Views
{
    public partial class FileExplorerView : UserControl
    {
        private readonly FileExplorerViewModel _fileExplorerViewModel;
        private DataGridColumn? _numberSortColumn;
        private DataGridColumn? _nameSortColumn;
        private DispatcherTimer? _columnMenuTimer;
        private Button? _currentMenuButton;
        private ContentControl? _zoomPreviewTarget;
        private double _zoomPreviewScale;
        private Point _zoomPreviewAnchor;
        private bool _isPanningZoomImage;
        private ScrollViewer? _panningZoomScrollViewer;
        private Point _panningZoomLastPosition;
        private CancellationTokenSource? _imageAnimationCts;

        private static IDataTemplate CreateFileRowTemplate()
        {
            // Both lambda arguments are ignored, so every call builds a fresh, identical control
            // tree. The bindings below have no explicit source, so they resolve against the
            // DataContext that the items control gives each row, which is the row's item.
            return new FuncDataTemplate<object>((_, _) =>
            {
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("64,*,140,120"),
                    MinHeight = 32
                };

                var numberText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // This is a path binding by name, so an item without a Number property gives a
                // binding error at run time rather than a compile error.
                numberText.Bind(TextBlock.TextProperty, new Binding("Number"));
                Grid.SetColumn(numberText, 0);
                grid.Children.Add(numberText);

                var nameText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                Grid.SetColumn(nameText, 1);
                grid.Children.Add(nameText);

                var sizeText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 12
                };
                sizeText.Bind(TextBlock.TextProperty, new Binding("SizeText"));
                // The muted brush is looked up by resource key from the control's own resource
                // tree once it is attached, rather than being set once as a fixed value, so it
                // updates when the resource changes.
                sizeText.Bind(TextBlock.ForegroundProperty, sizeText.GetResourceObservable("App.TextMuted"));
                Grid.SetColumn(sizeText, 2);
                grid.Children.Add(sizeText);

                var typeText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 11,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                typeText.Bind(TextBlock.TextProperty, new Binding("TypeText"));
                Grid.SetColumn(typeText, 3);
                grid.Children.Add(typeText);

                return grid;
            });
        }

        private static ITemplate<Panel?> CreateTagPanelTemplate()
        {
            // A new WrapPanel is created for each items control that uses this template, so items
            // flow left to right and wrap onto new lines when the width runs out.
            return new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });
        }

        private static IDataTemplate CreateTagBadgeTemplate()
        {
            return new FuncDataTemplate<object>((_, _) =>
            {
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 4, 8, 4),
                    Margin = new Thickness(0, 0, 6, 6)
                };
                // The badge background comes from a resource key in the same way as the muted text
                // brush, so it follows resource changes.
                badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("App.BadgeBackground"));

                var tagText = new TextBlock
                {
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                tagText.Bind(TextBlock.TextProperty, new Binding("Name"));

                var removeButton = new Button
                {
                    Content = "×",
                    Padding = new Thickness(4, 0, 4, 0)
                };
                // Command binds through the enclosing view because the badge's own DataContext is
                // the tag item, which has no RemoveFileTagCommand; the empty Binding below passes
                // that tag item as the parameter.
                removeButton.Bind(Button.CommandProperty, ViewBinding("DataContext.RemoveFileTagCommand"));
                removeButton.Bind(Button.CommandParameterProperty, new Binding());

                var content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
                content.Children.Add(tagText);
                content.Children.Add(removeButton);

                badge.Child = content;
                return badge;
            });
        }

        private static ITemplate<Panel?> CreateSuggestionPanelTemplate()
        {
            return new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });
        }

        private static IDataTemplate CreateSuggestionButtonTemplate()
        {
            return new FuncDataTemplate<object>((_, _) =>
            {
                var suggestionButton = new Button
                {
                    Margin = new Thickness(0, 0, 6, 6),
                    Padding = new Thickness(10, 4, 10, 4)
                };
                // The button shows the suggestion's Name as its content, so the suggestion item
                // must expose that property.
                suggestionButton.Bind(ContentControl.ContentProperty, new Binding("Name"));
                // As with tag badges, the command is resolved from the enclosing view's
                // DataContext, and the suggestion item itself becomes the AddFileTagCommand parameter.
                suggestionButton.Bind(Button.CommandProperty, ViewBinding("DataContext.AddFileTagCommand"));
                suggestionButton.Bind(Button.CommandParameterProperty, new Binding());
                // Like the tag badges, this button keeps its own margins so that wrapped
                // suggestions stay evenly spaced.
                return suggestionButton;
            });
        }

        /// <summary>
        /// A template's controls are built without a name scope, so they reach the view by its type.
        /// </summary>
        private static Binding ViewBinding(string path) => new(path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(FileExplorerView) }
        };
    }
}
