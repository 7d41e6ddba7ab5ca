/*
 * Shared helpers for page tests: a polling wait, a client signed in as the admin, and short random
 * tags.
 */
using VelteLin.Core;
using VelteLin.Tests.Stub;

namespace VelteLin.Tests.Pages;

internal static class PageTestKit
{
    /// <summary>Waits up to five seconds for a view model's background work to show.</summary>
    public static async Task Until(Func<bool> condition)
    {
        // 250 tries × 20 ms is about five seconds. The final assert checks once more, so a timeout
        // fails the test.
        for (var i = 0; i < 250 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    public static async Task<AppServices> AdminAsync(this StubServerHost server)
    {
        var admin = await server.ClientAsync();
        await admin.AuthService.LoginAsync(StubFixture.AdminEmail, StubFixture.AdminPassword);
        return admin;
    }

    /// <summary>
    /// The first six hex characters of a new GUID.
    /// </summary>
    public static string Tag() => Guid.NewGuid().ToString("N")[..6];
}
