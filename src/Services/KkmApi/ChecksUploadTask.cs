/*
 * Keeps a per-day archive of ФН checks for one ККТ and serves it. SyncArchive fills missing,
 * partial or incomplete days from the ФН, going from yesterday back to the date of the first ФН
 * document. ExportTodayToDocuments reads today's checks into a separate partial file.
 * ExecuteFromFolder builds the checks-upload answer from archive files only, with a state for each
 * day. ArchiveGate admits one of SyncArchive and ExecuteFromFolder at a time: the sync waits for
 * it, while the answer builder gives up after five seconds. Day files follow the layout built by
 * DayJson, which ExecuteFromFolder reads back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace EvvoDex.Services.KkmApi;

/// <summary>
/// Архив чеков ФН по дням (<see cref="FnChecksDailyStore"/>): дочитка недостающих дней из ФН,
/// сегодняшний день в «Документы» и ответ задачи сервиса <c>checks-upload</c> из архива.
/// </summary>
public static class ChecksUploadTask
{
    private const string Folder = "EvvoDex";

    /// <summary>Архив пишет одна дочитка за раз; сборка ответа из папки её не ждёт — «занят».</summary>
    private static readonly SemaphoreSlim ArchiveGate = new(1, 1);

    /// <summary>
    /// Day states reported by ExecuteFromFolder.
    /// </summary>
    public const string StateOk = "ok";
    public const string StateNoDocuments = "no-documents";
    public const string StateRereading = "rereading";
    public const string StateNotClosed = "not-closed";
    public const string StateNotInFolder = "not-in-folder";

    public sealed class SyncResult
    {
        public int DaysSaved { get; set; }
        public int ChecksCount { get; set; }
        public TimeSpan Elapsed { get; set; }
        /// <summary>Вчерашний день в архиве полный: не partial и без непрочитанных ФД.</summary>
        public bool YesterdayReady { get; set; }
        /// <summary>Дней, которые остались недочитанными из-за остановки.</summary>
        public int DaysLeft { get; set; }
        public int DocumentsUnreadable { get; set; }
        public bool StoppedByBudget { get; set; }
        public bool StoppedByUser { get; set; }
        /// <summary>Архив этой ККТ был пуст.</summary>
        public bool FirstRun { get; set; }
        /// <summary>Последний день синхронизации (вчера).</summary>
        public DateTime To { get; set; }
        /// <summary>Дни, в которых остались непрочитанные ФД (unread).</summary>
        public List<DateTime> IncompleteDays { get; } = new();
    }

    public sealed class TodayResult
    {
        public int ChecksCount { get; set; }
        public int DocumentsUnreadable { get; set; }
        public bool Written { get; set; }
    }

    public sealed record Day(DateTime Date, int Checks, string State, string Message);

    public sealed class Result
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public int ChecksCount { get; set; }
        public int UnreadCount { get; set; }
        public int DaysFromArchive { get; set; }
        public int DaysFromFn { get; set; }
        public int DocumentsScanned { get; set; }
        public int DocumentsUnreadable { get; set; }
        public DateTime? FnFirstDocumentDate { get; set; }
        public List<Day> Days { get; } = new();
        public IEnumerable<Day> NoDocumentsDays => Days.Where(d => d.State == StateNoDocuments);
        public byte[] File { get; set; } = [];
        public string FileName { get; set; } = "checks.json";
    }

    /// <summary>
    /// Дочитать из ФН дни архива от первого документа ФН до вчера, которых нет, которые неполные
    /// (partial) или с непрочитанными ФД (дочитываются только они). Идёт от вчера к старым дням;
    /// останавливается по budget и userStop (прочитанные дни сохранены), ct — исключением.
    /// Дни от openShiftSince пишутся partial (смена не закрыта); при requireSendAttempt — и дни
    /// с ФД, ещё не отправленными в ОФД.
    /// </summary>
    public static SyncResult SyncArchive(AtolFptr10Service svc, KktIdentity kkt, Action<string> log, Action<string> progress,
        CancellationToken ct, bool requireSendAttempt = true, TimeSpan? budget = null,
        CancellationToken userStop = default, DateTime? openShiftSince = null)
    {
        var watch = Stopwatch.StartNew();
        // The sync always ends at yesterday; it never writes today into the archive.
        var res = new SyncResult { To = DateTime.Today.AddDays(-1) };
        var store = new FnChecksDailyStore(kkt.Rnm, Folder);
        // Waits for the gate without a timeout; only ct ends the wait, by throwing.
        ArchiveGate.Wait(ct);
        try
        {
            using var _ = svc.SuspendPolling();
            // Leftover temporary files are cleared before the archive is read.
            FnChecksDailyStore.CleanupStaleTmp(store.Directory);
            // FirstRun is decided before any day is written.
            res.FirstRun = store.Days().Length == 0;
            var fn = new FnDocumentReader(svc, log);
            int lastNumber = fn.LastDocumentNumber();
            var fnFirst = fn.FirstDocumentDate();
            // There is nothing to sync when none of the first ten documents reads or the first
            // document is dated after yesterday, and yesterday then counts as ready.
            if (fnFirst == null || fnFirst.Value.Date > res.To)
            {
                log("Архив чеков: в ФН нет документов прошлых дней — дочитывать нечего.");
                res.YesterdayReady = true;
                return res;
            }

            // int.MaxValue means no unsent bound, so end >= firstUnsent never marks a day partial.
            // The bound is set only by a positive first-unsent number with a nonzero unsent count.
            int firstUnsent = int.MaxValue;
            if (requireSendAttempt
                && svc.WithDeviceLock(() => KktChecks.TryReadOfdExchangeStatus(svc, log)) is { } ofd
                && ofd.UnsentDocumentsCount > 0 && ofd.FirstUnsentDocumentNumber is int u and > 0)
                firstUnsent = u;

            var todo = new List<(DateTime Day, JsonObject? Old)>();
            // Days are queued newest first. Missing or partial days are read in full (Old null);
            // complete days with unread numbers keep their file and re-read only those numbers.
            for (var d = res.To; d >= fnFirst.Value.Date; d = d.AddDays(-1))
            {
                var old = store.ReadDay(d);
                if (old == null || FnChecksDailyStore.IsPartial(old)) todo.Add((d, null));
                else if (Numbers(old["unread"]).Count > 0) todo.Add((d, old));
            }
            log($"Архив чеков (РНМ {kkt.Rnm}): дней к чтению из ФН {todo.Count}" + (res.FirstRun ? " (первая выгрузка)" : "") + ".");

            int done = 0;
            foreach (var (day, old) in todo)
            {
                ct.ThrowIfCancellationRequested();
                // Budget and user stop end the sync between days and between documents, and days
                // already written stay in place; ct throws instead.
                if (Stopped(res, watch, budget, userStop)) break;
                var checks = new List<JsonObject>();
                var unread = new List<int>();
                int documents, newChecks = 0;
                bool partial;
                if (old == null)
                {
                    int first = fn.FirstNumberOnOrAfter(day, lastNumber);
                    // The search for the next day starts at first, since the answer cannot be
                    // lower. Example: documents 40..52 fall on this day, so first=40, the next day
                    // starts at 53, end=52 and documents=13.
                    int end = fn.FirstNumberOnOrAfter(day.AddDays(1), lastNumber, first) - 1;
                    documents = Math.Max(0, end - first + 1);
                    bool cut = false;
                    for (int num = first; num <= end; num++)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (Stopped(res, watch, budget, userStop)) { cut = true; break; }
                        progress($"{day:dd.MM.yyyy}: документ {num - first + 1} из {documents}");
                        var check = fn.ReadCheck(num, out var bad);
                        if (bad) unread.Add(num);
                        else if (check != null) checks.Add(check);
                    }
                    if (cut) break;   // недочитанный день не пишем: следующая выгрузка начнёт его заново
                    newChecks = checks.Count;
                    // A day is partial if it is on or after the open-shift start, or if its last
                    // document is at or after the first unsent one. Example: firstUnsent=50 makes
                    // the day 40..52 partial.
                    partial = (openShiftSince != null && day >= openShiftSince.Value.Date) || end >= firstUnsent;
                }
                else
                {
                    // Дочитка: только номера из unread, прочитанные чеки дня остаются как были.
                    checks.AddRange(((old["checks"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>().Select(c => (JsonObject)c.DeepClone()));
                    // The stored document count is kept; if it is missing, it becomes 0.
                    documents = (int?)old["documents"] ?? 0;
                    // A re-read day is always written as complete; only its remaining unread
                    // numbers mark it incomplete.
                    partial = false;
                    foreach (var num in Numbers(old["unread"]))
                    {
                        ct.ThrowIfCancellationRequested();
                        progress($"{day:dd.MM.yyyy}: дочитываю документ №{num}");
                        var check = fn.ReadCheck(num, out var bad);
                        if (bad) unread.Add(num);
                        else if (check != null) { checks.Add(check); newChecks++; }
                    }
                    // Old and newly read checks are merged by number, so the file stays in
                    // ascending order.
                    checks = checks.OrderBy(c => (int?)c["number"] ?? 0).ToList();
                }
                done++;
                // Counted for every processed day, including re-reads that are skipped just below.
                res.DocumentsUnreadable += unread.Count;
                if (unread.Count > 0) res.IncompleteDays.Add(day);
                // Дочитка ничего не дала — файл дня не трогаем.
                if (old != null && newChecks == 0 && unread.Count == Numbers(old["unread"]).Count) continue;
                store.WriteDay(day, DayJson(kkt, day, partial, documents, fnFirst, checks, unread));
                res.DaysSaved++;
                // Only checks new in this run are counted: a full read counts all of its checks, a
                // re-read only the ones it recovered.
                res.ChecksCount += newChecks;
            }
            // Days not reached because of a stop, including a day cut off midway.
            res.DaysLeft = todo.Count - done;
            res.IncompleteDays.Sort();
            var yesterday = store.ReadDay(res.To);
            // Read back from the store, so a complete yesterday file written in an earlier run
            // also counts.
            res.YesterdayReady = yesterday != null && !FnChecksDailyStore.IsPartial(yesterday) && Numbers(yesterday["unread"]).Count == 0;
        }
        finally
        {
            // The gate is released and Elapsed is set even when the sync throws.
            ArchiveGate.Release();
            res.Elapsed = watch.Elapsed;
        }
        log($"Архив чеков (РНМ {kkt.Rnm}): записано дней {res.DaysSaved}, чеков {res.ChecksCount}"
            + (res.DocumentsUnreadable > 0 ? $", не прочиталось ФД {res.DocumentsUnreadable}" : "")
            + (res.DaysLeft > 0 ? $", осталось дней {res.DaysLeft}" : "")
            + (res.StoppedByUser ? ", остановлено" : res.StoppedByBudget ? ", вышло время" : "") + ".");
        return res;
    }

    /// <summary>
    /// Сегодняшние чеки из ФН — в «Документы» (partial: день ещё идёт, ночью дополнится).
    /// С непрочитанными ФД файл не пишется; userStop — OperationCanceledException.
    /// </summary>
    public static TodayResult ExportTodayToDocuments(AtolFptr10Service svc, KktIdentity kkt, Action<string> log,
        Action<string> progress, CancellationToken userStop)
    {
        var today = DateTime.Today;
        var res = new TodayResult();
        using var _ = svc.SuspendPolling();
        var fn = new FnDocumentReader(svc, log);
        int lastNumber = fn.LastDocumentNumber();
        // Today's range runs from the first document on or after midnight to the last document. If
        // there is none, first is lastNumber + 1 and the loop does not run.
        int first = fn.FirstNumberOnOrAfter(today, lastNumber);
        var checks = new List<JsonObject>();
        var unread = new List<int>();
        for (int num = first; num <= lastNumber; num++)
        {
            userStop.ThrowIfCancellationRequested();
            progress($"сегодня: документ {num - first + 1} из {lastNumber - first + 1}");
            var check = fn.ReadCheck(num, out var bad);
            if (bad) unread.Add(num);
            else if (check != null) checks.Add(check);
        }
        res.ChecksCount = checks.Count;
        res.DocumentsUnreadable = unread.Count;
        // Any unread document blocks the file, and no file is written when today has no checks.
        if (unread.Count > 0)
            log($"Выгрузка в Документы: за сегодня не прочиталось ФД {unread.Count} — файл за сегодня не записан.");
        else if (checks.Count > 0)
            res.Written = DocumentsChecksExport.WriteDay(kkt.Rnm, today,
                DayJson(kkt, today, true, lastNumber - first + 1, fn.FirstDocumentDate(), checks, unread), log);
        return res;
    }

    /// <summary>
    /// Ответ задачи checks-upload за from..to из архива: состояние каждого дня и файл с чеками.
    /// Архив занят дочиткой — KkmTaskException «занят». shiftOpenNow=true — неполные дни ждут
    /// закрытия смены (not-closed), иначе дочитываются (rereading).
    /// </summary>
    public static Result ExecuteFromFolder(KktIdentity kkt, DateTime from, DateTime to, Action<string> log,
        CancellationToken ct, bool? shiftOpenNow)
    {
        // Waits up to five seconds for a running sync, then fails with a busy KkmTaskException.
        if (!ArchiveGate.Wait(TimeSpan.FromSeconds(5), ct))
            throw new KkmTaskException("архив чеков занят: идёт чтение ФН — повторите позже.");
        try
        {
            var store = new FnChecksDailyStore(kkt.Rnm, Folder);
            var res = new Result { From = from.Date, To = to.Date };
            var files = new List<(DateTime Day, JsonObject? O)>();
            for (var d = res.From; d <= res.To; d = d.AddDays(1))
            {
                ct.ThrowIfCancellationRequested();
                var o = store.ReadDay(d);
                files.Add((d, o));
                // The ФН start date comes from the first day file in the range that holds a
                // parsable value.
                if (res.FnFirstDocumentDate == null
                    && DateTime.TryParseExact(o?["fnFirstDocumentDate"]?.ToString(), "yyyy-MM-dd HH:mm:ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var fnFirst))
                    res.FnFirstDocumentDate = fnFirst;
            }
            var all = new JsonArray();
            foreach (var (day, o) in files)
            {
                if (o == null)
                {
                    // A day without a file is not-closed if it is today or later, and no-documents
                    // if it is before the ФН start date. Any other missing day is not-in-folder:
                    // with the ФН started on day D, a missing D-2 is no-documents and a missing
                    // D+2 is not-in-folder.
                    res.Days.Add(day >= DateTime.Today
                        ? new Day(day, 0, StateNotClosed, $"{day:dd.MM.yyyy}: день ещё не закончился")
                        : res.FnFirstDocumentDate is { } f && day < f.Date
                            ? new Day(day, 0, StateNoDocuments, $"нет документов за {day:dd.MM.yyyy}: ФН начат {f:dd.MM.yyyy}")
                            : new Day(day, 0, StateNotInFolder, $"{day:dd.MM.yyyy}: дня нет в архиве — архив ФН ещё не дочитан"));
                    continue;
                }
                res.DaysFromArchive++;
                var checks = (o["checks"] as JsonArray) ?? new JsonArray();
                var unread = Numbers(o["unread"]);
                // Each check is cloned because its node already belongs to its day's array.
                foreach (var c in checks) all.Add(c?.DeepClone());
                res.ChecksCount += checks.Count;
                res.UnreadCount += unread.Count;
                res.DocumentsUnreadable += unread.Count;
                // A missing stored count falls back to checks plus unread.
                res.DocumentsScanned += (int?)o["documents"] ?? checks.Count + unread.Count;
                // For a day with a file, unread numbers give rereading. Otherwise a partial day
                // gives rereading only when shiftOpenNow is false, and not-closed when it is true
                // or null. A complete day with no checks gives no-documents, and the rest give ok.
                res.Days.Add(unread.Count > 0
                    ? new Day(day, checks.Count, StateRereading, $"{day:dd.MM.yyyy}: не прочитано ФД {unread.Count} (№{string.Join(", №", unread.Take(10))}) — дочитываются")
                    : FnChecksDailyStore.IsPartial(o)
                        ? shiftOpenNow == false
                            ? new Day(day, checks.Count, StateRereading, $"{day:dd.MM.yyyy}: день в архиве неполный — дочитывается")
                            : new Day(day, checks.Count, StateNotClosed, $"{day:dd.MM.yyyy}: смена не закрыта — день неполный")
                        : checks.Count == 0
                            ? new Day(day, 0, StateNoDocuments, $"нет документов за {day:dd.MM.yyyy}")
                            : new Day(day, checks.Count, StateOk, $"чеков {checks.Count}"));
            }
            var file = new JsonObject
            {
                ["rnm"] = kkt.Rnm,
                ["inn"] = kkt.Inn,
                ["fn"] = kkt.Fn,
                ["address"] = kkt.Address,
                ["ofd"] = kkt.Ofd,
                ["from"] = res.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["to"] = res.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["createdAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ["checksCount"] = res.ChecksCount,
                ["unreadCount"] = res.UnreadCount,
                ["checks"] = all,
            };
            res.File = Encoding.UTF8.GetBytes(file.ToJsonString(FnCheckJsonExportService.JsonOptions));
            // The name carries the RNM and both bounds in yyyy-MM-dd form.
            res.FileName = string.Create(CultureInfo.InvariantCulture, $"checks_{kkt.Rnm}_{res.From:yyyy-MM-dd}_{res.To:yyyy-MM-dd}.json");
            log($"checks-upload: {res.From:dd.MM.yyyy}–{res.To:dd.MM.yyyy} из архива — дней {res.DaysFromArchive}, чеков {res.ChecksCount}, не прочитано ФД {res.UnreadCount}.");
            return res;
        }
        finally { ArchiveGate.Release(); }
    }

    private static bool Stopped(SyncResult res, Stopwatch watch, TimeSpan? budget, CancellationToken userStop)
    {
        // A user stop takes precedence over the budget. Either flag stays set once raised, so
        // later calls keep returning true.
        if (userStop.IsCancellationRequested) res.StoppedByUser = true;
        else if (budget is { } b && watch.Elapsed >= b) res.StoppedByBudget = true;
        return res.StoppedByUser || res.StoppedByBudget;
    }

    /// <summary>
    /// Null entries become 0 and are dropped together with any other number below 1; a missing or
    /// non-array node gives an empty list.
    /// </summary>
    private static List<int> Numbers(JsonNode? n) =>
        (n as JsonArray)?.Select(x => (int?)x ?? 0).Where(x => x > 0).ToList() ?? new List<int>();

    /// <summary>Файл дня: метаданные кассы, partial, число ФД дня, unread и checks.</summary>
    private static string DayJson(KktIdentity kkt, DateTime day, bool partial, int documents, DateTime? fnFirst,
        List<JsonObject> checks, List<int> unread) => new JsonObject
    {
        ["source"] = "EvvoDex: архив чеков ФН",
        ["rnm"] = kkt.Rnm,
        ["inn"] = kkt.Inn,
        ["fn"] = kkt.Fn,
        ["address"] = kkt.Address,
        ["ofd"] = kkt.Ofd,
        ["date"] = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        ["updated"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        ["fnFirstDocumentDate"] = fnFirst?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        ["partial"] = partial,
        ["documents"] = documents,
        ["unread"] = new JsonArray(unread.Select(u => (JsonNode)u).ToArray()),
        ["checks"] = new JsonArray(checks.ToArray<JsonNode>()),
    }.ToJsonString(FnCheckJsonExportService.JsonOptions);
}
