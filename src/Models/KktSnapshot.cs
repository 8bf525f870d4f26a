using System;
using System.Collections.Generic;

namespace EvvoDex.Models;

/// <summary>
/// Mutable holder for one poll. Text fields start as "-" and readings start as null, so an unread
/// value shows as "-" or stays unknown rather than false or zero.
/// </summary>
public sealed class KktSnapshot
{
    // ----- Состояние подключения и сетевые ошибки -----

    /// <summary>
    /// Подключена ли ККТ.
    /// </summary>
    public bool IsConnected { get; set; }

    /// <summary>
    /// Признак потери связи с ККТ.
    /// </summary>
    public bool ConnectionLost { get; set; }

    // ----- Источник питания и батарея -----

    public int? BatteryCharge { get; set; }          // %, может быть null
    /// <summary>
    /// Null means the state was not reported; keep it apart from false, which is a real reading.
    /// </summary>
    public bool? OnBattery { get; set; }             // true/false/null
    public bool? CanPrintOnBattery { get; set; }     // true/false/null

    // ----- Текст состояния и идентификация -----

    public string StatusText { get; set; } = "Не подключено";
    public string PowerText { get; set; } = "-";
    public string FirmwareVersion { get; set; } = "-";
    public string DriverVersion { get; set; } = "-";
    public string ComPort { get; set; } = "-";
    public string Baud { get; set; } = "-";
    public string ModelName { get; set; } = "-";
    public string SerialNumber { get; set; } = "-";
    public string FnNumber { get; set; } = "-";
    public int? ShiftNumber { get; set; }

    // ----- ИНН/оператор/организация -----

    public string Inn { get; set; } = "-";
    public string OrgName { get; set; } = "-";
    public string KktRegNumber { get; set; } = "-";
    public string OfdInn { get; set; } = "-";
    public string OfdName { get; set; } = "-";

    // ----- ФФД -----

    public string FfdNumber { get; set; } = "-";
    public string FfdKkt { get; set; } = "-";
    public string FfdFn { get; set; } = "-";

    // ----- Торговая точка и алкоголь -----

    public string RetailAddress { get; set; } = "-";
    public string PlaceOfSettlement { get; set; } = "-";

    public string MarkingEnabled { get; set; } = "-";
    public string ExciseEnabled { get; set; } = "-";
    public string TaxSystems { get; set; } = "-";
    /// <summary>
    /// Unlike the other text fields, this starts with a ready caption rather than "-".
    /// </summary>
    public string OperatorInfoText { get; set; } = "Оператор: системный администратор";

    // ----- Смена -----

    public string ShiftText { get; set; } = "-";
    public string Shift24hText { get; set; } = "-";

    /// <summary>
    /// Когда смена была открыта. null, если неизвестно.
    /// </summary>
    public DateTime? ShiftOpenedAt { get; set; }

    /// <summary>
    /// Можно ли открыть смену.
    /// </summary>
    public bool CanOpenShift { get; set; }

    /// <summary>
    /// Срок смены > 24 ч — требуется закрытие.
    /// </summary>
    public bool IsShiftExpired24h { get; set; }

    // ----- Показатели за смену -----

    /// <summary>Выручка за смену, руб.</summary>
    public double? ShiftRevenue { get; set; }

    /// <summary>Количество чеков в текущей смене.</summary>
    public int? ShiftReceiptCount { get; set; }

    /// <summary>Сумма по оплатам за смену, руб.</summary>
    public double? ShiftCashSum { get; set; }

    /// <summary>Сдача за смену, руб.</summary>
    public double? ShiftChangesSum { get; set; }

    // ----- ФН -----

    public int? FnDaysLeft { get; set; }
    /// <summary>
    /// Stored alongside FnDaysLeft, not derived from it, so the two can disagree if only one is
    /// filled.
    /// </summary>
    public DateTime? FnValidTo { get; set; }

    /// <summary>Количество регистраций ФН.</summary>
    public int? FnRegistrationsCount { get; set; }

    /// <summary>Оставшееся количество регистраций ФН.</summary>
    public int? FnRegistrationsRemain { get; set; }

    public bool? FnNeedReplacement { get; set; }
    public bool? FnResourceExhausted { get; set; }

    /// <summary>
    /// Состояние жизненного цикла ФН.
    /// </summary>
    public FnLifeState FnState { get; set; }
    /// <summary>
    /// Raw flag bits as read; nothing in this model decodes them.
    /// </summary>
    public int? FnFlags { get; set; }

    /// <summary>Признак фискальной регистрации ККТ.</summary>
    public bool? KktFiscal { get; set; }

    /// <summary>Признак фискализированного ФН.</summary>
    public bool? FnFiscal { get; set; }

