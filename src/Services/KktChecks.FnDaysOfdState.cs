/*
 * Reads two device health values through the dynamic driver object held by AtolFptr10Service: the
 * days left reported by the FNDT_VALIDITY_DAYS query, and the OFD exchange state. Driver constants
 * are looked up by name, and most lookups use TryGetConstInt, so a name the driver lacks is
 * skipped instead of failing. Both methods report problems through the log callback and return
 * null values rather than throwing. TryReadOfdState falls through several sources in turn: a
 * structured status reader, then a probe of several data types and parameter names, then a raw
 * parameter scan and text matching.
 */
using System;
using System.IO.Ports;
using System.Linq;

namespace EvvoDex.Services
{
    public static partial class KktChecks
    {
        /// <summary>
        /// Returns null when a required constant is missing, the FN query fails or the driver
        /// throws; a negative day count is clamped, so -3 becomes 0.
        /// </summary>
        public static int? TryReadFnDaysLeft(AtolFptr10Service svc, Action<string> log)
        {
            dynamic fptr = svc.Fptr;
            try
            {
                int? type = svc.TryGetConstInt("LIBFPTR_PARAM_DATA_TYPE");
                int? dt = svc.TryGetConstInt("LIBFPTR_DT_DATE_TIME");
                int? dtParam = svc.TryGetConstInt("LIBFPTR_PARAM_DATE_TIME");
                int? fnType = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE");
                int? fndtValidity = svc.TryGetConstInt("LIBFPTR_FNDT_VALIDITY_DAYS");
                int? fnDaysRemain = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DAYS_REMAIN");
                if (!fnType.HasValue || !fndtValidity.HasValue || !fnDaysRemain.HasValue || !dtParam.HasValue) { log("FN(days): не найдены обязательные константы FNDT_VALIDITY_DAYS / FN_DAYS_REMAIN."); return null; }

                // The host clock is used unless the DT_DATE_TIME query succeeds and yields a date;
                // a failed clock query is only logged and does not stop the day count.
                DateTime nowDate = DateTime.Now;
                if (type.HasValue && dt.HasValue)
                {
                    fptr.setParam(type.Value, dt.Value);
                    if ((int)fptr.queryData() == 0)
                    {
                        DateTime? kktDate = TryGetParamDateTime(svc, "LIBFPTR_PARAM_DATE_TIME");
                        if (kktDate != null) nowDate = kktDate.Value;
                    }
                    else log($"FN(days): DT_DATE_TIME queryData: {fptr.errorCode()} {fptr.errorDescription()}");
                }

                // The validity query reads the data type and reference date set here, so both
                // setParam calls must come before fnQueryData.
                fptr.setParam(fnType.Value, fndtValidity.Value);
                fptr.setParam(dtParam.Value, nowDate);
                if ((int)fptr.fnQueryData() != 0) { log($"FN(days) fnQueryData(FNDT_VALIDITY_DAYS): {fptr.errorCode()} {fptr.errorDescription()}"); return null; }

                int days = (int)fptr.getParamInt(fnDaysRemain.Value);
                return days < 0 ? 0 : days;
            }
            catch (Exception e) { log("FN(days) EX: " + e.Message); return null; }
        }

