using Avalonia.Controls;

namespace VelteLin.UI.Modules;

/// <summary>
/// A piece of persistent chrome a module contributes — the bottom dock, the right rail, an overlay.
/// A module ships a <b>ViewModel</b> and, where needed, a View factory.
/// </summary>
/// <param name="Slot">Where it renders.</param>
/// <param name="ViewModel">The ViewModel to bind.</param>
/// <param name="FeatureKey">If set, the chrome is shown only while this shell feature is active.</param>
/// <param name="View">An explicit View factory; when not supplied, the shell derives the View from the ViewModel.</param>
public sealed record ShellChrome(
    ChromeSlot Slot,
    object? ViewModel,
    string? FeatureKey = null,
    Func<Control>? View = null);
