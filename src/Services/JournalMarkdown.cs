using Markdig;

namespace BrireLor.Services;

/// <summary>
/// Renders the journal's Markdown as HTML for the article preview with Markdig (CommonMark): what the editor's
/// buttons insert (## and ### headings, **bold**, *italic*, "- " lists, "> " quotes, ![alt](url) images),
/// links and the rest of CommonMark. HTML in the text is not passed through: it is shown encoded.
/// </summary>
public static class JournalMarkdown
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().DisableHtml().Build();

    public static string Render(string? markdown) => Markdown.ToHtml(markdown ?? "", Pipeline);
}
