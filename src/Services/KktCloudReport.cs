using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using EvvoDex.Models;
using EvvoDex.Services.KkmApi;
using EvvoDex.Utils;

namespace EvvoDex.Services;

/// <summary>
/// Что станция сообщает в облако ККТ (<see cref="KktCloudStore"/>) из окна, команд MARS и ночного прогона:
/// сведения о кассе в KKT_Info, ошибки в KKT_Errors, счётчики кнопок в KKT_Log, недочитанные дни в KKT_Unread.
/// </summary>
public static class KktCloudReport
{
    /// <summary>Сведения о кассе уходят в KKT_Info не чаще раза в 15 минут на РНМ (ночной прогон — всегда).</summary>
    private static readonly TimeSpan InfoPeriod = TimeSpan.FromMinutes(15);
    private static readonly ConcurrentDictionary<string, DateTime> _infoSentAt = new(StringComparer.Ordinal);
    /// <summary>Поля кассы, последний раз записанные в KKT_Info, — по РНМ.</summary>
    private static readonly ConcurrentDictionary<string, KktSnapshot> _infoWritten = new(StringComparer.Ordinal);

    /// <summary>Подошёл ли срок отправить сведения о кассе с этим РНМ. Срок не отмечает —
    /// его отмечает <see cref="UpdateInfoInBackground"/>.</summary>
    public static bool InfoDue(string? rnm)
    {
        rnm = (rnm ?? "").Trim();
        if (rnm.Length == 0 || rnm == "-") return false;
        return !_infoSentAt.TryGetValue(rnm, out var at) || DateTime.Now - at >= InfoPeriod;
    }

    /// <summary>Состояние ФН и статус кассы (команда block, ночной прогон, сведения для облака): под замком устройства,
    /// с паузой фонового опроса.</summary>
    public static void FillBlockState(AtolFptr10Service svc, KktSnapshot snap, Action<string> log)
    {
        svc.WithDeviceLock(() =>
        {
            using var pauseBackground = svc.SuspendPolling();
            var fn = KktChecks.TryReadFnInfo(svc, log);
            if (fn != null)
            {
                snap.FnState = fn.State;
                snap.FnFlags = fn.RawFlags;
                snap.FnNeedReplacement = fn.NeedReplacement;
                snap.FnResourceExhausted = fn.ResourceExhausted;
                snap.FnMemoryOverflow = fn.MemoryOverflow;
                snap.FnOfdTimeout = fn.OfdTimeout;
                snap.FnCriticalError = fn.CriticalError;
            }
            KktStatusReader.Fill(svc, snap, log);
        });
        snap.ReadAt = DateTime.Now;
    }

    /// <summary>
    /// Сведения о кассе в KKT_Info в фоне, если подошёл срок (force — без срока): строка кассы
    /// находится или создаётся, затем пишутся изменившиеся поля и «Статус ККМ», затем досылаются очереди.
    /// </summary>
    public static void UpdateInfoInBackground(KktSnapshot snap, int errorCode, string? errorText, Action<string> log, bool force = false)
    {
        string rnm = (snap.KktRegNumber ?? "").Trim();
        if (rnm.Length == 0 || rnm == "-" || (!force && !InfoDue(rnm))) return;
        _infoSentAt[rnm] = DateTime.Now;
        // The status is built now, from the state the caller has just read.
        string status = KktBlockReasons.ToSheetValue(snap, KktBlockReasons.Analyze(snap, errorCode, errorText));
        _ = Task.Run(async () =>
        {
            try
            {
                var store = KktCloudStore.Shared;
                string? rudesk = ReadRudeskId();
                var row = await store.FindOrCreateByRnmAsync(rnm, snap, log, rudesk).ConfigureAwait(false);
                if (row == null) return;
                // A freshly created row has never had the extra fields and status written.
                KktSnapshot? previous = null;
                if (!row.IsNewRow) _infoWritten.TryGetValue(rnm, out previous);
                if (await store.UpdateDeviceDataIfChangedAsync(row.SheetRow, snap, previous, row.ClockTampered, log,
                        rudeskId: rudesk, blockStatus: status).ConfigureAwait(false))
                    _infoWritten[rnm] = DeviceCopy(snap);
                await store.FlushQueuesAsync(log).ConfigureAwait(false);
            }
            catch (Exception ex) { log("Облако ККТ: сведения о кассе EX: " + ex.Message); }
        });
    }

