using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using VelteLin.Core.Models;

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
                    [!TextBlock.TextProperty] = new Binding(nameof(PieceSeason.Header))
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(nameof(PieceSeason.StatusText)),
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
                        // Bindings resolve against the data context, which must be a PieceSeason
                        // for the header and rows to fill; nameof keeps them in step with renames.
                        [!TextBlock.TextProperty] = new Binding(nameof(PieceSeason.Header)),
                        FontWeight = FontWeight.SemiBold
                    },
                    new TextBlock
                    {
                        Classes =
                        {
                            "project-muted"
                        },
                        [!TextBlock.TextProperty] = new Binding(nameof(PieceSeason.Subtitle))
                    }
                }
            },
            Content = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(PieceSeason.Pieces)),
                ItemTemplate = this.FindResource("ProjectRow") as IDataTemplate
            }
        };
    }
}
