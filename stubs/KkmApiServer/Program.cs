// Runs the KKM task service stand-in as a program:
//   dotnet run --project stubs/KkmApiServer -- --urls http://127.0.0.1:5080
using KkmApiStub;

var i = Array.IndexOf(args, "--urls");
var url = i >= 0 && i + 1 < args.Length ? args[i + 1] : "http://127.0.0.1:5080";
await using var server = await KkmApiServer.StartAsync(url, Console.WriteLine);
Console.WriteLine($"KKM task service stand-in on {server.Url}; admin: GET/POST {server.Url}/admin/… ; Ctrl+C stops it.");
await server.WaitForShutdownAsync();
