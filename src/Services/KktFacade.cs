/*
 * Wraps the fiscal register driver service in UI-level operations: connecting by IP, by COM-port
 * search or from saved settings, disconnecting, refreshing, reconnecting, opening and closing
 * shifts, and printing. Each connect path saves the connection it used to the settings store, then
 * builds a KktSnapshot through FillSnapshotAfterConnect, which makes all its driver reads under
 * the service's lock. ReadDeviceStateCore pings first and then fills the snapshot from many
 * readers in a fixed order; several later readers fill a field only when earlier ones left it null
 * or "-". Firmware and driver versions are cached in the facade between quiet refreshes, and
 * ReadBlockState decides whether the heavier storage-state and status reads run.
 */
using System;
using System.Threading.Tasks;
using EvvoDex.Models;
using EvvoDex.Utils;

namespace EvvoDex.Services
{
    public sealed class KktFacade : IDisposable
    {
        private const string FixedOperatorName = "системный администратор";

        /// <summary>
        /// The facade owns this one service instance for its whole life. Service hands out the same
        /// instance, so outside callers share its connection and its lock, and Dispose releases it.
        /// </summary>
        private readonly AtolFptr10Service _svc = new();
        /// <summary>
        /// Connect methods load these settings, change the last-connection fields and save them
        /// again. ConnectSavedAsync later reads those fields back.
        /// </summary>
        private readonly AppSettingsStore _settings = new("EvvoDex");

        /// <summary>Прошивка/драйвер — несколько запросов к ККТ; кэшируем между тихими обновлениями.</summary>
        private KktLicenseInfoService.VersionsInfo _firmwareCache;

        public AtolFptr10Service Service => _svc;

        /// <summary>
        /// Disposing the facade disposes the owned driver service, so Service must not be used
        /// afterwards.
        /// </summary>
        public void Dispose() => _svc.Dispose();

        /// <summary>
        /// The blocking driver call runs on the thread pool. On failure, a disconnected snapshot is
        /// returned and settings are not saved, so the previously saved connection stays in place.
        /// </summary>
        public async Task<KktSnapshot> ConnectByIpAsync(Action<string> log, string ipAddress, int port)
        {
            var snap = new KktSnapshot();

            var ok = await Task.Run(() => _svc.ConnectByIp(log, ipAddress, port));
            if (!ok)
            {
                snap.IsConnected = false;
                snap.StatusText = "Не удалось подключиться";
                snap.OperatorInfoText = "Оператор: системный администратор | Подключение по IP не удалось";
                return snap;
            }

            // Saving happens only after a successful connect. The mode "IP" written here is the
            // value ConnectSavedAsync checks to choose the IP branch.
            var s = _settings.Load();
            s.LastIpAddress = ipAddress;
            s.LastIpPort = port;
            s.LastConnectionMode = "IP";
            _settings.Save(s);

            return await FillSnapshotAfterConnect(snap, log);
        }

        /// <summary>
        /// AutoConnect gets the last saved COM port, a fixed 115200 baud and the port blacklist.
        /// What gets saved afterwards is the port and baud the service reports it actually
        /// connected on, which need not be the ones passed in.
        /// </summary>
        public async Task<KktSnapshot> ConnectAsync(Action<string> log)
        {
            var snap = new KktSnapshot();

            var s = _settings.Load();
            var ok = await Task.Run(() => _svc.AutoConnect(log, s.LastComPort, 115200, s.ComBlacklist));
            if (!ok)
            {
                snap.IsConnected = false;
                snap.StatusText = "Не найдено";
                snap.OperatorInfoText = "Оператор: системный администратор | ИНН с ККТ не прочитан";
                return snap;
            }

            s.LastComPort = _svc.ConnectedComPort;
            // The baud rate is kept as a string in settings, but ConnectSavedAsync does not read
            // it back.
            s.LastBaud = _svc.ConnectedBaudRate.ToString();
            s.LastConnectionMode = "USB";
            _settings.Save(s);

            return await FillSnapshotAfterConnect(snap, log);
        }

