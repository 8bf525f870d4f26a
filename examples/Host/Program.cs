// The host's part of EvvoDex and no more: it creates KktModule, hands ExecuteAsync a host of its
// own and sends it the commands read from standard input, one `sub|value` a line.
using EvvoDex;
using Lanmerex.Kkt.Contracts;

// The first argument, when given, is the folder for payload and backup files; otherwise a fixed
// subfolder of the temp directory is created and used.
var folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "evvodex-host");
Directory.CreateDirectory(folder);
var module = new KktModule();
var host = new ConsoleHost(folder);
Console.WriteLine($"EvvoDex {module.Version}, contract {module.ContractMajor}.{module.ContractMinor}; files in {folder}");

string? line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    // Only the first '|' splits the line: "a|b|c" gives sub "a" and value "b|c". A line without
    // '|' is the whole sub with an empty value.
    var cut = line.IndexOf('|');
    var sub = cut < 0 ? line : line[..cut];
    var value = cut < 0 ? "" : line[(cut + 1)..];
    // Each command is awaited before the next line is read, so commands run one at a time and each
    // result is printed on its own line.
    Console.WriteLine(await module.ExecuteAsync(sub, value, host));
}

sealed class ConsoleHost(string folder) : IKktHostServices
{
    public string Token => "host-example";
    public void Progress(string message) => Console.WriteLine("… " + message);
    public void Info(string message) => Console.WriteLine("i " + message);
    public void Warn(string message) => Console.WriteLine("! " + message);
    public void SessionOpened() => Console.WriteLine("i сеанс с ККМ открыт");
    public void SessionClosed() => Console.WriteLine("i сеанс с ККМ закрыт");

    private string SettingsPath => Path.Combine(folder, "settings-payload.json");

    public async Task<bool> WriteSettingsPayload(string json)
    {
        await File.WriteAllTextAsync(SettingsPath, json);
        return true;
    }

    /// <summary>
    /// Returns null while no settings payload has been written to this folder yet.
    /// </summary>
    public async Task<string?> ReadSettingsPayload() =>
        File.Exists(SettingsPath) ? await File.ReadAllTextAsync(SettingsPath) : null;

    public async Task<bool> WriteChecksPayload(string json)
    {
        await File.WriteAllTextAsync(Path.Combine(folder, "checks-payload.json"), json);
        return true;
    }

    public string SaveSettingsBackup(string serial, string json)
    {
        var path = Path.Combine(folder, $"kkt-settings-{serial}-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        File.WriteAllText(path, json);
        return path;
    }
}
