/*
 * Avatar user control with three styled properties for markup to bind: an optional image, its
 * stretch mode and an initial string. Each CLR property only reads or writes its styled property.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace VelteLin.UI.Controls;

public partial class ProjectAvatar : UserControl
{
  public static readonly StyledProperty<IImage?> SourceProperty =
    AvaloniaProperty.Register<ProjectAvatar, IImage?>(nameof(Source));

  /// <summary>
  /// Defaults to UniformToFill, so an image fills the whole box and is cropped when aspect ratios
  /// differ.
  /// </summary>
  public static readonly StyledProperty<Stretch> ImageStretchProperty =
    AvaloniaProperty.Register<ProjectAvatar, Stretch>(nameof(ImageStretch), Stretch.UniformToFill);

  /// <summary>
  /// Defaults to an empty string, not null.
  /// </summary>
  public static readonly StyledProperty<string> InitialProperty =
    AvaloniaProperty.Register<ProjectAvatar, string>(nameof(Initial), "");

  public IImage? Source
  {
    get => GetValue(SourceProperty);
    set => SetValue(SourceProperty, value);
  }

  public Stretch ImageStretch
  {
    get => GetValue(ImageStretchProperty);
    set => SetValue(ImageStretchProperty, value);
  }

  public string Initial
  {
    get => GetValue(InitialProperty);
    set => SetValue(InitialProperty, value);
  }

  public ProjectAvatar()
  {
    InitializeComponent();
  }
}
