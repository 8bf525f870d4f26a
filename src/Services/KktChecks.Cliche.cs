/*
 * Reads and writes the cash register's cliche (receipt header) lines to find or store a line
 * holding ToiletCodeLabel, working through the device's dynamic fptr object and its
 * readDeviceSetting/writeDeviceSetting calls. Cliche line i maps to device setting
 * ClicheFirstLineSettingId + i. Reading scans the lines in order and strips display markers before
 * matching. Writing takes the device lock, suspends polling, then runs a license gate before
 * placing the line. A blocked gate stops the write, and a non-blocking reason is appended to the
 * message only when the write fails.
 */
using System;
using System.Linq;
using System.Text;

namespace EvvoDex.Services
{
    public static partial class KktChecks
    {
        /// <summary>Ищет в клише строку с кодом от туалета.</summary>
        private static ToiletCodeInfo TryReadToiletCodeFromClicheCore(AtolFptr10Service svc, Action<string> log)
        {
            // This flag separates "the device returned nothing at all" (Failed) from "lines were
            // read but none had the label", so the caller can tell the two apart.
            bool anyReadSucceeded = false;
            for (int i = 0; i < ClicheLinesCount; i++)
            {
                int id = ClicheFirstLineSettingId + i;
                string? raw = TryReadClicheLine(svc, id, log);
                // A null result means this setting could not be read, so the line is skipped
                // rather than ending the scan.
                if (raw is null) continue;
                anyReadSucceeded = true;
                string text = StripClicheMarkup(raw);
                // The match ignores case and the first matching line wins, so later lines with the
                // label are never examined.
                int idx = text.IndexOf(ToiletCodeLabel, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    // The code is everything after the label, trimmed; for example "Код от туалета
                    // 1234" gives "1234". An empty remainder still returns Found = true, with a
                    // message saying the code is empty.
                    string code = text[(idx + ToiletCodeLabel.Length)..].Trim();
                    log($"Клише[{i + 1}] содержит код от туалета: '{code}'");
                    return new ToiletCodeInfo
                    {
                        Found = true,
                        Code = code,
                        LineNumber = i + 1,
                        Message = code.Length > 0
                            ? $"Код найден в строке {i + 1} клише."
                            : $"Строка {i + 1} клише есть, но код в ней пустой."
                    };
                }
            }
            if (!anyReadSucceeded)
            {
                log("Клише: не удалось прочитать ни одной строки — модель не поддерживает настройки 184..203?");
                return new ToiletCodeInfo { Failed = true, Message = "Не удалось прочитать клише с ККМ." };
            }
            log("Клише: строки с кодом от туалета нет.");
            return new ToiletCodeInfo { Message = "В клише нет строки «Код от туалета» — код ещё не записывали." };
        }

        /// <summary>Записывает строку с кодом в клише ККТ.</summary>
        public static (ToiletCodeWriteResult Result, string Message) TryWriteToiletCodeToCliche(
            AtolFptr10Service svc, string code, string terminator, Action<string> log)
        {
            try
            {
                return svc.WithDeviceLock(() =>
                {
                // Polling resumes when this using scope ends, which happens inside the lambda and
                // so before the device lock is released.
                using var _ = svc.SuspendPolling();
                    return TryWriteToiletCodeToClicheCore(svc, code, terminator, log);
                });
            }
            catch (Exception ex)
            {
                // Any exception, whether from taking the lock or from the write itself, is turned
                // into a Failed result with the exception text instead of being thrown to the
                // caller.
                log($"TryWriteToiletCodeToCliche EX: {ex.Message}");
                return (ToiletCodeWriteResult.Failed, ex.Message);
            }
        }

        /// <summary>Маркер «»» перед каждым непробельным символом — двойная ширина в клише.</summary>
        private static string FormatClicheDoubleWidthLine(string text, string terminator)
        {
            // Capacity assumes at most two chars per input char plus the terminator. For example,
            // "12 3" with terminator "#" becomes "»1»2 »3#".
            var sb = new StringBuilder(text.Length * 2 + terminator.Length);
            foreach (char c in text)
                sb.Append(c == ' ' ? " " : "»" + c);
            sb.Append(terminator);
            return sb.ToString();
        }

        private static string StripClicheMarkup(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            return raw.Replace("»", "").Replace("⇌", "").Trim();
        }

        private static string StripClicheFormatting(string raw)
        {
            string s = StripClicheMarkup(raw);
            if (s.EndsWith("#", StringComparison.Ordinal))
                s = s[..^1];
            return s.Trim();
        }

