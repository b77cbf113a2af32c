using System.Net;
using DashboardCapture.Models;
using MimeKit;
using MimeKit.Utils;

namespace DashboardCapture.Services.Storage;

/// <summary>
/// Pure builder for email digest <see cref="MimeMessage"/> instances.
/// Produces an HTML body with optional inline <c>cid:</c> image references,
/// plus plain-text fallback. Every capture is also added as an attachment.
/// </summary>
public static class EmailDigestBuilder
{
    /// <summary>
    /// Builds an email digest from the in-memory captures buffer.
    /// </summary>
    /// <param name="config">Email configuration settings.</param>
    /// <param name="captures">List of (fileName, imageBytes) tuples to include.</param>
    /// <param name="runDate">The date to use for the subject date placeholder.</param>
    /// <returns>A configured MimeMessage ready for sending.</returns>
    public static MimeMessage Build(
        EmailConfig config,
        IReadOnlyList<(string FileName, byte[] Data)> captures,
        DateTimeOffset runDate)
    {
        var message = new MimeMessage();
        message.From.Add(MimeKit.MailboxAddress.Parse(config.From));
        foreach (var to in config.To)
        {
            message.To.Add(MimeKit.MailboxAddress.Parse(to));
        }
        // Only the literal "{date}" token is replaced. The date uses runDate's own offset, e.g.
        // 2024-03-05.
        message.Subject = config.Subject.Replace("{date}", runDate.ToString("yyyy-MM-dd"));

        var builder = new MimeKit.BodyBuilder();
        var sections = new List<string>();

        foreach (var (fileName, data) in captures)
        {
            var filenameNoExtension = Path.GetFileNameWithoutExtension(fileName);
            
            if (config.InlineImages)
            {
                var resource = builder.LinkedResources.Add(fileName, data);
                // A fresh ID per image keeps each cid: reference unique, even when two captures
                // share a file name.
                resource.ContentId = MimeUtils.GenerateMessageId();
                sections.Add($"<h3 style=\"font-family:sans-serif;margin:24px 0 8px;\">{HtmlEncode(filenameNoExtension)}</h3>" +
                             $"<img src=\"cid:{resource.ContentId}\" alt=\"{HtmlEncode(filenameNoExtension)}\" style=\"max-width:100%;border:1px solid #ddd;\" />");
            }
            else
            {
                sections.Add($"<li style=\"font-family:sans-serif;\">{HtmlEncode(filenameNoExtension)} (attached as {HtmlEncode(fileName)})</li>");
            }

            // Inline images are also attached, so in inline mode each capture travels twice: once
            // as a linked resource and once as an attachment.
            builder.Attachments.Add(fileName, data);
        }

        var summaryHtml = $"<p style=\"font-family:sans-serif;\">Automated dashboard report — {captures.Count} capture(s), {runDate:yyyy-MM-dd HH:mm}.</p>";
        
        // List items only render correctly inside the ul wrapper. With no captures, the body is
        // the summary plus an empty list or nothing.
        builder.HtmlBody = config.InlineImages
            ? summaryHtml + string.Join("\n", sections)
            : summaryHtml + "<ul>" + string.Join("\n", sections) + "</ul>";
            
        // Plain text needs no encoding, so file names go in raw here.
        builder.TextBody = $"Automated dashboard report — {captures.Count} capture(s), {runDate:yyyy-MM-dd HH:mm}.\n" +
                           string.Join("\n", captures.Select(c => $"- {c.FileName} (attached)"));

        message.Body = builder.ToMessageBody();
        return message;
    }

    private static string HtmlEncode(string value)
    {
        return WebUtility.HtmlEncode(value);
    }
}
