/*
 * Reads values from a fiscal register driver through the service's dynamic Fptr object, turning
 * driver constant names into ids via the service. The date reader tries a typed date, then a
 * parsed string, then unix seconds, and returns the first plausible value. The tag reader must set
 * the data type and tag number parameters before running the query, checks the result code, then
 * tries string, int and long getters on the value parameter. Every exception is swallowed and
 * becomes null, so callers cannot tell a missing value from a failed read.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Text.Json;

namespace EvvoDex.Services
{
    public static partial class KktChecks
    {
        /// <summary>
        /// Некоторые ККТ возвращают дату/время как число (unix seconds) или строку, а не как DateTime.
        /// Пробуем несколько вариантов и выбираем первый адекватный.
        /// </summary>
        internal static DateTime? TryGetParamDateTime(AtolFptr10Service svc, string paramConstName)
        {
            // The outer catch covers GetConstInt failing, for example on an unknown constant name,
            // and yields null.
            try
            {
                int constId = svc.GetConstInt(paramConstName);
                // вариант 1: getParamDateTime
                try
                {
                    dynamic fptr = svc.Fptr;
                    DateTime dt = fptr.getParamDateTime(constId);
                    // A year of 2000 or earlier is rejected, so the string variant is tried next.
                    if (dt.Year > 2000) return dt;
                }
                catch { }

                // вариант 2: строка
                try
                {
                    dynamic fptr = svc.Fptr;
                    string s = (string)fptr.getParamString(constId);
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        // Current culture is tried before invariant culture, and AssumeLocal
                        // treats strings without a zone as local time.
                        if (DateTime.TryParse(s, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var dt))
                            return dt;
                        if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out dt))
                            return dt;
                    }
                }
                catch { }

                // вариант 3: unix seconds (долгое целое)
                try
                {
                    dynamic fptr = svc.Fptr;
                    long sec = (long)fptr.getParamLong(constId);
                    // For example, 1_700_000_000 lies inside the range and is converted to local
                    // time. A value of 500 passes this check but fails the range check, so the
                    // method ends with null.
                    if (sec > 0)
                    {
                        // типичный диапазон: 2001..2065
                        if (sec > 1_000_000_000 && sec < 3_000_000_000)
                            return DateTimeOffset.FromUnixTimeSeconds(sec).LocalDateTime;
                    }
                }
                catch { }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Чтение текстового параметра из ТЛВ чека через fnQueryData (для ИНН/адресов ЮЛ и т.п.)
        /// </summary>
        private static string? TryReadFnTagAsString(AtolFptr10Service svc, Action<string> log, int tag)
        {
            try
            {
                dynamic fptr = svc.Fptr;

                int dataType = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");

                // стандартные константы
                int tagTypeParam = svc.TryGetConstInt("LIBFPTR_PARAM_TAG_TYPE") ?? 1203;
                int tagValueParam = svc.TryGetConstInt("LIBFPTR_PARAM_TAG_VALUE") ?? 1204;

                // Тип запроса тега FN. На некоторых ККТ константа может называться иначе.
                int fnTagType = svc.TryGetConstInt("LIBFPTR_DT_TAG_VALUE")
                                ?? svc.TryGetConstInt("LIBFPTR_FNDT_TAG_VALUE")
                                ?? svc.TryGetConstInt("LIBFPTR_FNDT_FN_INFO")
                                ?? 0;

                // Zero marks that none of the three constant names resolved.
                if (fnTagType == 0)
                {
                    // если константу не получили — не пытаемся угадывать, просто выходим
                    return null;
                }

                // КРИТИЧНО: setParam(DataType, type) и setParam(TagType, tag) делаются ДО fnQueryData
                fptr.setParam(dataType, fnTagType);
                fptr.setParam(tagTypeParam, tag);

                int res;
                // If fnQueryData throws, queryData is called with the parameters already set. An
                // exception from that call reaches the outer catch and returns null.
                try
                {
                    res = (int)fptr.fnQueryData();
                }
                catch
                {
                    // запасной вариант имени метода
                    res = (int)fptr.queryData();
                }

                // A nonzero result is logged with the driver's error description and is not
                // retried.
                if (res != 0)
                {
                    log($"FN tag {tag}: query error={res} | {(string)fptr.errorDescription()}");
                    return null;
                }

                // 1) строка
                try
                {
                    // Whitespace-only text falls through to the numeric getters.
                    string s = (string)fptr.getParamString(tagValueParam);
                    if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
                }
                catch { }

                // 2) int
                try
                {
                    // Numbers are returned only when positive, so zero or a negative value moves
                    // on to the next getter.
                    dynamic iv = fptr.getParamInt(tagValueParam);
                    if (iv > 0) return iv.ToString();
                }
                catch { }

                // 3) long
                try
                {
                    dynamic lv = fptr.getParamLong(tagValueParam);
                    if (lv > 0) return lv.ToString();
                }
                catch { }

                // Reached when every getter threw or returned an empty or non-positive value.
                return null;
            }
            catch { return null; }
        }
    }
}
