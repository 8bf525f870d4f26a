/*
 * Reads three shift metrics from the cash register driver: sales revenue, receipt count and cash
 * sum. Each reader looks up a data-type constant by name, sets it as a query parameter, calls
 * queryData and reads a result parameter. Each returns null on a missing constant, a nonzero
 * return code, an unusable result or an exception. A missing data-type constant is remembered in a
 * static flag, so later calls return null without touching the driver.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using Microsoft.CSharp.RuntimeBinder;

namespace EvvoDex.Services
{
    public static partial class KktChecks
    {
        private static double? TryReadRevenue(AtolFptr10Service svc, Action<string> log)
        {
            if (_revenueConstMissing)
                return null;

            var dtRevenue = svc.TryGetConstInt("LIBFPTR_DT_REVENUE");
            if (dtRevenue == null)
            {
                // Only a missing constant is cached here; a nonzero rc or an exception leaves the
                // flag false, so those cases are retried on every call.
                _revenueConstMissing = true;
                LogOnce(ref _loggedRevenueUnsupported, log,
                    "Метрика «выручка»: LIBFPTR_DT_REVENUE не поддержан драйвером.");
                return null;
            }

            dynamic fptr = svc.Fptr;
            try
            {
                fptr.setParam(svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE"), dtRevenue.Value);

                var pRecType = svc.TryGetConstInt("LIBFPTR_PARAM_RECEIPT_TYPE");
                var rtSell = svc.TryGetConstInt("LIBFPTR_RT_SELL");
                // The sell-receipt filter is applied only when both constants exist; otherwise the
                // query runs without it.
                if (pRecType != null && rtSell != null)
                    fptr.setParam(pRecType.Value, rtSell.Value);

                int rc = (int)fptr.queryData();
                // Any nonzero return code counts as failure and is logged with the driver's error
                // code and description.
                if (rc != 0)
                {
                    LogOnce(ref _loggedRevenueUnsupported, log,
                        $"Метрика «выручка»: queryData rc={rc} {SafeErrorText(fptr)}");
                    return null;
                }

                // The sum is read only after a successful query and can still come back null from
                // this read.
                return TryGetParamDouble(svc, "LIBFPTR_PARAM_SUM");
            }
            catch (Exception ex)
            {
                LogOnce(ref _loggedRevenueUnsupported, log, "Метрика «выручка» EX: " + ex.Message);
                return null;
            }
        }

        private static int? TryReadReceiptCount(AtolFptr10Service svc, Action<string> log)
        {
            if (_receiptCountConstMissing)
                return null;

            // Falls back to the documents-count data type when the receipt-count constant is
            // absent; the metric is marked missing only if both are absent.
            var dt = svc.TryGetConstInt("LIBFPTR_DT_RECEIPT_COUNT")
                     ?? svc.TryGetConstInt("LIBFPTR_DT_DOCUMENTS_COUNT");
            if (dt == null)
            {
                _receiptCountConstMissing = true;
                LogOnce(ref _loggedReceiptCountUnsupported, log,
                    "Метрика «чеков за смену»: тип данных не поддержан драйвером.");
                return null;
            }

            dynamic fptr = svc.Fptr;
            try
            {
                fptr.setParam(svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE"), dt.Value);
                var pRecType = svc.TryGetConstInt("LIBFPTR_PARAM_RECEIPT_TYPE");
                var rtSell = svc.TryGetConstInt("LIBFPTR_RT_SELL");
                if (pRecType != null && rtSell != null)
                    fptr.setParam(pRecType.Value, rtSell.Value);

                int rc = (int)fptr.queryData();
                if (rc != 0)
                {
                    LogOnce(ref _loggedReceiptCountUnsupported, log,
                        $"Метрика «чеков за смену»: queryData rc={rc} {SafeErrorText(fptr)}");
                    return null;
                }

                // Result parameters are tried in order and the first non-null wins, e.g. a null
                // documents count with a receipt count of 12 yields 12.
                int? count = TryGetParamInt(svc, "LIBFPTR_PARAM_DOCUMENTS_COUNT")
                       ?? TryGetParamInt(svc, "LIBFPTR_PARAM_RECEIPT_COUNT")
                       ?? TryGetParamInt(svc, "LIBFPTR_PARAM_COUNT");
                // A negative count becomes null silently, with no log line.
                if (count == null || count.Value < 0)
                    return null;

                return count;
            }
            catch (Exception ex)
            {
                LogOnce(ref _loggedReceiptCountUnsupported, log, "Метрика «чеков за смену» EX: " + ex.Message);
                return null;
            }
        }

        private static double? TryReadCashSum(AtolFptr10Service svc, Action<string> log)
        {
            if (_cashConstMissing)
                return null;

            var dt = svc.TryGetConstInt("LIBFPTR_DT_CASH_SUM");
            if (dt == null)
            {
                _cashConstMissing = true;
                LogOnce(ref _loggedCashUnsupported, log,
                    "Метрика «наличные»: LIBFPTR_DT_CASH_SUM не поддержан драйвером.");
                return null;
            }

            dynamic fptr = svc.Fptr;
            try
            {
                // Unlike revenue and receipt count, no receipt-type filter is set before querying
                // cash.
                fptr.setParam(svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE"), dt.Value);

                int rc = (int)fptr.queryData();
                if (rc != 0)
                {
                    LogOnce(ref _loggedCashUnsupported, log,
                        $"Метрика «наличные»: queryData rc={rc} {SafeErrorText(fptr)}");
                    return null;
                }

                return TryGetParamDouble(svc, "LIBFPTR_PARAM_SUM");
            }
            catch (Exception ex)
            {
                LogOnce(ref _loggedCashUnsupported, log, "Метрика «наличные» EX: " + ex.Message);
                return null;
            }
        }

        private static void LogOnce(ref bool flag, Action<string> log, string message)
        {
            // One flag covers a metric's unsupported, rc and exception messages, so only the first
            // of them is logged.
            if (flag)
                return;

            flag = true;
            log(message);
        }

        private static string SafeErrorText(dynamic f)
        {
            // Any failure reading the error gives an empty string, so building the log
            // message never throws.
            try { return $"{f.errorCode()} {f.errorDescription()}"; } catch { return ""; }
        }
    }
}
