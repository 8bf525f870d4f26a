/*
 * Reads the time the current fiscal shift was opened from an ATOL fptr10 driver reached through
 * the service's dynamic Fptr object. Library constants are looked up by name, so the code
 * tolerates drivers that lack some of them. The main method queries shift state and stops if the
 * shift is closed. It then tries the date parameter first as a string and then as a DateTime, and
 * finally falls back to the last document's time. Text is parsed by ParseShiftDateTime, and times
 * well in the future are pulled back one day by AdjustShiftOpenedAt.
 */
using System;
using System.Globalization;

namespace EvvoDex.Services;

public static partial class KktChecks
{
    /// <summary>
    /// Returns null when the shift is closed, the driver query fails, or no source yields a year
    /// above 2000; any exception escaping the inner handlers reaches the outer catch, which logs it
    /// and returns null.
    /// </summary>
    public static DateTime? TryReadShiftOpenedAt(AtolFptr10Service svc, Action<string> log)
    {
        dynamic fptr = svc.Fptr;

        try
        {
            int dataType = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");
            int dtShift = svc.GetConstInt("LIBFPTR_DT_SHIFT_STATE");

            // Selects the shift-state data block; the parameters read below are only filled after
            // queryData succeeds on it.
            fptr.setParam(dataType, dtShift);
            if ((int)fptr.queryData() != 0)
            {
                log($"SHIFT_OPENED_AT queryData: {fptr.errorCode()} {fptr.errorDescription()}");
                return null;
            }

            // The closed-state check runs only when both constants resolve, and a failing
            // getParamInt is swallowed so reading the time still proceeds.
            int? shiftStateParam = svc.TryGetConstInt("LIBFPTR_PARAM_SHIFT_STATE");
            int? stClosed = svc.TryGetConstInt("LIBFPTR_SS_CLOSED");
            if (shiftStateParam.HasValue && stClosed.HasValue)
            {
                try
                {
                    int state = (int)fptr.getParamInt(shiftStateParam.Value);
                    if (state == stClosed.Value)
                    {
                        // The closed message is logged once per run of closed polls; resetting the
                        // flag on an open shift lets the next closure be logged again.
                        if (!svc.ShiftLogState.LoggedClosedNoTime)
                        {
                            log("SHIFT_OPENED_AT: смена закрыта, времени открытия нет.");
                            svc.ShiftLogState.LoggedClosedNoTime = true;
                        }
                        return null;
                    }
                    svc.ShiftLogState.LoggedClosedNoTime = false;
                }
                catch { }
            }

            // Takes the first constant name the driver defines, so only one parameter id is tried
            // below.
            int? dtparam = svc.TryGetConstInt("LIBFPTR_PARAM_DATE_TIME")
                           ?? svc.TryGetConstInt("LIBFPTR_PARAM_DATETIME")
                           ?? svc.TryGetConstInt("LIBFPTR_PARAM_OPEN_DATE");
            if (!dtparam.HasValue)
            {
                log("SHIFT_OPENED_AT: LIBFPTR_PARAM_DATE_TIME отсутствует в COM.");
                return TryReadOpenedAtFromLastDoc(svc, log);
            }

            // Try string first.
            try
            {
                // A null string becomes empty, and empty or whitespace text skips parsing and goes
                // on to the DateTime read.
                string? rawText = ((string?)fptr.getParamString(dtparam.Value)) ?? "";
                rawText = rawText.Trim();
                if (!string.IsNullOrEmpty(rawText))
                {
                    log($"SHIFT_OPENED_AT raw string='{rawText}'");

                    DateTime? parsed = ParseShiftDateTime(rawText);
                    // The year check rejects default or zero-like values, which would otherwise be
                    // returned as a real opening time.
                    if (parsed is { Year: > 2000 })
                    {
                        return AdjustShiftOpenedAt(parsed.Value, log);
                    }
                }
            }
            catch (Exception ex)
            {
                log($"SHIFT_OPENED_AT getParamString EX: {ex.Message}");
            }

            try
            {
                DateTime openedAt = (DateTime)fptr.getParamDateTime(dtparam.Value);
                log($"SHIFT_OPENED_AT raw datetime={openedAt:yyyy-MM-dd HH:mm:ss}");
                if (openedAt.Year > 2000)
                {
                    return AdjustShiftOpenedAt(openedAt, log);
                }
                // Reached when the DateTime read succeeded but held a year of 2000 or earlier;
                // control falls through to the last-document fallback.
                log("SHIFT_OPENED_AT: устройство вернуло epoch zero — данные отсутствуют, пробую last-doc fallback.");
            }
            catch (Exception ex)
            {
                log($"SHIFT_OPENED_AT getParamDateTime EX: {ex.Message}");
            }

            return TryReadOpenedAtFromLastDoc(svc, log);
        }
        catch (Exception ex)
        {
            log($"TryReadShiftOpenedAt EX: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Резервный способ оценить «время открытия смены»: запросить через queryData
    /// <c>LIBFPTR_DT_LAST_DOCUMENT_DATE_TIME</c> и прочитать время последнего документа.
    /// Возвращает его, если время позже epoch; иначе null.
    /// </summary>
    static DateTime? TryReadOpenedAtFromLastDoc(AtolFptr10Service svc, Action<string> log)
    {
        dynamic fptr = svc.Fptr;
        try
        {
            int dataType = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");
            // Uses a separate queryData, so the shift-state parameters read earlier are no longer
            // current after this call.
            int? dt = svc.TryGetConstInt("LIBFPTR_DT_LAST_DOCUMENT_DATE_TIME")
                   ?? svc.TryGetConstInt("LIBFPTR_DT_LAST_DOCUMENT");
            if (!dt.HasValue)
            {
                log("SHIFT_OPENED_AT fallback: LIBFPTR_DT_LAST_DOCUMENT_DATE_TIME отсутствует.");
                return null;
            }

            fptr.setParam(dataType, dt.Value);
            int rc = (int)fptr.queryData();
            if (rc != 0)
            {
                log($"SHIFT_OPENED_AT fallback queryData: rc={rc} '{fptr.errorDescription()}'");
                return null;
            }

            int? dtparam = svc.TryGetConstInt("LIBFPTR_PARAM_DATE_TIME")
                          ?? svc.TryGetConstInt("LIBFPTR_PARAM_DATETIME");
            if (!dtparam.HasValue)
                return null;

            try
            {
                string? s = ((string?)fptr.getParamString(dtparam.Value)) ?? "";
                s = s.Trim();
                if (!string.IsNullOrEmpty(s))
                {
                    DateTime? p = ParseShiftDateTime(s);
                    if (p is { Year: > 2000 })
                    {
                        log($"SHIFT_OPENED_AT fallback (last-doc string): {p:yyyy-MM-dd HH:mm:ss}");
                        // Fallback results skip AdjustShiftOpenedAt, so a future-dated
                        // last-document time is returned unchanged.
                        return p;
                    }
                }
            }
            catch { }

            try
            {
                DateTime dat = (DateTime)fptr.getParamDateTime(dtparam.Value);
                if (dat.Year > 2000)
                {
                    log($"SHIFT_OPENED_AT fallback (last-doc datetime): {dat:yyyy-MM-dd HH:mm:ss}");
                    return dat;
                }
            }
            catch { }
        }
        catch (Exception ex)
        {
            log($"TryReadOpenedAtFromLastDoc EX: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Exact formats are tried in order and the first match wins, so dotted text is read day-first
    /// (dd.MM.yyyy) and only slashed text is read month-first. Anything left is tried with the
    /// current culture, then the invariant culture, and null is returned if every attempt fails.
    /// </summary>
    static DateTime? ParseShiftDateTime(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        string[] formats =
        {
            "yyyy.MM.dd HH:mm:ss", "yyyy.MM.dd HH:mm", "yyyy.MM.dd",
            "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy",
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
            "MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy",
        };
        foreach (string f in formats)
        {
            if (DateTime.TryParseExact(s, f, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt))
                return dt;
        }
        if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var byCurrentCulture))
            return byCurrentCulture;
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var byInvariantCulture))
            return byInvariantCulture;
        return null;
    }

    /// <summary>
    /// Если <paramref name="raw"/> позже <c>DateTime.Now</c> более чем на 30 минут,
    /// то это время окончания смены, а не её открытия — вычитаем 24 часа.
    /// </summary>
    static DateTime AdjustShiftOpenedAt(DateTime raw, Action<string> log)
    {
        DateTime now = DateTime.Now;
        double aheadMin = (raw - now).TotalMinutes;
        // The check is strictly greater than 30, so a time exactly 30 minutes ahead is kept. For
        // example, a raw value 20 hours ahead of now becomes 4 hours before now, while one 10
        // minutes ahead is returned as is.
        if (aheadMin > 30.0)
        {
            DateTime fixedAt = raw.AddHours(-24.0);
            log($"SHIFT_OPENED_AT: raw={raw:yyyy-MM-dd HH:mm:ss} в будущем, " +
                $"вычитаю 24ч → {fixedAt:yyyy-MM-dd HH:mm:ss} (это была expiry-time).");
            return fixedAt;
        }
        return raw;
    }
}
