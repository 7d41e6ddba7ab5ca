using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls.Templates;
using Avalonia.Threading;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

/// <summary>チャット画面。 入力欄の Enter で <see cref="VelteLin.UI.ViewModels.Pages.ChatViewModel"/> の送信コマンドを実行する。</summary>
public partial class ChatView:UserControl
{
	/// <summary>メッセージ一覧の項目テンプレート。</summary>
	private IDataTemplate CreateMessageItemTemplate() => new FuncDataTemplate<MessageItemViewModel>((_, _) => BuildMessageItem());

	private ChatViewModel? _viewModel;

	/// <summary>Follows the view model's scroll requests (a room loaded, a message sent or received).</summary>
	protected override void OnDataContextChanged(EventArgs e)
	{
		base.OnDataContextChanged(e);
		if (_viewModel is not null) _viewModel.ScrollToEndRequested -= ScrollToEnd;
		_viewModel = DataContext as ChatViewModel;
		if (_viewModel is not null) _viewModel.ScrollToEndRequested += ScrollToEnd;
	}

	/// <summary>Posted so the new rows exist before the scroll.</summary>
	private void ScrollToEnd() => Dispatcher.UIThread.Post(MessageScroller.ScrollToEnd, DispatcherPriority.Background);

	/// <summary>
	/// Only Enter with a ChatViewModel context sends; marking it handled stops the TextBox from
	/// also inserting a newline. Other keys and contexts pass through untouched.
	/// </summary>
	private void E(object? sender,KeyEventArgs e){ if(e.Key==Key.Enter&&DataContext is VelteLin.UI.ViewModels.Pages.ChatViewModel p){ p.SendMessageCommand.Execute(null); e.Handled=true; } }
}
