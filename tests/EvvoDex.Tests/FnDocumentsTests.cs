/*
 * Runs the fiscal drive's receipt commands (checks-last, checks-fn, docs-export) through the test
 * host on a connected register, then checks the daily archive and its documents mirror directly.
 * Every test starts and ends disconnected. The expected counts come from the register's data as
 * these assertions read it: receipt days from six days ago to yesterday, one of them without
 * receipts, and a single damaged receipt three days ago. ChecksFn checks that the count in the
 * reply, the file's checksCount and its array length agree, then removes the file so no test
 * leaves output behind.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using EvvoDex.Services;
using EvvoDex.Services.KkmApi;
using Xunit;
using static EvvoDex.Tests.TestHost;

namespace EvvoDex.Tests;

/// <summary>The jobs that read the fiscal drive's receipts, from the plug-in's start, and the rules they rest on.</summary>
public class FnDocumentsTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own host.
    /// </summary>
    private readonly TestHost _host = new();
    /// <summary>
    /// Folder under the machine-wide application data where checks-fn must save its file; ChecksFn
    /// asserts the file lies directly in it.
    /// </summary>
    private static readonly string ChecksDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanmerex", "kkt-checks");

    /// <summary>
    /// Disconnecting first means a connection left open elsewhere cannot change what the next
    /// command sees.
    /// </summary>
    public async Task InitializeAsync() => await _host.Run("disconnect");
    public async Task DisposeAsync() => await _host.Run("disconnect");

    private async Task<string> Connect()
    {
        // Connect sends the shared test endpoint; the register's RNM is read from the reply's rnm
        // field.
        var reply = await _host.Run("connect", TestEnv.Endpoint);
        Assert.StartsWith("KKT:connected=1", reply);
        return Field(reply, "rnm");
    }

    /// <summary>
    /// Receipt numbers in file order; the tests compare these arrays in order, so ordering is part
    /// of what they check.
    /// </summary>
    private static int[] Numbers(JsonObject json) => json["checks"]!.AsArray().Select(c => (int)c!["number"]!).ToArray();

    /// <summary>
    /// Parses the exact local timestamp with seconds and keeps only the date, so a check stamped at
    /// 23:59:59 still counts for its own day when compared with days built from DateTime.Today.
    /// </summary>
    private static DateTime Date(JsonNode check) =>
        DateTime.ParseExact((string)check["dateTime"]!, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture).Date;

    /// <summary>
    /// The yyyy-MM-dd form that checks-fn period arguments and the archive's file names use.
    /// </summary>
    private static string Iso(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>checks-fn with a value: the reply and the file it saved (the file is then deleted).</summary>
    private async Task<(string Reply, JsonObject File)> ChecksFn(string value)
    {
        // The count is checked by its prefix only; the rest of the reply is read field by field.
        var reply = await _host.Run("checks-fn", value);
        Assert.StartsWith("KKTCHECKS:count=", reply);
        // The reply names the saved file's full path.
        var file = Field(reply, "file");
        try
        {
            Assert.Equal(ChecksDir, Path.GetDirectoryName(file));
            var json = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
            // Three counts must agree: the reply's count, checksCount in the file, and the number
            // of entries in checks.
            Assert.Equal(int.Parse(Field(reply, "count")), (int)json["checksCount"]!);
            Assert.Equal((int)json["checksCount"]!, json["checks"]!.AsArray().Count);
            return (reply, json);
        }
        finally
        {
            // Runs even when an assertion above failed, so a failing test leaves no file behind.
            File.Delete(file);
            // Tries to remove the checks folder and then its parent. Directory.Delete throws
            // IOException for a folder that is not empty, and DirectoryNotFoundException, also an
            // IOException, for one already gone; both are ignored.
            foreach (var dir in new[] { ChecksDir, Path.GetDirectoryName(ChecksDir)! })
                try { Directory.Delete(dir); } catch (IOException) { }   // only if nothing else is left there
        }
    }

    [Fact]
    public async Task Checks_last_hands_the_host_the_last_ten_or_n_checks_and_refuses_0_and_51()
    {
        await Connect();
        // With no argument checks-last returns ten checks, and hands them to the host as a payload
        // instead of a file.
        var ten = await _host.Run("checks-last");
        Assert.StartsWith("KKTCHECKS:count=10|scanned=", ten);
        var tenJson = JsonNode.Parse(_host.ChecksPayload!)!.AsObject();
        Assert.Equal(10, (int)tenJson["checksCount"]!);
        var numbers = Numbers(tenJson);
        Assert.Equal(10, numbers.Length);
        // The ten numbers must already be in ascending order.
        Assert.Equal(numbers.Order(), numbers);

        Assert.StartsWith("KKTCHECKS:count=3|", await _host.Run("checks-last", "3"));
        var three = JsonNode.Parse(_host.ChecksPayload!)!.AsObject();
        Assert.Equal(3, (int)three["last"]!);
        // Three checks equal the last three of the ten, so both calls count back from the newest
        // check.
        Assert.Equal(numbers[^3..], Numbers(three));

        // Only the error prefix is compared; 0 and 51 are the values refused here.
        Assert.StartsWith("KKTERR:сколько чеков выгружать", await _host.Run("checks-last", "0"));
        Assert.StartsWith("KKTERR:сколько чеков выгружать", await _host.Run("checks-last", "51"));
    }

    [Fact]
    public async Task Checks_fn_saves_all_a_period_or_the_last_n_to_a_file_and_refuses_a_malformed_value()
    {
        await Connect();
        var (_, all) = await ChecksFn("all");
        // More than ten checks shows that "all" is not capped at checks-last's default.
        Assert.True(all["checks"]!.AsArray().Count > 10);
        Assert.NotEmpty(all["unread"]!.AsArray());   // the drive's damaged receipt is listed, not dropped
        // checks-fn also hands its result to the host, as well as saving the file.
        Assert.NotNull(_host.ChecksPayload);

        var day = DateTime.Today.AddDays(-4);
        // Both ends of a period are inclusive: a two-day period from four days ago must return
        // exactly the checks from "all" dated on either day, in the same order.
        var (_, period) = await ChecksFn($"period;{Iso(day)};{Iso(day.AddDays(1))}");
        Assert.Equal(all["checks"]!.AsArray().Where(c => Date(c!) == day || Date(c!) == day.AddDays(1)).Select(c => (int)c!["number"]!),
            Numbers(period));

        var (_, last) = await ChecksFn("last;5");
        // last;5 must equal the tail of the full list.
        Assert.Equal(Numbers(all)[^5..], Numbers(last));

        // Malformed forms: an unknown keyword, a period without its end, an end in another date
        // format, a zero count, and an extra field.
        foreach (var bad in new[] { "week", "period;2025-01-01", "period;2025-01-01;01.02.2025", "last;0", "last;5;6" })
            Assert.StartsWith("KKTERR:не понял, что выгружать", await _host.Run("checks-fn", bad));
    }

    [Fact]
    public async Task Checks_fn_period_bounds_end_before_start_is_refused_and_a_day_holds_only_its_checks()
    {
        await Connect();
        var day = DateTime.Today.AddDays(-3);   // the day of the damaged receipt
        // An end one day before the start is refused with this exact message, not merely by its
        // prefix.
        Assert.Equal("KKTERR:конец периода раньше начала.", await _host.Run("checks-fn", $"period;{Iso(day)};{Iso(day.AddDays(-1))}"));

        // A one-day period has the same start and end day.
        var (_, one) = await ChecksFn($"period;{Iso(day)};{Iso(day)}");
        Assert.NotEmpty(one["checks"]!.AsArray());
        Assert.All(one["checks"]!.AsArray(), c => Assert.Equal(day, Date(c!)));
        // The damaged receipt appears once in unread for its day.
        Assert.Single(one["unread"]!.AsArray());
        Assert.Equal(Iso(day), (string)one["from"]!);
        Assert.Equal(Iso(day), (string)one["to"]!);

        // No receipts exist thirty days ahead, so the command answers with an error and saves no
        // empty file.
        var future = DateTime.Today.AddDays(30);
        Assert.StartsWith("KKTERR:в ФН не нашлось чеков", await _host.Run("checks-fn", $"period;{Iso(future)};{Iso(future)}"));
    }

    [Fact]
    public async Task Docs_export_archives_the_missing_days_and_mirrors_those_with_checks_to_documents()
    {
        var rnm = await Connect();
        // The archive folder is derived from the RNM; deleting it and the mirror makes the export
        // start from nothing.
        var archive = new FnChecksDailyStore(rnm, "EvvoDex").Directory;
        var mirror = DocumentsChecksExport.DirFor(rnm);
        foreach (var dir in new[] { archive, mirror })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);

        var reply = await _host.Run("docs-export");
        // Six days are exported, from the registration day to yesterday.
        Assert.StartsWith("KKTDOCS:days=6|", reply);   // registration day .. yesterday
        Assert.Equal("0", Field(reply, "stopped"));
        Assert.Equal(mirror, Field(reply, "folder"));
        var days = Directory.GetFiles(archive, "*.json").Order().ToArray();
        // The expected names are Today-6 to Today-1: for d = 1 the offset is -7 + 1 = -6, and for
        // d = 6 it is -1, so today itself is never archived.
        Assert.Equal(Enumerable.Range(1, 6).Select(d => Iso(DateTime.Today.AddDays(-7 + d)) + ".json"), days.Select(Path.GetFileName));
        var files = days.Select(p => JsonNode.Parse(File.ReadAllText(p))!.AsObject()).ToArray();
        Assert.All(days, p => Assert.True(FnChecksDailyStore.IsFileComplete(p)));
        // The reply's checks field must equal the total number of checks over all day files.
        Assert.Equal(int.Parse(Field(reply, "checks")), files.Sum(f => f["checks"]!.AsArray().Count));

        // Only days with at least one check are mirrored; five of the six qualify, so one archived
        // day has no receipts.
        var withChecks = days.Where((_, i) => files[i]["checks"]!.AsArray().Count > 0).Select(Path.GetFileName).ToArray();
        Assert.Equal(5, withChecks.Length);
        Assert.Equal(withChecks, Directory.GetFiles(mirror).Order().Select(Path.GetFileName));
        // Each mirrored file must hold exactly the text of its archive file.
        Assert.All(withChecks, f => Assert.Equal(File.ReadAllText(Path.Combine(archive, f!)), File.ReadAllText(Path.Combine(mirror, f!))));
        Assert.Equal("5", Field(reply, "folderdays"));

        // A second pass finds nothing new to read; the damaged receipt stays listed as unread.
        var again = await _host.Run("docs-export", "budget=5");
        // Nothing is left to read, so the second pass saves no days, while folderdays still
        // reports the five mirrored days.
        Assert.StartsWith("KKTDOCS:days=0|checks=0|", again);
        Assert.Equal("0", Field(again, "stopped"));
        Assert.Equal("5", Field(again, "folderdays"));
        Assert.Single(files.Where(f => f["unread"]!.AsArray().Count > 0));

        // A zero budget and an unknown option are both refused.
        Assert.StartsWith("KKTERR:не понял", await _host.Run("docs-export", "budget=0"));
        Assert.StartsWith("KKTERR:не понял", await _host.Run("docs-export", "days=5"));
    }

    [Fact]
    public async Task Days_of_an_open_shift_are_archived_partial_and_completed_by_the_next_sync()
    {
        using var svc = new AtolFptr10Service();
        Assert.True(svc.ConnectByIp(_ => { }, "127.0.0.1", 5555));
        // A unique RNM keeps this test's archive and mirror apart from every other test's.
        var kkt = new KktIdentity("partial-" + Guid.NewGuid().ToString("N"), "7701234567", "", "", "");
        var store = new FnChecksDailyStore(kkt.Rnm, "EvvoDex");
        try
        {
            var yesterday = DateTime.Today.AddDays(-1);
            // A shift open since two days ago makes that day and yesterday partial;
            // requireSendAttempt is turned off for this sync.
            var first = ChecksUploadTask.SyncArchive(svc, kkt, _ => { }, _ => { }, CancellationToken.None,
                requireSendAttempt: false, openShiftSince: yesterday.AddDays(-1));
            Assert.True(first.FirstRun);
            Assert.Equal(6, first.DaysSaved);
            Assert.False(first.YesterdayReady);
            Assert.False(FnChecksDailyStore.IsFileComplete(store.DayPath(yesterday)));
            Assert.False(FnChecksDailyStore.IsFileComplete(store.DayPath(yesterday.AddDays(-1))));
            // LatestDay skips the two partial days and returns the last complete one, three days
            // ago.
            Assert.Equal(yesterday.AddDays(-2), store.LatestDay());

            var mirrored = DocumentsChecksExport.MirrorArchive(kkt.Rnm);
            // Six days less two partial days less one day without receipts leaves three mirrored
            // days.
            Assert.Equal(3, mirrored.DaysWithChecks);   // the partial days and the day without receipts stay out
            Assert.False(File.Exists(DocumentsChecksExport.DayPath(kkt.Rnm, yesterday)));

            // Without openShiftSince the second sync completes the two partial days and saves only
            // those.
            var second = ChecksUploadTask.SyncArchive(svc, kkt, _ => { }, _ => { }, CancellationToken.None, requireSendAttempt: false);
            Assert.Equal(2, second.DaysSaved);
            Assert.True(second.YesterdayReady);
            Assert.Equal(yesterday, store.LatestDay());
            Assert.Equal(new[] { yesterday.AddDays(-2) }, second.IncompleteDays);   // the damaged receipt's day
        }
        finally
        {
            // Removes the archive and mirror even when an assertion failed.
            foreach (var dir in new[] { store.Directory, DocumentsChecksExport.DirFor(kkt.Rnm) })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void A_day_file_is_complete_only_when_whole_with_checks_and_not_partial()
    {
        // A fresh folder under the test root, so the random file names cannot collide with earlier
        // files.
        var dir = Directory.CreateDirectory(Path.Combine(TestEnv.Root, "complete-" + Guid.NewGuid().ToString("N"))).FullName;
        bool Complete(string? text)
        {
            var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".json");
            // With null no file is written, so the check runs on a missing path.
            if (text != null) File.WriteAllText(path, text);
            return FnChecksDailyStore.IsFileComplete(path);
        }
        // A missing file, cut-off JSON, a top-level array and an object without checks are all
        // incomplete.
        Assert.False(Complete(null));
        Assert.False(Complete("{\"checks\":[{\"number\":1}"));
        Assert.False(Complete("[]"));
        Assert.False(Complete("{\"partial\":false}"));
        // partial true is incomplete even with a checks array; partial false with an empty array
        // is complete.
        Assert.False(Complete("{\"partial\":true,\"checks\":[]}"));
        Assert.True(Complete("{\"partial\":false,\"checks\":[]}"));
        // With no partial key, a whole file with checks counts as complete.
        Assert.True(Complete("{\"checks\":[{\"number\":1}]}"));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Mirror_copies_complete_days_with_checks_or_unread_and_rewrites_only_changed_ones()
    {
        // A unique RNM gives the store and mirror their own folders.
        var rnm = "mirror-" + Guid.NewGuid().ToString("N");
        var store = new FnChecksDailyStore(rnm, "EvvoDex");
        var mirror = DocumentsChecksExport.DirFor(rnm);
        // Builds a day file with the given partial flag, unread receipt numbers, and check numbers
        // 1..checks.
        static string Day(bool partial, int checks, params int[] unread) => new JsonObject
        {
            ["partial"] = partial,
            ["unread"] = new JsonArray(unread.Select(u => (JsonNode)u).ToArray()),
            ["checks"] = new JsonArray(Enumerable.Range(1, checks).Select(n => (JsonNode)new JsonObject { ["number"] = n }).ToArray()),
        }.ToJsonString();
        var d = new DateTime(2025, 3, 1);
        try
        {
            store.WriteDay(d, Day(false, 2));
            store.WriteDay(d.AddDays(1), Day(true, 1));       // partial: not yet
            // Complete but without receipts: the partial copy written into the mirror below must
            // be removed.
            store.WriteDay(d.AddDays(2), Day(false, 0));      // no receipts: its old partial copy goes
            store.WriteDay(d.AddDays(3), Day(false, 0, 17));  // only an unread receipt: still mirrored
            // A day file cut off mid-array must be skipped.
            File.WriteAllText(store.DayPath(d.AddDays(4)), "{\"checks\":[");   // cut off
            // A file whose name is not a date must be ignored.
            File.WriteAllText(Path.Combine(store.Directory, "abcd-ef-gh.json"), Day(false, 1));
            Directory.CreateDirectory(mirror);
            File.WriteAllText(DocumentsChecksExport.DayPath(rnm, d.AddDays(2)), Day(true, 1));
            // A leftover temp file five minutes old; after the run only the two .json files remain
            // in the mirror, so it is removed.
            var tmp = Path.Combine(mirror, "2025-03-01.json.tmp");
            File.WriteAllText(tmp, "");
            File.SetLastWriteTimeUtc(tmp, DateTime.UtcNow.AddMinutes(-5));

            var first = DocumentsChecksExport.MirrorArchive(rnm);
            // Two days mirrored, two files written, and two checks in all: the first day's two,
            // plus none from the unread-only day.
            Assert.Equal((2, 2, 2, mirror), (first.DaysWithChecks, first.FilesWritten, first.ChecksCount, first.Folder));
            Assert.Equal(new[] { "2025-03-01.json", "2025-03-04.json" }, Directory.GetFiles(mirror).Order().Select(Path.GetFileName));
            Assert.Equal(File.ReadAllText(store.DayPath(d)), File.ReadAllText(DocumentsChecksExport.DayPath(rnm, d)));

            // An unchanged archive writes no files on the second run.
            var unchanged = DocumentsChecksExport.MirrorArchive(rnm);
            Assert.Equal((2, 0), (unchanged.DaysWithChecks, unchanged.FilesWritten));

            // Three checks on the first day and the second day now complete: three mirrored days,
            // two of them rewritten, while the unread-only day is left untouched.
            store.WriteDay(d, Day(false, 3));
            store.WriteDay(d.AddDays(1), Day(false, 1));
            var changed = DocumentsChecksExport.MirrorArchive(rnm);
            Assert.Equal((3, 2), (changed.DaysWithChecks, changed.FilesWritten));
            Assert.Equal(File.ReadAllText(store.DayPath(d)), File.ReadAllText(DocumentsChecksExport.DayPath(rnm, d)));
        }
        finally
        {
            // Cleanup runs whether or not the assertions passed.
            foreach (var dir in new[] { store.Directory, mirror })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
