using VelteLin.Core;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.Tests.Pages;

/// <summary>The project pages against the stand-in, each view model built as ProjectsModule builds it.</summary>
[Collection("stub")]
public sealed class ProjectsPageTests(StubFixture stub)
{
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 250 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    private async Task<AppServices> AdminAsync()
    {
        var admin = await stub.Server.ClientAsync();
        await admin.AuthService.LoginAsync(StubFixture.AdminEmail, StubFixture.AdminPassword);
        return admin;
    }

    [Fact]
    public Task A_project_created_from_the_list_is_listed_and_opens_its_board() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await AdminAsync();
        var opened = new List<(string Id, string Name, string? View)>();
        var list = new ProjectsListViewModel(admin,
            openTaskBoard: (projectId, projectName, initialView) => opened.Add((projectId, projectName, initialView)));
        await Until(() => !list.IsLoading);
        var name = $"Pilot {Guid.NewGuid():N}"[..14];

        list.BeginCreateCommand.Execute(null);
        Assert.True(list.ShowCreateDialog);
        list.CreateName = name;
        await list.ConfirmCreateCommand.ExecuteAsync(null);

        Assert.False(list.ShowCreateDialog);
        Assert.Equal(string.Empty, list.ErrorMessage);
        var card = Assert.Single(list.Cards, c => c.Name == name);
        list.SearchText = name[6..];
        Assert.Equal([card.ProjectId], list.Cards.Select(c => c.ProjectId));
        list.OpenProjectCommand.Execute(list.Cards[0]);
        Assert.Equal([(card.ProjectId, name, (string?)null)], opened);
    });
}