    /// <summary>Копия полей, которые сравнивает <see cref="KktCloudStore.HasDeviceDataChanged"/>.</summary>
    private static KktSnapshot DeviceCopy(KktSnapshot s) => new()
    {
        OrgName = s.OrgName, Inn = s.Inn, KktRegNumber = s.KktRegNumber,
        FnDaysLeft = s.FnDaysLeft, ComPort = s.ComPort, Shift24hText = s.Shift24hText
    };

    /// <summary>Ошибка обмена с ККТ в KKT_Errors — в фоне: драйвер сообщает её под замком устройства.
    /// Без action — что делать по коду из <see cref="KktBlockReasons.ActionFor"/>.</summary>
    public static void ReportError(KktCloudStore store, KktSnapshot snap, string? rudeskId, string stage, int code,
        string text, string source, Action<string> log, string? action = null)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await store.ReportErrorAsync(snap, rudeskId, stage, code, text,
                    action ?? KktBlockReasons.ActionFor(code), source, log).ConfigureAwait(false);
            }
            catch (Exception ex) { log("KKT_Errors: EX: " + ex.Message); }
        });
    }

    /// <summary>Счётчики кнопок по месяцам (закрытия смены, копии последнего чека) из настроек — в KKT_Log.</summary>
    public static async Task SyncButtonLogAsync(KktCloudStore store, KktSnapshot snap, Action<string> log)
    {
        var settings = new AppSettingsStore("EvvoDex").Load();
        await store.SyncButtonStatsToLogAsync(snap, settings.CloseShiftCounts, settings.PrintLastDocCopyCounts, log)
            .ConfigureAwait(false);
    }

    /// <summary>Дни архива ФН, где остались непрочитанные документы, — в KKT_Unread.</summary>
    public static async Task SyncUnreadAsync(KktCloudStore store, KktSnapshot snap, Action<string> log)
    {
        string rnm = (snap.KktRegNumber ?? "").Trim();
        if (rnm.Length == 0 || rnm == "-") return;
        try { await store.SyncUnreadDaysAsync(snap, UnreadDays(rnm), log).ConfigureAwait(false); }
        catch (Exception ex) { log("KKT_Unread: EX: " + ex.Message); }
    }

    /// <summary>Дневные файлы архива (yyyy-MM-dd.json) со списком «unread»: документы, которые ФН не отдал.</summary>
    private static List<KktCloudStore.UnreadDayRow> UnreadDays(string rnm)
    {
        var days = new List<KktCloudStore.UnreadDayRow>();
        var store = new FnChecksDailyStore(rnm, "EvvoDex");
        foreach (var day in store.Days())
        {
            if (store.ReadDay(day) is not { } o || o["unread"] is not JsonArray unread || unread.Count == 0) continue;
            int checks = (o["checks"] as JsonArray)?.Count ?? 0;
            days.Add(new KktCloudStore.UnreadDayRow(day, unread.Count, checks,
                string.Join(", ", unread.Select(n => n?.ToString())),
                $"ФН не отдал документов: {unread.Count}" + (FnChecksDailyStore.IsPartial(o) ? "; день прочитан не полностью" : "")
                + " — дочитаются при следующей выгрузке"));
        }
        return days;
    }

    /// <summary>ID RustDesk этого ПК из его настроек (строка «id = '…'» в RustDesk.toml); нет — null.</summary>
    public static string? ReadRudeskId()
    {
        string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        foreach (var root in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     win.Length == 0 ? "" : Path.Combine(win, "ServiceProfiles", "LocalService", "AppData", "Roaming")
                 })
        {
            if (root.Length == 0) continue;
            try
            {
                var path = Path.Combine(root, "RustDesk", "config", "RustDesk.toml");
                if (!File.Exists(path)) continue;
                foreach (var line in File.ReadLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0 || line[..eq].Trim() != "id") continue;
                    var id = line[(eq + 1)..].Trim().Trim('\'', '"');
                    if (id.Length > 0) return id;
                }
            }
            catch { }
        }
        return null;
    }
}
