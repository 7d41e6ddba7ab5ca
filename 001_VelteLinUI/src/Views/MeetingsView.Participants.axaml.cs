/*
 * Builds the controls for meeting participant rows and simple list items in code rather than XAML.
 * Each participant row shows an avatar, a name and a caption taken from the row item, plus a menu
 * button. The button's visibility and its menu commands come from the view model through the
 * view's own DataContext. The selected menu entry passes the row item to the command as its
 * parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Notifications;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using LibVLCSharp.Shared;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Controls;
using VelteLin.UI.Models;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class MeetingsView : UserControl
{
    // -------- mini oynatıcı (yayınlandığında) --------------
    private IVideoSurface[] _playerSurfaces = [];
    private LibVLC?        _playerLibVlc;
    private MediaPlayer?   _playerMediaPlayer;
    private MediaPlayer?   _publishRef;
    private string?        _playerStreamKey;
    private bool           _playerRegistered;
    private bool           _playerRecovering;
    private bool           _autoJitsiJoined;

    // -------- katılımcı şablonları --------------
    private Avalonia.Controls.Control BuildParticipantRow()
    {
        // The three columns are a fixed 42-unit avatar column, a stretching column for name and
        // caption, and an auto-sized column for the menu button.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("42,*,Auto"),
            Margin = new Thickness(0, 0, 0, 18)
        };

        var avatar = new UserAvatar();
        // The avatar's DataContext becomes the row item's Person, so the avatar's own bindings
        // resolve against that object rather than against the row item.
        avatar.Bind(DataContextProperty, new Binding("Person"));
        avatar.Width = 40;
        avatar.Height = 40;
        grid.Children.Add(avatar);

        var info = new StackPanel
        {
            Margin = new Thickness(12, 0, 0, 0),
            Spacing = 5
        };
        Grid.SetColumn(info, 1);

        var name = new TextBlock { TextWrapping = TextWrapping.Wrap };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        info.Children.Add(name);

        var role = new TextBlock { TextWrapping = TextWrapping.Wrap };
        role.Bind(TextBlock.TextProperty, new Binding("Caption"));
        role.Classes.Add("meeting-muted");
        info.Children.Add(role);

        grid.Children.Add(info);

        var menuButton = new Button { Content = "⋮" };
        Grid.SetColumn(menuButton, 2);
        menuButton.Classes.Add("meeting-link");
        // The row's DataContext is the participant item, so CanManage has to be reached through
        // RootBinding. The menu button is hidden whenever the view model reports that the user
        // cannot manage participants.
        menuButton.Bind(IsVisibleProperty, RootBinding(nameof(MeetingsViewModel.CanManage)));

        var flyout = new MenuFlyout();
        flyout.Items.Add(CreateParticipantMenuItem("Yardımcı sahip yap", nameof(MeetingsViewModel.SetCohostCommand)));
        flyout.Items.Add(CreateParticipantMenuItem("Katılımcı yap", nameof(MeetingsViewModel.SetParticipantCommand)));
        flyout.Items.Add(CreateParticipantMenuItem("Sahipliği devret", nameof(MeetingsViewModel.TransferHostCommand)));
        flyout.Items.Add(CreateParticipantMenuItem("Toplantıdan çıkar", nameof(MeetingsViewModel.RemoveParticipantCommand)));
        menuButton.Flyout = flyout;

        grid.Children.Add(menuButton);
        return grid;
    }

    private MenuItem CreateParticipantMenuItem(string header, string commandName)
    {
        var item = new MenuItem { Header = header };
        // The command lives on the view model, so it is bound through RootBinding, as the row's
        // own DataContext does not hold it.
        item.Bind(MenuItem.CommandProperty, RootBinding(commandName));
        // An empty Binding passes the menu item's inherited DataContext, which is the row item, so
        // the command receives the participant it should act on.
        item.Bind(MenuItem.CommandParameterProperty, new Binding());
        return item;
    }

    /// <summary>
    /// Setting Source to the view makes the path start at MeetingsView itself. For example,
    /// "CanManage" becomes DataContext.CanManage on the view, whatever the bound element's own
    /// DataContext is.
    /// </summary>
    private Binding RootBinding(string viewModelPath) =>
        new Binding("DataContext." + viewModelPath) { Source = this };

    private static Avalonia.Controls.Control BuildTextItem()
    {
        var text = new TextBlock();
        // This template only shows each item's Title and offers no interaction.
        text.Bind(TextBlock.TextProperty, new Binding("Title"));
        return text;
    }

    private static Avalonia.Controls.Control BuildCheckItem()
    {
        var check = new CheckBox();
        check.Bind(ContentControl.ContentProperty, new Binding("Name"));
        // CheckBox.IsChecked binds two-way by default in Avalonia, so ticking the box writes back
        // to the item's IsSelected.
        check.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
        return check;
    }
}
