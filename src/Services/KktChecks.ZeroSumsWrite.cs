/*
 * Turns off the device setting that prints zero sums on a fiscal register reached through a
 * late-bound driver object, and reads a code from the receipt header under the device lock. The
 * write switches the device into programming mode, writes the setting and then commits it, falls
 * back to staging a bare parameter if the write did not succeed, and restores registration mode
 * afterwards. Each driver step is wrapped in its own try/catch and only logs on failure, so one
 * failing step never stops the later ones. Driver constants are looked up by name at run time, and
 * a missing constant skips its step.
 */
using System;
using System.Runtime.CompilerServices;

namespace EvvoDex.Services
{
    public static partial class KktChecks
    {
        /// <summary>
        /// Reports only through log and never throws on driver errors, so a caller cannot tell
        /// success from failure except through the log text.
        /// </summary>
        private static void WriteZeroSumsDisabledSetting(AtolFptr10Service svc, Action<string> log)
        {
            dynamic d = svc.Fptr;
            // Falls back to the configuration-mode constant when no programming-mode constant
            // exists; if either mode constant is missing, the switch is skipped and switchedOut
            // stays false.
            int? progMode = svc.TryGetConstInt("LIBFPTR_MODE_PROGRAMMING") ?? svc.TryGetConstInt("LIBFPTR_MODE_CONFIGURATION");
            int? regMode = svc.TryGetConstInt("LIBFPTR_MODE_REGISTRATION");
            int? modeParam = svc.TryGetConstInt("LIBFPTR_PARAM_MODE");
            bool switchedOut = false;
            try
            {
                // 1) Переводим ККТ в режим программирования.
                try
                {
                    if (modeParam != null && progMode != null)
                    {
                        d.setParam(modeParam.Value, progMode.Value);
                        // A return of 0 means success, a non-null value is a driver error code,
                        // and null is treated as the method not being found.
                        int? rc = InvokeFptrMethod(d, "setMode", log);
                        if (rc == 0) { switchedOut = true; log("Режим программирования включён."); }
                        else if (rc != null)
                        {
                            log($"setMode(PROGRAMMING): rc={rc} {d.errorCode()} {d.errorDescription()}");
                        }
                        else { log("setMode: метод не найден ни через reflection, ни через late-binding."); }
                    }
                }
                catch (Exception ex) { log("setMode(PROGRAMMING) EX: " + ex.Message); }

                // 2) Пишем настройку устройства: id=46 (PrintZeroSums), value=0.
                bool settingWritten = false;
                try
                {
                    int? sid = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_ID");
                    int? sval = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_VALUE");
                    if (sid != null && sval != null)
                    {
                        // The setting id is passed as an int constant, while the value is passed
                        // as the string "0".
                        d.setParam(sid.Value, SettingIdPrintZeroSums);
                        d.setParam(sval.Value, "0");
                        int? rc = InvokeFptrMethod(d, "writeDeviceSetting", log);
                        if (rc == 0)
                        {
                            log($"writeDeviceSetting #{SettingIdPrintZeroSums} = 0 (rc=0).");
                            settingWritten = true;
                            // Фиксируем настройку в памяти ККТ.
                            int? crc = InvokeFptrMethod(d, "commitSettings", log);
                            if (crc == 0) log("commitSettings rc=0 — сохранено в EEPROM.");
                            else if (crc != null) log($"commitSettings rc={crc} {d.errorCode()} {d.errorDescription()}");
                            else log("commitSettings: метод отсутствует в AddIn.Fptr10 (драйвер может не поддерживать фиксацию).");
                        }
                        else if (rc != null) log($"writeDeviceSetting: rc={rc} {d.errorCode()} {d.errorDescription()}");
                        else log("writeDeviceSetting: метод не найден ни через reflection, ни через late-binding.");
                    }
                    else log("LIBFPTR_PARAM_SETTING_ID/VALUE: константы не найдены в COM.");
                }
                catch (Exception ex) { log("writeDeviceSetting EX: " + ex.Message); }

                // Reached when a constant was missing, the write returned non-zero or null, or the
                // write threw.
                if (!settingWritten)
                {
                    try
                    {
                        // Only stages the parameter: no driver call applies it, so the read-back decides.
                        d.setParam(SettingIdPrintZeroSums, 0);
                        log($"setParam({SettingIdPrintZeroSums}, 0) — legacy путь: параметр задан, драйвер его не применяет.");
                    }
                    catch (Exception ex)
                    {
                        log($"setParam({SettingIdPrintZeroSums}, 0) EX: {ex.Message}");
                        log("Не удалось автоматически отключить нулевые суммы — настройте вручную через ККТ Админ.");
                    }
                }
            }
            finally
            {
                // Registration mode is restored only if this method itself switched the device
                // out, so a device that was never switched is left untouched.
                if (switchedOut)
                {
                    try
                    {
                        // If the registration or mode constant is missing, nothing is restored and
                        // nothing is logged.
                        if (modeParam != null && regMode != null)
                        {
                            d.setParam(modeParam.Value, regMode.Value);
                            int? rc = InvokeFptrMethod(d, "setMode", log);
                            if (rc == 0) log("Режим регистрации восстановлен.");
                            else if (rc != null) log($"setMode(REGISTRATION): rc={rc} {d.errorCode()} {d.errorDescription()}");
                        }
                    }
                    catch (Exception ex) { log("setMode(REGISTRATION) EX: " + ex.Message); }
                }
            }
        }

        /// <summary>
        /// Прочитать код туалета из клише под блокировкой устройства, с приостановкой опроса.
        /// </summary>
        public static ToiletCodeInfo TryReadToiletCodeFromCliche(AtolFptr10Service svc, Action<string> log)
        {
            try
            {
                // Polling is suspended inside the device lock, and the suspension is disposed
                // before the lock is released.
                return svc.WithDeviceLock(() =>
                {
                    using (svc.SuspendPolling())
                        return TryReadToiletCodeFromClicheCore(svc, log);
                });
            }
            catch (Exception exOuter)
            {
                // Exceptions from taking the lock, suspending polling or the core read all end up
                // here and become a Failed result carrying the message, so this method does not
                // throw them.
                log("TryReadToiletCodeFromCliche EX: " + exOuter.Message);
                return new ToiletCodeInfo { Failed = true, Message = exOuter.Message };
            }
        }
    }
}
