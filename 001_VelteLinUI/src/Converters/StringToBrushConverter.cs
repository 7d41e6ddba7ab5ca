using System.Globalization;
using Avalonia.Data.Converters;
using VelteLin.UI.Services;

namespace VelteLin.UI.Converters;

/// <summary>A name's avatar colour: the same palette and pick as the user directory's.</summary>
public sealed class StringToBrushConverter : IValueConverter
{
    public static readonly StringToBrushConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        UserDirectory.PickBrush(value as string ?? string.Empty);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
