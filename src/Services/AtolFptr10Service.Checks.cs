/*
 * Reads parameter values from the dynamic device driver object exposed by the service, and runs
 * the cliche cleanup under the service's device lock. Each reader first resolves a named constant
 * to a parameter id, then calls the matching driver getter. An unknown constant or a failed read
 * gives null instead of an exception.
 */
using System;
using System.Globalization;

namespace EvvoDex.Services
{
    public static partial class KktChecks
    {
        private static double? TryGetParamDouble(AtolFptr10Service svc, string paramConstName)
        {
            int paramId;
            // An unknown constant name makes GetConstInt throw, and that is reported as null.
            try { paramId = svc.GetConstInt(paramConstName); } catch { return null; }
            dynamic fptr = svc.Fptr;

            // The readers are tried in order and the first one that succeeds wins: double, then
            // int, then a string parsed with invariant culture. For example, a string value "12.5"
            // becomes 12.5.
            try { return Convert.ToDouble(fptr.getParamDouble(paramId), CultureInfo.InvariantCulture); } catch { }
            try { return Convert.ToDouble(fptr.getParamInt(paramId), CultureInfo.InvariantCulture); } catch { }
            try
            {
                var s = (string)fptr.getParamString(paramId);
                if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
                    return d;
            }
            catch { }

            return null;
        }

        private static int? TryInt(AtolFptr10Service svc, string param)
        {
            // TryGetConstInt returns null for an unknown constant, so a missing constant and a
            // failed read both end as null.
            var key = svc.TryGetConstInt(param);
            if (key == null) return null;

            try
            {
                return (int)((dynamic)svc.Fptr).getParamInt(key.Value);
            }
            catch
            {
                return null; // тег временно отсутствует -> штатно
            }
        }

        private static double? TryDouble(AtolFptr10Service svc, string param)
        {
            var key = svc.TryGetConstInt(param);
            if (key == null) return null;

            try
            {
                return (double)((dynamic)svc.Fptr).getParamDouble(key.Value);
            }
            catch
            {
                return null;
            }
        }

        private static bool? TryBool(AtolFptr10Service svc, string param)
        {
            var key = svc.TryGetConstInt(param);
            if (key == null) return null;

            try
            {
                return (bool)((dynamic)svc.Fptr).getParamBool(key.Value);
            }
            catch
            {
                return null;
            }
        }

        public static (ToiletCodeWriteResult Result, string Message) TryRemoveToiletCodeFromCliche(AtolFptr10Service svc, Action<string> log)
        {
            try
            {
                // The lock is taken before polling is suspended, so the core has exclusive access
                // to the device. Disposing the suspension resumes polling even when the core
                // throws.
                return svc.WithDeviceLock(() =>
                {
                    using (svc.SuspendPolling())
                    {
                        return TryRemoveToiletCodeFromClicheCore(svc, log);
                    }
                });
            }
            catch (Exception ex)
            {
                // Any exception from the lock, the suspension or the core becomes a Failed result
                // carrying its message.
                log($"TryRemoveToiletCodeFromCliche EX: {ex.Message}");
                return (ToiletCodeWriteResult.Failed, ex.Message);
            }
        }

        private static bool IsClicheSeparator(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return false;

            // Formatting is removed first. The remaining text must be at least 10 characters, all
            // hyphens, so "----------" matches but "-----" does not.
            var text = StripClicheFormatting(raw);

            // Разделитель — строка из дефисов
            // (обычно длинная, но на всякий случай контролируем длину)
            return text.Length >= 10 && System.Linq.Enumerable.All(text, ch => ch == '-');
        }

    }
}
