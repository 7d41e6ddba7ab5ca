/*
 * Builds the episodes page's controls and templates in code rather than markup. Season groups
 * become expanders whose header binds a SeasonGroupViewModel's title and count, and whose body
 * lists episodes with the view's "ProjectRow" resource. That resource is looked up whenever an
 * expander is created, so it must already be in place when season groups are rendered. Each
 * episode row binds an EpisodeCardViewModel and routes its buttons to page-level commands via
 * CreatePageCommandBinding, passing the row's episode as the parameter. The page styles supply the
 * row and card looks that these templates select through classes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;
using VelteLin.UI.Controls;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class EpisodesView : UserControl
{
    private static WrapPanel CreateSeasonsPanel()
    {
        // Seasons fill a row, then continue on the next when width runs out.
        return new WrapPanel
        {
            Orientation = Orientation.Horizontal
        };
    }

    /// <summary>
    /// A compact one-line form of the season header: the same title and count bindings, 8 apart,
    /// with the count dimmed by plain opacity instead of the "project-muted" class.
    /// </summary>
    private static StackPanel CreateSeasonSummary()
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8d,
            Children =
            {
                new TextBlock
                {
                    // The path resolves against whatever data context the panel receives, so it
                    // shows a title only when that context is a SeasonGroupViewModel.
                    [!TextBlock.TextProperty] = new Binding(nameof(SeasonGroupViewModel.Title))
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(nameof(SeasonGroupViewModel.CountLabel)),
                    Opacity = 0.7
                }
            }
        };
    }

    /// <summary>
    /// Instance method because the row template comes from this view's resources. If "ProjectRow"
    /// is missing, the cast gives null and rows use the default item display.
    /// </summary>
    private Expander CreateSeasonExpander()
    {
        // Sections start open and stretch to the available width.
        return new Expander
        {
            Classes =
            {
                "project-season"
            },
            IsExpanded = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12d,
                Children =
                {
                    new TextBlock
                    {
                        // Bindings resolve against the data context, which must be a SeasonGroupViewModel
                        // for the header and rows to fill; nameof keeps them in step with renames.
                        [!TextBlock.TextProperty] = new Binding(nameof(SeasonGroupViewModel.Title)),
                        FontWeight = FontWeight.SemiBold
                    },
                    new TextBlock
                    {
                        Classes =
                        {
                            "project-muted"
                        },
                        [!TextBlock.TextProperty] = new Binding(nameof(SeasonGroupViewModel.CountLabel))
                    }
                }
            },
            Content = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(SeasonGroupViewModel.Episodes)),
                ItemTemplate = this.FindResource("ProjectRow") as IDataTemplate
            }
        };
    }

    /// <summary>The page's own look: titles, panels and cards, selected rows and the metric buttons.</summary>
    private static Styles CreatePageStyles() => new()
    {
        new Style(x => x.OfType<TextBlock>().Class("project-title"))
        {
            Setters = { new Setter(TextBlock.FontSizeProperty, 26d), new Setter(TextBlock.FontWeightProperty, FontWeight.Bold) }
        },
        new Style(x => x.OfType<TextBlock>().Class("project-muted")) { Setters = { new Setter(Visual.OpacityProperty, 0.65) } },
        new Style(x => Selectors.Or(x.OfType<Border>().Class("project-panel"), x.OfType<Border>().Class("app-card")))
        {
            // Panels and app cards share these setters through Selectors.Or.
            // DynamicResourceExtension keeps the brushes following the current resources instead
            // of being read once.
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("App.CardBackground")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("App.Border")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
            }
        },
        new Style(x => x.OfType<Border>().Class("project-list-row").Class("selected"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("App.AccentSoft")) }
        },
        // The metric buttons' template is the dashboards' one.
        new StyleInclude((Uri?)null) { Source = new Uri("avares://VelteLin.UI/Styles/Dashboard.axaml") },
    };

    /// <summary>
    /// One episode row: its name and season line select it for the details card; then its status,
    /// and actions that activate a pending episode or open its task board or scene board.
    /// </summary>
    private static FuncDataTemplate<EpisodeCardViewModel> CreateProjectRowTemplate() => new((_, _) =>
    {
        // Children are placed with Grid.SetColumn. The open button stays in the default column 0,
        // the status goes to column 1 and the actions to column 2.
        var columns = new ProjectListColumns { ColumnSpacing = 16 };
        // A transparent, stretched button makes the whole name cell clickable while it reads as
        // plain row text.
        var open = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
            Content = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock { FontWeight = FontWeight.SemiBold, [!TextBlock.TextProperty] = new Binding(nameof(EpisodeCardViewModel.Name)) },
                    new TextBlock { Classes = { "project-muted" }, [!TextBlock.TextProperty] = new Binding(nameof(EpisodeCardViewModel.ProjectListSubtitle)) },
                }
            }
        };
        // The empty Binding below passes the row's own EpisodeCardViewModel, so one page command
        // handles selection for every row.
        open.Bind(Button.CommandProperty, CreatePageCommandBinding("SelectEpisodeCommand"));
        open.Bind(Button.CommandParameterProperty, new Binding());
        columns.Children.Add(open);

        // Status text is centred vertically so it lines up with the two-line name cell beside it.
        var status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new Binding(nameof(EpisodeCardViewModel.ProjectListStatus)) };
        Grid.SetColumn(status, 1);
        columns.Children.Add(status);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // The only text-labelled action. It appears only while ShowActivate is true, so other rows
        // show icon buttons alone.
        var activate = CreateRowAction("Etkinleştir", "ActivateProjectCommand");
        activate.Bind(IsVisibleProperty, new Binding(nameof(EpisodeCardViewModel.ShowActivate)));
        actions.Children.Add(activate);
        // The favourite star of the first row builder (EpisodesView.3): both stars in one Panel, one shown.
        var favoriteOn = new MaterialIcon { Kind = MaterialIconKind.Star, [!IsVisibleProperty] = new Binding(nameof(EpisodeCardViewModel.IsFavorite)) };
        // The filled star's colour follows the "App.Warning" resource, while the outline star
        // keeps the button's default foreground.
        favoriteOn.Bind(TemplatedControl.ForegroundProperty, favoriteOn.GetResourceObservable("App.Warning"));
        var favoriteOff = new MaterialIcon { Kind = MaterialIconKind.StarOutline, [!IsVisibleProperty] = new Binding("!" + nameof(EpisodeCardViewModel.IsFavorite)) };
        // Both stars sit inside one button, so a click on either runs ToggleFavoriteCommand with
        // the same episode.
        actions.Children.Add(CreateRowAction(new Panel { Children = { favoriteOn, favoriteOff } }, "ToggleFavoriteCommand", "Favori durumunu değiştir"));
        // Icon-only actions rely on their tooltip for a readable name.
        actions.Children.Add(CreateRowAction(new MaterialIcon { Kind = MaterialIconKind.ViewColumnOutline }, "OpenEpisodeBoardCommand", "Görev panosu"));
        actions.Children.Add(CreateRowAction(new MaterialIcon { Kind = MaterialIconKind.Draw }, "OpenEpisodeScenesCommand", "Canva"));
        Grid.SetColumn(actions, 2);
        columns.Children.Add(actions);

        // The "project-list-row" class ties this border to the page style. With padding 12 across
        // and 6 down, the row has 12 units of space at each side.
        var row = new Border { Classes = { "project-list-row" }, Padding = new Thickness(12, 6), Child = columns };
        // The "selected" class is added while IsSelected is true. Together with
        // "project-list-row", it matches the style that paints the "App.AccentSoft" background.
        row.BindClass("selected", new Binding(nameof(EpisodeCardViewModel.IsSelected)), null);
        return row;
    });

    /// <summary>A row button that runs the page's command on the row's episode.</summary>
    private static Button CreateRowAction(object content, string commandName, string? tip = null)
    {
        // Content is an object, so the same helper takes a text label or a panel of icons.
        var button = new Button { Content = content };
        // A null tip leaves the button without a tooltip.
        ToolTip.SetTip(button, tip);
        // Each button resolves its command by name on the page, not on the episode.
        button.Bind(Button.CommandProperty, CreatePageCommandBinding(commandName));
        // The empty Binding hands the row's data context to the command, as the open button does.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>
    /// Each season group gets a fresh expander, so "ProjectRow" is looked up again every time a
    /// group's view is built. The method is an instance method because that lookup goes through
    /// this view's resources.
    /// </summary>
    private FuncDataTemplate<SeasonGroupViewModel> CreateSeasonGroupTemplate() => new((_, _) => CreateSeasonExpander());

    /// <summary>
    /// Filter tabs line up in one horizontal row, 4 apart. Unlike the seasons panel, they never
    /// wrap to a second line.
    /// </summary>
    private static Panel CreateFilterTabsPanel() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

    /// <summary>
    /// Each filter option shows its label followed by its count at 0.6 opacity, 6 apart.
    /// </summary>
    private static FuncDataTemplate<EpisodeFilterOption> CreateFilterOptionTemplate() => new((_, _) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children =
        {
            new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(EpisodeFilterOption.Label)) },
            new TextBlock { Opacity = 0.6, [!TextBlock.TextProperty] = new Binding(nameof(EpisodeFilterOption.Count)) },
        }
    });
}
