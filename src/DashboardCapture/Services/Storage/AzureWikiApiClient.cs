/*
 * Wraps the Azure DevOps Wiki and Git REST endpoints behind typed calls that read, check and write
 * wiki pages and upload attachments. The constructor sets Basic authentication on the injected
 * HttpClient and builds the wiki and Git base URLs once. Page writes can pass an ETag as If-Match
 * to make the update conditional. When the attachment API refuses a file that already exists, the
 * client pushes it through Git to the wiki's backing repository instead. It looks up and caches
 * that repository's ID and branch on first use, and reads the branch head before each push.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using DashboardCapture.Interfaces;
using DashboardCapture.Models;
using Microsoft.Extensions.Logging;

namespace DashboardCapture.Services.Storage;

/// <summary>
/// HTTP wrapper for the Azure DevOps Wiki REST API.
/// Handles authentication, request serialization, and response parsing.
/// </summary>
public class AzureWikiApiClient : IAzureWikiApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<AzureWikiApiClient> _logger;
    private readonly string _baseUrl;
    private readonly string _gitBaseUrl;
    /// <summary>
    /// These stay null until EnsureWikiRepoInfoAsync first runs. After that they are reused by
    /// every Git fallback for the life of the instance.
    /// </summary>
    private string? _wikiRepositoryId;
    private string? _wikiDefaultBranch;

    public AzureWikiApiClient(
        AzureWikiConfig config,
        HttpClient httpClient,
        ILogger<AzureWikiApiClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;

        // An 'env:NAME' value is swapped for that environment variable. The token follows a colon
        // with an empty user name, the Basic-auth form for a personal access token. The header is
        // set on DefaultRequestHeaders, so it goes with every request this HttpClient sends.
        var resolvedPat = AzureWikiPatResolver.Resolve(config.Pat);
        var encodedPat = Convert.ToBase64String(
            Encoding.ASCII.GetBytes($":{resolvedPat}"));
        _httpClient.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Basic", encodedPat);

        // Each segment is escaped separately, so a name with spaces or slashes stays a single URL
        // segment. BaseUrl is inserted exactly as configured.
        _baseUrl = $"{config.BaseUrl}/{Uri.EscapeDataString(config.Organization)}/{Uri.EscapeDataString(config.Project)}/_apis/wiki/wikis/{Uri.EscapeDataString(config.WikiIdentifier)}";
        _gitBaseUrl = $"{config.BaseUrl}/{Uri.EscapeDataString(config.Organization)}/{Uri.EscapeDataString(config.Project)}/_apis/git/repositories";
    }

    public async Task<string> UploadAttachmentAsync(string fileName, byte[] data)
    {
        // Azure Wiki uses PUT with octet-stream body.
        var escapedName = Uri.EscapeDataString(fileName);
        var url = $"{_baseUrl}/attachments?name={escapedName}&api-version=7.1";
        
        _logger.LogDebug("  PUT {Url}", url);

        // The attachment endpoint receives the file as base64 text in the request body.
        var base64 = Convert.ToBase64String(data);
        using var content = new StringContent(
            base64,
            Encoding.UTF8,
            "application/octet-stream");

        var response = await _httpClient.PutAsync(url, content);

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            // Only an error body mentioning 'already exists' triggers the Git fallback; any other
            // failure is logged and thrown. The fallback has no upload response to read a path
            // from, so it returns the attachment path built from the unescaped file name.
            if (body.Contains("already exists", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation("  Attachment already exists, updating via Git: {FileName}", fileName);
                await UpdateAttachmentViaGitAsync(fileName, data);
                return $"/.attachments/{fileName}";
            }
            _logger.LogError("  Upload attachment failed ({StatusCode}): {Body}", (int)response.StatusCode, body);
            throw new HttpRequestException($"Upload attachment failed with status {(int)response.StatusCode}: {body}");
        }

        var responseJson = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(responseJson);
        var path = doc.RootElement.GetProperty("path").GetString()
            ?? throw new InvalidOperationException("Attachment upload response did not contain 'path'.");
        return path;
    }

    public async Task<(string Content, string? ETag)> GetPageAsync(string pagePath, bool includeContent = true)
    {
        var escapedPath = Uri.EscapeDataString(pagePath);
        var url = $"{_baseUrl}/pages?path={escapedPath}&includeContent={includeContent.ToString().ToLowerInvariant()}&api-version=7.1";
        
        var response = await _httpClient.GetAsync(url);
        
        // A 404 becomes FileNotFoundException, so callers can tell a missing page from other
        // failures, which surface as HttpRequestException.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            throw new FileNotFoundException($"Wiki page not found: {pagePath}");
        }
        
        await EnsureSuccessAsync(response, "Get wiki page");

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        var content = doc.RootElement.GetProperty("content").GetString() ?? string.Empty;
        // The ETag is read from the response header, not the JSON, and is null if none was sent.
        // Passing it back to PutPageAsync makes the write conditional.
        var etag = response.Headers.ETag?.Tag;

        return (content, etag);
    }

    public async Task<bool> PageExistsAsync(string pagePath)
    {
        var escapedPath = Uri.EscapeDataString(pagePath);
        var url = $"{_baseUrl}/pages?path={escapedPath}&api-version=7.1";
        
        var response = await _httpClient.GetAsync(url);
        // Only a 404 gives false; every other status, including other errors, gives true.
        return response.StatusCode != System.Net.HttpStatusCode.NotFound;
    }

    public async Task PutPageAsync(string pagePath, string content, string? etag)
    {
        var escapedPath = Uri.EscapeDataString(pagePath);
        var url = $"{_baseUrl}/pages?path={escapedPath}&api-version=7.1";
        
        var requestBody = new { content };
        var json = JsonSerializer.Serialize(requestBody);
        
        using var httpContent = new StringContent(json, Encoding.UTF8, "application/json");
        using var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = httpContent };
        
        // With a null etag no If-Match header is sent and the PUT is unconditional.
        if (etag != null)
        {
            request.Headers.IfMatch.Add(new EntityTagHeaderValue(etag));
        }

        var response = await _httpClient.SendAsync(request);
        await EnsureSuccessAsync(response, "Put wiki page");
    }

    /// <summary>
    /// Ensures wiki repository info is cached (_wikiRepositoryId and _wikiDefaultBranch).
    /// </summary>
    private async Task EnsureWikiRepoInfoAsync()
    {
        if (_wikiRepositoryId is not null)
            return;

        var url = $"{_baseUrl}?api-version=7.1";
        var response = await _httpClient.GetAsync(url);
        await EnsureSuccessAsync(response, "Get wiki info");

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);

        _wikiRepositoryId = doc.RootElement.GetProperty("repositoryId").GetString()
            ?? throw new InvalidOperationException("Wiki response did not contain 'repositoryId'.");

        // The first listed version is used as the branch. If the array is missing, empty, or its
        // version string is null, 'wikiMaster' is used.
        if (doc.RootElement.TryGetProperty("versions", out var versions) && versions.GetArrayLength() > 0)
        {
            _wikiDefaultBranch = versions[0].GetProperty("version").GetString() ?? "wikiMaster";
        }
        else
        {
            _wikiDefaultBranch = "wikiMaster";
        }

        _logger.LogDebug("  Wiki repo: {RepoId}, branch: {Branch}", _wikiRepositoryId, _wikiDefaultBranch);
    }

    /// <summary>
    /// Fetches the latest commit ID for the wiki default branch.
    /// </summary>
    private async Task<string> GetLatestCommitIdAsync()
    {
        // Relies on EnsureWikiRepoInfoAsync having filled both cached fields; the first ref
        // returned is taken as the branch head.
        var refUrl = $"{_gitBaseUrl}/{_wikiRepositoryId}/refs?filter=heads/{_wikiDefaultBranch}&api-version=7.1";
        var response = await _httpClient.GetAsync(refUrl);
        await EnsureSuccessAsync(response, "Get latest ref");

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        var values = doc.RootElement.GetProperty("value");
        
        if (values.GetArrayLength() == 0)
        {
            throw new InvalidOperationException($"No ref found for branch '{_wikiDefaultBranch}'.");
        }

        return values[0].GetProperty("objectId").GetString()
            ?? throw new InvalidOperationException("Ref did not contain 'objectId'.");
    }

    /// <summary>
    /// Updates an existing attachment via Git push since Azure Wiki rejects wiki API PUT for existing attachments.
    /// </summary>
    private async Task UpdateAttachmentViaGitAsync(string fileName, byte[] data)
    {
        await EnsureWikiRepoInfoAsync();
        // The head is read just before pushing because the push must name it as oldObjectId.
        var latestCommitId = await GetLatestCommitIdAsync();

        // Push the file via Git
        var pushUrl = $"{_gitBaseUrl}/{_wikiRepositoryId}/pushes?api-version=7.1";
        var pushBody = new
        {
            refUpdates = new[]
            {
                new { name = $"refs/heads/{_wikiDefaultBranch}", oldObjectId = latestCommitId }
            },
            commits = new[]
            {
                new
                {
                    comment = $"Update attachment {fileName}",
                    changes = new[]
                    {
                        new
                        {
                            // 'edit' replaces an existing file, which fits because this path runs
                            // only after the wiki reports the attachment already exists.
                            changeType = "edit",
                            item = new { path = $"/.attachments/{fileName}" },
                            newContent = new { content = Convert.ToBase64String(data), contentType = "base64encoded" }
                        }
                    }
                }
            }
        };

        var pushJson = JsonSerializer.Serialize(pushBody);
        using var pushContent = new StringContent(pushJson, Encoding.UTF8, "application/json");
        var pushResponse = await _httpClient.PostAsync(pushUrl, pushContent);
        await EnsureSuccessAsync(pushResponse, "Update attachment via Git");
    }

    /// <summary>
    /// The error body is read before throwing, so both the log and the exception message carry the
    /// server's explanation.
    /// </summary>
    private async Task EnsureSuccessAsync(HttpResponseMessage response, string operation)
    {
        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync();
            _logger.LogError("  {Operation} failed ({StatusCode}): {Body}", 
                operation, (int)response.StatusCode, errorBody);
            throw new HttpRequestException($"{operation} failed with status {(int)response.StatusCode}: {errorBody}");
        }
    }
}
