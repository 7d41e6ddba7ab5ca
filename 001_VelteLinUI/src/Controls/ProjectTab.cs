using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Material.Icons;
using Material.Icons.Avalonia;

namespace VelteLin.UI.Controls;

/// <summary>
/// Pill-shaped sub-tab at the top of a project page. A thin <see cref="Button"/> skin that stays
/// visually <c>active</c> while <see cref="SelectedValue"/> equals <see cref="Button.CommandParameter"/>.
/// </summary>
public class ProjectTab : Button
{
  public static readonly StyledProperty<string> LabelProperty =
    AvaloniaProperty.Register<ProjectTab, string>(nameof(Label), "");

  public static readonly StyledProperty<MaterialIconKind> IconProperty =
    AvaloniaProperty.Register<ProjectTab, MaterialIconKind>(nameof(Icon));

  /// <summary>When set, only the icon is shown (the label is hidden) — for compact headers.</summary>
  public static readonly StyledProperty<bool> IconOnlyProperty =
    AvaloniaProperty.Register<ProjectTab, bool>(nameof(IconOnly));

  public static readonly StyledProperty<string?> SelectedValueProperty =
    AvaloniaProperty.Register<ProjectTab, string?>(nameof(SelectedValue));

  /// <summary>
  /// Reuses the Button theme, so the tab needs no template of its own.
  /// </summary>
  protected override Type StyleKeyOverride => typeof(Button);

  public bool IconOnly
  {
    get => GetValue(IconOnlyProperty);
    set => SetValue(IconOnlyProperty, value);
  }

  /// <summary>
  /// Current value of the enclosing tab bar; <c>:active</c> follows equality with this tab's
  /// <see cref="Button.CommandParameter"/> — so "active" is derived from the shell state rather
  /// than stored on the tab.
  /// </summary>
  public string? SelectedValue
  {
    get => GetValue(SelectedValueProperty);
    set => SetValue(SelectedValueProperty, value);
  }

  public string Label
  {
    get => GetValue(LabelProperty);
    set => SetValue(LabelProperty, value);
  }

  public MaterialIconKind Icon
  {
    get => GetValue(IconProperty);
    set => SetValue(IconProperty, value);
  }

  public ProjectTab()
  {
    var icon = new MaterialIcon();
    // Bindings use this control as Source so they ignore whatever DataContext the tab inherits.
    icon.Bind(MaterialIcon.KindProperty, new Binding(nameof(Icon)) { Source = this });

    var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
    // The leading ! negates IconOnly, so the label is hidden only in icon-only mode.
    text.Bind(IsVisibleProperty, new Binding("!IconOnly") { Source = this });
    text.Bind(TextBlock.TextProperty, new Binding(nameof(Label)) { Source = this });

    Content = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Classes = { "project-tab-content" },
      Children = { icon, text }
    };

    // The label stays as tooltip and accessible name even when hidden, so icon-only tabs remain
    // identifiable.
    Bind(ToolTip.TipProperty, new Binding(nameof(Label)) { Source = this });
    Bind(AutomationProperties.NameProperty, new Binding(nameof(Label)) { Source = this });
  }

  protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
  {
    base.OnPropertyChanged(change);

    if (change.Property == IconOnlyProperty)
      Classes.Set("icon-only", IconOnly);

    // Both sides can change independently, so either one re-runs the comparison.
    if (change.Property == SelectedValueProperty || change.Property == CommandParameterProperty)
    {
      // A null SelectedValue leaves the active class as it was, so the last highlight stays until
      // a new value arrives. The comparison uses Equals, so a CommandParameter of another type
      // than string never matches.
      if (SelectedValue is not null)
        Classes.Set("active", Equals(CommandParameter, SelectedValue));
    }
  }
}
