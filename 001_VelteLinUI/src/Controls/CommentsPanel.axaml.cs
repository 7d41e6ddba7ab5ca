using Avalonia.Controls;
using Avalonia.Interactivity;
using VelteLin.UI.ViewModels.Comments;

namespace VelteLin.UI.Controls;

/// <summary>
/// Yorum paneli kodu. viewmodel veri+durum, burası yalnızca görsel.
/// </summary>
public partial class CommentsPanel : UserControl
{
    public CommentsPanel()
    {
        InitializeComponent();
    }

    private CommentThreadViewModel? Vm => DataContext as CommentThreadViewModel;

    private void OnEmojiToDraftClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { Tag: string emoji } || Vm is null) return;
        // Appends at the end of the draft, whatever the caret position.
        Vm.Draft += emoji;

        DraftBox.Focus();
        // Moves the caret past the new emoji so typing continues after it.
        DraftBox.CaretIndex = Vm.Draft.Length;
    }

    /// <summary>
    /// "Tepki ver" butonu: yorumun emoji seçicisini açar ya da kapatır.
    /// </summary>
    private void OnTogglePickerClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: CommentItemViewModel comment })
            comment.IsPickerOpen = !comment.IsPickerOpen;
    }

    private void OnPickEmojiClick(object? sender, RoutedEventArgs e)
    {
        // The picker button's DataContext is the emoji string, not the comment, so the comment has
        // to be found among the ancestors.
        if (sender is not Control { Tag: string emoji, DataContext: string } || Vm is null) return;

        var comment = FindComment((Control)sender);
        if (comment is null) return;

        Vm.ToggleReactionCommand.Execute(new ReactionRequest(comment, emoji));
    }

    // Emoji butonu bir DataTemplate içinde; sarmalayan CommentItemViewModel'i kapsayıcıya doğru arar.
    private static CommentItemViewModel? FindComment(Control start)
    {
        // Starts at the parent because the button's own DataContext is a string; the first
        // ancestor carrying a CommentItemViewModel is the card it belongs to.
        for (var p = start.Parent; p is not null; p = p.Parent)
            if (p is Control && p.DataContext is CommentItemViewModel cvm) return cvm;
        return null;
    }
}
