/*
 * Reads the register's registration details with one driver query and turns raw tag values into
 * nullable text fields. TryReadRegistrationExtended sets the data type and runs queryData once. It
 * then pulls each field through the Text and Number helpers, which catch exceptions per tag, so
 * one unreadable tag leaves only its own field null. Numeric tags become readable text: the
 * tax-system bitmask becomes a comma-separated list, the FFD codes become version strings, and the
 * usage flags become yes/no.
 */
using System;
using System.Linq;

namespace EvvoDex.Services;

/// <summary>
/// Регистрационные данные ККТ одним запросом LIBFPTR_DT_REGISTRATION: реквизиты читаются по номерам
/// тегов ФФД (1018 ИНН, 1048 организация, 1037 РНМ, 1062 СНО…). Вызывающий держит gate.
/// </summary>
public sealed class KktRegistrationReader
{
    /// <summary>
    /// Held as dynamic, so driver members are bound at run time. A member the passed object lacks
    /// throws only when it is called, and that happens inside the try blocks below.
    /// </summary>
    private readonly dynamic _fptr;
    private readonly Action<string> _log;

    public KktRegistrationReader(object fptr, Action<string> log)
    {
        _fptr = fptr;
        _log = log;
    }

    /// <summary>
    /// A property becomes non-null only when its value was read and was not blank, so null means
    /// "not read or empty".
    /// </summary>
    public sealed class RegistrationInfo
    {
        public string? Inn { get; set; }
        public string? OrgName { get; set; }
        public string? KktRegNumber { get; set; }
        public string? TaxSystemsText { get; set; }
        public string? FnNumber { get; set; }
        public string? OfdInn { get; set; }
        public string? OfdName { get; set; }
        public string? RetailAddress { get; set; }
        public string? PlaceOfSettlement { get; set; }
        public string? FfdNumberText { get; set; }
        public string? FfdKktText { get; set; }
        public string? FfdFnText { get; set; }
        public string? MarkingEnabledText { get; set; }
        public string? ExciseEnabledText { get; set; }
    }

    /// <summary>Биты тега 1062 (системы налогообложения).</summary>
    private static readonly (int Bit, string Name)[] TaxSystems =
    {
        (1, "ОСН"), (2, "УСН доход"), (4, "УСН доход − расход"), (8, "ЕНВД"), (16, "ЕСХН"), (32, "ПСН"),
    };

    /// <summary>Поля, которые не прочитались, остаются null; при ошибке запроса — все.</summary>
    public RegistrationInfo TryReadRegistrationExtended()
    {
        var info = new RegistrationInfo();
        try
        {
            // The data type has to be set before queryData. Every getParam call below reads from
            // the result of this single query.
            _fptr.setParam((int)_fptr.LIBFPTR_PARAM_DATA_TYPE, (int)_fptr.LIBFPTR_DT_REGISTRATION);
            if ((int)_fptr.queryData() != 0)
            {
                // A non-zero return means the query failed. The fresh info is returned with every
                // field still null.
                _log($"REGISTRATION queryData: {_fptr.errorCode()} {_fptr.errorDescription()}");
                return info;
            }

            info.Inn = Text(1018);
            info.OrgName = Text(1048);
            info.KktRegNumber = Text(1037);
            info.FnNumber = Text(1041);
            info.RetailAddress = Text(1009);
            info.PlaceOfSettlement = Text(1187);
            info.OfdName = Text(1046);
            // Read through a named driver parameter instead of a tag number. It has its own catch,
            // so a failure leaves only OfdInn null.
            try { info.OfdInn = NullIfBlank((string)_fptr.getParamString((int)_fptr.LIBFPTR_PARAM_OFD_VATIN)); } catch { }

            int? tax = Number(1062);
            // A null or zero tag gives no text. Example: 5 matches bits 1 and 4, which gives "ОСН,
            // УСН доход − расход".
            if (tax > 0)
                info.TaxSystemsText = string.Join(", ", TaxSystems.Where(t => (tax.Value & t.Bit) != 0).Select(t => t.Name));
            // Unread tags and values outside 1–4 give null.
            info.FfdNumberText = Ffd(Number(1209));
            info.FfdKktText = Ffd(Number(1189));
            info.FfdFnText = Ffd(Number(1190));
            // Маркировка — бит 8 тега 1290 (признаки условий применения ККТ).
            if (Number(1290) is { } usage)
                info.MarkingEnabledText = (usage & 0x100) != 0 ? "да" : "нет";
            // Read as a boolean instead of through Number. Any failure leaves the field null.
            try { info.ExciseEnabledText = (bool)_fptr.getParamBool(1207) ? "да" : "нет"; } catch { }
        }
        catch (Exception ex)
        {
            // Reached only when something outside the per-field helpers throws, such as setParam
            // or queryData. Fields filled before the exception keep their values.
            _log("KktRegistrationReader EX: " + ex.Message);
        }
        return info;
    }

    /// <summary>
    /// Turns null, empty and whitespace into null and trims everything else, so a blank tag looks
    /// the same as an unread one.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private string? Text(int tag)
    {
        try { return NullIfBlank((string)_fptr.getParamString(tag)); }
        catch { return null; }
    }

    /// <summary>
    /// Any failure, including a tag the driver doesn't know, becomes null.
    /// </summary>
    private int? Number(int tag)
    {
        try { return (int)_fptr.getParamInt(tag); }
        catch { return null; }
    }

    /// <summary>Версия ФФД по значению тегов 1209/1189/1190.</summary>
    private static string? Ffd(int? value) => value switch
    {
        1 => "1.0",
        2 => "1.05",
        3 => "1.1",
        4 => "1.2",
        _ => null,
    };
}
