/*
 * Judges whether a cash register's driver and firmware can handle 22% VAT, and whether its
 * licenses allow work, turning each finding into a leveled message. Advise checks the driver, then
 * either flags platform 2.5 firmware or checks firmware against the first model rule that matches.
 * Both license checks require license 16 on firmware 5.17.0 or later and watch expiry dates. Every
 * version check goes through CompareVersions, which compares numeric parts rather than text.
 */
using System.Text.RegularExpressions;

namespace EvvoDex.Services;

/// <summary>
/// Known firmware/driver requirements of cash register families for 22% VAT,
/// plus license checks on the device's license list.
/// </summary>
public static class KktFirmwareCatalog
{
    /// <summary>
    /// Driver versions below this, compared numerically, make Advise report a critical note.
    /// </summary>
    public const string MinDriverVat22 = "10.10.8.0";
    private const string SrcAtolNds22 = "https://teletype.in/@atol_support/NDS22";
    /// <summary>
    /// Firmware at or above this, outside platform 2.5, requires an active license 16 in both
    /// license checks.
    /// </summary>
    public const string Firmware517 = "5.17.0";
    public const string MinFirmwareSupportedP5 = "5.8.20";
    public const int LicenseTemplatesCliche = 7;
    public const int LicenseRelease = 16;
    public const int LicensePrintExtras = 17;
    /// <summary>
    /// Unexpired licenses ending within this many days, inclusive, get an expiry warning.
    /// </summary>
    public const int LicenseWarnDays = 30;

    /// <summary>
    /// Values rise with severity; Advise keeps the highest one reached, so this order must stay
    /// ascending.
    /// </summary>
    public enum AdviceLevel
    {
        Ok = 0,
        Unknown = 1,
        Warning = 2,
        Critical = 3,
    }

    public sealed record Advice(AdviceLevel Level, string Text);

    /// <summary>
    /// A null MinFirmwareVat22 makes Advise warn that no firmware reaches 22% VAT; a null
    /// MinFirmwareSupported skips the support check.
    /// </summary>
    public sealed record FirmwareRule(
        string Family,
        string ModelPattern,
        string? MinFirmwareVat22,
        string? MinFirmwareSupported,
        string Notes,
        string Source);

    public sealed record LicenseState(int Number, string? Name, bool? Entered, DateTime? ValidUntil)
    {
        /// <summary>
        /// A null Entered counts as entered; dates compare by calendar day, so a license ending
        /// today is still active, and one without a date never expires.
        /// </summary>
        public bool IsActive(DateTime today)
        {
            if (Entered == false)
                return false;
            if (ValidUntil.HasValue)
                return ValidUntil.Value.Date >= today.Date;
            return true;
        }
    }

    /// <summary>
    /// FindRule returns the first rule whose pattern matches case-insensitively, so list order
    /// decides overlaps.
    /// </summary>
    public static IReadOnlyList<FirmwareRule> Rules { get; } = new List<FirmwareRule>
    {
        new FirmwareRule("АТОЛ 91Ф/92Ф", "\\b9[12]\\s*Ф", Firmware517, MinFirmwareSupportedP5,
            "своя ветка прошивок; в автономном режиме НДС 22% — с 5.17.10", SrcAtolNds22),
        new FirmwareRule("АТОЛ 90Ф/52Ф/60Ф", "\\b(90|52|60)\\s*Ф", null, null,
            "прошивки с НДС 22% нет (по данным партнёров АТОЛ) — кассу нужно заменить",
            "https://sb-sale.ru/blog/kak-podgotovit-kassu-k-smene-nalogovoy-stavki-v-2025-godu/"),
        new FirmwareRule("АТОЛ (платформа 5)", "\\b(1|11|15|20|22|25|27|30|35|50|55|77)\\s*(v2\\s*)?Ф|FPrint-22", Firmware517, MinFirmwareSupportedP5,
            "для 5.17.0+ обязательна лицензия №16", SrcAtolNds22),
    };

    public static FirmwareRule? FindRule(string? modelName)
    {
        if (string.IsNullOrWhiteSpace(modelName) || modelName == "-")
            return null;
        return Rules.FirstOrDefault(r => Regex.IsMatch(modelName, r.ModelPattern, RegexOptions.IgnoreCase));
    }

    public static bool IsPlatform25(string? firmware)
    {
        if (string.IsNullOrWhiteSpace(firmware) || firmware == "-")
            return false;
        string trimmed = firmware.Trim();
        // Platform 2.5 is recognized by a "3." prefix or exactly four digits: 7733 matches, 5.17.0
        // does not.
        return trimmed.StartsWith("3.", StringComparison.Ordinal) || Regex.IsMatch(trimmed, "^\\d{4}$");
    }

