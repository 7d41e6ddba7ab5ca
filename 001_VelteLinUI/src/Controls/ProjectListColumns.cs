using Avalonia.Controls;
using Avalonia.Layout;

namespace VelteLin.UI.Controls;

/// <summary>
/// Responsive layout for a project list row: at narrow widths the last column drops to a second
/// row instead of staying in its own column.
/// </summary>
public sealed class ProjectListColumns : Grid
{
  // null = no layout pass has completed yet, so the first pass always runs.
  private bool? _phone;

  public ProjectListColumns()
  {
    ColumnDefinitions = new ColumnDefinitions("3*,*,Auto");
    SizeChanged += OnSizeChanged;
  }

  private void OnSizeChanged(object? sender, Avalonia.Controls.SizeChangedEventArgs e)
  {
    // Below 520 the row counts as narrow; it only rebuilds when it crosses that width, not on
    // every resize.
    var phone = Bounds.Width < 520;
    if (_phone == phone)
      return;
    _phone = phone;

    ColumnDefinitions = new ColumnDefinitions(phone ? "*,Auto" : "3*,*,Auto");
    RowDefinitions = new RowDefinitions(phone ? "Auto,Auto" : "Auto");
    RowSpacing = phone ? 12 : 0;

    var children = Children;
    // The last child is the column that moves; the row needs at least one child, since an empty
    // Children throws here.
    var scheduled = children[children.Count - 1];
    SetColumn(scheduled, phone ? 0 : 2);
    SetRow(scheduled, phone ? 1 : 0);
    SetColumnSpan(scheduled, phone ? 2 : 1);
    scheduled.HorizontalAlignment = phone ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;

    // The first child spans every column, and both rows when narrow, so it sits behind the rest as
    // a background.
    SetColumnSpan(children[0], phone ? 2 : 3);
    SetRowSpan(children[0], phone ? 2 : 1);
  }
}
