/*
 * Reuses the inherited project-list behaviour and starts loading without awaiting, as soon as the
 * page is constructed.
 */
using System;
using VelteLin.Core;

namespace VelteLin.UI.ViewModels.Pages;

public sealed class ProjectsListViewModel : ProjectListViewModel
{
    public ProjectsListViewModel(AppServices services, Action<string, string, string> openTaskBoard)
        : base(services, openTaskBoard)
    {
        _ = LoadAsync();
    }
}