        /// <summary>
        /// Подключается по сохранённым настройкам: последний успешный COM или IP, без поиска портов.
        /// </summary>
        public async Task<KktSnapshot> ConnectSavedAsync(Action<string> log)
        {
            // No port search happens here. The IP branch is taken only when the saved mode is "IP"
            // and an address is present. Otherwise any saved COM port is tried at a fixed 115200.
            // For example, mode "IP" with a blank address but LastComPort "COM3" falls through to
            // COM3. Settings are not rewritten on this path.
            var s = _settings.Load();

            bool connected;
            if (s.LastConnectionMode == "IP" && !string.IsNullOrWhiteSpace(s.LastIpAddress))
            {
                string ip = s.LastIpAddress;
                connected = await Task.Run(() => _svc.ConnectByIp(log, ip, s.LastIpPort));
            }
            else if (!string.IsNullOrWhiteSpace(s.LastComPort))
            {
                string com = s.LastComPort;
                connected = await Task.Run(() => _svc.ConnectOnPort(log, com, 115200));
            }
            else
            {
                // With neither a usable IP nor a COM port saved, the method only logs and fails.
                log("Сохранённого порта ККТ нет — подключение без поиска невозможно.");
                connected = false;
            }

            // A failed saved connect returns "Не найдено" without ConnectionLost, unlike
            // ReconnectAsync.
            if (!connected)
                return new KktSnapshot
                {
                    IsConnected = false,
                    StatusText = "Не найдено",
                    OperatorInfoText = "Оператор: системный администратор"
                };

            // Запускаем обычное заполнение снимка (ИНН/ФН/смена/статусы).
            return await FillSnapshotAfterConnect(new KktSnapshot(), log);
        }

        /// <summary>
        /// The connect methods use this overload, so a fresh connection always does a verbose read
        /// and refreshes the firmware cache.
        /// </summary>
        private Task<KktSnapshot> FillSnapshotAfterConnect(KktSnapshot snap, Action<string> log)
            => FillSnapshotAfterConnect(snap, log, verbose: true);

        /// <summary>
        /// The synchronous and async disconnects log the same marker and return the same fixed
        /// snapshot. They differ only in how the service is closed.
        /// </summary>
        public KktSnapshot Disconnect(Action<string> log)
        {
            log("=== UI: DISCONNECT CLICK ===");

            _svc.Disconnect();

            return DisconnectedSnapshot();
        }

        public async Task<KktSnapshot> DisconnectAsync(Action<string> log)
        {
            log("=== UI: DISCONNECT CLICK ===");
            await _svc.DisconnectAsync();

            return DisconnectedSnapshot();
        }

        /// <summary>
        /// Only these three fields are set. Every other snapshot field keeps its default, so the UI
        /// sees no leftover device data.
        /// </summary>
        private static KktSnapshot DisconnectedSnapshot()
        {
            return new KktSnapshot
            {
                IsConnected = false,
                StatusText = "Отключено",
                OperatorInfoText = "Оператор: системный администратор"
            };
        }

        /// <summary>Обновление снимка без подробного лога.</summary>
        public Task<KktSnapshot> RefreshShiftAsync(Action<string> log)
            => FillSnapshotAfterConnect(new KktSnapshot(), log, verbose: false);

        /// <summary>Переподключение по порту при потере связи.</summary>
        public async Task<KktSnapshot> ReconnectAsync(Action<string> log)
        {
            // The driver reconnect is blocking and runs on the thread pool. On failure,
            // ConnectionLost is set so the UI can tell a lost link from a plain failed connect. On
            // success, a quiet refill follows, which reuses the firmware cache.
            var ok = await Task.Run(() => _svc.Reconnect(log));
            if (!ok)
            {
                return new KktSnapshot
                {
                    IsConnected = false,
                    ConnectionLost = true,
                    StatusText = "Связь с ККТ потеряна",
                    OperatorInfoText = "Оператор: системный администратор"
                };
            }
            return await FillSnapshotAfterConnect(new KktSnapshot(), log, verbose: false);
        }

        /// <summary>
        /// The connection fields and status text are always set, even when the service reports it
        /// is not connected. Device queries run only when it is connected. A null COM port is shown
        /// as "-".
        /// </summary>
        private Task<KktSnapshot> FillSnapshotAfterConnect(KktSnapshot snap, Action<string> log, bool verbose)
        {
            // Всё драйвер-общение — под общей блокировкой, чтобы фоновый опрос и
            // команды UI не перемежались в Fptr10 (iRet=-6).
            return _svc.RunLockedAsync(() =>
            {
                snap.IsConnected = _svc.IsConnected;
                snap.StatusText = snap.IsConnected ? "Подключено" : "Не подключено";
                snap.ComPort = _svc.ConnectedComPort ?? "-";
                snap.Baud = _svc.ConnectedBaudRate.ToString();

                snap.OperatorInfoText = "Оператор: системный администратор";

                if (snap.IsConnected)
                {
                    ReadDeviceStateCore(snap, log, verbose);
                }

                return snap;
            });
        }

