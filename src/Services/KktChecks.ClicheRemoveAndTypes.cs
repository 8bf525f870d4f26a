/*
 * Removes the toilet-code line from the device's receipt header (cliche) through the fiscal
 * printer driver, and declares the data holders and power-state reader used alongside it. Removal
 * reads every cliche line and finds the first one containing the label. It then blanks that line
 * and any separator next to it while the device is in programming mode. It re-reads the line to
 * verify, and writes the original text back if anything failed. The device is returned to
 * registration mode in a finally block. The power reader queries three source records, each
 * selected by setting parameters and then calling queryData, and fills one PowerStateData from
 * them.
 */
using System.Globalization;
using EvvoDex.Models;

namespace EvvoDex.Services;

public static partial class KktChecks
{
    /// <summary>
    /// Returns Failed when no line could be read or the cleared line was not verified, NotFound
    /// when no line contains the label, and Removed when the writes succeeded and the re-read line
    /// no longer contains the label.
    /// </summary>
    private static (ToiletCodeWriteResult Result, string Message) TryRemoveToiletCodeFromClicheCore(AtolFptr10Service svc, Action<string> log)
    {
        dynamic fptr = svc.Fptr;
        var lines = new string[ClicheLinesCount];
        // A single unreadable line stays null and is tolerated; the method gives up only when
        // every line fails to read.
        var anyRead = false;
        for (var i = 0; i < ClicheLinesCount; i++)
        {
            lines[i] = TryReadClicheLine(svc, ClicheFirstLineSettingId + i, log);
            if (lines[i] != null) anyRead = true;
        }
        if (!anyRead) return (ToiletCodeWriteResult.Failed, "Не удалось прочитать клише с ККМ.");
        var codeIdx = -1;
        for (var i = 0; i < ClicheLinesCount; i++)
        {
            // The label is searched for in the text without formatting, case-insensitively, and
            // only the first matching line is taken.
            if (StripClicheFormatting(lines[i]).IndexOf(ToiletCodeLabel, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                codeIdx = i;
                break;
            }
        }
        if (codeIdx < 0) return (ToiletCodeWriteResult.NotFound, "В клише этой ККМ нет строки с кодом от туалета.");

        // Хвост: строка сразу ПЕРЕД найденной (обычно «----------») и сразу ПОСЛЕ неё, если это
        // разделитель.
        var indices = new List<int> { codeIdx };
        // Example: the code is at index 3 and indexes 2 and 4 are separators, so indices becomes
        // {3, 2, 4}. The bounds checks keep index -1 and indexes past the last line out of range.
        if (codeIdx > 0 && IsClicheSeparator(lines[codeIdx - 1])) indices.Add(codeIdx - 1);
        if (codeIdx + 1 < ClicheLinesCount && IsClicheSeparator(lines[codeIdx + 1])) indices.Add(codeIdx + 1);

        // Falls back to the configuration-mode constant when the driver does not expose a
        // programming-mode constant.
        var modeProgramming = svc.TryGetConstInt("LIBFPTR_MODE_PROGRAMMING") ?? svc.TryGetConstInt("LIBFPTR_MODE_CONFIGURATION");
        var modeRegistration = svc.TryGetConstInt("LIBFPTR_MODE_REGISTRATION");
        var modeParam = svc.TryGetConstInt("LIBFPTR_PARAM_MODE");
        var modeSwitched = false;
        try
        {
            if (modeParam != null && modeProgramming != null)
            {
                // modeSwitched becomes true only when setMode returns 0. The finally block uses it
                // to decide whether to switch back.
                try { fptr.setParam(modeParam.Value, modeProgramming.Value); modeSwitched = InvokeFptrMethod(fptr, "setMode", log) == 0; }
                catch (Exception ex) { log("Клише setMode(PROGRAMMING) EX: " + ex.Message); }
            }
            // True only if every write succeeded. &= does not
            // short-circuit, so each line is still written after a failed one.
            var allCleared = true;
            foreach (var i in indices)
                allCleared &= TryWriteClicheLine(svc, ClicheFirstLineSettingId + i, "", log);
            // Settings are committed only after every line was written. When a write fails, the
            // commit here is skipped, and the failure path below writes the originals back and
            // commits them.
            bool committed = allCleared && InvokeFptrMethod(fptr, "commitSettings", log) == 0;
            // Даём ККМ время применить настройку перед перепроверкой.
            try { Thread.Sleep(200); } catch { }
            // Only the code line is re-read for verification; the separator lines are not checked.
            var after = TryReadClicheLine(svc, ClicheFirstLineSettingId + codeIdx, log);
            var removed = after != null && StripClicheFormatting(after).IndexOf(ToiletCodeLabel, StringComparison.OrdinalIgnoreCase) < 0;
            // A failed commit does not block success; it only adds a warning to the message,
            // because the cleared text may not survive a restart.
            if (allCleared && removed)
            {
                log($"Клише: код от туалета убран (строк очищено: {indices.Count}).");
                return (ToiletCodeWriteResult.Removed, "Код от туалета убран из клише." + (committed ? "" : " Внимание: ККМ не подтвердила сохранение настроек — после перезагрузки ККМ код может вернуться."));
            }
            log($"Клише: убрать код не удалось (строка {codeIdx + 1} = '{after ?? "<нет>"}'). Возвращаю клише как было.");
            // Lines whose original read returned null are not restored. Exceptions are swallowed
            // so that the Failed result is still returned.
            foreach (var i in indices)
            {
                if (lines[i] != null) { try { TryWriteClicheLine(svc, ClicheFirstLineSettingId + i, lines[i], log); } catch { } }
            }
            try { InvokeFptrMethod(fptr, "commitSettings", log); } catch { }
            return (ToiletCodeWriteResult.Failed, "ККМ не дала очистить строки клише (см. лог). Клише не изменено.");
        }
        finally
        {
            // Switches to registration mode only when this method itself switched modes
            // successfully, so a device left in its original mode is not touched.
            if (modeSwitched && modeParam != null && modeRegistration != null)
            {
                try { fptr.setParam(modeParam.Value, modeRegistration.Value); InvokeFptrMethod(fptr, "setMode", log); }
                catch (Exception ex) { log("Клише setMode(REGISTRATION) EX: " + ex.Message); }
            }
        }
    }

    public sealed class OfdExchangeStatusData
    {
        public int? ExchangeStatusBits { get; set; }
        /// <summary>
        /// Bit 0 of the status maps to TransportConnected and bit 1 maps to HasDataToSend. Example:
        /// bits = 3 makes both true, bits = 2 makes only HasDataToSend true, and null makes both
        /// null.
        /// </summary>
        public bool? TransportConnected => ExchangeStatusBits == null ? null : ((ExchangeStatusBits.Value & 1) != 0);
        public bool? HasDataToSend => ExchangeStatusBits == null ? null : ((ExchangeStatusBits.Value & 2) != 0);
        public int? UnsentDocumentsCount { get; set; }
        public int? FirstUnsentDocumentNumber { get; set; }
        public DateTime? FirstUnsentDocumentDateTime { get; set; }
        public DateTime? LastSuccessfulOkpDateTime { get; set; }
        public bool? OfdMessageRead { get; set; }
        public bool? FnNeedReplacement { get; set; }
        public bool? FnResourceExhausted { get; set; }
    }

    public sealed class FnValidityData
    {
        public DateTime? ValidTo { get; set; }
        public int? RegistrationsCount { get; set; }
        public int? RegistrationsRemain { get; set; }
        public bool? FnNeedReplacement { get; set; }
        public bool? FnResourceExhausted { get; set; }
    }
    // Детализация ошибки обмена ФН с ОФД (DT_OFD_EXCHANGE_ERRORS).
    public sealed class OfdExchangeErrorsData
    {
        public DateTime? LastSuccessfulConnectionDateTime { get; set; }
        public int? NetworkErrorCode { get; set; }
        public string? NetworkErrorText { get; set; }
        public int? OfdErrorCode { get; set; }
        public string? OfdErrorText { get; set; }
        public int? FnErrorCode { get; set; }
        public string? FnErrorText { get; set; }
        public int? DocumentNumber { get; set; }
        public int? CommandCode { get; set; }
        public bool? DataForSendIsEmpty { get; set; }
        public bool? FnMemoryOverflow { get; set; }
        public bool? FnOfdTimeout { get; set; }
        public bool? FnCriticalError { get; set; }
    }

    public sealed class ShiftLogDedup
    {
        public ShiftState? LastState;
        public bool LoggedClosedNoTime;
    }

    public sealed class ToiletCodeInfo
    {
        public bool Found { get; init; }
        public int LineNumber { get; init; }
        public string Code { get; init; } = "";
        public string Message { get; init; } = "";
        public bool Failed { get; init; }
    }

    public sealed class FnInfoData
    {
        public FnLifeState State { get; set; }
        public int? RawFlags { get; set; }
        public bool? NeedReplacement { get; set; }
        public bool? ResourceExhausted { get; set; }
        public bool? MemoryOverflow { get; set; }
        public bool? OfdTimeout { get; set; }
        public bool? CriticalError { get; set; }
    }
    // Итоги смены из накопителей.
    public sealed class ShiftTotals
    {
        public double? Revenue { get; set; }
        public int? ReceiptCount { get; set; }
        public double? CashSum { get; set; }
        public double? ChangesSum { get; set; }
        /// <summary>
        /// ChangesSum is not considered, so totals holding only ChangesSum count as empty.
        /// </summary>
        public bool HasAnything => Revenue != null || ReceiptCount != null || CashSum != null;
    }

    public sealed class PowerStateData
    {
        public bool HasBattery { get; set; }
        public int? BatteryCharge { get; set; }
        public double? BatteryVoltage { get; set; }
        public bool? OnBattery { get; set; }
        public bool? Charging { get; set; }
        public bool? CanPrintOnBattery { get; set; }
        public double? RtcVoltage { get; set; }
        public double? SupplyVoltage { get; set; }

        // Короткая строка-сводка для UI.
        public string Describe()
        {
            // Example: a battery at 80%, Charging true and CanPrintOnBattery false, with
            // RtcVoltage 3.1, gives "аккумулятор 80%, заряжается, печать невозможна · часы 3,10
            // В". Charging takes precedence over OnBattery. The ru-RU culture formats the decimal
            // separator as a comma. The method returns "-" when there are no parts.
            var parts = new List<string>();
            if (HasBattery)
            {
                var line = BatteryCharge is { } charge ? $"аккумулятор {charge}%" : "аккумулятор";
                if (Charging == true) line += ", заряжается";
                else if (OnBattery == true) line += ", работа от аккумулятора";
                if (CanPrintOnBattery == false) line += ", печать невозможна";
                parts.Add(line);
            }
            if (RtcVoltage is { } rtc) parts.Add("часы " + rtc.ToString("0.00", CultureInfo.GetCultureInfo("ru-RU")) + " В");
            if (SupplyVoltage is { } sup) parts.Add("БП " + sup.ToString("0.0", CultureInfo.GetCultureInfo("ru-RU")) + " В");
            return parts.Count > 0 ? string.Join(" · ", parts) : "-";
        }
    }

    /// <summary>
    /// Returns null when the driver lacks any of the three required constants, or when no
    /// power-source record could be queried.
    /// </summary>
    internal static PowerStateData? TryReadPowerState(AtolFptr10Service svc, Action<string> log)
    {
        var pDataType = svc.TryGetConstInt("LIBFPTR_PARAM_DATA_TYPE");
        var dtPower = svc.TryGetConstInt("LIBFPTR_DT_POWER_SOURCE_STATE");
        var pSource = svc.TryGetConstInt("LIBFPTR_PARAM_POWER_SOURCE_TYPE");
        if (pDataType == null || dtPower == null || pSource == null)
        {
            log("Питание: драйвер не знает LIBFPTR_DT_POWER_SOURCE_STATE — обновите ДТО10.");
            return null;
        }
        var data = new PowerStateData();
        var anyOk = false;
        // Each Try* read follows its own successful query, so the values come from the record just
        // selected. LIBFPTR_PARAM_VOLTAGE means a different source in each of the three blocks.
        if (ReadPowerSourceRecord("LIBFPTR_PST_BATTERY"))
        {
            anyOk = true;
            data.HasBattery = true;
            data.BatteryCharge = TryInt(svc, "LIBFPTR_PARAM_BATTERY_CHARGE");
            data.BatteryVoltage = TryDouble(svc, "LIBFPTR_PARAM_VOLTAGE");
            data.OnBattery = TryBool(svc, "LIBFPTR_PARAM_USE_BATTERY");
            data.Charging = TryBool(svc, "LIBFPTR_PARAM_BATTERY_CHARGING");
            data.CanPrintOnBattery = TryBool(svc, "LIBFPTR_PARAM_CAN_PRINT_WHILE_ON_BATTERY");
            // ККМ без аккумулятора может дать нули — считаем как «нет».
            if ((data.BatteryCharge == null || data.BatteryCharge == 0) && (data.BatteryVoltage == null || data.BatteryVoltage == 0))
                data.HasBattery = false;
        }
        // The RTC record is read even when the battery record failed; anyOk is set by any one
        // successful source.
        if (ReadPowerSourceRecord("LIBFPTR_PST_RTC_BATTERY"))
        {
            anyOk = true;
            data.RtcVoltage = TryDouble(svc, "LIBFPTR_PARAM_VOLTAGE");
        }
        if (ReadPowerSourceRecord("LIBFPTR_PST_POWER_SUPPLY"))
        {
            anyOk = true;
            data.SupplyVoltage = TryDouble(svc, "LIBFPTR_PARAM_VOLTAGE");
        }
        return anyOk ? data : null;

        // Takes a constant name, resolves it through the driver, and selects that record by
        // setting the data type and source parameters. The .Value accesses rely on the null check
        // of the three constants above. An unknown constant or a driver exception counts as a
        // failed record.
        bool ReadPowerSourceRecord(string sourceConst)
        {
            var code = svc.TryGetConstInt(sourceConst);
            if (code == null) return false;
            try { dynamic f = svc.Fptr; f.setParam(pDataType.Value, dtPower.Value); f.setParam(pSource.Value, code.Value); return f.queryData() == 0; }
            catch (Exception ex) { log($"Питание ({sourceConst}): queryData EX: {ex.Message}"); return false; }
        }
    }
}
