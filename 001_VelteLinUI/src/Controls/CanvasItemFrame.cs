using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace VelteLin.UI.Controls;

/// <summary>
/// One item on the scene board, sized to its item's canvas size. The body sits inside the border
/// named "ImageFrame", the area a marquee selection hits; that border shows the item's frame colour,
/// and an outer outline marks a selected item. Bindings resolve against the item (DataContext).
/// </summary>
public sealed class CanvasItemFrame : UserControl
{
    public static readonly StyledProperty<IImage?> ImageSourceProperty =
        AvaloniaProperty.Register<CanvasItemFrame, IImage?>(nameof(ImageSource));

    private readonly Border _imageFrame = new() { Name = "ImageFrame", BorderThickness = new Thickness(2) };

    public CanvasItemFrame()
    {
        var scope = new NameScope();
        scope.Register(_imageFrame.Name!, _imageFrame);
        NameScope.SetNameScope(this, scope);
        _imageFrame.Bind(Border.BorderBrushProperty, new Binding("FrameColor")
        {
            Converter = new FuncValueConverter<string?, IBrush?>(c => Color.TryParse(c, out var color) ? new SolidColorBrush(color) : null)
        });
        var outline = new Border { BorderThickness = new Thickness(2), Child = _imageFrame };
        outline.Bind(Border.BorderBrushProperty, new Binding("IsSelected")
        {
            Converter = new FuncValueConverter<bool, IBrush?>(selected => selected ? Brushes.DodgerBlue : null)
        });
        Content = outline;
        this.Bind(WidthProperty, new Binding("CanvasWidth"));
        this.Bind(HeightProperty, new Binding("CanvasHeight"));
    }

    public IImage? ImageSource
    {
        get => GetValue(ImageSourceProperty);
        set => SetValue(ImageSourceProperty, value);
    }

    /// <summary>The item's content, drawn inside the frame.</summary>
    public Control? Body
    {
        get => _imageFrame.Child;
        set => _imageFrame.Child = value;
    }
}
