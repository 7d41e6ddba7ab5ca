/*
 * Offers a fixed palette of eight hex colour strings and sets Color when a button whose Tag is a
 * string is clicked. Color binds two-way by default, so a bound source follows the pick.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using System.Collections.Generic;

namespace VelteLin.UI.Controls
{
    public partial class CanvasColorPicker : UserControl
    {
        public static readonly StyledProperty<string> ColorProperty =
            AvaloniaProperty.Register<CanvasColorPicker, string>(nameof(Color), "#FFE58F", defaultBindingMode: BindingMode.TwoWay);

        public CanvasColorPicker() => InitializeComponent();

        /// <summary>
        /// The first entry matches Color's default value.
        /// </summary>
        public IReadOnlyList<string> Colors { get; } =
        [
            "#FFE58F", "#F59BDD", "#86C5FF", "#8DE5DB", "#B6E6A5", "#C9B6F2", "#FFBA92", "#008B8B"
        ];

        public string Color
        {
            get => GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        private void OnColorClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (sender is Button { Tag: string color })
                SetCurrentValue(ColorProperty, color);
        }
    }
}