        /// <summary>
        /// Reads are made in a fixed order, and the same snapshot field may be written by more than
        /// one reader. Storage replacement and resource flags come first from the validity read,
        /// are filled from the exchange status only if still null, and are overwritten by
        /// TryReadFnInfo when ReadBlockState is on.
        /// </summary>
        private void ReadDeviceStateCore(KktSnapshot snap, Action<string> log, bool verbose)
        {
            // Проверяем связь с ККТ перед любыми запросами: при обрыве драйвер думает,
            // что подключён, но запросы возвращают -6/-140 — это и есть «связь потеряна».
            int ping = _svc.Ping();
            // When the ping result is classified as a connection error, the driver session is
            // closed and the method returns early. The snapshot keeps the port and baud set by the
            // caller but holds no device data.
            if (LibFptrErrors.Classify(ping) == KktErrorKind.Connection)
            {
                log("Связь с ККТ потеряна: " + LibFptrErrors.Format(ping));
                _svc.CloseAfterConnectionLoss();
                snap.IsConnected = false;
                snap.ConnectionLost = true;
                snap.StatusText = "Связь с ККТ потеряна";
                return;
            }

            var hw = KktChecks.ReadModelSerial(_svc, log);
            snap.ModelName = hw.Model;
            snap.SerialNumber = hw.Serial;

            try
            {
                // If this read throws, the catch below leaves these fields at their defaults. The
                // later fallbacks test for blank values as well as "-" for that reason.
                var reg = new KktRegistrationReader(_svc.Fptr, log).TryReadRegistrationExtended();
                snap.Inn = reg.Inn ?? "-";
                snap.OrgName = reg.OrgName ?? "-";
                snap.KktRegNumber = reg.KktRegNumber ?? "-";
                snap.TaxSystems = reg.TaxSystemsText ?? "-";
                // A registration storage number is kept only when non-blank. The direct read
                // further down still takes precedence over it.
                if (!string.IsNullOrWhiteSpace(reg.FnNumber))
                    snap.FnNumber = reg.FnNumber;

                snap.OfdInn = reg.OfdInn ?? "-";
                snap.OfdName = reg.OfdName ?? "-";
                snap.RetailAddress = reg.RetailAddress ?? "-";
                snap.PlaceOfSettlement = reg.PlaceOfSettlement ?? "-";

                snap.FfdNumber = reg.FfdNumberText ?? "-";
                snap.FfdKkt = reg.FfdKktText ?? "-";
                snap.FfdFn = reg.FfdFnText ?? "-";
                snap.MarkingEnabled = reg.MarkingEnabledText ?? "-";
                snap.ExciseEnabled = reg.ExciseEnabledText ?? "-";

                if (verbose)
                {
                    log("СНО (1062): " + snap.TaxSystems);
                    log("ИНН (1018): " + snap.Inn);
                    log("Организация (1048): " + snap.OrgName);
                    log("ОФД ИНН (1017): " + snap.OfdInn);
                    log("ОФД (1046): " + snap.OfdName);
                    log("Адрес расчётов (1009): " + snap.RetailAddress);
                    log("Место расчётов (1187): " + snap.PlaceOfSettlement);
                    log($"ФФД (1209): {snap.FfdNumber} | ФФД ККТ(1189): {snap.FfdKkt} | ФФД ФН(1190): {snap.FfdFn}");
                    log("Маркировка (1290 bit8): " + snap.MarkingEnabled + " | Подакцизные (1207): " + snap.ExciseEnabled);
                }
            }
            catch (Exception ex)
            {
                // Registration read failures are swallowed; they are logged only in verbose mode,
                // so quiet refreshes stay silent.
                if (verbose)
                    log("FN read EXT EX: " + ex.Message);
            }

            // Вторичная подстановка ИНН
            if (snap.Inn == "-" || string.IsNullOrWhiteSpace(snap.Inn))
            {
                // Fallback read, used only when registration gave no INN. A blank result is
                // normalised to "-".
                var innOp = KktChecks.TryReadInn(_svc, log);
                snap.Inn = string.IsNullOrWhiteSpace(innOp) ? "-" : innOp;
            }

            // The operator line shows the INN only when a real value was read. "-" and blank
            // values both give the "not read" text.
            snap.OperatorInfoText = (snap.Inn == "-" || string.IsNullOrWhiteSpace(snap.Inn))
                ? "Оператор: системный администратор | ИНН с ККТ не прочитан"
                : "Оператор: системный администратор | ИНН (ККТ): " + snap.Inn;

            // ApplyShift resets the 24-hour flag before setting the shift texts, so a stale
            // expired flag never survives a refresh.
            ApplyShift(KktChecks.CheckShift(_svc, log), snap);

            // оставляем SDK-only. Никаких KKT-fallback внутри ФН.
            var fnValidity = KktChecks.TryReadFnValidity(_svc, log);
            if (fnValidity != null)
            {
                snap.FnValidTo = fnValidity.ValidTo;
                snap.FnRegistrationsCount = fnValidity.RegistrationsCount;
                snap.FnRegistrationsRemain = fnValidity.RegistrationsRemain;
                snap.FnNeedReplacement = fnValidity.FnNeedReplacement;
                snap.FnResourceExhausted = fnValidity.FnResourceExhausted;
            }

            // Next, the storage number prefers the direct read. If that returns null, it keeps the
            // registration value, or "-" when that was blank.
            snap.FnDaysLeft = KktChecks.TryReadFnDaysLeft(_svc, log);

            // Номер ФН (из ФН или ранее прочитанный при регистрации)
            snap.FnNumber = KktChecks.TryReadFnNumber(_svc, log)
                            ?? (string.IsNullOrWhiteSpace(snap.FnNumber) ? "-" : snap.FnNumber);

            snap.ShiftNumber = KktChecks.TryReadShiftNumber(_svc, log);
            snap.ShiftOpenedAt = KktChecks.TryReadShiftOpenedAt(_svc, log);

            // Totals are copied only when the read succeeded. Otherwise the shift sums stay at
            // their defaults.
            var totals = KktChecks.TryReadShiftTotals(_svc, log);
            if (totals != null)
            {
                snap.ShiftRevenue = totals.Revenue;
                snap.ShiftReceiptCount = totals.ReceiptCount;
                snap.ShiftCashSum = totals.CashSum;
                snap.ShiftChangesSum = totals.ChangesSum;
            }

            var exchSt = KktChecks.TryReadOfdExchangeStatus(_svc, log);
            if (exchSt != null)
            {
                snap.OfdExchangeStatusBits = exchSt.ExchangeStatusBits;
                snap.OfdUnsentDocumentsCount = exchSt.UnsentDocumentsCount;
                snap.OfdFirstUnsentDocumentNumber = exchSt.FirstUnsentDocumentNumber;
                snap.OfdFirstUnsentDateTime = exchSt.FirstUnsentDocumentDateTime;
                snap.OfdLastSuccessfulOkp = exchSt.LastSuccessfulOkpDateTime;
                snap.OfdMessageRead = exchSt.OfdMessageRead;
                if (!snap.FnNeedReplacement.HasValue)
                    snap.FnNeedReplacement = exchSt.FnNeedReplacement;
                if (!snap.FnResourceExhausted.HasValue)
                    snap.FnResourceExhausted = exchSt.FnResourceExhausted;
                snap.OfdHasConnection = exchSt.TransportConnected;
                // A known unsent count decides the flag: 0 gives false, 3 gives true.
                // HasDataToSend is used only when the count is null.
                snap.OfdHasUnsent = exchSt.UnsentDocumentsCount.HasValue
                    ? exchSt.UnsentDocumentsCount.Value > 0
                    : exchSt.HasDataToSend;
            }

            // This older state read only fills the unsent and connection flags that the exchange
            // status left null.
            var ofd = KktChecks.TryReadOfdState(_svc, log);
            if (!snap.OfdHasUnsent.HasValue) snap.OfdHasUnsent = ofd.HasUnsent;
            if (!snap.OfdHasConnection.HasValue) snap.OfdHasConnection = ofd.HasConnection;

            // Error details overwrite the memory-overflow, timeout and critical flags.
            // TryReadFnInfo may overwrite them again below.
            var ofdErr = KktChecks.TryReadOfdExchangeErrors(_svc, log);
            if (ofdErr != null)
            {
                snap.OfdLastSuccessfulConnection = ofdErr.LastSuccessfulConnectionDateTime;
                snap.OfdNetworkErrorCode = ofdErr.NetworkErrorCode;
                snap.OfdNetworkErrorText = ofdErr.NetworkErrorText;
                snap.OfdErrorCode = ofdErr.OfdErrorCode;
                snap.OfdErrorText = ofdErr.OfdErrorText;
                snap.FnErrorCode = ofdErr.FnErrorCode;
                snap.FnErrorText = ofdErr.FnErrorText;
                snap.OfdErrorDocumentNumber = ofdErr.DocumentNumber;
                snap.OfdErrorCommandCode = ofdErr.CommandCode;
                snap.OfdDataForSendIsEmpty = ofdErr.DataForSendIsEmpty;
                snap.FnMemoryOverflow = ofdErr.FnMemoryOverflow;
                snap.FnOfdTimeout = ofdErr.FnOfdTimeout;
                snap.FnCriticalError = ofdErr.FnCriticalError;
            }

            // Номер ККТ (если уже прочитан при регистрации — не запрашиваем повторно)
            if (string.IsNullOrWhiteSpace(snap.KktRegNumber) || snap.KktRegNumber == "-")
            {
                // The registration number is queried separately only when the registration read
                // did not supply one.
                var regNumber = KktChecks.TryReadRegistrationNumber(_svc, log);
                snap.KktRegNumber = string.IsNullOrWhiteSpace(regNumber) ? "-" : regNumber;
            }

            // Battery fields are set to null when the device reports no battery, so the UI can
            // hide them instead of showing zeros.
            var pw = KktChecks.TryReadPowerState(_svc, log);
            if (pw != null)
            {
                snap.PowerText = pw.Describe();
                snap.BatteryCharge = pw.HasBattery ? pw.BatteryCharge : null;
                snap.OnBattery = pw.HasBattery ? pw.OnBattery : null;
                snap.CanPrintOnBattery = pw.HasBattery ? pw.CanPrintOnBattery : null;
            }

            // Прошивка/драйвер — только при подробном чтении или если ещё не прочитаны.
            if (verbose || _firmwareCache == null)
                _firmwareCache = KktLicenseInfoService.ReadVersionsQuick(_svc, log);
            // Quiet refreshes reuse the versions cached by the last verbose or first read, which
            // saves several driver requests per refresh.
            snap.FirmwareVersion = _firmwareCache.Firmware;
            snap.DriverVersion = _firmwareCache.Driver;

            // Состояние ФН и расширенная диагностика статусов — тяжёлые запросы,
            // читаются только при включённом ReadBlockState.
            if (ReadBlockState)
            {
                // The storage state from TryReadFnInfo overrides every earlier source of the five
                // flags set here.
                var fnState = KktChecks.TryReadFnInfo(_svc, log);
                if (fnState != null)
                {
                    snap.FnState = fnState.State;
                    snap.FnFlags = fnState.RawFlags;
                    // Критически важные флаги из ФН, не из ККТ:
                    snap.FnNeedReplacement = fnState.NeedReplacement;
                    snap.FnResourceExhausted = fnState.ResourceExhausted;
                    snap.FnMemoryOverflow = fnState.MemoryOverflow;
                    snap.FnOfdTimeout = fnState.OfdTimeout;
                    snap.FnCriticalError = fnState.CriticalError;
                }

                // Status reader failures are swallowed and only logged in verbose mode, so one
                // failing status query does not abort the refresh.
                try { KktStatusReader.Fill(_svc, snap, log); }
                catch (Exception ex) { if (verbose) log("KktStatusReader EX: " + ex.Message); }

                // ReadAt is stamped only when the block-state read ran. Otherwise it keeps its
                // default value.
                snap.ReadAt = DateTime.Now;
            }
        }

