/*
 * Reads the device's model and serial, shift state and shift number through the service's shared
 * driver object. Each query sets the data-type parameter, calls queryData, then reads result
 * parameters, and these steps must run in that order. Driver constants are looked up by name, and
 * optional ones fall back or are skipped when absent.
 */
using System;
using EvvoDex.Services;

namespace EvvoDex.Services;

public static partial class KktChecks
{
    public const string CloseShiftOpenReceiptText = "открыт чек — Z-отчёт не снят, закройте чек на кассе";

    public static (string Model, string Serial) ReadModelSerial(AtolFptr10Service svc, Action<string> log)
    {
        dynamic f = svc.Fptr;
        try
        {
            // A failed status query is only logged, and the parameters below are still read.
            f.setParam(svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE"), svc.GetConstInt("LIBFPTR_DT_STATUS"));
            if ((int)f.queryData() != 0)
                log($"DT_STATUS queryData: {f.errorCode()} {f.errorDescription()}");
        }
        catch (Exception ex) { log("DT_STATUS failed: " + ex.Message); }
        // A null from the helper becomes "-", so callers always get non-null strings.
        string model = TryGetParamString(svc, "LIBFPTR_PARAM_MODEL_NAME") ?? "-";
        string serial = TryGetParamString(svc, "LIBFPTR_PARAM_SERIAL_NUMBER") ?? "-";
        return (model, serial);
    }

    public static ShiftState CheckShift(AtolFptr10Service svc, Action<string> log)
    {
        dynamic f = svc.Fptr;
        f.setParam(svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE"), svc.GetConstInt("LIBFPTR_DT_SHIFT_STATE"));
        if ((int)f.queryData() != 0)
        {
            log($"SHIFT queryData: {f.errorCode()} {f.errorDescription()}");
            return ShiftState.Unknown;
        }

        int state = (int)f.getParamInt(svc.GetConstInt("LIBFPTR_PARAM_SHIFT_STATE"));
        int closed = svc.GetConstInt("LIBFPTR_SS_CLOSED");
        int opened = svc.GetConstInt("LIBFPTR_SS_OPENED");
        // The expired state is optional: if the driver lacks the constant, such a state stays
        // Unknown.
        int? expired = svc.TryGetConstInt("LIBFPTR_SS_EXPIRED");

        ShiftState result = ShiftState.Unknown;
        if (state == closed) result = ShiftState.Closed;
        else if (state == opened) result = ShiftState.Opened;
        else if (expired.HasValue && state == expired.Value) result = ShiftState.Expired;

        // The last state lives on the service, so repeated polls log only when the state changes.
        if (svc.ShiftLogState.LastState != result)
        {
            log($"=== SHIFT CHECK === state={result}");
            svc.ShiftLogState.LastState = result;
        }
        return result;
    }

    public static int? TryReadShiftNumber(AtolFptr10Service svc, Action<string> log)
    {
        dynamic f = svc.Fptr;
        try
        {
            int dataType = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");
            int dtShift = svc.GetConstInt("LIBFPTR_DT_SHIFT_STATE");
            // If the constant isn't defined, a fixed parameter id is used instead.
            int param = svc.TryGetConstInt("LIBFPTR_PARAM_SHIFT_NUMBER") ?? 1038;

            f.setParam(dataType, dtShift);
            if ((int)f.queryData() != 0)
            {
                log($"SHIFT_NUMBER queryData: {f.errorCode()} {f.errorDescription()}");
                return null;
            }

            int value = (int)f.getParamInt(param);
            // Zero or negative counts as no shift number, so a value of 0 returns null.
            return value > 0 ? value : (int?)null;
        }
        catch (Exception ex)
        {
            log("TryReadShiftNumber EX: " + ex.Message);
            return null;
        }
    }

    private const int SettingIdPrintZeroSums = 46;
    private const int ClicheFirstLineSettingId = 184;
    private const int ClicheLinesCount = 20;

    private const string ToiletCodeLabel = "Код от туалета";

    /// <summary>
    /// These static flags are shared by every caller for the life of the process.
    /// </summary>
    private static bool _loggedRevenueUnsupported;
    private static bool _loggedReceiptCountUnsupported;
    private static bool _loggedCashUnsupported;
    private static bool _revenueConstMissing;
    private static bool _receiptCountConstMissing;
    private static bool _cashConstMissing;
}
