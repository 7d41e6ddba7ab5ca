/*
 * Builds the application's theme brushes from a fixed colour table, loads the XAML markup, and at
 * startup wires up singleton services and view models in a dependency injection container. A
 * string-keyed factory turns navigation tags into views bound to those shared view models. On the
 * desktop lifetime, the main window receives that factory, opens on the login view, and waits for
 * its view model to initialise before startup finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using VelteLin.UI.ViewModels;
using VelteLin.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using VelteLin.Core.Interface;
using VelteLin.Core.Data.Repository;
using System.Net.Http;
using VelteLin.Core.Services;
using Avalonia.Data.Core;

namespace VelteLin.UI;

public partial class App : Application
{
    // Brush resources of the application theme, in declaration order.
    private static readonly string[] ResourceBrushColors =
    {
        "#16223A", "#16223A", "#1C2C48", "#121E33", "#243554", "#334866", "#243554", "#F8FAFC",
        "#94A3B8", "#64748B", "#243554", "#E2E8F0", "#3B49DF", "#5B67E8", "#1E2A6B", "#FFFFFF",
        "#F04438", "#22C55E", "#FBBF24", "#34D399", "#A78BFA", "#FBBF24", "#64748B", "#5B67E8",
        "#B30A1220", "#CC0A1220", "#16223A", "#1C2C48", "#F8FAFC", "#16223A", "#422006", "#A16207",
        "#FDE68A", "#450A0A", "#991B1B", "#FECACA", "#1E293B", "#334155", "#94A3B8", "#052E16",
        "#166534", "#86EFAC", "#14532D", "#450A0A", "#991B1B", "#FECACA", "#0A1220", "#111D31",
        "#1C2C48", "#243554", "#1C2C48", "#243554", "#1C2C48", "#243554", "#1C2C48", "#243554",
        "#3A2A12", "#2A1F4A", "#1A2A4A", "#123528", "#2A1F4A", "#1A2A4A", "#123528", "#FBBF24",
        "#C4B5FD", "#93C5FD", "#6EE7B7", "#C4B5FD", "#93C5FD", "#6EE7B7", "#243554", "#334866",
        "#C7D2FE", "#243554", "#93C5FD", "#243554", "#C4B5FD", "#243554", "#243554", "#450A0A",
        "#991B1B", "#0C0E13", "#06070A", "#17191F", "#17191F", "#202430", "#23262F", "#FAFAFA",
        "#9AA0AC", "#FAFAFA", "#5B67E8"
    };

    /// <summary>
    /// Returns one new brush per table entry, in table order, so a brush's index matches its
    /// colour's position; every call creates fresh brush instances.
    /// </summary>
    internal static IReadOnlyList<SolidColorBrush> CreateResourceBrushes()
    {
        // Color.Parse reads six-digit entries as opaque RGB and eight-digit entries with a leading
        // alpha byte.
        return ResourceBrushColors
            .Select(color => new SolidColorBrush(Color.Parse(color)))
            .ToList();
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Every registration is a singleton, so each interface resolves to one shared instance for the
    /// life of the provider.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // 1. Setup Dependency Injection
        var services = new ServiceCollection();

        // API & Config
        services.AddSingleton<HttpClient>(_ => new HttpClient());
        services.AddSingleton<LegionApiClient>();
        services.AddSingleton<IConfigStore, ConfigRepository>();

        // Auth Services
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<ICookieUpdateService, CookieUpdateService>();

        // VelteLin Core Services
        services.AddSingleton<IImageCacheService, ImageCacheService>();
        services.AddSingleton<IMediaStreamService, MediaStreamService>();
        services.AddSingleton<IMediaEngagementService, MediaEngagementService>();

        // Exam Download & OCR Services
        services.AddSingleton<IExamDownloadService, ExamDownloadService>();
        services.AddSingleton<IOcrService, OcrService>();

        // Questions Services
        services.AddSingleton<IQuestionsAccessService>(sp =>
        {
            // The explicit factory hands the container's single HttpClient and authentication
            // service to the questions service, so it shares them with the other services.
            var client = sp.GetRequiredService<HttpClient>();
            var authService = sp.GetRequiredService<IAuthenticationService>();
            return new QuestionsAccessService(client, authService);
        });

        // ViewModel & Navigation
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<QuestionsViewModel>();
        services.AddSingleton<MediaViewModel>();
        services.AddSingleton<ConfigViewModel>();

        // The provider is built once here, and the view factory below captures it for later
        // resolutions.
        var serviceProvider = services.BuildServiceProvider();

        // ViewModel/UserControl creation factory
        Func<string, UserControl> viewFactory = tag => tag switch
        {
            "Login" => new LoginView { DataContext = serviceProvider.GetRequiredService<MainWindowViewModel>() },
            "Questions" => new QuestionsView(serviceProvider.GetRequiredService<QuestionsViewModel>()),
            "Media" => new MediaView(serviceProvider.GetRequiredService<MediaViewModel>()),
            "Admin" => new AdminView { DataContext = serviceProvider.GetRequiredService<ConfigViewModel>() },
            "Settings" => new SettingsView(serviceProvider.GetRequiredService<ConfigViewModel>()),
            _ => throw new ArgumentException($"Unknown view tag: {tag}")
        };

        // With any other lifetime, no window is created and none of the registrations is resolved.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The window receives the factory so it can build views from tags itself.
            var mainWindow = new MainWindow(viewFactory)
            {
                DataContext = serviceProvider.GetRequiredService<MainWindowViewModel>()
            };

            // Initialize start page
            mainWindow.NavigateTo("Login");

            desktop.MainWindow = mainWindow;

            // ViewModel initialization
            var vm = mainWindow.DataContext as MainWindowViewModel;
            // Blocks until InitializeAsync completes, so initialisation finishes before the base
            // startup call, and any exception it raises is rethrown here.
            vm?.InitializeAsync().GetAwaiter().GetResult();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
