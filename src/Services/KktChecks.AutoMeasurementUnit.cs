/*
 * Enables the driver's automatic measurement-unit setting and prints a copy of the last document,
 * through the late-bound driver object in svc.Fptr. Both routines try several setting keys or
 * method names in turn, because the ones that exist differ between driver versions. They log each
 * attempt through the callback and return a bool that reports success. The public print method
 * takes the device lock and pauses polling around its core routine.
 */
using System;

namespace EvvoDex.Services
{
    /// <summary>
    /// Вспомогательные проверки и действия ККМ: чтение настроек, копия последнего документа.
    /// </summary>
    public static partial class KktChecks
    {
        /// <summary>
        /// Returns true at the first key whose apply returns rc 0 and whose read-back is "1" or
        /// "true", or whose read-back throws. Saving to the profile is attempted but does not
        /// decide the result.
        /// </summary>
        private static bool TryEnableAutoMeasurementUnitInDriverCore(AtolFptr10Service svc, Action<string> log)
        {
            // The object is dynamic, so a missing driver member shows up as a runtime exception,
            // which the per-key catch logs before the loop moves on.
            dynamic fptr = svc.Fptr;

            // Разные версии драйвера / прошивки могут использовать разные ключи; пробуем известные по очереди.
            string[] keys = {
                svc.TryGetConstString("LIBFPTR_SETTING_AUTO_MEASUREMENT_UNIT"),
                svc.TryGetConstString("LIBFPTR_SETTING_AUTO_QUANTITY_MEASURE"),
                "AutoMeasurementUnit",
                "autoMeasurementUnit",
                "auto_measurement_unit",
            };

            foreach (var key in keys)
            {
                // Constant lookups that produce an empty or whitespace key are skipped, so only
                // literal keys are tried when the constants are absent.
                if (string.IsNullOrWhiteSpace(key)) continue;

                try
                {
                    fptr.setSingleSetting(key, "1");

                    // A null result means the method could not be called at all, not that it
                    // failed. The branches below rely on this.
                    int? resultApply = InvokeFptrMethod(fptr, "applySingleSettings", log);
                    if (resultApply == 0)
                    {
                        string[] saveMethodNames =
                        {
                            "applyAndSaveSingleSettings",
                            "saveSingleSettings",
                            "saveSettings",
                        };

                        bool saved = false;
                        // Tries each save method in order and stops at the first that returns 0. A
                        // null result is skipped without a log line, because that method is simply
                        // absent.
                        foreach (var saveMethod in saveMethodNames)
                        {
                            int? rcSave = InvokeFptrMethod(fptr, saveMethod, log);
                            if (rcSave == 0)
                            {
                                log($"✅ AutoMeasurementUnit сохранён в профиле драйвера (метод '{saveMethod}').");
                                saved = true;
                                break;
                            }
                            if (rcSave != null)
                                log($"{saveMethod}: rc={rcSave} {fptr.errorCode()} {fptr.errorDescription()}");
                        }

                        // An unsaved setting still counts as enabled for this session, so this
                        // only logs and execution continues to the read-back.
                        if (!saved)
                            log("Сохранить AutoMeasurementUnit в профиле драйвера не удалось — настройка живёт только в этой сессии. Поставьте галочку вручную в свойствах драйвера, если нужна постоянная.");

                        // Read-back: если драйвер вернул '1' — флаг включён.
                        // Если прочитать не удалось — после apply rc=0 считаем флаг УСТАНОВЛЕННЫМ.
                        try
                        {
                            var singleValue = fptr.getSingleSetting(key);
                            string readBack = singleValue?.ToString()?.Trim() ?? "";
                            // For example, " True " trims to "True" and passes the
                            // case-insensitive check. "0" or "" fails, and the loop then tries the
                            // next key.
                            bool ok = readBack == "1" || readBack.Equals("true", StringComparison.OrdinalIgnoreCase);
                            log($"✅ AutoMeasurementUnit в драйвере (ключ='{key}') = '{readBack}' → {(ok ? "ВКЛЮЧЁН" : "не подтвердился")}.");

                            if (ok)
                                return true;
                        }
                        catch (Exception ex)
                        {
                            // Apply already returned 0, so a read-back that cannot be done is
                            // treated as success rather than as a reason to try more keys.
                            log($"AutoMeasurementUnit ('{key}') apply rc=0, read-back недоступен ({ex.Message}) — считаем ВКЛЮЧЁННЫМ.");
                            return true;
                        }
                    }
                    else if (resultApply != null)
                    {
                        log($"applySingleSettings('{key}'='1'): rc={resultApply} {fptr.errorCode()} {fptr.errorDescription()}");
                    }
                    else
                    {
                        log("applySingleSettings: метод не найден ни через reflection, ни через late-binding.");
                    }
                }
                catch (Exception ex)
                {
                    log($"setSingleSetting('{key}', '1'): {ex.Message}");
                }
            }

            // Reached only when every key was skipped, threw, or did not confirm.
            log("Не удалось включить AutoMeasurementUnit в драйвере — тег 2108 будет передаваться только если настройка включена в ККМ.");
            return false;
        }

