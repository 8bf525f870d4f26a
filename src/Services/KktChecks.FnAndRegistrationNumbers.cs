/*
 * Reads the fiscal storage number and the registration number from the device driver through
 * dynamic calls, and opens or closes the shift. Each read first tries named parameters after a
 * successful queryData, then scans string parameter ids 900 to 2500 for a 16-digit run, and
 * finally reads a fiscal tag. The public shift methods take the device lock and then suspend
 * polling, so the core logic runs with both held.
 */
using System;
using System.Collections.Concurrent;

namespace EvvoDex.Services
{
    public static partial class KktChecks
    {
        /// <summary>
        /// The STATUS data type is tried before FN_INFO, and a type is skipped when its constant
        /// does not resolve or its queryData returns nonzero. An exception anywhere is logged and
        /// returns null, which also skips the tag fallback.
        /// </summary>
        public static string? TryReadFnNumber(AtolFptr10Service svc, Action<string> log)
        {
            dynamic fptr = svc.Fptr;
            try
            {
                // основной путь: статус ФН
                foreach (var dataTypeName in new[] { "LIBFPTR_DT_STATUS", "LIBFPTR_DT_FN_INFO" })
                {
                    var dataType = svc.TryGetConstInt(dataTypeName);
                    if (dataType == null) continue;

                    // The data type must be set before queryData, because the query reads the
                    // parameter set here.
                    fptr.setParam(svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE"), dataType.Value);

                    if (fptr.queryData() != 0)
                    {
                        log($"FN_NUMBER {dataTypeName} queryData: {fptr.errorCode()} {fptr.errorDescription()}");
                        continue;
                    }

                    foreach (var paramName in new[]
                    {
        "LIBFPTR_PARAM_FN_SERIAL",
        "LIBFPTR_PARAM_SERIAL_NUMBER_FN",
        "LIBFPTR_PARAM_FN_NUMBER"
    })
                    {
                        var s = TryGetParamString(svc, paramName);
                        if (LooksLikeFnNumber(s)) return s;
                    }

                    // ВАЖНО: не отдаём заводской kkt serial
                    var sFromParams = ScanStringParamsForPattern(
                        svc,
                        minPid: 900,
                        maxPid: 2500,
                        @"\b\d{16}\b");

                    // This scan result is returned when it is merely non-blank, without the
                    // LooksLikeFnNumber check used for the named parameters.
                    if (!string.IsNullOrWhiteSpace(sFromParams))
                        return sFromParams;
                }

                // запасной путь: теги фискальных данных
                var fromTag = TryReadFnTagAsString(svc, log, tag: 1041);
                // This is reached only when neither data type produced a value.
                if (LooksLikeFnNumber(fromTag)) return fromTag;
            }
            catch (Exception ex)
            {
                log("TryReadFnNumber EX: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Unlike the fiscal storage read, the data type constant comes from GetConstInt, so a
        /// missing constant throws into the catch. After a failure, an exception or no match, the
        /// tag 1037 read always runs and its result is returned, possibly null.
        /// </summary>
        public static string? TryReadRegistrationNumber(AtolFptr10Service svc, Action<string> log)
        {
            dynamic fptr = svc.Fptr;

            try
            {
                var regType = svc.GetConstInt("LIBFPTR_DT_REGISTRATION");

                fptr.setParam(svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE"), regType);

                var rt = svc.TryGetConstInt("LIBFPTR_PARAM_RECEIPT_TYPE");
                var sell = svc.TryGetConstInt("LIBFPTR_RT_SELL");
                // The sell receipt type is added only when both constants resolve; otherwise the
                // query runs with the data type alone.
                if (rt != null && sell != null)
                    fptr.setParam(rt.Value, sell.Value);

                if (fptr.queryData() != 0)
                {
                    log($"REG_NUMBER DT_REGISTRATION queryData: {fptr.errorCode()} {fptr.errorDescription()}");
                }
                else
                {
                    foreach (var paramName in new[]
                    {
                    "LIBFPTR_PARAM_REGISTRATION_NUMBER",
                    "LIBFPTR_PARAM_KKT_REG_NUMBER",
                    "LIBFPTR_PARAM_KKM_REG_NUMBER"
                })
                    {
                        var s = TryGetParamString(svc, paramName);
                        if (LooksLikeRegistrationNumber(s)) return s;
                    }
                    var sFromParams = ScanStringParamsForPattern(
    svc,
    minPid: 900,
    maxPid: 2500,
    @"\b\d{16}\b");

                    // Here the scanned value must also pass LooksLikeRegistrationNumber before it
                    // is returned.
                    if (LooksLikeRegistrationNumber(sFromParams))
                        return sFromParams;
                }
            }
            catch (Exception ex)
            {
                log("TryReadRegistrationNumber EX: " + ex.Message);
            }

            // fallback: стандартный тег 1037
            return TryReadFnTagAsString(svc, log, tag: 1037);
        }

        public static bool OpenShiftIfClosed(AtolFptr10Service svc, Action<string> log)
            => svc.WithDeviceLock(() =>
            {
                // Polling is suspended only while the lock is held, and the using block ends the
                // suspension when the core call returns or throws.
                using (svc.SuspendPolling())
                    return OpenShiftIfClosedCore(svc, log);
            });

        private static bool OpenShiftIfClosedCore(AtolFptr10Service svc, Action<string> log)
        {
            dynamic fptr = svc.Fptr;

            var state = CheckShift(svc, log);
            // Only Closed leads to opening. Opened counts as success without any device call,
            // while Expired and every other state return false.
            if (state == ShiftState.Opened) return true;
            if (state == ShiftState.Expired)
            {
                log("Смена просрочена 24ч — сначала нужно закрыть.");
                return false;
            }
            if (state != ShiftState.Closed)
            {
                log("Состояние смены неизвестно.");
                return false;
            }


            log("Смена закрыта. Открываю смену...");
            var inn = TryReadInn(svc, log);
            // The cashier parameters must be set before operatorLogin, which follows them.
            fptr.setParam(1021, "системный администратор"); // ФИО кассира-админа

            if (!string.IsNullOrWhiteSpace(inn))
                fptr.setParam(1203, inn); // ИНН кассира-админа

            // A nonzero result is a failure, and openShift is never attempted after a failed
            // login.
            if (fptr.operatorLogin() != 0)
            {
                log($"operatorLogin: {fptr.errorCode()} {fptr.errorDescription()}");
                return false;
            }

            if (fptr.openShift() != 0)
            {
                log($"openShift: {fptr.errorCode()} {fptr.errorDescription()}");
                return false;
            }

            log("✅ Смена открыта.");
            return true;
        }

        /// <summary>
        /// The electronically flag defaults to false and is passed unchanged to CloseShiftCore,
        /// using the same lock-then-suspend order as OpenShiftIfClosed.
        /// </summary>
        public static bool CloseShift(AtolFptr10Service svc, Action<string> log, bool electronically = false)
    => svc.WithDeviceLock(() =>
    {
        using (svc.SuspendPolling())
            return CloseShiftCore(svc, log, electronically);
    });
    }
}
