// Stand-in for the cloud table service that EvvoDex reports to, started as a program:
//   dotnet run --project stubs/CloudTables -- --urls http://127.0.0.1:5090 --token T [--data tables.json]
// --urls takes several addresses separated by ';' (e.g. also http://127.0.0.1:443 for the TCP probe);
// --data keeps the tables in that JSON file instead of memory. Stops on Ctrl+C or SIGTERM.
using CloudTables;

string? token = null, data = null;
var urls = new List<string>();
for (int i = 0; i < args.Length; i += 2)
{
    string? value = i + 1 < args.Length ? args[i + 1] : null;
    switch (args[i])
    {
        case "--urls" when value != null: urls.AddRange(value.Split(';', StringSplitOptions.RemoveEmptyEntries)); break;
        case "--token" when value != null: token = value; break;
        case "--data" when value != null: data = value; break;
        default: token = null; i = args.Length; break;
    }
}
if (string.IsNullOrEmpty(token) || urls.Count == 0)
{
    Console.Error.WriteLine("usage: CloudTables --urls <url>[;<url>…] --token <token> [--data <file.json>]");
    return 2;
}
await using var server = await CloudTablesServer.StartAsync(token, data, urls.ToArray());
Console.WriteLine("cloud tables listening on " + string.Join(", ", server.Urls)
    + (data != null ? ", tables in " + Path.GetFullPath(data) : ", tables in memory"));
await server.WaitForShutdownAsync();
return 0;
