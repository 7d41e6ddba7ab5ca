/*
 * Defines what modules may ask of the shell: services, navigation, intent dispatch and
 * registration, feature checks and toasts.
 */
using VelteLin.Core;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Modules;

/// <summary>Shell capabilities exposed to modules.</summary>
public interface IShellHost
{
    AppServices Services { get; }

    Task NavigateAsync(ViewModelBase page);

    /// <summary>
    /// By default the reopen callback is dropped and the page is navigated to as-is.
    /// </summary>
    Task NavigateAsync(ViewModelBase page, Func<Task> reopen) => NavigateAsync(page);

    Task NavigateAsync(Func<ViewModelBase?> createPage)
    {
        var page = createPage();
        return page is null ? Task.CompletedTask : NavigateAsync(page);
    }

    void Dispatch(string intent, object? argument = null);

    void OnIntent(string intent, Action<object?> handler);

    bool HasFeature(string featureKey);

    void ShowToast(string message);
}
