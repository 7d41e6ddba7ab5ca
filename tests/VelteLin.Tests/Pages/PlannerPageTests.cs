/*
 * Checks the episodes planner view model. One test creates an episode with season and episode
 * numbers and follows it into its season group, the search's flat list and the scene callback. The
 * other creates a project while a new department is active and reads it back from the server to
 * check its department.
 */
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.Tests.Pages;

/// <summary>The episodes planner as ProjectsModule creates it, against the stand-in.</summary>
[Collection("stub")]
public sealed class PlannerPageTests(StubFixture stub)
{
    [Fact]
    public Task An_episode_created_in_the_planner_is_listed_in_its_season_and_opens_its_scene_board() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var tag = PageTestKit.Tag();
        var scenes = new List<(string Id, string Name)>();
        var planner = new EpisodesViewModel(admin,
            openBoard: (_, _) => { },
            openScenarios: (id, name) => scenes.Add((id, name)),
            onOpenScenario: _ => { });
        await PageTestKit.Until(() => !planner.IsLoading);

        planner.BeginCreateCommand.Execute(null);
        (planner.CreateName, planner.CreateSeason, planner.CreateEpisode) = ($"Kayıp Anahtar {tag}", "2", "7");
        await planner.ConfirmCreateCommand.ExecuteAsync(null);
        Assert.Equal(("", false), (planner.ErrorMessage, planner.ShowCreateDialog));
        var card = planner.SeasonGroups.SelectMany(g => g.Episodes).Single(e => e.Name.EndsWith(tag));
        // The season group is found by the one that contains the new card, so the other groups on
        // the shared server do not matter.
        Assert.Equal(("Sezon 2", "S2 · B7", "ACTIVE"), (planner.SeasonGroups.Single(g => g.Episodes.Contains(card)).Title, card.EpisodeBadge, card.StatusLabel));

        planner.SearchText = tag;
        // A non-empty search switches to the flat list, where only the tagged episode matches.
        Assert.Equal((true, 1), (planner.ShowFlatList, planner.VisibleProjectCount));
        planner.OpenEpisodeScenesCommand.Execute(planner.FlatEpisodes[0]);
        // Opening scenes goes to the openScenarios callback with the card's project id and name.
        Assert.Equal((card.ProjectId, card.Name), Assert.Single(scenes));
    });

    [Fact]
    public Task A_project_made_in_the_planner_belongs_to_the_active_department() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var tag = PageTestKit.Tag();
        var department = (await admin.ApiClient.AdminCreateDepartmentAsync(new CreateDepartmentRequest { Name = $"Planlama {tag}", Code = tag }))!;
        await admin.DepartmentContext.RefreshAsync();
        await admin.DepartmentContext.SelectAsync(department.Id);
        var planner = new EpisodesViewModel(admin, openBoard: (_, _) => { }, openScenarios: (_, _) => { }, onOpenScenario: _ => { });
        await PageTestKit.Until(() => !planner.IsLoading);

        planner.BeginCreateCommand.Execute(null);
        planner.CreateName = $"Bölüm {tag}";
        // Only the name is filled in, so the project is expected to take the department selected
        // in DepartmentContext.
        await planner.ConfirmCreateCommand.ExecuteAsync(null);

        // ListProjectsAsync for that department reads the stored project, so the check does not
        // rest on the planner's own list.
        var project = (await admin.ApiClient.ListProjectsAsync(department.Id)).Single(p => p.Name == $"Bölüm {tag}");
        Assert.Equal(department.Id, project.DepartmentId);
    });
}
