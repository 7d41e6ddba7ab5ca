using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using VelteLin.UI.Services;

namespace VelteLin.UI.Controls;

/// <summary>
/// Button whose template must name a "BodyGrid" Grid and a "BadgeFrame" Border; without both parts
/// the layout switching does nothing.
/// </summary>
public sealed class DashboardActionRow : Button
{
    private Grid? _body;
    private Border? _badge;

    public DashboardActionRow()
    {
        // Width changes after templating are caught here, so the badge moves whenever the row is
        // resized.
        SizeChanged += (_, _) => UpdateWidth();
    }

    protected override void OnApplyTemplate(Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // Lookups return null if the template lacks these names; UpdateWidth then returns early.
        _body = e.NameScope.Find<Grid>("BodyGrid");
        _badge = e.NameScope.Find<Border>("BadgeFrame");
        // Run once now because SizeChanged may have fired before the template parts existed.
        UpdateWidth();
    }

    private void UpdateWidth()
    {
        if (_body is null || _badge is null)
        {
            return;
        }

        // Below 480 pixels the badge drops under the text: one star column, badge at column 0 row
        // 1. Wider rows use "*,Auto" with the badge at column 1 row 0.
        var compact = Bounds.Width < 480;
        _body.ColumnDefinitions = new ColumnDefinitions(compact ? "*" : "*,Auto");
        Grid.SetColumn(_badge, compact ? 0 : 1);
        Grid.SetRow(_badge, compact ? 1 : 0);
        // Spacing only matters when the badge sits on its own row; zero keeps wide rows tight.
        _body.RowSpacing = compact ? 5 : 0;
    }

    public static readonly StyledProperty<string> TitleProperty =
        Avalonia.AvaloniaProperty.Register<DashboardActionRow, string>(nameof(Title), "");

    public static readonly StyledProperty<string> SubtitleProperty =
        Avalonia.AvaloniaProperty.Register<DashboardActionRow, string>(nameof(Subtitle), "");

    public static readonly StyledProperty<string> ActionTextProperty =
        Avalonia.AvaloniaProperty.Register<DashboardActionRow, string>(nameof(ActionText), "");

    public static readonly StyledProperty<string> BadgeProperty =
        Avalonia.AvaloniaProperty.Register<DashboardActionRow, string>(nameof(Badge), "");

    public static readonly StyledProperty<DirectoryUserViewModel?> UserProperty =
        Avalonia.AvaloniaProperty.Register<DashboardActionRow, DirectoryUserViewModel?>(nameof(User));

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public string ActionText
    {
        get => GetValue(ActionTextProperty);
        set => SetValue(ActionTextProperty, value);
    }

    public string Badge
    {
        get => GetValue(BadgeProperty);
        set => SetValue(BadgeProperty, value);
    }

    public DirectoryUserViewModel? User
    {
        get => GetValue(UserProperty);
        set => SetValue(UserProperty, value);
    }
}
