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
    }

    private static IDataTemplate CreateEmojiButtonTemplate() =>
        new FuncDataTemplate<object>((emoji, _) =>
        {
            var button = new Button();
            button.Classes.Add("chat-emoji");
            button.Bind(ContentControl.ContentProperty, new Binding());
            // The command lives on the page's view model, not the emoji item, so the path climbs
            // to the element named "Root" and reads its DataContext; renaming that element breaks
            // the command.
            button.Bind(Button.CommandProperty, new Binding($"DataContext.{nameof(ChatViewModel.InsertComposerEmojiCommand)}")
            {
                ElementName = "Root"
            });
            // An empty Binding passes the item itself, so the clicked emoji is the command
            // parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        });
}
