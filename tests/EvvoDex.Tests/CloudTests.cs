using System.Globalization;
using System.Text.Json;
using CloudTables;
using EvvoDex.Models;
using EvvoDex.Services;
using Xunit;
using static EvvoDex.Tests.TestHost;

namespace EvvoDex.Tests;

/// <summary>What the plug-in reports to the cloud tables, from its start against the simulated register and the
/// local table server, and the rules the reports rest on.</summary>
public class CloudTests : IAsyncLifetime
{
    // The table numbers of the embedded kkt-baserow.json (the test file overrides only url and token).
    private const int Info = 101, License = 102, ButtonLog = 103, Unread = 104, Errors = 105;
    private static readonly string QueueFile =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvvoDex", "cloud-queue", "KKT_Errors.jsonl");
    private static int _lastPort = 6100;
    private readonly TestHost _host = new();

    public async Task InitializeAsync() => await _host.Run("disconnect");

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("KKT_SIM_NO_PAPER", null);
        await _host.Run("disconnect");
    }

    private static Task<CloudTablesServer> Cloud() => CloudTablesServer.StartAsync(TestEnv.CloudToken, TestEnv.CloudUrl);

    private static List<Dictionary<string, string>> Of(CloudTablesServer cloud, int table, string rnm) =>
        cloud.Rows(table).Where(r => r.GetValueOrDefault("РНМ") == rnm).ToList();

    /// <summary>Connects to a register of the test's own at a new endpoint: a new RNM, so the per-RNM
    /// 15-minute throttle of KKT_Info and the error dedup start afresh whatever ran before.</summary>
    private async Task<(string Endpoint, string Rnm)> ConnectNew()
    {
        var endpoint = "127.0.0.1:" + Interlocked.Increment(ref _lastPort);
        Environment.SetEnvironmentVariable("KKT_SIM_ENDPOINTS", Environment.GetEnvironmentVariable("KKT_SIM_ENDPOINTS") + "," + endpoint);
        var reply = await _host.Run("connect", endpoint);
        Assert.StartsWith("KKT:connected=1", reply);
        return (endpoint, Field(reply, "rnm"));
    }

    /// <summary>The cloud is written in the background: waits up to 10 s for a value.</summary>
    private static async Task<T> Eventually<T>(Func<T?> probe) where T : class
    {
        for (var until = DateTime.UtcNow.AddSeconds(10); ; await Task.Delay(50))
            if (probe() is { } value) return value;
            else if (DateTime.UtcNow > until) throw new TimeoutException("the cloud write did not arrive");
    }

    private static Task Eventually(Func<bool> probe) => Eventually(() => probe() ? "" : null);

    [Fact]
    public async Task A_driver_error_reaches_KKT_Errors_through_the_queue_which_keeps_it_while_the_cloud_is_down()
    {
        var (endpoint, rnm) = await ConnectNew();
        Environment.SetEnvironmentVariable("KKT_SIM_NO_PAPER", endpoint);
        Assert.StartsWith("KKTERR:X-отчёт не напечатан", await _host.Run("x-report"));

        // No cloud: the error waits in the queue file, and a flush leaves it there.
        await Eventually(() => File.Exists(QueueFile) && File.ReadAllText(QueueFile).Contains(rnm));
        await KktCloudStore.Shared.FlushQueuesAsync(_ => { });
        Assert.Contains(rnm, File.ReadAllText(QueueFile));

        // The next flush, after block's update of KKT_Info, sends it.
        await using var cloud = await Cloud();
        Assert.StartsWith("KKTBLOCK:state=noprint", await _host.Run("block"));
        var row = await Eventually(() => Of(cloud, Errors, rnm).SingleOrDefault());
        Assert.Equal(("X-отчёт", "44", "Нет бумаги", "Вставьте новый рулон чековой ленты."),
            (row["Операция"], row["Код"], row["Ошибка"], row["Что делать"]));
        Assert.Equal("7701234567", row["ИНН"]);
        await Eventually(() => !File.Exists(QueueFile) || !File.ReadAllText(QueueFile).Contains(rnm));
    }

    [Fact]
    public async Task Health_check_and_block_create_the_info_row_then_write_it_again_only_when_something_changed()
    {
        await using var cloud = await Cloud();
        // The administrator's table has the columns for the register's fields.
        cloud.AddRow(Info, KktCloudStore.ExtraFields(new KktSnapshot(), "").ToDictionary(f => f.Key, _ => ""));
        var (endpoint, rnm) = await ConnectNew();

        Assert.StartsWith("KKTHEALTH:", await _host.Run("health-check"));
        var first = await Eventually(() => Of(cloud, Info, rnm).SingleOrDefault(r => r["Статус ККМ"].Length > 0));
        Assert.Equal(("Симулятор 30Ф", "7701234567", "Нет"), (first["Модель"], first["ИНН"], first["Смена истекла"]));
        Assert.StartsWith("ОК\n", first["Статус ККМ"]);

        // block within 15 minutes, and the night's forced report of an unchanged register, write nothing
        // (a write would stamp a later second in «Обновлено»).
        await Task.Delay(1100);
        Assert.StartsWith("KKTBLOCK:state=ok", await _host.Run("block"));
        Assert.StartsWith("KKTNIGHT:", await _host.Run("night"));
        await Task.Delay(1000);
        Assert.Equal(first, Of(cloud, Info, rnm).Single());

        // Out of paper: the next night writes the new status.
        Environment.SetEnvironmentVariable("KKT_SIM_NO_PAPER", endpoint);
        Assert.StartsWith("KKT:connected=1", await _host.Run("connect", endpoint));
        Assert.StartsWith("KKTNIGHT:", await _host.Run("night"));
        var changed = await Eventually(() => Of(cloud, Info, rnm).SingleOrDefault(r => r["Статус ККМ"].StartsWith("НЕ ПЕЧАТАЕТ")));
        Assert.Contains("Нет бумаги", changed["Статус ККМ"]);
        Assert.NotEqual(first["Обновлено"], changed["Обновлено"]);
    }

    [Fact]
    public async Task Op_docs_export_and_night_send_the_unread_days_and_the_months_button_counts()
    {
        await using var cloud = await Cloud();
        var (_, rnm) = await ConnectNew();
        string Day(int daysAgo) => DateTime.Today.AddDays(-daysAgo).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        cloud.AddRow(Unread, new() { ["РНМ"] = rnm, ["Дата"] = Day(30), ["Не прочитано чеков"] = "2" });

        // op: no day of the (still empty) archive has unread checks, so the old day is closed.
        Assert.StartsWith("KKTOP:", await _host.Run("op"));
        var closed = Assert.Single(Of(cloud, Unread, rnm));
        Assert.Equal(("0", "чеки дочитаны, проблемы нет"), (closed["Не прочитано чеков"], closed["Проблема"]));

        // docs-export reads the drive: the damaged receipt's day has one unread check.
        Assert.StartsWith("KKTDOCS:", await _host.Run("docs-export"));
        var unread = Assert.Single(Of(cloud, Unread, rnm), r => r["Дата"] == Day(3));
        Assert.Equal("1", unread["Не прочитано чеков"]);
        Assert.Equal(2, Of(cloud, Unread, rnm).Count);

        // night: the month's counters from the settings go to KKT_Log.
        var month = DateTime.Now.ToString("yyyy-MM");
        var settings = new AppSettingsStore("EvvoDex");
        settings.Update(s => { s.CloseShiftCounts[month] = 2; s.PrintLastDocCopyCounts[month] = 1; return true; });
        try
        {
            Assert.StartsWith("KKTNIGHT:", await _host.Run("night"));
            var row = Assert.Single(Of(cloud, ButtonLog, rnm));
            Assert.Equal((month, "2", "1"), (row["Месяц"], row["Закрытий смены"], row["Копий последнего"]));
            Assert.Equal(2, Of(cloud, Unread, rnm).Count);
        }
        finally { settings.Update(s => s.CloseShiftCounts.Remove(month) | s.PrintLastDocCopyCounts.Remove(month)); }
    }

    [Fact]
    public void The_override_file_moves_the_cloud_only_to_https_or_to_plain_http_on_loopback()
    {
        var file = Path.Combine(Path.GetDirectoryName(typeof(KktCloudStore).Assembly.Location)!, "kkt-baserow.json");
        var saved = File.ReadAllText(file);
        string UrlWith(string url)
        {
            File.WriteAllText(file, JsonSerializer.Serialize(new { url, token = TestEnv.CloudToken }));
            return new KktCloudStore().Url;
        }
        try
        {
            Assert.Equal("https://cloud.example.org", UrlWith("https://cloud.example.org/"));
            Assert.Equal("http://localhost:8080", UrlWith("http://localhost:8080"));
            foreach (var refused in new[] { "http://10.0.0.5", "ftp://127.0.0.1", "127.0.0.1:443" })
                Assert.Equal("https://kkt-cloud.example", UrlWith(refused));
        }
        finally
        {
            File.WriteAllText(file, saved);
            _ = new KktCloudStore();   // the static host goes back to the local server
        }
    }

    [Fact]
    public async Task The_licence_row_decides_activation_and_a_missing_row_or_blank_cells_count_as_activated()
    {
        await using var cloud = await Cloud();
        var store = new KktCloudStore();
        async Task<(string, string, string)> Licence(string rnm)
        {
            var row = await store.FindOrCreateByRnmAsync(rnm, new KktSnapshot { KktRegNumber = rnm }, _ => { });
            return (row!.Activation, row.Subscription, row.SubscriptionEndDate);
        }
        cloud.AddRow(License, new() { ["РНМ"] = "lic-blank", ["Активация"] = " ", ["Подписка"] = "" });
        cloud.AddRow(License, new() { ["РНМ"] = "lic-no", ["Активация"] = "Да", ["Подписка"] = "Нет" });
        cloud.AddRow(License, new() { ["РНМ"] = "lic-no", ["Активация"] = "Нет", ["Подписка"] = "Да", ["Срок подписки до"] = "31.12.2030" });

        Assert.Equal(("Да", "Нет", ""), await Licence("lic-none"));
        Assert.Equal(("Да", "Нет", ""), await Licence("lic-blank"));
        Assert.Equal(("Нет", "Да", "31.12.2030"), await Licence("lic-no"));   // of two rows, the newest
    }

    [Fact]
    public async Task A_saved_pc_time_more_than_five_minutes_ahead_means_the_clock_was_turned_back_and_stays_saved()
    {
        await using var cloud = await Cloud();
        var store = new KktCloudStore();
        string At(int minutes) => DateTime.Now.AddMinutes(minutes).ToString("dd.MM.yyyy HH:mm:ss");
        var ahead = At(10);
        cloud.AddRow(Info, new() { ["РНМ"] = "clock-ahead", ["Время ПК"] = ahead });
        cloud.AddRow(Info, new() { ["РНМ"] = "clock-near", ["Время ПК"] = At(3) });
        async Task<SheetRowData> Find(string rnm, KktSnapshot? snap = null) =>
            (await store.FindOrCreateByRnmAsync(rnm, snap ?? new KktSnapshot(), _ => { }))!;

        Assert.False((await Find("clock-near")).ClockTampered);
        var snap = new KktSnapshot { KktRegNumber = "clock-ahead", Inn = "7701234567" };
        var row = await Find("clock-ahead", snap);
        Assert.True(row.ClockTampered);
        Assert.Equal(ahead, row.PcTime);

        // While the clock is behind, the register's data are written but the saved PC time is kept.
        Assert.True(await store.UpdateDeviceDataIfChangedAsync(row.SheetRow, snap, null, row.ClockTampered, _ => { }));
        var saved = Assert.Single(Of(cloud, Info, "clock-ahead"));
        Assert.Equal(("7701234567", ahead), (saved["ИНН"], saved["Время ПК"]));
    }

    [Fact]
    public async Task A_registers_rows_are_read_past_the_first_page()
    {
        await using var cloud = await Cloud();
        var store = new KktCloudStore();
        var snap = new KktSnapshot { KktRegNumber = "paging", Inn = "7701234567" };
        for (int year = 1801; year <= 2050; year++)   // 250 older months fill the first page of 200
            cloud.AddRow(ButtonLog, new() { ["РНМ"] = "paging", ["Месяц"] = $"{year}-01", ["Закрытий смены"] = "1", ["Копий последнего"] = "0" });
        int id = cloud.AddRow(ButtonLog, new() { ["РНМ"] = "paging", ["Месяц"] = "2051-01", ["Закрытий смены"] = "4", ["Копий последнего"] = "1" });

        Dictionary<string, int> Month(int n) => new() { ["2051-01"] = n };
        Assert.True(await store.SyncButtonStatsToLogAsync(snap, Month(4), Month(1), _ => { }));
        Assert.True(await store.SyncButtonStatsToLogAsync(snap, Month(5), Month(1), _ => { }));
        var rows = Of(cloud, ButtonLog, "paging");
        Assert.Equal(251, rows.Count);   // found on the second page: patched, not added again
        Assert.Equal("5", rows.Single(r => r["id"] == id.ToString())["Закрытий смены"]);
    }

    [Fact]
    public async Task The_same_error_goes_to_KKT_Errors_once_in_ten_minutes()
    {
        await using var cloud = await Cloud();
        var store = new KktCloudStore();
        var snap = new KktSnapshot { KktRegNumber = "dedup" };
        Task Report(string stage, int code, string text) => store.ReportErrorAsync(snap, null, stage, code, text, "", "тест", _ => { });

        await Report("X-отчёт", 44, "Нет бумаги");
        await Report("X-отчёт", 44, "Нет бумаги");
        Assert.Single(Of(cloud, Errors, "dedup"));
        await Report("X-отчёт", 45, "Нет бумаги");
        Assert.Equal(2, Of(cloud, Errors, "dedup").Count);
    }
}
