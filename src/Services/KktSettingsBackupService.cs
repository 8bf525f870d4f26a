/*
 * Backs up and restores the register's settings table as JSON. Export walks setting numbers 1 to
 * MaxSettingId, keeps each one the device answers, and serialises them together with model, serial
 * and firmware. Import parses a file, saves the current table to a timestamped backup file through
 * the same export routine, writes each setting, and commits once at the end. Both public entry
 * points take the device lock and suspend background polling around their core routine. ImportCore
 * calls ExportCore directly, inside that same lock. ParseBackupFile and ReadDeviceInfo both derive
 * PlatformMajor with PlatformOf, so a file's value can be compared with the device's value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using EvvoDex.Services.KkmApi;

namespace EvvoDex.Services;

/// <summary>
/// Таблица настроек ККТ в JSON и обратно: чтение — readDeviceSetting по номерам настроек,
/// запись — writeDeviceSetting + commitSettings (как клише и настройка 46 в KktChecks).
/// Файл: <c>{"info": {Name, Serial, Version, ReadAt}, "settings": {"номер": "значение"}}</c>.
/// </summary>
public static class KktSettingsBackupService
{
    /// <summary>Номера настроек перебираются с 1 по этот; которых у модели нет — пропускаются.</summary>
    private const int MaxSettingId = 400;

    /// <summary>
    /// Json is empty and SettingsCount zero by default. ImportCore treats a zero count as a failed
    /// read of the current table.
    /// </summary>
    public sealed class ExportResult
    {
        public string Json { get; init; } = "";
        public int SettingsCount { get; init; }
        public string ModelName { get; init; } = "-";
        public string Serial { get; init; } = "-";
    }

    public sealed class BackupFileInfo
    {
        public int PlatformMajor { get; init; }
        public string Name { get; init; } = "-";
        public string Version { get; init; } = "-";
        public string Serial { get; init; } = "-";
        public int ParamsCount { get; init; }
    }

    public sealed class DeviceInfo
    {
        public int PlatformMajor { get; init; }
        public string ModelName { get; init; } = "-";
        public string Firmware { get; init; } = "-";
        public string Serial { get; init; } = "-";
    }

    public sealed class ImportResult
    {
        /// <summary>Не null — импорт отменён целиком, в ККТ ничего не записано.</summary>
        public string? Error { get; init; }
        public int Written { get; init; }
        public int Total { get; init; }
        public int Failed { get; init; }
        public string FailedIdsText { get; init; } = "";
        public string BackupPath { get; init; } = "";
        /// <summary>
        /// False when commitSettings fails, and also when nothing was written, because commit is
        /// skipped at zero writes.
        /// </summary>
        public bool Committed { get; init; }
    }

    /// <summary>
    /// The using sits inside the lock delegate, so polling resumes before the device lock is
    /// released.
    /// </summary>
    public static ExportResult ExportSettings(AtolFptr10Service svc, Action<string> log, Action<int, int>? progress = null)
        => svc.WithDeviceLock(() =>
        {
            using (svc.SuspendPolling())
                return ExportCore(svc, log, progress);
        });

    /// <summary>Разбор файла настроек; бросает исключение, если это не файл настроек ККТ.</summary>
    public static BackupFileInfo ParseBackupFile(string json)
    {
        // Parse throws on malformed text, and ReadSettings throws when the settings table is
        // missing or empty. These throws are how a file that isn't a settings file gets rejected.
        using var doc = JsonDocument.Parse(json);
        var settings = ReadSettings(doc.RootElement);
        // When info is missing, the element stays default (Undefined), and Text returns "-" for
        // each field.
        doc.RootElement.TryGetProperty("info", out var info);
        string version = Text(info, "Version");
        return new BackupFileInfo
        {
            PlatformMajor = PlatformOf(version),
            Name = Text(info, "Name"),
            Version = version,
            Serial = Text(info, "Serial"),
            ParamsCount = settings.Count,
        };
    }

    public static DeviceInfo ReadDeviceInfo(AtolFptr10Service svc, Action<string> log)
    {
        // PlatformMajor uses the same PlatformOf rule as ParseBackupFile.
        var versions = KktLicenseInfoService.ReadVersionsQuick(svc, log);
        return new DeviceInfo
        {
            PlatformMajor = PlatformOf(versions.Firmware),
            ModelName = versions.ModelName,
            Firmware = versions.Firmware,
            Serial = versions.Serial,
        };
    }

    /// <summary>
    /// Сначала прежние настройки сохраняются в резервный файл, затем пишутся настройки из файла
    /// и фиксируются commitSettings.
    /// </summary>
    public static ImportResult ImportSettings(AtolFptr10Service svc, string json, Action<string> log, Action<int, int>? progress = null)
        => svc.WithDeviceLock(() =>
        {
            using (svc.SuspendPolling())
                return ImportCore(svc, json, log, progress);
        });

    private static ExportResult ExportCore(AtolFptr10Service svc, Action<string> log, Action<int, int>? progress)
    {
        var versions = KktLicenseInfoService.ReadVersionsQuick(svc, log);
        var settings = new SortedDictionary<int, string>();
        int? keyId = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_ID");
        int? keyVal = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_VALUE");
        // The constants are looked up by name. If either is missing, export still returns, with an
        // empty table and a log line.
        if (keyId == null || keyVal == null)
            log("Настройки ККТ: LIBFPTR_PARAM_SETTING_ID/VALUE не найдены в COM.");
        else
        {
            dynamic fptr = svc.Fptr;
            for (int id = 1; id <= MaxSettingId; id++)
            {
                // Progress is reported before each read, so the callback sees every number from 1
                // to MaxSettingId, including settings the model doesn't have.
                progress?.Invoke(id, MaxSettingId);
                try
                {
                    fptr.setParam(keyId.Value, id);
                    // Отказ — такой настройки у модели нет.
                    if ((int)fptr.readDeviceSetting() == 0)
                        settings[id] = (string)fptr.getParamString(keyVal.Value) ?? "";
                }
                catch (Exception ex)
                {
                    log($"readDeviceSetting #{id} EX: {ex.Message}");
                    // An exception stops the whole scan, unlike a non-zero return. Settings read
                    // before it are still exported.
                    break;
                }
            }
        }

        // ReadAt is formatted with the invariant culture, so the timestamp doesn't depend on the
        // PC's locale.
        var root = new Dictionary<string, object>
        {
            ["info"] = new Dictionary<string, string>
            {
                ["Name"] = versions.ModelName,
                ["Serial"] = versions.Serial,
                ["Version"] = versions.Firmware,
                ["ReadAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            },
            ["settings"] = settings.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value),
        };
        log($"Настройки ККТ прочитаны: {settings.Count} ({versions.ModelName}, S/N {versions.Serial}).");
        return new ExportResult
        {
            Json = JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }),
            SettingsCount = settings.Count,
            ModelName = versions.ModelName,
            Serial = versions.Serial,
        };
    }

    private static ImportResult ImportCore(AtolFptr10Service svc, string json, Action<string> log, Action<int, int>? progress)
    {
        Dictionary<int, string> wanted;
        try
        {
            using var doc = JsonDocument.Parse(json);
            wanted = ReadSettings(doc.RootElement);
        }
        catch (Exception ex)
        {
            // A parse failure returns Error before any device call, so nothing is read or written.
            return new ImportResult { Error = "файл настроек не читается: " + ex.Message };
        }

        int? keyId = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_ID");
        int? keyVal = svc.TryGetConstInt("LIBFPTR_PARAM_SETTING_VALUE");
        // Checked before the backup, so a driver without these constants gets neither a backup nor
        // any write.
        if (keyId == null || keyVal == null)
            return new ImportResult { Error = "драйвер ККТ не умеет писать настройки (нет LIBFPTR_PARAM_SETTING_ID/VALUE)." };

        // Резервная копия прежних настроек — до первой записи.
        var backup = ExportCore(svc, log, null);
        // Zero settings read leaves nothing to restore from, so the import stops before the first
        // write.
        if (backup.SettingsCount == 0)
            return new ImportResult { Error = "не удалось прочитать текущие настройки ККТ для резервной копии." };
        string backupPath;
        try
        {
            string dir = Path.Combine(KkmPaths.AppDataDir("EvvoDex"), "settings-backup");
            Directory.CreateDirectory(dir);
            backupPath = Path.Combine(dir, $"settings_{backup.Serial}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.json");
            // Failing to create the folder or write the file aborts with Error, so no setting is
            // written without a saved backup.
            File.WriteAllText(backupPath, backup.Json);
        }
        catch (Exception ex)
        {
            return new ImportResult { Error = "резервная копия прежних настроек не сохранена: " + ex.Message };
        }
        log($"Резервная копия настроек ККТ: {backupPath}");

        dynamic fptr = svc.Fptr;
        var failed = new List<int>();
        int written = 0, done = 0;
        // A failed setting doesn't stop the loop. A non-zero return and an exception both fall
        // through to failed.Add, while a success skips it through continue.
        foreach (var (id, value) in wanted)
        {
            // done counts every attempt, failed or not, so progress always ends at wanted.Count.
            progress?.Invoke(++done, wanted.Count);
            try
            {
                fptr.setParam(keyId.Value, id);
                fptr.setParam(keyVal.Value, value);
                if ((int)fptr.writeDeviceSetting() == 0)
                {
                    written++;
                    continue;
                }
                log($"writeDeviceSetting #{id}: {fptr.errorCode()} {fptr.errorDescription()}");
            }
            catch (Exception ex)
            {
                log($"writeDeviceSetting #{id} EX: {ex.Message}");
            }
            failed.Add(id);
        }

        bool committed = false;
        try
        {
            // commitSettings runs only when at least one write succeeded. With zero writes,
            // committed stays false and no commit error is logged. Example: 10 of 12 written and
            // commit returns 0 gives Written 10, Failed 2, Committed true.
            committed = written > 0 && (int)fptr.commitSettings() == 0;
            if (!committed && written > 0)
                log($"commitSettings: {fptr.errorCode()} {fptr.errorDescription()}");
        }
        catch (Exception ex)
        {
            log("commitSettings EX: " + ex.Message);
        }

        log($"Записано настроек: {written} из {wanted.Count}, не записано: {failed.Count}, зафиксировано: {committed}.");
        return new ImportResult
        {
            Written = written,
            Total = wanted.Count,
            Failed = failed.Count,
            FailedIdsText = string.Join(", ", failed.Select(id => "#" + id)),
            BackupPath = backupPath,
            Committed = committed,
        };
    }

    /// <summary>Настройки из файла: номер → значение. Бросает исключение, если их нет.</summary>
    private static Dictionary<int, string> ReadSettings(JsonElement root)
    {
        // The root must be an object holding a settings object. Any other shape throws;
        // ParseBackupFile passes that on to its caller, and ImportCore turns it into Error.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("settings", out var settings) || settings.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("в файле нет таблицы настроек ККТ.");
        var result = new Dictionary<int, string>();
        foreach (var p in settings.EnumerateObject())
        {
            // Keys must parse as positive integers, and one bad key rejects the whole file. Keys
            // that parse to the same number, such as "1" and "01", collapse into one entry, and
            // the later value wins.
            if (!int.TryParse(p.Name, out int id) || id <= 0)
                throw new InvalidDataException($"неверный номер настройки «{p.Name}».");
            // Non-string values keep their raw JSON text: 5 becomes "5" and true becomes "true".
            result[id] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText();
        }
        if (result.Count == 0)
            throw new InvalidDataException("в файле нет ни одной настройки ККТ.");
        return result;
    }

    /// <summary>
    /// Returns "-" when obj isn't an object, or the property is missing, isn't a string or is
    /// blank. Otherwise it returns the trimmed string.
    /// </summary>
    private static string Text(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(v.GetString())
            ? v.GetString()!.Trim()
            : "-";

    /// <summary>
    /// Старшая цифра платформы по версии прошивки: «5.17.2» → 5; прошивки платформы 2.5 («3.x» или
    /// четыре цифры) → 3; не прочитана → 0.
    /// </summary>
    private static int PlatformOf(string? firmware)
    {
        if (KktFirmwareCatalog.IsPlatform25(firmware))
            return 3;
        // Leading whitespace is allowed. A version with no dot after its first digits, such as
        // "12", gives 0.
        var m = Regex.Match(firmware ?? "", @"^\s*(\d+)\.");
        return m.Success && int.TryParse(m.Groups[1].Value, out int major) ? major : 0;
    }
}
