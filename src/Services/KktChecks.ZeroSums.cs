using System;
using System.Reflection;
using System.Threading;

namespace EvvoDex.Services
{
    /// <summary>
    /// Доп-настройки ККТ, не покрываемые AtolFptr10Service:
    ///  - отключение печати чеков с нулевыми суммами
    /// </summary>
    public static partial class KktChecks
    {
        /// <summary>Итог отключения печати нулевых сумм в Z-отчёте (настройка 46).</summary>
        public enum ZeroSumsDisableResult { NotSupported, AlreadyDisabled, Disabled, Failed }

        /// <summary>
        /// Настройка 46 (LIBFPTR_SETTING_RECEIPT_PRINT_ZERO_SUMS):
        ///   1 = печатать чеки с нулевыми суммами
        ///   0 = не печатать
        ///
        /// Алгоритм:
        ///   1. read-back до: уже 0? → AlreadyDisabled
        ///   2. запись настройки (WriteZeroSumsDisabledSetting)
        ///   3. read-back после: 0 → Disabled, null → NotSupported, иначе → Failed
        /// </summary>
        public static ZeroSumsDisableResult TryDisableZeroSumsPrinting(AtolFptr10Service svc, Action<string> log)
        {
            try
            {
                // The device lock and suspended polling keep other driver calls out from between
                // setParam, readDeviceSetting and the value reads, which share the driver's
                // parameter state.
                return svc.WithDeviceLock(() =>
                {
                    using var _ = svc.SuspendPolling();
                    return TryDisableZeroSumsPrintingCore(svc, log);
                });
            }
            catch (Exception ex)
            {
                // An exception from the lock or the write ends as Failed, not NotSupported.
                log("TryDisableZeroSumsPrinting EX: " + ex.Message);
                return ZeroSumsDisableResult.Failed;
            }
        }

        /// <summary>
        /// Прочитать текущее значение настройки 46 (LIBFPTR_PARAM_SETTING_ID/SETTING_VALUE +
        /// readDeviceSetting). Возвращает true если =1, false если =0, null если не
        /// поддерживается / прочитать не получилось.
        /// </summary>
        private static bool? TryReadZeroSumsSetting(AtolFptr10Service svc, Action<string> log)
        {
            try
            {
                dynamic f = svc.Fptr!;

                // Узнаём Int32 значения LIBFPTR_PARAM_SETTING_ID / SETTING_VALUE из COM.
                // Если константы не нашлись — значит COM-обёртка это не expose'ит,
                // и read-back невозможен.
                int? settingIdConst = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_ID");
                int? settingValueConst = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_VALUE");
                // Both parameter ids are needed to select the setting and fetch its value; without
                // them nothing can be read.
                if (!settingIdConst.HasValue || !settingValueConst.HasValue)
                {
                    log("Read-back: LIBFPTR_PARAM_SETTING_ID/VALUE не найдены в COM.");
                    return null;
                }

                // setParam(SETTING_ID, 46)
                f.setParam(settingIdConst.Value, SettingIdPrintZeroSums);

                // readDeviceSetting()
                int? rc = InvokeFptrMethod(f, "readDeviceSetting", log);
                if (!rc.HasValue)
                {
                    log("Read-back: метод readDeviceSetting не найден ни через reflection, ни через " +
                        "late-binding.");
                    return null;
                }
                // A driver error gives null rather than false, so a failed read can never pass as
                // "already disabled".
                if (rc.Value != 0)
                {
                    log(string.Format("readDeviceSetting #{0}: rc={1} {2} {3}",
                        SettingIdPrintZeroSums, rc.Value, f.errorCode(), f.errorDescription()));
                    return null;
                }

                // Прочитать значение: getParamString + парсинг "1"/"0", или getParamInt.
                try
                {
                    // A value other than "1" or "0" is logged and ends as null; the getParamInt
                    // fallback runs only if getParamString throws.
                    string val = ((string)f.getParamString(settingValueConst.Value) ?? "").Trim();
                    if (val == "1") return true;
                    if (val == "0") return false;
                    log("Read-back: неожиданное значение настройки: '" + val + "'");
                }
                catch
                {
                    try
                    {
                        int intVal = (int)f.getParamInt(settingValueConst.Value);
                        // Any nonzero integer counts as printing enabled.
                        return intVal != 0;
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                log("TryReadZeroSumsSetting EX: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Алгоритм:
        ///   read-back до: 0 → AlreadyDisabled;
        ///   запись (WriteZeroSumsDisabledSetting);
        ///   read-back после: 0 → Disabled, null → NotSupported, иначе → Failed.
        /// </summary>
        private static ZeroSumsDisableResult TryDisableZeroSumsPrintingCore(AtolFptr10Service svc, Action<string> log)
        {
            bool? before = TryReadZeroSumsSetting(svc, log);
            // Only a confirmed 0 skips the write; an unreadable setting (null) still goes on to
            // attempt it.
            if (before == false)
            {
                log("Нулевые суммы уже отключены на устройстве.");
                return ZeroSumsDisableResult.AlreadyDisabled;
            }

            // before == true или null — пробуем отключить (write).
            WriteZeroSumsDisabledSetting(svc, log);

            // После попытки — подтверждаем read-back'ом, что настройка сохранилась.
            try { Thread.Sleep(200); } catch { }

            var after = TryReadZeroSumsSetting(svc, log);
            if (after == false)
            {
                log("Нулевые суммы отключены (read-back подтвердил).");
                return ZeroSumsDisableResult.Disabled;
            }
            // Null also covers missing constants, a nonzero driver code or an exception, so a read
            // failure on a model that has the setting is also reported as NotSupported.
            if (after == null)
            {
                log("Read-back не удался — настройка не поддерживается на этой модели.");
                return ZeroSumsDisableResult.NotSupported;
            }

            // The value read back is still 1.
            log("Read-back показал, что настройка не сохранилась.");
            return ZeroSumsDisableResult.Failed;
        }

        /// <summary>
        /// Late-bound вызов метода fptr без параметров (readDeviceSetting и т.п.).
        /// Сначала пробует reflection, затем InvokeMember
        /// с BindingFlags.InvokeMethod (нужен для late-bound COM-методов).
        /// </summary>
        private static int? InvokeFptrMethod(object f, string methodName, Action<string> log)
        {
            try
            {
                var mi = f.GetType().GetMethod(methodName);
                // A null result, such as from a method with no return value, becomes 0 and so
                // counts as success.
                if (mi != null) return Convert.ToInt32(mi.Invoke(f, Array.Empty<object>()) ?? 0);
            }
            catch (Exception ex) { log(methodName + " reflection EX: " + ex.Message); }
            try
            {
                // A missing method and any other failure both return null, which the caller treats
                // as an unusable read.
                return Convert.ToInt32(f.GetType().InvokeMember(methodName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod,
                    null, f, Array.Empty<object>()) ?? 0);
            }
            catch (MissingMethodException) { return null; }
            catch (Exception ex) { log(methodName + " late-bind EX: " + ex.Message); return null; }
        }
    }
}