    public bool? FnPresent { get; set; }
    public bool? FnInvalid { get; set; }
    public bool? PaperPresent { get; set; }
    public bool? PaperNearEnd { get; set; }
    public bool? CoverOpened { get; set; }
    public bool? PrinterConnectionLost { get; set; }
    public bool? PrinterError { get; set; }
    public bool? CutError { get; set; }
    public bool? PrinterOverheat { get; set; }

    /// <summary>
    /// If KktDateTimeReadAt is 12:00:00 and this is 12:00:30, the register clock was 30 s ahead at
    /// reading time.
    /// </summary>
    public DateTime? KktDateTime { get; set; }

    /// <summary>
    /// Когда был прочитан <see cref="KktDateTime"/>.
    /// </summary>
    public DateTime? KktDateTimeReadAt { get; set; }

    // ----- ОФД -----

    public bool? FnMemoryOverflow { get; set; }
    public bool? FnOfdTimeout { get; set; }
    public bool? FnCriticalError { get; set; }
    public bool? OfdHasConnection { get; set; }

    public bool? OfdHasUnsent { get; set; }
    /// <summary>
    /// Raw bit mask kept next to the decoded OFD flags; nothing here keeps the two in step.
    /// </summary>
    public int? OfdExchangeStatusBits { get; set; }
    public int? OfdUnsentDocumentsCount { get; set; }
    public int? OfdFirstUnsentDocumentNumber { get; set; }
    public DateTime? OfdFirstUnsentDateTime { get; set; }
    public DateTime? OfdLastSuccessfulOkp { get; set; }
    public bool? OfdMessageRead { get; set; }
    public DateTime? OfdLastSuccessfulConnection { get; set; }
    public int? OfdNetworkErrorCode { get; set; }
    /// <summary>
    /// No initializer, so the error texts stay null until set, unlike the "-" defaults above.
    /// </summary>
    public string OfdNetworkErrorText { get; set; }
    public int? OfdErrorCode { get; set; }
    public string OfdErrorText { get; set; }
    public int? FnErrorCode { get; set; }
    public string FnErrorText { get; set; }
    public int? OfdErrorDocumentNumber { get; set; }
    public int? OfdErrorCommandCode { get; set; }
    public bool? OfdDataForSendIsEmpty { get; set; }

    // ----- Полный список ошибок ФН/ККТ -----

    public List<string> FatalErrors { get; set; } = new();

    /// <summary>
    /// Nullable here, unlike KktHealthSnapshot.IsBlocked, so a snapshot can leave blocking unknown.
    /// </summary>
    public bool? IsBlocked { get; set; }

    // ----- Диагностика снимка статуса -----

    /// <summary>Когда этот снимок был прочитан. null — снимок ни разу не читался.</summary>
    public DateTime? ReadAt { get; set; }

    /// <summary>
    /// true — основной статус прочитан успешно.
    /// </summary>
    public bool StatusReadOk { get; set; }

    /// <summary>
    /// true — список <see cref="FatalErrors"/> прочитан успешно.
    /// </summary>
    public bool FatalReadOk { get; set; }

    // ----- Режим / авария ККТ -----

    public bool? HasOpenDocument { get; set; }

    public bool? RtcFault { get; set; }          // сбой часов ККТ
    /// <summary>
    /// Volts; BatteryCharge above is a percentage.
    /// </summary>
    public double? BatteryVoltage { get; set; }  // В
    public bool? UseBattery { get; set; }        // Использовать батарею
    public bool? BatteryCharging { get; set; }   // На зарядке

    // ----- Дополнительные напряжения (Voltage) -----

    public double? RtcBatteryVoltage { get; set; } // В

    public double? PowerSupplyVoltage { get; set; } // В

    // ----- Софт-блокировка / ФН / КМ -----

    public bool? SoftBound { get; set; }

    /// <summary>
    /// SoftLocked and SoftBound are separate flags; neither implies the other here.
    /// </summary>
    public bool? SoftLocked { get; set; }
    public int? SoftLockDaysToCheck { get; set; }
    /// <summary>
    /// Null until set, like the error texts.
    /// </summary>
    public string SoftLockName { get; set; }

    /// <summary>
    /// A count of documents, while the next field is in kilobytes.
    /// </summary>
    public int? FnDocumentsResource { get; set; }        // ресурс ФН (документов)
    public int? FnFreeMemoryKb { get; set; }             // свободная память ФН (КБ)

    // ----- Маркировка -----

    public bool? MarkingBlocked { get; set; }
    /// <summary>
    /// A percentage, but the type does not limit it to 0–100.
    /// </summary>
    public int? MarkingNoticeMemoryPercent { get; set; }
    public int? MarkingNoticeCount { get; set; }

    // ----- Маркировка: связь с ИСМ -----

    public int? IsmUnsentCount { get; set; }
    public DateTime? IsmFirstUnsentDateTime { get; set; }
    public int? IsmNetworkErrorCode { get; set; }
    public string IsmNetworkErrorText { get; set; }
    public int? IsmErrorCode { get; set; }
    public string IsmErrorText { get; set; }
}
