/*
 * Tests AuthService and the token store directly. A wrong password throws with 401 and leaves the
 * client signed out, and registration signs the new account in. A client started on the same home
 * restores the stored session. An expired access token is refreshed both for an API call and at
 * the next start. Clients sharing a home directory share stored tokens, which is how the restore
 * tests reach the earlier session.
 */
using System.Net;

namespace VelteLin.Tests.Stub;

/// <summary>Sign-in, registration and the stored session, through the client's own services.</summary>
[Collection("stub")]
public sealed class SessionTests(StubFixture stub)
{
    [Fact]
    public async Task Sign_in_works_with_the_right_password_and_is_refused_with_a_wrong_one()
    {
        var client = await stub.Server.ClientAsync();
        // A refused sign-in surfaces as an HttpRequestException whose StatusCode is 401
        // Unauthorized.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => client.AuthService.LoginAsync(StubFixture.AdminEmail, "not-the-password"));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.False(client.AuthService.IsAuthenticated);

        await client.AuthService.LoginAsync(StubFixture.AdminEmail, StubFixture.AdminPassword);
        Assert.True(client.AuthService.IsAuthenticated);
        Assert.Equal(StubFixture.AdminEmail, client.AuthService.CurrentUser!.Email);
        // The signed-in admin user carries the admin:access permission.
        Assert.Contains("admin:access", client.AuthService.CurrentUser.Permissions);
    }

    [Fact]
    public async Task A_new_account_registers_and_is_signed_in()
    {
        var client = await stub.Server.ClientAsync();
        var account = await client.AuthService.RegisterAsync("new.artist@studio.test", "artist-Passw0rd", "New Artist");

        // The returned account is active, and its id is the one the auth service now reports as
        // current.
        Assert.True(account.IsActive);
        Assert.Equal(("New Artist", account.Id), (client.AuthService.CurrentUser!.DisplayName, client.AuthService.CurrentUser.Id));
    }

    [Fact]
    public async Task The_next_start_restores_the_session_from_the_stored_tokens()
    {
        var home = Directory.CreateTempSubdirectory("veltelin-client-").FullName;
        var first = await stub.Server.ClientAsync(home);
        await first.AuthService.LoginAsync(StubFixture.AdminEmail, StubFixture.AdminPassword);

        // A second client on the same home must come up already authenticated as the same user,
        // without any sign-in call.
        var next = await stub.Server.ClientAsync(home);
        Assert.True(next.AuthService.IsAuthenticated);
        Assert.Equal(first.AuthService.CurrentUser!.Id, next.AuthService.CurrentUser?.Id);
    }

    [Fact]
    public async Task An_expired_access_token_is_refreshed_and_the_call_goes_through()
    {
        // Starts a separate server whose access tokens last one second, so the 1.5-second waits
        // below are enough for the token to expire.
        await using var server = await StubServerHost.StartAsync("--Stub:AdminEmail=lead@studio.test", "--Stub:AdminPassword=lead-Passw0rd", "--Stub:AccessTokenSeconds=1");
        var home = Directory.CreateTempSubdirectory("veltelin-client-").FullName;
        var client = await server.ClientAsync(home);
        await client.AuthService.LoginAsync("lead@studio.test", "lead-Passw0rd");
        var expired = client.TokenStore.AccessToken;
        await Task.Delay(1500);

        // The call must succeed with the expired token: the user shows up in presence, and the
        // stored access token has changed.
        var presence = await client.ApiClient.FetchPresenceAsync();
        Assert.Contains(client.AuthService.CurrentUser!.Id, presence.Keys);
        Assert.NotEqual(expired, client.TokenStore.AccessToken);

        // The next start finds an expired token too: auth/me is refreshed, not the session lost.
        await Task.Delay(1500);
        var next = await server.ClientAsync(home);
        Assert.Equal(client.AuthService.CurrentUser.Id, next.AuthService.CurrentUser?.Id);
    }
}
