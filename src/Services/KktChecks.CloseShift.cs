/*
 * Closes the cash register's fiscal shift through the service's dynamic driver object. It first
 * returns early if the shift already reads as closed, and refuses to go on unless no receipt or
 * document is open. It then attempts an operator login and tries up to three closing calls in
 * turn, rechecking the shift state after each one. A refusal reason is stored on the service, and
 * every step's outcome is sent to the log callback.
 */
using System;

namespace EvvoDex.Services
{
    /// <summary>Отчёты, проверка смены и закрытие смены ККТ.</summary>
    public static partial class KktChecks
    {
        /// <summary>
        /// Returns a tri-state value: true when a receipt or document is open, false when both read
        /// as closed, and null when the status query fails, the receipt type cannot be read, or any
        /// call throws.
        /// </summary>
        private static bool? ReadOpenDocumentState(AtolFptr10Service svc, Action<string> log)
        {
            dynamic fptr = svc.Fptr;
            try
            {
                // The status data type must be selected and queried first, because the receipt and
                // document fields are read from this query's result.
                fptr.setParam(svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE"), svc.GetConstInt("LIBFPTR_DT_STATUS"));
                if (fptr.queryData() != 0)
                {
                    log($"Состояние чека: queryData {fptr.errorCode()} {fptr.errorDescription()}");
                    return null;
                }

                // If the constant cannot be resolved, 0 is taken as the closed value, so a receipt
                // type of 0 then counts as closed.
                int rtClosed = svc.TryGetConstInt("LIBFPTR_RT_CLOSED") ?? 0;
                int? recType = TryGetParamInt(svc, "LIBFPTR_PARAM_RECEIPT_TYPE");
                if (!recType.HasValue)
                {
                    log("Состояние чека: LIBFPTR_PARAM_RECEIPT_TYPE не прочитан.");
                    return null;
                }

                if (recType.Value != rtClosed)
                {
                    log($"Состояние чека: открыт чек, RECEIPT_TYPE={recType.Value}.");
                    return true;
                }

                // The document type is checked only when the driver exposes this parameter
                // constant, and an unreadable document type falls through to false rather than
                // blocking.
                if (svc.TryGetConstInt("LIBFPTR_PARAM_DOCUMENT_TYPE").HasValue)
                {
                    int docClosed = svc.TryGetConstInt("LIBFPTR_DT_CLOSED") ?? 0;
                    int? docType = TryGetParamInt(svc, "LIBFPTR_PARAM_DOCUMENT_TYPE");
                    if (docType.HasValue && docType.Value != docClosed)
                    {
                        log($"Состояние чека: открыт документ, DOCUMENT_TYPE={docType.Value}.");
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                log("Состояние чека EX: " + ex.Message);
                return null;
            }
        }

        private static bool CloseShiftCore(AtolFptr10Service svc, Action<string> log, bool electronically)
        {
            dynamic fptr = svc.Fptr;
            if (CheckShift(svc, log) == ShiftState.Closed)
            {
                log("Смена уже закрыта.");
                return true;
            }

            // Cleared here so a reason left by an earlier attempt does not survive into this one.
            svc.LastCloseShiftBlockReason = null;

            bool? openReceipt = ReadOpenDocumentState(svc, log);
            // An unreadable state (null) blocks closing just as an open receipt does, but with its
            // own message.
            if (openReceipt != false)
            {
                string reason = openReceipt == true
                    ? CloseShiftOpenReceiptText
                    : "не удалось прочитать состояние чека — Z-отчёт не снят, проверьте кассу";
                svc.LastCloseShiftBlockReason = reason;
                log("❌ " + reason);
                return false;
            }

            string inn = TryReadInn(svc, log);

            // setParam(1021, "системный администратор")
            try
            {
                // Login failures are only logged and never stop the close, and the INN value is
                // sent only when it is not blank.
                fptr.setParam(1021, "системный администратор");
                if (!string.IsNullOrWhiteSpace(inn))
                    fptr.setParam(1203, inn);
                if (fptr.operatorLogin() != 0)
                    log($"operatorLogin: {fptr.errorCode()} {fptr.errorDescription()} — продолжаю без логина.");
            }
            catch (Exception ex)
            {
                log("operatorLogin EX: " + ex.Message + " — продолжаю без логина.");
            }

            if (electronically)
            {
                // The electronic flag is set before the report type, and 1060 is used when the
                // named constant does not resolve.
                int repElec = svc.TryGetConstInt("LIBFPTR_PARAM_REPORT_ELECTRONICALLY") ?? 1060;
                try
                {
                    fptr.setParam(repElec, true);
                    log("Закрытие смены: электронный режим (без печати на бумаге).");
                }
                catch (Exception ex)
                {
                    log("LIBFPTR_PARAM_REPORT_ELECTRONICALLY не поддерживается: " + ex.Message + ". Отчёт будет напечатан.");
                }
            }

            int paramReport = svc.TryGetConstInt("LIBFPTR_PARAM_REPORT_TYPE") ?? 1237;
            int rtCloseShift = svc.TryGetConstInt("LIBFPTR_RT_CLOSE_SHIFT") ?? 3;
            log($"Закрытие смены: setParam({paramReport}, {rtCloseShift}) + report()");
            try
            {
                // A return code of 0 is not trusted alone; the shift state is read again before
                // reporting success.
                fptr.setParam(paramReport, rtCloseShift);
                int rc = fptr.report();
                if (rc == 0)
                {
                    if (IsShiftClosed(svc, log))
                    {
                        log("✅ Смена ККТ закрыта (report + LIBFPTR_RT_CLOSE_SHIFT).");
                        return true;
                    }
                    log("report(): rc=0, но смена ещё не CLOSED, продолжаю.");
                }
                else log($"report(): rc={rc} {fptr.errorCode()} {fptr.errorDescription()}");
            }
            catch (Exception ex)
            {
                log("report() EX: " + ex.Message);
            }

            // This fallback has no numeric default, so it runs only when the driver defines the
            // constant.
            int? rtZReport = svc.TryGetConstInt("LIBFPTR_RT_Z_REPORT");
            if (rtZReport.HasValue)
            {
                log($"Fallback: setParam({paramReport}, {rtZReport.Value}) + report()");
                try
                {
                    // The electronic flag is applied again before this second report call, and any
                    // error doing so is ignored.
                    if (electronically)
                    {
                        int repElec = svc.TryGetConstInt("LIBFPTR_PARAM_REPORT_ELECTRONICALLY") ?? 1060;
                        try { fptr.setParam(repElec, true); } catch { /* ignore */ }
                    }
                    fptr.setParam(paramReport, rtZReport.Value);
                    int rc = fptr.report();
                    if (rc == 0 && IsShiftClosed(svc, log))
                    {
                        log("✅ Смена ККТ закрыта (report + LIBFPTR_RT_Z_REPORT).");
                        return true;
                    }
                    log($"report(Z_REPORT): rc={rc}");
                }
                catch (Exception ex)
                {
                    log("report(Z_REPORT) EX: " + ex.Message);
                }
            }

            try
            {
                // The last closing attempt also needs both rc 0 and a closed shift to succeed.
                int rc = fptr.zReport();
                if (rc == 0 && IsShiftClosed(svc, log))
                {
                    log("✅ Смена ККТ закрыта (zReport).");
                    return true;
                }
                log($"zReport(): rc={rc}");
            }
            catch (Exception ex)
            {
                log("zReport() EX: " + ex.Message);
            }

            // Catches a shift that a call closed even though that call returned an error code or
            // threw.
            if (IsShiftClosed(svc, log))
            {
                log("✅ Смена ККТ уже закрыта (финальная проверка).");
                return true;
            }

            // LastCloseShiftBlockReason is not set on this path, so it only holds reasons from the
            // checks before closing began.
            log("❌ Все методы закрытия смены исчерпаны.");
            return false;
        }
    }
}
