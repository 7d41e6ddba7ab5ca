/*
 * Loads the view's markup, then makes each comment-list item render through BuildCommentCard.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class AssetDetailView : UserControl
{
    public AssetDetailView()
    {
        InitializeComponent();
        // Runs after InitializeComponent, which creates CommentList; item data is ignored.
        CommentList.ItemTemplate = new FuncDataTemplate<VideoCommentItemViewModel>((_, _) => BuildCommentCard());
    }
}
