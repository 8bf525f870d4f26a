using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using EvvoDex;
using EvvoDex.Services.KkmApi;
using Lanmerex.Kkt.Contracts;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EvvoDex.Tests;

/// <summary>The test run's own folders and the simulated register's endpoint, set before any code runs.</summary>
internal static class TestEnv
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "evvodex-tests-" + Environment.ProcessId);
    public const string Endpoint = "127.0.0.1:5555";
    /// <summary>Where the KKM service stand-in listens; the cloud's is in kkt-baserow.json.</summary>
    public const string KkmUrl = "http://127.0.0.1:5080";
    public const string CloudUrl = "http://127.0.0.1:443";
    public const string CloudToken = "cloud-test-token";

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Root, ".config"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        // The credential stand-in (stubs/advapi32, C) reads the process's own environment, which
        // SetEnvironmentVariable leaves as it was off Windows: its file would go to the user's folder.
        setenv("XDG_CONFIG_HOME", Path.Combine(Root, ".config"), 1);
        Environment.SetEnvironmentVariable("KKT_SIM_ENDPOINTS", Endpoint + ",COM7");
        // The KKM service's addresses are placeholders: every run here goes to the local stand-in.
        KkmServiceSettingsStore.Update(s => { s.KkmApiEnvironment = KkmUrl; return true; });
    }
}

/// <summary>The host's side of a remote command, recording what the plug-in hands it.</summary>
internal sealed class TestHost : IKktHostServices
{
    public string Token => "test-token";
    public string? SettingsPayload { get; set; }
    public string? ChecksPayload { get; private set; }
    public int Opened, Closed;

    public void Progress(string message) { }
    public void Info(string message) { }
    public void Warn(string message) { }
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

    /// <summary>The value of a reply's field (the first field's key follows the reply's prefix).</summary>
    public static string Field(string reply, string key) =>
        reply.Split('|').Select(p => p.Split('=', 2)).Where(p => p.Length == 2 && p[0].Split(':').Last() == key)
            .Select(p => p[1]).FirstOrDefault() ?? "";
}
