/*
 * Checks EpisodesView's planner row for a project created with season 3 and episode 4. The row
 * must show its season line. A click on its scene board button, given as real mouse input at the
 * button's centre, must call openScenarios with the project's id and name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Views;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Views;

/// <summary>The planner's tree, built in code by EpisodesView, under Avalonia.Headless against the stand-in.</summary>
[Collection("stub")]
public sealed class EpisodesViewTests(StubFixture stub)
{
    [Fact]
    public Task An_episode_row_shows_its_season_line_and_its_scene_board_button_opens_that_episode() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var name = $"Kayıp Anahtar {Tag()}";
        var project = (await admin.ApiClient.CreateProjectAsync(new CreateProjectRequest { Name = name, SeasonNumber = 3, EpisodeNumber = 4 }))!;
        var opened = new List<(string Id, string Name)>();
        var planner = new EpisodesViewModel(admin, openBoard: (_, _) => { }, openScenarios: (id, n) => opened.Add((id, n)));
        await Until(() => !planner.IsLoading);
        var window = new Window { Width = 1400, Height = 900, Content = new EpisodesView { DataContext = planner } };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var title = window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == name);
        // The row is the nearest Border above the title text, so the season line and the button
        // are searched for only inside that row.
        var row = title.FindAncestorOfType<Border>()!;
        Assert.Contains(row.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Sezon 3 · Bölüm 4");
        var sceneBoard = row.GetVisualDescendants().OfType<Button>().Single(b => Equals(ToolTip.GetTip(b), "Canva"));
        // The button is brought into view and jobs are run so it is laid out before its centre is
        // turned into window coordinates for the click.
        sceneBoard.BringIntoView();
        Dispatcher.UIThread.RunJobs();
        var center = sceneBoard.TranslatePoint(new Point(sceneBoard.Bounds.Width / 2, sceneBoard.Bounds.Height / 2), window)!.Value;
        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);
        Assert.Equal((project.Id, name), Assert.Single(opened));
        window.Close();
    });
}
