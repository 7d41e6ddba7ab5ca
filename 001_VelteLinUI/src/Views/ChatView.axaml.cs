using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Templates;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

/// <summary>チャット画面。 入力欄の Enter で <see cref="VelteLin.UI.ViewModels.Pages.ChatPageViewModel"/> の送信コマンドを実行する。</summary>
public partial class ChatView:UserControl
{
	/// <summary>メッセージ一覧の項目テンプレート。</summary>
	private static DataTemplate CreateMessageItemTemplate() => new DataTemplate { DataType = typeof(MessageItemViewModel) };

	/// <summary>
	/// Only Enter with a ChatPageViewModel context sends; marking it handled stops the TextBox from
	/// also inserting a newline. Other keys and contexts pass through untouched.
	/// </summary>
	private void E(object sender,KeyEventArgs e){ if(e.Key==Key.Enter&&DataContext is VelteLin.UI.ViewModels.Pages.ChatPageViewModel p){ p.SendFromUiKeyCommand.Execute(null); e.Handled=true; } }
}
