using Avalonia;
using VelteLin.Core;
using VelteLin.UI.Services;

namespace VelteLin.UI;

public partial class App : Application
{
    /// <summary>
    /// Assigned once in OnFrameworkInitializationCompleted; reading it earlier yields null despite
    /// the non-null annotation.
    /// </summary>
    public static AppServices Services { get; private set; } = null!;
    public static AvaloniaUiHost UiHost { get; private set; } = null!;
}
