/*
 * Fills a KktSnapshot from a series of independent driver queries, one per status block, and each
 * block sets only its own fields. For each block Fill calls Query, which resolves the data-type
 * constant by name and picks queryData or fnQueryData from the name's prefix. Query returns false
 * for an unknown constant, a non-zero return or an exception, so one failed block doesn't stop the
 * rest. The getParam reads for a block come straight after its successful Query, before the next
 * query replaces the result. Power state is read through its own helper instead of Query.
 */
using System;
using System.Linq;
using EvvoDex.Models;

namespace EvvoDex.Services;

/// <summary>
/// Расширенный статус ККТ для причин блокировки: флаги DT_STATUS, фатальные ошибки, питание,
/// привязка к ПО, ресурс ФН, маркировка и ИСМ. Вызывающий держит gate. Блоки, которых драйвер
/// не знает или не отдал, оставляют свои поля null («нет данных»).
/// </summary>
public static class KktStatusReader
{
    /// <summary>Флаги фатального статуса и их текст для <see cref="KktSnapshot.FatalErrors"/>.</summary>
    private static readonly (string Param, string Text)[] FatalFlags =
    {
        ("LIBFPTR_PARAM_RTC_FAULT", "сбой часов"),
        ("LIBFPTR_PARAM_SETTINGS_FAULT", "сбой таблицы настроек"),
        ("LIBFPTR_PARAM_COUNTERS_FAULT", "сбой счётчиков и регистров"),
        ("LIBFPTR_PARAM_USER_MEMORY_FAULT", "сбой пользовательской памяти"),
        ("LIBFPTR_PARAM_SERVICE_COUNTERS_FAULT", "сбой сервисных регистров"),
        ("LIBFPTR_PARAM_ATTRIBUTES_FAULT", "сбой реквизитов"),
        ("LIBFPTR_PARAM_FN_FAULT", "сбой ФН"),
        ("LIBFPTR_PARAM_INVALID_FN", "установлен ФН из другой ККТ"),
        ("LIBFPTR_PARAM_WAIT_FOR_REBOOT", "требуется перезагрузка ККТ"),
    };