    public static Advice Advise(string? modelName, string? firmware, string? driver)
    {
        var notes = new List<string>();
        var level = AdviceLevel.Ok;

        // Raises the overall level only for a more severe note, so the result carries the worst
        // level seen.
        void AddNote(AdviceLevel noteLevel, string text)
        {
            if (noteLevel > level)
                level = noteLevel;
            notes.Add(text);
        }

        if (IsKnown(driver) && CompareVersions(driver!, MinDriverVat22) < 0)
            AddNote(AdviceLevel.Critical, $"драйвер {driver} не знает НДС 22% — обновите ДТО10 до {MinDriverVat22} или новее");

        // Platform 2.5 firmware bypasses the model rules entirely.
        if (IsPlatform25(firmware))
        {
            AddNote(AdviceLevel.Critical, "прошивка " + firmware + " — платформа 2.5: поддержка АТОЛ прекращена, НДС 22% нет; нужен переход на платформу 5 (сам — с прошивки 7733, ниже — через АСЦ)");
        }
        else
        {
            var rule = FindRule(modelName);
            if (rule is not null && IsKnown(firmware))
            {
                if (rule.MinFirmwareVat22 == null)
                {
                    AddNote(AdviceLevel.Warning, rule.Family + ": " + rule.Notes);
                }
                else if (CompareVersions(firmware!, rule.MinFirmwareVat22) < 0)
                {
                    AddNote(AdviceLevel.Critical,
                        $"прошивка {firmware} не поддерживает НДС 22% — нужна {rule.MinFirmwareVat22} или новее"
                        + (rule.Notes.Length > 0 ? " (" + rule.Notes + ")" : ""));
                }
                // Checked independently of the VAT comparison: firmware 5.7.0 under a platform 5
                // rule gets a critical note (below 5.17.0) and a warning (below 5.8.20), ending at
                // Critical.
                if (rule.MinFirmwareSupported != null && CompareVersions(firmware!, rule.MinFirmwareSupported) < 0)
                    AddNote(AdviceLevel.Warning, "прошивка ниже " + rule.MinFirmwareSupported + " — АТОЛ её больше не поддерживает (ФФД 1.2 — только с ветки 5.8)");
            }
        }

        // Text is empty exactly when no note was added and the level is Ok.
        return new Advice(level, notes.Count == 0 ? "" : "⚠ " + string.Join("; ", notes));
    }

    public static IReadOnlyList<(AdviceLevel, string)> CheckLicenses(string? firmware, IReadOnlyCollection<LicenseState> licenses, DateTime today)
    {
        // If a number repeats in the list, only its first entry is used.
        LicenseState? Find(int number) => licenses.FirstOrDefault(l => l.Number == number);

        var result = new List<(AdviceLevel, string)>();
        // An empty list yields no findings, so the release-license check is skipped too.
        if (licenses.Count == 0)
            return result;

        if (IsKnown(firmware) && !IsPlatform25(firmware) && CompareVersions(firmware!, Firmware517) >= 0)
        {
            var release = Find(LicenseRelease);
            if (release is null || !release.IsActive(today))
                result.Add((AdviceLevel.Critical, "нет действующей лицензии №16 (релизная) — на прошивке 5.17+ касса откажет в смене и чеках (ошибка 96)"));
        }

        // A license that failed the release check above can also get an expiry warning here.
        foreach (var license in licenses)
        {
            if (license.Entered == false || !license.ValidUntil.HasValue)
                continue;

            DateTime until = license.ValidUntil.Value;
            // Whole days ignoring time of day: an end date 10 days ahead gives 10 and an expiring
            // warning; yesterday gives -1 and an expired warning.
            int days = (until.Date - today.Date).Days;
            string label = string.IsNullOrWhiteSpace(license.Name)
                ? $"№{license.Number}"
                : $"№{license.Number} «{license.Name}»";

            if (days < 0)
                result.Add((AdviceLevel.Warning, $"лицензия {label} истекла {until:dd.MM.yyyy}"));
            else if (days <= LicenseWarnDays)
                result.Add((AdviceLevel.Warning, $"лицензия {label} истекает {until:dd.MM.yyyy} (через {days} дн.)"));
        }

        return result;
    }

    /// <summary>
    /// True pairs with a message saying the write will be rejected or needs renewal first; false
    /// comes with an informational note or an empty string.
    /// </summary>
    public static (bool, string) CheckBeforeClicheWrite(string? firmware, IReadOnlyCollection<LicenseState> licenses, DateTime today)
    {
        LicenseState? Find(int number) => licenses.FirstOrDefault(l => l.Number == number);

        if (licenses.Count == 0)
            return (false, "касса не отдала список лицензий — проверить заранее нельзя");

        if (IsKnown(firmware) && !IsPlatform25(firmware) && CompareVersions(firmware!, Firmware517) >= 0)
        {
            var release = Find(LicenseRelease);
            if (release is null || !release.IsActive(today))
                return (true, "нет действующей лицензии №16 (релизная), обязательной для прошивки " + firmware + " — касса отклонит запись (ошибка 96). Введите лицензию №16 и повторите.");
        }

        var cliche = Find(LicenseTemplatesCliche);
        // A license 7 with Entered null but a past date still blocks; one marked not entered falls
        // through to the note below.
        if (cliche is not null && cliche.Entered != false && !cliche.IsActive(today))
            return (true, $"лицензия №7 «Шаблоны чека и клише» истекла {cliche.ValidUntil:dd.MM.yyyy} — " + "продлите её перед изменением клише.");

        if (cliche is null || cliche.Entered == false)
            return (false, "лицензии №7 «Шаблоны чека и клише» в кассе нет — если запись не пройдёт, дело в ней");

        return (false, "");
    }

    private static bool IsKnown(string? value) => !string.IsNullOrWhiteSpace(value) && value != "-";

    public static int CompareVersions(string a, string b)
    {
        var left = Parts(a);
        var right = Parts(b);
        for (int i = 0; i < Math.Max(left.Count, right.Count); i++)
        {
            long x = i < left.Count ? left[i] : 0L;
            long y = i < right.Count ? right[i] : 0L;
            if (x != y)
                return x.CompareTo(y);
        }
        return 0;
    }

    /// <summary>
    /// Keeps each digit run and ignores separators and letters; a run too large for long becomes 0.
    /// </summary>
    private static List<long> Parts(string value) =>
        Regex.Matches(value, "\\d+")
            .Select(m => long.TryParse(m.Value, out long n) ? n : 0L)
            .ToList();
}
