using Avalonia;
using Avalonia.Headless;

namespace VelteLin.Tests.UI;

/// <summary>
/// One headless Avalonia UI thread for the process, running the program's own App; view models that
/// marshal onto Dispatcher.UIThread run their test bodies here.
/// </summary>
public static class HeadlessUi
{
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(HeadlessUi), AvaloniaTestIsolationLevel.PerAssembly));

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<VelteLin.UI.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static Task RunAsync(Func<Task> body) =>
        Session.Value.Dispatch(async () => { await body(); return true; }, CancellationToken.None);
}
