/*
 * Runs the nightly cash-register sequence: it reads the shift state, closes an open or expired
 * shift with a Z-report, syncs the fiscal storage receipt archive, processes service tasks,
 * re-checks the shift, and finally reads the block state. Every device read goes through
 * svc.WithDeviceLock on a Task.Run thread. Most step failures are caught and recorded as steps, so
 * the later steps still run. The shift state and openShiftSince found in step 1 feed the archive
 * sync and the task step. The Result gathers each step's text, and the joined summary is saved to
 * the settings store at the end.
 */
using EvvoDex.Models;
using EvvoDex.Services.KkmApi;
using EvvoDex.Utils;

namespace EvvoDex.Services.NightRun;

/// <summary>
/// Ночной прогон ККМ.
/// 1) Смена: открыта → Z-отчёт; если смена так и осталась открытой —
///    читается дата её открытия, от неё считается «вчера» для архива ФН;
///    закрыта → без действий.
/// 2) Архив чеков ФН — если известны РНМ/ИНН кассы; неполный архив
///    отмечается у сервиса ККМ.
/// 3) Задачи сервиса (KKT_Commands).
/// 4) Страховочная проверка смены: если открыта — повторный Z-отчёт.
/// 5) Итоговое состояние ККМ — ФН, статус и причины блокировки.
/// </summary>
public static class KktNightRun
{
    /// <summary>
    /// Outcome of one run: Z holds "already", "closed", "failed" or "unknown"; Tasks stays -1 when
    /// tasks were not obtained; Steps keeps the step texts in run order.
    /// </summary>
    public sealed class Result
    {
        public string Z { get; set; } = "unknown";      // already / closed / failed / unknown
        public string Archive { get; set; } = "";
        public int Tasks { get; set; } = -1;
        public int Deferred { get; set; }
        public string Blocked { get; set; } = "";       // непустая → ККМ заблокирована
        public bool Failed { get; set; }
        public List<string> Steps { get; } = new();
        public KktSnapshot? Snapshot { get; set; }
    }

    /// <summary>
    /// Throttles archive-sync progress messages to at most one per 15 seconds.
    /// </summary>
    private static readonly TimeSpan ProgressPeriod = TimeSpan.FromSeconds(15);

