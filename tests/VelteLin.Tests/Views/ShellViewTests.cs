/*
 * Headless UI tests that build the signed-in shell over a stub server's services, drive it with
 * synthetic keyboard and mouse input, and check the resulting view model state. Each test runs
 * inside HeadlessUi.RunAsync and shows the shell through ShowShellAsync. At the end, each test
 * closes the window and disposes the shell.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Views;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Views;

/// <summary>The shell view as the signed-in window shows it: its key handling and its people rail.</summary>
[Collection("stub")]
public sealed class ShellViewTests(StubFixture stub)
{
    private static async Task<(MainShellViewModel Shell, Window Window)> ShowShellAsync(AppServices services)
    {
        var shell = new MainShellViewModel(services);
        var window = new Window { Width = 1400, Height = 900, Content = new MainShellView { DataContext = shell } };
        window.Show();
        // Returns only once the shell has made the dashboard its current page, so every test
        // starts from that page.
        await Until(() => shell.CurrentPage is DashboardViewModel);
        return (shell, window);
    }

    [Fact]
    public Task Ctrl_K_opens_the_search_palette_before_anything_in_the_shell_was_clicked() => HeadlessUi.RunAsync(async () =>
    {
        var (shell, window) = await ShowShellAsync(await stub.Server.AdminAsync());

        // The key goes straight to the window, with nothing in the shell clicked or focused first.
        window.KeyPress(Key.K, RawInputModifiers.Control, PhysicalKey.K, "k");

        // Single() also fails the test if the overlay chrome holds no search palette or more than
        // one.
        Assert.True(shell.OverlayChrome.OfType<SearchPaletteViewModel>().Single().IsOpen);
        window.Close();
        await shell.DisposeAsync();
    });

    [Fact]
    public Task The_people_rail_shows_a_row_for_a_user_of_the_stand_in_and_clicking_it_opens_their_direct_messages() => HeadlessUi.RunAsync(async () =>
    {
        var artist = await stub.Server.NewUserAsync($"Ayşe {Tag()}");
        var admin = await stub.Server.AdminAsync();
        var department = (await admin.ApiClient.AdminCreateDepartmentAsync(new CreateDepartmentRequest { Name = "Kurgu " + Tag(), Code = Tag() }))!;
        await admin.ApiClient.AdminSetDepartmentMembersAsync(department.Id, new SetDepartmentMembersRequest
        {
            UserIds = [admin.AuthService.CurrentUser!.Id, artist.AuthService.CurrentUser!.Id],
        });
        // Set before the shell is created, so the shell starts on the department whose members
        // were just set to the admin and the new user.
        admin.AppSettings.ActiveDepartmentId = department.Id;
        var (shell, window) = await ShowShellAsync(admin);

        TextBlock? Name() => window.GetVisualDescendants().OfType<PeopleRailView>().SelectMany(rail => rail.GetVisualDescendants()).OfType<TextBlock>().FirstOrDefault(text => text.Text == artist.AuthService.CurrentUser!.DisplayName);
        await Until(() => Name() is not null);
        var row = Name()!.FindAncestorOfType<Button>()!;
        // Aims 4 pixels in from the row's right edge and halfway down, then translates to window
        // coordinates; a 200 by 40 row gives (196, 20) in row space.
        var point = row.TranslatePoint(new(row.Bounds.Width - 4, row.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);

        // Passes only when chat is the current page and its DM partner is the new user.
        await Until(() => shell.CurrentPage is ChatViewModel { SelectedDmPartner: { } partner } && partner.UserId == artist.AuthService.CurrentUser!.Id);
        window.Close();
        await shell.DisposeAsync();
    });
}
