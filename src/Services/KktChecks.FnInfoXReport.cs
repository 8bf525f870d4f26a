/*
 * Reads fiscal-drive (FN) information and accumulated shift totals, and prints an X-report, all
 * through a driver object reached dynamically as svc.Fptr. Driver constants are looked up by name
 * with svc.TryGetConstInt, and when a required one is missing the operation logs and returns null
 * or false instead of throwing. Each driver exchange follows the same order: setParam selects what
 * to query, a call such as fnQueryData or report runs it, and its result parameters are then read.
 * PrintXReport and TryReadShiftTotals run under WithDeviceLock, and PrintXReport also suspends
 * polling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EvvoDex.Models;
namespace EvvoDex.Services;

public static partial class KktChecks
{
    // ------------------------------------------------------------------
    // helpers: scanning driver params
    // ------------------------------------------------------------------

    private static string? ScanStringParamsForPattern(AtolFptr10Service svc, int minPid, int maxPid, string pattern)
    {
        // The regex is built once per call and reused for every parameter id in the range.
        var rx = new Regex(pattern);
        for (int pid = minPid; pid <= maxPid; pid++)
        {
            string? val;
            // Any id whose string read throws is skipped, so unsupported ids do not stop the scan.
            try { val = (string?)((dynamic)svc.Fptr).getParamString(pid); }
            catch { continue; }

            if (string.IsNullOrWhiteSpace(val)) continue;

            // direct pattern
            var m = rx.Match(val);
            // Returns the first match found inside the raw value, so an unanchored pattern can
            // match just part of a longer string.
            if (m.Success) return m.Value;

            // digits-only
            var digitsOnly = new string(val.Where(char.IsDigit).ToArray());
            // Fallback for values with separators: for example "1234 5678" becomes "12345678" and
            // is tested again.
            if (rx.IsMatch(digitsOnly)) return rx.Match(digitsOnly).Value;
        }
        // Null when no id matches, which includes an empty range where minPid is greater than
        // maxPid.
        return null;
    }

    /// <summary>
    /// Enumerates every parameter id in <paramref name="minPid"/>..<paramref name="maxPid"/>
    /// that the driver returns an integer for and that satisfies <paramref name="predicate"/>.
    /// </summary>
    private static IEnumerable<(int paramId, int value)> ScanIntParams(
        AtolFptr10Service svc, int minPid, int maxPid, Func<int, bool> predicate)
    {
        // This is an iterator, so driver reads happen only while the caller enumerates it. It
        // should therefore be enumerated while the preceding query's parameters are still current.
        for (int pid = minPid; pid <= maxPid; pid++)
        {
            int v;
            try
            {
                v = ((dynamic)svc.Fptr).getParamInt(pid);
            }
            catch { continue; /* parameter not supported */ }

            // Yields (id, value) pairs in ascending id order, and only for ids whose read
            // succeeded and passed the predicate.
            if (predicate(v)) yield return (pid, v);
        }
    }

    // ------------------------------------------------------------------
    // shared format checks
    // ------------------------------------------------------------------

    private static bool LooksLikeInn(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        // Accepts exactly 10 or 12 digits with no separators, unlike the FN-number check, which
        // strips non-digits first.
        return Regex.IsMatch(s, @"^\d{10}(\d{2})?$");
    }

    private static bool LooksLikeFnNumber(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        // Non-digits are removed before the test, so "1234-5678-9012-3456" passes as 16 digits.
        return Regex.IsMatch(new string(s.Where(char.IsDigit).ToArray()), @"^\d{16}$");
    }

    private static bool LooksLikeRegistrationNumber(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        // Uses the same 16-digit rule as LooksLikeFnNumber.
        return Regex.IsMatch(new string(s.Where(char.IsDigit).ToArray()), @"^\d{16}$");
    }

    private static string? NormalizeInn(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Returns an empty string rather than null when the input has no digits, for example
        // "abc".
        return new string(s.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Queries <c>LIBFPTR_PARAM_FN_DATA_TYPE = LIBFPTR_FNDT_FN_INFO</c> and exposes every
    /// readable flag, the FN lifecycle state and the replacement/exhaustion hints.
    /// Returns <c>null</c> if the driver does not support the query.
    /// </summary>
    public static FnInfoData? TryReadFnInfo(AtolFptr10Service svc, Action<string> log)
    {
        dynamic fptr = svc.Fptr;

        try
        {
            int? fnDataType = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE");
            int? fnInfoType = svc.TryGetConstInt("LIBFPTR_FNDT_FN_INFO");
            // Both constants are needed to select the FN-info query, so a missing one ends the
            // call.
            if (!fnDataType.HasValue || !fnInfoType.HasValue)
            {
                log("FN(info): константы LIBFPTR_PARAM_FN_DATA_TYPE / LIBFPTR_FNDT_FN_INFO не найдены.");
                return null;
            }

            // The data type has to be set before fnQueryData, because the query reads it to decide
            // what to return.
            fptr.setParam(fnDataType.Value, fnInfoType.Value);
            int rc = fptr.fnQueryData();
            // A non-zero return code means the query failed, and the driver's error code and
            // description are logged.
            if (rc != 0)
            {
                log($"FN(info) fnQueryData: {fptr.errorCode()} {fptr.errorDescription()}");
                return null;
            }

            // Each field is read by constant name from the result of the query above.
            var d = new FnInfoData
            {
                RawFlags = TryGetParamInt(svc, "LIBFPTR_PARAM_FN_FLAGS"),
                NeedReplacement = TryGetParamBool(svc, "LIBFPTR_PARAM_FN_NEED_REPLACEMENT"),
                ResourceExhausted = TryGetParamBool(svc, "LIBFPTR_PARAM_FN_RESOURCE_EXHAUSTED"),
                MemoryOverflow = TryGetParamBool(svc, "LIBFPTR_PARAM_FN_MEMORY_OVERFLOW"),
                OfdTimeout = TryGetParamBool(svc, "LIBFPTR_PARAM_FN_OFD_TIMEOUT"),
                CriticalError = TryGetParamBool(svc, "LIBFPTR_PARAM_FN_CRITICAL_ERROR"),
            };

            // LIBFPTR_PARAM_FN_STATE returns an int enum (LIBFPTR_FNS_*).
            int? stateInt = TryGetParamInt(svc, "LIBFPTR_PARAM_FN_STATE");
            if (stateInt.HasValue)
            {
                // Each state constant is resolved and compared in turn. A value matching none of
                // them leaves d.State as it was initialised.
                if (stateInt == svc.TryGetConstInt("LIBFPTR_FNS_INITIAL"))
                    d.State = FnLifeState.Initial;
                else if (stateInt == svc.TryGetConstInt("LIBFPTR_FNS_CONFIGURED"))
                    d.State = FnLifeState.Configured;
                else if (stateInt == svc.TryGetConstInt("LIBFPTR_FNS_FISCAL_MODE"))
                    d.State = FnLifeState.FiscalMode;
                else if (stateInt == svc.TryGetConstInt("LIBFPTR_FNS_POSTFISCAL_MODE"))
                    d.State = FnLifeState.PostFiscalMode;
                else if (stateInt == svc.TryGetConstInt("LIBFPTR_FNS_ACCESS_ARCHIVE"))
                    d.State = FnLifeState.AccessArchive;
            }

            // GetValueOrDefault prints 0x00 when the flags could not be read.
            log($"FN(info): state={d.State} flags=0x{d.RawFlags.GetValueOrDefault():X2} " +
                $"replace={d.NeedReplacement} exhausted={d.ResourceExhausted} " +
                $"memFull={d.MemoryOverflow} ofdTimeout={d.OfdTimeout} critical={d.CriticalError}");
            return d;
        }
        catch (Exception ex)
        {
            // Any exception, including one from dynamic dispatch, is logged and turned into null.
            log("TryReadFnInfo EX: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Prints an X-report (LIBFPTR_RT_X) and reports whether the driver
    /// accepted it. Runs under WithDeviceLock with polling suspended.
    /// </summary>
    public static bool PrintXReport(AtolFptr10Service svc, Action<string> log)
    {
        // The device lock is taken first and polling is suspended inside it. The using disposes at
        // the end of the lambda, so polling resumes before the lock is released.
        return svc.WithDeviceLock(() =>
        {
            using var _ = svc.SuspendPolling();
            return PrintXReportCore(svc, log);
        });
    }

    private static bool PrintXReportCore(AtolFptr10Service svc, Action<string> log)
    {
        dynamic fptr = svc.Fptr;

        // Falls back to a fixed id when the constant name cannot be resolved.
        int reportType = svc.TryGetConstInt("LIBFPTR_PARAM_REPORT_TYPE") ?? 1237;

        // Several constant names are tried for RT_X.
        int? rtX =
            svc.TryGetConstInt("LIBFPTR_RT_X") ??
            svc.TryGetConstInt("LIBFPTR_RT_X_REPORT") ??
            svc.TryGetConstInt("LIBFPTR_REPORT_TYPE_X");

        // Without any of the three names, the report type cannot be selected.
        if (!rtX.HasValue)
        {
            log("X-отчёт: константа LIBFPTR_RT_X недоступна в текущей версии драйвера.");
            return false;
        }

        try
        {
            fptr.setParam(reportType, rtX.Value);
            // A return value of 0 means the driver accepted the report.
            int rc = fptr.report();
            if (rc == 0)
            {
                log("✅ X-отчёт напечатан.");
                return true;
            }

            svc.CaptureLastError("X-отчёт");
            log($"report(RT_X): {fptr.errorCode()} {fptr.errorDescription()}");
            return false;
        }
        catch (Exception ex)
        {
            log("report(RT_X) EX: " + ex.Message);
            return false;
        }
    }

    // ------------------------------------------------------------------
    // shift totals
    // ------------------------------------------------------------------

    /// <summary>
    /// Reads currently accumulated shift totals.
    ///
    /// Returns null if none of the totals could be read.
    /// </summary>
    public static ShiftTotals? TryReadShiftTotals(AtolFptr10Service svc, Action<string> log)
    {
        try
        {
            // Runs under the device lock without suspending polling, unlike PrintXReport.
            return svc.WithDeviceLock(() =>
            {
                var totals = new ShiftTotals
                {
                    Revenue = TryReadRevenue(svc, log),
                    ReceiptCount = TryReadReceiptCount(svc, log),
                    CashSum = TryReadCashSum(svc, log),
                    ChangesSum = TryReadChangeSum(svc, log)
                };

                // Null when the totals object reports that nothing was read.
                return totals.HasAnything ? totals : null;
            });
        }
        catch (Exception ex)
        {
            // Exceptions, including ones thrown while acquiring the lock, are logged and turned
            // into null.
            log("TryReadShiftTotals EX: " + ex.Message);
            return null;
        }
    }
}
