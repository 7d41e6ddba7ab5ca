/*
 * Holds an immutable value and display label, both set once through the constructor.
 */
namespace VelteLin.UI.ViewModels.Pages;

public sealed class BoardFilterOptionViewModel
{
    public BoardFilterOptionViewModel(string value, string label)
    {
        Value = value;
        Label = label;
    }

    public string Value { get; }
    public string Label { get; }
}
