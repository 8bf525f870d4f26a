/*
 * Writes a toilet-code line into the cash register's receipt cliché through the device's settings.
 * Every cliché line is read first. The line is then either written over an existing line that
 * carries the code label, or added as a separator, the code and another separator below the last
 * occupied line. The register is put into programming mode for the write, the change is committed,
 * and the written row is read back to check it. Registration mode is restored in a finally block.
 * The second method runs the driver's automatic measurement-unit setup under the device lock while
 * polling is suspended.
 */
using System;
using System.Threading;
using EvvoDex.Utils;

namespace EvvoDex.Services;

public static partial class KktChecks
{
    private static (ToiletCodeWriteResult Result, string Message) PlaceToiletCodeLineInCliche(
        AtolFptr10Service svc, string code, string terminator, Action<string> log)
    {
        // The driver object is dynamic, so setParam, errorCode and the other calls are resolved at
        // run time.
        dynamic fptr = svc.Fptr!;
        var lines = new string?[ClicheLinesCount];
        var anyRead = false;
        for (var i = 0; i < ClicheLinesCount; i++)
        {
            // A null result means that setting could not be read, so such a line counts as unknown
            // rather than as empty.
            lines[i] = TryReadClicheLine(svc, ClicheFirstLineSettingId + i, log);
            if (lines[i] != null) anyRead = true;
        }

        // With no readable line there is no way to tell free rows from used ones, so the method
        // fails before writing anything.
        if (!anyRead)
        {
            log("Клише: не удалось прочитать ни одной строки — модель не поддерживает настройки 184..203?");
            return (ToiletCodeWriteResult.Failed, "Не удалось прочитать клише с ККМ.");
        }

        for (var i = 0; i < ClicheLinesCount; i++)
            log($"Клише[{i + 1}] = '{lines[i] ?? "<нет>"}'");

        var lineBody = FormatClicheDoubleWidthLine("Код от туалета " + code, terminator);

        // Найти существующую строку с кодом, чтобы заменить её.
        var replaceIdx = -1;
        for (var i = 0; i < ClicheLinesCount; i++)
        {
            // The first line whose visible text contains the label, ignoring case, is the one
            // replaced.
            var visible = StripClicheFormatting(lines[i]);
            if (visible.IndexOf(ToiletCodeLabel, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                replaceIdx = i;
                break;
            }
        }

        // Иначе — ищем свободные строки: должно быть минимум 3 свободных строки ниже последней непустой.
        var lastNonEmpty = -1;
        for (var i = 0; i < ClicheLinesCount; i++)
        {
            var visible = StripClicheFormatting(lines[i]);
            // A line made only of formatting, with nothing visible, still counts as occupied, so
            // new rows never overwrite it.
            if (!string.IsNullOrWhiteSpace(visible) || !string.IsNullOrWhiteSpace(lines[i])) lastNonEmpty = i;
        }
        // Three rows are needed below the last occupied line. With 20 lines and lastNonEmpty = 16,
        // 16 + 3 = 19 < 20, so rows 17–19 are free. With lastNonEmpty = 17 the check fails. An
        // empty cliché (-1) uses rows 0–2.
        if (replaceIdx < 0 && lastNonEmpty + 3 >= ClicheLinesCount)
        {
            log($"Клише: нет 3 свободных строк (занято до строки {lastNonEmpty + 1} из {ClicheLinesCount}).");
            return (ToiletCodeWriteResult.NoFreeLines,
                $"В клише нет трёх свободных строк — освободите место через тест драйвера.");
        }

        // Перевести ККМ в режим программирования клише.
        var programmeMode = svc.TryGetConstInt("LIBFPTR_MODE_PROGRAMMING")
                            ?? svc.TryGetConstInt("LIBFPTR_MODE_CONFIGURATION");
        var registrationMode = svc.TryGetConstInt("LIBFPTR_MODE_REGISTRATION");
        var paramModeId = svc.TryGetConstInt("LIBFPTR_PARAM_MODE");
        var switchedToProgrammeMode = false;
        // The outer try/finally brings back registration mode on every return and exception once
        // programming mode was entered.
        try
        {
        try
        {
            // If either constant is missing, no mode switch is tried and the write still goes
            // ahead.
            if (paramModeId != null && programmeMode != null)
            {
                fptr.setParam(paramModeId.Value, programmeMode.Value);
                int? rcMode = InvokeFptrMethod(fptr, "setMode", log);
                if (rcMode == 0)
                {
                    switchedToProgrammeMode = true;
                    log("Клише: режим программирования включён.");
                }
                else
                {
                    log($"Клише setMode(PROGRAMMING): rc={rcMode} {fptr.errorCode()} {fptr.errorDescription()}");
                }
            }
        }
        catch (Exception ex)
        {
            log("Клише setMode(PROGRAMMING) EX: " + ex.Message);
        }

        // Записать строку.
        int committedRow; // индекс строки, в которой теперь лежит код
        bool written;
        if (replaceIdx >= 0)
        {
            committedRow = replaceIdx;
            written = TryWriteClicheLine(svc, ClicheFirstLineSettingId + replaceIdx, lineBody, log);
        }
        else
        {
            // Разделитель → код → разделитель.
            var sepRow1 = lastNonEmpty + 1;
            var codeRow = sepRow1 + 1;
            committedRow = codeRow;
            // The non-short-circuit & makes all three writes run even when an earlier one fails,
            // and the result is true only if each one succeeded.
            written = TryWriteClicheSeparator(svc, ClicheFirstLineSettingId + sepRow1, log)
                      & TryWriteClicheLine(svc, ClicheFirstLineSettingId + sepRow1 + 1, lineBody, log)
                      & TryWriteClicheSeparator(svc, ClicheFirstLineSettingId + sepRow1 + 2, log);
        }

        if (!written)
        {
            var lastError = 0;
            // If errorCode itself throws, lastError stays 0 and the generic failure is returned.
            try { lastError = (int)fptr.errorCode(); } catch { }
            // Only these two error codes are reported as a licence problem.
            if (lastError == 94 || lastError == 96)
                return (ToiletCodeWriteResult.LicenseProblem,
                    "ККМ отклонила запись клише: " + LibFptrErrors.Format(lastError) +
                    ". Проверьте лицензии ККТ («Лицензии» в окне ККТ или в MARS).");
            return (ToiletCodeWriteResult.Failed, "ККМ отклонила запись строк клише (см. лог).");
        }

        // Зафиксировать (commitSettings ставит клише в EEPROM).
        int? rcCommit = InvokeFptrMethod(fptr, "commitSettings", log);
        // A failed commit is only logged, and the read-back then decides the result.
        if (rcCommit == 0)
            log("Клише commitSettings rc=0 — сохранено в EEPROM.");
        else
            log($"Клише commitSettings rc={rcCommit} {fptr.errorCode()} {fptr.errorDescription()}");

        // Проверка read-back.
        try { Thread.Sleep(200); } catch { }
        var verify = TryReadClicheLine(svc, ClicheFirstLineSettingId + committedRow, log);
        // The check is ordinal, so it is case-sensitive, and it looks only at the row that
        // received the code.
        if (verify != null && StripClicheFormatting(verify).IndexOf(code, StringComparison.Ordinal) >= 0)
        {
            log($"Клише: read-back подтвердил код (строка {committedRow + 1}).");
            // committedRow is a 0-based code row, which is also the 1-based number of the
            // separator above it. For lastNonEmpty = 4, rows 5, 6 and 7 are written and the
            // message says 6–8.
            return replaceIdx >= 0
                ? (ToiletCodeWriteResult.Updated, $"Код обновлён в строке {committedRow + 1} клише.")
                : (ToiletCodeWriteResult.Written, $"Код записан в клише (строки {committedRow}–{committedRow + 2}).");
        }

        log($"Клише: read-back не подтвердил запись (строка {committedRow + 1} = '{verify ?? "<нет>"}').");
        return (ToiletCodeWriteResult.Failed,
            "Запись прошла, но проверка не подтвердила код — проверьте клише на чеке.");
        }
        finally
        {
            // The mode is restored only when setMode to programming returned 0.
            if (switchedToProgrammeMode)
            {
                // Вернуть режим регистрации, чтобы продажи шли как прежде.
                try
                {
                    if (paramModeId != null && registrationMode != null)
                    {
                        fptr.setParam(paramModeId.Value, registrationMode.Value);
                        int? rc = InvokeFptrMethod(fptr, "setMode", log);
                        if (rc == 0) log("Клише: режим регистрации восстановлен.");
                        else log($"Клише setMode(REGISTRATION): rc={rc}");
                    }
                }
                catch (Exception ex)
                {
                    log("Клише setMode(REGISTRATION) EX: " + ex.Message);
                }
            }
        }
    }

    public static bool TryEnableAutoMeasurementUnitInDriver(AtolFptr10Service svc, Action<string> log)
    {
        try
        {
            // The device lock, together with suspended polling, keeps background polling from
            // interleaving with the setup calls. Any exception is logged and turned into false.
            return svc.WithDeviceLock(() =>
            {
                using (svc.SuspendPolling())
                    return TryEnableAutoMeasurementUnitInDriverCore(svc, log);
            });
        }
        catch (Exception ex)
        {
            log("TryEnableAutoMeasurementUnitInDriver EX: " + ex.Message);
            return false;
        }
    }
}
