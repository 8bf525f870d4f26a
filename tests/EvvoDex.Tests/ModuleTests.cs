/*
 * Checks KktModule calls that need no register connection, all through the shared TestHost.Module
 * instance. HasSavedKkt is checked against the saved settings file, and LongestStalledOperation
 * against a device gate held by another thread. Two plain command replies are also checked. Tests
 * that write settings delete the file before and after, so each starts with nothing saved.
 */
using EvvoDex.Services;
using Xunit;

namespace EvvoDex.Tests;

/// <summary>The host's calls on the plug-in's start that need no register.</summary>
public class ModuleTests
{
    /// <summary>
    /// Runs both before the body and in finally, so a failed assert does not leave saved settings
    /// behind for later tests.
    /// </summary>
    private static void ResetSettings()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvvoDex", "settings.json");
        if (File.Exists(path)) File.Delete(path);
    }

    [Fact]
    public void HasSavedKkt_counts_an_ip_address_only_in_ip_mode()
    {
        ResetSettings();
        try
        {
            Assert.False(TestHost.Module.HasSavedKkt);
            var store = new AppSettingsStore("EvvoDex");
            // An address saved under USB mode does not count, so the flag stays false.
            store.Update(s => { s.LastIpAddress = "127.0.0.1"; s.LastConnectionMode = "USB"; return true; });
            Assert.False(TestHost.Module.HasSavedKkt);
            // Only the mode is set here, yet the check turns true, so the earlier address must
            // persist and HasSavedKkt must reread the file on each call.
            store.Update(s => { s.LastConnectionMode = "IP"; return true; });
            Assert.True(TestHost.Module.HasSavedKkt);
        }
        finally { ResetSettings(); }
    }

    [Fact]
    public void LongestStalledOperation_is_the_idle_time_of_a_held_device_gate()
    {
        Assert.Null(TestHost.Module.LongestStalledOperation);
        using var svc = new AtolFptr10Service();
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The module is asked about a service it never created, so the test expects gate tracking
        // to span every AtolFptr10Service instance.
        var worker = Task.Run(() => svc.WithDeviceLock(() => { held.Set(); release.Wait(); return 0; }));
        held.Wait();
        // Lets the held gate's idle time grow past zero; held.Wait above makes sure the gate is
        // taken first.
        Thread.Sleep(50);
        try { Assert.True(TestHost.Module.LongestStalledOperation > TimeSpan.Zero); }
        finally { release.Set(); worker.Wait(); }
    }

    [Fact]
    public async Task Ini_echoes_the_hosts_token_and_unknown_commands_are_refused()
    {
        var host = new TestHost();
        Assert.Equal("KKT:ini|token=test-token", await host.Run("ini", "MARS"));
        // The refusal quotes the command as "frobnicate", so the command is trimmed and lowercased
        // before lookup.
        Assert.Equal("KKTERR:неизвестная команда ККМ «frobnicate»", await host.Run(" FROBNICATE "));
    }

    [Fact]
    public async Task Settings_get_reports_the_saved_window_settings()
    {
        ResetSettings();
        try
        {
            new AppSettingsStore("EvvoDex").Update(s =>
            {
                s.LastConnectionMode = "IP"; s.LastIpAddress = "127.0.0.1"; s.LastIpPort = 5555;
                s.ThemeChosen = true; s.Theme = "Dark";
                return true;
            });
            var reply = await new TestHost().Run("settings-get");
            Assert.StartsWith("KKTSET:autoconnect=", reply);
            // Mode and theme come back lowercased ("ip", "dark") though saved as "IP" and "Dark".
            Assert.Contains("|mode=ip|ip=127.0.0.1|port=5555|", reply);
            Assert.EndsWith("|theme=dark", reply);
        }
        finally { ResetSettings(); }
    }
}
