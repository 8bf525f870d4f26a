using System;

namespace EvvoDex.Services;

public static partial class KktChecks
{
    /// <summary>Итог записи/удаления кода от туалета в клише.</summary>
    public enum ToiletCodeWriteResult { Written, Updated, Removed, NotFound, NoFreeLines, LicenseProblem, Failed }

    /// <summary>Смена закрыта — по повторному запросу состояния смены.</summary>
    private static bool IsShiftClosed(AtolFptr10Service svc, Action<string> log)
        => CheckShift(svc, log) == ShiftState.Closed;

    /// <summary>
    /// Номер последнего фискального документа из ФН (LIBFPTR_FNDT_LAST_DOCUMENT); null, если не прочитан.
    /// </summary>
    internal static int? TryReadLastDocumentNumber(AtolFptr10Service svc, Action<string> log)
    {
        dynamic fptr = svc.Fptr;
        try
        {
            int? fnDataType = svc.TryGetConstInt("LIBFPTR_PARAM_FN_DATA_TYPE");
            int? lastDoc = svc.TryGetConstInt("LIBFPTR_FNDT_LAST_DOCUMENT");
            if (fnDataType == null || lastDoc == null) return null;

            fptr.setParam(fnDataType.Value, lastDoc.Value);
            if ((int)fptr.fnQueryData() != 0)
            {
                log($"LAST_DOCUMENT fnQueryData: {fptr.errorCode()} {fptr.errorDescription()}");
                return null;
            }
            int? number = TryGetParamInt(svc, "LIBFPTR_PARAM_DOCUMENT_NUMBER");
            return number > 0 ? number : null;
        }
        catch (Exception ex)
        {
            log("TryReadLastDocumentNumber EX: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Вызов метода драйвера по имени (с номером документа, если он известен).
    /// false — метода нет или драйвер отказал.
    /// </summary>
    private static bool TryInvokeDriverMethod(object fptr, Action<string> log, string methodName, int? doc)
    {
        dynamic f = fptr;
        if (doc.HasValue)
        {
            try { f.setParam((int)f.LIBFPTR_PARAM_DOCUMENT_NUMBER, doc.Value); } catch { }
        }
        int? rc = InvokeFptrMethod(fptr, methodName, log);
        if (rc != null && rc != 0)
            log($"{methodName}: rc={rc} {f.errorCode()} {f.errorDescription()}");
        return rc == 0;
    }

    /// <summary>Сдача за смену (LIBFPTR_DT_CHANGE_SUM); null, если драйвер её не отдаёт.</summary>
    private static double? TryReadChangeSum(AtolFptr10Service svc, Action<string> log)
    {
        var dt = svc.TryGetConstInt("LIBFPTR_DT_CHANGE_SUM");
        if (dt == null)
            return null;

        dynamic fptr = svc.Fptr;
        try
        {
            fptr.setParam(svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE"), dt.Value);
            int rc = (int)fptr.queryData();
            if (rc != 0)
            {
                log($"Метрика «сдача»: queryData rc={rc} {SafeErrorText(fptr)}");
                return null;
            }
            return TryGetParamDouble(svc, "LIBFPTR_PARAM_SUM");
        }
        catch (Exception ex)
        {
            log("Метрика «сдача» EX: " + ex.Message);
            return null;
        }
    }
}
