/*
 * Sends cash-register status to cloud tables over an HTTP rows API, using a token and table ids
 * from an embedded JSON config that a file next to the assembly may override field by field. Each
 * registration number gets one device row, which is found or created and then patched only when
 * snapshot fields, the rudeskId or the filtered extra fields differ from what was last written;
 * license flags come from a separate table. Monthly counters and unread-receipt days are matched
 * against the rows already stored for that number, while error reports go to a local JSONL queue
 * file first and are then flushed to the cloud in order. One instance semaphore serialises the
 * table calls and a static one serialises queue work, and a config failure is stored so the public
 * instance methods that reach the cloud return early instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using EvvoDex.Models;
using EvvoDex.Utils;

namespace EvvoDex.Services;

/// <summary>
/// Отчётность станции ККТ в облако Baserow (API по ключу).
/// Ключ и номера таблиц — во встроенном kkt-baserow.json, файл kkt-baserow.json рядом с программой их переопределяет.
/// Таблицы на сервере: KKT_Info — одна строка на кассу; KKT_License — заполняет администратор в Sun
/// (Активация/Подписка/Срок подписки до);
/// KKT_Log — месяц на кассу: закрытия смены и копии последнего чека;
/// KKT_Unread — день за днём, пока не дочитаны чеки; KKT_Errors — журнал ошибок обмена с ККТ.
/// </summary>
public sealed class KktCloudStore
{
    /// <summary>
    /// Lazy shared instance, built on first access; the constructor is still public, so other
    /// instances can exist beside it.
    /// </summary>
    private static readonly Lazy<KktCloudStore> _shared = new(() => new KktCloudStore());
    public static KktCloudStore Shared => _shared.Value;

    /// <summary>
    /// Replaced in the constructor by the configured url with trailing slashes trimmed, and left at
    /// this default if config loading throws first.
    /// </summary>
    public string Url { get; } = "https://kkt-cloud.example";
    /// <summary>
    /// Static and reassigned by every constructor that gets past config loading, so with several
    /// instances it holds the host of the last one built.
    /// </summary>
    public static string Host { get; private set; } = "kkt-cloud.example";

    /// <summary>
    /// Stays null when construction failed; SendAsync then throws with the stored config error
    /// instead of sending.
    /// </summary>
    private readonly HttpClient? _http;
    /// <summary>
    /// Table ids from the config; 0 means not configured. Info and license must be positive or
    /// construction fails, while features built on the other three skip themselves when their id is
    /// 0.
    /// </summary>
    private readonly int _infoTable, _licenseTable, _logTable, _unreadTable, _errorsTable;
    /// <summary>
    /// When true, FilterKnown lets the status column through even if the last seen row did not list
    /// it.
    /// </summary>
    private readonly bool _statusField;
    /// <summary>
    /// Non-null after any construction failure, including a missing token or a missing info or
    /// license id; each public cloud method checks it first.
    /// </summary>
    private readonly string? _configError;
    /// <summary>
    /// Trimmed registration number from the last FindOrCreateByRnmAsync, preferred by
    /// RereadActivationAsync over the row's own cell.
    /// </summary>
    private string? _rnm;
    /// <summary>
    /// Last rudeskId actually written, so an unchanged id does not trigger a PATCH; it is not set
    /// when an existing row is found, so the first update that carries an id writes it.
    /// </summary>
    private string? _lastWrittenRudeskId;
    private string? _lastWrittenStatus;
    /// <summary>
    /// Column names of the last device-table row object returned by the server, used to drop extra
    /// fields the table does not have.
    /// </summary>
    private HashSet<string>? _infoFields;
    /// <summary>
    /// Extra fields from the last successful PATCH, compared by SameExtra to skip unchanged writes.
    /// </summary>
    private Dictionary<string, string>? _lastWrittenExtra;

    /// <summary>
    /// Lets only one table operation of this instance run at a time, across the license read,
    /// lookup and write of a single call.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(1, 1);

    /// <summary>
    /// Any exception here is caught and turned into _configError, so construction itself never
    /// fails and the fields keep their defaults.
    /// </summary>
    public KktCloudStore()
    {
        try
        {
            var cfg = LoadConfig();
            // Trimming and then adding exactly one slash to BaseAddress makes relative paths such
            // as "api/..." resolve under the configured root.
            Url = (cfg.url ?? Url).TrimEnd('/');
            Host = new Uri(Url).Host;
            // GetValueOrDefault yields 0 for a missing key, and ?? 0 covers a missing tables
            // object.
            _infoTable = cfg.tables?.GetValueOrDefault("KKT_Info") ?? 0;
            _licenseTable = cfg.tables?.GetValueOrDefault("KKT_License") ?? 0;
            _logTable = cfg.tables?.GetValueOrDefault("KKT_Log") ?? 0;
            _unreadTable = cfg.tables?.GetValueOrDefault("KKT_Unread") ?? 0;
            _errorsTable = cfg.tables?.GetValueOrDefault("KKT_Errors") ?? 0;
            _statusField = cfg.status_field == true;
            // Only the token and the two tables needed to find or create a device row are
            // required; the other tables are optional.
            if (string.IsNullOrWhiteSpace(cfg.token) || _infoTable <= 0 || _licenseTable <= 0)
                throw new InvalidOperationException("в kkt-baserow.json нет ключа или номеров таблиц");
            // The 15-second timeout applies to each request separately, so a call retried in
            // SendAsync can take longer in total.
            _http = new HttpClient { BaseAddress = new Uri(Url + "/"), Timeout = TimeSpan.FromSeconds(15) };
            // Every request carries an Authorization header of the form "Token <key>".
            _http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Token", cfg.token);
        }
        catch (Exception ex) { _configError = "Настройки облака ККТ: " + ex.Message; }
    }
    /// <summary>
    /// The embedded resource must exist or this throws; an external file only overrides the values
    /// it actually contains.
    /// </summary>
    private static Config LoadConfig()
    {
        var asm = typeof(KktCloudStore).Assembly;
        Config cfg;
        using (var s = asm.GetManifestResourceStream("EvvoDex.kkt-baserow.json")
                       ?? throw new FileNotFoundException("нет встроенного kkt-baserow.json"))
            cfg = JsonSerializer.Deserialize<Config>(s) ?? new Config();
        // The external file is looked up beside the assembly, falling back to the app base
        // directory when the assembly location has no directory.
        var external = Path.Combine(Path.GetDirectoryName(asm.Location) ?? AppContext.BaseDirectory,
                                    "kkt-baserow.json");
        if (File.Exists(external))
        {
            // Malformed JSON in the external file throws here, and the constructor turns that into
            // the config error.
            var o = JsonSerializer.Deserialize<Config>(File.ReadAllText(external));
            // подмена хоста берётся только с https — внешний файл не уводит токен на чужой сервер
            if (!string.IsNullOrWhiteSpace(o?.url) && IsSafeUrl(o.url)) cfg.url = o.url;
            if (!string.IsNullOrWhiteSpace(o?.token)) cfg.token = o.token;
            // A null status_field in the file keeps the embedded value, so leaving the key out
            // does not reset it.
            if (o is not null) cfg.status_field = o.status_field ?? cfg.status_field;
            // Tables are merged key by key, so the file can change one table id and keep the rest
            // from the embedded config.
            if (o?.tables is { Count: > 0 } tables)
            {
                cfg.tables ??= new Dictionary<string, int>();
                foreach (var (k, v) in tables) cfg.tables[k] = v;
            }
        }
        return cfg;
    }

    /// <summary>Только https, либо http только на loopback.</summary>
    private static bool IsSafeUrl(string? url)
    {
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var u)) return false;
        if (u.Scheme == Uri.UriSchemeHttps) return true;
        return u.Scheme == Uri.UriSchemeHttp && u.IsLoopback;
    }

    /// <summary>
    /// Makes up to three attempts. A 429 is retried for any method, and a 5xx only for GET and
    /// PATCH, because repeating a POST could create a duplicate row. Exceptions from the transport
    /// itself, such as a timeout, are not retried and go straight to the caller.
    /// </summary>
    private async Task<JsonNode?> SendAsync(HttpMethod method, string path, object? body = null)
    {
        if (_http is null) throw new InvalidOperationException(_configError);
        for (int attempt = 0; ; attempt++)
        {
            using var req = new HttpRequestMessage(method, path);
            if (body is not null)
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
            string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            int code = (int)resp.StatusCode;
            // Retrying PATCH is allowed because it sends the same field values again.
            bool idempotent = method == HttpMethod.Get || method == HttpMethod.Patch;
            if ((code == 429 || (code >= 500 && idempotent)) && attempt < 2)
            {
                // Waits 1 s after the first attempt and 2 s after the second. Example: a GET that
                // gets 503 three times waits 1 s and then 2 s, and on attempt 2 the condition
                // attempt < 2 fails, so it throws.
                await Task.Delay(TimeSpan.FromSeconds(1 << attempt)).ConfigureAwait(false);
                continue;
            }
            // Other methods match on this message text: " 404" in GetRowAsync, and "ответило 4"
            // without " 429" in the queue flush. The 401 wording contains neither.
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException(
                    code == 401 ? "облако не приняло ключ модуля (401)"
                    : $"облако ответило {code}: {text[..Math.Min(200, text.Length)]}");
            // An empty body gives null, which callers treat as a missing node.
            return text.Length == 0 ? null : JsonNode.Parse(text);
        }
    }

    /// <summary>
    /// Returns the trimmed text of a scalar cell; a missing field, or one whose value is an array
    /// or object, gives "".
    /// </summary>
    private static string Cell(JsonNode? row, string field) =>
        row?[field] is JsonValue v ? v.ToString().Trim() : "";

    /// <summary>Строка с указанным РНМ — одним запросом по фильтру; из нескольких берётся самая новая (наибольший id).</summary>
    private async Task<JsonNode?> FindByRnmAsync(int table, string rnm)
    {
        // A blank number returns null without a request, which the callers treat as no row.
        if (string.IsNullOrWhiteSpace(rnm)) return null;
        // The filter field name and the value are both URL-escaped. Only the first 20 matches are
        // fetched, so the newest row is chosen among those 20.
        var r = await SendAsync(HttpMethod.Get,
            $"api/database/rows/table/{table}/?user_field_names=true&size=20" +
            $"&filter__{Uri.EscapeDataString("РНМ")}__equal={Uri.EscapeDataString(rnm.Trim())}").ConfigureAwait(false);
        var rows = r?["results"]?.AsArray();
        // Rows without an id count as 0 and sort last.
        return rows?.OrderByDescending(row => row?["id"]?.GetValue<long>() ?? 0).FirstOrDefault();
    }

    /// <summary>Строка Baserow по id; null — строки нет (удалена кем-то).</summary>
    private async Task<JsonNode?> GetRowAsync(int table, int id)
    {
        // Only a 404 becomes null; other HTTP errors propagate to the caller's catch.
        try
        {
            return await SendAsync(HttpMethod.Get, $"api/database/rows/table/{table}/{id}/?user_field_names=true").ConfigureAwait(false);
        }
        catch (HttpRequestException e) when (e.Message.Contains(" 404")) { return null; }
    }

    /// <summary>Активация/Подписка/срок из KKT_License — их пишет только администратор в Sun.
    /// Лицензии нет — Активация=Да, Подписки нет.</summary>
    private async Task<(string Activation, string Subscription, string Until)> ReadLicenseAsync(string rnm, Action<string> log)
    {
        // Each call makes a fresh request and nothing is cached, so changes made in the license
        // table show up on the next read.
        var lic = await FindByRnmAsync(_licenseTable, rnm).ConfigureAwait(false);
        if (lic == null)
        {
            log($"Лицензии для РНМ '{rnm}' нет — Активация=Да, подписки нет (заполнит администратор в Sun).");
            return ("Да", "Нет", "");
        }
        string val1 = Cell(lic, "Активация");
        string val2 = Cell(lic, "Подписка");
        // Blank cells get defaults: an empty activation reads as "Да" and an empty subscription as
        // "Нет". The expiry date may come back as "".
        return (val1.Length == 0 ? "Да" : val1,
                val2.Length > 0 ? val2 : "Нет",
                Cell(lic, "Срок подписки до"));
    }

    /// <summary>Часы ПК переведены назад — записанное время ПК позже текущего больше чем на 5 минут.</summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Example: saved 12:10 and now 12:00 gives -10 minutes, which is below -5, so it is tampered;
    /// saved 12:03 gives -3 minutes and passes. A value that is blank or cannot be parsed is never
    /// treated as tampering.
    /// </summary>
    private static bool IsClockTampered(string savedPcTime, Action<string>? log)
    {
        if (string.IsNullOrWhiteSpace(savedPcTime)) return false;
        var saved = TryParseDate(savedPcTime);
        if (saved is null) return false;
        if ((DateTime.Now - saved.Value).TotalMinutes >= -ClockTolerance.TotalMinutes) return false;
        log?.Invoke($"ВНИМАНИЕ: Часы ПК переведены назад! Записано={savedPcTime}, Текущее={DateTime.Now:dd.MM.yyyy HH:mm:ss}");
        return true;
    }
    /// <summary>Основные колонки данных кассы в KKT_Info.</summary>
    private static Dictionary<string, string> DeviceFields(KktSnapshot snap)
    {
        // смена открыта дольше 24 часов
        bool shiftExceeded = !string.IsNullOrWhiteSpace(snap.Shift24hText) && snap.Shift24hText.Contains("Превышено");
        // "Обновлено" is written in UTC, while "Время ПК" elsewhere uses local time. The "-"
        // placeholders here are the same ones the other sync methods check for.
        return new Dictionary<string, string>
        {
            ["Юр лицо"] = OrgNameFormatter.Shorten(snap.OrgName),
            ["ИНН"] = snap.Inn ?? "-",
            ["РНМ"] = snap.KktRegNumber ?? "-",
            ["Остаток ФН"] = snap.FnDaysLeft?.ToString(CultureInfo.InvariantCulture) ?? "-",
            ["Смена истекла"] = shiftExceeded ? "Да" : "Нет",
            ["Порт"] = snap.ComPort ?? "-",
            ["Обновлено"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC"
        };
    }

    /// <summary>Находит строку в KKT_Info с указанным РНМ или создаёт новую.</summary>
    public async Task<SheetRowData?> FindOrCreateByRnmAsync(string rnm, KktSnapshot snap, Action<string> log, string? rudeskId = null)
    {
        // A config failure is only logged, and null is returned before the lock is taken.
        if (_configError is not null) { log(_configError); return null; }
        await _sync.WaitAsync().ConfigureAwait(false);
        try
        {
            var (act, sub, until) = await ReadLicenseAsync(rnm, log).ConfigureAwait(false);
            var info = await FindByRnmAsync(_infoTable, rnm).ConfigureAwait(false);
            string? rudeskClean = string.IsNullOrWhiteSpace(rudeskId) ? null : rudeskId.Replace(" ", "").Trim();
            // A null result leaves the previously remembered column set unchanged.
            RememberFields(info);
            // A new row stores the trimmed argument as its number rather than the snapshot's, plus
            // the current PC time that later clock checks compare against.
            if (info == null)
            {
                // строка создаётся ОДИН РАЗ, время ПК входит в данные новой станции
                string pcTimeNow = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                var data = DeviceFields(snap);
                data["РНМ"] = rnm.Trim();
                data["Время ПК"] = pcTimeNow;
                if (rudeskClean != null) data["RustDesk ID"] = rudeskClean;
                var created = await SendAsync(HttpMethod.Post, $"api/database/rows/table/{_infoTable}/?user_field_names=true", data).ConfigureAwait(false);
                // If the response has no id, SheetRow is 0, and the update and reread methods then
                // return at once because they require rowId > 0.
                int sheetRow = created?["id"]?.GetValue<int>() ?? 0;
                RememberFields(created);
                _rnm = rnm.Trim();
                if (rudeskClean != null) _lastWrittenRudeskId = rudeskClean;
                log($"РНМ '{rnm}' в облаке не было — создана строка {sheetRow}. Активация={act}, подписка={sub}.");
                // A new row is never reported as tampered, because its PC time was written just
                // now.
                return new SheetRowData { SheetRow = sheetRow, IsNewRow = true, Activation = act, Subscription = sub, SubscriptionEndDate = until, PcTime = pcTimeNow, ClockTampered = false };
            }
            // An existing row keeps its stored PC time; this call does not rewrite it and only
            // compares it with the local clock.
            int row = info["id"]!.GetValue<int>();
            string pcTimeSaved = Cell(info, "Время ПК");
            bool tampered = IsClockTampered(pcTimeSaved, log);
            _rnm = rnm.Trim();
            log($"РНМ '{rnm}' найден (строка {row}). Актив={act}, Подп={sub}, Срок={until}, ЧасыОК={!tampered}");
            return new SheetRowData { SheetRow = row, IsNewRow = false, Activation = act, Subscription = sub, SubscriptionEndDate = until, PcTime = pcTimeSaved, ClockTampered = tampered };
        }
        catch (Exception ex) { log("FindOrCreateByRnmAsync EX: " + ex.Message); return null; }
        finally { _sync.Release(); }
    }

    /// <summary>Обновляет строку кассы в KKT_Info только при изменении данных — не при каждом опросе.</summary>
    public async Task<bool> UpdateDeviceDataIfChangedAsync(int rowId, KktSnapshot snap, KktSnapshot? previousSnap, bool clockTampered, Action<string> log, bool? tag2108Enabled = null, string? rudeskId = null, string? blockStatus = null)
    {
        // The change checks below run before the lock is taken, so an unchanged call costs no
        // request and never waits.
        if (_configError is not null || rowId <= 0) return false;
        string? rudeskClean = string.IsNullOrWhiteSpace(rudeskId) ? null : rudeskId.Replace(" ", "").Trim();
        bool rudeskChanged = rudeskClean != null &&
                             !string.Equals(rudeskClean, _lastWrittenRudeskId, StringComparison.Ordinal);
        // With no previous snapshot the device fields always count as changed.
        bool deviceChanged = previousSnap == null || HasDeviceDataChanged(snap, previousSnap);
        // Until some device row has been seen, FilterKnown returns nothing, so extraChanged stays
        // false and no extra fields are sent.
        var extra = FilterKnown(ExtraFields(snap, blockStatus));
        bool extraChanged = extra.Count > 0 && !SameExtra(_lastWrittenExtra, extra);
        if (!deviceChanged && !rudeskChanged && !extraChanged) return false;
        await _sync.WaitAsync().ConfigureAwait(false);
        try
        {
            var data = DeviceFields(snap);
            // When the clock was moved back the PC time is left out, so the later time already
            // stored stays and tampering keeps being detected.
            if (!clockTampered)
                data["Время ПК"] = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            if (tag2108Enabled != null)
                data["Тег 2108"] = tag2108Enabled.Value ? "Да" : "Нет";
            if (rudeskClean != null)
                data["RustDesk ID"] = rudeskClean;
            foreach (var (k, v) in extra) data[k] = v;
            // The full set of device fields is sent on every write, even when only the rudeskId or
            // one extra field changed.
            var updated = await SendAsync(HttpMethod.Patch, $"api/database/rows/table/{_infoTable}/{rowId}/?user_field_names=true", data).ConfigureAwait(false);
            RememberFields(updated);
            if (rudeskClean != null) _lastWrittenRudeskId = rudeskClean;
            // These caches update only after a successful PATCH, so a failed write is tried again
            // on the next call.
            _lastWrittenExtra = extra;
            if (blockStatus != null) _lastWrittenStatus = blockStatus;
            log("Облако ККТ: данные обновлены" + (clockTampered ? " (время ПК НЕ записано — часы переведены)" : "") + (rudeskChanged ? " RustDesk ID=" + rudeskClean : "") + ".");
            return true;
        }
        catch (Exception ex) { log("UpdateDeviceDataIfChangedAsync EX: " + ex.Message); return false; }
        finally { _sync.Release(); }
    }

    /// <summary>Перечитывает Активация/Подписка по строке станции; строки нет — null.</summary>
    public async Task<SheetRowData?> RereadActivationAsync(int rowId, Action<string> log)
    {
        // Takes the lock and reads the row before the license, so a deleted row gives null and
        // skips the license request.
        if (_configError is not null || rowId <= 0) return null;
        await _sync.WaitAsync().ConfigureAwait(false);
        try
        {
            var row = await GetRowAsync(_infoTable, rowId).ConfigureAwait(false);
            if (row == null)
                return null;
            string rnm = _rnm ?? Cell(row, "РНМ");
            // The license lookup's log output is discarded here; only exceptions reach the
            // caller's log.
            var (act, sub, until) = await ReadLicenseAsync(rnm, _ => { }).ConfigureAwait(false);
            string pc = Cell(row, "Время ПК");
            return new SheetRowData { SheetRow = rowId, Activation = act, Subscription = sub, SubscriptionEndDate = until, PcTime = pc, ClockTampered = IsClockTampered(pc, null) };
        }
        catch (Exception ex) { log("RereadActivationAsync EX: " + ex.Message); return null; }
        finally { _sync.Release(); }
    }
    // --- Локальная очередь исходящих записей -------------------------------------------------

    // Журнальные таблицы идут через очередь: запись сначала уходит в файл, потом из очереди в облако.
    // Сеть легла — записи не теряются.
    private static readonly string QueueDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvvoDex", "cloud-queue");
    /// <summary>
    /// One JSON-lines file per table name, kept under the per-user application data folder.
    /// </summary>
    private static string QueuePath(string table) =>
        Path.Combine(QueueDir, table + ".jsonl");
    /// <summary>
    /// Static because every instance shares the same queue files; it guards both appending and
    /// flushing.
    /// </summary>
    private static readonly SemaphoreSlim _queueSync = new(1, 1);

    /// <summary>
    /// Appends one JSON object per line, creating the folder on first use.
    /// </summary>
    private void Enqueue(string table, Dictionary<string, string> fields)
    {
        Directory.CreateDirectory(QueueDir);
        File.AppendAllText(QueuePath(table), JsonSerializer.Serialize(fields) + "\n", Encoding.UTF8);
    }

    /// <summary>Дописать строку в журнальную таблицу — через очередь: сначала в файл, потом в облако.</summary>
    public async Task AppendJournalAsync(string table, Dictionary<string, string> fields, Action<string> log)
    {
        // Only "KKT_Errors" maps to a table id; any other name returns without queueing anything.
        int tableId = table == "KKT_Errors" ? _errorsTable : 0;
        if (tableId <= 0 || _configError is not null) return;
        await _queueSync.WaitAsync().ConfigureAwait(false);
        try
        {
            // The record is written to the file before sending, so if the send fails it stays
            // queued for the next flush.
            Enqueue(table, fields);
            await FlushQueueCoreAsync(table, tableId, log).ConfigureAwait(false);
        }
        catch (Exception ex) { log(table + ": запись в очередь EX: " + ex.Message); }
        finally { _queueSync.Release(); }
    }

    /// <summary>Досылает очереди журнальных таблиц.</summary>
    public async Task FlushQueuesAsync(Action<string> log)
    {
        if (_configError is not null) return;
        await _queueSync.WaitAsync().ConfigureAwait(false);
        try
        {
            // Only the errors queue is flushed, and only when its table id is configured.
            if (_errorsTable > 0) await FlushQueueCoreAsync("KKT_Errors", _errorsTable, log).ConfigureAwait(false);
        }
        finally { _queueSync.Release(); }
    }

    /// <summary>Отправляет очередь таблицы по порядку. Строки, которые облако отклонило (4xx, кроме 429),
    /// и нечитаемые откладываются в .bad.jsonl; при обрыве связи неотправленное остаётся в очереди
    /// (не больше 2000 последних строк).</summary>
    private async Task FlushQueueCoreAsync(string table, int tableId, Action<string> log)
    {
        // Sends the lines in file order and stops at the first failure that is not a rejection.
        // Every line consumed, whether sent, unreadable or rejected, moves the cut point forward.
        string path = QueuePath(table);
        if (!File.Exists(path)) return;
        // Blank lines are dropped before the consumed lines are counted, so the cut point indexes
        // only non-empty lines.
        var lines = File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Trim().Length > 0).ToList();
        int sent = 0;
        var bad = new List<string>();
        try
        {
            foreach (var line in lines)
            {
                Dictionary<string, string>? fields;
                try { fields = JsonSerializer.Deserialize<Dictionary<string, string>>(line); }
                catch { fields = null; }
                if (fields == null)
                {
                    bad.Add(line);
                    // An unreadable line counts as consumed: it moves to the .bad file and is not
                    // retried.
                    sent++;
                    continue;
                }
                try
                {
                    await SendAsync(HttpMethod.Post, $"api/database/rows/table/{tableId}/?user_field_names=true", fields).ConfigureAwait(false);
                }
                catch (HttpRequestException e) when (e.Message.Contains("ответило 4") && !e.Message.Contains(" 429"))
                {
                    bad.Add(line);
                    log($"{table}: строка отклонена облаком — отложена в {table}.bad.jsonl: {e.Message}");
                }
                sent++;
            }
        }
        catch (Exception ex)
        {
            log($"{table}: нет связи с облаком, в очереди {lines.Count - sent} — {ex.Message}");
        }
        finally
        {
            if (bad.Count > 0)
                File.AppendAllLines(Path.Combine(QueueDir, table + ".bad.jsonl"), bad, Encoding.UTF8);
            // Only the last 2000 unsent lines are kept; with 2500 left, the oldest 500 are
            // dropped.
            var rest = lines.Skip(sent).TakeLast(2000).ToList();
            if (rest.Count == 0)
                File.Delete(path);
            else
            {
                // The remaining lines are written to a temp file and moved over the queue file,
                // replacing it in one step.
                string tmp = path + ".tmp";
                File.WriteAllLines(tmp, rest, Encoding.UTF8);
                File.Move(tmp, path, true);
            }
        }
    }

    /// <summary>Общие поля станции для журнальных строк.</summary>
    public static Dictionary<string, string> KktIdentity(KktSnapshot s, string? rudeskId) => new()
    {
        ["Время"] = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"),
        ["РНМ"] = s.KktRegNumber ?? "-",
        ["Заводской номер"] = s.SerialNumber ?? "-",
        ["ИНН"] = s.Inn ?? "-",
        ["Юр лицо"] = OrgNameFormatter.Shorten(s.OrgName),
        ["RustDesk ID"] = string.IsNullOrWhiteSpace(rudeskId) ? "-" : rudeskId.Replace(" ", ""),
        ["Компьютер"] = Environment.MachineName,
        ["Версия EvvoDex"] = AppVersion.Current
    };
    /// <summary>
    /// Static time of the last report for each error key; entries are overwritten and never
    /// removed.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, DateTime> _errorSentAt = new(StringComparer.Ordinal);

    /// <summary>Ошибка обмена с ККТ в KKT_Errors — одна и та же не чаще раза в 10 минут
    /// по ключу РНМ+операция+код+текст.</summary>
    public Task ReportErrorAsync(KktSnapshot s, string? rudeskId, string operation, int code, string text,
        string action, string source, Action<string> log)
    {
        // Returns a completed task without queueing when the errors table is not configured or
        // config failed.
        if (_errorsTable <= 0 || _configError is not null) return Task.CompletedTask;
        // The raw number goes into the key, so a null number becomes an empty segment.
        string dedupKey = $"{s.KktRegNumber}|{operation}|{code}|{text}";
        lock (_errorSentAt)
        {
            // Example: the same error at 12:00 and again at 12:04 is dropped the second time; at
            // 12:11 it is sent and the stamp moves to 12:11.
            if (_errorSentAt.TryGetValue(dedupKey, out var lastSent) && DateTime.Now - lastSent < TimeSpan.FromMinutes(10))
                return Task.CompletedTask;
            // The stamp is set before queueing, so a failed enqueue still suppresses repeats for
            // 10 minutes.
            _errorSentAt[dedupKey] = DateTime.Now;
        }
        var f = KktIdentity(s, rudeskId);
        f["Операция"] = operation;
        f["Код"] = code.ToString(CultureInfo.InvariantCulture);
        f["Ошибка"] = text;
        f["Что делать"] = action;
        f["Источник"] = source;
        // Dedup and queueing together mean a repeated error reaches the file at most once per
        // window.
        return AppendJournalAsync("KKT_Errors", f, log);   // очередь: облако легло — запись в файле
    }

    /// <summary>Все строки таблицы с РНМ — страницами по 200, пока сервер отдаёт «next».</summary>
    private async Task<List<JsonNode>> RowsByRnmAsync(int table, string rnm)
    {
        // Caps the read at 50 pages of 200 rows, 10000 in all; a blank number returns an empty
        // list without a request.
        var list = new List<JsonNode>();
        if (string.IsNullOrWhiteSpace(rnm)) return list;
        for (int page = 1; page <= 50; page++)
        {
            var r = await SendAsync(HttpMethod.Get,
                $"api/database/rows/table/{table}/?user_field_names=true&size=200&page={page}" +
                $"&filter__{Uri.EscapeDataString("РНМ")}__equal={Uri.EscapeDataString(rnm.Trim())}").ConfigureAwait(false);
            foreach (var row in r?["results"]?.AsArray() ?? new JsonArray())
                if (row is not null) list.Add(row);
            // Stops when "next" is missing, JSON null, or an empty string.
            if (r?["next"] is null || (r["next"] is JsonValue nx && nx.ToString().Length == 0)) break;
        }
        return list;
    }
    /// <summary>Таблица KKT_Log — месяц на кассу: закрытия смены и копии последнего чека.
    /// Строка месяца пишется, только если счётчики изменились.</summary>
    public async Task<bool> SyncButtonStatsToLogAsync(KktSnapshot snap, Dictionary<string, int>? closeShiftCounts,
        Dictionary<string, int>? printLastDocCopyCounts, Action<string> log)
    {
        if (_configError is not null) return false;
        if (_logTable <= 0)
        {
            log("KKT_Log: таблица не задана в kkt-baserow.json — пропуск.");
            return false;
        }
        string rnm = (snap.KktRegNumber ?? "").Trim();
        // "-" is the placeholder used when the number is unknown, so such snapshots are skipped
        // like an empty number.
        if (rnm.Length == 0 || rnm == "-") return false;

        // The month keys from both dictionaries are merged and sorted ordinally, so each month is
        // written once even when both sources contain it.
        var months = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var m in closeShiftCounts?.Keys ?? Enumerable.Empty<string>()) months.Add(m);
        foreach (var m in printLastDocCopyCounts?.Keys ?? Enumerable.Empty<string>()) months.Add(m);
        if (months.Count == 0) return false;

        await _sync.WaitAsync().ConfigureAwait(false);
        try
        {
            var existing = new Dictionary<string, (int Id, string Close, string Copies)>(StringComparer.Ordinal);
            // Keyed by the month cell; if several rows share a month, the last one read wins and
            // is the one patched.
            foreach (var r in await RowsByRnmAsync(_logTable, rnm).ConfigureAwait(false))
                existing[Cell(r, "Месяц")] = (r["id"]!.GetValue<int>(), Cell(r, "Закрытий смены"), Cell(r, "Копий последнего"));

            string inn = snap.Inn ?? "-";
            string org = OrgNameFormatter.Shorten(snap.OrgName);
            string now = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
            int written = 0;
            foreach (var month in months)
            {
                int closes = 0, copies = 0;
                closeShiftCounts?.TryGetValue(month, out closes);
                printLastDocCopyCounts?.TryGetValue(month, out copies);
                // A month with both counts at 0 is skipped even if a row for it exists, so that
                // row keeps its old numbers.
                if (closes == 0 && copies == 0) continue;
                string closesText = closes.ToString(CultureInfo.InvariantCulture);
                string copiesText = copies.ToString(CultureInfo.InvariantCulture);
                // без изменений не трогаем строку
                if (existing.TryGetValue(month, out var ex)
                    && ex.Close == closesText && ex.Copies == copiesText)
                    continue;
                // Every write resets the receipt totals to "0" and the sums to "0.00" and clears
                // the error details, whatever the row held before.
                var f = new Dictionary<string, string>
                {
                    ["Месяц"] = month, ["ИНН"] = inn, ["РНМ"] = rnm, ["Юр лицо"] = org,
                    ["Всего чеков"] = "0", ["Успешных"] = "0", ["С ошибкой"] = "0",
                    ["Сумма (всего)"] = "0.00", ["Сумма (успех)"] = "0.00", ["Сумма (ошибка)"] = "0.00",
                    ["Обновлено"] = now,
                    ["Закрытий смены"] = closesText, ["Копий последнего"] = copiesText, ["Детализация ошибок"] = ""
                };
                // An error partway through leaves the earlier months written and returns false
                // through the catch.
                if (existing.TryGetValue(month, out var row))
                    await SendAsync(HttpMethod.Patch, $"api/database/rows/table/{_logTable}/{row.Id}/?user_field_names=true", f).ConfigureAwait(false);
                else
                    await SendAsync(HttpMethod.Post, $"api/database/rows/table/{_logTable}/?user_field_names=true", f).ConfigureAwait(false);
                written++;
            }
            if (written > 0) log($"KKT_Log: записано месяцев {written}.");
            // Returns true even when every month was unchanged and nothing was written.
            return true;
        }
        catch (Exception ex) { log("SyncButtonStatsToLogAsync EX: " + ex.Message); return false; }
        finally { _sync.Release(); }
    }    /// <summary>Таблица KKT_Unread — день, пока не дочитаны чеки; исчезнувший день закрывается сам.</summary>
    /// <summary>
    /// Every day in the list is sent on each call, with no unchanged check. Stored days missing
    /// from the list are then patched to zero.
    /// </summary>
    public async Task<bool> SyncUnreadDaysAsync(KktSnapshot snap, IReadOnlyList<UnreadDayRow> days, Action<string> log)
    {
        if (_configError is not null || _unreadTable <= 0) return false;
        string rnm = (snap.KktRegNumber ?? "").Trim();
        if (rnm.Length == 0) return false;
        await _sync.WaitAsync().ConfigureAwait(false);
        try
        {
            var mine = new Dictionary<string, (int Id, string Unread)>(StringComparer.Ordinal);
            foreach (var r in await RowsByRnmAsync(_unreadTable, rnm).ConfigureAwait(false))
                mine[Cell(r, "Дата")] = (r["id"]!.GetValue<int>(), Cell(r, "Не прочитано чеков"));
            string inn = snap.Inn ?? "-";
            string org = OrgNameFormatter.Shorten(snap.OrgName);
            string now = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");

            // строка уже есть — патч, новая — пост
            async Task SendUnreadRowAsync(int id, string date,
                int unread, string checks, string docs, string problem)
            {
                var f = new Dictionary<string, string>
                {
                    ["Дата"] = date, ["ИНН"] = inn, ["РНМ"] = rnm, ["Юр лицо"] = org,
                    ["Не прочитано чеков"] = unread.ToString(CultureInfo.InvariantCulture),
                    ["Прочитано чеков"] = checks, ["Номера ФД"] = docs, ["Проблема"] = problem,
                    ["Обновлено"] = now
                };
                // An id above 0 patches the existing row; 0 means no row was found and a new one
                // is posted.
                if (id > 0)
                    await SendAsync(HttpMethod.Patch, $"api/database/rows/table/{_unreadTable}/{id}/?user_field_names=true", f).ConfigureAwait(false);
                else
                    await SendAsync(HttpMethod.Post, $"api/database/rows/table/{_unreadTable}/?user_field_names=true", f).ConfigureAwait(false);
            }

            var current = new HashSet<string>(StringComparer.Ordinal);
            foreach (var day in days)
            {
                string date = day.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                current.Add(date);
                await SendUnreadRowAsync(mine.TryGetValue(date, out var ex) ? ex.Id : 0, date, day.UnreadCount,
                    day.ChecksCount.ToString(CultureInfo.InvariantCulture), day.Documents, day.Problem).ConfigureAwait(false);
            }
            int resolved = 0;
            // Example: stored A (5 unread) and B (0 unread) with a current list of only C: C is
            // posted, A is patched to 0 with the resolution text, and B is left alone, so resolved
            // = 1.
            foreach (var ex in mine)
            {
                // Skipping rows already at "0" keeps the resolution from being rewritten on every
                // call.
                if (current.Contains(ex.Key) || ex.Value.Unread == "0") continue;
                await SendUnreadRowAsync(ex.Value.Id, ex.Key, 0, "", "", "чеки дочитаны, проблемы нет").ConfigureAwait(false);
                resolved++;
            }
            if (days.Count > 0 || resolved > 0)
                log($"KKT_Unread: дней с непрочитанными чеками {days.Count}, снято проблем {resolved}.");
            return true;
        }
        catch (Exception ex) { log("SyncUnreadDaysAsync EX: " + ex.Message); return false; }
        finally { _sync.Release(); }
    }    /// <summary>День с непрочитанными чеками: их число, прочитанные, номера ФД и описание проблемы.</summary>
    public sealed record UnreadDayRow(DateTime Date, int UnreadCount, int ChecksCount, string Documents, string Problem);

    /// <summary>
    /// Compares the fields DeviceFields writes, apart from the timestamp. The shift flag is
    /// compared as the derived bool, so a change in its text that keeps "Превышено" in or out does
    /// not count as a change.
    /// </summary>
    public static bool HasDeviceDataChanged(KktSnapshot current, KktSnapshot previous)
    {
        if (current.OrgName != previous.OrgName) return true;
        if (current.Inn != previous.Inn) return true;
        if (current.KktRegNumber != previous.KktRegNumber) return true;
        if (current.FnDaysLeft != previous.FnDaysLeft) return true;
        if (current.ComPort != previous.ComPort) return true;
        bool shiftExceeded = !string.IsNullOrWhiteSpace(current.Shift24hText) && current.Shift24hText.Contains("Превышено");
        bool shiftExceededPrev = !string.IsNullOrWhiteSpace(previous.Shift24hText) && previous.Shift24hText.Contains("Превышено");
        return shiftExceeded != shiftExceededPrev;
    }

    private static readonly string[] DateFormats =
    {
        "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy",
        "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd"
    };
    /// <summary>
    /// Tries the exact formats with the invariant culture first, then falls back to a
    /// current-culture parse. A null value would throw at Trim, but the callers pass non-blank
    /// strings.
    /// </summary>
    public static DateTime? TryParseDate(string value)
    {
        foreach (string fmt in DateFormats)
            if (DateTime.TryParseExact(value.Trim(), fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
                return dt;
        if (DateTime.TryParse(value.Trim(), out DateTime dt2)) return dt2;
        return null;
    }

    /// <summary>
    /// Lower-case property names match the JSON keys, since System.Text.Json matches names
    /// case-sensitively by default.
    /// </summary>
    private sealed class Config
    {
        public string? url { get; set; }
        public string? token { get; set; }
        public Dictionary<string, int>? tables { get; set; }
        public bool? status_field { get; set; }
    }

    /// <summary>
    /// Дата для облака: пусто или не позже 2000 года — «-».
    /// </summary>
    internal static string FormatDate(DateTime? d, string fmt = "dd.MM.yyyy HH:mm")
        => d is { Year: > 2000 } v ? v.ToString(fmt) : "-";

    /// <summary>
    /// A null number becomes "-", the same placeholder the other fields use.
    /// </summary>
    internal static string FormatNumber(int? v) => v?.ToString() ?? "-";

    /// <summary>Расширенные поля облака: модель, ФН, ОФД, адрес и место расчётов, СНО, маркировка, смена.
    /// Пустое значение — «-».</summary>
    public static Dictionary<string, string> ExtraFields(KktSnapshot s, string? blockStatus)
    {
        // Example: OFD name "X" with INN "123" gives "X (ИНН 123)"; an INN that is blank or "-"
        // leaves just the name.
        var f = new Dictionary<string, string>
        {
            ["Модель"] = s.ModelName ?? "-",
            ["Заводской номер"] = s.SerialNumber ?? "-",
            ["Номер ФН"] = s.FnNumber ?? "-",
            ["ФН до"] = FormatDate(s.FnValidTo, "dd.MM.yyyy"),
            ["ФФД"] = s.FfdNumber ?? "-",
            ["ОФД"] = (s.OfdName ?? "-") + (string.IsNullOrWhiteSpace(s.OfdInn) || s.OfdInn == "-" ? "" : " (ИНН " + s.OfdInn + ")"),
            ["Не отправлено в ОФД"] = FormatNumber(s.OfdUnsentDocumentsCount),
            ["Первый неотправленный"] = FormatDate(s.OfdFirstUnsentDateTime),
            ["Последняя связь с ОФД"] = FormatDate(s.OfdLastSuccessfulConnection),
            ["Адрес расчётов"] = s.RetailAddress ?? "-",
            ["Место расчётов"] = s.PlaceOfSettlement ?? "-",
            ["СНО"] = s.TaxSystems ?? "-",
            ["Маркировка"] = s.MarkingEnabled ?? "-",
            ["Не отправлено в ИСМ"] = FormatNumber(s.IsmUnsentCount),
            ["Номер смены"] = FormatNumber(s.ShiftNumber),
            ["Смена открыта с"] = FormatDate(s.ShiftOpenedAt),
            ["Осталось перерегистраций"] = FormatNumber(s.FnRegistrationsRemain),
            ["Батарейка часов"] = s.RtcBatteryVoltage is double volts ? volts.ToString("0.00", CultureInfo.InvariantCulture) + " В" : "-",
            ["Версия EvvoDex"] = AppVersion.Current
        };
        // The status key appears only when a status is passed, and FilterKnown then decides
        // whether it is sent.
        if (blockStatus is not null) f["Статус ККМ"] = blockStatus;
        return f;
    }

    /// <summary>
    /// Replaces the set with the keys of the latest row object; a null or non-object response keeps
    /// the previous set.
    /// </summary>
    private void RememberFields(JsonNode? row)
    {
        // The caller passes both found and freshly created rows, so the set follows whatever the
        // server last returned.
        if (row is not JsonObject o) return;
        _infoFields = new HashSet<string>(o.Select(kv => kv.Key), StringComparer.Ordinal);
    }

    /// <summary>Только то, что реально есть в таблице облака (поля последней прочитанной строки KKT_Info):
    /// лишняя колонка отбросила бы всю строку. Пока полей нет — ничего.</summary>
    private Dictionary<string, string> FilterKnown(Dictionary<string, string> extra)
    {
        // An empty result before any row is seen keeps unknown columns from being sent before the
        // table's columns are known.
        if (_infoFields is null) return new();
        var known = new Dictionary<string, string>();
        foreach (var (k, v) in extra)
            if (_infoFields.Contains(k)) known[k] = v;
        // статус пишется, если поле включено в настройках
        if (_statusField && extra.TryGetValue("Статус ККМ", out var st))
            known["Статус ККМ"] = st;
        return known;
    }

    /// <summary>Сравнение доп.полей без отметки времени в статусе: один и тот же статус,
    /// пойманный в разные секунды, иначе писался бы каждый раз.</summary>
    private static bool SameExtra(Dictionary<string, string>? a, Dictionary<string, string> b)
    {
        // A null previous set or a different count means changed. Only the status is compared
        // after KktBlockReasons.StripTimestamp on both sides; every other value must match
        // exactly.
        if (a is null || a.Count != b.Count) return false;
        foreach (var (k, v) in b)
        {
            if (!a.TryGetValue(k, out var av)) return false;
            bool same = k == "Статус ККМ"
                ? KktBlockReasons.StripTimestamp(av) == KktBlockReasons.StripTimestamp(v)
                : av == v;
            if (!same) return false;
        }
        return true;
    }
}
