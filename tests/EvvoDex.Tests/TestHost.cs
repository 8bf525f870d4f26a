using System.Runtime.CompilerServices;
using EvvoDex;
using Lanmerex.Kkt.Contracts;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EvvoDex.Tests;

/// <summary>The test run's own folders and the simulated register's endpoint, set before any code runs.</summary>
internal static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "evvodex-tests-" + Environment.ProcessId);
    public const string Endpoint = "127.0.0.1:5555";

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("KKT_SIM_ENDPOINTS", Endpoint + ",COM7");
    }
}

/// <summary>The host's side of a remote command, recording what the plug-in hands it.</summary>
internal sealed class TestHost : IKktHostServices
{
    public string Token => "test-token";
    public List<string> Lines { get; } = new();
    public string? SettingsPayload { get; set; }
    public string? ChecksPayload { get; private set; }
    public int Opened, Closed;

    public void Progress(string message) => Lines.Add("progress " + message);
    public void Info(string message) => Lines.Add("info " + message);
    public void Warn(string message) => Lines.Add("warn " + message);
    public void SessionOpened() => Opened++;
    public void SessionClosed() => Closed++;
    public Task<bool> WriteSettingsPayload(string json) { SettingsPayload = json; return Task.FromResult(true); }
    public Task<string?> ReadSettingsPayload() => Task.FromResult(SettingsPayload);
    public Task<bool> WriteChecksPayload(string json) { ChecksPayload = json; return Task.FromResult(true); }

    public string SaveSettingsBackup(string serial, string json)
    {
        var path = Path.Combine(TestEnv.Root, $"backup-{serial}-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json);
        return path;
    }

    public static readonly KktModule Module = new();

    /// <summary>One remote command through the plug-in's start.</summary>
    public Task<string> Run(string sub, string value = "") => Module.ExecuteAsync(sub, value, this);
}
