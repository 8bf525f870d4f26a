/*
 * Shortens an organization name by stripping a leading legal form, given in full or abbreviated,
 * along with enclosing quotes and edge commas or semicolons. It repeats this until nothing
 * changes, then collapses runs of whitespace.
 */
using System;
using System.Text.RegularExpressions;

namespace EvvoDex.Utils;

/// <summary>
/// Сокращение названия организации:
/// «Общество с ограниченной ответственностью "Вектор"» → «Вектор»,
/// «ООО Вектор» → «Вектор». Длинные и составные формы убираются раньше коротких.
/// </summary>
public static class OrgNameFormatter
{
    private const string QuoteChars = "\"'«»“”„‟";

    /// <summary>
    /// Only the individual-entrepreneur form is replaced, by "ИП"; "ИП" is not in AbbrForms, so it
    /// survives later passes.
    /// </summary>
    private static readonly (string Pattern, string Replacement)[] FullForms =
    {
        (@"Общество\s+с\s+ограниченной\s+ответственностью", ""),
        (@"Публичное\s+акционерное\s+общество", ""),
        (@"Непубличное\s+акционерное\s+общество", ""),
        (@"Открытое\s+акционерное\s+общество", ""),
        (@"Закрытое\s+акционерное\s+общество", ""),
        (@"Акционерное\s+общество", ""),
        (@"Индивидуальный\s+предприниматель", "ИП")
    };

    private static readonly string[] AbbrForms =
    {
        "ООО", "ПАО", "ОАО", "ЗАО", "НАО", "АО", "МУП", "ГУП", "ФГУП", "АНО"
    };

    public static string Shorten(string? orgName)
    {
        var s = (orgName ?? "").Trim();
        if (s.Length == 0)
            return "-";

        var original = s;
        string prev;
        do
        {
            prev = s;
            foreach (var (pattern, repl) in FullForms)
            {
                s = Regex.Replace(
                    s,
                    @"^\s*" + pattern + @"(?=[\s""'«“„.]|$)",
                    repl,
                    RegexOptions.IgnoreCase);
            }

            foreach (var abbr in AbbrForms)
            {
                s = Regex.Replace(
                    s,
                    @"^\s*" + abbr + @"(?=[\s""'«“„.]|$)[.]?",
                    "",
                    RegexOptions.IgnoreCase);
            }

            s = s.Trim();
            // Quotes are removed only when both the first and the last character are quote
            // characters.
            if (s.Length >= 2
                && QuoteChars.IndexOf(s[0]) >= 0
                && QuoteChars.IndexOf(s[^1]) >= 0)
            {
                s = s[1..^1].Trim();
            }

            s = s.Trim(',', ';').Trim();
        } while (s != prev && s.Length > 0);

        s = Regex.Replace(s, @"\s{2,}", " ");
        // If stripping leaves nothing, as with the input "ООО", the trimmed input is returned.
        return s.Length > 0 ? s : original;
    }
}
