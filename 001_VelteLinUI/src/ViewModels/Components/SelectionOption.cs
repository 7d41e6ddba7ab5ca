namespace VelteLin.UI.ViewModels.Components;

/// <summary>Paylaşılan seçimli filtre bileşenleri için kimlik + gösterim değeri.</summary>
public sealed record SelectionOption(string Id, string Label);
