// Stand-in for the Azure DevOps Wiki REST API (wiki attachments, pages, wiki info, Git refs and pushes),
// kept in memory on HttpListener at 127.0.0.1, for the calls that AzureWikiApiClient makes.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AzureWikiServer;

/// <summary>
/// In-memory Azure DevOps Wiki REST API on 127.0.0.1.
/// </summary>
public sealed class WikiServer : IDisposable
{
    private const string RepositoryId = "0d5b1c1e-wiki-repo";
    private const string Branch = "wikiMaster";
    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, (string Content, int Version)> _pages = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, byte[]> _attachments = new();
    private string _objectId = Guid.NewGuid().ToString("N");

    public WikiServer(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    /// <summary>
    /// How many coming requests to answer with 503 Service Unavailable.
    /// </summary>
    public int FailNextRequests { get; set; }

    public IReadOnlyDictionary<string, byte[]> Attachments { get { lock (_gate) return new Dictionary<string, byte[]>(_attachments); } }

    public IReadOnlyDictionary<string, string> Pages { get { lock (_gate) return _pages.ToDictionary(p => p.Key, p => p.Value.Content); } }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            var request = context.Request;
            var body = await new StreamReader(request.InputStream).ReadToEndAsync();
            int status;
            string response;
            lock (_gate)
            {
                (status, response) = FailNextRequests > 0
                    ? (503, Message($"Service unavailable ({FailNextRequests--} more)."))
                    : Handle(request, body, context.Response.Headers);
            }

            Console.WriteLine($"{request.HttpMethod} {request.Url!.PathAndQuery} -> {status}");
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(response));
            context.Response.Close();
        }
    }

    /// <summary>
    /// Every route here ignores the Authorization header, unlike Azure DevOps, which refuses calls
    /// without valid credentials.
    /// </summary>
    private (int, string) Handle(HttpListenerRequest request, string body, WebHeaderCollection headers)
    {
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        var query = request.QueryString;
        switch (request.HttpMethod)
        {
            case "PUT" when path.EndsWith("/attachments"):
                var name = query["name"]!;
                if (_attachments.ContainsKey(name))
                {
                    return (409, Message($"The attachment '{name}' already exists."));
                }
                _attachments[name] = Convert.FromBase64String(body);
                return (201, JsonSerializer.Serialize(new { name, path = $"/.attachments/{name}" }));

            case "GET" when path.EndsWith("/pages"):
                if (!_pages.TryGetValue(query["path"]!, out var page))
                {
                    return (404, Message($"The page '{query["path"]}' specified in the add operation does not exist."));
                }
                headers[HttpResponseHeader.ETag] = $"\"{page.Version}\"";
                return (200, JsonSerializer.Serialize(new { path = query["path"], content = page.Content }));

            case "PUT" when path.EndsWith("/pages"):
                var pagePath = query["path"]!;
                var exists = _pages.TryGetValue(pagePath, out var current);
                if (exists && request.Headers["If-Match"] != $"\"{current.Version}\"")
                {
                    return (412, Message("The page has been changed since it was read: send its current version in If-Match."));
                }
                _pages[pagePath] = (JsonNode.Parse(body)!["content"]!.GetValue<string>(), current.Version + 1);
                return (exists ? 200 : 201, JsonSerializer.Serialize(new { path = pagePath }));

            // This stub gives the same repository and version for any wiki name, unlike Azure
            // DevOps, which answers 404 for an unknown wiki.
            case "GET" when path.Contains("/_apis/wiki/wikis/"):
                return (200, JsonSerializer.Serialize(new { repositoryId = RepositoryId, versions = new[] { new { version = Branch } } }));

            case "GET" when path.EndsWith($"/{RepositoryId}/refs"):
                return (200, JsonSerializer.Serialize(new { value = new[] { new { name = $"refs/heads/{Branch}", objectId = _objectId } } }));

            case "POST" when path.EndsWith($"/{RepositoryId}/pushes"):
                return Push(JsonNode.Parse(body)!);

            default:
                return (404, Message($"No route for {request.HttpMethod} {path}."));
        }
    }

    private (int, string) Push(JsonNode push)
    {
        if (push["refUpdates"]![0]!["oldObjectId"]!.GetValue<string>() != _objectId)
        {
            return (409, Message("The ref was updated by another push: fetch it again."));
        }

        foreach (var change in push["commits"]![0]!["changes"]!.AsArray())
        {
            var itemPath = change!["item"]!["path"]!.GetValue<string>();
            var content = change["newContent"]!["content"]!.GetValue<string>();
            // This stub always base64-decodes pushed content and keeps it under its file name
            // only. Azure DevOps also accepts raw text and commits each file at its full item
            // path.
            _attachments[Path.GetFileName(itemPath)] = Convert.FromBase64String(content);
        }

        _objectId = Guid.NewGuid().ToString("N");
        return (201, JsonSerializer.Serialize(new { refUpdates = new[] { new { newObjectId = _objectId } } }));
    }

    private static string Message(string message) => JsonSerializer.Serialize(new { message });
}