    public static void Fill(AtolFptr10Service svc, KktSnapshot s, Action<string> log)
    {
        // Only a successful status query sets StatusReadOk. On failure, this block's fields keep
        // whatever the snapshot already held.
        if (Query(svc, log, "LIBFPTR_DT_STATUS"))
        {
            s.StatusReadOk = true;
            s.IsBlocked = KktChecks.TryGetParamBool(svc, "LIBFPTR_PARAM_BLOCKED");
            s.KktFiscal = KktChecks.TryGetParamBool(svc, "LIBFPTR_PARAM_FISCAL");
            s.FnFiscal = KktChecks.TryGetParamBool(svc, "LIBFPTR_PARAM_FN_FISCAL");
            s.FnPresent = KktChecks.TryGetParamBool(svc, "LIBFPTR_PARAM_FN_PRESENT");
            s.PaperPresent = KktChecks.TryGetParamBool(svc, "LIBFPTR_PARAM_RECEIPT_PAPER_PRESENT");
            s.PaperNearEnd = KktChecks.TryGetParamBool(svc, "LIBFPTR_PARAM_PAPER_NEAR_END");
            s.CoverOpened = KktChecks.TryGetParamBool(svc, "LIBFPTR_PARAM_COVER_OPENED");
            s.PrinterConnectionLost = KktChecks.TryGetParamBool(svc, "LIBFPTR_PARAM_PRINTER_CONNECTION_LOST");
            s.PrinterError = KktChecks.TryGetParamBool(svc, "LIBFPTR_PARAM_PRINTER_ERROR");
            s.CutError = KktChecks.TryGetParamBool(svc, "LIBFPTR_PARAM_CUT_ERROR");
            s.PrinterOverheat = KktChecks.TryGetParamBool(svc, "LIBFPTR_PARAM_PRINTER_OVERHEAT");
            // Открытый чек — тип чека не «закрыт».
            int? receiptType = KktChecks.TryGetParamInt(svc, "LIBFPTR_PARAM_RECEIPT_TYPE");
            // An unreadable receipt type leaves HasOpenDocument null. If LIBFPTR_RT_CLOSED is
            // unknown, 0 is taken as the closed value. Example: type 1 against closed 0 gives
            // true.
            s.HasOpenDocument = receiptType == null ? null : receiptType != (svc.TryGetConstInt("LIBFPTR_RT_CLOSED") ?? 0);
            s.KktDateTime = KktChecks.TryGetParamDateTime(svc, "LIBFPTR_PARAM_DATE_TIME");
            // Stamped with local time right after the read, which pairs the device clock with the
            // PC clock at that moment.
            s.KktDateTimeReadAt = DateTime.Now;
        }
        else
        {
            // Only the main status block records the driver error this way. The other blocks just
            // log through Query.
            svc.CaptureLastError("Статус ККТ");
        }

        if (Query(svc, log, "LIBFPTR_DT_FATAL_STATUS"))
        {
            // Lists the text of each flag that reads true. Unread and false flags are both left
            // out, so an empty list means no flag reported true.
            s.FatalErrors = FatalFlags.Where(f => KktChecks.TryGetParamBool(svc, f.Param) == true).Select(f => f.Text).ToList();
            // Two of the fatal flags are also kept as separate nullable fields, which stay null
            // when the flag can't be read.
            s.RtcFault = KktChecks.TryGetParamBool(svc, "LIBFPTR_PARAM_RTC_FAULT");
            s.FnInvalid = KktChecks.TryGetParamBool(svc, "LIBFPTR_PARAM_INVALID_FN");
            // Set only after the block's fields have been assigned.
            s.FatalReadOk = true;
        }

        var power = KktChecks.TryReadPowerState(svc, log);
        // A null result from the power helper leaves every power field untouched.
        if (power != null)
        {
            s.RtcBatteryVoltage = power.RtcVoltage;
            s.PowerSupplyVoltage = power.SupplyVoltage;
            // Без аккумулятора его поля остаются null (стационарная модель).
            if (power.HasBattery)
            {
                s.BatteryCharge = power.BatteryCharge;
                s.BatteryVoltage = power.BatteryVoltage;
                s.UseBattery = power.OnBattery;
                s.BatteryCharging = power.Charging;
                s.CanPrintOnBattery = power.CanPrintOnBattery;
            }
        }

        if (Query(svc, log, "LIBFPTR_DT_SOFT_LOCK_STATUS"))
        {
            s.SoftBound = KktChecks.TryGetParamBool(svc, "LIBFPTR_PARAM_SOFT_BOUND");
            s.SoftLocked = KktChecks.TryGetParamBool(svc, "LIBFPTR_PARAM_SOFT_LOCKED");
            s.SoftLockDaysToCheck = KktChecks.TryGetParamInt(svc, "LIBFPTR_PARAM_SOFT_DAYS_TO_CHECK");
            s.SoftLockName = KktChecks.TryGetParamString(svc, "LIBFPTR_PARAM_SOFT_NAME");
        }

        if (Query(svc, log, "LIBFPTR_FNDT_FREE_MEMORY"))
        {
            s.FnDocumentsResource = KktChecks.TryGetParamInt(svc, "LIBFPTR_PARAM_DOCUMENTS_COUNT");
            s.FnFreeMemoryKb = KktChecks.TryGetParamInt(svc, "LIBFPTR_PARAM_FREE_MEMORY");
        }

        if (Query(svc, log, "LIBFPTR_FNDT_MARKING_MODE_STATUS"))
        {
            s.MarkingBlocked = KktChecks.TryGetParamBool(svc, "LIBFPTR_PARAM_MARKING_BLOCKED");
            s.MarkingNoticeMemoryPercent = KktChecks.TryGetParamInt(svc, "LIBFPTR_PARAM_NOTICE_MEMORY_FULLNESS");
            s.MarkingNoticeCount = KktChecks.TryGetParamInt(svc, "LIBFPTR_PARAM_NOTICE_COUNT");
        }

        if (Query(svc, log, "LIBFPTR_FNDT_ISM_EXCHANGE_STATUS"))
        {
            // Same parameter name as the FN free-memory block, but read after a different query,
            // so each field gets its own query's value.
            s.IsmUnsentCount = KktChecks.TryGetParamInt(svc, "LIBFPTR_PARAM_DOCUMENTS_COUNT");
            s.IsmFirstUnsentDateTime = KktChecks.TryGetParamDateTime(svc, "LIBFPTR_PARAM_DATE_TIME");
        }

        if (Query(svc, log, "LIBFPTR_FNDT_ISM_ERRORS"))
        {
            s.IsmNetworkErrorCode = KktChecks.TryGetParamInt(svc, "LIBFPTR_PARAM_NETWORK_ERROR");
            s.IsmNetworkErrorText = KktChecks.TryGetParamString(svc, "LIBFPTR_PARAM_NETWORK_ERROR_TEXT");
            s.IsmErrorCode = KktChecks.TryGetParamInt(svc, "LIBFPTR_PARAM_ISM_ERROR");
            s.IsmErrorText = KktChecks.TryGetParamString(svc, "LIBFPTR_PARAM_ISM_ERROR_TEXT");
        }
    }

    /// <summary>
    /// queryData (DT_*) или fnQueryData (FNDT_*) по имени типа данных. false — тип неизвестен
    /// драйверу или запрос не прошёл.
    /// </summary>
    private static bool Query(AtolFptr10Service svc, Action<string> log, string dataType)
    {
        // The prefix decides both the parameter constant and the method. "LIBFPTR_FNDT_ISM_ERRORS"
        // uses LIBFPTR_PARAM_FN_DATA_TYPE with fnQueryData, and "LIBFPTR_DT_STATUS" uses
        // LIBFPTR_PARAM_DATA_TYPE with queryData.
        bool fn = dataType.StartsWith("LIBFPTR_FNDT_", StringComparison.Ordinal);
        int? type = svc.TryGetConstInt(dataType);
        int? param = svc.TryGetConstInt(fn ? "LIBFPTR_PARAM_FN_DATA_TYPE" : "LIBFPTR_PARAM_DATA_TYPE");
        // Returns false without logging, so a block whose constants the driver lacks is skipped
        // silently.
        if (type == null || param == null)
            return false;
        dynamic f = svc.Fptr;
        try
        {
            f.setParam(param.Value, type.Value);
            if ((int)(fn ? f.fnQueryData() : f.queryData()) == 0)
                return true;
            // A non-zero return is logged with the driver's error code and description, then falls
            // through to false.
            log($"Статус ККТ {dataType}: {f.errorCode()} {f.errorDescription()}");
        }
        catch (Exception ex)
        {
            log($"Статус ККТ {dataType} EX: {ex.Message}");
        }
        return false;
    }
}
