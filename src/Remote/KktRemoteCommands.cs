/*
 * Turns text subcommands from a service agent into actions on a cash register session and returns
 * each result as one flat reply line: a type prefix such as "KKT:", "KKTOK:" or "KKTERR:" followed
 * by "|key=value" fields. ExecuteAsync is the entry point. It stores the host before dispatching,
 * so the Host property and the Info/Warn helpers work only during or after such a call. State
 * lives in static fields: the open session (_facade), the last device snapshot (_snap) and the
 * error source. Most handlers read these fields or replace them. Commands that need the device
 * return a "not connected" error when no session is held. shift-check, health-check and
 * settings-backup open a session on their own and close it in finally only if they opened it. The
 * night run closes the session in every case. Values are passed through Clean so that "|" and "="
 * inside data cannot break the flat table.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Lanmerex.Kkt.Contracts;
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Services.KkmApi;
using EvvoDex.Services.NightRun;
using EvvoDex.Utils;

namespace EvvoDex.Remote;

/// <summary>
/// Команды модуля ККМ для обслуживающего агента. Результат — строка-таблица, которую агент
/// отдаёт в MARS. Состояние одно: сеанс с ККМ (KktFacade) и последний снимок её состояния.
/// </summary>
internal static class KktRemoteCommands
{
    /// <summary>
    /// The open register session. Null means no session. It is set only in ConnectAsync, after the
    /// snapshot confirms a connection, and cleared only in CloseSession, so a non-null value has
    /// had its ErrorRecorded handler attached exactly once.
    /// </summary>
    private static KktFacade? _facade;
    /// <summary>
    /// Set by ExecuteAsync on every call. Info and Warn quietly do nothing while it is null,
    /// whereas Host throws, so code that needs the host must run inside a command.
    /// </summary>
    private static IKktHostServices? _host;
    /// <summary>
    /// Created on first use. CreateKktLog also routes the device service's diagnostic output into
    /// this log if nothing else has claimed it.
    /// </summary>
    private static readonly Lazy<FileLogger> _kktLogLazy = new(CreateKktLog);
    /// <summary>
    /// Throttle for progress messages from long device reads. Callbacks that arrive less than 15
    /// seconds after the last one sent are dropped. Messages passed to progress directly are not
    /// throttled.
    /// </summary>
    private static readonly TimeSpan ProgressPeriod = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Reply for "no session". Disconnect appends "|done=disconnect"; StatusAsync, OfdCheckAsync
    /// and BlockAsync return it bare.
    /// </summary>
    private const string Disconnected = "KKT:connected=0";

    /// <summary>
    /// Last snapshot read from the register. Refreshes replace it as a whole, and CloseSession
    /// resets it to a fresh instance. The op command and Status format it without touching the
    /// device.
    /// </summary>
    private static KktSnapshot _snap = new();
    /// <summary>Источник ошибок кассы для облачного отчёта — задаётся командой ini.</summary>
    private static string _errorSource = "MARS";
    /// <summary>
    /// Upper bound for checks-last; the command defaults to 10 when the body is empty.
    /// </summary>
    private const int MaxLastChecks = 50;
    /// <summary>Предел ответа одной таблицы, с запасом под столбец и JSON-экранирование.</summary>
    private const int MaxPayloadChars = 45000;
    /// <summary>
    /// Night-run budget used when the night command body is empty.
    /// </summary>
    private const int DefaultNightBudgetMinutes = 60;

    private static FileLogger _kktLog => _kktLogLazy.Value;
    /// <summary>
    /// Throws when a handler runs outside ExecuteAsync. It is used for SessionOpened, SessionClosed
    /// and saving the settings backup.
    /// </summary>
    private static IKktHostServices Host => _host ?? throw new InvalidOperationException("команда ККМ вызвана в обход агента");
    /// <summary>
    /// True whenever a facade is held, even if the last snapshot says the register stopped
    /// answering.
    /// </summary>
    public static bool IsConnected => _facade != null;

    /// <summary>Строковая команда: подключить | отключить | status | shift-open | shift-close | op | ini. Сеанс с кассой.</summary>
    public static async Task<string> ExecuteAsync(string sub, string value, IKktHostServices host)
    {
        // Null becomes empty, and the command is trimmed and lower-cased so "Status " matches
        // "status". The body keeps its case because license keys, tokens and settings values
        // depend on it.
        sub = (sub ?? "").Trim().ToLowerInvariant();
        value = (value ?? "").Trim();
        // Stored before dispatch, so any handler and the ErrorRecorded callback see the host of
        // the current call.
        _host = host;
        try
        {
            // Each case returns exactly one reply string. Anything a handler throws is caught
            // below and turned into a KKTERR line.
            switch (sub)
            {
                // "connect" with a body connects by IP ("host[:port]"); without a body it scans
                // COM ports. "connect-saved" tries only the saved port.
                case "connect":
                    return await ConnectAsync(value, host.Progress);
                case "connect-saved":
                    return await ConnectAsync(value, host.Progress, savedPortOnly: true);
                case "disconnect":
                    return Disconnect();
                case "status":
                    return await StatusAsync();
                case "shift-open":
                    return await ShiftAsync(open: true, value, host.Progress);
                case "shift-close":
                    return await ShiftAsync(open: false, value, host.Progress);
                case "x-report":
                    return await XReportAsync(host.Progress);
                case "doc-copy":
                    return await DocCopyAsync(host.Progress);
                case "shift-check":
                    return await ShiftCheckAsync(host.Progress);
                case "health-check":
                    return await HealthAsync();
                case "settings-backup":
                    return await SettingsBackupAsync();
                case "toilet-get":
                    return await ToiletGetAsync(host.Progress);
                case "toilet-set":
                    return await ToiletSetAsync(value, host.Progress);
                case "settings-export":
                    return await SettingsExportAsync(host.Progress, host.WriteSettingsPayload);
                case "settings-import":
                    return await SettingsImportAsync(host.Progress, host.ReadSettingsPayload);
                case "licenses":
                    return await LicensesAsync(host.Progress);
                case "license-set":
                    return await LicenseSetAsync(value, host.Progress);
                case "license-activate-trial":
                    return await LicenseCallAsync(
                        (svc, log) => KktLicenseInfoService.ActivateTrialCore(svc, log),
                        "Запускаю пробные функции на кассе…", host.Progress);
                case "license-activate-3mm":
                    return await LicenseCallAsync(
                        (svc, log) => KktLicenseInfoService.ActivateMonth3Core(svc, log),
                        "Запускаю 3-месячную лицензию на кассе…", host.Progress);
                case "night":
                    return await NightAsync(value, host.Progress);
                case "kkm-poll":
                    return await KkmPollAsync(host.Progress);
                case "kkm-status":
                    return await KkmStatusAsync();
                case "toilet-remove":
                    return await ToiletRemoveAsync(host.Progress);
                case "scan":
                    return await ScanAsync(host.Progress);
                case "checks-last":
                    return await ChecksLastAsync(value, host.Progress, host.WriteChecksPayload);
                case "checks-fn":
                    return await ChecksFnAsync(value, host.Progress, host.WriteChecksPayload);
                case "docs-export":
                    return await DocsExportAsync(value, host.Progress);
                case "kkm-token-get":
                    return KkmTokenGet();
                case "kkm-token-set":
                    return KkmTokenSet(value);
                case "kkm-set":
                    return await KkmSetAsync(value);
                case "lite-migrate":
                    return await LiteMigrateAsync(host.Progress);
                case "block":
                    return await BlockAsync(host.Progress);
                case "ofd-check":
                    return await OfdCheckAsync(host.Progress);
                // Sends unread data to the cloud first, then reports shift totals from the cached
                // snapshot without re-reading the device, so the figures are those of the last
                // refresh. A missing receipt count becomes an empty field.
                case "op":
                    await KktCloudReport.SyncUnreadAsync(KktCloudStore.Shared, _snap, Log);
                    return "KKTOP:revenue=" + Money(_snap.ShiftRevenue)
                        + "|receipts=" + (_snap.ShiftReceiptCount?.ToString() ?? "")
                        + "|cash=" + Money(_snap.ShiftCashSum)
                        + "|changes=" + Money(_snap.ShiftChangesSum);
                case "settings-get":
                    return SettingsGet();
                case "settings-set":
                    return SettingsSet(value);
                // A non-empty body replaces the error source used by the ErrorRecorded handler. An
                // empty body keeps the previous value. The reply carries the host token.
                case "ini":
                    if (value.Length > 0) _errorSource = value;
                    return "KKT:ini|token=" + host.Token;
                // The reply echoes the normalized (trimmed, lower-cased) command.
                default:
                    return "KKTERR:неизвестная команда ККМ «" + sub + "»";
            }
        }
        catch (Exception ex)
        {
            // The full exception, with stack trace, goes to the register log. The reply carries
            // only the cleaned message, so line breaks or "|" in it cannot split the table.
            Log("KktRemoteCommands EX: " + ex);
            return "KKTERR:" + Clean(ex.Message);
        }
    }

    /// <summary>
    /// Reconnects only when needed and chooses the mode from its arguments. A non-empty value means
    /// IP, which wins over savedPortOnly. Otherwise savedPortOnly tries the saved port, and the
    /// default scans COM ports. On success it stores the facade, subscribes cloud error reporting
    /// and returns the status table.
    /// </summary>
    private static async Task<string> ConnectAsync(string value, Action<string> progress, bool savedPortOnly = false)
    {
        // A live, confirmed session is not reopened; the call returns a fresh status instead.
        if (_facade != null && _snap.IsConnected)
        {
            return await StatusAsync();
        }
        // A facade held with a disconnected snapshot is reused for the new attempt. Only a
        // brand-new facade is disposed on failure below.
        var facade = _facade ?? new KktFacade();
        try
        {
            if (value.Length > 0)
            {
                var (ip, port) = ParseIpEndpoint(value);
                if (ip == null)
                    return Err($"не понял адрес ККМ «{value}». Ожидается «192.168.0.10:5555».");
                progress($"Подключаюсь к ККМ по адресу {ip}:{port}…");
                _snap = await facade.ConnectByIpAsync(Log, ip, port);
            }
            else if (savedPortOnly)
            {
                progress("Подключаюсь к ККМ на сохранённом порту…");
                _snap = await facade.ConnectSavedAsync(Log);
            }
            else
            {
                progress("Ищу ККМ на COM-портах…");
                _snap = await facade.ConnectAsync(Log);
            }
        }
        catch
        {
            // Если ConnectAsync бросил исключение для новой facade, она остаётся
            // не сохранённой в _facade и нигде не Disconnect/Dispose — COM-порт
            // оставался бы открытым до сборки мусора. Закрываем её прямо здесь.
            if (!ReferenceEquals(facade, _facade))
                facade.Dispose();
            // Rethrown after cleanup. ExecuteAsync turns it into KKTERR, and NightAsync catches it
            // itself to build a night table.
            throw;
        }
        // The error text depends on the mode, so the operator learns whether the IP, the saved
        // port or the COM scan failed.
        if (!_snap.IsConnected)
        {
            // Не подтверждённая новая facade освобождается здесь, не оставляя
            // COM-порт открытым до сборки мусора (ReferenceEquals — та же ссылка,
            // а не равенство данных).
            if (!ReferenceEquals(facade, _facade))
                facade.Dispose();
            return Err(value.Length > 0
                ? $"ККМ по адресу {value} не отвечает."
                : savedPortOnly
                    ? "касса не ответила на сохранённом порту — занята кассовой программой или выключена."
                    : "ККМ не найдена ни на одном COM-порту. Проверьте кабель и питание кассы.");
        }
        // A reused facade has its handler already.
        bool reused = ReferenceEquals(facade, _facade);
        // _facade is assigned here only after the snapshot confirmed a connection, which keeps the
        // "non-null facade is subscribed" rule true.
        _facade = facade;
        // The handler reads _snap and _errorSource when an error fires, not when it is subscribed,
        // so a later "ini" or refresh changes what gets reported.
        if (!reused)
            facade.Service.ErrorRecorded += (code, text, stage) =>
                KktCloudReport.ReportError(KktCloudStore.Shared, _snap, KktCloudReport.ReadRudeskId(),
                    stage, code, text, _errorSource, Log, null);
        // The host is told a session opened only after _facade is stored, so host code that calls
        // back sees the new session.
        Host.SessionOpened();
        Info($"ККМ (MARS): подключено — {_snap.ModelName}, S/N {_snap.SerialNumber}");
        return Status();
    }

    private static string Disconnect()
    {
        // Idempotent: the same reply whether or not a session existed.
        if (_facade == null)
            return Disconnected + "|done=disconnect";
        CloseSession();
        Info("ККМ (MARS): связь с кассой закрыта, порт свободен");
        return Disconnected + "|done=disconnect";
    }

    /// <summary>Сеанс закрыт: освобождается COM-порт, кнопка в MARS уходит в «подключить».</summary>
    private static void CloseSession()
    {
        // Disconnect failures are only logged and Dispose failures are ignored, so the fields are
        // reset and the host notified even when the port misbehaves.
        try { _facade?.Disconnect(Log); }
        catch (Exception ex) { _kktLog.WriteLine("Disconnect EX: " + ex.Message); }
        try { _facade?.Dispose(); } catch { }
        // Cleared before SessionClosed, so the host sees IsConnected as false.
        _facade = null;
        _snap = new KktSnapshot();
        Host.SessionClosed();
    }

    private static void Info(string message) => _host?.Info(message);
    private static void Warn(string message) => _host?.Warn(message);

    private static async Task<string> StatusAsync()
    {
        // Copied to a local so the awaited refresh uses the same facade even if another command
        // replaces the field meanwhile.
        var facade = _facade;
        if (facade == null)
            return Disconnected;
        _snap = await facade.RefreshShiftAsync(Log);
        // A refresh that finds the register gone closes the session, so the port is freed and
        // later commands report "not connected".
        if (!_snap.IsConnected)
        {
            // Касса перестала отвечать: закрываем сессию, чтобы порт был свободен, а в MARS вернулась кнопка «подключить».
            Warn("ККМ (MARS): касса больше не отвечает — закрываю сессию");
            CloseSession();
            return Disconnected;
        }
        return Status();
    }

    /// <summary>Плоская таблица состояния подключённой кассы.</summary>
    private static string Status()
    {
        // Formats the cached snapshot only, without device I/O. Kv drops empty and "-" values, so
        // fields such as fn or ofd are simply absent when unknown.
        if (!_snap.IsConnected)
            return Disconnected;
        // A missing or "-" shift text is shown as "?", so the shift field is always present in a
        // connected status.
        string shift = _snap.ShiftText is null or "-" ? "?" : _snap.ShiftText;
        var sb = new StringBuilder("KKT:connected=1");
        Kv(sb, "model", _snap.ModelName);
        Kv(sb, "serial", _snap.SerialNumber);
        Kv(sb, "port", _snap.ComPort);
        Kv(sb, "shift", shift);
        Kv(sb, "shiftnum", _snap.ShiftNumber?.ToString() ?? "");
        Kv(sb, "expired24", _snap.IsShiftExpired24h ? "1" : "0");
        Kv(sb, "inn", _snap.Inn);
        Kv(sb, "org", _snap.OrgName);
        Kv(sb, "fn", _snap.FnNumber);
        Kv(sb, "ofd", _snap.OfdName);
        Kv(sb, "rnm", _snap.KktRegNumber);
        Kv(sb, "tax", _snap.TaxSystems);
        Kv(sb, "marking", _snap.MarkingEnabled);
        Kv(sb, "excise", _snap.ExciseEnabled);
        Kv(sb, "ffd", _snap.FfdNumber);
        Kv(sb, "fndays", _snap.FnDaysLeft?.ToString() ?? "");
        Kv(sb, "unsent", _snap.OfdUnsentDocumentsCount?.ToString() ?? "");
        Kv(sb, "power", _snap.PowerText);
        Kv(sb, "fw", _snap.FirmwareVersion);
        Kv(sb, "driver", _snap.DriverVersion);
        // Firmware advice is computed from model, firmware and driver each time the status is
        // built.
        Kv(sb, "fwadvice", KktFirmwareCatalog.Advise(_snap.ModelName, _snap.FirmwareVersion, _snap.DriverVersion).Text);
        Kv(sb, "revenue", Money(_snap.ShiftRevenue));
        Kv(sb, "receipts", _snap.ShiftReceiptCount?.ToString() ?? "");
        Kv(sb, "cash", Money(_snap.ShiftCashSum));
        return sb.ToString();
    }

    private static async Task<string> ShiftAsync(bool open, string value, Action<string> progress)
    {
        const string confirm = "confirm";
        // The body must be the word "confirm" in any case, e.g. "shift-close|confirm". This is
        // checked before the session check, so an unconfirmed request is refused even when
        // disconnected.
        if (!string.Equals(value.Trim(), confirm, StringComparison.OrdinalIgnoreCase))
            return Err("нужно подтверждение: " + (open ? "shift-open" : "shift-close") + "|" + confirm);
        var facade = _facade;
        if (facade == null)
            return NotConnected();
        // Время открытия смены читается до Z-отчёта.
        DateTime? openedAt = null;
        // The opening time is read only when closing. A failed read is logged and simply leaves
        // shiftopened out of the reply.
        if (!open)
        {
            try
            {
                var before = await facade.RefreshShiftAsync(Log);
                openedAt = before.ShiftOpenedAt;
            }
            catch (Exception ex)
            {
                Log("shift-close: время открытия смены не прочитано: " + ex.Message);
            }
        }
        progress(open ? "Открываю смену на кассе…" : "Закрываю смену (Z-отчёт)…");
        // Opening only opens a closed shift; closing runs the Z-report. Both return a fresh
        // snapshot, which replaces the cached one.
        _snap = open
            ? await facade.OpenShiftIfClosedAsync(Log)
            : await facade.CloseShiftAndRefreshAsync(Log);
        // Success is judged by an exact status text. Any other text, for example a device error
        // message, becomes the error reply together with a pointer to the local log.
        bool ok = open ? _snap.StatusText == "Смена открыта" : _snap.StatusText == "Смена закрыта";
        Info("ККМ (MARS): " + _snap.StatusText);
        if (ok)
        {
            string reply = Status() + "|done=" + (open ? "shift-open" : "shift-close");
            // This field uses dd.MM.yyyy HH:mm, unlike the yyyy-MM-dd HH:mm used by health-check
            // and shift-check.
            if (!open && openedAt.HasValue)
                reply += "|shiftopened=" + openedAt.Value.ToString("dd.MM.yyyy HH:mm");
            return reply;
        }
        return Err(_snap.StatusText + ". Подробности — в журнале ККТ на машине.");
    }

    /// <summary>Короткая сводка смены по команде MARS; сеанс, открытый здесь, здесь же и закрывается.</summary>
    private static async Task<string> ShiftCheckAsync(Action<string> progress)
    {
        // Remembers whether this call opened the session, so an operator's session survives the
        // check and a temporary one is closed in finally.
        bool openedByUs = false;
        if (_facade == null)
        {
            // Connects with the full COM-port scan (not saved-port-only). If that fails, the
            // connect reply without its prefix becomes the note of a state=error line.
            progress("Подключаюсь к ККМ, чтобы прочитать смену…");
            var conn = await ConnectAsync("", progress);
            if (_facade == null)
                return "KKTSHIFT:state=error|note=" + Clean(WithoutPrefix(conn));
            openedByUs = true;
        }
        try
        {
            var facade = _facade;
            if (facade == null)
                return "KKTSHIFT:state=error|note=связь с ККМ потеряна";
            // The device read runs on a pool thread, under the service's device lock inside
            // ReadShiftCore.
            return await Task.Run(() => ReadShiftCore(facade.Service));
        }
        finally
        {
            if (openedByUs)
                CloseSession();
        }
    }

    /// <summary>Проверка состояния кассы для MARS: уровень по правилам и сведения о лицензиях; подключается только на сохранённом порту.</summary>
    private static async Task<string> HealthAsync()
    {
        // Connects only on the saved port and with silent progress. A register busy with another
        // program yields level=skip instead of a port scan.
        bool openedByUs = false;
        if (_facade == null)
        {
            var conn = await ConnectAsync("", _ => { }, savedPortOnly: true);
            if (_facade == null)
                return "KKTHEALTH:level=skip|note=" + Clean(WithoutPrefix(conn));
            openedByUs = true;
        }
        else
            _snap = await _facade.RefreshShiftAsync(Log);
        // Without a new connection the existing session was refreshed first. If that refresh shows
        // no answer, the reply is skip and the session stays open.
        try
        {
            if (!_snap.IsConnected)
                return "KKTHEALTH:level=skip|note=касса не ответила";
            // Rules are evaluated against local time now, which matters for age checks such as the
            // 24-hour shift limit.
            var verdict = KktHealthRules.Evaluate(_snap, DateTime.Now);
            // Сведения о кассе уходят в облако, когда подошёл срок.
            if (KktCloudReport.InfoDue(_snap.KktRegNumber))
            {
                // Block state is filled on a pool thread first. The service's recent error code is
                // read only afterwards, so it reflects that read.
                var service = _facade.Service;
                var snap = _snap;
                await Task.Run(() => KktCloudReport.FillBlockState(service, snap, Log));
                int errorCode = service.RecentErrorCode;
                KktCloudReport.UpdateInfoInBackground(snap, errorCode,
                    errorCode != 0 ? service.LastErrorText : null, Log);
            }
            var svc = _facade.Service;
            string? firmware = _snap.FirmwareVersion;
            // Licenses are read under the device lock on a pool thread. Any failure is logged and
            // yields no findings, so the health reply is still produced.
            var findings = await Task.Run(() => svc.WithDeviceLock(() =>
            {
                try
                {
                    var licences = KktLicenseInfoService.ReadLicensesCore(svc, Log)
                        .Select(row => new KktFirmwareCatalog.LicenseState(
                            row.Number, row.Name, row.Entered, row.ValidUntil)).ToList();
                    return KktFirmwareCatalog.CheckLicenses(firmware, licences, DateTime.Today);
                }
                catch (Exception ex)
                {
                    Log("Health: лицензии не прочитаны — " + ex.Message);
                    return Array.Empty<(KktFirmwareCatalog.AdviceLevel, string)>();
                }
            }));
            // Each finding's text is added to the issues. The level only rises: a Critical finding
            // makes the level Critical, and anything else raises it at most to Warning. This
            // relies on the ordering of KktHealthLevel values; for example, Warning plus a
            // Critical finding gives Critical.
            if (findings.Count > 0)
            {
                var level = verdict.Level;
                var issues = verdict.Issues.ToList();
                foreach (var (fLevel, text) in findings)
                {
                    issues.Add(text);
                    var extra = fLevel == KktFirmwareCatalog.AdviceLevel.Critical
                        ? KktHealthLevel.Critical : KktHealthLevel.Warning;
                    if (extra > level)
                        level = extra;
                }
                verdict = new KktHealthVerdict(level, issues);
            }
            var sb = new StringBuilder("KKTHEALTH:level=").Append(verdict.LevelCode);
            Kv(sb, "model", _snap.ModelName);
            Kv(sb, "serial", _snap.SerialNumber);
            Kv(sb, "rnm", _snap.KktRegNumber);
            Kv(sb, "fndays", _snap.FnDaysLeft?.ToString() ?? "");
            Kv(sb, "unsent", _snap.OfdUnsentDocumentsCount?.ToString() ?? "");
            Kv(sb, "unsentfrom", _snap.OfdFirstUnsentDateTime?.ToString("yyyy-MM-dd HH:mm") ?? "");
            // Expired wins over the shift text. Other texts map to open/closed, and anything
            // unrecognised leaves the field empty, so Kv drops it.
            Kv(sb, "shift", _snap.IsShiftExpired24h ? "expired" : _snap.ShiftText switch
            {
                "ОТКРЫТА" => "open",
                "ЗАКРЫТА" => "closed",
                _ => "",
            });
            Kv(sb, "shiftopened", _snap.ShiftOpenedAt?.ToString("yyyy-MM-dd HH:mm") ?? "");
            Kv(sb, "power", _snap.PowerText);
            Kv(sb, "fw", _snap.FirmwareVersion);
            Kv(sb, "driver", _snap.DriverVersion);
            // Issues are joined with "; " and cleaned, so several issues stay in one field.
            Kv(sb, "issues", string.Join("; ", verdict.Issues));
            return sb.ToString();
        }
        finally
        {
            // Only a session opened by this check is closed; an existing session is left as it
            // was.
            if (openedByUs)
                CloseSession();
        }
    }

    /// <summary>
    /// Резервная копия настроек ККМ — только сохранение через агента, восстановления по этой команде нет.
    /// Подключается только на сохранённом порту.
    /// </summary>
    private static async Task<string> SettingsBackupAsync()
    {
        bool openedByUs = false;
        if (_facade == null)
        {
            // Saved port only, like health-check. If the register is not reachable there, the
            // result is skip rather than an error.
            var conn = await ConnectAsync("", _ => { }, savedPortOnly: true);
            if (_facade == null)
                return "KKTBACKUP:result=skip|note=" + Clean(WithoutPrefix(conn));
            openedByUs = true;
        }
        try
        {
            var svc = _facade.Service;
            var result = await Task.Run(() => KktSettingsBackupService.ExportSettings(svc, Log));
            // The host decides where the file goes; the returned path is cleaned into the reply.
            var path = Host.SaveSettingsBackup(result.Serial, result.Json);
            Info($"ККМ: резервная копия настроек — {result.SettingsCount} шт., {path}");
            return "KKTBACKUP:result=ok"
                + "|count=" + result.SettingsCount
                + "|serial=" + Clean(result.Serial)
                + "|file=" + Clean(path);
        }
        finally
        {
            if (openedByUs)
                CloseSession();
        }
    }

    // === Чтение состояния смены для команды MARS: только чтение ===

    private static string ReadShiftCore(AtolFptr10Service svc)
    {
        // Reads run inside the device lock, so other device calls wait. Background polling resumes
        // when pauseBackground is disposed as the lambda returns.
        return svc.WithDeviceLock(() =>
        {
            // Фоновый опрос на время чтения приостанавливается.
            using var pauseBackground = svc.SuspendPolling();
            var state = KktChecks.CheckShift(svc, Log);
            var number = KktChecks.TryReadShiftNumber(svc, Log);
            // The opening time is read only for a shift that is not closed, so a closed shift
            // never carries an opened field.
            var openedAt = state != ShiftState.Closed ? KktChecks.TryReadShiftOpenedAt(svc, Log) : null;
            var (modelName, serial) = KktChecks.ReadModelSerial(svc, Log);
            // Any state other than the three known ones is reported as "unknown".
            string shift = state switch
            {
                ShiftState.Opened => "open",
                ShiftState.Closed => "closed",
                ShiftState.Expired => "expired",
                _ => "unknown",
            };

            // num, opened, model and serial are added only when known; a "-" model or serial is
            // treated as unknown.
            var sb = new StringBuilder("KKTSHIFT:state=").Append(shift);
            if (number.HasValue)
                sb.Append("|num=").Append(number.Value);
            if (openedAt.HasValue)
                sb.Append("|opened=").Append(openedAt.Value.ToString("yyyy-MM-dd HH:mm"));
            string model = Clean(modelName);
            string serialText = Clean(serial);
            if (model.Length > 0 && model != "-")
                sb.Append("|model=").Append(model);
            if (serialText.Length > 0 && serialText != "-")
                sb.Append("|serial=").Append(serialText);
            return sb.ToString();
        });
    }

    /// <summary>Снимает префикс ответа «KKT…:»: «KKT:connected=0» → «connected=0», чтобы текст читался без типа спереди.</summary>
    private static string WithoutPrefix(string answer)
    {
        // Example: "KKTERR:no answer" becomes "no answer". A string without a colon after its
        // first character, or not starting with "KKT", is returned unchanged.
        int idx = answer.IndexOf(':');
        return idx > 0 && answer.StartsWith("KKT", StringComparison.Ordinal)
            ? answer[(idx + 1)..].Trim()
            : answer;
    }

    // === Код от туалета (клише ККМ) ===

    private static async Task<string> ToiletGetAsync(Action<string> progress)
    {
        var facade = _facade;
        if (facade == null)
            return NotConnected();
        progress("Читаю клише ККМ…");
        // The cliche is read on a pool thread. A failed read becomes an error, while "not found"
        // is a normal reply with found=0.
        var info = await Task.Run(() => KktChecks.TryReadToiletCodeFromCliche(facade.Service, Log));
        if (info.Failed)
            return Err(info.Message);
        var sb = new StringBuilder("KKTTOILET:found=").Append(info.Found ? '1' : '0');
        if (info.Found)
        {
            sb.Append("|line=").Append(info.LineNumber);
            sb.Append("|code=").Append(Clean(info.Code));
        }
        sb.Append("|note=").Append(Clean(info.Message));
        return sb.ToString();
    }

    private static async Task<string> ToiletSetAsync(string value, Action<string> progress)
    {
        var facade = _facade;
        if (facade == null)
            return NotConnected();

        // Завершающий «#» или перевод строки — терминатор, а не часть кода: передаётся отдельно.
        string text = value.TrimEnd(' ');
        // Only trailing spaces were trimmed above, so a trailing newline survives to be detected
        // here. Examples: "1234#" gives code "1234" with terminator "#". "1234\\n", written as a
        // literal backslash-n, gives "1234" with a newline. A plain "1234" gets no terminator.
        string terminator = "";
        if (text.EndsWith("#", StringComparison.Ordinal))
        {
            terminator = "#";
            text = text[..^1];
        }
        else if (text.EndsWith("\n", StringComparison.Ordinal) || text.EndsWith("\r", StringComparison.Ordinal))
        {
            terminator = "\n";
            text = text.TrimEnd('\r', '\n');
        }
        else if (text.EndsWith("\\n", StringComparison.Ordinal))   // «\n» буквами
        {
            terminator = "\n";
            text = text[..^2];
        }
        string code = text.Trim();
        // An empty code is refused before any device write, e.g. a body that was just "#".
        if (code.Length == 0)
            return Err("код от туалета пустой — писать в клише нечего.");

        progress($"Записываю код «{code}» в клише ККМ…");
        // The write runs on a pool thread. Written and Updated count as success; any other outcome
        // returns its message as an error.
        var (outcome, message) = await Task.Run(() =>
            KktChecks.TryWriteToiletCodeToCliche(facade.Service, code, terminator, Log));
        Info($"ККМ (MARS): код от туалета — {outcome}: {message}");
        // Updated is accepted as a successful write: an existing code line was replaced.
        bool accepted = outcome is KktChecks.ToiletCodeWriteResult.Written
            or KktChecks.ToiletCodeWriteResult.Updated;
        if (!accepted)
            return Err(message);

        // Код запоминается в настройках модуля.
        try
        {
            // The raw body, terminator included, is saved. A save failure is only logged, so the
            // reply still reports the successful device write.
            var store = new AppSettingsStore("EvvoDex");
            var settings = store.Load();
            settings.ToiletCode = value;
            store.Save(settings);
        }
        catch (Exception ex)
        {
            _kktLog.WriteLine("Save ToiletCode EX: " + ex.Message);
        }
        return Ok(message + " Код печатается в шапке каждого чека — проверьте на копии последнего документа.");
    }

    // === Настройки ККМ: выгрузка и загрузка через MARS ===

    private static async Task<string> SettingsExportAsync(Action<string> progress, Func<string, Task<bool>> writePayload)
    {
        var facade = _facade;
        if (facade == null)
            return NotConnected();
        // Starts at MinValue so the first progress callback always passes the throttle. The
        // variable is captured and updated from the pool thread.
        var lastReport = DateTime.MinValue;
        var result = await Task.Run(() => KktSettingsBackupService.ExportSettings(
            facade.Service,
            Log,
            (cur, total) =>
            {
                if (DateTime.UtcNow - lastReport < ProgressPeriod)
                    return;
                lastReport = DateTime.UtcNow;
                progress($"Читаю настройки ККМ: {cur} из {total}…");
            }));
        progress("Настройки прочитаны, передаю в MARS…");
        // The uncompacted JSON is checked against the limit; this command has no compaction step.
        if (result.Json.Length > MaxPayloadChars)
            return Err($"файл настроек слишком велик для передачи ({result.Json.Length} символов). "
                + "Заберите его через окно ККТ по RustDesk.");
        // A false return from the host means the exchange table was not written, so nothing is
        // reported as exported.
        if (!await writePayload(result.Json))
            return Err("настройки прочитаны, но передать их в MARS не удалось (нет связи с таблицей).");
        Info($"ККМ (MARS): выгружено настроек — {result.SettingsCount}");
        return $"KKTSETTINGS:count={result.SettingsCount}"
            + "|model=" + Clean(result.ModelName)
            + "|serial=" + Clean(result.Serial);
    }

    private static async Task<string> SettingsImportAsync(Action<string> progress, Func<Task<string>> readPayload)
    {
        var facade = _facade;
        if (facade == null)
            return NotConnected();

        // The payload is fetched and parsed before the device is touched, so an empty or
        // unreadable file never leads to a write.
        progress("Забираю файл настроек из MARS…");
        var json = await readPayload();
        if (string.IsNullOrWhiteSpace(json))
            return Err("файл настроек не найден в таблице обмена — отправьте его из MARS заново.");
        KktSettingsBackupService.BackupFileInfo info;
        try
        {
            info = KktSettingsBackupService.ParseBackupFile(json);
        }
        catch (Exception ex)
        {
            return Err("файл настроек не читается: " + ex.Message);
        }

        var device = await Task.Run(() => KktSettingsBackupService.ReadDeviceInfo(facade.Service, Log));
        // The platform guard applies only when both the file and the device report a platform
        // above zero. An unknown platform on either side lets the import proceed.
        if (info.PlatformMajor > 0 && device.PlatformMajor > 0 && info.PlatformMajor != device.PlatformMajor)
            return Err($"файл с кассы платформы {info.PlatformMajor}.X, "
                + $"а подключена платформа {device.PlatformMajor}.X ({device.ModelName}, прошивка {device.Firmware}). "
                + "Номера настроек у платформ разные — запись испортила бы кассу.");

        var lastReport = DateTime.MinValue;
        var result = await Task.Run(() => KktSettingsBackupService.ImportSettings(
            facade.Service,
            json,
            Log,
            (cur, total) =>
            {
                if (DateTime.UtcNow - lastReport < ProgressPeriod)
                    return;
                lastReport = DateTime.UtcNow;
                progress($"Записываю настройки в ККМ: {cur} из {total}…");
            }));
        // A non-null Error means the import was cancelled as a whole; its text is returned as-is.
        if (result.Error != null)
            return Err("импорт отменён: " + result.Error);

        Info($"ККМ (MARS): записано настроек — {result.Written} из {result.Total}");
        // Failed items and the backup path are appended to the message. The commit sentence
        // depends on whether the service confirmed committing the settings.
        string tail = result.Failed > 0
            ? $" Не записано: {result.Failed} — {result.FailedIdsText}."
            : "";
        tail += " Резервная копия прежних настроек: " + result.BackupPath + ".";
        string commit = result.Committed
            ? " Настройки зафиксированы в ККМ, кассу желательно перезагрузить."
            : " ⚠ commitSettings не подтвердил фиксацию — проверьте настройки на кассе.";
        return Ok($"записано настроек: {result.Written} из {result.Total}.{tail}{commit}");
    }

    // === Лицензии и версии ПО кассы ===

    private static async Task<string> LicensesAsync(Action<string> progress)
    {
        var facade = _facade;
        if (facade == null)
            return NotConnected();
        progress("Читаю лицензии и версии ПО кассы…");
        var report = await Task.Run(() => KktLicenseInfoService.Read(facade.Service, Log));
        var sb = new StringBuilder("KKTLICENSES:count=").Append(report.Licenses.Count);
        // Licenses whose Entered flag is null are counted as entered; only an explicit false is
        // left out.
        sb.Append("|entered=").Append(report.Licenses.Count(l => l.Entered != false));
        // Пустые версии опускаются.
        Kv(sb, "model", report.Versions.ModelName);
        // Kv drops empty and "-" versions, so absent fields mean unknown values.
        Kv(sb, "serial", report.Versions.Serial);
        Kv(sb, "fw", report.Versions.Firmware);
        Kv(sb, "cfg", report.Versions.Configuration);
        Kv(sb, "driver", report.Versions.Driver);
        // Each lic value is number~name~status~period. ListField replaces "~" inside a field so the
        // four-way split stays unambiguous.
        foreach (var l in report.Licenses)
            sb.Append("|lic=").Append(ListField(l.NumberText)).Append('~').Append(ListField(l.DisplayName)).Append('~').Append(ListField(l.StatusText)).Append('~').Append(ListField(l.PeriodText));
        Info($"ККМ (MARS): лицензий прочитано — {report.Licenses.Count}");
        return sb.ToString();
    }

    /// <summary>Запись лицензии: «24|ключ» — в позицию 24; «ключ» — автоматически. Как в модуле.</summary>
    private static async Task<string> LicenseSetAsync(string value, Action<string> progress)
    {
        var facade = _facade;
        if (facade == null)
            return NotConnected();
        // Split into at most two parts, so further "|" stay inside the key. Examples: "24|KEY"
        // writes to position 24. "0|KEY" or "x|KEY" passes a null position with key "KEY". A plain
        // "KEY" also passes a null position.
        var parts = value.Split('|', 2);
        int? number = parts.Length > 1 && int.TryParse(parts[0].Trim(), out var parsed) && parsed > 0
            ? parsed
            : (int?)null;
        string license = (parts.Length > 1 ? parts[1] : parts[0]).Trim();
        // An empty key is refused before the device is used.
        if (license.Length == 0)
            return Err("строка лицензии пустая — записывать нечего.");
        progress("Записываю лицензию в ККМ…");
        var result = await Task.Run(() => KktLicenseInfoService.Write(facade.Service, license, number, Log));
        Info("ККМ (MARS): запись лицензии — " + (result.Ok ? "успех" : "отказ") + ": " + result.Message);
        return result.Ok ? Ok(result.Message) : Err(result.Message);
    }

    /// <summary>Общий вызов лицензионной операции на кассе (пробные функции, 3-месячная лицензия).</summary>
    private static async Task<string> LicenseCallAsync(Func<AtolFptr10Service, Action<string>, KktLicenseInfoService.WriteResult> call, string waitText, Action<string> progress)
    {
        var facade = _facade;
        if (facade == null)
            return NotConnected();
        progress(waitText);
        // The operation runs on a pool thread with the current service and log. Its result maps to
        // KKTOK or KKTERR.
        var result = await Task.Run(() => call(facade.Service, Log));
        Info("ККМ (MARS): " + (result.Ok ? "успех" : "отказ") + ": " + result.Message);
        return result.Ok ? Ok(result.Message) : Err(result.Message);
    }

    /// <summary>Поиск ККМ в локальной сети по TCP-порту 5555; состояние касс не читается и не меняется.</summary>
    private static async Task<string> ScanAsync(Action<string> progress)
    {
        // Needs no session and leaves _facade and _snap untouched. Each device becomes
        // "dev=ip~port~model~serial", with "~" in names replaced by a space.
        var found = await KktNetworkScanner.ScanAsync(Log, progress, KktNetworkScanner.DefaultPort);
        var sb = new StringBuilder("KKTSCAN:count=").Append(found.Count);
        foreach (var device in found)
            sb.Append("|dev=").Append(Clean(device.IpAddress)).Append('~').Append(device.Port)
                .Append('~').Append(Clean(device.ModelName).Replace('~', ' '))
                .Append('~').Append(Clean(device.SerialNumber).Replace('~', ' '));
        Info($"ККМ (MARS): поиск в сети — найдено {found.Count}");
        return sb.ToString();
    }

    /// <summary>Последние чеки из ФН — передаются в MARS через таблицу обмена; на машине кассы файл не сохраняется.</summary>
    private static async Task<string> ChecksLastAsync(string value, Action<string> progress, Func<string, Task<bool>> writePayload)
    {
        var facade = _facade;
        if (facade == null)
            return NotConnected();
        int count = 10;
        // An empty body keeps 10. "0", "51" or "abc" are refused with the allowed range.
        if (value.Length > 0 && (!int.TryParse(value, out count) || count < 1 || count > MaxLastChecks))
            return Err($"сколько чеков выгружать — число от 1 до {MaxLastChecks}, а не «{value}».");
        progress($"Читаю последние {count} чеков из ФН…");
        var lastReport = DateTime.MinValue;
        // FN number and INN come from the cached snapshot; the query asks for the last count
        // checks with no start date.
        var result = await Task.Run(() => FnCheckJsonExportService.ExportChecksJson(
            facade.Service, Log,
            (cur, total) =>
            {
                if (DateTime.UtcNow - lastReport < ProgressPeriod)
                    return;
                lastReport = DateTime.UtcNow;
                progress($"Читаю чеки из ФН: {cur} из {total}…");
            },
            _snap.FnNumber, from: null, inn: _snap.Inn, last: count));
        // Zero checks is an error that includes the number of documents scanned, so the operator
        // can tell an empty FN from a failed read.
        if (result.ChecksCount == 0)
            return Err($"в ФН не нашлось ни одного чека (просмотрено документов: {result.DocumentsScanned}).");
        progress($"Прочитано чеков: {result.ChecksCount}, передаю в MARS…");
        string payload = result.Json;
        // Compaction is tried only when the JSON is over the limit. If it is still too large, the
        // reply asks for fewer checks instead of truncating.
        if (payload.Length > MaxPayloadChars)
            payload = CompactJson(payload);
        if (payload.Length > MaxPayloadChars)
            return Err($"чеки прочитаны ({result.ChecksCount}), но JSON слишком велик для передачи "
                + $"({payload.Length} символов). Запросите меньше чеков.");
        if (!await writePayload(payload))
            return Err("чеки прочитаны, но передать их в MARS не удалось (нет связи с таблицей).");
        Info($"ККМ (MARS): выгружено чеков из ФН — {result.ChecksCount}");
        return $"KKTCHECKS:count={result.ChecksCount}|scanned={result.DocumentsScanned}"
            + "|fn=" + Clean(_snap.FnNumber)
            + "|model=" + Clean(_snap.ModelName)
            + "|serial=" + Clean(_snap.SerialNumber);
    }

    /// <summary>JSON без отступов и с ослабленным экранированием — чтобы уложился в лимит таблицы MARS.</summary>
    private static string CompactJson(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            return System.Text.Json.JsonSerializer.Serialize(doc.RootElement, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = false,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });
        }
        catch
        {
            // Unparseable JSON is returned unchanged, so the caller's length check still applies.
            return json;
        }
    }

    private static string NotConnected() => Err("нет связи с ККМ. Сначала выполните «Подключить».");

    private static string Ok(string text) => "KKTOK:" + text;
    private static string Err(string text) => "KKTERR:" + text;

    /// <summary>Значение в одну строку без «|» и «=»: ответ в MARS — плоская таблица.</summary>
    private static string Clean(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? ""
            : value.Replace('|', ' ').Replace('=', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

    /// <summary>«192.168.0.10:5555» или просто «192.168.0.10» (по умолчанию 5555) → адрес и порт.</summary>
    private static (string? Ip, int Port) ParseIpEndpoint(string value)
    {
        // Split at the first colon only. ":5555" gives an empty host and is refused. The host part
        // is not checked as an IP address here.
        var parts = value.Split(':', 2);
        string ip = parts[0].Trim();
        if (ip.Length == 0)
            return (null, 0);
        int port = KktNetworkScanner.DefaultPort;
        if (parts.Length > 1 && !int.TryParse(parts[1].Trim(), out port))
            return (null, 0);
        if (port <= 0 || port > 65535)
            return (null, 0);
        return (ip, port);
    }

    /// <summary>Журнал ККТ, создаётся при первом обращении.</summary>
    private static FileLogger CreateKktLog()
    {
        // The diagnostic hook is set only when it is null, so a log set elsewhere earlier keeps
        // receiving the diagnostics.
        var log = new FileLogger("EvvoDex");
        // Диагностика сервиса ККТ пишется в этот же журнал, если её ещё никуда не направили.
        if (AtolFptr10Service.DiagnosticLog == null)
            AtolFptr10Service.DiagnosticLog = log.WriteLine;
        return log;
    }

    private static void Log(string line) => _kktLog.WriteLine(line);

    /// <summary>X-отчёт: состояние смены не меняет. Тот же путь, что кнопка «X-отчёт» в модуле.</summary>
    private static async Task<string> XReportAsync(Action<string> progress)
    {
        var facade = _facade;
        if (facade == null)
            return NotConnected();
        progress("Печатаю X-отчёт (смена не закрывается)…");
        // The printed flag decides the reply. The snapshot is refreshed after printing in either
        // case.
        bool printed = await facade.PrintXReportAsync(Log);
        Info("ККМ (MARS): X-отчёт — " + (printed ? "напечатан" : "не напечатан"));
        _snap = await facade.RefreshShiftAsync(Log);
        // A successful print returns the full status plus "|done=x-report". If the refresh found
        // no register, Status yields the disconnected line with that suffix.
        return printed ? Status() + "|done=x-report"
            : Err("X-отчёт не напечатан — проверьте бумагу и состояние ККМ (раздел «Причина блокировки»).");
    }

    /// <summary>Копия последнего документа.</summary>
    private static async Task<string> DocCopyAsync(Action<string> progress)
    {
        var facade = _facade;
        if (facade == null)
            return NotConnected();
        progress("Печатаю копию последнего документа…");
        // No snapshot refresh: a copy does not change the shift, so the reply is a plain OK or
        // error.
        bool printed = await facade.PrintLastDocumentCopyAsync(Log);
        Info("ККМ (MARS): копия последнего документа — " + (printed ? "напечатана" : "не напечатана"));
        return printed
            ? Ok("копия последнего документа напечатана.")
            : Err("копия не напечатана — проверьте бумагу и крышку ККМ.");
    }

    /// <summary>Проверка связи с ОФД по состоянию кассы — только чтение.</summary>
    private static async Task<string> OfdCheckAsync(Action<string> progress)
    {
        var facade = _facade;
        if (facade == null)
            return NotConnected();
        progress("Проверяю связь с ОФД…");
        // Refreshed because the OFD fields come from the device state. A register that stopped
        // answering ends the session, as in StatusAsync.
        _snap = await facade.RefreshShiftAsync(Log);
        if (!_snap.IsConnected)
        {
            Warn("ККМ (MARS): касса больше не отвечает — закрываю сессию");
            CloseSession();
            return Disconnected;
        }
        // Counts as unsent only when the flag is true and the count is above zero.
        bool unsent = _snap.OfdHasUnsent == true && (_snap.OfdUnsentDocumentsCount ?? 0) > 0;
        // Order of checks: crit when the connection is known lost; warn when documents wait; ok
        // when nothing is unsent; otherwise unknown. For example, flag true with count 0 gives
        // unknown, and flag true with count 3 gives warn unless the connection is known lost.
        string level = _snap.OfdHasConnection == false
            ? "crit"
            : unsent
                ? "warn"
                : _snap.OfdHasUnsent == false ? "ok" : "unknown";
        var sb = new StringBuilder("KKTOFD:level=").Append(level);
        // Empty or "-" values are dropped, so dates and error texts appear only when known.
        AddKv(sb, "unsent", _snap.OfdUnsentDocumentsCount?.ToString() ?? "");
        AddKv(sb, "first", _snap.OfdFirstUnsentDateTime?.ToString("dd.MM.yyyy HH:mm") ?? "");
        AddKv(sb, "lastok", _snap.OfdLastSuccessfulConnection?.ToString("dd.MM.yyyy HH:mm") ?? "");
        AddKv(sb, "ofd", _snap.OfdName);
        AddKv(sb, "ofdinn", _snap.OfdInn);
        AddKv(sb, "err", _snap.OfdErrorText);
        AddKv(sb, "net", _snap.OfdNetworkErrorText);
        Info($"ККМ (MARS): проверка ОФД — {level}, не отправлено {_snap.OfdUnsentDocumentsCount ?? 0}");
        return sb.ToString();
    }

    // === Причина блокировки ===

    /// <summary>Команда MARS: причины блокировки, предупреждений и подсказок кассы — плоская таблица:
    /// state (ok | warn | noprint | blocked), readat, reason=уровень~текст~действие, diag=название~значение.
    /// Это тот же анализ причины, что в модуле.</summary>
    private static async Task<string> BlockAsync(Action<string> progress)
    {
        var facade = _facade;
        if (facade == null)
            return NotConnected();
        progress("Читаю состояние ККМ, ФН и ОФД…");
        // Refreshed so the analysis starts from current device state; a lost register closes the
        // session and returns the disconnected line.
        _snap = await facade.RefreshShiftAsync(Log);
        if (!_snap.IsConnected)
        {
            Warn("ККМ (MARS): касса больше не отвечает — закрываю сессию");
            CloseSession();
            return Disconnected;
        }

        // Состояние ФН и статус кассы читаются под замком устройства с паузой фонового опроса.
        var svc = facade.Service;
        var snap = _snap;
        // ReadAt is set there, after the device read, so the ".Value" below never sees null.
        await Task.Run(() => KktCloudReport.FillBlockState(svc, snap, Log));
        // Read after FillBlockState, so the code and text describe errors from that read.
        int errorCode = svc.RecentErrorCode;
        string? errorText = errorCode != 0 ? svc.LastErrorText : null;
        // Reasons and diagnostics are built from the same snapshot and error, so the table is
        // consistent within one reply.
        var reasons = KktBlockReasons.Analyze(snap, errorCode, errorText);
        var diagnostics = KktBlockReasons.BuildDiagnostics(snap, errorCode, errorText);
        // Сведения о кассе уходят в облако в фоне, если подошёл срок.
        KktCloudReport.UpdateInfoInBackground(snap, errorCode, errorText, Log);
        // Precedence: blocked, then noprint, then warn if any reason exists, else ok.
        string state = KktBlockReasons.IsBlocked(snap, reasons) ? "blocked"
            : KktBlockReasons.IsNoPrint(snap, reasons) ? "noprint"
            : reasons.Count > 0 ? "warn" : "ok";
        var sb = new StringBuilder("KKTBLOCK:state=").Append(state);
        sb.Append("|readat=").Append(snap.ReadAt.Value.ToString("HH:mm:ss"));
        // Reasons are ordered by the Severity enum value, and each becomes
        // "reason=level~text~action" with "~" inside fields replaced.
        foreach (var reason in reasons.OrderBy(r => r.Severity))
        {
            sb.Append("|reason=").Append(reason.Severity switch
            {
                BlockSeverity.Blocking => "block",
                BlockSeverity.NoPrint => "noprint",
                _ => "warn",
            }).Append('~').Append(ListField(reason.Text)).Append('~').Append(ListField(reason.Action));
        }
        foreach (var (title, value) in diagnostics)
            sb.Append("|diag=").Append(ListField(title)).Append('~').Append(ListField(value));
        Info($"ККМ (MARS): причина блокировки — {state}, причин {reasons.Count}");
        return sb.ToString();
    }

    // === Выгрузка из ФН ===

    /// <summary>Выгрузка недостающих дней из ФН в Документы. Тело: пустое или «budget=&lt;минут от 1 до 600&gt;».</summary>
    private static async Task<string> DocsExportAsync(string value, Action<string> progress)
    {
        var facade = _facade;
        if (facade == null)
            return NotConnected();
        // A null budget means the runner's own default. Examples: "budget=90" and "90" both give
        // 90 minutes. "limit=5", "0" or "601" return the usage error.
        TimeSpan? budget = null;
        string arg = value.Trim();
        if (arg.Length > 0)
        {
            int eq = arg.IndexOf('=');
            string key = eq >= 0 ? arg[..eq].Trim() : "budget";
            string raw = eq >= 0 ? arg[(eq + 1)..].Trim() : arg;
            if (!string.Equals(key, "budget", StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int minutes)
                || minutes is < 1 or > 600)
            {
                return Err($"не понял «{value}». Ожидается docs-export "
                    + "или docs-export|budget=<минут от 1 до 600>.");
            }
            budget = TimeSpan.FromMinutes(minutes);
        }
        // Without a register identity (RNM/INN) from the snapshot there is nowhere to file the
        // documents, so nothing is run.
        var kkt = KkmService.IdentityFromSnapshot(_snap);
        if (kkt == null)
            return Err("у подключённой ККМ не прочитались РНМ/ИНН — выгружать не во что.");
        var lastReport = DateTime.MinValue;
        progress("Выгрузка в Документы: читаю недостающие дни из ФН…");
        // Runs on a pool thread without cancellation; only the budget can stop it early, which
        // shows as stopped=1.
        var result = await Task.Run(() => DocumentsExportRunner.Run(
            facade.Service, kkt, Log,
            p =>
            {
                if (DateTime.UtcNow - lastReport < ProgressPeriod)
                    return;
                lastReport = DateTime.UtcNow;
                progress("Выгрузка в Документы: " + p);
            },
            CancellationToken.None, budget: budget));
        // Заодно в облако досылаются ещё не отправленные данные.
        await KktCloudReport.SyncUnreadAsync(KktCloudStore.Shared, _snap, Log);
        Info($"ККМ (MARS): выгрузка в Документы — дней {result.Sync.DaysSaved}, чеков {result.Sync.ChecksCount}"
            + (result.Stopped ? ", остановлена по времени" : ""));
        // today is 0 when the runner returns no entry for today.
        return $"KKTDOCS:days={result.Sync.DaysSaved}|checks={result.Sync.ChecksCount}"
            + $"|folder={Clean(result.Summary.Folder)}|stopped={(result.Stopped ? 1 : 0)}"
            + $"|folderdays={result.Summary.DaysWithChecks}|today={result.Today?.ChecksCount ?? 0}";
    }

    private static async Task<string> ChecksFnAsync(string value, Action<string> progress, Func<string, Task<bool>> writePayload)
    {
        var facade = _facade;
        if (facade == null)
            return NotConnected();
        // Parts are trimmed and the mode is lower-cased. Examples: "all",
        // "period;YYYY-MM-DD;YYYY-MM-DD", "last;500".
        var parts = value.Split(';', StringSplitOptions.TrimEntries);
        string mode = parts[0].ToLowerInvariant();
        DateTime? from = null;
        DateTime? to = null;
        int? last = null;
        string title;
        switch (mode)
        {
            case "all":
                title = "все чеки";
                break;
            // A period with the wrong number of parts or a bad date falls through to the usage
            // error. Equal start and end dates are allowed.
            case "period" when parts.Length == 3
                && DateOk(parts[1], out var f) && DateOk(parts[2], out var t):
                if (t < f)
                    return Err("конец периода раньше начала.");
                from = f;
                to = t;
                title = $"чеки за {f:dd.MM.yyyy}–{t:dd.MM.yyyy}";
                break;
            // last accepts 1 to 100000; anything else, including a missing number, falls through
            // to the usage error.
            case "last" when parts.Length == 2 && int.TryParse(parts[1], out int n) && n is >= 1 and <= 100000:
                last = n;
                title = $"последние {n} чеков";
                break;
            default:
                return Err($"не понял, что выгружать: «{value}». "
                    + $"Ожидается all, period;ГГГГ-ММ-ДД;ГГГГ-ММ-ДД или last;N.");
        }
        progress($"Читаю из ФН: {title}…");
        var lastReport = DateTime.MinValue;
        var result = await Task.Run(() => FnCheckJsonExportService.ExportChecksJson(
            facade.Service, Log,
            (cur, total) =>
            {
                if (DateTime.UtcNow - lastReport < ProgressPeriod)
                    return;
                lastReport = DateTime.UtcNow;
                progress($"Читаю чеки из ФН: {cur} из {total}…");
            },
            _snap.FnNumber, from: from, inn: _snap.Inn, to: to, last: last));
        if (result.ChecksCount == 0)
            return Err($"в ФН не нашлось чеков ({title}; просмотрено документов: {result.DocumentsScanned}).");

        // Файл на машине кассы сохраняется всегда; в MARS через таблицу обмена уходит JSON без отступов,
        // если укладывается в лимит.
        string file;
        try
        {
            // The file goes under the machine-wide application data folder, and the directory is
            // created if absent.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanmerex", "kkt-checks");
            Directory.CreateDirectory(dir);
            // Only letters and digits of the cleaned serial are kept for the file name, with "kkt"
            // when nothing is left. The name also carries the mode and a local timestamp.
            string safe = new string(Clean(_snap.SerialNumber)
                .Where(char.IsLetterOrDigit).ToArray());
            file = Path.Combine(dir,
                $"checks_{(safe.Length > 0 ? safe : "kkt")}_{mode}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.json");
            await File.WriteAllTextAsync(file, result.Json);
        }
        catch (Exception ex)
        {
            // A failed save is logged and leaves file empty; the export still continues to the
            // send step.
            Log("checks-fn: файл не сохранён — " + ex.Message);
            file = "";
        }

        progress($"Прочитано чеков: {result.ChecksCount}, передаю в MARS…");
        string payload = result.Json;
        if (payload.Length > MaxPayloadChars)
            payload = CompactJson(payload);
        // The send is skipped when the payload is still too large. The reply is then still a
        // success table with sent=0 and the local file path, unlike checks-last, which errors.
        bool sent = payload.Length <= MaxPayloadChars && await writePayload(payload);

        Info($"ККМ (MARS): выгрузка ФН ({title}) — {result.ChecksCount} чеков, "
             + (sent ? "отдано в MARS" : "только файл на кассе") + (file.Length > 0 ? ", " + file : ""));
        return $"KKTCHECKS:count={result.ChecksCount}|scanned={result.DocumentsScanned}"
            + "|fn=" + Clean(_snap.FnNumber)
            + "|model=" + Clean(_snap.ModelName)
            + "|serial=" + Clean(_snap.SerialNumber)
            + $"|sent={(sent ? 1 : 0)}|size={result.Json.Length}|file={Clean(file)}";
    }

    /// <summary>Пара «|ключ=значение»; пустое значение и «-» опускаются.</summary>
    private static void AddKv(StringBuilder sb, string key, string? value)
    {
        // Clean turns null or whitespace into "" and replaces "|", "=", CR and LF with spaces,
        // then trims; for example "a|b=c" becomes "a b c". A value left as "-" is treated as
        // unknown and dropped.
        string v = Clean(value);
        if (v.Length > 0 && v != "-")
            sb.Append('|').Append(key).Append('=').Append(v);
    }

    /// <summary>
    /// Alias of AddKv, used by the status, health and license tables.
    /// </summary>
    private static void Kv(StringBuilder sb, string key, string? value) => AddKv(sb, key, value);

    /// <summary>Поле внутри списка «~»: «~» из текста заменяется пробелом.</summary>
    private static string ListField(string? value) => Clean(value).Replace('~', ' ');

    /// <summary>Дата в виде ГГГГ-ММ-ДД.</summary>
    private static bool DateOk(string s, out DateTime d) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);

    /// <summary>Сумма для таблицы MARS: до двух знаков после точки, инвариантная культура.</summary>
    private static string Money(double? v) =>
        v == null ? "" : v.Value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Ночной прогон по команде MARS: подключение, прогон, отключение. Тело — budget=&lt;минут&gt;.</summary>
    private static async Task<string> NightAsync(string value, Action<string> progress)
    {
        // A bad budget is rejected before any connection attempt or device action.
        TimeSpan budget = ParseNightBudget(value, out string? budgetError);
        if (budgetError != null)
            return Err(budgetError);

        // Steps are kept for the reply and also written to the log as they happen.
        var steps = new List<string>();
        void AddStep(string s)
        {
            steps.Add(s);
            _kktLog.WriteLine("Ночной прогон: " + s);
        }
        var lastReport = DateTime.MinValue;
        // Throttled sink handed to the night run. The direct progress calls in this method bypass
        // it.
        void ReportProgress(string text)
        {
            if (DateTime.UtcNow - lastReport < ProgressPeriod)
                return;
            lastReport = DateTime.UtcNow;
            progress(text);
        }

        Info("ККМ: ночной прогон запущен");

        // Без открытого сеанса касса подключается здесь же; в конце прогона сеанс закрывается.
        progress("Ночной прогон: подключаюсь к ККМ…");
        string? connectError = null;
        // Connect errors and exceptions are caught here rather than propagated, so a failed
        // connection still produces a KKTNIGHT table for the caller.
        if (_facade == null)
        {
            try
            {
                var conn = await ConnectAsync("", progress);
                if (_facade == null)
                    connectError = WithoutPrefix(conn);
            }
            catch (Exception ex)
            {
                connectError = ex.Message;
                _kktLog.WriteLine("night: подключение EX: " + ex);
            }
        }
        else
            _snap = await _facade.RefreshShiftAsync(Log);

        // An already-open session was refreshed instead. An exception from that refresh is not
        // caught here and reaches ExecuteAsync as KKTERR.
        var facade = _facade;
        if (facade == null || !_snap.IsConnected)
        {
            AddStep("ККМ не найдена — подключиться не удалось" + (connectError != null ? ": " + connectError : ""));
            // A facade held with a disconnected snapshot is a half-open session; it is closed so
            // the port is free.
            if (_facade != null)   // частичный сеанс — закрыть
                CloseSession();
            Warn("ККМ: ночной прогон — касса не подключилась");
            // Tasks is -1 to mark "not run". The deferred count comes from the last remembered
            // register because no live identity exists.
            return Night("fail", "unknown", "не выполнялся: нет связи с ККМ", -1, DeferredForRemembered(), "", connected: false, steps);
        }
        AddStep("ККМ подключена");

        // Stays null if the run throws, which later selects the "fail/unknown" reply.
        KktNightRun.Result? res = null;
        try
        {
            // The run's snapshot replaces the cached one only when it returns one, so the last
            // known state is kept otherwise.
            res = await KktNightRun.RunAsync(facade, _snap, budget, Log, ReportProgress);
            if (res.Snapshot != null)
                _snap = res.Snapshot;
            steps.AddRange(res.Steps);
        }
        catch (Exception ex)
        {
            AddStep("ошибка: " + ex.Message);
            _kktLog.WriteLine("night EX: " + ex);
        }
        finally
        {
            // Сеанс закрывается всегда — и после успешного прогона, и после исключения:
            // порт освобождается для кассовой программы и для следующего прогона.
            try { CloseSession(); AddStep("ККМ отключена, порт свободен"); }
            catch (Exception ex) { AddStep("отключение EX: " + ex.Message); }
        }

        // Reached only after an exception in the run: z is unknown and tasks is -1, but
        // connected=1 because the register had answered.
        if (res == null)
            return Night("fail", "unknown", "", -1, DeferredForRemembered(), "", connected: true, steps);
        Info("ККМ: ночной прогон завершён — " + (res.Failed ? "с ошибками" : "успешно"));
        // The session opened before the command is closed too, so after any night run the next
        // command must reconnect. The steps field joins all steps with "; " and is cleaned into
        // one field.
        return Night(res.Failed ? "fail" : "ok", res.Z, res.Archive, res.Tasks,
            res.Deferred, res.Blocked, connected: true, steps);
    }

    /// <summary>Разбирает тело команды: budget=&lt;минут&gt; или просто число. Пустое — бюджет по
    /// умолчанию; явное, но непонятное — ошибка команды.</summary>
    private static TimeSpan ParseNightBudget(string value, out string? error)
    {
        // Same grammar as docs-export: "budget=N" or a bare N, 1 to 600. Empty gives 60 minutes.
        // On error the result is TimeSpan.Zero and the caller must check error first.
        error = null;
        int minutes = DefaultNightBudgetMinutes;
        string arg = value.Trim();
        if (arg.Length > 0)
        {
            int eq = arg.IndexOf('=');
            string key = eq >= 0 ? arg[..eq].Trim() : "budget";
            string val = eq >= 0 ? arg[(eq + 1)..].Trim() : arg;
            if (!string.Equals(key, "budget", StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes)
                || minutes is < 1 or > 600)
            {
                error = $"не понял бюджет ночного прогона «{value}». Ожидается budget=<минут от 1 до 600>.";
                return TimeSpan.Zero;
            }
        }
        return TimeSpan.FromMinutes(minutes);
    }

    /// <summary>Плоская таблица результата: result = ok|fail; z — итог Z-отчёта; steps — шаги через «; ».</summary>
    private static string Night(string result, string z, string archive, int tasks,
        int deferred, string blocked, bool connected, List<string> steps) =>
        new StringBuilder("KKTNIGHT:result=").Append(result)
            .Append("|z=").Append(z)
            .Append("|archive=").Append(Clean(archive))
            .Append("|tasks=").Append(tasks.ToString(CultureInfo.InvariantCulture))
            .Append("|deferred=").Append(deferred.ToString(CultureInfo.InvariantCulture))
            .Append("|blocked=").Append(Clean(blocked))
            .Append("|connected=").Append(connected ? '1' : '0')
            .Append("|steps=").Append(Clean(string.Join("; ", steps)))
            .ToString();

    /// <summary>Число отложенных коррекций по последней запомненной кассе; без запомненной кассы — 0.</summary>
    private static int DeferredForRemembered()
    {
        // Any failure of the lookup is treated as 0, so the night and poll replies can still be
        // built.
        try
        {
            var id = KkmService.RememberedIdentity();
            return id == null ? 0 : KkmService.CountDeferredCorrections(id.Rnm);
        }
        catch
        {
            return 0;
        }
    }

    // === Сервис ККМ MARS ===

    /// <summary>Опрос задач сервиса ККМ по команде MARS.</summary>
    private static async Task<string> KkmPollAsync(Action<string> progress)
    {
        // The service object is built before the enabled check, which reads a static flag.
        var kkm = new KkmService(Log);
        if (!KkmService.IsEnabled)
            return Kkm("off", 0, 0, "опрос задач сервиса ККМ выключен");
        // Identity comes only from a live connected snapshot; otherwise both identity and shift
        // state are null.
        var identity = _facade != null && _snap.IsConnected ? KkmService.IdentityFromSnapshot(_snap) : null;
        // Example: ShiftText "ОТКРЫТА" or an expired shift gives true, "ЗАКРЫТА" gives false, any
        // other text gives null.
        bool? shiftOpen = identity == null ? null : ShiftOpenFromSnapshot();
        // Credentials are never created here. Without them the reply carries the service's own
        // state and note, plus the remembered register's deferred count.
        var creds = kkm.BuildCredentials(identity, allowCreate: false);
        if (creds == null)
            return Kkm(kkm.State, 0, DeferredForRemembered(), kkm.Note);
        progress("Сервис ККМ: проверяю задачи…");
        // Runs without a cancellation token, so a started poll finishes before the reply is built.
        int done;
        try
        {
            // CancellationToken.None: начатый прогон доходит до конца.
            done = await kkm.ProcessTasksAsync(creds, identity, shiftOpen, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _kktLog.WriteLine("kkm-poll EX: " + ex);
            // On exception done is 0 and the deferred count uses the credentials' RNM.
            return Kkm("error", 0, KkmService.CountDeferredCorrections(creds.Rnm), "внутренняя ошибка: " + ex.Message);
        }
        int deferred = KkmService.CountDeferredCorrections(creds.Rnm);
        string note = kkm.Note;
        // Deferred corrections are appended to the note so the operator sees why tasks remain
        // queued.
        if (deferred > 0)
            note += $"; отложено задач коррекции: {deferred} (проведение коррекций в DORVILOR ID не поддерживается)";
        if (done > 0)
            Info($"Сервис ККМ: выполнено задач — {done}");
        // done is clamped to zero or more in the reply.
        return Kkm(kkm.State, Math.Max(0, done), deferred, note);
    }

    /// <summary>
    /// Maps the cached shift text, case-insensitively, to true, false or null (unknown); an expired
    /// shift counts as open.
    /// </summary>
    private static bool? ShiftOpenFromSnapshot()
    {
        if (string.Equals(_snap.ShiftText, "ЗАКРЫТА", StringComparison.OrdinalIgnoreCase))
            return false;
        if (string.Equals(_snap.ShiftText, "ОТКРЫТА", StringComparison.OrdinalIgnoreCase) || _snap.IsShiftExpired24h)
            return true;
        return null;
    }

    /// <summary>
    /// One formatter for every poll outcome: state, done and deferred in invariant culture, plus
    /// the cleaned note.
    /// </summary>
    private static string Kkm(string state, int done, int deferred, string note) =>
        $"KKTKKM:state={state}|done={done.ToString(CultureInfo.InvariantCulture)}"
        + $"|deferred={deferred.ToString(CultureInfo.InvariantCulture)}|note={Clean(note)}";

    /// <summary>Состояние сервиса ККМ для MARS: настройки, токен, архив и очередь по кассе.</summary>
    private static async Task<string> KkmStatusAsync()
    {
        var kkm = new KkmService(Log);
        // Settings are read fresh on each call, so a change made by kkm-set is visible here at
        // once.
        var settings = KkmServiceSettingsStore.Load();

        // Подключённая касса важнее запомненной.
        var live = _facade != null && _snap.IsConnected
            ? KkmService.IdentityFromSnapshot(_snap)
            : null;
        // A remembered register is used only when no live identity exists, so the reply may
        // describe a register that is not connected now.
        var kkt = live ?? KkmService.RememberedIdentity();
        string rnm = kkt?.Rnm ?? "";

        // Initial token flag from the vault lookup. For the online path it is replaced below by
        // whether credentials could be built.
        bool hasToken = rnm.Length > 0 && KkmService.HasToken(rnm);
        string state;
        string note;
        // First decision: off, notoken or online. The online state is then replaced by what the
        // service itself reports.
        if (!settings.KkmApiEnabled)
        {
            state = "off";
            note = "опрос задач сервиса ККМ выключен";
        }
        else if (kkt == null)
        {
            state = "notoken";
            note = "касса ещё не запомнена — нужен ночной прогон с подключённой ККМ или lite-migrate";
        }
        else
        {
            state = "online";
            note = "";
        }
        if (state == "online" && kkt != null)
        {
            var creds = kkm.BuildCredentials(kkt, allowCreate: false);
            hasToken = creds != null;
            if (creds == null)
            {
                state = kkm.State;
                note = kkm.Note;
            }
            else
            {
                // Peek errors become state=error with the message instead of failing the whole
                // command.
                try { await kkm.PeekAsync(creds, CancellationToken.None); state = kkm.State; note = kkm.Note; }
                catch (Exception ex) { state = "error"; note = "сервис недоступен: " + ex.Message; }
            }
            // The incomplete-archive warning is put in front of the note.
            if (KkmService.IsArchiveIncomplete(kkt.Rnm))
                note = "архив за вчера неполный; " + note;
        }

        var sb = new StringBuilder("KKTKKM:state=").Append(state);
        sb.Append("|token=").Append(hasToken ? '1' : '0');
        sb.Append("|rnm=").Append(Clean(rnm));
        sb.Append("|inn=").Append(Clean(kkt?.Inn));
        sb.Append("|enabled=").Append(settings.KkmApiEnabled ? '1' : '0');
        // archive, deferred and pending are filled only when an RNM is known; otherwise they are
        // empty or 0.
        sb.Append("|archive=").Append(rnm.Length > 0
            ? KkmService.LatestArchiveDay(rnm)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? ""
            : "");
        sb.Append("|deferred=").Append(rnm.Length > 0 ? KkmService.CountDeferredCorrections(rnm) : 0);
        sb.Append("|pending=").Append(rnm.Length > 0 ? KkmService.CountPending(rnm) : 0);
        sb.Append("|note=").Append(Clean(note));
        return sb.ToString();
    }

    /// <summary>Перенос настроек и очереди «КТО ККТ Lite» — только по явной команде.</summary>
    private static Task<string> LiteMigrateAsync(Action<string> progress)
    {
        progress("Переношу данные «КТО ККТ Lite» в модуль ККТ…");
        // Runs synchronously on the caller's thread; the result is wrapped with Task.FromResult.
        var result = LiteMigration.Migrate(Log);
        var sb = new StringBuilder("KKTMIGRATE:result=").Append(result.Code);
        sb.Append("|token=").Append(result.Token ? '1' : '0');
        sb.Append("|days=").Append(result.Days.ToString(CultureInfo.InvariantCulture));
        sb.Append("|pending=").Append(result.Pending.ToString(CultureInfo.InvariantCulture));
        sb.Append("|settings=").Append(Clean(string.Join(",", result.SettingsMoved)));
        // Настройки Lite — чтобы MARS перенёс их в параметры модуля ККТ.
        if (result.Settings is { } liteSettings)
        {
            sb.Append("|night=").Append(liteSettings.NightRunEnabled ? '1' : '0');
            sb.Append("|shutdown=").Append(liteSettings.NightShutdownEnabled ? '1' : '0');
            sb.Append("|kkm=").Append(liteSettings.KkmApiEnabled ? '1' : '0');
            sb.Append("|rnm=").Append(Clean(result.Rnm));
        }
        sb.Append("|note=").Append(Clean(string.Join("; ", result.Notes)));
        // No info message when there was nothing to migrate ("nolite").
        if (result.Code != "nolite")
            Info("ККМ: перенос данных Lite — " + result.Code);
        return Task.FromResult(sb.ToString());
    }

    /// <summary>Убрать код от туалета из клише ККМ по команде MARS (та же запись, что кнопка в модуле).</summary>
    private static async Task<string> ToiletRemoveAsync(Action<string> progress)
    {
        var facade = _facade;
        if (facade == null)
            return NotConnected();
        progress("Убираю код от туалета из клише ККМ…");
        var (outcome, message) = await Task.Run(() => KktChecks.TryRemoveToiletCodeFromCliche(facade.Service, Log));
        Info($"ККМ (MARS): код от туалета — {outcome}: {message}");
        // Both Removed and NotFound count as success, so repeating the command is harmless.
        bool ok = outcome is KktChecks.ToiletCodeWriteResult.Removed or KktChecks.ToiletCodeWriteResult.NotFound;
        if (!ok)
            return Err(message);

        // Запомненный код снимается из настроек модуля.
        try
        {
            var store = new AppSettingsStore("EvvoDex");
            // The remembered code is cleared through a read-modify-write update. A failure is only
            // logged, and the reply still reports the device change.
            store.Update(settings => { settings.ToiletCode = null; return true; });
        }
        catch (Exception ex)
        {
            _kktLog.WriteLine("Save ToiletCode EX: " + ex.Message);
        }
        return Ok(message);
    }

    /// <summary>Настройки сервиса ККМ из MARS: «enabled=0|1» и/или «env=prod|test».</summary>
    private static async Task<string> KkmSetAsync(string value)
    {
        // Every pair is validated before any write, and an unknown key aborts the whole change. A
        // repeated key keeps its last value; for example "enabled=1 enabled=0" turns polling off.
        var pairs = ParsePairs(value, out string? error);
        if (error != null)
            return Err(error);
        if (pairs.Count == 0)
            return Err("нечего менять. Ожидается kkm-set enabled=0|1 env=prod|test.");

        bool? enabled = null;
        string? env = null;
        foreach (var (key, val) in pairs)
        {
            switch (key)
            {
                case "enabled":
                    if (!TryBool(val, out bool on))
                        return Err("enabled=" + val + ": ожидается 0 или 1.");
                    enabled = on;
                    break;
                case "env":
                    // The server name is lower-cased and only "prod" or "test" are accepted.
                    string server = val.ToLowerInvariant();
                    if (server != "prod" && server != "test")
                        return Err("env=" + val + ": ожидается prod или test.");
                    env = server;
                    break;
                default:
                    return Err($"неизвестный ключ «{key}». Допустимы enabled и env. Ничего не изменено.");
            }
        }
        // A false from Update means the settings file could not be read or written, and nothing is
        // applied.
        if (!KkmServiceSettingsStore.Update(s =>
        {
            if (enabled.HasValue)
                s.KkmApiEnabled = enabled.Value;
            if (env != null)
                s.KkmApiEnvironment = env;
            return true;
        }))
            return Err("kkm-service.json не прочитан или не записан — ничего не изменено.");
        Info("Сервис ККМ (MARS): " + (enabled.HasValue ? "опрос " + (enabled.Value ? "включён" : "выключен") : "")
             + (env != null ? " сервер " + env : ""));
        // The open window reloads asynchronously, and the reply is a fresh status built from the
        // settings just written.
        RefreshWindow(w => w.ReloadKkmService());
        return await KkmStatusAsync();
    }

    /// <summary>Токен сервиса ККМ для MARS — по подключённой кассе или по последней запомненной.</summary>
    private static string KkmTokenGet()
    {
        var kkt = _facade != null && _snap.IsConnected
            ? KkmService.IdentityFromSnapshot(_snap)
            : null;
        // The live register wins over the remembered one, as in KkmStatusAsync.
        kkt ??= KkmService.RememberedIdentity();
        if (kkt == null)
            return "KKTTOKEN:rnm=|token=|note=" + Clean("касса ещё не запомнена — нужен ночной прогон с подключённой ККМ или lite-migrate");
        // A token is never created here. Without a stored token the reply has an empty token and
        // the service note.
        string? token = new KkmService(Log).ResolveToken(kkt.Rnm, allowCreate: false, out var note, out _);
        if (token == null)
            return "KKTTOKEN:rnm=" + Clean(kkt.Rnm) + "|token=|note=" + Clean(note);
        // Only the short hash is logged, while the token itself goes into the reply.
        Info($"Сервис ККМ (MARS): токен кассы РНМ {kkt.Rnm} выдан в MARS (…{ShortHash(token)}).");
        return $"KKTTOKEN:rnm={Clean(kkt.Rnm)}|token={token}|hash={ShortHash(token)}";
    }

    /// <summary>Запись токена: «&lt;РНМ&gt;|&lt;токен&gt;[|force=1]»; уже сохранённый другой токен заменяется только с force=1.</summary>
    private static string KkmTokenSet(string value)
    {
        // Parts are trimmed. Example: "<RNM>|<token>|force=1" replaces a different stored token.
        // "force = 1" is accepted because spaces are removed before comparing.
        var parts = value.Split('|', StringSplitOptions.TrimEntries);
        if (parts.Length < 2)
            return Err("ожидается kkm-token-set|<РНМ>|<токен>[|force=1].");
        string rnm = parts[0];
        string token = parts[1];
        bool force = parts.Length > 2
            && parts.Skip(2).Any(p => string.Equals(p.Replace(" ", ""), "force=1", StringComparison.OrdinalIgnoreCase));
        // Extra parts are refused only when none of them is force=1; when one is, the others are
        // not checked.
        if (parts.Length > 2 && !force)
            return Err($"не понял «{string.Join("|", parts.Skip(2))}». Допустимо только force=1.");
        // The RNM must be 1 to 20 ASCII digits.
        if (rnm.Length is < 1 or > 20 || !rnm.All(char.IsAsciiDigit))
            return Err($"РНМ «{rnm}» — ожидаются только цифры (обычно 16).");
        if (!KkmService.IsValidToken(token))
            return Err("токен пустой, короче 8 символов, длиннее 512 или с пробелами — скопируйте его целиком.");

        // A vault error stops the command before anything is written, so an unreadable vault never
        // gets overwritten.
        var readResult = KkmTokenVault.TryRead(rnm, out var stored, out var storeNote, "EvvoDex");
        if (readResult == KkmTokenVault.ReadResult.Error)
            return Err($"хранилище токенов Windows недоступно ({storeNote}) — токен не записан.");
        // A different stored token is replaced only with force; the error shows just its last four
        // characters.
        if (readResult == KkmTokenVault.ReadResult.Found && stored != token && !force)
            return Err($"у кассы РНМ {rnm} уже сохранён другой токен (…{Tail4(stored)}) — чтобы заменить, повторите с force=1");
        // The vault is written only when the stored value differs, so repeating the same token is
        // a no-op there.
        if (stored != token)
        {
            if (!KkmTokenVault.Write(rnm, token, out var writeNote))
                return Err($"токен не записался в хранилище Windows ({writeNote}).");
            Info($"Сервис ККМ (MARS): токен кассы РНМ {rnm} записан (…{Tail4(token)})"
                 + (stored != null ? ", прежний заменён" : "") + ".");
        }
        // The fingerprint is recorded even when the vault already held this token, and the result
        // of this update is not checked.
        KkmServiceSettingsStore.Update(s =>
        {
            s.KkmApiTokenHashes[rnm] = KkmService.TokenFingerprint(rnm, token);
            return true;
        });
        RefreshWindow(w => w.ReloadKkmService());
        // The reply carries the short hash, not the token.
        return $"KKTTOKEN:result=ok|rnm={Clean(rnm)}|hash={ShortHash(token)}";

        // Returns the last four characters, or the whole string when it is four characters or
        // shorter.
        static string Tail4(string t) => t.Length > 4 ? t[^4..] : t;
    }

    /// <summary>Хэш токена для лога и ответа: узнать один и тот же токен можно до первых символов.</summary>
    private static string ShortHash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)))[..8];

    // === Настройки окна ККТ: AppSettings модуля ===
    private static string SettingsGet()
    {
        // A failed read of the settings returns an error instead of showing defaults.
        var s = new AppSettingsStore("EvvoDex").Load();
        if (s.IsReadFailure)
            return Err("settings.json модуля не прочитался.");
        var sb = new StringBuilder("KKTSET:");
        sb.Append("autoconnect=").Append(s.AutoConnectOnStartup ? '1' : '0');
        sb.Append("|tray=").Append(s.MinimizeToTray ? '1' : '0');
        sb.Append("|traynotify=").Append(s.TrayNotifications ? '1' : '0');
        // Only the exact value "IP" reports ip; any other stored mode is shown as usb.
        sb.Append("|mode=").Append(s.LastConnectionMode == "IP" ? "ip" : "usb");
        sb.Append("|ip=").Append(Clean(s.LastIpAddress));
        sb.Append("|port=").Append(s.LastIpPort.ToString(CultureInfo.InvariantCulture));
        sb.Append("|com=").Append(Clean(s.LastComPort));
        // auto means no theme chosen; otherwise "Dark" (any case) reports dark and everything else
        // light.
        sb.Append("|theme=").Append(!s.ThemeChosen ? "auto"
            : string.Equals(s.Theme, "Dark", StringComparison.OrdinalIgnoreCase) ? "dark" : "light");
        return sb.ToString();
    }

    /// <summary>Тело: «ключ=значение» через пробел, «|», «;» или «,». Неизвестные ключи — ошибка команды.</summary>
    private static string SettingsSet(string value)
    {
        // All pairs are checked first and collected as setters. The setters are applied in one
        // Update at the end, so one bad pair leaves every setting unchanged.
        var pairs = ParsePairs(value, out string? error);
        if (error != null)
            return Err(error);
        if (pairs.Count == 0)
            return Err("нечего менять. Ключи: autoconnect, tray, traynotify, mode, ip, port, com, theme.");

        var changes = new List<Action<AppSettings>>();
        foreach (var (key, val) in pairs)
        {
            switch (key)
            {
                case "autoconnect":
                case "tray":
                case "traynotify":
                    if (!TryBool(val, out bool b))
                        return Err($"{key}={val}: ожидается 0 или 1. Ничего не изменено.");
                    // The flag captured is the one parsed in this iteration, so each setter
                    // applies its own value.
                    changes.Add(key == "autoconnect" ? s => s.AutoConnectOnStartup = b
                        : key == "tray" ? s => s.MinimizeToTray = b
                        : s => s.TrayNotifications = b);
                    break;
                case "mode":
                    string m = val.ToLowerInvariant();
                    if (m != "usb" && m != "ip")
                        return Err($"mode={val}: ожидается usb или ip. Ничего не изменено.");
                    // Stored values are "IP" or "USB", matching what SettingsGet reads back.
                    changes.Add(s => s.LastConnectionMode = m == "ip" ? "IP" : "USB");
                    break;
                case "ip":
                    // An empty value clears the address (null); any other value must parse as an
                    // IP address.
                    if (val.Length > 0 && !System.Net.IPAddress.TryParse(val, out _))
                        return Err($"ip={val}: это не IP-адрес. Ничего не изменено.");
                    changes.Add(s => s.LastIpAddress = val.Length > 0 ? val : null);
                    break;
                case "port":
                    // Ports 1–65535 in invariant culture; for example "0" or "70000" is refused.
                    if (!int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port) || port is < 1 or > 65535)
                        return Err($"port={val}: ожидается число 1–65535. Ничего не изменено.");
                    changes.Add(s => s.LastIpPort = port);
                    break;
                case "com":
                    string com = val.ToUpperInvariant();
                    // Example: "com5" becomes "COM5". "COM" alone or "COMX" fails because the part
                    // after "COM" must be a number. An empty value clears the port.
                    if (com.Length > 0 && (!com.StartsWith("COM", StringComparison.Ordinal)
                                           || !int.TryParse(com[3..], out _)))
                        return Err($"com={val}: ожидается COM1, COM5 и т. п. Ничего не изменено.");
                    changes.Add(s => s.LastComPort = com.Length > 0 ? com : null);
                    break;
                case "theme":
                    string th = val.ToLowerInvariant();
                    if (th is not ("light" or "dark" or "auto"))
                        return Err($"theme={val}: ожидается light, dark или auto. Ничего не изменено.");
                    changes.Add(s =>
                    {
                        // "auto" clears ThemeChosen and also sets Theme to "Light".
                        s.ThemeChosen = th != "auto";
                        s.Theme = th == "dark" ? "Dark" : "Light";
                    });
                    break;
                default:
                    return Err($"неизвестный ключ «{key}». Допустимы autoconnect, tray, traynotify, mode, ip, port, com, theme. Ничего не изменено.");
            }
        }
        var store = new AppSettingsStore("EvvoDex");
        // A false from Update means nothing was saved, which matches the "nothing changed" promise
        // of the error.
        if (!store.Update(s =>
        {
            foreach (var apply in changes)
                apply(s);
            return true;
        }))
            return Err("settings.json модуля не прочитался или не записался — ничего не изменено.");
        Info("ККМ (MARS): настройки окна ККТ изменены — " + string.Join(", ", pairs.Select(p => p.Key + "=" + p.Value)));
        // The window reload is posted, and the reply is read back from the stored file.
        RefreshWindow(w => w.ReloadSettings());
        return SettingsGet();
    }

    /// <summary>
    /// Splits the body into key=value pairs; keys are lower-cased, values trimmed with their case
    /// kept.
    /// </summary>
    private static List<KeyValuePair<string, string>> ParsePairs(string value, out string? error)
    {
        error = null;
        var pairs = new List<KeyValuePair<string, string>>();
        // Space, "|", ";" and "," all separate pairs, so a value cannot contain any of them.
        // Example: "tray=1;port=5555" gives ("tray","1") and ("port","5555").
        foreach (var token in value.Split([' ', '|', ';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int eq = token.IndexOf('=');
            // A token without "=", or starting with it (such as "=1"), stops parsing. The partial
            // list is returned with an error, and callers check the error first.
            if (eq <= 0)
            {
                error = $"не понял «{token}»: ожидается ключ=значение. Ничего не изменено.";
                return pairs;
            }
            pairs.Add(new KeyValuePair<string, string>(token[..eq].Trim().ToLowerInvariant(), token[(eq + 1)..].Trim()));
        }
        return pairs;
    }

    /// <summary>
    /// Accepts "0", "1", and "true"/"false" in any case. Anything else, such as "yes", returns
    /// false.
    /// </summary>
    private static bool TryBool(string v, out bool b)
    {
        // The value is true only for "1" or "true"; it is meaningful only when the method returns
        // true.
        b = v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        return v == "0" || v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)
               || v.Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Обновить открытое окно ККТ в его потоке; ошибки — только в журнал.</summary>
    private static void RefreshWindow(Action<KktWindow> action)
    {
        try
        {
            // Without an open window there is nothing to refresh.
            if (KktHost.Window is not KktWindow w)
                return;
            // On the UI thread the action runs at once. Otherwise it is posted with BeginInvoke
            // and runs later, possibly after the reply has been sent.
            if (w.Dispatcher.CheckAccess())
                action(w);
            else
                w.Dispatcher.BeginInvoke(() =>
                {
                    // Errors inside the posted action are swallowed because they occur on the UI
                    // thread after this method has returned.
                    try { action(w); }
                    catch { }
                });
        }
        catch (Exception ex)
        {
            // Errors while finding or posting to the window are only logged, so a settings command
            // never fails because of the window.
            _kktLog.WriteLine("RefreshWindow EX: " + ex.Message);
        }
    }
}
