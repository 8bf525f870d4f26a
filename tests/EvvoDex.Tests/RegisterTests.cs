using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using EvvoDex.Services;
using Xunit;
using static EvvoDex.Tests.TestHost;

namespace EvvoDex.Tests;

/// <summary>Every job that talks to the register, from the plug-in's start, against the simulated register.</summary>
public class RegisterTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance per test, so Opened and Closed start at zero each time while the
    /// module stays shared.
    /// </summary>
    private readonly TestHost _host = new();

    public async Task InitializeAsync() => await _host.Run("disconnect");
    public async Task DisposeAsync() => await _host.Run("disconnect");

    /// <summary>
    /// Asserts success, then returns the reply so callers can read its fields.
    /// </summary>
    private async Task<string> Connect()
    {
        var reply = await _host.Run("connect", TestEnv.Endpoint);
        Assert.StartsWith("KKT:connected=1", reply);
        return reply;
    }

    /// <summary>
    /// Settings are not reset in this class, so each test that relies on the saved port sets it
    /// itself.
    /// </summary>
    private static void SaveComPort(string? port) =>
        new AppSettingsStore("EvvoDex").Update(s => { s.LastComPort = port; s.LastConnectionMode = "USB"; return true; });

    private async Task EnsureShift(bool open)
    {
        var state = await _host.Run("shift-check");
        // A change is needed when "closed" matches the wanted open state: wanting open with state
        // closed gives true == true and opens the shift. Wanting closed with state open gives
        // false == false and closes it. Any other case does nothing.
        if (state.StartsWith("KKTSHIFT:state=closed") == open)
            Assert.Contains("|done=", await _host.Run(open ? "shift-open" : "shift-close", "confirm"));
    }

    [Fact]
    public async Task Connect_by_address_opens_a_session_and_disconnect_closes_it()
    {
        var reply = await Connect();
        Assert.NotEqual("", Field(reply, "model"));
        Assert.NotEqual("", Field(reply, "serial"));
        // The rnm field is expected to be exactly 16 characters long.
        Assert.Equal(16, Field(reply, "rnm").Length);
        Assert.True(TestHost.Module.IsRemoteConnected);
        // One connect must report exactly one session to the host, and the disconnect below
        // exactly one close.
        Assert.Equal(1, _host.Opened);
        Assert.Equal("KKT:connected=0|done=disconnect", await _host.Run("disconnect"));
        Assert.False(TestHost.Module.IsRemoteConnected);
        Assert.Equal(1, _host.Closed);
    }

    [Fact]
    public async Task Connect_where_nothing_answers_is_an_error()
    {
        // Nothing listens on port 5556, so the connect fails and no session stays open.
        var reply = await _host.Run("connect", "127.0.0.1:5556");
        Assert.StartsWith("KKTERR:", reply);
        Assert.False(TestHost.Module.IsRemoteConnected);
        // A port that is not a number is refused while the address is parsed, with its own
        // message.
        Assert.StartsWith("KKTERR:не понял адрес", await _host.Run("connect", "127.0.0.1:x"));
    }

    [Fact]
    public async Task Connect_without_an_address_searches_the_com_ports_from_the_saved_one()
    {
        SaveComPort("COM7");
        var reply = await _host.Run("connect");
        Assert.StartsWith("KKT:connected=1", reply);
        // The port field names the COM port where the search found the register.
        Assert.Equal("COM7", Field(reply, "port"));
        await _host.Run("disconnect");

        SaveComPort("COM9");
        // With COM9 saved, the search reports failure even though COM7 answers, so COM7 is not
        // expected to be tried in that case.
        Assert.StartsWith("KKTERR:ККМ не найдена ни на одном COM-порту", await _host.Run("connect"));
    }

    [Fact]
    public async Task Connect_saved_uses_the_last_address()
    {
        await Connect();
        await _host.Run("disconnect");
        // The earlier connect saved its address, which connect-saved reuses with no value given.
        Assert.StartsWith("KKT:connected=1", await _host.Run("connect-saved"));
    }

    [Fact]
    public async Task Status_reads_the_register_or_says_disconnected()
    {
        // While disconnected, status is the bare prefix with no further fields.
        Assert.Equal("KKT:connected=0", await _host.Run("status"));
        await Connect();
        var status = await _host.Run("status");
        Assert.StartsWith("KKT:connected=1", status);
        Assert.NotEqual("", Field(status, "fn"));
        Assert.NotEqual("", Field(status, "inn"));
        Assert.NotEqual("", Field(status, "fndays"));
    }

    [Fact]
    public async Task Shift_open_needs_confirm_then_opens_a_new_shift()
    {
        await Connect();
        await EnsureShift(open: false);
        // Without "confirm" the shift is not opened; the same command with it succeeds next.
        Assert.StartsWith("KKTERR:нужно подтверждение", await _host.Run("shift-open"));
        var reply = await _host.Run("shift-open", "confirm");
        Assert.Contains("|done=shift-open", reply);
        Assert.StartsWith("KKTSHIFT:state=open", await _host.Run("shift-check"));
    }

    [Fact]
    public async Task Shift_close_prints_the_z_report_and_closes_the_shift()
    {
        await Connect();
        await EnsureShift(open: true);
        var number = Field(await _host.Run("shift-check"), "num");
        var reply = await _host.Run("shift-close", "confirm");
        Assert.Contains("|done=shift-close|shiftopened=", reply);
        var after = await _host.Run("shift-check");
        Assert.StartsWith("KKTSHIFT:state=closed", after);
        // Closing keeps the shift number: num read before the Z-report equals num after it.
        Assert.Equal(number, Field(after, "num"));
    }

    [Fact]
    public async Task X_report_and_document_copy_print()
    {
        await Connect();
        await EnsureShift(open: true);
        // The X-report needs an open shift, which EnsureShift provides.
        Assert.EndsWith("|done=x-report", await _host.Run("x-report"));
        Assert.Equal("KKTOK:копия последнего документа напечатана.", await _host.Run("doc-copy"));
    }

    [Fact]
    public async Task Shift_check_connects_for_itself_and_lets_go()
    {
        SaveComPort("COM7");
        var reply = await _host.Run("shift-check");
        Assert.Matches(@"^KKTSHIFT:state=(open|closed)\|num=\d+", reply);
        Assert.NotEqual("", Field(reply, "serial"));
        // shift-check opened its own connection through the saved COM7, and it is closed again
        // afterwards.
        Assert.False(TestHost.Module.IsRemoteConnected);
    }

    [Fact]
    public async Task Health_check_reports_a_level_from_the_saved_port()
    {
        SaveComPort("COM7");
        var reply = await _host.Run("health-check");
        Assert.Matches(@"^KKTHEALTH:level=(ok|warn|crit)\|model=", reply);
        Assert.NotEqual("", Field(reply, "fndays"));
        Assert.False(TestHost.Module.IsRemoteConnected);
    }

    [Fact]
    public async Task Block_and_ofd_check_read_the_register_state()
    {
        await Connect();
        var block = await _host.Run("block");
        // Only ok or warn are accepted here, and readat is a time as hh:mm:ss.
        Assert.Matches(@"^KKTBLOCK:state=(ok|warn)\|readat=\d\d:\d\d:\d\d", block);
        Assert.Contains("|diag=", block);
        var ofd = await _host.Run("ofd-check");
        Assert.Matches(@"^KKTOFD:level=(ok|warn)", ofd);
        Assert.NotEqual("", Field(ofd, "ofd"));
    }

    [Fact]
    public async Task Op_reports_the_shift_sums()
    {
        await Connect();
        // Revenue and cash are digits with dots and receipts a whole number. Changes may be empty,
        // and nothing may follow it.
        Assert.Matches(@"^KKTOP:revenue=[\d.]+\|receipts=\d+\|cash=[\d.]+\|changes=[\d.]*$", await _host.Run("op"));
    }

    [Fact]
    public async Task Toilet_code_is_written_replaced_read_and_removed()
    {
        await Connect();
        // Removing first gives a known empty start whatever an earlier run left.
        await _host.Run("toilet-remove");
        Assert.StartsWith("KKTTOILET:found=0", await _host.Run("toilet-get"));
        Assert.StartsWith("KKTOK:", await _host.Run("toilet-set", "1234#"));
        // The second code replaces the first; the read below must return 5678#.
        Assert.StartsWith("KKTOK:", await _host.Run("toilet-set", "5678#"));
        var got = await _host.Run("toilet-get");
        Assert.StartsWith("KKTTOILET:found=1", got);
        Assert.Equal("5678#", Field(got, "code"));
        // The code is also kept in the saved settings, and removing it sets ToiletCode back to
        // null.
        Assert.Equal("5678#", new AppSettingsStore("EvvoDex").Load().ToiletCode);
        Assert.StartsWith("KKTOK:", await _host.Run("toilet-remove"));
        Assert.StartsWith("KKTTOILET:found=0", await _host.Run("toilet-get"));
        Assert.Null(new AppSettingsStore("EvvoDex").Load().ToiletCode);
    }

    [Fact]
    public async Task Licenses_are_read_and_the_register_refuses_every_key()
    {
        await Connect();
        var list = await _host.Run("licenses");
        Assert.StartsWith("KKTLICENSES:count=", list);
        Assert.Equal("0", Field(list, "entered"));
        Assert.StartsWith("KKTERR:", await _host.Run("license-set", "24|ABCDEF0123456789"));
        Assert.StartsWith("KKTERR:", await _host.Run("license-activate-trial"));
        Assert.StartsWith("KKTERR:", await _host.Run("license-activate-3mm"));
        // After every refused key the entered count is still 0, so no refusal leaves a partial
        // license behind.
        Assert.Equal("0", Field(await _host.Run("licenses"), "entered"));
    }

    [Fact]
    public async Task Settings_backup_goes_to_the_host()
    {
        SaveComPort("COM7");
        var reply = await _host.Run("settings-backup");
        Assert.StartsWith("KKTBACKUP:result=ok|count=", reply);
        // The backup needs no prior connect: it goes through the saved COM7, and the host's
        // SaveSettingsBackup writes the file whose path comes back.
        Assert.True(int.Parse(Field(reply, "count")) > 0);
        Assert.True(File.Exists(Field(reply, "file")));
    }

    [Fact]
    public async Task Settings_export_then_import_writes_them_back()
    {
        await Connect();
        var export = await _host.Run("settings-export");
        Assert.StartsWith("KKTSETTINGS:count=", export);
        var count = Field(export, "count");
        Assert.NotNull(_host.SettingsPayload);
        var import = await _host.Run("settings-import");
        // Import reads back what export handed the host, so every exported setting must be
        // written: "count из count".
        Assert.StartsWith($"KKTOK:записано настроек: {count} из {count}.", import);
    }

    [Fact]
    public async Task Settings_import_refuses_a_backup_of_another_platform_or_a_bad_file()
    {
        await Connect();
        await _host.Run("settings-export");
        var json = JsonNode.Parse(_host.SettingsPayload!)!;
        var platform = KktSettingsBackupService.ParseBackupFile(_host.SettingsPayload!).PlatformMajor;
        json["info"]!["Version"] = platform == 5 ? "10.9.0.0" : "5.9.0.0";
        _host.SettingsPayload = json.ToJsonString();
        Assert.StartsWith("KKTERR:файл с кассы платформы", await _host.Run("settings-import"));
        // A lone "{" is not valid JSON and is refused with a different message.
        _host.SettingsPayload = "{";
        Assert.StartsWith("KKTERR:файл настроек не читается", await _host.Run("settings-import"));
    }

    [Fact]
    public async Task Scan_finds_the_register_on_the_local_network()
    {
        var first = Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork);
        // The sweep scans the /24 around this address, so it must be loopback to stay on this
        // machine.
        Assert.True(IPAddress.IsLoopback(first), "the host name must resolve to a loopback address, or scan would sweep a real network");
        // The sweep covers the /24 of that address, which may be 127.0.1.1 (Debian's hosts file): the register stands there.
        var listener = new TcpListener(first, 5555);
        listener.Start();
        // Appending this address makes the register answer there as well. The variable is not
        // restored afterwards.
        Environment.SetEnvironmentVariable("KKT_SIM_ENDPOINTS", Environment.GetEnvironmentVariable("KKT_SIM_ENDPOINTS") + $",{first}:5555");
        try
        {
            var reply = await _host.Run("scan");
            // count=1 expects the sweep to find exactly one device, at that address on port 5555.
            Assert.StartsWith($"KKTSCAN:count=1|dev={first}~5555~", reply);
        }
        finally { listener.Stop(); }
    }
}