        /// <summary>
        /// Распечатать копию последнего документа (аналог чековой ленты).
        /// Использует fptr.report(RT_LAST_DOCUMENT) и fallback-методы драйвера.
        /// </summary>
        public static bool PrintLastDocumentCopy(AtolFptr10Service svc, Action<string> log)
        {
            // The device lock is taken first, then polling is paused. Disposing the pause when the
            // core returns resumes polling while the lock is still held.
            return svc.WithDeviceLock(() =>
            {
                using (svc.SuspendPolling())
                    return PrintLastDocumentCopyCore(svc, log);
            });
        }

        private static bool PrintLastDocumentCopyCore(AtolFptr10Service svc, Action<string> log)
        {
            dynamic fptr = svc.Fptr;

            // Основной путь: setParam(REPORT_TYPE, RT_LAST_DOCUMENT) + report().
            try
            {
                // Both constants must resolve. If either is null, the report path is skipped and
                // the fallback methods are used.
                var reportTypeKey = svc.TryGetConstInt("LIBFPTR_PARAM_REPORT_TYPE");
                var rtLast = svc.TryGetConstInt("LIBFPTR_RT_LAST_DOCUMENT");
                if (reportTypeKey != null && rtLast != null)
                {
                    fptr.setParam(reportTypeKey.Value, rtLast.Value);
                    int rc = fptr.report();
                    if (rc == 0)
                    {
                        log("✅ Копия последнего документа распечатана (report + RT_LAST_DOCUMENT).");
                        return true;
                    }
                    // A non-zero rc does not end the attempt. Control falls through to the
                    // fallback methods, just as it does after an exception.
                    log($"report(RT_LAST_DOCUMENT): {fptr.errorCode()} {fptr.errorDescription()}");
                }
                else
                {
                    log("RT_LAST_DOCUMENT: константы недоступны в текущей версии драйвера, использую fallback.");
                }
            }
            catch (Exception ex)
            {
                log($"report(RT_LAST_DOCUMENT) EX: {ex.Message}");
            }

            // The document number is read once and passed to every fallback method. It may be
            // null.
            int? doc = TryReadLastDocumentNumber(svc, log);
            string[] fallbackMethods =
            {
                "repeatDocument",
                "reprintDocument",
                "printLastDocumentCopy",
                "repeatReceipt",
                "printDocumentCopy",
            };

            foreach (var methodName in fallbackMethods)
            {
                try
                {
                    // False means this method was unusable. An exception is logged, and in both
                    // cases the next name is tried.
                    if (!TryInvokeDriverMethod(fptr, log, methodName, doc))
                        continue;

                    log($"✅ Копия последнего документа распечатана ({methodName}).");
                    return true;
                }
                catch (Exception ex)
                {
                    log($"{methodName} EX: {ex.Message}");
                }
            }

            // False here means the report path and every fallback failed.
            log("Не найден поддерживаемый метод печати копии последнего документа в текущей версии драйвера.");
            return false;
        }
    }
}
