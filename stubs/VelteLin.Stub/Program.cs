// Stand-in for the VelteLin backend (not the real server): builds the web app, binds it to
// loopback only, checks the bearer token of every /api call and maps the endpoint files.
using System.Net;
using Microsoft.AspNetCore.Http.Features;
using VelteLin.Core.Json;

namespace VelteLin.Stub;

public static class StubServer
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>Builds the app; settings come from args and the environment (Stub:AdminEmail...).</summary>
    public static WebApplication Create(string[] args)
    {
        var b = WebApplication.CreateBuilder(args);
        var urls = b.Configuration["urls"] is { Length: > 0 } u ? u : "http://127.0.0.1:5080";
        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
            if (!IPAddress.TryParse(new Uri(url).Host.Trim('[', ']'), out var ip) || !IPAddress.IsLoopback(ip))
                throw new InvalidOperationException($"The stand-in binds to a loopback address only, not {url}.");
        b.WebHost.UseUrls(urls);
        b.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        b.Logging.SetMinimumLevel(LogLevel.Warning);
        b.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
        b.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = ApiJsonOptions.Default.PropertyNamingPolicy;
            o.SerializerOptions.PropertyNameCaseInsensitive = ApiJsonOptions.Default.PropertyNameCaseInsensitive;
            o.SerializerOptions.DefaultIgnoreCondition = ApiJsonOptions.Default.DefaultIgnoreCondition;
        });
        var app = b.Build();
        var s = new Store(app.Configuration);
        app.UseWebSockets();
        app.Use(async (c, next) =>
        {
            var path = c.Request.Path.Value ?? "";
            if (!path.StartsWith("/api/")) { await next(); return; }
            await s.Gate.WaitAsync();
            try
            {
                var auth = c.Request.Headers.Authorization.ToString();
                var user = s.UserByToken(auth.StartsWith("Bearer ") ? auth[7..] : c.Request.Query["token"].ToString());
                if (user is null && !IsPublic(path)) { await R.Err(401, "Not authenticated").ExecuteAsync(c); return; }
                if (path.StartsWith("/api/admin/") && !s.IsAdmin(user!)) { await R.Err(403, "Admin access required").ExecuteAsync(c); return; }
                s.Me = user!;
                await next();
            }
            catch (Exception e) when (!c.Response.HasStarted)
            {
                s.Add(new VelteLin.Core.Models.AdminErrorLog
                {
                    Category = "server", Message = e.Message, Traceback = e.ToString(), HttpMethod = c.Request.Method,
                    HttpPath = path, StatusCode = 500, UserId = s.Me?.Id, UserDisplayName = s.Me?.DisplayName,
                });
                await R.Err(500, e.Message).ExecuteAsync(c);
            }
            finally { s.Gate.Release(); }
        });
        app.MapGet("/health", () => new { status = "ok" });
        var api = app.MapGroup("/api");
        AuthApi.Map(api, s);
        ChatApi.Map(api, s);
        FilesApi.Map(api, s);
        ProjectsApi.Map(api, s);
        ScenesApi.Map(api, s);
        MeetingsApi.Map(api, s);
        AdminApi.Map(api, s);
        app.Map("/ws/{kind}/{id?}", (HttpContext c, string kind, string? id) => ChatApi.Socket(c, s, kind, id));
        return app;
    }

    /// <summary>Calls that need no signed-in user: sign-in itself, site config, share-link and logo reads and the contact form.</summary>
    static bool IsPublic(string p) =>
        p is "/api/contact" or "/api/auth/login" or "/api/auth/register" or "/api/auth/refresh" or "/api/auth/registration-enabled" or "/api/auth/site-config"
        || p.StartsWith("/api/share/") && !p.StartsWith("/api/share/links") || p.StartsWith("/api/logos/");
}