        private static string? TryReadClicheLine(AtolFptr10Service svc, int settingId, Action<string> log)
        {
            try
            {
                dynamic fptr = svc.Fptr;
                int? keyId  = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_ID");
                int? keyVal = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_VALUE");
                // Missing setting-key constants are treated like an unreadable line, so the caller
                // skips it.
                if (keyId is null || keyVal is null) return null;
                fptr.setParam(keyId.Value, settingId);
                int? rc = InvokeFptrMethod(fptr, "readDeviceSetting", log);
                // A null rc also counts as failure here, because null != 0.
                if (rc != 0) return null;
                // If fetching the value fails after a successful read, an empty string is
                // returned, so the line still counts as read but cannot match the label.
                try { return (string)(fptr.getParamString(keyVal.Value) ?? ""); }
                catch { return ""; }
            }
            catch { return null; }
        }

        private static bool TryWriteClicheLine(AtolFptr10Service svc, int settingId, string value, Action<string> log)
        {
            dynamic fptr = svc.Fptr;
            int? keyId  = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_ID");
            int? keyVal = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_VALUE");
            if (keyId is null || keyVal is null)
            {
                log("Клише: LIBFPTR_PARAM_SETTING_ID/VALUE не найдены в COM.");
                return false;
            }
            // The id and value must both be set on fptr before writeDeviceSetting, which uses the
            // current parameters.
            fptr.setParam(keyId.Value, settingId);
            fptr.setParam(keyVal.Value, value);
            int? rc = InvokeFptrMethod(fptr, "writeDeviceSetting", log);
            if (rc != 0)
            {
                log($"writeDeviceSetting #{settingId}: rc={rc} {fptr.errorCode()} {fptr.errorDescription()}");
                return false;
            }
            return true;
        }

        /// <summary>51 — проходит не везде; откат на 42/31.</summary>
        private static bool TryWriteClicheSeparator(AtolFptr10Service svc, int settingId, Action<string> log)
        {
            // Widths are tried from widest to narrowest, stopping at the first write the device
            // accepts. It returns false only if all three writes fail.
            foreach (int width in new[] { 51, 42, 31 })
            {
                string line = "⇌" + new string('-', width);
                if (TryWriteClicheLine(svc, settingId, line, log))
                    return true;
            }
            return false;
        }

        private static (ToiletCodeWriteResult Result, string Message) TryWriteToiletCodeToClicheCore(
            AtolFptr10Service svc, string code, string terminator, Action<string> log)
        {
            // The gate runs before anything is written, so a blocked result leaves the cliche
            // untouched and returns LicenseProblem.
            var gate = CheckLicensesBeforeClicheWrite(svc, log);
            if (gate.Blocked)
            {
                log($"Клише: запись отменена — {gate.Reason}");
                return (ToiletCodeWriteResult.LicenseProblem, $"Запись в клише отменена: {gate.Reason}");
            }

            var write = PlaceToiletCodeLineInCliche(svc, code, terminator, log);
            // Запись не удалась — добавляем к сообщению возможную причину из проверки лицензий.
            if (gate.Reason.Length > 0
                && write.Result is not (ToiletCodeWriteResult.Written or ToiletCodeWriteResult.Updated))
            {
                return (write.Result, write.Message + $" Возможная причина: {gate.Reason}.");
            }
            return write;
        }

        /// <summary>
        /// Перед записью в клише — проверка лицензий ККМ с учётом версии прошивки. Возвращает
        /// признак блокировки и причину, которая добавляется к сообщению при сбое записи.
        /// При ошибке чтения проверка пропускается (мягкий режим).
        /// </summary>
        private static (bool Blocked, string Reason) CheckLicensesBeforeClicheWrite(
            AtolFptr10Service svc, Action<string> log)
        {
            // Any exception while reading versions or licenses falls through to (false, ""). The
            // write then proceeds and no reason is appended.
            try
            {
                var versions = KktLicenseInfoService.ReadVersionsQuick(svc, log);
                var licenses = KktLicenseInfoService.ReadLicensesCore(svc, log)
                    .Select(r => new KktFirmwareCatalog.LicenseState(r.Number, r.Name, r.Entered, r.ValidUntil))
                    .ToList();
                // In the log, a license whose Entered is explicitly false is marked "(нет)"; a
                // null Entered gets no mark.
                log($"Клише: проверка лицензий — прошивка {versions.Firmware}, лицензий {licenses.Count}: "
                    + string.Join(", ", licenses.Select(l =>
                        $"№{l.Number}{(l.Entered == false ? " (нет)" : "")}{(l.ValidUntil is { } d ? " до " + d.ToString("dd.MM.yyyy") : "")}")));
                // Today's date is passed as the reference date, presumably so ValidUntil can be
                // compared against it inside the catalog check.
                return KktFirmwareCatalog.CheckBeforeClicheWrite(versions.Firmware, licenses, DateTime.Today);
            }
            catch (Exception ex)
            {
                log("Клише: проверка лицензий не удалась — " + ex.Message);
                return (false, "");
            }
        }
    }
}