        /// <summary>
        /// ReadBlockState is false by default, so the heavy reads stay off until a caller turns
        /// them on.
        /// </summary>
        public bool ReadBlockState { get; set; }

        /// <summary>Открывает смену при закрытом состоянии.</summary>
        public async Task<KktSnapshot> OpenShiftIfClosedAsync(Action<string> log)
        {
            // When not connected, the device is not touched and a minimal snapshot is returned.
            if (!_svc.IsConnected)
                return new KktSnapshot { IsConnected = false, StatusText = "Не подключено" };

            // The open result only sets the status text; a quiet refresh supplies everything else,
            // and its "Подключено" status is replaced.
            var openOk = await Task.Run(() => KktChecks.OpenShiftIfClosed(_svc, log));
            var snapAfter = await RefreshShiftAsync(log);
            snapAfter.StatusText = openOk ? "Смена открыта" : "Не удалось открыть смену";
            return snapAfter;
        }

        /// <summary>Закрывает смену и обновляет снимок.</summary>
        public async Task<KktSnapshot> CloseShiftAndRefreshAsync(Action<string> log, bool electronically = false)
        {
            if (!_svc.IsConnected)
                return new KktSnapshot { IsConnected = false, StatusText = "Не подключено" };

            // Сбрасываем причину отказа до попытки — иначе отображалась бы старая.
            _svc.LastCloseShiftBlockReason = null;
            // The close attempt is followed by a quiet refresh whatever it returned, so the
            // snapshot always shows the post-close shift state.
            var closeCallOk = await Task.Run(() => KktChecks.CloseShift(_svc, log, electronically));
            var snapAfter = await RefreshShiftAsync(log);

            // Если сервис зафиксировал причину отказа (длинная смена, ОФД и т.п.),
            // она уже залогирована с диагностикой. Показываем её как есть и выходим,
            // не проверяя состояние смены повторно.
            var blockReason = _svc.LastCloseShiftBlockReason;
            if (blockReason != null)
            {
                snapAfter.StatusText = "Смена не закрыта: " + blockReason;
                return snapAfter;
            }

            // Closure is judged by a fresh shift check under the service lock, not by the driver
            // call's return value.
            var shiftClosed = await _svc.RunLockedAsync(() =>
            {
                var state = KktChecks.CheckShift(_svc, log);
                return state == ShiftState.Closed;
            });

            // Ошибка драйверного вызова только логируется; итог определяет фактическая проверка смены.
            if (!closeCallOk)
            {
                log("CloseShift: метод драйвера вернул ошибку, проверяю фактическое состояние...");
            }
            // A shift that is still open after the attempt is logged, whether or not the driver
            // call reported success.
            if (!shiftClosed)
                log("❌ После закрытия смена всё ещё не в состоянии CLOSED.");

            // The final status depends only on the re-check: Closed gives "Смена закрыта", and
            // Opened, Expired or unknown give the failure text.
            snapAfter.StatusText = shiftClosed ? "Смена закрыта" : "Не удалось закрыть смену";
            return snapAfter;
        }

