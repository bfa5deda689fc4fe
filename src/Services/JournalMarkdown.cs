using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace BrireLor.Services;

/// <summary>
/// Renders the journal's Markdown as HTML for the article preview: what the editor's buttons insert
/// (## and ### headings, **bold**, *italic*, "- " lists, "> " quotes, ![alt](url) images) plus
/// [text](url) links; other lines become paragraphs, split by blank lines. The text is HTML-encoded.
/// </summary>
public static class JournalMarkdown
{
    private static readonly Regex Heading = new(@"^(#{1,6})\s+(.+)$");
    private static readonly Regex Image = new(@"!\[([^\]]*)\]\(([^)\s]+)\)");
    private static readonly Regex Link = new(@"\[([^\]]+)\]\(([^)\s]+)\)");
    private static readonly Regex Bold = new(@"\*\*(.+?)\*\*");
    private static readonly Regex Italic = new(@"\*(.+?)\*");

    public static string Render(string? markdown)
    {
        var html = new StringBuilder();
        string? open = null;
        foreach (var line in (markdown ?? "").Split('\n').Select(l => l.Trim()))
        {
            var heading = Heading.Match(line);
            string? block = line.Length == 0 || heading.Success ? null
                : line.StartsWith("- ") ? "ul"
                : line.StartsWith('>') ? "blockquote"
                : "p";
            if (open is not null && open != block)
            {
                html.Append($"</{open}>\n");
                open = null;
            }
            if (heading.Success)
            {
                int level = heading.Groups[1].Length;
                html.Append($"<h{level}>{Inline(heading.Groups[2].Value)}</h{level}>\n");
            }
            if (block is null) continue;
            html.Append(open is null ? $"<{block}>" : "\n");
            open = block;
            html.Append(block switch
            {
                "ul" => $"<li>{Inline(line[2..])}</li>",
                "blockquote" => Inline(line[1..].TrimStart()),
                _ => Inline(line)
            });
        }
        if (open is not null) html.Append($"</{open}>\n");
        return html.ToString();
    }

    private static string Inline(string text)
    {
        var result = Image.Replace(WebUtility.HtmlEncode(text), "<img src=\"$2\" alt=\"$1\" />");
        result = Link.Replace(result, "<a href=\"$2\">$1</a>");
        result = Bold.Replace(result, "<strong>$1</strong>");
        return Italic.Replace(result, "<em>$1</em>");
    }
}