        /// <summary>
        /// Each tuple field is null when it stays unknown, so callers get three states per field.
        /// </summary>
        public static (bool? HasUnsent, bool? HasConnection) TryReadOfdState(AtolFptr10Service svc, Action<string> log)
        {
            OfdExchangeStatusData status = TryReadOfdExchangeStatus(svc, log);
            if (status != null)
            {
                bool? unsentState = null;
                // A document count takes precedence over the HasDataToSend flag: a count of 0
                // gives false whatever the flag says.
                if (status.UnsentDocumentsCount.HasValue) unsentState = status.UnsentDocumentsCount.Value > 0;
                else if (status.HasDataToSend.HasValue) unsentState = status.HasDataToSend.Value;
                bool? connectedState = status.TransportConnected;

                // The early return happens only if at least one field is known; otherwise the full
                // fallback runs.
                if (unsentState.HasValue || connectedState.HasValue) return (unsentState, connectedState);
            }

            bool? unsent = null;
            bool? connected = null;
            dynamic fptr = svc.Fptr;
            try
            {
                // From here on, any exception is logged and whatever was found before it is
                // returned.
                int pType = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");
                // Later data types are queried only while a value is still missing, and their
                // values can overwrite ones found earlier.
                foreach (string dtName in new[] { "LIBFPTR_DT_OFD_EXCHANGE_STATUS", "LIBFPTR_DT_OFD_STATUS", "LIBFPTR_DT_STATUS" })
                {
                    int? dt = svc.TryGetConstInt(dtName); if (!dt.HasValue) continue;
                    fptr.setParam(pType, dt.Value);
                    if ((int)fptr.queryData() != 0) { log($"{dtName} queryData: {fptr.errorCode()} {fptr.errorDescription()}"); continue; }

                    foreach (string pName in new[] { "LIBFPTR_PARAM_DOCUMENTS_COUNT", "LIBFPTR_PARAM_UNSENT_DOCUMENTS_COUNT", "LIBFPTR_PARAM_OFD_UNSENT_DOCUMENTS_COUNT", "LIBFPTR_PARAM_DOCUMENTS_COUNT_IN_WAITING_QUEUE", "LIBFPTR_PARAM_NOT_SENT_DOCUMENTS_COUNT", "LIBFPTR_PARAM_UNCONFIRMED_DOCUMENTS_COUNT" })
                    {
                        // The first parameter name that yields a value decides; any count above 0
                        // means unsent documents.
                        int? v = TryGetParamInt(svc, pName); if (!v.HasValue) continue; unsent = v > 0; break;
                    }

                    foreach (string pName in new[] { "LIBFPTR_PARAM_OFD_EXCHANGE_STATUS", "LIBFPTR_PARAM_OFD_CONNECTION_STATE", "LIBFPTR_PARAM_OFD_CONNECTED", "LIBFPTR_PARAM_IS_OFD_EXCHANGE_SUCCESS", "LIBFPTR_PARAM_IS_OFD_CONNECTED" })
                    {
                        int? v = TryGetParamInt(svc, pName); if (!v.HasValue) continue; connected = v.Value != 0; break;
                    }
                    if (unsent.HasValue && connected.HasValue) break;
                }

                if (!unsent.HasValue)
                {
                    // Takes the lowest parameter id between 900 and 3000 whose value is in
                    // 1..5000. If none exists, the default tuple has paramId 0, so unsent becomes
                    // false.
                    var candidate = ScanIntParams(svc, 900, 3000, v => v >= 0 && v <= 5000)
                        .OrderBy(x => x.paramId)
                        .FirstOrDefault(x => x.value > 0);
                    unsent = candidate.paramId != 0;
                    if (candidate.paramId != 0)
                        log($"OFD fallback: предположительно неотправленные >0 (paramId={candidate.paramId}, value={candidate.value}).");
                }
                if (!connected.HasValue)
                {
                    // The first non-blank text among the three description parameters is used.
                    string s = null; foreach (string pName in new[] { "LIBFPTR_PARAM_OFD_EXCHANGE_STATUS_DESCRIPTION", "LIBFPTR_PARAM_OFD_STATUS_DESCRIPTION", "LIBFPTR_PARAM_MESSAGE" }) { s = TryGetParamString(svc, pName); if (!string.IsNullOrWhiteSpace(s)) break; }
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        string ls = s.ToLowerInvariant();
                        // Negative words are tested first, so «нет подключения» or «ошибка соединения»
                        // count as not connected. A text matching neither leaves connected null.
                        if (ls.Contains("нет") || ls.Contains("ошиб") || ls.Contains("disconnect")) connected = false;
                        else if (ls.Contains("подключ") || ls.Contains("соедин") || ls.Contains("ok")) connected = true;
                    }
                }
            }
            catch (Exception e) { log("OFD status EX: " + e.Message); }
            // Connected can still be null here when no parameter or text matched.
            return (unsent, connected);
        }
    }
}
