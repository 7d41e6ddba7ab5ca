using Avalonia.Controls;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class ChatView : UserControl
{
    public ChatView()
    {
        InitializeComponent();
        // Shared instance, so every ChatView shows and changes the same state.
        DataContext = ChatViewModel.Shared;
    }
}
