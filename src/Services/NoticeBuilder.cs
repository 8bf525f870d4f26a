using System.Collections.Generic;
using EvvoDex.Models;
using EvvoDex.Utils;

namespace EvvoDex.Services;

/// <summary>
/// Уведомления главного окна из снимка здоровья ККТ: срок ФН (со ссылкой на заказ замены),
/// неотправленные в ОФД документы, смена старше 24 часов, блокировка ККТ (со ссылкой на окно причин).
/// </summary>
public sealed class NoticeBuilder
{
    private readonly string _fnReplacementUrl;

    public NoticeBuilder(string fnReplacementUrl) => _fnReplacementUrl = fnReplacementUrl;

    public List<UiNotice> Build(KktHealthSnapshot h)
    {
        var list = new List<UiNotice>();

        if (h.IsBlocked || h.IsNoPrint)
            list.Add(new UiNotice(h.IsBlocked ? NoticeLevel.Error : NoticeLevel.Warning,
                (h.IsBlocked ? "ККМ заблокирована" : "ККМ не печатает")
                    + (h.BlockReasons.Count > 0 ? ": " + h.BlockReasons[0].Text : "") + " —",
                "все причины", KktBlockReasons.WindowLink));

        // Replacement or an exhausted resource outranks the days left, as in KktHealthRules.
        if (h.FnNeedReplacement == true || h.FnResourceExhausted == true)
            list.Add(new UiNotice(NoticeLevel.Error, "ФН требует срочной замены.", "Заказать ФН", _fnReplacementUrl));
        else if (h.FnDaysLeft is int days && days <= KktHealthRules.FnWarnDays)
            list.Add(new UiNotice(days <= KktHealthRules.FnCritDays ? NoticeLevel.Error : NoticeLevel.Warning,
                $"ФН закончится через {days} дн. — закажите замену заранее.", "Заказать ФН", _fnReplacementUrl));

        // A known count wins; the flag alone counts only when the count is unknown.
        var unsent = h.OfdUnsentDocumentsCount;
        if (unsent is > 0)
            list.Add(new UiNotice(NoticeLevel.Warning, $"ОФД: не отправлено документов — {unsent}. Проверьте интернет и связь с ОФД."));
        else if (unsent is null && h.OfdHasUnsent == true)
            list.Add(new UiNotice(NoticeLevel.Warning, "ОФД: есть неотправленные документы. Проверьте интернет и связь с ОФД."));

        if (h.ShiftExpired)
            list.Add(new UiNotice(NoticeLevel.Error, "Смена открыта больше 24 часов — чеки не пробиваются. Закройте смену."));

        return list;
    }
}
