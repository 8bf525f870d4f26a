/*
 * Reads fiscal-storage data blocks through the dynamic fptr driver object exposed by
 * AtolFptr10Service, and resolves the taxpayer INN. Each of the three data readers follows the
 * same steps. It looks up two named constants, sets the data-type parameter, runs fnQueryData, and
 * on a zero result copies named output parameters into a new data object. A missing constant, a
 * non-zero result or any exception is logged and returns null. TryReadInn prefers the INN held by
 * InnRuntimeStore, falls back to the registration data, and stores a value found there.
 */
using Lanmerex.Shared.Services;
using System;

namespace EvvoDex.Services
{
    public static partial class KktChecks
    {
        public static OfdExchangeStatusData TryReadOfdExchangeStatus(AtolFptr10Service svc, Action<string> log)
        {
            // This line is outside the try, so a failure while reading svc.Fptr reaches the caller
            // and is not logged; later calls on fptr are bound at run time.
            dynamic fptr = svc.Fptr;

            try
            {
                // Both constants are resolved by name and are nullable; if either is absent,
                // nothing is sent to the device.
                var pDataType = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE");
                var ofdStatus = svc.TryGetConstInt("LIBFPTR_FNDT_OFD_EXCHANGE_STATUS");

                if (pDataType == null || ofdStatus == null)
                {
                    log("OFD(fndt): константы LIBFPTR_PARAM_FN_DATA_TYPE / LIBFPTR_FNDT_OFD_EXCHANGE_STATUS не найдены.");
                    return null;
                }

                // The data-type parameter must be set before fnQueryData, because it chooses which
                // block the query fills.
                fptr.setParam(pDataType.Value, ofdStatus.Value);

                // Any non-zero return counts as failure, and the driver's own error code and
                // description go to the log.
                if ((int)fptr.fnQueryData() != 0)
                {
                    log($"OFD(fndt) fnQueryData: {fptr.errorCode()} {fptr.errorDescription()}");
                    return null;
                }

                // The parameters are read only after a successful query, so they hold this block's
                // values. LIBFPTR_PARAM_DATE_TIME means the first unsent document's time here, the
                // validity end in TryReadFnValidity, and the last successful connection in
                // TryReadOfdExchangeErrors.
                return new OfdExchangeStatusData
                {
                    ExchangeStatusBits = TryGetParamInt(svc, "LIBFPTR_PARAM_OFD_EXCHANGE_STATUS"),
                    UnsentDocumentsCount = TryGetParamInt(svc, "LIBFPTR_PARAM_DOCUMENTS_COUNT"),
                    FirstUnsentDocumentNumber = TryGetParamInt(svc, "LIBFPTR_PARAM_DOCUMENT_NUMBER"),
                    OfdMessageRead = TryGetParamBool(svc, "LIBFPTR_PARAM_OFD_MESSAGE_READ"),
                    FirstUnsentDocumentDateTime = TryGetParamDateTime(svc, "LIBFPTR_PARAM_DATE_TIME"),
                    LastSuccessfulOkpDateTime = TryGetParamDateTime(svc, "LIBFPTR_PARAM_LAST_SUCCESSFUL_OKP"),
                    FnNeedReplacement = TryGetParamBool(svc, "LIBFPTR_PARAM_FN_NEED_REPLACEMENT"),
                    FnResourceExhausted = TryGetParamBool(svc, "LIBFPTR_PARAM_FN_RESOURCE_EXHAUSTED")
                };
            }
            catch (Exception ex)
            {
                // A null result also stands for missing constants and query errors, so a caller
                // can't tell these cases apart without the log.
                log("TryReadOfdExchangeStatus EX: " + ex.Message);
                return null;
            }
        }


        /// <summary>
        /// Uses the same query pattern as the exchange-status read, selecting the validity block
        /// instead.
        /// </summary>
        public static FnValidityData TryReadFnValidity(AtolFptr10Service svc, Action<string> log)
        {
            dynamic fptr = svc.Fptr;

            try
            {
                var pDataType = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE");
                var validity = svc.TryGetConstInt("LIBFPTR_FNDT_VALIDITY");

                if (pDataType == null || validity == null)
                {
                    log("FN(validity): константы LIBFPTR_PARAM_FN_DATA_TYPE / LIBFPTR_FNDT_VALIDITY не найдены.");
                    return null;
                }

                fptr.setParam(pDataType.Value, validity.Value);

                if ((int)fptr.fnQueryData() != 0)
                {
                    log($"FN(validity) fnQueryData: {fptr.errorCode()} {fptr.errorDescription()}");
                    return null;
                }

                // LIBFPTR_PARAM_DATE_TIME is mapped to ValidTo for this data type.
                return new FnValidityData
                {
                    ValidTo = TryGetParamDateTime(svc, "LIBFPTR_PARAM_DATE_TIME"),
                    RegistrationsCount = TryGetParamInt(svc, "LIBFPTR_PARAM_REGISTRATIONS_COUNT"),
                    RegistrationsRemain = TryGetParamInt(svc, "LIBFPTR_PARAM_REGISTRATIONS_REMAIN"),
                    FnNeedReplacement = TryGetParamBool(svc, "LIBFPTR_PARAM_FN_NEED_REPLACEMENT"),
                    FnResourceExhausted = TryGetParamBool(svc, "LIBFPTR_PARAM_FN_RESOURCE_EXHAUSTED")
                };
            }
            catch (Exception ex)
            {
                log("TryReadFnValidity EX: " + ex.Message);
                return null;
            }
        }


