/*
 * Reads values from the fiscal register driver object held by AtolFptr10Service, looking up
 * parameter IDs by constant name and turning driver or lookup exceptions into null. One helper
 * queries registration data and scans string parameters for a value that passes the INN check. The
 * others read one named parameter as a string, int or bool, trying other getter types in turn.
 */
namespace EvvoDex.Services;

public static partial class KktChecks
{
    private static string? TryReadInnFromRegistration(AtolFptr10Service svc, Action<string> log)
    {
        dynamic fptr = svc.Fptr;

        try
        {
            int dtReg = svc.GetConstInt("LIBFPTR_DT_REGISTRATION");
            int paramDataType = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");
            int paramReceiptType = svc.GetConstInt("LIBFPTR_PARAM_RECEIPT_TYPE");
            int? paramPaymentType = svc.TryGetConstInt("LIBFPTR_PARAM_PAYMENT_TYPE");
            int? ptElectronically = svc.TryGetConstInt("LIBFPTR_PT_ELECTRONICALLY");
            // The receipt type falls back to the sell-return constant, then to 1, when the sell
            // constant is absent.
            int rtSell = svc.TryGetConstInt("LIBFPTR_RT_SELL") ?? svc.TryGetConstInt("LIBFPTR_RT_SELL_RETURN") ?? 1;

            fptr.setParam(paramDataType, dtReg);
            fptr.setParam(paramReceiptType, rtSell);
            // The payment type is set only when its constant resolves, and its value defaults to 1
            // if the electronic constant is missing.
            if (paramPaymentType is not null) fptr.setParam(paramPaymentType.Value, ptElectronically ?? 1);

            // A non-zero queryData result counts as failure and is logged with the driver's error
            // code.
            if ((int)fptr.queryData() != 0)
            {
                log($"VATIN(reg) queryData: {fptr.errorCode()} {fptr.errorDescription()}");
                return null;
            }

            // Scans IDs 900 through 5000 inclusive and returns the first normalized text that
            // passes LooksLikeInn. An ID whose getter throws is skipped.
            for (int id = 900; id <= 5000; id++)
            {
                string text;
                try
                {
                    text = (string)fptr.getParamString(id);
                }
                catch
                {
                    continue;
                }

                var norm = NormalizeInn(text);
                if (LooksLikeInn(norm))
                {
                    log($"VATIN: найден в DT_REGISTRATION paramId={id}: {norm}");
                    return norm;
                }
            }

            log("VATIN: в DT_REGISTRATION ИНН не найден (scan 900..5000).");
            return null;
        }
        catch (Exception ex)
        {
            log($"VATIN: DT_REGISTRATION ошибка: {ex.Message}");
            return null;
        }
    }

    internal static string? TryGetParamString(AtolFptr10Service svc, string paramConstName)
    {
        try
        {
            int p = svc.GetConstInt(paramConstName);
            return (string)((dynamic)svc.Fptr).getParamString(p);
        }
        catch
        {
            return null;
        }
    }

    internal static int? TryGetParamInt(AtolFptr10Service svc, string paramConstName)
    {
        try
        {
            int p = svc.GetConstInt(paramConstName);
            return (int)((dynamic)svc.Fptr).getParamInt(p);
        }
        catch
        {
            // If getParamInt throws, the same ID is retried through getParamLong, and that result
            // is cast to int.
            try
            {
                int p = svc.GetConstInt(paramConstName);
                return (int)((dynamic)svc.Fptr).getParamLong(p);
            }
            catch
            {
                return null;
            }
        }
    }

    internal static bool? TryGetParamBool(AtolFptr10Service svc, string paramConstName)
    {
        try
        {
            int p = svc.GetConstInt(paramConstName);
            // Tries the bool, int and long getters in that order. A numeric result of 2 gives
            // true, as does any other non-zero value.
            try { return (bool)((dynamic)svc.Fptr).getParamBool(p); } catch { }
            try { return (int)((dynamic)svc.Fptr).getParamInt(p) != 0; } catch { }
            try { return (long)((dynamic)svc.Fptr).getParamLong(p) != 0; } catch { }
            return null;
        }
        catch
        {
            // Reached when the constant name fails to resolve.
            return null;
        }
    }
}