    public static async Task<Result> RunAsync(
        KktFacade facade, KktSnapshot snap,
        TimeSpan archiveBudget,
        Action<string> log, Action<string> progress,
        CancellationToken ct = default)
    {
        var res = new Result { Snapshot = snap };
        // Local start time, used for the fallback "yesterday" date and for the saved summary.
        var started = DateTime.Now;
        var svc = facade.Service;
        DateTime? openShiftSince = null;  // начало открытой смены (если знаем)
        var archiveComplete = false;      // закончен ли разбор прошлых дней ФН
        // Each step text is both logged and kept in Result.Steps, which later becomes the summary.
        void Step(string text)
        {
            res.Steps.Add(text);
            log("Ночной прогон: " + text);
        }

        // kkt may be null; a null kkt skips the archive step and gives the task step no
        // credentials.
        var kkt = KkmService.IdentityFromSnapshot(snap);
        progress("Ночной прогон: закрываю смену…");

        ShiftState shift;
        // A failed first read turns into Unknown instead of aborting the run.
        try { shift = await Task.Run(
            () => svc.WithDeviceLock(() => KktChecks.CheckShift(svc, log)), ct); }
        catch (Exception ex)
        {
            shift = ShiftState.Unknown;
            log($"Ночной прогон: состояние смены не прочиталось: {ex.Message}");
        }

        // Expired is handled like Opened: both still need a Z-report.
        if (shift is ShiftState.Opened or ShiftState.Expired)
        {
            // 1) закрыть смену Z-отчётом
            res.Snapshot = snap = await facade.CloseShiftAndRefreshAsync(log);
            // This re-read is not wrapped in a try, and its value decides Z and is carried into
            // the task step.
            shift = await Task.Run(
                () => svc.WithDeviceLock(() => KktChecks.CheckShift(svc, log)), ct);
            if (shift is ShiftState.Closed) { res.Z = "closed"; Step("смена закрыта (Z-отчёт)"); }
            else { res.Z = "failed"; Step("смену закрыть НЕ удалось: " + svc.LastErrorText); }

            // Смена осталась открытой — дата её открытия задаёт «вчера»
            // для архива ФН; если не прочиталась — берём вчерашний день.
            if (shift is ShiftState.Opened or ShiftState.Expired)
            {
                DateTime? opened = null;
                try
                {
                    opened = await Task.Run(
                        () => svc.WithDeviceLock(() => KktChecks.TryReadShiftOpenedAt(svc, log)), ct);
                }
                catch (Exception ex)
                {
                    log($"Ночной прогон: дата открытия смены не прочиталась: {ex.Message}");
                }
                // The read date is used only when its year is at least 2000; otherwise the day
                // before the run's start is used.
                openShiftSince = opened is { Year: >= 2000 } od ? od.Date : started.Date.AddDays(-1);
                Step($"смена открыта с {openShiftSince:dd.MM.yyyy} — эти дни в архиве останутся неполными");
            }
        }
        else if (shift is ShiftState.Closed)
        {
            res.Z = "already";
            Step("смена уже была закрыта");
        }
        else
        {
            res.Z = "unknown";
            Step("состояние смены не прочиталось");
        }

        var kkm = new KkmService(log);

        // 2) архив чеков ФН
        if (kkt != null)
        {
            try
            {
                progress("Ночной прогон: архив чеков ФН…");
                // MinValue makes the first progress report pass the 15-second check immediately.
                var lastReport = DateTime.MinValue;
                var s = await Task.Run(() =>
                    ChecksUploadTask.SyncArchive(svc, kkt, log, p =>
                    {
                        if (DateTime.UtcNow - lastReport < ProgressPeriod) return;
                        lastReport = DateTime.UtcNow;
                        progress("Ночной прогон: " + p);
                    }, ct, budget: archiveBudget, openShiftSince: openShiftSince), ct);
                // Completeness is judged by KkmService from the sync result together with
                // openShiftSince.
                archiveComplete = KkmService.IsArchiveSyncComplete(s, openShiftSince);
                var archiveNote = $"дней {s.DaysSaved}, чеков {s.ChecksCount}, {FormatElapsed(s.Elapsed)}";
                archiveNote += s.YesterdayReady ? "; вчера готов" : "; вчера НЕ готов";
                if (s.DaysLeft > 0) archiveNote += $"; старых дней осталось {s.DaysLeft}";
                if (s.DocumentsUnreadable > 0) archiveNote += $"; не прочиталось ФД {s.DocumentsUnreadable}";
                if (s.StoppedByBudget)
                    archiveNote += $"; вышло время ({archiveBudget.TotalMinutes:0} мин)";
                if (s.FirstRun) archiveNote += "; первая выгрузка";
                res.Archive = archiveNote;
                Step("архив ФН: " + archiveNote);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                res.Failed = true;
                res.Archive = "ошибка: " + ex.Message;
                Step("архив ФН: ошибка — " + ex.Message);
                log("Ночной прогон: архив ФН EX: " + ex);
            }

            // Неполный архив отмечается у сервиса ККМ: новые задачи
            // этой ночью не берутся и ждут на сервере.
            kkm.SetArchiveIncomplete(kkt.Rnm, !archiveComplete, "ночной прогон: архив не дописан");
            // archiveComplete is still false here if SyncArchive threw, so a failed sync also
            // marks the archive incomplete.
            await KktCloudReport.SyncUnreadAsync(KktCloudStore.Shared, snap, log);
            if (!archiveComplete)
                Step("архив за вчера неполный — новые задачи сервиса этой ночью не беру (ждут на сервере)");
        }
        else
        {
            res.Archive = "пропущен: нет РНМ/ИНН кассы";
            Step("архив ФН пропущен: нет РНМ/ИНН кассы");
        }

        // 3) задачи сервиса (KKT_Commands)
        progress("Ночной прогон: задачи сервиса ККМ…");
        try
        {
            // Credentials are built only when kkt is known, and allowCreate lets the service
            // create them.
            var creds = kkt != null ? kkm.BuildCredentials(kkt, allowCreate: true) : null;
            if (creds == null)
            {
                res.Tasks = -1;
                Step("сервис ККМ: " + (kkt == null ? "нет РНМ/ИНН" : kkm.Note));
            }
            else
            {
                // Three-way flag. False means the shift was closed at the start. True means it is
                // still open after the Z attempt, because shift holds the re-check result at
                // this point. Null means the state could not be read.
                var preCloseZ = shift == ShiftState.Closed
                    ? (bool?)false : shift is ShiftState.Opened or ShiftState.Expired ? true : null;
                // kkt is non-null here because creds is built only when kkt exists.
                res.Tasks = await kkm.ProcessTasksAsync(creds, kkt!, shiftOpenNow: preCloseZ, ct: ct);
                // Deferred corrections are counted by RNM after the tasks have run.
                res.Deferred = KkmService.CountDeferredCorrections(creds.Rnm);
                Step(res.Tasks < 0
                    ? $"сервис ККМ недоступен — задачи не получены ({kkm.State}: {kkm.Note})"
                    : $"задач сервиса выполнено: {res.Tasks}" +
                      (res.Deferred > 0 ? $"; отложено задач коррекции: {res.Deferred} " +
                        "(проведение коррекций в DORVILOR ID не поддерживается)" : ""));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            res.Tasks = -1;
            Step("сервис ККМ: ошибка — " + ex.Message);
            log("Ночной прогон: сервис ККМ EX: " + ex);
        }

        // 4) страховка: смена после задач перепроверяется и при необходимости
        // закрывается повторно
        try
        {
            // Unlike steps 2 and 3, the catch below also takes OperationCanceledException, so
            // cancellation at this point does not end the run.
            shift = await Task.Run(() => svc.WithDeviceLock(() =>
                KktChecks.CheckShift(svc, log)), ct);
            if (shift is ShiftState.Opened or ShiftState.Expired)
            {
                res.Snapshot = snap = await facade.CloseShiftAndRefreshAsync(log);
                shift = await Task.Run(() => svc.WithDeviceLock(() =>
                    KktChecks.CheckShift(svc, log)), ct);
                if (shift == ShiftState.Closed)
                {
                    Step("смена после задач закрыта (страховка)");
                    // Only a failed first close is upgraded; "already" and "unknown" are left as
                    // they were.
                    if (res.Z == "failed") res.Z = "closed";
                }
                else Step("смена после задач всё ещё открыта: " + svc.LastErrorText);
            }
        }
        catch (Exception ex)
        {
            // сбой проверки Z не должен рвать ночной прогон
            Step("страховочная проверка смены: " + ex.Message);
        }

        // 5) итоговое состояние ККМ — последним
        try
        {
            // snap is reassigned so the button-log sync below reports the latest state.
            res.Snapshot = snap = await facade.RefreshShiftAsync(log);
            // s is a fixed local copy for the lambdas below.
            var s = snap;
            await Task.Run(() => KktCloudReport.FillBlockState(svc, s, log), ct);
            // Блокировка — последнее слово прогона.
            {
                // The error text is passed along only when there is a nonzero recent error code.
                var errorCode = svc.RecentErrorCode;
                var reasons = EvvoDex.Utils.KktBlockReasons.Analyze(s, errorCode,
                    errorCode != 0 ? svc.LastErrorText : null);
                KktCloudReport.UpdateInfoInBackground(s,
                    errorCode, errorCode != 0 ? svc.LastErrorText : null,
                    log, true);
                if (EvvoDex.Utils.KktBlockReasons.IsBlocked(s, reasons))
                {
                    var fatal = reasons.Where(r => r.Severity == EvvoDex.Utils.BlockSeverity.Blocking)
                        .Select(r => r.Text).ToList();
                    // When the kkt is blocked but no reason has Blocking severity, a generic text
                    // is used in their place.
                    res.Blocked = fatal.Count > 0
                        ? string.Join("; ", fatal) : "ККМ заблокирована (флаг кассы)";
                    Step("ККМ ЗАБЛОКИРОВАНА: " + res.Blocked);
                }
            }
        }
        catch (Exception ex)
        {
            log("Ночной прогон: итоговое состояние не прочиталось: " + ex.Message);
        }

        // сводка ночи
        await KktCloudReport.SyncButtonLogAsync(KktCloudStore.Shared, snap, log);

        // досылка очередей ошибок до конца прогона
        try { await KktCloudStore.Shared.FlushQueuesAsync(log); }
        catch (Exception ex) { log("KKT_Errors: досылка EX: " + ex.Message); }

        // The run counts as failed if the first Z-report failed and was not recovered, or if the
        // archive step threw.
        res.Failed = res.Z == "failed" || res.Failed;
        var total = DateTime.Now - started;
        // Minutes are truncated, so a run of 125 seconds shows as 2 minutes.
        var summary = $"{started:dd.MM HH:mm}, {(int)total.TotalMinutes} мин: " +
                      string.Join("; ", res.Steps) + ".";
        KkmServiceSettingsStore.Update(st =>
        {
            // An invariant culture keeps the stored timestamp format the same whatever the
            // machine's locale.
            st.NightRunLastAt = started.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            st.NightRunLastResult = (res.Failed ? "С ошибками. " : "Готово. ") + summary;
            return true;
        });
        log("Ночной прогон завершён: " + summary);
        return res;
    }

    /// <summary>
    /// Picks the largest unit that applies: 3725 s gives "1 ч 02 мин", 95 s gives "1 мин 35 с", and
    /// a negative span gives "0 с".
    /// </summary>
    public static string FormatElapsed(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours} ч {t.Minutes:00} мин" :
        t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes} мин {t.Seconds:00} с" :
        $"{Math.Max(0, (int)t.TotalSeconds)} с";
}
