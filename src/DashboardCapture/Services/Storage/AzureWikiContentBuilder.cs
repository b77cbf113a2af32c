/*
 * Builds one markdown section for a wiki page, wrapped in HTML comment markers named after the
 * HTML-encoded section ID so the section can be found and replaced later. A failed capture adds a
 * warning quote and labels the timestamp as failed instead of updated. The attachment path and the
 * timestamp are inserted without encoding.
 */
using System.Net;
using System.Text;

namespace DashboardCapture.Services.Storage;

/// <summary>
/// Static, pure-function markdown builder for Azure Wiki sections.
/// </summary>
public static class AzureWikiContentBuilder
{
    public static string BuildSection(string sectionId, string imageAlt, string attachmentPath, string timestamp, bool isFailed)
    {
        var safeSectionId = WebUtility.HtmlEncode(sectionId);
        var sb = new StringBuilder();
        sb.AppendLine($"<!-- BEGIN:{safeSectionId} -->");
        sb.AppendLine($"## {safeSectionId}");
        sb.AppendLine();
        if (isFailed)
        {
            sb.AppendLine("> **Capture failed** - see troubleshooting screenshot below.");
            sb.AppendLine();
        }
        sb.AppendLine($"![{WebUtility.HtmlEncode(imageAlt)}]({attachmentPath})");
        sb.AppendLine();
        sb.AppendLine(isFailed ? $"*Failed: {timestamp}*" : $"*Updated: {timestamp}*");
        sb.Append($"<!-- END:{safeSectionId} -->");
        return sb.ToString();
    }
}
