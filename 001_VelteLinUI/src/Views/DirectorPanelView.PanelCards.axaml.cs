/*
 * Builds the card parts of the director panel in code: a wrap panel template whose item width
 * follows the bound PanelWidth, and a card bound to a section's title, icon, action text and
 * toggle command, with an empty-state hint above its rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using VelteLin.UI.Controls;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class DirectorPanelView : UserControl
{
    /// <summary>
    /// Setting ItemWidth gives every wrapped card the same width.
    /// </summary>
    private static ITemplate<Panel?> CreateCardsPanelTemplate() =>
        new FuncTemplate<Panel?>(() => new WrapPanel
        {
            [!WrapPanel.ItemWidthProperty] = new Binding("PanelWidth"),
        });

    private static Control BuildPanelCard()
    {
        var card = new PanelCard
        {
            [!SectionHeading.TitleProperty] = new Binding("Title"),
            [!SectionHeading.IconProperty] = new Binding("Icon"),
            [!SectionHeading.ActionTextProperty] = new Binding("ActionText"),
            [!SectionHeading.CommandProperty] = new Binding("ToggleCommand"),
        };

        var hint = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("EmptyText"),
            [!Visual.IsVisibleProperty] = new Binding("IsEmpty"),
        };
        hint.Classes.Add("panel-muted");

        var rows = new ItemsControl
        {
            // The rows take the director row template of the markup.
            [!ItemsControl.ItemsSourceProperty] = new Binding("VisibleItems"),
        };

        // The hint goes first so it sits above the rows; when IsEmpty is false it is hidden and
        // takes no space.
        var content = new StackPanel();
        content.Children.Add(hint);
        content.Children.Add(rows);
        card.Content = content;

        return card;
    }
}
