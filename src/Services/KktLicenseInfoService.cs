/*
 * Reads a cash register's model, serial number, unit and driver versions and its license list
 * through the dynamic driver object exposed by svc.Fptr. It writes, activates or removes licenses,
 * then re-reads the license list to report how many are entered. It also renders a Report as
 * indented JSON or as plain text. The public Read, Write, Activate and Remove entry points run
 * their work inside svc.WithDeviceLock with polling suspended through the using block. Every query
 * shares the single svc.Fptr object, so each one sets its parameters with setParam just before the
 * call that uses them. Driver constants are looked up by name, and a missing optional constant
 * turns a feature off instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace EvvoDex.Services
{
    /// <summary>
    /// Версии ПО ККТ и лицензии ККТ.
    ///
    /// Источники данных:
    ///  * модель и заводской номер — запрос DT_STATUS, версии — DT_UNIT_VERSION;
    ///  * лицензии — таблица RT_LICENSES (поля LIBFPTR_PARAM_LICENSE_NUMBER / _NAME),
    ///    сведения о записи и сроках — DT_LICENSE_ACTIVATED (_ENTERED /
    ///    _VALID_FROM / _VALID_UNTIL); при пустой RT_LICENSES — поштучный опрос
    ///    DT_LICENSE_ACTIVATED;
    ///  * запись — LIBFPTR_PARAM_LICENSE и writeLicense.
    /// </summary>
    public static class KktLicenseInfoService
    {
        /// <summary>
        /// One license as the device reports it. Number and Name come from the record read or the
        /// scan, and Entered, ValidFrom and ValidUntil are filled later by FillActivationCore.
        /// </summary>
        public sealed class LicenseRow
        {
            public int Number { get; set; }
            public string Name { get; set; } = "";
            /// <summary>
            /// Null means the entered flag could not be read. Every consumer treats that the same
            /// as entered, because they test Entered != false.
            /// </summary>
            public bool? Entered { get; set; }
            public DateTime? ValidFrom { get; set; }
            public DateTime? ValidUntil { get; set; }

            /// <summary>
            /// Zero or negative numbers show a dash, so 3 gives "№ 3" and 0 gives "№ -".
            /// </summary>
            public string NumberText => Number > 0 ? "№ " + Number.ToString(CultureInfo.InvariantCulture) : "№ -";
            /// <summary>
            /// A blank name, or the "-" placeholder, falls back to a label built from NumberText,
            /// for example "Лицензия № 3".
            /// </summary>
            public string DisplayName => !string.IsNullOrWhiteSpace(Name) && Name != "-" ? Name : "Лицензия " + NumberText;
            /// <summary>
            /// Only an explicit false gives "не записана". A null Entered still reads "записана".
            /// </summary>
            public string StatusText => Entered != false ? "записана" : "не записана";
            public string PeriodText
            {
                get
                {
                    // With no dates at all the period is "бессрочно". With only ValidUntil missing
                    // it reads "<from> — бессрочно". With only ValidFrom missing the start is
                    // shown as a dash.
                    if (!ValidFrom.HasValue && !ValidUntil.HasValue) return "бессрочно";
                    string from = ValidFrom.HasValue ? ValidFrom.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : "—";
                    string until = ValidUntil.HasValue ? ValidUntil.Value.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : "бессрочно";
                    return from + " — " + until;
                }
            }
            /// <summary>
            /// Compares calendar dates against the local clock, so a license valid until today is
            /// not yet expired. A row with no ValidUntil is never expired.
            /// </summary>
            public bool IsExpired => ValidUntil.HasValue && ValidUntil.Value.Date < DateTime.Now.Date;
        }

        /// <summary>
        /// A "-" in any string field means that value was not read. ModelCode stays 0 in the same
        /// case.
        /// </summary>
        public sealed class VersionsInfo
        {
            public int ModelCode { get; set; }
            public string ModelName { get; set; } = "-";
            public string Serial { get; set; } = "-";
            public string Firmware { get; set; } = "-";
            public string Configuration { get; set; } = "-";
            public string Templates { get; set; } = "-";
            public string Boot { get; set; } = "-";
            public string ControlUnit { get; set; } = "-";
            public string Driver { get; set; } = "-";
        }

        public sealed class Report
        {
            public VersionsInfo Versions { get; set; } = new VersionsInfo();
            public List<LicenseRow> Licenses { get; set; } = new List<LicenseRow>();
            /// <summary>
            /// Stays "-" unless ReadCore sets it to "RT_LICENSES" or "DT_LICENSE_ACTIVATED", naming
            /// which read path produced Licenses.
            /// </summary>
            public string LicensesSource { get; set; } = "-";
            /// <summary>
            /// The initializer runs when the object is built. ReadCore overwrites it with the time
            /// the read finished.
            /// </summary>
            public DateTime ReadAt { get; set; } = DateTime.Now;
        }

        /// <summary>
        /// On failure Ok stays false and Message explains why. EnteredCount is set only on the
        /// paths that re-read the license list.
        /// </summary>
        public sealed class WriteResult
        {
            public bool Ok { get; init; }
            public string Message { get; init; } = "";
            public int EnteredCount { get; init; }
        }

        /// <summary>
        /// Upper bound for the per-number scan in ScanLicensesCore. A license numbered above it
        /// cannot be found that way.
        /// </summary>
        private const int MaxLicenseNumber = 16;

        // ============================================================
        // ЧТЕНИЕ
        // ============================================================

        public static Report Read(AtolFptr10Service svc, Action<string> log)
        {
            // The polling suspension is disposed inside the lambda, so it ends before the device
            // lock is released.
            return svc.WithDeviceLock(() =>
            {
                using (svc.SuspendPolling())
                {
                    return ReadCore(svc, log);
                }
            });
        }

        /// <summary>
        /// Does no locking of its own. It is called from Read and from the post-write re-checks,
        /// which already hold the lock and have polling suspended.
        /// </summary>
        private static Report ReadCore(AtolFptr10Service svc, Action<string> log)
        {
            log("=== READ KKT LICENSES/VERSIONS START ===");
            VersionsInfo versions = ReadVersionsCore(svc, log);
            log($"ККТ: {versions.ModelName} (модель {versions.ModelCode}), S/N {versions.Serial}, " +
                $"прошивка {versions.Firmware}, конфигурация {versions.Configuration}, драйвер {versions.Driver}");

            // This label goes into Report.LicensesSource and shows which of the two read paths
            // produced the list.
            string source = "RT_LICENSES";
            List<LicenseRow> licenses = ReadLicensesByRecordsCore(svc, log);
            // An empty list can mean the records read is unsupported, beginReadRecords failed, or
            // there are simply no records. Every one of these cases falls back to the scan, which
            // keeps only rows whose Entered flag is true.
            if (licenses.Count == 0)
            {
                log("RT_LICENSES: список пуст — поштучный опрос DT_LICENSE_ACTIVATED.");
                licenses = ScanLicensesCore(svc, log);
                source = "DT_LICENSE_ACTIVATED";
            }
            else
            {
                // Record rows carry only a number and a name. Each one gets its own
                // DT_LICENSE_ACTIVATED query for status and dates. If that query fails, Entered
                // stays null and the row still counts as entered.
                foreach (LicenseRow row in licenses)
                {
                    FillActivationCore(svc, log, row);
                }
            }

            log($"Лицензий получено: {licenses.Count} (способ: {source}).");
            log("=== READ KKT LICENSES/VERSIONS DONE ===");
            return new Report { Versions = versions, Licenses = licenses, LicensesSource = source, ReadAt = DateTime.Now };
        }

        /// <summary>
        /// Только состав лицензий — без чтения версий ПО ККТ.
        /// </summary>
        public static List<LicenseRow> ReadLicensesCore(AtolFptr10Service svc, Action<string> log)
        {
            // Same license logic as ReadCore but without versions, progress logging, the device
            // lock or polling suspension. The caller must provide those if needed.
            List<LicenseRow> licenses = ReadLicensesByRecordsCore(svc, log);
            if (licenses.Count == 0)
            {
                return ScanLicensesCore(svc, log);
            }
            foreach (LicenseRow row in licenses)
            {
                FillActivationCore(svc, log, row);
            }
            return licenses;
        }

        /// <summary>
        /// Только версии ПО ККТ — без чтения лицензий и без приостановки опроса.
        /// </summary>
        public static VersionsInfo ReadVersionsQuick(AtolFptr10Service svc, Action<string> log)
        {
            // Takes the device lock but leaves polling running. It also does not read licenses.
            return svc.WithDeviceLock(() => ReadVersionsCore(svc, log));
        }

        private static VersionsInfo ReadVersionsCore(AtolFptr10Service svc, Action<string> log)
        {
            dynamic f = svc.Fptr;
            VersionsInfo info = new VersionsInfo();

            // --- модель и заводской номер: запрос DT_STATUS ---
            try
            {
                // The data-type parameter id is resolved once here and passed on to every
                // unit-version query below.
                int dataType = svc.GetConstInt("LIBFPTR_PARAM_DATA_TYPE");
                f.setParam(dataType, svc.GetConstInt("LIBFPTR_DT_STATUS"));
                f.queryData();

                // Each getter has its own try, so one unreadable field does not lose the others. A
                // null string becomes "-".
                try { info.ModelCode = (int)f.getParamInt(svc.GetConstInt("LIBFPTR_PARAM_MODEL")); } catch { }
                try { info.ModelName = (string)f.getParamString(svc.GetConstInt("LIBFPTR_PARAM_MODEL_NAME")) ?? "-"; } catch { }
                try { info.Serial = (string)f.getParamString(svc.GetConstInt("LIBFPTR_PARAM_SERIAL_NUMBER")) ?? "-"; } catch { }

                // All three constants are required for unit versions. If any one is missing, all
                // five version fields stay "-".
                int? dtUnitVersion = svc.TryGetConstInt("LIBFPTR_DT_UNIT_VERSION");
                int? pUnitType = svc.TryGetConstInt("LIBFPTR_PARAM_UNIT_TYPE");
                int? pUnitVersion = svc.TryGetConstInt("LIBFPTR_PARAM_UNIT_VERSION");

                if (dtUnitVersion != null && pUnitType != null && pUnitVersion != null)
                {
                    // Each call below makes its own queryData with a different unit type, reusing
                    // the same data-type parameter.
                    info.Firmware = ReadUnitVersionCore(svc, log, "LIBFPTR_UT_FIRMWARE", dataType, dtUnitVersion.Value, pUnitType.Value, pUnitVersion.Value);
                    info.Configuration = ReadUnitVersionCore(svc, log, "LIBFPTR_UT_CONFIGURATION", dataType, dtUnitVersion.Value, pUnitType.Value, pUnitVersion.Value);
                    info.Templates = ReadUnitVersionCore(svc, log, "LIBFPTR_UT_TEMPLATES", dataType, dtUnitVersion.Value, pUnitType.Value, pUnitVersion.Value);
                    info.Boot = ReadUnitVersionCore(svc, log, "LIBFPTR_UT_BOOT", dataType, dtUnitVersion.Value, pUnitType.Value, pUnitVersion.Value);
                    info.ControlUnit = ReadUnitVersionCore(svc, log, "LIBFPTR_UT_CONTROL_UNIT", dataType, dtUnitVersion.Value, pUnitType.Value, pUnitVersion.Value);
                }
                else
                {
                    log("DT_UNIT_VERSION недоступен в COM — версии ПО ККТ не прочитаны.");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the status query ends version reading here, and the fields
                // not yet set keep their "-" or 0 defaults.
                log("ReadVersions EX: " + ex.Message);
            }

            // Runs outside the try above, so the driver version is still attempted when the status
            // query failed.
            info.Driver = ReadDriverVersionCore(f, log);
            return info;
        }

        /// <summary>
        /// Returns "-" when the unit-type constant is unknown, when queryData is non-zero, when the
        /// value is blank, or when anything throws. Otherwise it returns the trimmed version
        /// string.
        /// </summary>
        private static string ReadUnitVersionCore(AtolFptr10Service svc, Action<string> log, string unitTypeConst, int pDataType, int dtUnitVersion, int pUnitType, int pUnitVersion)
        {
            int? unitTypeId = svc.TryGetConstInt(unitTypeConst);
            if (unitTypeId == null) return "-";
            try
            {
                dynamic f = svc.Fptr;
                f.setParam(pDataType, dtUnitVersion);
                f.setParam(pUnitType, unitTypeId.Value);
                // Across this file a queryData result of 0 means success, and any other value
                // means failure.
                if (f.queryData() == 0)
                {
                    string value = (string)f.getParamString(pUnitVersion);
                    return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
                }
            }
            catch (Exception ex)
            {
                log(unitTypeConst + " EX: " + ex.Message);
            }
            return "-";
        }

        /// <summary>
        /// Calls the driver's parameterless version method by name through InvokeMember late
        /// binding and converts the result to a string. A blank result or an exception yields "-".
        /// </summary>
        private static string ReadDriverVersionCore(object f, Action<string> log)
        {
            try
            {
                string version = Convert.ToString(f.GetType().InvokeMember("version", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, f, Array.Empty<object>()), CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(version)) return version.Trim();
            }
            catch (Exception ex)
            {
                log("version() EX: " + ex.Message);
            }
            return "-";
        }

        // ============================================================
        // ЗАПИСЬ ПРИСЛАННОГО ПРОДАВЦОМ ФАЙЛА ЛИЦЕНЗИЙ
        // ============================================================

        /// <summary>
        /// Разобранный по тексту файл лицензий: чистые строки лицензий (без JSON
        /// и заводского номера) и заводской номер, на который выпущен файл.
        /// </summary>
        public static (List<string> Licenses, string? Serial) ParseLicenseText(string? text)
        {
            // Input that starts with "{" or "[" and parses as JSON is walked for license strings
            // and a serial. Anything else is split into non-blank trimmed lines with no serial.
            // Null or whitespace input returns an empty list and a null serial.
            List<string> licenses = new List<string>();
            string? serial = null;
            string trimmed = (text ?? "").Trim();
            if (trimmed.Length == 0) return (licenses, serial);

            // Text that starts like JSON but fails to parse falls through to line splitting. Valid
            // JSON with no "data" strings returns an empty list and does not fall back.
            if (trimmed.StartsWith("{", StringComparison.Ordinal) || trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(trimmed);
                    CollectLicenseStrings(doc.RootElement, ref licenses, ref serial);
                    return (licenses, serial);
                }
                catch
                {
                    // Не JSON — ниже построчный разбор.
                }
            }

            // Splits on both CR and LF. A CRLF pair therefore yields an empty piece that the
            // length check drops, so "A\r\nB" gives ["A", "", "B"] and then ["A", "B"].
            string[] lines = trimmed.Split('\n', '\r');
            foreach (string part in lines)
            {
                string row = part.Trim();
                if (row.Length > 0) licenses.Add(row);
            }
            return (licenses, serial);
        }

        /// <summary>
        /// Depth-first walk in document order. Every string property named exactly "data" becomes a
        /// license line, and the first string "serialNumber" is kept. Every other object or array
        /// value is searched recursively, and bare strings and numbers elsewhere are ignored.
        /// </summary>
        private static void CollectLicenseStrings(JsonElement element, ref List<string> licenses, ref string? serial)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        // NameEquals compares the property name exactly. A "data" property whose
                        // value is not a string is not taken as a line but is searched
                        // recursively.
                        if (property.NameEquals("data") && property.Value.ValueKind == JsonValueKind.String)
                        {
                            string? line = property.Value.GetString()?.Trim();
                            if (!string.IsNullOrEmpty(line)) licenses.Add(line);
                            continue;
                        }
                        if (property.NameEquals("serialNumber") && property.Value.ValueKind == JsonValueKind.String)
                        {
                            // Keeps the first serial found. Later serialNumber properties, even
                            // deeper in the document, are skipped.
                            if (serial == null) serial = property.Value.GetString()?.Trim();
                            continue;
                        }
                        CollectLicenseStrings(property.Value, ref licenses, ref serial);
                    }
                    break;
                case JsonValueKind.Array:
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        CollectLicenseStrings(item, ref licenses, ref serial);
                    }
                    break;
            }
        }

        /// <summary>
        /// Записывает в ККТ лицензии из присланного продавцом файла.
        ///
        /// Перед записью заводской номер из файла сверяется с номером кассы.
        /// PARAM_LICENSE_NUMBER передаётся только при записи одной лицензии
        /// с заданным номером. После записи состав лицензий перечитывается.
        /// </summary>
        public static WriteResult Write(AtolFptr10Service svc, string license, int? number, Action<string> log)
        {
            return svc.WithDeviceLock(() =>
            {
                using (svc.SuspendPolling())
                {
                    return WriteCore(svc, license, number, log);
                }
            });
        }

        /// <summary>
        /// Активация лицензий (activateLicenses) с перечитыванием их состава.
        /// </summary>
        public static WriteResult Activate(AtolFptr10Service svc, Action<string> log)
        {
            return svc.WithDeviceLock(() =>
            {
                using (svc.SuspendPolling())
                {
                    // Activation has no parameters. CallAndRecheck handles both the driver call
                    // and the follow-up re-read.
                    return CallAndRecheck(svc, "activateLicenses", "лицензии активированы", log);
                }
            });
        }

        /// <summary>Пробные функции и 3-месячная лицензия запускаются на кассе той же активацией лицензий.</summary>
        public static WriteResult ActivateTrialCore(AtolFptr10Service svc, Action<string> log) => Activate(svc, log);
        /// <summary>
        /// Identical to ActivateTrialCore. Both delegate to Activate, so both take the lock
        /// themselves.
        /// </summary>
        public static WriteResult ActivateMonth3Core(AtolFptr10Service svc, Action<string> log) => Activate(svc, log);

        /// <summary>
        /// Стирание всех лицензий из кассы.
        /// </summary>
        public static WriteResult Remove(AtolFptr10Service svc, Action<string> log)
        {
            return svc.WithDeviceLock(() =>
            {
                using (svc.SuspendPolling())
                {
                    return CallAndRecheck(svc, "removeLicenses", "лицензии стёрты", log);
                }
            });
        }

        /// <summary>
        /// Invokes a parameterless driver method by name. A null rc means the method could not be
        /// called at all, and a non-zero rc means the device refused. On success it re-runs the
        /// full ReadCore, versions included, and counts rows whose Entered is not false.
        /// </summary>
        private static WriteResult CallAndRecheck(AtolFptr10Service svc, string method, string success, Action<string> log)
        {
            dynamic f = svc.Fptr;
            log("=== " + method.ToUpperInvariant() + " ===");
            int? rc = InvokeMethodCore(f, method, log);
            // Also true when rc is null, so the method-not-callable case takes this branch too.
            if (rc != 0)
            {
                string error;
                // After a failure the driver is asked for its error code and description. If that
                // throws, a fixed fallback text is used.
                try { error = string.Format("{0} {1}", f.errorCode(), f.errorDescription()); }
                catch { error = "код ошибки не прочитался"; }
                log($"{method}: rc={rc} {error}");
                return new WriteResult
                {
                    Message = rc == null
                        ? "драйвер ККТ не умеет " + method + " — обновите драйвер."
                        : "ККМ отклонила операцию: " + error
                };
            }

            // The count covers every license now on the device, not only the ones touched by this
            // call.
            int entered = ReadCore(svc, log).Licenses.Count(l => l.Entered != false);
            return new WriteResult { Ok = true, EnteredCount = entered, Message = $"{success}; записанных лицензий в кассе: {entered}." };
        }

        /// <summary>
        /// Checks run in a fixed order: driver support for the license parameter, then parsing,
        /// then the serial comparison, then one writeLicense per line, then a full re-read. Each
        /// earlier check returns before any write is attempted.
        /// </summary>
        private static WriteResult WriteCore(AtolFptr10Service svc, string license, int? number, Action<string> log)
        {
            dynamic f = svc.Fptr;

            // Without this parameter no license can be passed to the driver, so the method returns
            // before the text is even parsed.
            int? paramLicense = svc.TryGetConstInt("LIBFPTR_PARAM_LICENSE");
            if (paramLicense == null)
            {
                log("LIBFPTR_PARAM_LICENSE не найден в COM — драйвер не умеет писать лицензии.");
                return new WriteResult { Message = "драйвер ККТ на этой машине не поддерживает запись лицензии — обновите драйвер." };
            }

            (List<string> licenses, string? serial) parsed = ParseLicenseText(license);
            List<string> lines = parsed.licenses;
            string? fileSerial = parsed.serial;

            // Covers empty input and JSON that holds no "data" strings.
            if (lines.Count == 0)
            {
                return new WriteResult { Message = "в присланных данных нет ни одной лицензии." };
            }

            log($"=== WRITE LICENSE === лицензий в файле: {lines.Count}, " +
                $"заводской номер в файле: {fileSerial ?? "не указан"}, " +
                $"номер: {number?.ToString() ?? "не задан"}");

            // Сверка по заводскому номеру: в записи он не участвует
            // вовсе. Касса лицензию чужого номера и так не примет, но
            // сообщение лучше чем «ККМ отклонила операцию».
            string? fileDeviceSerial = ReadVersionsCore(svc, log).Serial;
            // Blocks the write only when both serials are known and the device serial is not the
            // "-" placeholder. The comparison ignores case and trims the device serial, so a file
            // serial "ab12" matches a device serial " AB12 ".
            if (!string.IsNullOrEmpty(fileSerial)
                && !string.IsNullOrEmpty(fileDeviceSerial) && fileDeviceSerial != "-"
                && !string.Equals(fileSerial, fileDeviceSerial.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                log($"Заводские номера не совпали: файл {fileSerial}, касса {fileDeviceSerial}");
                return new WriteResult
                {
                    Message = $"файл лицензий выпущен для кассы № {fileSerial}, " +
                              $"а подключена № {fileDeviceSerial.Trim()}. Касса такую лицензию не примет."
                };
            }

            // Optional. When the driver lacks it, the number argument is ignored.
            int? paramLicenseNumber = svc.TryGetConstInt("LIBFPTR_PARAM_LICENSE_NUMBER");

            int writtenOk = 0;
            List<string> failures = new List<string>();
            // Lines are written independently. A rejected line is recorded and the loop moves on,
            // except when writeLicense cannot be called at all.
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                try
                {
                    // PARAM_LICENSE_NUMBER — только для одиночной лицензии с заданным номером.
                    if (number != null && number.Value > 0 && lines.Count == 1 && paramLicenseNumber != null)
                    {
                        // The number is attached only when exactly one line is written, the number
                        // is positive and the constant exists. For a three-line file each license
                        // is written without a number.
                        f.setParam(paramLicenseNumber.Value, number.Value);
                    }
                    f.setParam(paramLicense.Value, line);
                }
                catch (Exception ex)
                {
                    log($"setParam(LICENSE) #{i + 1} EX: {ex.Message}");
                    failures.Add($"#{i + 1}: драйвер не принял строку ({ex.Message})");
                    // If setParam throws, writeLicense is skipped for that line only.
                    continue;
                }

                int? rc = InvokeMethodCore(f, "writeLicense", log);
                if (rc == 0)
                {
                    writtenOk++;
                    log($"Лицензия #{i + 1} записана.");
                    continue;
                }

                string error;
                try { error = string.Format("{0} {1}", f.errorCode(), f.errorDescription()); }
                catch { error = "код ошибки не прочитался"; }
                log($"writeLicense #{i + 1}: rc={rc} {error}");
                // A null rc means writeLicense itself is unavailable. The loop stops and returns
                // without the re-read, and any lines already written are not reported in the
                // result.
                if (rc == null)
                {
                    return new WriteResult { Message = "драйвер ККТ не умеет writeLicense — обновите драйвер." };
                }
                failures.Add($"#{i + 1}: {error}");
            }

            // finalEntered can differ from writtenOk, because it counts every license on the
            // device, including ones entered earlier.
            int finalEntered = ReadCore(svc, log).Licenses.Count(l => l.Entered != false);
            string failText = failures.Count > 0 ? " Не приняты: " + string.Join("; ", failures) : "";
            log($"Записано лицензий: {writtenOk} из {lines.Count}. В кассе записанных: {finalEntered}.{failText}");

            // Ok is true if at least one line was accepted. With three lines and one rejected, the
            // message reads "2 из 3" followed by the failure list.
            return new WriteResult
            {
                Ok = writtenOk > 0,
                EnteredCount = finalEntered,
                Message = writtenOk > 0
                    ? $"записано лицензий: {writtenOk} из {lines.Count}; всего записанных в кассе: {finalEntered}.{failText}"
                    : $"касса не приняла ни одной лицензии.{failText}",
            };
        }

        /// <summary>
        /// Вызов метода COM-объекта по имени без типобезопасной привязки.
        /// </summary>
        private static int? InvokeMethodCore(object f, string methodName, Action<string> log)
        {
            // First tries GetMethod and Invoke. If no method is found, or the reflected call
            // throws, it calls the method again through InvokeMember late binding, and only that
            // second attempt can return null.
            try
            {
                MethodInfo? method = f.GetType().GetMethod(methodName);
                if (method != null)
                {
                    // A null return value becomes 0 and is therefore treated as success by every
                    // caller.
                    return Convert.ToInt32(method.Invoke(f, Array.Empty<object>()) ?? 0);
                }
            }
            catch (Exception ex)
            {
                log(methodName + " reflection EX: " + ex.Message);
            }

            try
            {
                return Convert.ToInt32(f.GetType().InvokeMember(methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, f, Array.Empty<object>()) ?? 0);
            }
            catch (MissingMethodException)
            {
                // Both a missing method and any other late-binding exception return null. Callers
                // show that as "update the driver".
                log(methodName + ": метода нет в COM-объекте драйвера.");
                return null;
            }
            catch (Exception ex)
            {
                log(methodName + " late-binding EX: " + ex.Message);
                return null;
            }
        }

        // ============================================================
        // ЧТЕНИЕ ЛИЦЕНЗИЙ
        // ============================================================

        private static List<LicenseRow> ReadLicensesByRecordsCore(AtolFptr10Service svc, Action<string> log)
        {
            // Reads the RT_LICENSES table as a cursor: setParam for the type, then
            // beginReadRecords, readNextRecord until it returns non-zero, and finally
            // endReadRecords. The result holds only numbers and names.
            List<LicenseRow> result = new List<LicenseRow>();

            int? recordsType = svc.TryGetConstInt("LIBFPTR_PARAM_RECORDS_TYPE");
            int? rtLicenses = svc.TryGetConstInt("LIBFPTR_RT_LICENSES");
            int? pNumber = svc.TryGetConstInt("LIBFPTR_PARAM_LICENSE_NUMBER");
            int? pName = svc.TryGetConstInt("LIBFPTR_PARAM_LICENSE_NAME");
            int? recordsId = svc.TryGetConstInt("LIBFPTR_PARAM_RECORDS_ID");

            // The record type, the table id and the number parameter are required. The name and
            // records-id parameters are optional, and without them names stay empty and no cursor
            // id is passed.
            if (recordsType == null || rtLicenses == null || pNumber == null)
            {
                log("RT_LICENSES не поддерживается этой сборкой драйвера.");
                return result;
            }

            dynamic f = svc.Fptr;
            string cursorId = "";
            try
            {
                f.setParam(recordsType.Value, rtLicenses.Value);
                // On failure this returns an empty list, but the finally block below still calls
                // endReadRecords.
                if (f.beginReadRecords() != 0)
                {
                    log("RT_LICENSES beginReadRecords: " + f.errorCode() + " " + f.errorDescription());
                    return result;
                }

                if (recordsId != null)
                {
                    // The cursor id returned by beginReadRecords is kept and set again before each
                    // readNextRecord and before endReadRecords.
                    try { cursorId = (string)f.getParamString(recordsId.Value) ?? ""; } catch { }
                }

                while (true)
                {
                    if (recordsId != null && cursorId.Length > 0)
                    {
                        f.setParam(recordsId.Value, cursorId);
                    }
                    // Any non-zero result ends the loop, whether it is the end of the table or an
                    // error.
                    if (f.readNextRecord() != 0) break;

                    // The number is tried as a string first, then as an int. If both fail it
                    // becomes 0, and FillActivationCore later skips that row.
                    int number = ReadIntOrStringCore(f, pNumber.Value);
                    string name = "";
                    if (pName != null)
                    {
                        try { name = (string)f.getParamString(pName.Value) ?? ""; } catch { }
                    }
                    result.Add(new LicenseRow { Number = number, Name = name.Trim() });
                    // Caps the list: the check runs after each add, so the loop stops once the
                    // 129th row has been added.
                    if (result.Count > 128) break;
                }
            }
            catch (Exception ex)
            {
                log("RT_LICENSES EX: " + ex.Message);
            }
            finally
            {
                // Runs after success, after an early return or after an exception, and any error
                // from endReadRecords is ignored.
                try
                {
                    if (recordsId != null && cursorId.Length > 0)
                    {
                        f.setParam(recordsId.Value, cursorId);
                    }
                    f.endReadRecords();
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Queries each number from 1 to MaxLicenseNumber with its own DT_LICENSE_ACTIVATED
        /// request. Unlike the record path, only rows whose Entered is explicitly true are kept, so
        /// a row with an unreadable flag is dropped.
        /// </summary>
        private static List<LicenseRow> ScanLicensesCore(AtolFptr10Service svc, Action<string> log)
        {
            List<LicenseRow> result = new List<LicenseRow>();
            for (int n = 1; n <= MaxLicenseNumber; n++)
            {
                LicenseRow row = new LicenseRow { Number = n };
                if (!FillActivationCore(svc, log, row)) continue;
                if (row.Entered == true) result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Fills the given row in place and returns true once queryData succeeds, even if
        /// individual getters then fail. It returns false when a required constant is missing, when
        /// the number is not positive, or when the query fails or throws.
        /// </summary>
        private static bool FillActivationCore(AtolFptr10Service svc, Action<string> log, LicenseRow row)
        {
            int? dataType = svc.TryGetConstInt("LIBFPTR_PARAM_DATA_TYPE");
            int? dt = svc.TryGetConstInt("LIBFPTR_DT_LICENSE_ACTIVATED");
            int? pNumber = svc.TryGetConstInt("LIBFPTR_PARAM_LICENSE_NUMBER");
            int? pEntered = svc.TryGetConstInt("LIBFPTR_PARAM_LICENSE_ENTERED");
            if (dataType == null || dt == null || pNumber == null || pEntered == null) return false;

            if (row.Number <= 0) return false;

            try
            {
                dynamic f = svc.Fptr;
                f.setParam(dataType.Value, dt.Value);
                f.setParam(pNumber.Value, row.Number);

                if (f.queryData() != 0) return false;

                // If the flag cannot be read, Entered stays null, which later counts as entered.
                try { row.Entered = (bool)f.getParamBool(pEntered.Value); } catch { }

                int? pFrom = svc.TryGetConstInt("LIBFPTR_PARAM_LICENSE_VALID_FROM");
                int? pUntil = svc.TryGetConstInt("LIBFPTR_PARAM_LICENSE_VALID_UNTIL");
                if (pFrom != null) row.ValidFrom = ReadDateCore(f, pFrom.Value);
                if (pUntil != null) row.ValidUntil = ReadDateCore(f, pUntil.Value);

                // A name already taken from RT_LICENSES is kept. Only a blank name is replaced by
                // the one from this query.
                if (string.IsNullOrWhiteSpace(row.Name))
                {
                    int? pName = svc.TryGetConstInt("LIBFPTR_PARAM_LICENSE_NAME");
                    if (pName != null)
                    {
                        try { row.Name = (string)f.getParamString(pName.Value) ?? ""; row.Name = row.Name.Trim(); } catch { }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                log($"DT_LICENSE_ACTIVATED #{row.Number} EX: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Example inputs: "07" gives 7 and " 12 " gives 12. A non-numeric string falls back to
        /// getParamInt, and if that throws the result is 0.
        /// </summary>
        private static int ReadIntOrStringCore(dynamic f, int paramId)
        {
            try
            {
                string s = (string)f.getParamString(paramId);
                if (!string.IsNullOrWhiteSpace(s) && int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                {
                    return n;
                }
            }
            catch { }
            try { return (int)f.getParamInt(paramId); } catch { return 0; }
        }

        /// <summary>
        /// A year outside 2000 to 2200, such as the year-1 default, is treated as no date. A
        /// missing ValidUntil then shows as "бессрочно" and never counts as expired.
        /// </summary>
        private static DateTime? ReadDateCore(dynamic f, int paramId)
        {
            try
            {
                DateTime d = (DateTime)f.getParamDateTime(paramId);
                if (d.Year < 2000 || d.Year > 2200) return null;
                return d;
            }
            catch { return null; }
        }

        // ============================================================
        // JSON / текст
        // ============================================================

        public static string ToJson(Report r)
        {
            // A blank name and a null Entered are both written as JSON null. Dates are written as
            // year-month-day with no time part.
            List<object> licenses = new List<object>();
            foreach (LicenseRow l in r.Licenses)
            {
                licenses.Add(new Dictionary<string, object?>
                {
                    ["number"] = l.Number,
                    ["name"] = string.IsNullOrWhiteSpace(l.Name) ? null : l.Name,
                    ["entered"] = l.Entered,
                    ["validFrom"] = l.ValidFrom?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["validUntil"] = l.ValidUntil?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                });
            }

            // The key names are string literals, so renaming a property does not change the JSON.
            // The info keys are capitalized, while the license keys are lower camel case.
            Dictionary<string, object?> root = new Dictionary<string, object?>
            {
                ["info"] = new Dictionary<string, object?>
                {
                    ["Model"] = r.Versions.ModelCode,
                    ["Name"] = r.Versions.ModelName,
                    ["Serial"] = r.Versions.Serial,
                    ["Firmware"] = r.Versions.Firmware,
                    ["Configuration"] = r.Versions.Configuration,
                    ["Templates"] = r.Versions.Templates,
                    ["Boot"] = r.Versions.Boot,
                    ["ControlUnit"] = r.Versions.ControlUnit,
                    ["Driver"] = r.Versions.Driver,
                    ["ReadAt"] = r.ReadAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    ["LicensesSource"] = r.LicensesSource,
                },
                ["licenses"] = licenses,
            };

            return JsonSerializer.Serialize(root, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
        }

        /// <summary>
        /// The model code is not included. Each license becomes one line, so an unnamed row number
        /// 3 with no dates and an unread flag prints "№ 3  Лицензия № 3 — записана, срок:
        /// бессрочно".
        /// </summary>
        public static string ToText(Report r)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Лицензии и версии ККТ");
            sb.AppendLine("Считано: " + r.ReadAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture));
            sb.AppendLine();
            sb.AppendLine("Модель: " + r.Versions.ModelName);
            sb.AppendLine("Заводской номер: " + r.Versions.Serial);
            sb.AppendLine("Прошивка: " + r.Versions.Firmware);
            sb.AppendLine("Конфигурация: " + r.Versions.Configuration);
            sb.AppendLine("Шаблоны: " + r.Versions.Templates);
            sb.AppendLine("Загрузчик: " + r.Versions.Boot);
            sb.AppendLine("Блок управления: " + r.Versions.ControlUnit);
            sb.AppendLine("Драйвер ДТО10: " + r.Versions.Driver);
            sb.AppendLine();
            if (r.Licenses.Count == 0)
            {
                sb.AppendLine("Лицензии: не найдены.");
            }
            else
            {
                sb.AppendLine($"Лицензии ({r.Licenses.Count}):");
                foreach (LicenseRow l in r.Licenses)
                {
                    sb.AppendLine($"  {l.NumberText}  {l.DisplayName} — {l.StatusText}, срок: {l.PeriodText}");
                }
            }
            return sb.ToString();
        }
    }
}