        /// <summary>
        /// Uses the same pattern with the errors block; it adds string parameters for the network,
        /// OFD and FN error texts.
        /// </summary>
        public static OfdExchangeErrorsData TryReadOfdExchangeErrors(AtolFptr10Service svc, Action<string> log)
        {
            dynamic fptr = svc.Fptr;

            try
            {
                var pDataType = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE");
                var errors = svc.TryGetConstInt("LIBFPTR_FNDT_ERRORS");

                if (pDataType == null || errors == null)
                {
                    log("OFD(errors): константы LIBFPTR_PARAM_FN_DATA_TYPE / LIBFPTR_FNDT_ERRORS не найдены.");
                    return null;
                }

                fptr.setParam(pDataType.Value, errors.Value);

                if ((int)fptr.fnQueryData() != 0)
                {
                    log($"OFD(errors) fnQueryData: {fptr.errorCode()} {fptr.errorDescription()}");
                    return null;
                }

                return new OfdExchangeErrorsData
                {
                    LastSuccessfulConnectionDateTime = TryGetParamDateTime(svc, "LIBFPTR_PARAM_DATE_TIME"),
                    NetworkErrorCode = TryGetParamInt(svc, "LIBFPTR_PARAM_NETWORK_ERROR"),
                    NetworkErrorText = TryGetParamString(svc, "LIBFPTR_PARAM_NETWORK_ERROR_TEXT"),
                    OfdErrorCode = TryGetParamInt(svc, "LIBFPTR_PARAM_OFD_ERROR"),
                    OfdErrorText = TryGetParamString(svc, "LIBFPTR_PARAM_OFD_ERROR_TEXT"),
                    FnErrorCode = TryGetParamInt(svc, "LIBFPTR_PARAM_FN_ERROR"),
                    FnErrorText = TryGetParamString(svc, "LIBFPTR_PARAM_FN_ERROR_TEXT"),
                    DocumentNumber = TryGetParamInt(svc, "LIBFPTR_PARAM_DOCUMENT_NUMBER"),
                    CommandCode = TryGetParamInt(svc, "LIBFPTR_PARAM_COMMAND_CODE"),
                    DataForSendIsEmpty = TryGetParamBool(svc, "LIBFPTR_PARAM_DATA_FOR_SEND_IS_EMPTY"),
                    FnMemoryOverflow = TryGetParamBool(svc, "LIBFPTR_PARAM_FN_MEMORY_OVERFLOW"),
                    FnOfdTimeout = TryGetParamBool(svc, "LIBFPTR_PARAM_FN_OFD_TIMEOUT"),
                    FnCriticalError = TryGetParamBool(svc, "LIBFPTR_PARAM_FN_CRITICAL_ERROR")
                };
            }
            catch (Exception ex)
            {
                log("TryReadOfdExchangeErrors EX: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Tries two sources in order: the stored INN first, then registration data. Only a value
        /// that passes LooksLikeInn is returned.
        /// </summary>
        public static string TryReadInn(AtolFptr10Service svc, Action<string> log)
        {
            var cachedInn = InnRuntimeStore.GetCurrentInn();
            // A stored value that fails LooksLikeInn, including null, is skipped, and the
            // registration read runs.
            if (LooksLikeInn(cachedInn))
            {
                log($"VATIN: использую ИНН из JSON: {cachedInn}");
                return cachedInn;
            }

            // This check only writes a log line; the registration read below runs whether or not
            // the constant exists.
            if (svc.TryGetConstObj("LIBFPTR_DT_TAG_VALUE") == null)
            {
                log("VATIN: DT_TAG_VALUE отсутствует в COM (пропускаю тег 1018).");
            }

            var reg = TryReadInnFromRegistration(svc, log);
            if (LooksLikeInn(reg))
            {
                // Saving the value means the next call returns it from the store and does not
                // query the device again.
                InnRuntimeStore.SetAndSave(reg, log);
                return reg;
            }

            // Null here means neither source gave a value that passed LooksLikeInn.
            log("VATIN: ИНН не найден.");
            return null;
        }
    }
}