        /// <summary>
        /// Печать копии последнего фискального документа.
        /// </summary>
        public async Task<bool> PrintLastDocumentCopyAsync(Action<string> log)
        {
            // Printing is refused with a log line and false when not connected. Otherwise the
            // blocking print runs on the thread pool and its result is returned.
            if (!_svc.IsConnected)
            {
                log("PrintLastDocumentCopyAsync: не подключено к ККТ.");
                return false;
            }
            return await Task.Run(() => KktChecks.PrintLastDocumentCopy(_svc, log));
        }

        /// <summary>
        /// X-отчет о состоянии расчетов.
        /// </summary>
        public async Task<bool> PrintXReportAsync(Action<string> log)
        {
            // Same guard as the copy print: a disconnected register gives false without a device
            // call.
            if (!_svc.IsConnected)
            {
                log("PrintXReportAsync: не подключено к ККТ.");
                return false;
            }
            return await Task.Run(() => KktChecks.PrintXReport(_svc, log));
        }

        /// <summary>
        /// Maps the shift state to UI texts and flags. Only Closed allows opening a shift. Expired
        /// still reads "ОТКРЫТА" but sets the 24-hour flag and warning. Any other value is shown as
        /// unknown, and opening is not allowed.
        /// </summary>
        private static void ApplyShift(ShiftState st, KktSnapshot snap)
        {
            snap.IsShiftExpired24h = false;

            if (st == ShiftState.Opened)
            {
                snap.ShiftText = "ОТКРЫТА";
                snap.Shift24hText = "OK / зависит от ККТ";
                snap.CanOpenShift = false;
            }
            else if (st == ShiftState.Closed)
            {
                snap.ShiftText = "ЗАКРЫТА";
                snap.Shift24hText = "-";
                snap.CanOpenShift = true;
            }
            else if (st == ShiftState.Expired)
            {
                snap.ShiftText = "ОТКРЫТА";
                snap.Shift24hText = "⚠\uFE0F Превышено 24ч";
                snap.CanOpenShift = false;
                snap.IsShiftExpired24h = true;
            }
            else
            {
                snap.ShiftText = "неизвестно";
                snap.Shift24hText = "-";
                snap.CanOpenShift = false;
            }
        }
    }
}
