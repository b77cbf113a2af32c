/*
 * Settings for emailing captures, with default SMTP port 587, STARTTLS and inline images.
 * ConfigValidator requires SmtpHost, From and one non-blank To address, but not Username or
 * Password.
 */
namespace DashboardCapture.Models;

/// <summary>
/// Email digest delivery settings.
/// </summary>
public class EmailConfig
{
    public string SmtpHost { get; set; } = string.Empty;
    public int SmtpPort { get; set; } = 587;
    public bool UseStartTls { get; set; } = true;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string From { get; set; } = string.Empty;
    public List<string> To { get; set; } = [];
    public string Subject { get; set; } = "Dashboard report {date}";
    public bool InlineImages { get; set; } = true;
}
