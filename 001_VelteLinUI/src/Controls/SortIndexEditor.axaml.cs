/*
 * A UserControl whose child controls come from its markup, loaded by InitializeComponent. It
 * exposes a label, an upper limit, a nullable decimal value, and a save command with its
 * parameter. Value binds two-way by default, so edits flow back to the bound source without Mode
 * being set on the binding.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace VelteLin.UI.Controls;

public partial class SortIndexEditor : UserControl
{
    /// <summary>
    /// Label falls back to "Index" when no text is bound.
    /// </summary>
    public static readonly StyledProperty<string> LabelProperty = AvaloniaProperty.Register<SortIndexEditor, string>(nameof(Label), "Index");
    /// <summary>
    /// The int.MaxValue default converts to decimal, so the upper limit is 2147483647 unless set.
    /// </summary>
    public static readonly StyledProperty<decimal> MaximumProperty = AvaloniaProperty.Register<SortIndexEditor, decimal>(nameof(Maximum), int.MaxValue);
    /// <summary>
    /// Value is nullable so it can hold no number; it starts at 0.
    /// </summary>
    public static readonly StyledProperty<decimal?> ValueProperty = AvaloniaProperty.Register<SortIndexEditor, decimal?>(nameof(Value), 0m, defaultBindingMode: BindingMode.TwoWay);
    /// <summary>
    /// The command and its parameter are only stored here; this class never invokes them.
    /// </summary>
    public static readonly StyledProperty<ICommand?> SaveCommandProperty = AvaloniaProperty.Register<SortIndexEditor, ICommand?>(nameof(SaveCommand));
    public static readonly StyledProperty<object?> CommandParameterProperty = AvaloniaProperty.Register<SortIndexEditor, object?>(nameof(CommandParameter));

    public decimal? Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public decimal Maximum { get => GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public ICommand? SaveCommand { get => GetValue(SaveCommandProperty); set => SetValue(SaveCommandProperty, value); }
    public object? CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

    public SortIndexEditor()
    {
        // This has to run in the constructor, before anything uses the named parts from the
        // markup.
        InitializeComponent();
    }
}
