namespace DashboardCapture.Interfaces;

/// <summary>
/// The Azure DevOps Wiki REST calls that the wiki storage makes.
/// </summary>
public interface IAzureWikiApiClient
{
    Task<string> UploadAttachmentAsync(string fileName, byte[] data);
    Task<(string Content, string? ETag)> GetPageAsync(string pagePath, bool includeContent = true);
    Task<bool> PageExistsAsync(string pagePath);
    Task PutPageAsync(string pagePath, string content, string? etag);
}
