/*
 * Serialises every call into a single COM-hosted fiscal-register driver object, which is created
 * lazily and shared by all calls on one instance. Connect, probe, ping and constant lookups all
 * pass through a one-slot semaphore whose re-entry count is tracked per async flow, so nested
 * calls on the same flow do not block themselves. Connection state (IsConnected, ConnectedComPort,
 * LastEndpoint, ConnectedBaudRate) is written by the connect paths, and Reconnect reads it back.
 * Error code, text and stage are captured from the driver and raised through an event. Dispose
 * marks the instance first, so new outer entries are refused, and then releases the driver under
 * the gate, waiting on a background task if the gate stays busy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvvoDex.Utils;

namespace EvvoDex.Services
{
    public sealed class AtolFptr10Service : IDisposable
    {
        /// <summary>
        /// The single driver instance, set by CreateIfNeededCore and set back to null only in
        /// DisposeCore; every read of it is expected to happen while the gate is held.
        /// </summary>
        object? _fptr;               // AddIn.Fptr10
        bool _disposed;
        /// <summary>
        /// Nesting counter for SuspendPolling: each returned handle adds one, and disposing that
        /// handle subtracts one.
        /// </summary>
        int _pollingSuspendCount;

        int _lastErrorCode;
        /// <summary>
        /// Set at the start of Dispose and read from other threads in ThrowIfDisposeRequested, so
        /// it is volatile; it makes new outer gate entries fail while nested ones continue.
        /// </summary>
        volatile bool _disposeRequested;

        /// <summary>
        /// UTC ticks when the outermost gate entry began; 0 means the gate is free. The other field
        /// is refreshed on every entry, including nested ones.
        /// </summary>
        long _opStartedTicks;
        long _opActivityTicks;

        /// <summary>
        /// Registry of all undisposed instances, used only as a key set; an instance stays
        /// referenced here until DisposeCore removes it.
        /// </summary>
        private static readonly ConcurrentDictionary<AtolFptr10Service, byte> _live = new();

        /// <summary>
        /// LINQ Max over nullable values skips the nulls, so the result is null when no instance is
        /// registered or none holds its gate; otherwise it is the largest idle time.
        /// </summary>
        public static TimeSpan? LongestStalledOperation
            => _live.Keys.Select(s => s.CurrentOperationIdle).Max();

        /// <summary>
        /// How long Dispose blocks the caller before it hands the release to a background task.
        /// </summary>
        private static readonly TimeSpan DisposeWaitTimeout = TimeSpan.FromSeconds(10);

        public static readonly TimeSpan BlockErrorLifetime = TimeSpan.FromMinutes(30);

        /// <summary>
        /// How long that background task waits for the gate before it logs and gives up, leaving
        /// the connection open.
        /// </summary>
        private static readonly TimeSpan BackgroundDisposeTimeout = TimeSpan.FromMinutes(2);

        private readonly SemaphoreSlim _deviceGate = new(1, 1);
        /// <summary>
        /// Re-entry depth for the current async flow; it flows into Task.Run and awaited
        /// continuations, which is how RunLockedAsync work can call WithDeviceLock without
        /// deadlocking.
        /// </summary>
        private readonly AsyncLocal<int> _deviceGateReentry = new();

        /// <summary>
        /// Последняя заданная скорость — для переподключения после обрыва связи.
        /// </summary>
        public int ConnectedBaudRate { get; private set; } = 115200;

        internal KktChecks.ShiftLogDedup ShiftLogState { get; } = new();

        public string LastErrorText { get; internal set; } = "";

        string _lastErrorStage = "";

        public AtolFptr10Service()
        {
            // Registers the new instance so LongestStalledOperation can see it.
            _live.TryAdd(this, 0);
        }

        public bool IsConnected { get; private set; }
        public string? ConnectedComPort { get; private set; }

        public int LastErrorCode 
        { 
            get => _lastErrorCode; 
            internal set 
            { 
                _lastErrorCode = value; 
                // A zero code clears the timestamp, and any other code stamps the current local
                // time, which RecentErrorCode then measures against.
                LastErrorAt = value == 0 ? null : DateTime.Now; 
            } 
        }

        public DateTime? LastErrorAt { get; private set; }

        /// <summary>
        /// Код последней ошибки, но только если она свежая. Окно — <see cref="BlockErrorLifetime"/>.
        /// Исторические ошибки не должны блокировать задачи через сутки после сбоя.
        /// </summary>
        public int RecentErrorCode
        {
            get
            {
                // Example: an error set 29 minutes ago is returned, but at exactly 30 minutes the
                // >= test returns 0. It also returns 0 when no error has been stamped.
                if (LastErrorAt is not { } at || DateTime.Now - at >= BlockErrorLifetime)
                    return 0;
                return _lastErrorCode;
            }
        }

        /// <summary>Текст проверки/этапа, на котором случилась последняя ошибка.</summary>
        public string LastErrorStage
        {
            get => _lastErrorStage;
            internal set
            {
                _lastErrorStage = value ?? "";
                // The event fires only when a nonzero code is already stored, so the code and text
                // must be set before the stage, as CaptureLastError does.
                if (_lastErrorCode != 0)
                {
                    try { ErrorRecorded?.Invoke(_lastErrorCode, LastErrorText, _lastErrorStage); }
                    catch { /* подписчик не должен ронять драйвер */ }
                }
            }
        }

        /// <summary>
        /// Ошибка зафиксирована: код, текст и этап. <see cref="LastErrorStage"/> может прийти
        /// и пустым.
        /// </summary>
        public event Action<int, string, string>? ErrorRecorded;

        /// <summary>
        /// Снимает errorCode / errorDescription с драйвера. ОБЯЗАТЕЛЬНО под gate.
        /// Любое исключение здесь проглатывается — это диагностика, она не имеет права
        /// ронять проверку.
        /// </summary>
        internal void CaptureLastError(string stage)
        {
            try
            {
                if (_fptr == null) return;
#pragma warning disable CS0618
                dynamic fptr = _fptr!;
#pragma warning restore CS0618
                // Both values are read from the driver's last call, so this must run right after
                // the failing call and before any other driver call.
                int code = (int)fptr.errorCode();
                string desc = (string)fptr.errorDescription() ?? "";
                LastErrorCode = code;
                LastErrorText = desc;
                // Set last on purpose: assigning the stage is what raises ErrorRecorded, with the
                // code and text just stored.
                LastErrorStage = stage ?? "";
            }
            catch { }
        }

        public string? LastCloseShiftBlockReason { get; internal set; }

        /// <summary>Живой COM-объект. Только под gate.</summary>
        internal object Fptr => _fptr ?? throw new InvalidOperationException("Fptr не создан. Сначала подключись.");

        public static Action<string>? DiagnosticLog { get; set; }

        /// <summary>
        /// The delegate is static, so one sink receives diagnostics from every instance.
        /// </summary>
        static void WriteDiag(string line)
        {
            try { DiagnosticLog?.Invoke(line); }
            catch { /* лог никогда не роняет драйвер */ }
        }

        // ---------------- Dispose ----------------

        public void Dispose()
        {
            // A second call returns at once, even while the first is still waiting for the gate in
            // the background.
            if (_disposed || _disposeRequested) return;
            // Set before waiting, so other flows that try an outer entry get
            // ObjectDisposedException instead of queueing behind the dispose.
            _disposeRequested = true;
            GC.SuppressFinalize(this);

            // Called from inside a gated operation on this same flow: waiting on the one-slot
            // semaphore would deadlock, so the release happens directly under the gate already
            // held.
            if (_deviceGateReentry.Value > 0)
            {
                DisposeCore();
                return;
            }

            if (_deviceGate.Wait(DisposeWaitTimeout))
            {
                try { DisposeCore(); }
                finally { ReleaseGate(); }
            }
            else
            {
                // The caller does not wait for this task. Until it runs, _disposed stays false and
                // the driver stays open.
                Task.Run(() =>
                {
                    if (!_deviceGate.Wait(BackgroundDisposeTimeout))
                    {
                        WriteDiag($"AtolFptr10Service.Dispose: драйвер занят дольше " +
                                  $"{BackgroundDisposeTimeout.TotalMinutes:0} мин — связь не закрыта, бросаю ожидание");
                        return;
                    }
                    try { DisposeCore(); }
                    finally { ReleaseGate(); }
                });
            }
        }

        /// <summary>
        /// Само освобождение связи — без gate. Вызывающий берёт gate сам.
        /// </summary>
        void DisposeCore()
        {
            // Guards against a second release when Dispose and a nested path both reach here.
            if (_disposed) return;

            // The session is closed before the COM reference is dropped, so the device sees a
            // normal close.
            SafeCloseCore();

            try
            {
                dynamic fptr = _fptr!;
                if (fptr != null)
                {
#pragma warning disable CS0618
                    // Drops all runtime references to the COM object; any failure is ignored so
                    // that the fields below are still reset.
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(fptr);
#pragma warning restore CS0618
                }
            }
            catch { /* ignore */ }

            _fptr = null;
            _disposed = true;

            // After this the instance no longer counts in LongestStalledOperation.
            _live.TryRemove(this, out _);
        }

        /// <summary>
        /// Освобождает gate; <c>ObjectDisposedException</c> проглатывается.
        /// </summary>
        void ReleaseGate()
        {
            // A release error of this type is swallowed, so a finally block cannot replace an
            // exception that is already in flight.
            try { _deviceGate.Release(); }
            catch (ObjectDisposedException) { }
        }

        // ---------------- Auto connect / Connect ----------------

        /// <summary>
        /// Перебирает все доступные COM-порты, пытаясь подключиться
        /// к ККТ с заданной скоростью baudRate.
        /// 
        /// Сначала пробует последний удачный COM (savedComPort), потом
        /// все остальные из перечня.
        /// 
        /// Возвращает true при успешном подключении, false если ни один
        /// порт не подошёл.
        /// </summary>
        public bool AutoConnect(Action<string> log, string? savedComPort, int baudRate, IEnumerable<string> blacklist)
            => WithDeviceLock(() => AutoConnectCore(log, savedComPort, baudRate, blacklist));

        public bool ConnectOnPort(Action<string> log, string com, int baudRate = 115200)
            => WithDeviceLock(() =>
            {
                // A disposed instance throws here rather than being turned into false by the catch
                // in TryConnectOnPortCore.
                ThrowIfDisposed();
                // Запоминаем параметры до коннекта — reconnect должен вести себя так же,
                // даже если сам коннект упадёт по пути.
                ConnectedBaudRate = baudRate;
                // The port name is normalised, so " com3 " is stored and logged as "COM3", the
                // same form that Reconnect later reuses.
                return TryConnectOnPortCore(log, NormalizeCom(com), baudRate);
            });

        /// <summary>
        /// Подключение к ККТ по IP-адресу (TCP/IP).
        /// </summary>
        /// <param name="log">Лог</param>
        /// <param name="ipAddress">IP-адрес (например "192.168.9.199")</param>
        /// <param name="port">TCP-порт (обычно 5555)</param>
        public bool ConnectByIp(Action<string> log, string ipAddress, int port)
            => WithDeviceLock(() => ConnectByIpCore(log, ipAddress, port));

        /// <summary>
        /// Проба ККТ по сети — «открылось и закрылось». Модель и серийный номер читаются
        /// запросом <c>LIBFPTR_DT_STATUS</c> после открытия.
        /// Возвращает поля LibFptr или <c>null</c>, если хост недоступен / устройство не отвечает как ККМ.
        /// </summary>
        public (string Model, string Serial)? ProbeByIp(Action<string> log, string ipAddress, int port)
            => WithDeviceLock(() => ProbeByIpCore(log, ipAddress, port));

        // ---------------- Disconnect / Reconnect / Ping ----------------

        // Это не освобождение объекта — гасится только COM-сессия.
        public void Disconnect()
            => WithDeviceLock(SafeCloseCore);

        /// <summary>
        /// Куда подключаемся. Для COM — просто номер порта, для TCP — <c>"TCP:{ip}:{port}"</c>.
        /// TCP нельзя переподключить только по номеру порта: <c>LIBFPTR_SETTING_PORT</c>
        /// остаётся <c>PORT_TCPIP</c>, а живой адрес лежит в <c>LIBFPTR_SETTING_IPADDRESS</c>
        /// / <c>LIBFPTR_SETTING_IPPORT</c> — узнать его обратно из драйвера без лишних констант
        /// дешевле на своей строке.
        /// </summary>
        public string? LastEndpoint { get; private set; }

        /// <summary>
        /// Переподключает к <see cref="LastEndpoint"/> — тому же COM-порту или TCP-хосту, к которому
        /// подключались с <see cref="ConnectOnPort"/> / <see cref="ConnectByIp"/>, без нового перебора
        /// и поиска по сети.
        /// </summary>
        public bool Reconnect(Action<string> log)
            => WithDeviceLock(() =>
            {
                // Read from a property that a failed connect leaves unchanged, so this points at
                // the last endpoint that opened successfully.
                var endpoint = LastEndpoint;
                if (string.IsNullOrEmpty(endpoint)) return false;

                // The old session is closed first, because the connect paths reuse the same driver
                // object and overwrite its settings.
                SafeCloseCore();
                log($"Переподключение к {endpoint}…");

                if (endpoint.StartsWith("TCP:", StringComparison.OrdinalIgnoreCase))
                {
                    // "TCP:{ip}:{port}" — порт всегда число, в IP двоеточий быть не может.
                    var parts = endpoint.Split(':');
                    // "TCP:{ip}:5555" splits into three parts, "TCP", the IP and "5555"; any other
                    // count or a non-numeric port returns false without trying to connect.
                    return parts.Length == 3
                        && int.TryParse(parts[2], out var port)
                        && ConnectByIpCore(log, parts[1], port);
                }

                // Anything not prefixed "TCP:" is taken as a COM port name and reopened at the
                // last baud rate that was set.
                return TryConnectOnPortCore(log, endpoint, ConnectedBaudRate);
            });

        /// <summary>
        /// Быстрый ping — проверка связи через LIBFPTR_PARAM_DATA_TYPE + LIBFPTR_DT_STATUS.
        /// Возвращает 0 если OK, 1 если не подключены, иначе код ошибки.
        /// </summary>
        public int Ping()
            => WithDeviceLock(() =>
            {
                // Returns early without touching the driver, so an instance that was never
                // connected answers 1.
                if (!IsConnected || _fptr == null) return 1;

                const int AttemptCount = 2;
                int lastRc = 0;
                for (int attempt = 0; attempt < AttemptCount; attempt++)
                {
                    try
                    {
                        dynamic fptr = Fptr;
                        fptr.setParam(GetConstIntCore("LIBFPTR_PARAM_DATA_TYPE"), GetConstIntCore("LIBFPTR_DT_STATUS"));
                        // queryData returning 0 counts as success; otherwise the driver's own
                        // error code becomes the result.
                        lastRc = (fptr.queryData() == 0) ? 0 : (int)fptr.errorCode();
                    }
                    catch
                    {
                        // An exception from the COM call is recorded as 2 and then classified like
                        // any device code.
                        lastRc = 2;
                    }

                    // Только чистая ошибка связи заслуживает второй попытки. Любой другой
                    // ответ устройства возвращаем сразу.
                    if (LibFptrErrors.Classify(lastRc) != KktErrorKind.Connection) return lastRc;
                    // Sleeps after each connection-class failure, including the last try, so two
                    // connection errors return after about one second in total.
                    Thread.Sleep(500);
                }
                return lastRc;
            });

        /// <summary>
        /// Закрывает COM-сессию после транспортного сбоя.
        /// </summary>
        public void CloseAfterConnectionLoss()
            => WithDeviceLock(SafeCloseCore);

        /// <summary>
        /// Сколько прошло с последней активности операции, держащей gate;
        /// <c>null</c>, если gate свободен.
        /// </summary>
        public TimeSpan? CurrentOperationIdle
        {
            get
            {
                // A zero start time means no operation holds the gate, so null is returned instead
                // of a duration.
                if (Interlocked.Read(ref _opStartedTicks) == 0) return null;
                var last = Interlocked.Read(ref _opActivityTicks);
                // Measured from the last gate entry (outer or nested), not from when the operation
                // began. Example: entered at 0 s, nested entry at 3 s, read at 10 s gives 7 s.
                return TimeSpan.FromTicks(DateTime.UtcNow.Ticks - last);
            }
        }

        /// <summary>
        /// Called only on gate entry, so a long single driver call shows a growing idle time.
        /// </summary>
        void TouchActivity()
            => Interlocked.Exchange(ref _opActivityTicks, DateTime.UtcNow.Ticks);

        /// <summary>
        /// Asynchronously closes the COM session if connected.
        /// </summary>
        public Task DisconnectAsync()
            => RunLockedAsync(() => { SafeCloseCore(); return true; });

        /// <summary>
        /// Выполняет операцию над драйвером в очереди <see cref="_deviceGate"/>:
        /// то же самое, что <see cref="WithDeviceLockAsync{T}"/>, плюс отмена ожидания.
        /// </summary>
        /// <typeparam name="T">Результат операции</typeparam>
        /// <param name="action">Операция над драйвером</param>
        /// <param name="ct">Отмена, пока задача ещё ждёт своей очереди</param>
        /// <returns>Результат операции</returns>
        public Task<T> RunLockedAsync<T>(Func<T> action, CancellationToken ct = default)
            => WithDeviceLockAsync(() => Task.Run(action, ct), ct);

        // Варианты без взятия gate: вызываются только под WithDeviceLock.

        bool AutoConnectCore(Action<string> log, string? savedComPort, int baudRate, IEnumerable<string> blacklist)
        {
            // Stored before any attempt, so Reconnect uses this rate even if every port fails.
            ThrowIfDisposed();
            ConnectedBaudRate = baudRate;
            log("=== AUTO CONNECT START ===");

            // Blank entries are dropped and the rest normalised the same way as port names, so the
            // lookup is case-insensitive and ignores whitespace.
            var blackset = (blacklist ?? Array.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(NormalizeCom)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // 1) пробуем последний известный
            if (!string.IsNullOrWhiteSpace(savedComPort))
            {
                // The saved port is tried even if it is on the blacklist; the blacklist filters
                // only the enumerated ports.
                var com = NormalizeCom(savedComPort);
                log($"Сначала пробую сохранённый порт: {com}");
                if (TryConnectOnPortCore(log, com, baudRate))
                    return true;
            }

            // 2) перебор остальных
            var ports = SerialPort.GetPortNames()
                .Select(NormalizeCom)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Example: the saved port failed and the system lists no ports, so the method returns
            // false here without further tries.
            if (ports.Count == 0)
            {
                log("COM-порты не найдены.");
                return false;
            }

            log($"Найденные COM: {string.Join(", ", ports)}");

            if (blackset.Count > 0)
            {
                var skipped = ports.Where(blackset.Contains).ToList();
                if (skipped.Count > 0)
                    log($"Пропущены по чёрному списку: {string.Join(", ", skipped)}");
                ports = ports.Where(p => !blackset.Contains(p)).ToList();
            }

            foreach (var p in ports)
            {
                // The saved port was already tried above, so it is skipped rather than opened a
                // second time.
                if (!string.IsNullOrWhiteSpace(savedComPort) &&
                    p.Equals(NormalizeCom(savedComPort), StringComparison.OrdinalIgnoreCase))
                    continue;

                if (TryConnectOnPortCore(log, p, baudRate))
                    return true;
            }

            log("❌ Не удалось подключиться ни к одному COM-порту.");
            return false;
        }

        /// <summary>
        /// Applies COM-port settings to the shared driver and opens it. Every failure, including a
        /// thrown one, closes the session and returns false, so a caller can move to the next port.
        /// </summary>
        bool TryConnectOnPortCore(Action<string> log, string com, int baudRate)
        {
            try
            {
                log($"Пробую {com} @ {baudRate}...");

                // Can throw if the COM class is not registered; the catch below logs that message
                // for this port.
                CreateIfNeededCore();

                // Параметры подключения
                dynamic fptr = Fptr;
                string MODEL = GetConstStringCore("LIBFPTR_SETTING_MODEL");
                string PORT = GetConstStringCore("LIBFPTR_SETTING_PORT");
                string COM_FILE = GetConstStringCore("LIBFPTR_SETTING_COM_FILE");
                string BAUDRATE = GetConstStringCore("LIBFPTR_SETTING_BAUDRATE");

                int MODEL_ATOL_AUTO = GetConstIntCore("LIBFPTR_MODEL_ATOL_AUTO");
                int PORT_COM = GetConstIntCore("LIBFPTR_PORT_COM");

                fptr.setSingleSetting(MODEL, MODEL_ATOL_AUTO);
                fptr.setSingleSetting(PORT, PORT_COM);
                fptr.setSingleSetting(COM_FILE, com);
                fptr.setSingleSetting(BAUDRATE, baudRate);

                // A nonzero return is a driver error code; its code and description are logged and
                // nothing is stored as connected.
                if (fptr.applySingleSettings() != 0)
                {
                    log($"applySingleSettings: {fptr.errorCode()} {fptr.errorDescription()}");
                    SafeCloseCore();
                    return false;
                }

                if (fptr.open() != 0)
                {
                    log($"open: {fptr.errorCode()} {fptr.errorDescription()}");
                    SafeCloseCore();
                    return false;
                }

                IsConnected = true;
                ConnectedComPort = com;
                // The endpoint is stored only after a successful open, so failed tries keep the
                // previous value for Reconnect.
                LastEndpoint = com;
                log($"✅ УСПЕХ: {com} @ {baudRate}");
                return true;
            }
            catch (Exception ex)
            {
                SafeCloseCore();
                log($"❌ {com}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Подключается к ККТ по IP-адресу через TCP/IP.
        /// Порт LibFptr устанавливается в PORT_TCPIP, далее настраиваются
        /// LIBFPTR_SETTING_IPADDRESS и LIBFPTR_SETTING_IPPORT.
        /// </summary>
        /// <param name="log">Лог.</param>
        /// <param name="ipAddress">IP-адрес (например, "192.168.9.199").</param>
        /// <param name="port">TCP-порт.</param>
        bool ConnectByIpCore(Action<string> log, string ipAddress, int port)
        {
            try
            {
                log($"Подключение по IP {ipAddress}:{port}...");

                CreateIfNeededCore();

                dynamic fptr = Fptr;
                string MODEL = GetConstStringCore("LIBFPTR_SETTING_MODEL");
                string PORT = GetConstStringCore("LIBFPTR_SETTING_PORT");
                string IP_ADDRESS = GetConstStringCore("LIBFPTR_SETTING_IPADDRESS");
                string IP_PORT = GetConstStringCore("LIBFPTR_SETTING_IPPORT");

                int MODEL_ATOL_AUTO = GetConstIntCore("LIBFPTR_MODEL_ATOL_AUTO");
                int PORT_TCPIP = GetConstIntCore("LIBFPTR_PORT_TCPIP");

                fptr.setSingleSetting(MODEL, MODEL_ATOL_AUTO);
                fptr.setSingleSetting(PORT, PORT_TCPIP);
                fptr.setSingleSetting(IP_ADDRESS, ipAddress);
                fptr.setSingleSetting(IP_PORT, port);

                if (fptr.applySingleSettings() != 0)
                {
                    log($"applySingleSettings: {fptr.errorCode()} {fptr.errorDescription()}");
                    SafeCloseCore();
                    return false;
                }

                if (fptr.open() != 0)
                {
                    log($"open: {fptr.errorCode()} {fptr.errorDescription()}");
                    SafeCloseCore();
                    return false;
                }

                IsConnected = true;
                // The same "TCP:{ip}:{port}" string is stored in both properties; Reconnect parses
                // it back by splitting on ':'.
                ConnectedComPort = $"TCP:{ipAddress}:{port}";
                LastEndpoint = ConnectedComPort;
                log($"✅ УСПЕХ: {ipAddress}:{port}");
                return true;
            }
            catch (Exception ex)
            {
                SafeCloseCore();
                log($"❌ IP {ipAddress}:{port}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Как <see cref="ConnectByIpCore"/>, но не оставляет открытого соединения:
        /// открыли, прочитали модель и серийник, закрыли.
        /// </summary>
        (string Model, string Serial)? ProbeByIpCore(Action<string> log, string ipAddress, int port)
        {
            try
            {
                // The same driver object as a real session is used, and the method ends by closing
                // it, so a probe leaves IsConnected false even if a session was open before.
                CreateIfNeededCore();

                dynamic fptr = Fptr;
                string MODEL = GetConstStringCore("LIBFPTR_SETTING_MODEL");
                string PORT = GetConstStringCore("LIBFPTR_SETTING_PORT");
                string IP_ADDRESS = GetConstStringCore("LIBFPTR_SETTING_IPADDRESS");
                string IP_PORT = GetConstStringCore("LIBFPTR_SETTING_IPPORT");

                int MODEL_ATOL_AUTO = GetConstIntCore("LIBFPTR_MODEL_ATOL_AUTO");
                int PORT_TCPIP = GetConstIntCore("LIBFPTR_PORT_TCPIP");

                fptr.setSingleSetting(MODEL, MODEL_ATOL_AUTO);
                fptr.setSingleSetting(PORT, PORT_TCPIP);
                fptr.setSingleSetting(IP_ADDRESS, ipAddress);
                fptr.setSingleSetting(IP_PORT, port);

                // Unlike the connect paths, setup and open failures are not logged here; they only
                // give null.
                if (fptr.applySingleSettings() != 0)
                {
                    SafeCloseCore();
                    return null;
                }

                if (fptr.open() != 0)
                {
                    SafeCloseCore();
                    return null;
                }

                // "-" is kept when the status query or a field read fails, so a device that opens
                // but does not answer still yields a tuple rather than null.
                string model = "-";
                string serial = "-";
                try
                {
                    // Модель и серийный номер читаются из одного запроса LIBFPTR_DT_STATUS.
                    int PARAM_MODEL_NAME = GetConstIntCore("LIBFPTR_PARAM_MODEL_NAME");
                    int PARAM_SERIAL_NUMBER = GetConstIntCore("LIBFPTR_PARAM_SERIAL_NUMBER");

                    fptr.setParam(GetConstIntCore("LIBFPTR_PARAM_DATA_TYPE"), GetConstIntCore("LIBFPTR_DT_STATUS"));
                    if ((int)fptr.queryData() == 0)
                    {
                        try { model = (string)fptr.getParamString(PARAM_MODEL_NAME); } catch { /* ignore */ }
                        try { serial = (string)fptr.getParamString(PARAM_SERIAL_NUMBER); } catch { /* ignore */ }
                    }
                }
                catch { /* ignore */ }

                // Closed after the reads; LastEndpoint is not changed, so Reconnect still targets
                // the previous connection.
                SafeCloseCore();
                log($"  Probe {ipAddress}:{port} → {model} / {serial}");
                return (model, serial);
            }
            catch
            {
                SafeCloseCore();
                return null;
            }
        }

        /// <summary>
        /// Безопасное закрытие: возможно нет соединений — не имеет значения.
        /// </summary>
        void SafeCloseCore()
        {
            try
            {
                if (_fptr != null)
                {
                    dynamic fptr = Fptr;
                    // Исключение/ошибка любая — пропускаем
                    fptr.close();
                }
            }
            catch { /* ignore */ }

            // The flags are cleared even when close throws or no driver exists. LastEndpoint is
            // left as it was so that Reconnect can still find the target.
            IsConnected = false;
            ConnectedComPort = null;
        }

        /// <summary>
        /// Creates the driver once and reuses it afterwards. It throws ObjectDisposedException
        /// after disposal, and InvalidOperationException when neither the ProgID nor the type name
        /// resolves.
        /// </summary>
        void CreateIfNeededCore()
        {
            ThrowIfDisposed();
            if (_fptr != null) return;

            // Looked up first by COM ProgID and then as a .NET type name; either result is
            // instantiated the same way.
            var type = Type.GetTypeFromProgID("AddIn.Fptr10") ?? Type.GetType("AddIn.Fptr10, AddIn.Fptr10");
            if (type == null)
                throw new InvalidOperationException("Не найден COM AddIn.Fptr10. Проверь установку ДТО10 x86.");

            _fptr = Activator.CreateInstance(type);
            // The creating thread's id and COM apartment are logged, because a COM object's
            // threading depends on the apartment that created it.
            var t = Thread.CurrentThread;
            WriteDiag($"AddIn.Fptr10 создан: поток {t.ManagedThreadId}, апартамент {t.GetApartmentState()}");
        }

        // ---------------- Gate ----------------

        public T WithDeviceLock<T>(Func<T> action)
        {
            // Outermost entries block until the semaphore is free; nested entries on the same flow
            // only increase the counter.
            EnterDeviceGate();
            try { ThrowIfDisposed(); return action(); }
            finally { ExitDeviceGate(); }
        }

        /// <summary>
        /// Same pattern as the generic overload, for actions that return nothing; Disconnect and
        /// CloseAfterConnectionLoss use it.
        /// </summary>
        public void WithDeviceLock(Action action)
        {
            EnterDeviceGate();
            try
            {
                ThrowIfDisposed();
                action();
            }
            finally { ExitDeviceGate(); }
        }

        /// <summary>
        /// Async version of the gate. The re-entry value changed inside this async method is
        /// restored for the caller when it returns, while awaited work started from the action sees
        /// it.
        /// </summary>
        public async Task<T> WithDeviceLockAsync<T>(Func<Task<T>> action, CancellationToken ct = default)
        {
            // Nested on the same flow: the gate is already held, so the action runs with only a
            // depth increment, and the dispose-requested check is skipped.
            if (_deviceGateReentry.Value > 0)
            {
                _deviceGateReentry.Value++;
                TouchActivity();
                try { ThrowIfDisposed(); return await action().ConfigureAwait(false); }
                finally { _deviceGateReentry.Value--; }
            }
            else
            {
                ThrowIfDisposed();
                ThrowIfDisposeRequested();
                // Cancellation here throws before the gate is taken, so no release is owed.
                await _deviceGate.WaitAsync(ct).ConfigureAwait(false);
                _deviceGateReentry.Value = 1;
                TouchActivity();
                Interlocked.Exchange(ref _opStartedTicks, DateTime.UtcNow.Ticks);
                // Checked again after the wait, because a dispose may have finished while this
                // call was queued.
                try { ThrowIfDisposed(); return await action().ConfigureAwait(false); }
                finally
                {
                    // The async flow may resume on a different thread, so the depth is reset to 0
                    // here rather than decremented through ExitDeviceGate.
                    _deviceGateReentry.Value = 0;
                    Interlocked.Exchange(ref _opStartedTicks, 0);
                    try { _deviceGate.Release(); } catch (ObjectDisposedException) { }
                }
            }
        }

        // ---------------- Polling suspension ----------------

        sealed class ActionDisposable : IDisposable
        {
            /// <summary>
            /// The callback is cleared on the first Dispose, so it runs only once.
            /// </summary>
            Action? _dispose;
            public ActionDisposable(Action dispose) { _dispose = dispose; }
            /// <summary>
            /// Atomic swap: with two concurrent Dispose calls, only the one that gets the non-null
            /// delegate invokes it.
            /// </summary>
            public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
        }

        /// <summary>
        /// Временный запрет фонового опроса; снимается при Dispose возвращённого объекта.
        /// </summary>
        public IDisposable SuspendPolling()
        {
            // Each call raises the counter and needs its own Dispose; two overlapping suspensions
            // leave it at 1 after the first is disposed.
            Interlocked.Increment(ref _pollingSuspendCount);
            return new ActionDisposable(() =>
            {
                Interlocked.Decrement(ref _pollingSuspendCount);
            });
        }

        // ---------------- Константы LibFptr: под gate ----------------

        internal object GetConstObj(string name) => WithDeviceLock(() => GetConstObjCore(name));

        /// <summary>
        /// Константа без исключения на неподдерживаемом имени: вместо падения — <c>null</c>.
        /// </summary>
        internal object? TryGetConstObj(string name)
        {
            // Every failure becomes null, including "not connected" (Fptr throws when the driver
            // is missing) and a disposed instance.
            try { return GetConstObj(name); }
            catch { return null; }
        }

        /// <summary>
        /// The gated lookup followed by invariant conversion; it throws if the value is not
        /// numeric.
        /// </summary>
        internal int GetConstInt(string name)
            => Convert.ToInt32(GetConstObj(name), CultureInfo.InvariantCulture);

        /// <summary>
        /// Null stands for any failure: a missing constant, a failed conversion or the gate
        /// refusing entry.
        /// </summary>
        internal int? TryGetConstInt(string name)
        {
            try { return GetConstInt(name); }
            catch { return null; }
        }

        /// <summary>
        /// Convert.ToString returns null only for a null value, which the code turns into
        /// InvalidOperationException.
        /// </summary>
        internal string GetConstString(string name)
            => Convert.ToString(GetConstObj(name), CultureInfo.InvariantCulture)
               ?? throw new InvalidOperationException($"Константа {name} не строка.");

        internal string? TryGetConstString(string name)
        {
            try { return GetConstString(name); }
            catch { return null; }
        }

        /// <summary>
        /// The constant name is read as a member of the live driver through reflection on its
        /// runtime type. It must run under the gate, because it touches Fptr.
        /// </summary>
        object GetConstObjCore(string name)
        {
            try
            {
                dynamic fptr = Fptr;

                // Важно: вызываем InvokeMember на ТИПЕ COM-объекта, не на самом объекте.
                return fptr.GetType().InvokeMember(
                    name,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.GetProperty,
                    null,
                    Fptr,
                    Array.Empty<object?>());
            }
            catch (Exception ex)
            {
                // Whatever reflection or COM threw is wrapped with the constant's name, so callers
                // see one exception type.
                throw new InvalidOperationException(
                    $"Константа {name} недоступна в AddIn.Fptr10 (COM). Причина: {ex.Message}");
            }
        }

        /// <summary>
        /// Gate-free variants for code that already holds the gate; the connect and ping paths use
        /// these to avoid re-entry bookkeeping.
        /// </summary>
        int GetConstIntCore(string name) => Convert.ToInt32(GetConstObjCore(name), CultureInfo.InvariantCulture);
        string GetConstStringCore(string name) =>
            Convert.ToString(GetConstObjCore(name), CultureInfo.InvariantCulture)
            ?? throw new InvalidOperationException($"Константа {name} не строка.");

        // ---------------- Вход/выход gate ----------------

        void EnterDeviceGate()
        {
            // Checked before the re-entry test, so even nested calls fail once disposal has
            // completed.
            if (_disposed) throw new ObjectDisposedException(nameof(AtolFptr10Service));

            // Already inside on this flow: the semaphore is not touched and the start time is
            // kept, so CurrentOperationIdle still refers to the outer operation.
            if (_deviceGateReentry.Value > 0)
            {
                _deviceGateReentry.Value++;
                TouchActivity();
            }
            else
            {
                // Outer entries are refused once Dispose has begun, even before the driver is
                // released.
                ThrowIfDisposeRequested();
                // Waits with no timeout; a stuck operation blocks this caller until it ends, which
                // LongestStalledOperation makes visible.
                _deviceGate.Wait();
                _deviceGateReentry.Value = 1;
                TouchActivity();
                Interlocked.Exchange(ref _opStartedTicks, DateTime.UtcNow.Ticks);
            }
        }

        void ThrowIfDisposeRequested()
        {
            if (_disposeRequested) throw new ObjectDisposedException(nameof(AtolFptr10Service));
        }

        void ExitDeviceGate()
        {
            var n = _deviceGateReentry.Value;
            // Tolerates an exit with no matching entry on this flow instead of releasing the
            // semaphore a second time.
            if (n <= 0) return;
            n--;
            _deviceGateReentry.Value = n;
            // Only the outermost exit clears the start time and frees the semaphore for the next
            // waiting caller.
            if (n == 0)
            {
                Interlocked.Exchange(ref _opStartedTicks, 0);
                try { _deviceGate.Release(); }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Used at operation starts and inside the gate, so a call that was queued before disposal
        /// fails after entry.
        /// </summary>
        void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(AtolFptr10Service));
        }

        /// <summary>
        /// Null becomes an empty string; the rest is trimmed and upper-cased with invariant rules
        /// so port comparisons agree.
        /// </summary>
        static string NormalizeCom(string? s) => (s ?? "").Trim().ToUpperInvariant();
    }
}
