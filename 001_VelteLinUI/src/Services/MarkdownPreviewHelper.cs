namespace VelteLin.UI.Services;

/// <summary>The readable text of a Markdown document, for the asset page's preview tab.</summary>
public static class MarkdownPreviewHelper
{
    public static string ToPlainText(string markdown) => Markdig.Markdown.ToPlainText(markdown).TrimEnd();
}
