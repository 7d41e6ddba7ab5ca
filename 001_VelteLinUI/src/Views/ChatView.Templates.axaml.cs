using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Controls;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class ChatView : UserControl
{
    public ChatView()
    {
        InitializeComponent();
        MessageList.ItemTemplate = CreateMessageItemTemplate();
        ThreadList.ItemTemplate = CreateMessageItemTemplate();
        ComposerEmojiList.ItemTemplate = CreateEmojiButtonTemplate();
    }

    private static IDataTemplate CreateEmojiButtonTemplate() =>
        new FuncDataTemplate<object>((emoji, _) =>
        {
            var button = new Button();
            button.Classes.Add("chat-emoji");
            button.Bind(ContentControl.ContentProperty, new Binding());
            // The command lives on the page's view model, not the emoji item, so the path climbs
            // to the enclosing ChatView and reads its DataContext (a code-built template has no
            // name scope to find an element by name in).
            button.Bind(Button.CommandProperty, new Binding($"DataContext.{nameof(ChatViewModel.InsertComposerEmojiCommand)}")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ChatView) }
            });
            // An empty Binding passes the item itself, so the clicked emoji is the command
            // parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        });
}
