using Microsoft.AspNetCore.Builder;
using VelteLin.Core;
using VelteLin.Stub;

namespace VelteLin.Tests.Stub;

/// <summary>The backend stand-in, started in this process on a free loopback port.</summary>
public sealed class StubServerHost : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly List<AppServices> _clients = [];

    private StubServerHost(WebApplication app) => _app = app;

    public string Url => _app.Urls.First();

    public static async Task<StubServerHost> StartAsync(params string[] settings)
    {
        var app = StubServer.Create(["--urls", "http://127.0.0.1:0", .. settings]);
        await app.StartAsync();
        return new StubServerHost(app);
    }

    /// <summary>The client's own services, built and started as the program does, with their
    /// settings and tokens in the given HOME (a new temporary one when none is given).</summary>
    public async Task<AppServices> ClientAsync(string? home = null)
    {
        home ??= Directory.CreateTempSubdirectory("veltelin-client-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, ".config")).FullName);
        Environment.SetEnvironmentVariable("VELTELIN_BACKEND_URL", Url);
        try
        {
            var services = ServiceCollectionExtensions.CreateAppServices();
            _clients.Add(services);
            await services.InitializeAsync();
            return services;
        }
        finally
        {
            TempHome.Apply();
            Environment.SetEnvironmentVariable("VELTELIN_BACKEND_URL", null);
        }
    }

    /// <summary>A client signed in as a newly registered user.</summary>
    public async Task<AppServices> NewUserAsync(string name)
    {
        var client = await ClientAsync();
        await client.AuthService.RegisterAsync($"{Guid.NewGuid():N}@studio.test", "a-Passw0rd", name);
        return client;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var client in _clients)
            await client.UserEvents.DisposeAsync();
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await _app.StopAsync(stop.Token);
        await _app.DisposeAsync();
    }
}

/// <summary>One stand-in for the stub tests: its first account is set here, registration is on.</summary>
public sealed class StubFixture : IAsyncLifetime
{
    public const string AdminEmail = "admin@studio.test";
    public const string AdminPassword = "test-admin-Passw0rd";

    public StubServerHost Server { get; private set; } = null!;

    public async Task InitializeAsync() => Server = await StubServerHost.StartAsync(
        $"--Stub:AdminEmail={AdminEmail}", $"--Stub:AdminPassword={AdminPassword}", "--Stub:AdminName=Admin", "--Stub:RegistrationEnabled=true");

    public async Task DisposeAsync() => await Server.DisposeAsync();
}

/// <summary>The stub tests change HOME while a client is built, so they run alone.</summary>
[CollectionDefinition("stub", DisableParallelization = true)]
public sealed class StubCollection : ICollectionFixture<StubFixture>;
