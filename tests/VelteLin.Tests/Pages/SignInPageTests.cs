/*
 * Exercises LoginViewModel, RegisterViewModel and SettingsViewModel against the shared test
 * server, each on a fresh AppServices client with no-op navigation callbacks. Every test checks
 * both the page's messages and the client's AuthService or AppSettings. A page that reports
 * success without changing the session or settings would therefore fail.
 */
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Pages;

/// <summary>Sign-in, registration and settings pages against the stand-in, built as
/// MainWindowViewModel and SettingsModule build them.</summary>
[Collection("stub")]
public sealed class SignInPageTests(StubFixture stub)
{
    [Fact]
    public Task Signing_in_shows_a_wrong_password_and_then_starts_the_session() => HeadlessUi.RunAsync(async () =>
    {
        var client = await stub.Server.ClientAsync();
        var login = new LoginViewModel(client, () => { }, () => { });
        // The login page checks server reachability when it is created, so the test waits for that
        // check to finish before filling in the form.
        await Until(() => !login.IsCheckingConnection);
        Assert.True(login.IsServerReachable);

        // The email is padded with spaces. Both sign-in attempts use this padded form, and the
        // saved login email at the end must equal the bare admin address.
        login.Email = $" {StubFixture.AdminEmail} ";
        login.Password = "not-the-password";
        await login.LoginCommand.ExecuteAsync(null);
        Assert.Equal(("Incorrect email or password.", false), (login.ErrorMessage, client.AuthService.IsAuthenticated));

        login.Password = StubFixture.AdminPassword;
        // Changing the password clears the previous error at once, before any new attempt is made.
        Assert.Equal(string.Empty, login.ErrorMessage);
        await login.LoginCommand.ExecuteAsync(null);
        Assert.True(client.AuthService.IsAuthenticated);
        Assert.Equal(("Admin", StubFixture.AdminEmail), (client.AuthService.CurrentUser!.DisplayName, client.AppSettings.SavedLoginEmail));
    });

    [Fact]
    public Task Registering_signs_the_new_account_in() => HeadlessUi.RunAsync(async () =>
    {
        var client = await stub.Server.ClientAsync();
        var register = new RegisterViewModel(client, () => { });
        register.Email = $"{Tag()}@studio.test";
        register.DisplayName = " Deniz ";
        register.Password = "a-Passw0rd";
        await register.RegisterCommand.ExecuteAsync(null);

        // After registering, RegistrationComplete stays false while the session is authenticated,
        // and the display name comes back without its surrounding spaces.
        Assert.Equal((string.Empty, false), (register.ErrorMessage, register.RegistrationComplete));
        Assert.True(client.AuthService.IsAuthenticated);
        Assert.Equal("Deniz", client.AuthService.CurrentUser!.DisplayName);
    });

    [Fact]
    public Task A_profile_change_is_saved_on_the_server_and_in_the_settings_file() => HeadlessUi.RunAsync(async () =>
    {
        // A dedicated home directory lets a second client started on it read the same settings
        // file and stored session.
        var home = Directory.CreateTempSubdirectory("veltelin-client-").FullName;
        var client = await stub.Server.ClientAsync(home);
        await client.AuthService.RegisterAsync($"{Tag()}@studio.test", "a-Passw0rd", "Eski Ad");
        var profileChanged = false;
        var settings = new SettingsViewModel(client, onProfileChanged: () => profileChanged = true, onLogout: () => { },
            initialSection: SettingsSection.Profile);
        Assert.True(settings.ShowProfile);

        settings.DisplayName = "Yeni Ad";
        settings.DefaultProjectView = "timeline";
        await settings.SaveProfileCommand.ExecuteAsync(null);

        Assert.Equal((string.Empty, "Profile updated.", true), (settings.ErrorMessage, settings.StatusMessage, profileChanged));
        var again = await stub.Server.ClientAsync(home);
        // The second client on the same home must see both the new display name and the saved
        // default project view.
        Assert.Equal(("Yeni Ad", "timeline"), (again.AuthService.CurrentUser?.DisplayName, again.AppSettings.DefaultProjectView));
    });

    [Fact]
    public Task An_empty_backend_url_with_auto_route_off_is_refused_and_not_saved() => HeadlessUi.RunAsync(async () =>
    {
        var client = await stub.Server.ClientAsync();
        var backend = client.AppSettings.BackendBaseUrl;
        // A whitespace-only URL with automatic routing off must be refused. The assertion compares
        // against the URL captured beforehand, which shows that nothing was saved.
        var settings = new SettingsViewModel(client) { AutoSelectRoute = false, BackendBaseUrl = " " };

        await settings.SaveCommand.ExecuteAsync(null);

        Assert.Equal(("Backend URL is required when auto LAN/WAN is off.", backend), (settings.ErrorMessage, client.AppSettings.BackendBaseUrl));
    });
}
