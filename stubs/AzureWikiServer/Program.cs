// Stand-in for the Azure DevOps Wiki REST API: serves, in memory, the calls AzureWikiApiClient makes.
// Start by hand: dotnet run --project stubs/AzureWikiServer -- 5077
var port = args.Length > 0 ? int.Parse(args[0]) : 5077;
using var server = new AzureWikiServer.WikiServer(port);
Console.WriteLine($"Azure Wiki stand-in listening on {server.BaseUrl}; press Ctrl+C to stop.");
await Task.Delay(Timeout.Infinite);
