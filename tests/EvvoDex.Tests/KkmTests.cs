/*
 * Runs the KKM service's commands (kkm-poll, kkm-status, kkm-token-get, lite-migrate, night)
 * through the test host against an in-process KKM API server started by each test, then checks the
 * rules behind them: how each completion status is handled, the pending queue and its attempt
 * limits, token format and the settings cipher. Reset runs before and after each test, clearing
 * the service settings, archive, pending queue, Lite folder and the Lite token. Ready prepares the
 * usual case: a connected register with a token, bound on the server, two archived closed days of
 * two checks each and an upload task covering them. Each rule test then sets up failures on the
 * server and polls.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using EvvoDex.Services;
using EvvoDex.Services.KkmApi;
using KkmApiStub;
using Xunit;
using static EvvoDex.Tests.TestHost;

namespace EvvoDex.Tests;

/// <summary>
/// The KKM service's jobs from the plug-in's start against the local KKM server stand-in and the
/// simulated register, then the rules they rest on: completion outcomes, the pending queue, tokens,
/// the settings cipher.
/// </summary>
public class KkmTests : IAsyncLifetime
{
    /// <summary>
    /// The RNM used by the Lite migration; Reset deletes its token so that migration starts without
    /// one.
    /// </summary>
    private const string LiteRnm = "0000000000054321";
    private readonly TestHost _host = new();

    /// <summary>
    /// The current user's roaming application data, where the settings, archive and queue folders
    /// live.
    /// </summary>
    private static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    public async Task InitializeAsync() { await _host.Run("disconnect"); Reset(); }
    public async Task DisposeAsync() { await _host.Run("disconnect"); Reset(); }

    /// <summary>No service settings but the stand-in's address; no archive, queue or Lite folder.</summary>
    private static void Reset()
    {
        foreach (var dir in new[] { "EvvoDex/kkm-pending", "EvvoDex/fn-checks", "EvvoDexLite" })
            if (Directory.Exists(Path.Combine(AppData, dir))) Directory.Delete(Path.Combine(AppData, dir), true);
        File.Delete(Path.Combine(AppData, "EvvoDex", "kkm-service.json"));
        KkmServiceSettingsStore.Update(s => { s.KkmApiEnvironment = TestEnv.KkmUrl; return true; });
        KkmTokenVault.Delete(LiteRnm);
    }

    /// <summary>Connects and returns the register's RNM and INN; the register starts without a token.</summary>
    private async Task<(string Rnm, string Inn)> Connect(string endpoint = TestEnv.Endpoint)
    {
        var reply = await _host.Run("connect", endpoint);
        Assert.StartsWith("KKT:connected=1", reply);
        var rnm = Field(reply, "rnm");
        // Deleting the token makes the register start without one whatever earlier tests stored.
        KkmTokenVault.Delete(rnm);
        return (rnm, Field(reply, "inn"));
    }

    /// <summary>
    /// An upload task for the days from..to, given as yyyy-MM-dd.
    /// </summary>
    private static string Upload(DateTime from, DateTime to) => new JsonObject
    {
        ["type"] = "checks-upload",
        ["from"] = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        ["to"] = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
    }.ToJsonString();

    /// <summary>
    /// A connected register with a token, bound on the stand-in, two closed days of two checks each
    /// in its archive and a checks-upload task for them.
    /// </summary>
    private async Task<(KkmApiServer Server, string Rnm, string Task)> Ready()
    {
        var (rnm, _) = await Connect();
        // A random token so the vault never returns one left from another test.
        Assert.True(KkmTokenVault.Write(rnm, "token-" + Guid.NewGuid().ToString("N"), out _));
        var from = DateTime.Today.AddDays(-2);
        var store = new FnChecksDailyStore(rnm, "EvvoDex");
        // From Today-2 while before today gives two days, so the task covering both holds 2 × 2 =
        // 4 checks, the count asserted in later tests.
        for (var d = from; d < DateTime.Today; d = d.AddDays(1))
            store.WriteDay(d, new JsonObject
            {
                ["date"] = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["partial"] = false,
                ["documents"] = 2,
                ["unread"] = new JsonArray(),
                ["checks"] = new JsonArray(new JsonObject { ["number"] = 1, ["sum"] = 100 }, new JsonObject { ["number"] = 2, ["sum"] = 50 }),
            }.ToJsonString());
        // The caller owns the server and must dispose it.
        var server = await KkmApiServer.StartAsync(TestEnv.KkmUrl);
        server.Bind(rnm);
        // The task covers exactly the two archived days.
        return (server, rnm, server.AddTask(rnm, Upload(from, from.AddDays(1))));
    }

    private async Task<string> Poll()
    {
        var reply = await _host.Run("kkm-poll");
        Assert.StartsWith("KKTKKM:state=", reply);
        return reply;
    }

    /// <summary>
    /// The output that the service sent with its completion, parsed as JSON.
    /// </summary>
    private static JsonNode Output(TaskInfo t) => JsonNode.Parse(t.Output!)!;

    /// <summary>
    /// Results kept for a person to look at after the service gave up or was refused; an empty list
    /// when the pending folder does not exist.
    /// </summary>
    private static string[] Attention(string rnm)
    {
        var dir = KkmPaths.PendingDir(rnm, "EvvoDex");
        return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.attention.json") : [];
    }

    // ---- the jobs ----

    [Fact]
    public async Task Kkm_poll_uploads_checks_defers_a_correction_and_says_off_when_switched_off()
    {
        var (server, rnm, upload) = await Ready();
        await using var _ = server;
        // A correction task with an empty list, polled together with the upload.
        var correction = server.AddTask(rnm, """{"type":"correction-checks","checks":[]}""");

        // One poll answers the upload and only takes the correction.
        Assert.StartsWith("KKTKKM:state=online|done=1|deferred=1|", await Poll());
        var t = server.FindTask(upload)!;
        Assert.Equal("completed", t.State);
        Assert.Equal("success", (string?)Output(t)["state"]);
        // Two archived days of two checks each.
        Assert.Equal(4, (int)Output(t)["checksCount"]!);
        var file = JsonNode.Parse(t.File!)!;
        Assert.Equal(rnm, (string?)file["rnm"]);
        Assert.Equal(4, file["checks"]!.AsArray().Count);
        // The file name carries the RNM and the task's first and last day.
        Assert.Equal($"checks_{rnm}_{DateTime.Today.AddDays(-2):yyyy-MM-dd}_{DateTime.Today.AddDays(-1):yyyy-MM-dd}.json", t.FileName);
        // The correction is taken but not answered; it waits in the deferred list.
        Assert.Equal("taken", server.FindTask(correction)!.State);
        Assert.Equal(correction, Assert.Single(KkmService.LoadDeferredTasks(rnm)).Id);

        // With the service switched off, a poll reports off and answers nothing.
        KkmServiceSettingsStore.Update(s => { s.KkmApiEnabled = false; return true; });
        Assert.StartsWith("KKTKKM:state=off|done=0|", await Poll());
    }

    [Fact]
    public async Task Kkm_status_reports_no_token_not_bound_online_and_a_refused_token()
    {
        var (rnm, inn) = await Connect();
        await using var server = await KkmApiServer.StartAsync(TestEnv.KkmUrl);

        // With no token the register is never sent to the server, which therefore knows no
        // register.
        Assert.StartsWith($"KKTKKM:state=notoken|token=0|rnm={rnm}|inn={inn}|enabled=1", await _host.Run("kkm-status"));
        Assert.Empty(server.Registers());

        // Once a token exists, the status call makes the register known to the server by that
        // token, but not yet bound.
        KkmTokenVault.Write(rnm, "first-token-1234", out _);
        Assert.StartsWith("KKTKKM:state=notbound|token=1|", await _host.Run("kkm-status"));
        Assert.Equal("first-token-1234", server.Registers().Single().Token);

        server.Bind(rnm);
        Assert.StartsWith("KKTKKM:state=online|token=1|", await _host.Run("kkm-status"));

        // A different token than the one the server holds is refused, and the HTTP 401 shows up in
        // the note.
        KkmTokenVault.Write(rnm, "other-token-5678", out _);
        var refused = await _host.Run("kkm-status");
        Assert.StartsWith("KKTKKM:state=error|token=1|", refused);
        Assert.Contains("401", Field(refused, "note"));
    }

    [Fact]
    public async Task Kkm_token_get_gives_the_registers_token_and_its_hash()
    {
        // Before any connection both RNM and token are empty, and a note explains why.
        Assert.StartsWith("KKTTOKEN:rnm=|token=|note=", await _host.Run("kkm-token-get"));
        var (rnm, _) = await Connect();
        Assert.StartsWith($"KKTTOKEN:rnm={rnm}|token=|note=", await _host.Run("kkm-token-get"));

        const string token = "Zm9vYmFyLXRva2VuLTEyMzQ1";
        KkmTokenVault.Write(rnm, token, out _);
        // The hash is the first eight uppercase hex digits of the SHA-256 of the token's UTF-8
        // bytes.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)))[..8];
        Assert.Equal($"KKTTOKEN:rnm={rnm}|token={token}|hash={hash}", await _host.Run("kkm-token-get"));
    }

    [Fact]
    public async Task Lite_migrate_moves_the_lite_token_and_archive_days_or_says_nolite()
    {
        // Without a Lite folder nothing is moved and every count is zero.
        Assert.StartsWith("KKTMIGRATE:result=nolite|token=0|days=0|pending=0|", await _host.Run("lite-migrate"));

        var lite = Path.Combine(AppData, "EvvoDexLite");
        var days = Directory.CreateDirectory(Path.Combine(lite, "fn-checks", LiteRnm)).FullName;
        foreach (var day in new[] { "2026-01-10", "2026-01-11" })
            File.WriteAllText(Path.Combine(days, day + ".json"), """{"partial":false,"checks":[]}""");
        // A .tmp file beside the two day files is not counted, so only two days move.
        File.WriteAllText(Path.Combine(days, "2026-01-12.json.tmp"), "{");
        // Lite's settings: sealed with the shared key, the register and its token in the old plain map.
        const string token = "lite-token-0123456789abcdef";
        var settings = new JsonObject
        {
            ["KkmApiLastKkt"] = new JsonObject { ["Rnm"] = LiteRnm, ["Inn"] = "7701234567" },
            ["KkmApiEnvironment"] = TestEnv.KkmUrl,
            ["KkmApiTokens"] = new JsonObject { [LiteRnm] = token },
        };
        // Lite's settings are written sealed with the shared fixed key, with the token in the
        // plain map keyed by RNM.
        File.WriteAllText(Path.Combine(lite, "settings.json"), AesGcmCipher.Encrypt(settings.ToJsonString(), AesGcmCipher.FixedKey));

        var reply = await _host.Run("lite-migrate");
        Assert.StartsWith("KKTMIGRATE:result=ok|token=1|days=2|pending=0|", reply);
        Assert.Equal(LiteRnm, Field(reply, "rnm"));
        // The token moves from Lite's plain map into the vault.
        Assert.Equal(KkmTokenVault.ReadResult.Found, KkmTokenVault.TryRead(LiteRnm, out var moved, out _));
        Assert.Equal(token, moved);
        var module = Path.Combine(AppData, "EvvoDex", "fn-checks", LiteRnm);
        Assert.Equal(["2026-01-10.json", "2026-01-11.json"], Directory.GetFiles(module).Select(Path.GetFileName).Order());
        var kkm = KkmServiceSettingsStore.Load();
        Assert.Equal(LiteRnm, kkm.KkmApiLastKkt?.Rnm);
        // The settings keep only a fingerprint of the token, keyed by RNM.
        Assert.Equal(KkmService.TokenFingerprint(LiteRnm, token), kkm.KkmApiTokenHashes[LiteRnm]);
        Assert.Equal(TestEnv.KkmUrl, kkm.KkmApiEnvironment);
    }

    [Fact]
    public async Task Night_closes_the_shift_syncs_the_archive_runs_the_tasks_and_reads_the_final_state()
    {
        // A COM port and USB mode are saved first; Connect is then called with an empty endpoint.
        new AppSettingsStore("EvvoDex").Update(s => { s.LastComPort = "COM7"; s.LastConnectionMode = "USB"; return true; });
        var (rnm, _) = await Connect("");
        // Opens a shift if none is open, so the night run has one to close.
        if ((await _host.Run("shift-check")).StartsWith("KKTSHIFT:state=closed"))
            Assert.Contains("|done=", await _host.Run("shift-open", "confirm"));
        // Disconnecting leaves the night run to open its own connection.
        await _host.Run("disconnect");
        await using var server = await KkmApiServer.StartAsync(TestEnv.KkmUrl);
        server.Bind(rnm);
        var yesterday = DateTime.Today.AddDays(-1);
        var task = server.AddTask(rnm, Upload(yesterday, yesterday));

        // The reply must show the shift closed, yesterday's archive ready, one task done, nothing
        // blocked and the register connected during the run.
        var reply = await _host.Run("night", "budget=5");
        Assert.StartsWith("KKTNIGHT:result=ok|z=closed|", reply);
        Assert.Contains("вчера готов", Field(reply, "archive"));
        Assert.Equal("1", Field(reply, "tasks"));
        Assert.Equal("", Field(reply, "blocked"));
        Assert.Equal("1", Field(reply, "connected"));
        // After the run the module is no longer connected to the register.
        Assert.False(TestHost.Module.IsRemoteConnected);

        // Yesterday's file is complete, because closing the shift finished that day.
        Assert.True(FnChecksDailyStore.IsFileComplete(new FnChecksDailyStore(rnm, "EvvoDex").DayPath(yesterday)));
        var t = server.FindTask(task)!;
        Assert.Equal("completed", t.State);
        Assert.True((int)Output(t)["checksCount"]! > 0);
        Assert.NotNull(t.File);
        // The run made the register's token, and the stand-in knows the register by it.
        Assert.Equal(KkmTokenVault.ReadResult.Found, KkmTokenVault.TryRead(rnm, out var token, out _));
        Assert.Equal(token, server.Registers().Single(r => r.Rnm == rnm).Token);
        // The outcome is saved in the service settings and read back here.
        Assert.StartsWith("Готово.", KkmServiceSettingsStore.Load().NightRunLastResult);
    }

    // ---- the rules ----

    [Fact]
    public async Task A_409_on_completion_counts_as_delivered()
    {
        var (server, rnm, task) = await Ready();
        await using var _ = server;
        // The server takes the result but answers 409; the service counts it as delivered, so
        // nothing stays pending and no attention file is made.
        server.FailCompletes(409, "конфликт", accept: true);
        Assert.StartsWith("KKTKKM:state=online|done=1|", await Poll());
        Assert.Equal("completed", server.FindTask(task)!.State);
        Assert.Equal(0, KkmService.CountPending(rnm));
        Assert.Empty(Attention(rnm));
    }

    [Fact]
    public async Task A_file_refused_with_413_is_answered_with_an_error_without_it_and_kept_for_attention()
    {
        var (server, rnm, task) = await Ready();
        await using var _ = server;
        // A ten-byte limit makes the server refuse the file with 413.
        server.MaxFileSize = 10;
        await Poll();
        var t = server.FindTask(task)!;
        Assert.Equal("completed", t.State);
        // The task is still completed, with an error output and no file.
        Assert.Null(t.File);
        Assert.Equal("error", (string?)Output(t)["state"]);
        Assert.Equal(0, KkmService.CountPending(rnm));
        var attention = JsonNode.Parse(File.ReadAllText(Assert.Single(Attention(rnm))))!;
        Assert.Equal(413, (int)attention["httpStatus"]!);
        // The attention file keeps the status and the output that was meant for the task.
        Assert.Equal(4, (int)attention["output"]!["checksCount"]!);
    }

    [Fact]
    public async Task A_429_on_completion_is_retried()
    {
        var (server, rnm, task) = await Ready();
        await using var _ = server;
        // Two 429 replies, then success, all within the same poll.
        server.FailCompletes(429, "слишком часто", count: 2);
        Assert.StartsWith("KKTKKM:state=online|done=1|", await Poll());
        Assert.NotNull(server.FindTask(task)!.File);
        Assert.Equal(0, KkmService.CountPending(rnm));
    }

    [Fact]
    public async Task A_5xx_keeps_the_result_for_the_next_run_and_a_failing_flush_stops_the_run()
    {
        var (server, rnm, first) = await Ready();
        await using var _ = server;
        // Three 503 replies: the poll reports error and the task stays taken, with its result
        // queued.
        server.FailCompletes(503, "сервис перегружен", count: 3);
        Assert.StartsWith("KKTKKM:state=error|done=1|", await Poll());
        Assert.Equal("taken", server.FindTask(first)!.State);
        Assert.Equal(1, KkmService.CountPending(rnm));
        // The next run sends it, the file rebuilt from the archive.
        Assert.StartsWith("KKTKKM:state=online|", await Poll());
        var t = server.FindTask(first)!;
        Assert.Equal("completed", t.State);
        Assert.Equal(4, (int)Output(t)["checksCount"]!);
        Assert.Equal(4, JsonNode.Parse(t.File!)!["checks"]!.AsArray().Count);
        Assert.Equal(0, KkmService.CountPending(rnm));

        // A result kept after a 403 (the service took it, the reply was lost) meets a 5xx when
        // flushed: that run takes no new task; the next one finds it delivered and goes on.
        var yesterday = DateTime.Today.AddDays(-1);
        // A new task whose completion the server takes but answers 403, so the service keeps it as
        // pending.
        server.AddTask(rnm, Upload(yesterday, yesterday));
        server.FailCompletes(403, "доступ закрыт", accept: true);
        await Poll();
        Assert.Equal(1, KkmService.CountPending(rnm));
        var next = server.AddTask(rnm, Upload(yesterday, yesterday));
        // With the queued result failing on flush, the run takes no new task and the next task
        // stays queued.
        server.FailCompletes(500, "сбой");
        Assert.StartsWith("KKTKKM:state=error|done=0|", await Poll());
        Assert.Equal("queued", server.FindTask(next)!.State);
        // This run finds the kept result already delivered, then takes and completes the next
        // task.
        Assert.StartsWith("KKTKKM:state=online|done=1|", await Poll());
        Assert.Equal("completed", server.FindTask(next)!.State);
        Assert.Equal(0, KkmService.CountPending(rnm));
    }

    [Fact]
    public async Task A_result_refused_10_times_or_for_2_days_is_given_up_with_an_error()
    {
        var (server, rnm, task) = await Ready();
        await using var _ = server;
        // Eleven refusals, so the completion still fails on the run that reaches the limit.
        server.FailCompletes(400, "итог не принят", count: 11);
        // Ten polls: the first try and nine counted failures leave the result pending.
        for (var i = 0; i < 10; i++) await Poll();   // the first try, then 9 counted failures
        Assert.Equal(1, KkmService.CountPending(rnm));
        Assert.Equal("taken", server.FindTask(task)!.State);
        await Poll();                                 // the 10th counted failure
        var t = server.FindTask(task)!;
        // Once given up, the task is answered with an error and no file, and the result moves to
        // attention.
        Assert.Equal("error", (string?)Output(t)["state"]);
        Assert.Null(t.File);
        Assert.Equal(0, KkmService.CountPending(rnm));
        Assert.Single(Attention(rnm));

        var late = server.AddTask(rnm, Upload(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1)));
        // Two refusals for a second task: its first poll fails and the result stays pending.
        server.FailCompletes(400, "итог не принят", count: 2);
        await Poll();
        Assert.Equal(1, KkmService.CountPending(rnm));
        // One counted failure, the first of them two days ago.
        var marker = Path.Combine(KkmPaths.PendingDir(rnm, "EvvoDex"), KkmService.SafeTaskId(late) + ".attempts");
        // The marker records one failure whose first attempt was two days and one minute ago, just
        // past the two-day limit, so the next failure gives up although the count is far below
        // ten.
        File.WriteAllText(marker, "1|" + DateTime.Now.AddDays(-2).AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        await Poll();
        Assert.Equal("error", (string?)Output(server.FindTask(late)!)["state"]);
        Assert.Equal(0, KkmService.CountPending(rnm));
        Assert.Equal(2, Attention(rnm).Length);
    }

    [Fact]
    public void Tokens_are_8_to_512_characters_without_whitespace()
    {
        // Eight and 512 characters are accepted, 7 and 513 are not, and any whitespace is refused.
        Assert.True(KkmService.IsValidToken("12345678"));
        Assert.True(KkmService.IsValidToken(new string('x', 512)));
        Assert.False(KkmService.IsValidToken("1234567"));
        Assert.False(KkmService.IsValidToken(new string('x', 513)));
        Assert.False(KkmService.IsValidToken("1234 5678"));
    }

    [Fact]
    public void The_settings_cipher_round_trips_refuses_tampering_and_plain_json_is_still_read()
    {
        const string text = """{"note":"привет"}""";
        var sealedText = AesGcmCipher.Encrypt(text, AesGcmCipher.FixedKey);
        // IsEncrypted tells sealed text from plain JSON.
        Assert.True(AesGcmCipher.IsEncrypted(sealedText));
        Assert.False(AesGcmCipher.IsEncrypted(text));
        Assert.Equal(text, AesGcmCipher.Decrypt(sealedText, AesGcmCipher.FixedKey));
        // A wrong 32-byte key yields null instead of throwing.
        Assert.Null(AesGcmCipher.Decrypt(sealedText, new byte[32]));
        var bytes = Convert.FromBase64String(sealedText);
        // Flipping one bit in the decoded sealed bytes must make the authenticated decryption fail
        // and return null.
        bytes[14] ^= 1;
        var tampered = Convert.ToBase64String(bytes);
        Assert.Null(AesGcmCipher.Decrypt(tampered, AesGcmCipher.FixedKey));

        // kkm-service.json: plain JSON is read; a sealed file that does not open is a read failure
        // that nothing is written over.
        var kkmPath = Path.Combine(AppData, "EvvoDex", "kkm-service.json");
        File.WriteAllText(kkmPath, $$"""{"KkmApiEnabled":false,"KkmApiEnvironment":"{{TestEnv.KkmUrl}}"}""");
        // Plain JSON in kkm-service.json is read without a read failure.
        var plain = KkmServiceSettingsStore.Load();
        Assert.False(plain.IsReadFailure);
        Assert.False(plain.KkmApiEnabled);
        File.WriteAllText(kkmPath, tampered);
        // A sealed file that cannot be opened is reported as a read failure.
        Assert.True(KkmServiceSettingsStore.Load().IsReadFailure);
        // Update refuses to save over a file that failed to read, so the file stays as it was.
        Assert.False(KkmServiceSettingsStore.Update(s => { s.KkmApiEnabled = true; return true; }));
        Assert.Equal(tampered, File.ReadAllText(kkmPath));

        // settings.json: plain JSON is read and saved back sealed.
        var appPath = Path.Combine(AppData, "EvvoDex", "settings.json");
        File.WriteAllText(appPath, """{"LastIpAddress":"127.0.0.9"}""");
        try
        {
            // Loading plain app settings saves them back sealed with the fixed key.
            Assert.Equal("127.0.0.9", new AppSettingsStore("EvvoDex").Load().LastIpAddress);
            var saved = File.ReadAllText(appPath);
            Assert.True(AesGcmCipher.IsEncrypted(saved));
            Assert.Contains("127.0.0.9", AesGcmCipher.Decrypt(saved, AesGcmCipher.FixedKey));
        }
        finally { File.Delete(appPath); }
    }
}
