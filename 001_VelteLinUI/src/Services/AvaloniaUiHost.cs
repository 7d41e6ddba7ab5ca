using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace VelteLin.UI.Services;

/// <summary>
/// Gives the platform services the current top level (window or view), which is bound after the
/// services are built and may change when a new view is created.
/// </summary>
public sealed class AvaloniaUiHost
{
    private Func<TopLevel?>? _topLevel;

    public void Bind(Func<TopLevel?> topLevel) => _topLevel = topLevel;

    public TopLevel? GetTopLevel() => _topLevel?.Invoke();

    public IStorageProvider? GetStorageProvider() => GetTopLevel()?.StorageProvider;
}
