/*
 * Runs one export pass for a single cash register. The shift state and opening time are read
 * together under the device lock, and the opening day is passed to the archive sync. The
 * incomplete-archive flag is cleared only when that sync counts as complete. The archive is then
 * mirrored into Documents, and today's day is exported last, only if nothing stopped the pass.
 */
using System;
using System.Threading;

namespace EvvoDex.Services.KkmApi;

/// <summary>
/// Один проход выгрузки архива ККТ в папку «Документы»: синхронизация архива,
/// зеркалирование дневных файлов и выгрузка сегодняшнего дня.
/// </summary>
public static class DocumentsExportRunner
{
    public sealed class Result
    {
        public ChecksUploadTask.SyncResult Sync { get; init; } = new();
        public DocumentsChecksExport.Summary Summary { get; init; } =
            new(0, 0, 0, DocumentsChecksExport.BaseDir);
        public ChecksUploadTask.TodayResult? Today { get; init; }
        public bool Stopped { get; init; }
    }

    /// <summary>
    /// Синхронный проход: определить день открытия смены, синхронизировать архив, зеркалировать
    /// его в «Документы» и, если проход не остановлен, выгрузить сегодняшний день.
    /// </summary>
    public static Result Run(
        AtolFptr10Service svc,
        KktIdentity kkt,
        Action<string> log,
        Action<string> progress,
        CancellationToken userStop,
        TimeSpan? budget = null)
    {
        DateTime? openedDay = null;
        try
        {
            var (st, openedAt) = svc.WithDeviceLock(() =>
            {
                var s = KktChecks.CheckShift(svc, log);
                var opened = s is ShiftState.Opened or ShiftState.Expired
                    ? KktChecks.TryReadShiftOpenedAt(svc, log)
                    : null;
                return (s, opened);
            });
            if (st is ShiftState.Opened or ShiftState.Expired)
                openedDay = openedAt is { } o && o.Year >= 2000 ? o.Date : DateTime.Today.AddDays(-1);
        }
        catch (Exception ex)
        {
            // If the read fails, the shift is treated as open since yesterday rather than closed,
            // so recent days are not skipped.
            openedDay = DateTime.Today.AddDays(-1);
            log("Выгрузка в Документы: состояние смены не прочиталось — считаю смену открытой со вчера: " + ex.Message);
        }

        var sync = ChecksUploadTask.SyncArchive(svc, kkt, log, progress, CancellationToken.None,
            requireSendAttempt: false, budget: budget, userStop: userStop, openShiftSince: openedDay);
        if (KkmService.IsArchiveSyncComplete(sync, openedDay))
            new KkmService(log).SetArchiveIncomplete(kkt.Rnm, false, "");

        // Mirroring runs even after a stop, so the days already synced still reach Documents.
        var summary = DocumentsChecksExport.MirrorArchive(kkt.Rnm, log);

        var stopped = sync.StoppedByUser || sync.StoppedByBudget || userStop.IsCancellationRequested;
        ChecksUploadTask.TodayResult? today = null;
        if (!stopped)
        {
            try
            {
                // Cancellation here marks the pass as stopped. Any other error is only logged, and
                // Today stays null.
                today = ChecksUploadTask.ExportTodayToDocuments(svc, kkt, log, progress, userStop);
            }
            catch (OperationCanceledException) { stopped = true; }
            catch (Exception ex)
            { log("Выгрузка в Документы: сегодняшний день EX: " + ex); }
        }

        return new Result { Sync = sync, Summary = summary, Today = today, Stopped = stopped };
    }
}
