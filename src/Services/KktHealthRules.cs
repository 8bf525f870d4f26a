/*
 * Turns one polled register snapshot into a health verdict by running fixed checks in order: FN
 * expiry and errors, the OFD send backlog, battery, firmware advice, and shift age. Each finding
 * appends a message and can only raise the overall level, so the verdict carries the most severe
 * level seen, or Ok if nothing was found. Messages keep the order in which the checks ran.
 */
using EvvoDex.Models;
using System.Collections.Generic;

namespace EvvoDex.Services;

/// <summary>Оценка здоровья ККТ — чистая логика над <see cref="KktSnapshot"/>.</summary>
public static class KktHealthRules
{
    /// <summary>
    /// Days left at or below 45 give a Warning, and at or below 7 a Critical; for example, 30 days
    /// warns and 7 days is Critical.
    /// </summary>
    public const int FnWarnDays = 45;
    public const int FnCritDays = 7;
    /// <summary>
    /// This applies only while running on battery with a known charge: 20% warns and 21% does not.
    /// </summary>
    public const int BatteryWarnPercent = 20;

    public static readonly System.TimeSpan OfdWarnAge = System.TimeSpan.FromDays(1);
    public static readonly System.TimeSpan OfdCritAge = System.TimeSpan.FromDays(5);
    /// <summary>
    /// A shift open 23 hours or more warns ahead of the 24-hour expiry, which is reported as
    /// Critical.
    /// </summary>
    public static readonly System.TimeSpan ShiftWarnAge = System.TimeSpan.FromHours(23);

    public static KktHealthVerdict Evaluate(KktSnapshot snap, System.DateTime now)
    {
        var level = KktHealthLevel.Ok;
        var issues = new List<string>();

        void AddIssue(KktHealthLevel l, string text)
        {
            // Comparing the enum values keeps the highest level added so far, so a later milder
            // issue never lowers it.
            if (l > level) level = l;
            issues.Add(text);
        }

        // ФН
        if (snap.FnNeedReplacement == true || snap.FnResourceExhausted == true)
        {
            // The explicit replacement flags take precedence and skip the day countdown, and a
            // null flag counts as not set.
            AddIssue(KktHealthLevel.Critical, "ФН требует срочной замены");
        }
        else if (snap.FnDaysLeft is int days)
        {
            if (days <= FnCritDays) AddIssue(KktHealthLevel.Critical, $"ФН закончится через {days} дн.");
            else if (days <= FnWarnDays) AddIssue(KktHealthLevel.Warning, $"ФН закончится через {days} дн.");
        }
        if (snap.FnMemoryOverflow == true) AddIssue(KktHealthLevel.Critical, "память ФН переполнена");
        if (snap.FnCriticalError == true) AddIssue(KktHealthLevel.Critical, "критическая ошибка ФН");

        // ОФД
        var unsent = snap.OfdUnsentDocumentsCount;
        // A known count decides on its own, so a count of 0 means no issue even if OfdHasUnsent is
        // true; the flag is used only when the count is null.
        if ((unsent is > 0) || (unsent is null && snap.OfdHasUnsent == true))
        {
            var what = unsent is > 0 ? $"{unsent} док." : "документы";
            if (snap.OfdFirstUnsentDateTime is { } since)
            {
                var age = now - since;
                var text = $"ОФД: {what} не отправлены с {since:dd.MM HH:mm}";
                // With a known date, a backlog younger than one day adds nothing. From then it is
                // a Warning, and from 5 days on it is Critical.
                if (age >= OfdCritAge) AddIssue(KktHealthLevel.Critical, text);
                else if (age >= OfdWarnAge) AddIssue(KktHealthLevel.Warning, text);
            }
            else
            {
                // Without a first-unsent date the backlog's age is unknown, so any backlog warns.
                AddIssue(KktHealthLevel.Warning, $"ОФД: {what} не отправлены");
            }
        }

        // Аккумулятор
        if (snap.CanPrintOnBattery == false)
        {
            // A null CanPrintOnBattery is not treated as false here, so the check falls through to
            // the charge test.
            AddIssue(KktHealthLevel.Critical, "аккумулятор разряжен — касса не может печатать");
        }
        else if (snap.OnBattery == true && snap.BatteryCharge is int charge && charge <= BatteryWarnPercent)
        {
            AddIssue(KktHealthLevel.Warning, $"касса работает от аккумулятора, заряд {charge}% — подключите питание");
        }

        // Прошивка
        var adv = KktFirmwareCatalog.Advise(snap.ModelName, snap.FirmwareVersion, snap.DriverVersion);
        // The leading warning sign and spaces are stripped from the catalog text, and other advice
        // levels add no issue.
        if (adv.Level == KktFirmwareCatalog.AdviceLevel.Critical)
            AddIssue(KktHealthLevel.Critical, adv.Text.TrimStart('⚠', ' '));
        else if (adv.Level == KktFirmwareCatalog.AdviceLevel.Warning)
            AddIssue(KktHealthLevel.Warning, adv.Text.TrimStart('⚠', ' '));

        // Смена
        if (snap.IsShiftExpired24h)
        {
            AddIssue(KktHealthLevel.Critical, "смена открыта больше 24 часов — чеки не пробиваются");
        }
        else if (snap.ShiftOpenedAt is { } opened && (now - opened) >= ShiftWarnAge)
        {
            // For example, a shift opened at 08:00 and checked at 07:30 the next day is 23.5 hours
            // old, so it warns.
            AddIssue(KktHealthLevel.Warning, $"смена открыта с {opened:dd.MM HH:mm} — скоро 24 часа");
        }

        return new KktHealthVerdict(level, issues);
    }
}
