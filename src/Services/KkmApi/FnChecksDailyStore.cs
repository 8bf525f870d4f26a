using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace EvvoDex.Services.KkmApi;

/// <summary>
/// Архив чеков ФН по дням: %AppData%\&lt;folder&gt;\fn-checks\&lt;РНМ&gt;\yyyy-MM-dd.json.
/// Файл дня — JSON-объект: метаданные кассы, <c>partial</c> (день ещё не завершён),
/// <c>checks</c> (чеки дня) и <c>unread</c> (номера ФД, которые ФН не отдал).
/// </summary>
public sealed class FnChecksDailyStore
{
    /// <summary>Запись файлов архива и зеркала — под одним замком.</summary>
    private static readonly object Lock = new();

    public FnChecksDailyStore(string rnm, string folder)
    {
        Directory = Path.Combine(KkmPaths.AppDataDir(folder), "fn-checks", rnm);
    }

    /// <summary>Папка архива одной ККТ.</summary>
    public string Directory { get; }

    /// <summary>Путь файла дня.</summary>
    public string DayPath(DateTime day) =>
        Path.Combine(Directory, day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".json");

    /// <summary>Файл дня как JSON-объект; null — файла нет или он не разбирается.</summary>
    public JsonObject? ReadDay(DateTime day)
    {
        try
        {
            var p = DayPath(day);
            return File.Exists(p) ? JsonNode.Parse(ReadAllTextShared(p)) as JsonObject : null;
        }
        catch { return null; }
    }

    /// <summary>Записать файл дня атомарно.</summary>
    public void WriteDay(DateTime day, string json)
    {
        System.IO.Directory.CreateDirectory(Directory);
        WriteAllTextAtomic(DayPath(day), json);
    }

    /// <summary>Дни, файлы которых лежат в архиве (по имени yyyy-MM-dd.json).</summary>
    public DateTime[] Days()
    {
        if (!System.IO.Directory.Exists(Directory)) return [];
        return System.IO.Directory.EnumerateFiles(Directory, "????-??-??.json")
            .Select(p => DateTime.TryParseExact(Path.GetFileNameWithoutExtension(p), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null)
            .Where(d => d != null).Select(d => d!.Value).OrderBy(d => d).ToArray();
    }

    /// <summary>Последний полный (не partial) день архива; null — таких нет.</summary>
    public DateTime? LatestDay()
    {
        foreach (var d in Days().Reverse())
            if (IsFileComplete(DayPath(d))) return d;
        return null;
    }

    /// <summary>Прочитать файл, не мешая одновременной записи другим процессом.</summary>
    public static string ReadAllTextShared(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var sr = new StreamReader(fs, Encoding.UTF8);
        return sr.ReadToEnd();
    }

    /// <summary>Записать файл через path.tmp и замену: читатель не увидит полузаписанный файл.</summary>
    public static void WriteAllTextAtomic(string path, string text)
    {
        lock (Lock)
        {
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            File.Move(tmp, path, overwrite: true);
        }
    }

    /// <summary>
    /// Файл дня полный: разбирается как JSON-объект с массивом <c>checks</c> и не помечен
    /// <c>partial</c>. Несуществующий, обрезанный или неполный день — false.
    /// </summary>
    public static bool IsFileComplete(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            if (JsonNode.Parse(ReadAllTextShared(path)) is not JsonObject o) return false;
            if (o["checks"] is not JsonArray) return false;
            return !IsPartial(o);
        }
        catch { return false; }
    }

    /// <summary>День помечен <c>partial</c>: ещё не завершён.</summary>
    public static bool IsPartial(JsonObject o) =>
        o["partial"] is JsonValue pv && pv.TryGetValue<bool>(out var p) && p;

    /// <summary>Удалить сиротские *.tmp прерванной записи (старше минуты — идущую запись не трогаем).</summary>
    public static void CleanupStaleTmp(string dir)
    {
        try
        {
            if (!System.IO.Directory.Exists(dir)) return;
            foreach (var tmp in System.IO.Directory.EnumerateFiles(dir, "*.tmp"))
                try
                {
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(tmp) > TimeSpan.FromMinutes(1))
                        File.Delete(tmp);
                }
                catch { }
        }
        catch { }
    }
}
