using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace EvvoDex.Services.KkmApi;

/// <summary>
/// Выгрузка архива чеков в папку «Документы»: всегда доступна под рукой, что отдать в роспись.
/// Источник правды — дневные файлы в AppData
/// (<see cref="FnChecksDailyStore"/>); здесь они ЗЕРКАЛЯТСЯ как есть: те же JSON-документы со
/// знаменем, метаданными, датой обновления, признаком неполноты и списком неполученных номеров —
/// дневное зеркало ФН без выдумывания. Одно место конвенции для трёх выгрузок — архив, «сегодня»,
/// всплывашка.
/// </summary>
public static class DocumentsChecksExport
{
    /// <summary>Имя папки внутри «Документы»: понятно любому бухгалтеру без пояснений.</summary>
    public const string FolderName = "Выгрузка";

    /// <summary>Корень выгрузки архива ККТ. Фоллбэк — профиль, если «Документы» недоступны
    /// (необычные политики/перенаправление папок): это не должно ронять выгрузку.</summary>
    public static string BaseDir
    {
        get
        {
            string docs;
            try { docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
            catch { docs = ""; }
            // GetFolderPath can return an empty string rather than throw, so both a failure and an
            // empty result fall back to the profile's Documents folder.
            if (string.IsNullOrWhiteSpace(docs))
                docs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
            return Path.Combine(docs, FolderName);
        }
    }

    /// <summary>Папка одной ККТ: каждый ККМ — своя папка по РНМ.</summary>
    public static string DirFor(string rnm) => Path.Combine(BaseDir, SafeName(rnm));

    /// <summary>Путь дневного файла в зеркале (имя — как в AppData: yyyy-MM-dd.json).</summary>
    public static string DayPath(string rnm, DateTime day) =>
        Path.Combine(DirFor(rnm), day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".json");

    /// <summary>
    /// Записать дневной JSON в зеркало атомарно (tmp → замена) — читатель Документов никогда не
    /// увидит полузаписанный файл. Если содержимое совпадает с уже записанным — файл
    /// не переписываем (mtime остаётся точной датой выгрузки). Ошибки — в журнал, не наружу:
    /// зеркало идёт отдельной попыткой и не должно ронять синхронизацию архива.
    /// </summary>
    public static bool WriteDay(string rnm, DateTime day, string json, Action<string>? log = null)
    {
        var dir = DirFor(rnm);
        var path = Path.Combine(dir, day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".json");
        try
        {
            Directory.CreateDirectory(dir);
            // An identical file is left untouched so its modification time still marks the last
            // real export.
            if (File.Exists(path)
                && FnChecksDailyStore.ReadAllTextShared(path) == json)
                return true;   // день уже в зеркале ровно в этом виде — переписывать нечего
            FnChecksDailyStore.WriteAllTextAtomic(path, json);
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke("Выгрузка в Документы: не удалось записать " + Path.GetFileName(path) + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Удалить неполную копию дня из зеркала (вызывается, когда чеков за день нет).
    /// </summary>
    public static void DeleteStalePartial(string rnm, DateTime day, Action<string>? log = null)
    {
        var path = DayPath(rnm, day);
        try
        {
            if (File.Exists(path) && !FnChecksDailyStore.IsFileComplete(path))
            {
                File.Delete(path);
                log?.Invoke("Выгрузка в Документы: удалена устаревшая неполная копия "
                    + Path.GetFileName(path) + " (чеков за день нет).");
            }
        }
        catch (Exception ex)
        {
            log?.Invoke("Выгрузка в Документы: не удалось удалить " + Path.GetFileName(path) + ": " + ex.Message);
        }
    }

    /// <summary>Сводка зеркалирования: дней с чеками, новых/обновлённых файлов, чеков всего.</summary>
    public sealed record Summary(int DaysWithChecks, int FilesWritten, int ChecksCount, string Folder);

    /// <summary>
    /// Зеркалировать весь архив ККТ в Документы: каждый дневной файл фискального накопителя —
    /// как есть. Пропускаем неполные и «пустые по ФН», перезаписываем только изменившиеся.
    /// </summary>
    public static Summary MirrorArchive(string rnm, Action<string>? log = null)
    {
        var store = new FnChecksDailyStore(rnm, "EvvoDex");
        var dir = DirFor(rnm);
        // Orphaned .tmp files from an interrupted atomic write are removed before any new writes
        // into this folder.
        FnChecksDailyStore.CleanupStaleTmp(dir);   // сиротские .tmp от прерванной записи удалим сразу
        int days = 0, written = 0, checks = 0;
        if (Directory.Exists(store.Directory))
            foreach (var src in Directory.EnumerateFiles(store.Directory, "????-??-??.json").OrderBy(p => p))
            {
                // The wildcard also matches names like "abcd-ef-gh.json", so only names that parse
                // as real dates pass.
                if (!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(src), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)) continue;
                try
                {
                    var dst = Path.Combine(dir, Path.GetFileName(src));
                    // Быстрый путь: копия того же размера и не старше источника — читать и разбирать нечего.
                    if (File.Exists(dst))
                    {
                        // Same length and a copy no older than the source count the day without
                        // reading it, so ChecksCount leaves out such days.
                        var si = new FileInfo(src);
                        var di = new FileInfo(dst);
                        if (si.Length == di.Length && di.LastWriteTimeUtc >= si.LastWriteTimeUtc)
                        { days++; continue; }
                    }
                    // An incomplete source day is neither mirrored nor counted.
                    if (!FnChecksDailyStore.IsFileComplete(src)) continue;
                    var json = FnChecksDailyStore.ReadAllTextShared(src);
                    var obj = System.Text.Json.Nodes.JsonNode.Parse(json) as System.Text.Json.Nodes.JsonObject;
                    // A root that is not a JSON object cannot hold the day's fields and is
                    // skipped.
                    if (obj == null) continue;
                    // Незавершённый (partial) день в выгрузку не тащим.
                    if (obj["partial"] is System.Text.Json.Nodes.JsonValue pv
                        && pv.TryGetValue<bool>(out var p) && p) continue;
                    var arr = obj["checks"] as System.Text.Json.Nodes.JsonArray;
                    // A missing "checks" array counts as zero checks.
                    var dayChecks = arr?.Count ?? 0;
                    var unread = obj["unread"] as System.Text.Json.Nodes.JsonArray;
                    var hasUnread = unread != null && unread.Count > 0;
                    // A day with no checks and no unread numbers only removes an incomplete copy
                    // from the mirror. A day with unread numbers but no checks is still mirrored.
                    if (dayChecks == 0 && !hasUnread)
                    { DeleteStalePartial(rnm, day, log); continue; }
                    days++;
                    checks += dayChecks;
                    // Полная сверка содержимого: совпадает — переписывать нечего.
                    if (File.Exists(dst) && FnChecksDailyStore.ReadAllTextShared(dst) == json) continue;
                    if (WriteDay(rnm, day, json, log)) written++;
                }
                catch (Exception ex)
                {
                    // One unreadable or broken day is logged and skipped without stopping the rest
                    // of the archive.
                    log?.Invoke("Выгрузка в Документы: " + Path.GetFileName(src) + " пропущен: " + ex.Message);
                }
            }
        log?.Invoke($"Выгрузка в Документы: дней с чеками {days}, новых/обновлённых файлов {written} → {dir}");
        return new Summary(days, written, checks, dir);
    }

    /// <summary>Имя папки устройства = РНМ: одно правило любой выгрузки.</summary>
    private static string SafeName(string s)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // A null RNM becomes empty and invalid file-name characters become '_'. For example,
        // "12/34" maps to "12_34", and an empty or all-blank value maps to "unknown".
        var t = new string((s ?? "").Trim().Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        return t.Length == 0 ? "unknown" : t;
    }
}
