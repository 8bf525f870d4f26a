/*
 * Turns a snapshot of a fiscal cash register's state (KktSnapshot) and the last driver error into
 * a list of BlockReason items, then renders that list for display and for a sheet cell. Analyze is
 * the core: it checks the snapshot field by field, adds Blocking, NoPrint or Warning reasons, and
 * sorts them by severity. IsBlocked and IsNoPrint classify the result, and ToSheetValue builds the
 * cell from a status line, a timestamp line and one line per reason. StripTimestamp later removes
 * the timestamp line so that two cell values can be compared. BuildDiagnostics reads the same
 * snapshot on its own and does not use Analyze.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvvoDex.Models;
using EvvoDex.Services;

namespace EvvoDex.Utils;

/// <summary>
/// Причины блокировки/некорректной работы ККТ.
/// </summary>
public static class KktBlockReasons
{
    /// <summary>Через столько дней без передачи документов в ОФД ФН блокируется.</summary>
    public const int OfdUnsentBlockDays = 30;

    /// <summary>С какого возраста неотправленного документа начинаются предупреждения.</summary>
    private const int OfdUnsentWarnDays = 20;

    /// <summary>Ссылка на окно с причинами блокировки.</summary>
    public const string WindowLink = "dorvilor://kkm-block";

    /// <summary>Маркеры статуса для ячейки `ОШИБКА (статус)`.</summary>
    public const string SheetStatusBlocked   = "ЗАБЛОКИРОВАНА";
    /// <summary>
    /// ToSheetValue picks one of these four markers as the first line of the cell, in priority
    /// order: blocked, no print, warning, OK.
    /// </summary>
    public const string SheetStatusNoPrint   = "НЕ ПЕЧАТАЕТ";
    /// <summary>
    /// Chosen when at least one reason exists but none makes the register blocked or unable to
    /// print.
    /// </summary>
    public const string SheetStatusWarning   = "ПРЕДУПРЕЖДЕНИЕ";
    /// <summary>
    /// Chosen only when Analyze returned no reasons at all.
    /// </summary>
    public const string SheetStatusOk        = "ОК";
    /// <summary>
    /// ToSheetValue writes this prefix and StripTimestamp matches it with an ordinal StartsWith. If
    /// the text changes, cell values written earlier keep the old prefix, and StripTimestamp no
    /// longer drops their timestamp line.
    /// </summary>
    private  const string SheetTimestampPrefix = "Обновлено: ";

    /// <summary>Порог напряжения батарейки часов ККМ.
    /// Ниже порога → батарейку пора менять, иначе после выключения ККМ собьются дата/время и ККМ заблокируется.</summary>
    public const double RtcBatteryLowVoltage = 2.5;

    /// <summary>Код ошибки драйвера, для которого известно действие по устранению блокировки.</summary>
    public static bool IsBlockingErrorCode(int code) => BlockingErrorActions.ContainsKey(code);

    /// <summary>Что сделать по блокирующей ошибке драйвера
    /// (пусто — для неизвестного кода, тогда общая формулировка).</summary>
    public static string ActionFor(int code) =>
        BlockingErrorActions.TryGetValue(code, out var a) ? a : "";
    /// <summary>
    /// Known driver error codes mapped to the action shown to the user. IsBlockingErrorCode,
    /// ActionFor and the last-error step in Analyze all use these keys, so a code missing here
    /// never becomes a reason. The indexer initializer overwrites on a repeated key instead of
    /// throwing, so a duplicate key silently keeps only its last text.
    /// </summary>
    private static readonly Dictionary<int, string> BlockingErrorActions = new()
    {
        // Дата/время и обмен с ФН
        [28] = "Подтвердите дату/время на ККМ (режим ввода даты).",
        [29] = "Подтвердите дату/время на ККМ.",
        [35] = "Проверьте и установите дату и время ККМ.",
        [104] = "Нет обмена с фискальным модулем — перезагрузите ККМ; не помогло — поддержка КТО.",
        [115] = "Нет обмена с ФН — перезагрузите ККМ, проверьте шлейф ФН.",
        [119] = "Ошибка ФН — перезагрузите ККМ; не помогло — поддержка КТО.",
        [159] = "Ошибка интерфейса ФН — перезагрузите ККМ, проверьте шлейф ФН.",
        // Фатальные сбои памяти
        [181] = "Сбой микросхемы ККМ — обратитесь в сервисный центр.",
        [206] = "Сбой таблицы настроек ККМ — обратитесь в поддержку КТО.",
        [207] = "Сбой счётчиков и регистров ККМ — обратитесь в поддержку КТО.",
        [208] = "Сбой памяти ККМ — обратитесь в поддержку КТО.",
        [209] = "Сбой сервисных регистров ККМ — обратитесь в поддержку КТО.",
        [210] = "Сбой реквизитов ККМ — обратитесь в поддержку КТО.",
        // Состояние ФН/смены, питание
        [68] = "Закройте смену (Z-отчёт).", [85] = "Лимит перерегистраций исчерпан.",
        [89] = "ККТ не зарегистрирована — требуется регистрация.", [95] = "Требуется общее гашение — обратитесь в поддержку КТО.",
        [105] = "Необходимы профилактические работы — обратитесь в поддержку КТО.",
        [106] = "Номера смен в ККТ и ФН не совпадают — обратитесь в поддержку КТО.", [117] = "Неверное состояние ФН — обратитесь в поддержку КТО.",
        [118] = "Неисправимая ошибка ФН.", [120] = "Срок эксплуатации ФН закончен.", [121] = "Архив ФН переполнен.", [136] = "Ресурс ФН исчерпан.",
        [132] = "Недостаточно питания — подключите ККМ к блоку питания / зарядите аккумулятор.",
        [137] = "Ресурс хранения документов ФН исчерпан.",
        // Сбой часов ККМ
        [179] = "Сбой часов ККМ — часто села батарейка часов; обратитесь в поддержку КТО.",
        // Прочее
        [180] = "Сбой памяти ККМ — обратитесь в сервисный центр.",
        // Принтер чеков
        [44] = "Вставьте новый рулон чековой ленты.", [45] = "Закройте крышку принтера.",
        [46] = "Нет связи с принтером — перезагрузите ККМ.",
        [47] = "Механическая ошибка печати — перезагрузите ККМ, проверьте бумагу.", [114] = "Перегрев головки — дайте ККМ остыть.",
        [150] = "Ошибка отрезчика — уберите застрявшую бумагу.",
        // ОФД/ФН/время
        [140] = "Документы не переданы в ОФД слишком долго — восстановите связь с ОФД и отправьте документы.",
        [141] = "Смена в ФН длится более 24 часов — закройте смену.",
        [166] = "ФН не найден — проверьте установку ФН.",
        [198] = "Синхронизируйте дату и время ККМ.",
        [224] = "Архив ФН закрыт.", [225] = "Требуется регистрация/перерегистрация ККТ.",
        [263] = "Режим фискального регистратора выключен — обратитесь в поддержку КТО.",
        // Маркировка
        [406] = "Работа с маркировкой запрещена — проверьте параметры регистрации.",
        [407] = "Работа с маркировкой временно заблокирована — отправьте уведомления в ОФД/ИСМ.",
    };

    /// <summary>Коды, из-за которых ККМ НЕ печатает.</summary>
    private static readonly HashSet<int> NoPrintErrorCodes = new() { 44, 45, 46, 47, 114, 150, 132 };

    /// <summary>Значение строки диагностики для одного кода ошибки («нет» — нет ошибки, иначе «код: текст»).</summary>
    internal static string FormatErrorRow(int? code, string? text)
        => code is null or 0 ? "нет" : $"{code}: {(string.IsNullOrWhiteSpace(text) ? "—" : text!.Trim())}";

    /// <summary>
    /// Признак фатальной ошибки памяти/настроек/часов ККМ.
    /// </summary>
    private static bool IsMemoryFault(string fatal) =>
        fatal.Contains("настроек") || fatal.Contains("счётчиков") || fatal.Contains("памяти")
        || fatal.Contains("регистров") || fatal.Contains("реквизитов") || fatal.Contains("часов");

    /// <summary>
    /// Перечень причин, по которым ККМ не способна печатать/обслуживать, а также предупреждений,
    /// упорядоченный по важности.
    /// </summary>
    public static List<BlockReason> Analyze(KktSnapshot s, int lastErrorCode = 0, string? lastErrorText = null, DateTime? now = null)
    {
        // Reasons are appended in check order. The final stable sort groups them by severity but
        // keeps that order within each severity.
        var reasons = new List<BlockReason>();
        // With no snapshot or no connection, the result is an empty list, which ToSheetValue would
        // render as OK.
        if (s == null || !s.IsConnected)
            return reasons;

        // Passing now makes the result deterministic. It also turns off the drift correction of
        // the register clock further down, because kktClock then equals clock.
        var clock = now ?? DateTime.Now;

        // Nullable flags are compared with == true throughout, so an unknown (null) value never
        // adds a reason.
        if (s.FnCriticalError == true)
            reasons.Add(new BlockReason(BlockSeverity.Blocking, "Критическая ошибка ФН", "ФН неисправен."));

        // Состояние ФН: не активирован ⇒ ККТ не зарегистрирована на этот ФН;
        // закрытый/постфискальный — тоже не пробить.
        switch (s.FnState)
        {
            // Initial and Configured both mean the storage module is not activated. The same pair
            // is tested again at the registration checks below, so this reason is not repeated
            // there.
            case FnLifeState.Initial:
            case FnLifeState.Configured:
                reasons.Add(new BlockReason(BlockSeverity.Blocking,
                    "ФН не активирован — ККТ не зарегистрирована на этот ФН",
                    "Выполните регистрацию/перерегистрацию ККТ."));
                // Other FnLifeState values, FiscalMode included, add nothing here.
                break;
            // Both closed states need a new storage module, so they share one reason.
            case FnLifeState.PostFiscalMode:
            case FnLifeState.AccessArchive:
                reasons.Add(new BlockReason(BlockSeverity.Blocking,
                    "ФН закрыт (постфискальный режим / доступ к архиву)",
                    "Установите и зарегистрируйте новый ФН."));
                break;
        }

        // Истёк срок действия ФН.
        bool fnExpired = s.FnValidTo is not null
            ? s.FnValidTo.Value.Date < clock.Date
            : s.FnDaysLeft is { } fnDaysLeft && fnDaysLeft <= 0;   // фолбэк, если срок действия ФН не прочитан
        // Expiry is decided on the date alone: valid-to equal to today is not expired. Without a
        // valid-to date, FnDaysLeft of 0 or less counts as expired. Once expired, the replacement,
        // resource and days-left warnings below are suppressed.
        if (fnExpired)
            reasons.Add(new BlockReason(BlockSeverity.Blocking,
                "Истёк срок действия ФН" + (s.FnValidTo is { } fv ? $" ({fv:dd.MM.yyyy})" : ""), ""));

        // Память (архив) ФН почти исчерпана.
        if (s.FnMemoryOverflow == true)
            reasons.Add(new BlockReason(BlockSeverity.Warning,
                "Память (архив) ФН заполнена на 99% — скоро чеки перестанут пробиваться",
                "Срочно замените ФН."));

        // Флаг ФН «срочная замена»; если он есть, предупреждение о ресурсе не добавляется.
        if (!fnExpired && s.FnNeedReplacement == true)
            reasons.Add(new BlockReason(BlockSeverity.Warning,
                "СРОЧНО замените ФН — флаг ФН «срочная замена» (осталось 3 дня или меньше)",
                "Замените ФН сегодня — иначе ККМ заблокируется."));

        else if (!fnExpired && s.FnResourceExhausted == true)
            reasons.Add(new BlockReason(BlockSeverity.Warning,
                "Ресурс ФН заканчивается (менее 30 дней)", ""));

        // Часы ККТ, перенесённые на время, прошедшее с момента чтения (если текущее время не задано явно).
        var kktClock = s.KktDateTime is { } kd && kd.Year > 2000 && s.KktDateTimeReadAt is { } at && now == null
            ? kd + (DateTime.Now - at)
            : clock;
        // An unknown unsent count (null) still lets the check run, but a count of 0 skips it.
        // Timestamps with a year up to 2000 are treated as unset.
        if (s.OfdFirstUnsentDateTime is { } unsent && s.OfdUnsentDocumentsCount is null or > 0
            && unsent.Year > 2000)
        {
            // Возраст считается по первому неотправленному документу.
            var ageDays = (int)Math.Floor((kktClock - unsent).TotalDays);
            // The document number is added to the blocking text only when it is known.
            var fd = s.OfdFirstUnsentDocumentNumber is not null ? $" ФД №{s.OfdFirstUnsentDocumentNumber}" : "";
            // Example: first unsent document 31.5 days old gives ageDays 31, which is a blocking
            // reason. At 25 days it is a warning saying 5 days are left. At 0.6 days (over 12
            // hours) it is the early warning. Under 12 hours nothing is added.
            if (ageDays >= OfdUnsentBlockDays)
            {
                // Age is measured with kktClock, the register's own clock carried forward to now.
                // When now is not given, that clock is the register time plus the time elapsed
                // since it was read: read at 10:00 showing 09:50, now 10:30, gives 10:20.
                reasons.Add(new BlockReason(BlockSeverity.Blocking,
                    $"Документы не передаются в ОФД {ageDays} дн. (первый неотправленный{fd} от {unsent:dd.MM.yyyy})",
                    "Восстановите интернет/связь с ОФД и проверьте договор с ОФД."));
            }
            else if (ageDays >= OfdUnsentWarnDays)
            {
                // The day count in this text is OfdUnsentBlockDays minus ageDays, which ranges
                // from 10 down to 1 in this branch.
                reasons.Add(new BlockReason(BlockSeverity.Warning,
                    $"Документы не передаются в ОФД {ageDays} дн. — через {OfdUnsentBlockDays - ageDays} дн. ФН заблокируется",
                    "Восстановите интернет/связь с ОФД."));
            }
            else if ((kktClock - unsent).TotalHours >= 12)
            {
                // Раннее предупреждение: есть неотправленные документы — пользователь видит значок до блокировки.
                reasons.Add(new BlockReason(BlockSeverity.Warning,
                    $"Не отправлено в ОФД {s.OfdUnsentDocumentsCount?.ToString() ?? "несколько"} док. с {unsent:dd.MM.yyyy HH:mm} — если не отправить, ФН заблокируется {unsent.AddDays(OfdUnsentBlockDays):dd.MM.yyyy}",
                    "Проверьте интернет и настройки ОФД на ККМ."));
            }
        }

        // The OFD timeout flag from the storage module only warns, independent of the unsent-age
        // check above.
        if (s.FnOfdTimeout == true)
            reasons.Add(new BlockReason(BlockSeverity.Warning, "Превышено время ожидания ответа от ОФД",
                "Проверьте интернет и настройки ОФД на ККМ."));
        // A shift past 24 hours blocks. The same condition also marks driver error codes 68 and
        // 141 as resolved in the last-error step.
        if (s.IsShiftExpired24h)
            reasons.Add(new BlockReason(BlockSeverity.Blocking, "Смена открыта более 24 часов", "Закройте смену (Z-отчёт)."));

        // The three error code fields below use 0 or null for "no error". Describe adds the driver
        // text when present, otherwise only the code.
        if (s.FnErrorCode is { } fne && fne != 0)
            reasons.Add(new BlockReason(BlockSeverity.Warning, "Ошибка ФН при обмене с ОФД: " + Describe(fne, s.FnErrorText)));

        // OFD protocol errors and network errors are reported as two separate warnings, so both
        // may appear together.
        if (s.OfdErrorCode is { } oe && oe != 0)
            reasons.Add(new BlockReason(BlockSeverity.Warning, "Ошибка ОФД: " + Describe(oe, s.OfdErrorText)));
        // The name oneCode holds the OFD network error code.
        if (s.OfdNetworkErrorCode is { } oneCode && oneCode != 0)
            reasons.Add(new BlockReason(BlockSeverity.Warning, "Ошибка сети при связи с ОФД: " + Describe(oneCode, s.OfdNetworkErrorText)));

        // Батарейка часов села (напряжение ниже порога или флаг сбоя часов) и при этом есть
        // фатальные сбои памяти/настроек — показываем их одной блокирующей причиной.
        bool rtcLowByVoltage = s.RtcBatteryVoltage is { } rbv && rbv > 0 && rbv < RtcBatteryLowVoltage;
        // Fatal error strings are matched by substring (settings, counters, memory, registers,
        // requisites, clock). The same predicate filters them out again when they are grouped.
        var memFaults = s.FatalErrors.Where(IsMemoryFault).ToList();
        // A weak clock battery (by voltage or the RtcFault flag) together with any memory fault is
        // merged into one blocking reason. The battery alone is only a warning, added later.
        bool rtcMemoryFault = (rtcLowByVoltage || s.RtcFault == true) && memFaults.Count > 0;
        // A voltage of 0 or below is treated as "not reported": it neither counts as low nor is
        // shown.
        if (rtcMemoryFault)
        {
            // Example: 2.31 V renders as " (2,31 В)" or " (2.31 В)", depending on the current
            // culture's decimal separator.
            var volt = s.RtcBatteryVoltage is { } v && v > 0 ? $" ({v:0.00} В)" : "";
            // The listed faults are the memFaults strings joined with "; ".
            reasons.Add(new BlockReason(BlockSeverity.Blocking,
                $"Села батарейка часов ККМ{volt} — из-за этого сбились данные ККТ: {string.Join("; ", memFaults)}",
                "Замените батарейку часов (CR2032) и выполните технологическое обнуление ККТ в сервисном центре; " +
                "затем восстановите настройки и дату/время. Регистрационные данные хранятся в ФН и не теряются. " +
                "Обратитесь в поддержку КТО."));
        }

        // Остальные фатальные ошибки (сбои памяти — если уже показаны выше, не повторяются).
        var rest = s.FatalErrors;
        // When the merged reason was added, the memory faults are left out here so they are not
        // repeated. Otherwise every fatal error gets its own line.
        if (rtcMemoryFault) rest = s.FatalErrors.Where(f => !IsMemoryFault(f)).ToList();
        // The action is picked by substring: reboot text first, then clock text, otherwise
        // support. A clock fault only reaches the second branch when it was not already merged
        // above.
        foreach (var f in rest)
            reasons.Add(new BlockReason(BlockSeverity.Blocking, "Фатальная ошибка ККТ: " + f,
                f.Contains("перезагрузка") ? "Выключите и включите ККМ."
                : f.Contains("часов") ? "Замените батарейку часов ККМ и установите дату/время — обратитесь в поддержку КТО."
                : "Обратитесь в поддержку КТО (сервисный центр)."));

        // An absent module takes priority. An invalid module is reported only if no fatal error
        // already says the module comes from another register.
        if (s.FnPresent == false)
            reasons.Add(new BlockReason(BlockSeverity.Blocking, "ФН не обнаружен в ККМ", "Проверьте, установлен ли ФН и подключён ли шлейф."));
        else if (s.FnInvalid == true && s.FatalErrors.All(f => !f.Contains("ФН из другой")))
            reasons.Add(new BlockReason(BlockSeverity.Blocking, "Установлен некорректный ФН (от другой ККТ)",
                "Установите ФН, на который зарегистрирована эта ККТ."));

        // Same pair as the FnState switch at the top, where the not-activated case was already
        // reported.
        bool notRegistered = s.FnState is FnLifeState.Initial or FnLifeState.Configured;

        // The module's fiscal flag is checked only when the register-level check did not fire, so
        // at most one of these two reasons appears.
        if (s.KktFiscal == false && !notRegistered)
            reasons.Add(new BlockReason(BlockSeverity.Blocking, "ККТ не зарегистрирована", "Выполните регистрацию ККТ."));
        // ФН Initial/Configured — ФН ещё не активирован, об этом уже сказано выше.
        else if (s.FnFiscal == false && !(s.FnState is FnLifeState.Initial or FnLifeState.Configured))
            reasons.Add(new BlockReason(BlockSeverity.Blocking, "ФН не фискализирован", "Выполните регистрацию/перерегистрацию с этим ФН."));

        // No paper is NoPrint. Near-end is only a warning and is skipped when paper is already
        // missing.
        if (s.PaperPresent == false)
            reasons.Add(new BlockReason(BlockSeverity.NoPrint, "Нет бумаги", "Вставьте новый рулон чековой ленты."));
        else if (s.PaperNearEnd == true)
            reasons.Add(new BlockReason(BlockSeverity.Warning, "Бумага скоро закончится", "Подготовьте новый рулон."));

        // The printer flags are checked independently, so several NoPrint reasons can coexist.
        if (s.CoverOpened == true) reasons.Add(new BlockReason(BlockSeverity.NoPrint, "Открыта крышка принтера", "Закройте крышку до щелчка."));
        // Only an explicit true adds a reason. Unknown (null) printer flags stay silent.
        if (s.PrinterConnectionLost == true) reasons.Add(new BlockReason(BlockSeverity.NoPrint, "Нет связи с принтером чеков", "Перезагрузите ККМ; если не помогло — сервисный центр."));
        // General printer error, separate from the connection and cutter checks.
        if (s.PrinterError == true) reasons.Add(new BlockReason(BlockSeverity.NoPrint, "Ошибка печатающего устройства", "Перезагрузите ККМ, проверьте бумагу и крышку."));
        // Cutter error is its own NoPrint reason. Error code 150 from the driver is suppressed
        // later if this flag reads false.
        if (s.CutError == true) reasons.Add(new BlockReason(BlockSeverity.NoPrint, "Ошибка отрезчика", "Откройте крышку, уберите застрявшую бумагу, закройте крышку."));
        // Overheat pairs with driver code 114 in the resolution switch below.
        if (s.PrinterOverheat == true) reasons.Add(new BlockReason(BlockSeverity.NoPrint, "Перегрев печатающей головки", "Дайте ККМ остыть 10–15 минут."));
        // An open document is only a warning. The register can still print once it is finished or
        // cancelled.
        if (s.HasOpenDocument == true) reasons.Add(new BlockReason(BlockSeverity.Warning, "В ККМ открыт незакрытый документ/чек", "Допробейте или отмените чек в кассовой программе."));

        // Расхождение часов ККМ с часами компьютера на момент чтения.
        if (s.KktDateTime is { } kdt && s.KktDateTimeReadAt is { } readAt)
        {
            // Drift is measured against the PC time at the moment of reading, not against now.
            // Positive means the register clock is ahead.
            var drift = kdt - readAt;   // показание часов ККМ минус момент чтения по часам компьютера
            // Example: register shows 12:07 when read at 12:00, so drift is +7 minutes, which is
            // at least 5: warning with the "fast" action. A drift of −4 minutes adds nothing.
            if (Math.Abs(drift.TotalMinutes) >= 5)
                reasons.Add(new BlockReason(BlockSeverity.Warning,
                    $"Часы ККМ расходятся с компьютером на {FormatSpan(drift)} (ККМ: {kdt:dd.MM.yyyy HH:mm})",
                    drift.TotalMinutes < 0
                        ? "Часы ККМ отстают — проверьте батарейку часов и синхронизируйте время."
                        : "Часы ККМ спешат — синхронизируйте время (документ с датой раньше последнего ФД ФН не примет)."));
        }

        // Питание: ККТ работает от аккумулятора, а его не хватает на печать.
        // Поля, которых ККТ не отдала (стационарные модели без батареи), не учитываются.
        if (s.UseBattery == true && s.CanPrintOnBattery == false)
            reasons.Add(new BlockReason(BlockSeverity.NoPrint,
                "Аккумулятор разряжен — ККМ не может печатать" + (s.BatteryCharge is not null ? $" (заряд {s.BatteryCharge}%)" : ""),
                "Подключите ККМ к блоку питания."));
        else if (s.UseBattery == true && s.BatteryCharge is { } charge and <= KktHealthRules.BatteryWarnPercent)
            reasons.Add(new BlockReason(BlockSeverity.Warning, $"Низкий заряд аккумулятора ККМ: {charge}%",
                "Подключите ККМ к блоку питания."));

        // Батарейка часов села, но сбоев памяти нет — только предупреждение по напряжению
        // (иначе батарейка уже показана блокирующей причиной выше).
        if (rtcLowByVoltage && !memFaults.Any())
            reasons.Add(new BlockReason(BlockSeverity.Warning,
                $"Села батарейка часов ККМ ({s.RtcBatteryVoltage:0.00} В)",
                "Замените батарейку часов — иначе после выключения ККМ собьются дата и время и ККМ заблокируется."));

        // A hard lock blocks and replaces the countdown warning. The warning fires for any
        // days-to-check value up to 3, including 0 and negative values.
        if (s.SoftLocked == true)
            reasons.Add(new BlockReason(BlockSeverity.Blocking, "ККТ заблокирована привязкой к программе" + (string.IsNullOrWhiteSpace(s.SoftLockName) ? "" : " «" + s.SoftLockName + "»"),
                "Запустите программу, к которой привязана ККТ, или снимите привязку (поддержка КТО)."));
        else if (s.SoftBound == true && s.SoftLockDaysToCheck is { } daysLeft and <= 3)
            reasons.Add(new BlockReason(BlockSeverity.Warning, $"ККТ привязана к программе{(string.IsNullOrWhiteSpace(s.SoftLockName) ? "" : " «" + s.SoftLockName + "»")} — проверка через {daysLeft} дн.",
                "Запустите эту программу, иначе ККТ заблокируется."));

        // Only counts from 0 to 999 warn. A negative value (not reported) adds nothing, and
        // neither does an expired module.
        if (s.FnDocumentsResource is { } docsLeft and >= 0 and < 1000 && !fnExpired)
            reasons.Add(new BlockReason(BlockSeverity.Warning, $"Память ФН почти заполнена: осталось ≈{docsLeft} документов", ""));

        // Only an exact 0 warns. Null means the count is unknown.
        if (s.FnRegistrationsRemain == 0)
            reasons.Add(new BlockReason(BlockSeverity.Warning, "Исчерпан лимит перерегистраций ФН", "Следующая перерегистрация — только с новым ФН."));
        // 1 to 15 days warns. 0 or less is handled as expiry when FnValidTo is missing.
        if (s.FnDaysLeft is { } daysRemain and > 0 and <= 15 && !fnExpired)
            reasons.Add(new BlockReason(BlockSeverity.Warning, $"ФН закончится через {daysRemain} дн.", "Замените ФН заранее."));

        // Работа с маркированным товаром заблокирована или память уведомлений переполнена.
        if (s.MarkingBlocked == true || s.MarkingNoticeMemoryPercent == 100)
        {
            // Either the explicit flag or exactly 100% memory blocks. The unsent count is appended
            // only when it is positive.
            reasons.Add(new BlockReason(BlockSeverity.Blocking,
                "Работа с маркированным товаром заблокирована: переполнена память уведомлений ФН" +
                (s.MarkingNoticeCount is > 0 ? $" (неотправлено {s.MarkingNoticeCount})" : ""),
                "Восстановите интернет — уведомления должны уйти в ИСМ (ОФД)."));
        }
        else if (s.MarkingNoticeMemoryPercent is { } markingPct and >= 80)
            reasons.Add(new BlockReason(BlockSeverity.Warning, $"Память уведомлений о маркировке заполнена более чем на {markingPct}%", "Проверьте интернет — уведомления не уходят в ИСМ."));

        // Неотправленные в ИСМ уведомления о маркировке.
        if (s.IsmUnsentCount is > 0)
        {
            // Without a usable first-unsent timestamp (null or year up to 2000), unsent IMS
            // notices add nothing.
            if (s.IsmFirstUnsentDateTime is { } ismTs && ismTs.Year > 2000)
            {
                // Uses clock rather than kktClock. Example: 30 hours old gives ageDays 1, which
                // warns. 20 hours gives 0, which adds nothing.
                var ageDays = (int)Math.Floor((clock - ismTs).TotalDays);
                if (ageDays >= 1)
                    reasons.Add(new BlockReason(BlockSeverity.Warning,
                        $"Уведомления о маркировке не передаются в ИСМ {ageDays} дн. (неотправлено {s.IsmUnsentCount})",
                        "Проверьте интернет и настройки ИСМ на ККМ."));
            }
        }
        // IMS protocol and network errors each add a separate warning when non-zero.
        if (s.IsmErrorCode is { } iie && iie != 0)
            reasons.Add(new BlockReason(BlockSeverity.Warning, "Ошибка ИСМ: " + Describe(iie, s.IsmErrorText)));
        // Same pattern as the OFD network error, with IMS fields.
        if (s.IsmNetworkErrorCode is { } itne && itne != 0)
            reasons.Add(new BlockReason(BlockSeverity.Warning, "Ошибка сети при связи с ИСМ: " + Describe(itne, s.IsmNetworkErrorText)));

        // Последняя ошибка драйвера: не показывается, если текущее состояние ККМ говорит,
        // что её причина уже устранена. Ошибка печати не дублирует уже найденную причину «не печатает».
        if (lastErrorCode != 0)
        {
            // For the listed codes, the current snapshot can show the cause is gone. The test
            // needs an explicit state, so a null field counts as unresolved. Every other code is
            // always treated as unresolved.
            bool resolved = lastErrorCode switch
            {
                44 => s.PaperPresent == true,
                45 => s.CoverOpened == false,
                46 => s.PrinterConnectionLost == false,
                114 => s.PrinterOverheat == false,
                150 => s.CutError == false,
                68 or 141 => !s.IsShiftExpired24h,
                _ => false,
            };
            // Codes missing from BlockingErrorActions are never reported, even when unresolved.
            if (!resolved && BlockingErrorActions.TryGetValue(lastErrorCode, out var action))
            {
                // Printer and power codes in NoPrintErrorCodes are NoPrint. All other known codes
                // block.
                var sev = NoPrintErrorCodes.Contains(lastErrorCode) ? BlockSeverity.NoPrint : BlockSeverity.Blocking;
                // The reason text is built by LibFptrErrors.Format from the code and the driver
                // text, the same call used in the diagnostics row.
                var text = LibFptrErrors.Format(lastErrorCode, lastErrorText);
                // A NoPrint driver error is dropped if any NoPrint reason is already in the list.
                // Blocking driver errors are always added.
                if (sev != BlockSeverity.NoPrint || !reasons.Any(r => r.Severity == BlockSeverity.NoPrint))
                    reasons.Add(new BlockReason(sev, text, action));
            }
        }

        // The register's own blocked status adds a generic reason only when nothing else in the
        // list already explains the block.
        if (s.IsBlocked == true)
        {
            // This check runs last, so it sees every reason added above, including the driver
            // error.
            if (!reasons.Any(r => r.Severity == BlockSeverity.Blocking))
                reasons.Add(new BlockReason(BlockSeverity.Blocking, "ККТ заблокирована из-за ошибок (причину ККТ не сообщила)",
                    "Распечатайте отчёт о состоянии расчётов / диагностику и обратитесь в поддержку КТО."));
        }

        // Sorted by ascending BlockSeverity value. OrderBy is stable, so reasons of equal severity
        // keep their check order.
        return reasons.OrderBy(r => r.Severity).ToList();
    }

    /// <summary>ККТ сообщила о блокировке или есть блокирующая причина — для поля `ОШИБКА`.</summary>
    public static bool IsBlocked(KktSnapshot s, IEnumerable<BlockReason> reasons) =>
        s.IsBlocked == true || reasons.Any(r => r.Severity == BlockSeverity.Blocking);

    /// <summary>Блокировки нет, но есть причина, из-за которой ККМ не печатает.</summary>
    public static bool IsNoPrint(KktSnapshot s, IEnumerable<BlockReason> reasons) =>
        !IsBlocked(s, reasons) && reasons.Any(r => r.Severity == BlockSeverity.NoPrint);

    /// <summary>
    /// One bullet per reason, with " → action" only when the action is not blank, joined by the
    /// platform newline.
    /// </summary>
    public static string ToText(IEnumerable<BlockReason> reasons) =>
        string.Join(Environment.NewLine,
            reasons.Select(r => "• " + r.Text + (string.IsNullOrWhiteSpace(r.Action) ? "" : " → " + r.Action)));

    /// <summary>Статус + метка времени + причины (содержимое поля `ОШИБКА (статус)`).</summary>
    public static string ToSheetValue(KktSnapshot s, IReadOnlyCollection<BlockReason> reasons, DateTime? now = null)
    {
        // Passes the snapshot as well as the list, so a register that reports itself blocked shows
        // as blocked even with no Blocking reason. IsNoPrint already excludes the blocked case.
        var status = IsBlocked(s, reasons) ? SheetStatusBlocked
            : IsNoPrint(s, reasons) ? SheetStatusNoPrint
            : (reasons.Count > 0 ? SheetStatusWarning : SheetStatusOk);

        // The second line is always the timestamp, which StripTimestamp relies on when comparing
        // values.
        var lines = new List<string> { status, SheetTimestampPrefix + (now ?? DateTime.Now).ToString("dd.MM.yyyy HH:mm") };
        // Маркер критичности — первый символ строки причины.
        lines.AddRange(reasons.Select(r =>
            (r.Severity == BlockSeverity.Blocking ? "✖ "
            : r.Severity == BlockSeverity.NoPrint ? "🖨 "
            : "⚠ ") + r.Text + (string.IsNullOrWhiteSpace(r.Action) ? "" : " → " + r.Action)));
        // Joined with '\n' to match the split in StripTimestamp.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Строки диагностики состояния ККМ: поле состояния + значение.
    /// </summary>
    public static List<KeyValuePair<string, string>> BuildDiagnostics(KktSnapshot s, int lastErrorCode = 0, string? lastErrorText = null)
    {
        // Нет данных ≠ нет.
        static string B(bool? v) => v == true ? "ДА" : v == false ? "нет" : "нет данных";
        // Null and years up to 2000 both print as "—", the same "not set" rule Analyze uses.
        static string D(DateTime? v) => v is { Year: > 2000 } d ? d.ToString("dd.MM.yyyy HH:mm") : "—";

        // Any FnState not listed, null included, shows as "no data".
        var state = s.FnState switch
        {
            FnLifeState.Initial => "настройка ФН",
            FnLifeState.Configured => "готовность к активации",
            FnLifeState.FiscalMode => "фискальный режим (норма)",
            FnLifeState.PostFiscalMode => "постфискальный режим (ФН закрыт)",
            FnLifeState.AccessArchive => "доступ к архиву (ФН закрыт)",
            _ => "нет данных",
        };

        // The list order is the display order. Keys are labels and values are display text, so
        // rows with equal labels would both appear.
        return new List<KeyValuePair<string, string>>
        {
            new("Состояние прочитано с ККМ", s.ReadAt?.ToString("dd.MM.yyyy HH:mm:ss") ?? "—"),
            new("ККТ заблокирована (DT_STATUS)", B(s.IsBlocked)),
            new("Модель / заводской №", $"{s.ModelName} / {s.SerialNumber}"),
            new("РНМ", s.KktRegNumber),
            new("Номер ФН", s.FnNumber),
            new("Состояние ФН", state),
            new("Флаги ФН (байт)", s.FnFlags is { } fl ? $"0x{fl:X2}" : "нет данных"),
            new("Критическая ошибка ФН", B(s.FnCriticalError)),
            new("Память ФН заполнена", B(s.FnMemoryOverflow)),
            new("Ресурс ФН на исходе", B(s.FnNeedReplacement)),
            new("Ресурс ФН < 30 дней", B(s.FnResourceExhausted)),
            new("Таймаут ответа ОФД", B(s.FnOfdTimeout)),
            new("Срок действия ФН", s.FnValidTo is { } fv ? fv.ToString("dd.MM.yyyy") : "—"),
            new("Осталось дней ФН", s.FnDaysLeft is { } fd ? fd.ToString() : "—"),
            new("Смена", s.IsShiftExpired24h ? $"{s.ShiftText} — более 24 ч" : s.ShiftText),
            new("Неотправлено в ОФД", s.OfdUnsentDocumentsCount?.ToString() ?? "—"),
            new("Первый неотправленный", s.OfdFirstUnsentDocumentNumber is { } fuNum ? $"ФД №{fuNum} от {D(s.OfdFirstUnsentDateTime)}" : D(s.OfdFirstUnsentDateTime)),
            new("Последняя связь с ОФД", D(s.OfdLastSuccessfulConnection)),
            new("Ошибка сети", FormatErrorRow(s.OfdNetworkErrorCode, s.OfdNetworkErrorText)),
            new("Ошибка ОФД", FormatErrorRow(s.OfdErrorCode, s.OfdErrorText)),
            new("Ошибка ФН", FormatErrorRow(s.FnErrorCode, s.FnErrorText)),
            new("Последняя ошибка драйвера", lastErrorCode != 0 ? LibFptrErrors.Format(lastErrorCode, lastErrorText) : "нет"),
            new("ККТ зарегистрирована", B(s.KktFiscal)),
            new("ФН обнаружен / фискализирован", $"{B(s.FnPresent)} / {B(s.FnFiscal)}"),
            new("ФН из другой ККТ", B(s.FnInvalid)),
            new("Фатальные ошибки ККТ", s.FatalErrors.Count > 0 ? string.Join("; ", s.FatalErrors) : "нет"),
            new("Бумага есть / скоро кончится", $"{B(s.PaperPresent)} / {B(s.PaperNearEnd)}"),
            new("Крышка открыта", B(s.CoverOpened)),
            new("Принтер: нет связи / ошибка", $"{B(s.PrinterConnectionLost)} / {B(s.PrinterError)}"),
            new("Отрезчик: ошибка / перегрев", $"{B(s.CutError)} / {B(s.PrinterOverheat)}"),
            new("Открыт документ", B(s.HasOpenDocument)),
            new("Часы ККМ", s.KktDateTime is { } kdt ? kdt.ToString("dd.MM.yyyy HH:mm:ss") : "—"),
            new("Батарейка часов", s.RtcBatteryVoltage is { } rv ? $"{rv:0.00} В" + (rv is > 0 and < RtcBatteryLowVoltage ? " — СЕЛА" : "") : "нет данных"),
            new("Аккумулятор", s.BatteryCharge is null && s.UseBattery is null ? "нет (стационарная модель)"
                : string.Concat(s.BatteryCharge is { } bch ? bch + "%" : "—",
                    s.BatteryVoltage is { } bv ? $", {bv:0.00} В" : "",
                    s.UseBattery == true ? ", работает от аккумулятора" : ", от сети",
                    s.BatteryCharging == true ? ", заряжается" : "",
                    s.CanPrintOnBattery == false ? ", печать НЕВОЗМОЖНА" : "")),
            new("Блок питания", s.PowerSupplyVoltage is { } pv ? $"{pv:0.00} В" : "нет данных"),
            new("Привязка к ПО", s.SoftBound != true ? (s.SoftBound == false ? "нет" : "нет данных")
                : (string.IsNullOrWhiteSpace(s.SoftLockName) ? "да" : s.SoftLockName) + (s.SoftLocked == true ? " — ЗАБЛОКИРОВАНА" : "")
                    + (s.SoftLockDaysToCheck is { } sld ? $", проверка через {sld} дн." : "")),
            // Ресурс памяти и перерегистраций ФН.
            new("Ресурс ФН (документов)", s.FnDocumentsResource?.ToString() ?? "—"),
            new("Осталось перерегистраций", s.FnRegistrationsRemain?.ToString() ?? "—"),
            new("Маркировка: блокировка", B(s.MarkingBlocked)),
            new("Память уведомлений КМ", s.MarkingNoticeMemoryPercent is null ? "—"
                : s.MarkingNoticeMemoryPercent == 0 ? "менее 50%"
                : s.MarkingNoticeMemoryPercent == 100 ? "ЗАПОЛНЕНА" : $"более {s.MarkingNoticeMemoryPercent}%"),
            new("Неотправлено в ИСМ", s.IsmUnsentCount is { } ic ? $"{ic}" + (s.IsmFirstUnsentDateTime is not null ? $" (с {D(s.IsmFirstUnsentDateTime)})" : "") : "—"),
            new("Ошибка ИСМ", FormatErrorRow(s.IsmErrorCode, s.IsmErrorText)),
        };
    }

    /// <summary>
    /// Formats the magnitude only. The sign of a clock drift is carried by the action text chosen
    /// in Analyze.
    /// </summary>
    private static string FormatSpan(TimeSpan d)
    {
        // Duration() gives the absolute value, so −1 day 3 h 20 min becomes 1.03:20.
        var ad = d.Duration();
        // Example: 1.03:20 gives "1 дн. 3 ч", and the minutes are dropped.
        if (ad.TotalDays >= 1) return $"{(int)ad.TotalDays} дн. {ad.Hours} ч";
        // Example: 90 minutes gives "1 ч 30 мин".
        if (ad.TotalHours >= 1) return $"{(int)ad.TotalHours} ч {ad.Minutes} мин";
        // Below one hour only whole minutes remain: 4 min 50 s gives "4 мин".
        return $"{(int)ad.TotalMinutes} мин";
    }

    /// <summary>Код ошибки + её описание от ККТ (если драйвер отдал текст).</summary>
    private static string Describe(int code, string? text) =>
        string.IsNullOrWhiteSpace(text) ? $"код {code}" : $"{text.Trim()} (код {code})";

    /// <summary>
    /// Убирает метку времени из значения `ОШИБКА (статус)` для сравнения с
    /// предыдущим состоянием.
    /// </summary>
    public static string StripTimestamp(string? sheetValue)
    {
        // Null gives an empty string, so a missing earlier value compares equal only to an empty
        // one.
        if (sheetValue is null)
            return string.Empty;
        // Drops every line that begins with the timestamp prefix and keeps the status and reason
        // lines in order.
        return string.Join("\n", sheetValue
            .Split('\n')
            .Where(l => !l.StartsWith(SheetTimestampPrefix, StringComparison.Ordinal)));
    }
}
