using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using VelteLin.UI.ViewModels;
using VelteLin.UI.Views;

namespace VelteLin.UI;

[RequiresUnreferencedCode("Default implementation of ViewLocator involves reflection which may be trimmed away.", Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        // Null content yields no control.
        if (param is null)
            return null;

        // Replaces every "ViewModel" in the type name, e.g. "QuestionsViewModel" becomes
        // "QuestionsView", looked up in the Views namespace of this assembly.
        var name = param.GetType().Name.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = typeof(LoginView).Assembly.GetType("VelteLin.UI.Views." + name);

        if (type != null)
        {
            // Needs a public parameterless constructor; if there is none, this throws instead of
            // falling back to the notice.
            return (Control)Activator.CreateInstance(type)!;
        }

        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        // Only ViewModelBase subclasses are handled by this locator.
        return data is ViewModelBase;
    }
}
