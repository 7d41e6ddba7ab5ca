/*
 * Starts the app the way the desktop does. Environment variables point home and config at a
 * temporary directory and the backend URL at the test server. AppServices is built from them, and
 * a real MainWindow is shown with MainWindowViewModel as its data context. After initialization
 * the login page must be current. A wrong password keeps it there, and the right one swaps in the
 * shell, which is then checked in the visual tree.
 */
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelteLin.Core;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Views;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Shell;

/// <summary>The program's start: App and MainWindow as the desktop builds them, against the stand-in.</summary>
[Collection("stub")]
public sealed class StartTests(StubFixture stub)
{
    [Fact]
    public Task The_window_starts_at_sign_in_and_signing_in_shows_the_shell() => HeadlessUi.RunAsync(async () =>
    {
        var home = Directory.CreateTempSubdirectory("veltelin-start-").FullName;
        // The environment is set before CreateAppServices, so the services are created with this
        // fresh home and the test server's URL.
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("VELTELIN_BACKEND_URL", stub.Server.Url);
        var services = ServiceCollectionExtensions.CreateAppServices();
        var main = new MainWindowViewModel(services);
        var window = new MainWindow { DataContext = main };
        try
        {
            window.Show();
            await main.InitializeAsync();
        }
        finally
        {
            // Runs even if startup throws: it restores the temporary home through TempHome.Apply
            // and clears the backend URL so later tests do not inherit these variables.
            TempHome.Apply();
            Environment.SetEnvironmentVariable("VELTELIN_BACKEND_URL", null);
        }

        var login = Assert.IsType<LoginViewModel>(main.CurrentViewModel);
        login.Email = StubFixture.AdminEmail;
        login.Password = "wrong-password";
        await login.LoginCommand.ExecuteAsync(null);
        Assert.NotEmpty(login.ErrorMessage);
        Assert.Same(login, main.CurrentViewModel);

        login.Password = StubFixture.AdminPassword;
        await login.LoginCommand.ExecuteAsync(null);
        await Until(() => main.CurrentViewModel is MainShellViewModel);
        // Running pending UI jobs lets the window build the shell's view before the visual tree is
        // searched for exactly one MainShellView.
        Dispatcher.UIThread.RunJobs();
        Assert.Single(window.GetVisualDescendants().OfType<MainShellView>());
        window.Close();
        // The user events connection is disposed explicitly once the window is closed.
        await services.UserEvents.DisposeAsync();
    });
}
