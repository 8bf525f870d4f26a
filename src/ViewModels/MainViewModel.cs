/*
 * Acts as the WPF view model for the main window of a cash-register (ККТ) tool: it holds the
 * latest KktSnapshot read through KktFacade, exposes it as bindable properties and commands, and
 * pushes changes to a cloud table. Most user commands run through RunBusy, which sets the busy
 * flag and re-evaluates command states; the command then replaces _snap and calls RaiseAll and
 * RebuildNotices. Activation and subscription come from cloud rows applied by ApplySheetRowData,
 * and activation gates the shift, copy and X-report commands. Two 30-second dispatcher timers and
 * the public AutoRefreshKktInfoSilentlyAsync handle subscription expiry, cloud retry, silent
 * refresh and reconnection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvvoDex.Services;
using EvvoDex.Services.KkmApi;
using EvvoDex.Services.NightRun;
using EvvoDex.Models;
using EvvoDex.Utils;

namespace EvvoDex.ViewModels
{
    /// <summary>
    /// Raises PropertyChanged by hand through OnPropertyChanged. Most getters compute their value
    /// from _snap, so after _snap is replaced every dependent name has to be raised explicitly
    /// through RaiseAll or RaiseDerivedUiState; otherwise bound views keep showing stale values.
    /// </summary>
    public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Single gateway to the device. Every connect, read, print and reconnect goes through it
        /// and returns a fresh snapshot that replaces _snap. Its Service is also handed straight to
        /// the static helpers (KktChecks, settings backup, exports), and those run on thread-pool
        /// threads.
        /// </summary>
        private readonly KktFacade _kkt;
        private readonly FileLogger _logger;
        private readonly KktHealthService _healthService;
        private readonly NoticeBuilder _noticeBuilder;
        /// <summary>
        /// Captured at construction so background paths (cloud tasks, reconnect, exports) can
        /// marshal changes to bound collections and command states. It falls back to the
        /// constructing thread's dispatcher when no Application object exists.
        /// </summary>
        private readonly Dispatcher _uiDispatcher;
        private readonly DispatcherTimer _subscriptionCheckTimer;
        private bool _busy;
        private string _busyText = "";
        /// <summary>
        /// Latest device snapshot, and the source of every bound device property. It starts as an
        /// empty, not-connected snapshot. In this class it is only ever replaced as a whole by the
        /// result of a facade call.
        /// </summary>
        private KktSnapshot _snap = new KktSnapshot();
        private bool _disposed;
        /// <summary>
        /// Baseline passed to UpdateDeviceDataIfChangedAsync so the store can compare the current
        /// state with the last pushed one. It is cleared on connect and disconnect and re-cloned
        /// after each SmartUpdateToCloudAsync call in the command paths.
        /// </summary>
        private KktSnapshot _previousSnap;
        /// <summary>
        /// Set from cloud rows in ApplySheetRowData, turned off by CheckSubscriptionExpiry, or
        /// changed through the public IsActivated and IsSubscriptionActive setters. Device reads
        /// never change these flags.
        /// </summary>
        private bool _isActivated;
        private bool _isSubscriptionActive;
        private DateTime? _subscriptionEndDateTime;
        private string _subscriptionEndDateStr = "";
        /// <summary>
        /// Row of this device in the cloud table. Any value ≤ 0 means unknown, and then
        /// RereadActivationAsync and SmartUpdateToCloudAsync return at once.
        /// FindAndApplyActivationAsync sets it and DisconnectAsync resets it to -1.
        /// </summary>
        private int _currentSheetRow = -1;
        /// <summary>
        /// Taken from the cloud row. When true, ApplySheetRowData forces the subscription inactive,
        /// and SubscriptionHint shows the clock warning ahead of every other hint.
        /// </summary>
        private bool _clockTampered;
        private readonly KktCloudStore _cloudLog = new KktCloudStore();
        /// <summary>
        /// Result of TryEnableAutoMeasurementUnitInDriver in the connect background task. It is
        /// passed along with each cloud device update.
        /// </summary>
        private bool _tag2108Enabled;
        private readonly DispatcherTimer _cloudRetryTimer;
        /// <summary>
        /// Last license report read from the device, or null until the first read. The export and
        /// copy commands stay disabled while it is null.
        /// </summary>
        private KktLicenseInfoService.Report _kktLicensesReport;
        private bool _hasKktLicenses;
        public ObservableCollection<KktLicenseInfoService.LicenseRow> KktLicenses { get; } = new ObservableCollection<KktLicenseInfoService.LicenseRow>();

        private string _kktLicensesEmptyText = "Нажмите «Считать из ККТ».";
        private string _kktVerModel = "-";
        private string _kktVerSerial = "-";
        private string _kktVerFirmware = "-";
        private string _kktVerConfiguration = "-";
        private string _kktVerTemplates = "-";
        private string _kktVerBoot = "-";
        private string _kktVerControlUnit = "-";
        private string _kktVerDriver = "-";

        private string _operatorInn = "";
        /// <summary>
        /// Non-null only while the Documents export runs. While set it enables the Stop command,
        /// makes IsChecksExportRunning true and makes TryDisconnectForHiddenWindow refuse to drop
        /// the port.
        /// </summary>
        private CancellationTokenSource _checksExportCts;
        private string _currentToiletCode = "";
        /// <summary>
        /// A 0/1 flag switched with Interlocked, so that at most one pending-token dialog is open
        /// when connect events overlap.
        /// </summary>
        private int _pendingAsking;
        private CloudConnState _cloudState = CloudConnState.Checking;
        private bool _isLogEnabled;
        /// <summary>
        /// 0 means all checks, 1 the last N checks, 2 a date period. The three IsExportMode*
        /// properties are the bindable views of this value.
        /// </summary>
        private int _exportMode;
        private DateTime? _exportDateFrom;
        private DateTime? _exportDateTo;
        /// <summary>
        /// Cached copy of the service settings and token, filled by LoadKkmServiceView. The KkmApi*
        /// properties read only these fields, so they change only after that method runs.
        /// </summary>
        private bool _kkmApiEnabled = true;
        private string _kkmApiEnvironment = "prod";
        private string _kkmApiState = "";
        private string _kkmApiStatusText = "";
        private string _kkmApiToken = "";
        private string _kkmApiRnm = "";
        public ObservableCollection<UiNotice> Notices { get; } = new ObservableCollection<UiNotice>();
        /// <summary>
        /// Text of the block reasons last written to the log. RebuildNotices writes again only when
        /// the text differs, so periodic refreshes do not repeat the same message.
        /// </summary>
        private string _lastLoggedBlockReasons = string.Empty;
        public string KkmBlockReasonsText { get; private set; } = string.Empty;


        private string _cloudLastError = "";
        private KktChecks.ZeroSumsDisableResult _zeroSumsState = KktChecks.ZeroSumsDisableResult.NotSupported;
        private string _toiletCodeText = "";
        /// <summary>Код от туалета в поле ввода.</summary>
        public string ToiletCodeText
        {
            // Holds the raw field text, including any trailing '#' or line break, which
            // WriteToiletCodeAsync treats as the terminator. The text reaches the device only
            // through that command.
            get => _toiletCodeText;
            set
            {
                if (_toiletCodeText == value) return;
                _toiletCodeText = value ?? "";
                OnPropertyChanged(nameof(ToiletCodeText));
            }
        }

        /// <summary>
        /// Radio-button style: only a true assignment switches the mode and a false one is ignored.
        /// All three flags are raised together so the previous choice unchecks. Example: with mode
        /// 0, setting IsExportModePeriod to true stores 2, and IsExportModeAll then reads false.
        /// </summary>
        public bool IsExportModeAll
        {
            get => _exportMode == 0;
            set { if (value && _exportMode != 0) { _exportMode = 0; RaiseExportMode(); } }
        }
        public bool IsExportModeLastN
        {
            get => _exportMode == 1;
            set { if (value && _exportMode != 1) { _exportMode = 1; RaiseExportMode(); } }
        }
        public bool IsExportModePeriod
        {
            get => _exportMode == 2;
            set { if (value && _exportMode != 2) { _exportMode = 2; RaiseExportMode(); } }
        }
        private void RaiseExportMode()
        {
            OnPropertyChanged(nameof(IsExportModeAll));
            OnPropertyChanged(nameof(IsExportModeLastN));
            OnPropertyChanged(nameof(IsExportModePeriod));
        }

        /// <summary>
        /// Kept as text so any input can be bound. ExportFnChecksJsonAsync parses it and rejects
        /// non-integers and values ≤ 0, but only when the last-N mode is selected.
        /// </summary>
        private string _exportLastNText = "10";
        public string ExportLastNText
        {
            get => _exportLastNText;
            set
            {
                if (_exportLastNText == value) return;
                _exportLastNText = value;
                OnPropertyChanged(nameof(ExportLastNText));
            }
        }

        public DateTime? ExportDateFrom
        {
            get => _exportDateFrom;
            set { if (_exportDateFrom == value) return; _exportDateFrom = value; OnPropertyChanged(nameof(ExportDateFrom)); }
        }
        public DateTime? ExportDateTo
        {
            get => _exportDateTo;
            set { if (_exportDateTo == value) return; _exportDateTo = value; OnPropertyChanged(nameof(ExportDateTo)); }
        }

        /// <summary>
        /// "---" is the placeholder for no ID. RudeskForCloud and the inline copies in the cloud
        /// methods turn it into null and remove spaces from any other value.
        /// </summary>
        private string _rudeskId = "---";
        private bool _isDeviceInfoExpanded;

        private bool _isIpMode;
        private string _kkmIpAddress = "";
        private string _kkmIpPort = "5555";
        private bool _isScanning;
        public ObservableCollection<FoundKkmDevice> FoundDevices { get; } = new ObservableCollection<FoundKkmDevice>();
        private FoundKkmDevice _selectedDevice;
        /// <summary>
        /// _autoRefreshRunning is a 0/1 Interlocked flag that allows one silent refresh at a time.
        /// _reconnectAttempt and _nextReconnectUtc hold the reconnect backoff position and the
        /// earliest UTC time of the next attempt.
        /// </summary>
        private int _autoRefreshRunning;
        private int _reconnectAttempt;
        private DateTime _nextReconnectUtc;
        public ObservableCollection<LogEvent> LiveLog { get; } = new ObservableCollection<LogEvent>();

        /// <summary>
        /// Upper bound for LiveLog. AddLiveLog removes the oldest entries as soon as the count goes
        /// above it, so the panel holds at most 200 entries.
        /// </summary>
        public const int LiveLogCapacity = 200;
        private bool _isLogPanelExpanded;

        private bool _autoConnectOnStartup;
        private bool _minimizeToTray;
        private bool _trayNotifications = true;

        private void LogCloudUrl()
        {
            // Ничего из окружения не берём; параметры уже зашиты в KktCloudStore по умолчанию.
            Log($"Облако ККТ: {_cloudLog.Url}");
        }

        /// <summary>РНМ без пробелов-разделителей — ключ в таблице Облака ККТ.</summary>
        private string RudeskForCloud => RudeskId == null || RudeskId == "---" ? null : RudeskId.Replace(" ", "").Trim();

        /// <summary>
        /// Every error the driver service records is forwarded to the cloud with the stage "окно".
        /// The handler reads _snap and RudeskForCloud when the error fires, not when the handler is
        /// attached, so it always reports the current device.
        /// </summary>
        private void WireCloudErrors()
        {
            _kkt.Service.ErrorRecorded += (code, text, stage) =>
                KktCloudReport.ReportError(_cloudLog, _snap, RudeskForCloud, stage, code, text, "окно", Log);
        }

        /// <summary>
        /// Thin wrappers that pass the store, the current snapshot and Log to KktCloudReport. The
        /// connect background task awaits the button-log sync, while the Documents export starts
        /// the unread-days sync without awaiting it.
        /// </summary>
        private Task SyncButtonLogToCloudAsync() => KktCloudReport.SyncButtonLogAsync(_cloudLog, _snap, Log);

        private Task SyncUnreadDaysToCloudAsync() =>
            KktCloudReport.SyncUnreadAsync(_cloudLog, _snap, Log);

        /// <summary>
        /// Tray balloon requests. Notify and CheckOfdAsync raise it on whatever thread they run on,
        /// and nothing happens when no handler is attached.
        /// </summary>
        public event Action<TrayMessage> NotifyRequested;

        internal void Notify(string title, string text, StatusLevel level = StatusLevel.Ok)
            => NotifyRequested?.Invoke(new TrayMessage(title, text, level));

        /// <summary>
        /// The order matters here. The dispatcher and logger are assigned first, because any Log
        /// call, including those in the settings loaders' catch blocks, reaches AddLiveLog. The
        /// commands must exist before anything calls RaiseCommandStates, which uses the ten main
        /// commands without null checks, and the timers start only after the commands exist.
        /// </summary>
        public MainViewModel(FileLogger logger = null)
        {
            _uiDispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            _logger = logger ?? new FileLogger("EvvoDex");
            _kkt = new KktFacade { ReadBlockState = true };
            _healthService = new KktHealthService();
            _noticeBuilder = new NoticeBuilder("https://vendor.example/order/fn-replacement");
            // Goes through the property setter, so the value is normalised. If it differs from the
            // initial empty string, it is also saved back through InnRuntimeStore.SetAndSave.
            OperatorInn = InnRuntimeStore.GetCurrentInn() ?? "";
            LoadSavedIpSettings();
            LoadUiSettings();

            // Облако грузим в фоне, чтобы не блокировать UI
            _ = Task.Run(() =>
            {
                // Exceptions are caught inside the lambda, so the discarded task never ends
                // faulted.
                try { LogCloudUrl(); }
                catch (Exception ex) { Log("Cloud init (bg) EX: " + ex.Message); }
            });

            // Every CanExecute requires !_busy and !_disposed, and the shift, copy and X-report
            // commands also need IsActivated. The lambdas discard the returned task, so each async
            // method has to handle its own errors; RunBusy catches those thrown inside it.
            ConnectCommand = new RelayCommand(() => _ = ConnectAsync(), () => !_busy && !_disposed);
            DisconnectCommand = new RelayCommand(() => _ = DisconnectAsync(), () => IsConnected && !_busy && !_disposed);
            CheckShiftCommand = new RelayCommand(() => _ = RefreshAsync(), () => IsConnected && !_busy && !_disposed);
            OpenShiftCommand = new RelayCommand(() => _ = OpenShiftAsync(), () => IsConnected && IsActivated && !_busy && !_disposed);
            CloseShiftAllCommand = new RelayCommand(() => _ = CloseShiftAllAsync(), () => IsConnected && IsActivated && !_busy && !_disposed);
            PrintLastDocCopyCommand = new RelayCommand(() => _ = PrintLastDocCopyAsync(), () => IsConnected && IsActivated && !_busy && !_disposed);
            ExportFnChecksCommand = new RelayCommand(() => _ = ExportFnChecksJsonAsync(), () => IsConnected && !_busy && !_disposed);
            ExportKktSettingsCommand = new RelayCommand(() => _ = ExportKktSettingsAsync(), () => IsConnected && !_busy && !_disposed);
            ImportKktSettingsCommand = new RelayCommand(() => _ = ImportKktSettingsAsync(), () => IsConnected && !_busy && !_disposed);
            WriteToiletCodeCommand = new RelayCommand(() => _ = WriteToiletCodeAsync(), () => IsConnected && !_busy && !_disposed);
            ScanNetworkCommand = new RelayCommand(() => _ = ScanNetworkAsync(), () => !_isScanning && !_disposed);
            InitUiCommands();
            InitKktLicensesCommands();
            InitLiteFeatures();

            // A DispatcherTimer ticks on the UI thread, so CheckSubscriptionExpiry can raise bound
            // properties and command states directly every 30 seconds.
            _subscriptionCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _subscriptionCheckTimer.Tick += (_, __) => CheckSubscriptionExpiry();
            _subscriptionCheckTimer.Start();

            _cloudRetryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };

            // Retries the cloud lookup only while a device is connected and the last lookup left
            // CloudState at Offline. Ticks in the Online or Checking state do nothing, and
            // exceptions from the retry are logged only.
            _cloudRetryTimer.Tick += async (_, __) =>
            {
                if (_disposed || !_snap.IsConnected) return;
                if (CloudState != CloudConnState.Offline) return;
                Log("Авто-retry FindAndApplyActivation (CloudState=Offline)…");
                try { await FindAndApplyActivationAsync(); } catch (Exception ex) { Log("Cloud retry EX: " + ex.Message); }
            };
            _cloudRetryTimer.Start();

            // The collection hook is attached before the first RebuildNotices, so HasNotices
            // follows the initial fill.
            WireNotices();
            WireCloudErrors();
            RebuildNotices();
            RaiseAll();
            UiLog(LogLevel.Info, $"Программа запущена, версия {AppVersion.Current}.");
        }

        /// <summary>Закрытие программы: останавливаем фоновые процессы.</summary>
        public void Dispose()
        {
            // Calling it again does nothing. The flag is set first, so command CanExecute checks,
            // AddLiveLog and the timer handlers stop acting. Each stop call is wrapped separately,
            // so one failure does not skip the rest.
            if (_disposed) return;
            _disposed = true;
            try { _subscriptionCheckTimer.Stop(); } catch { }
            try { _cloudRetryTimer.Stop(); } catch { }
            try { _kkt.Dispose(); } catch { }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Can only turn the subscription off. It needs a known end date, the local time past that
        /// date, and the flag still active. Example: the end date parses to midnight and a tick
        /// arrives 30 seconds later, so the flag goes off and the change is logged once; later
        /// ticks stop at the third check. Only fresh cloud data can turn it on again.
        /// </summary>
        private void CheckSubscriptionExpiry()
        {
            if (!_subscriptionEndDateTime.HasValue) return;
            if (DateTime.Now <= _subscriptionEndDateTime.Value) return;
            if (!_isSubscriptionActive) return;

            _isSubscriptionActive = false;
            Log($"Подписка истекла (срок: {_subscriptionEndDateStr}).");
            OnPropertyChanged(nameof(IsSubscriptionActive));
            OnPropertyChanged(nameof(SubscriptionHint));
            RaiseCommandStates();
            RebuildNotices();
        }

        /// <summary>
        /// Needs a real registration number (not blank and not "-"), so after a failed connect it
        /// returns at once. It sets CloudState to Checking, probes connectivity once, then tries
        /// the row lookup up to four times. The result is applied on the UI thread. If every
        /// attempt fails, CloudState becomes Offline, which the 30-second retry timer watches for.
        /// </summary>
        public async Task FindAndApplyActivationAsync()
        {
            string rnm = _snap.KktRegNumber;
            if (string.IsNullOrWhiteSpace(rnm) || rnm == "-") return;
            await UiInvokeAsync(() => CloudState = CloudConnState.Checking).ConfigureAwait(false);

            // быстрый пинг перед ретраями с паузами
            var probe = await CloudConnectivityCheck.ProbeAsync().ConfigureAwait(false);
            if (!probe.Reachable)
            {
                Log($"Облако недоступно: {probe}");
                await UiInvokeAsync(() =>
                {
                    CloudLastError = $"{probe.Reason}: {probe.Detail}";
                    CloudState = CloudConnState.Offline;
                }).ConfigureAwait(false);
                return;
            }

            // retry with backoff 0/1s/2s/4s
            int[] backoffsMs = new[] { 0, 1000, 2000, 4000 };
            // lastEx is reset to null whenever an attempt returns null, so the final text reflects
            // the last attempt only. Example: attempt 1 throws and attempts 2–4 return null, so
            // the "no response" text is shown and no final EX line is logged. The waits add up to
            // 7 seconds (0 + 1 + 2 + 4).
            Exception lastEx = null;
            for (int attempt = 0; attempt < backoffsMs.Length; attempt++)
            {
                if (backoffsMs[attempt] > 0) await Task.Delay(backoffsMs[attempt]).ConfigureAwait(false);

                // Recomputed on every attempt, so a RudeskId changed during the backoff is used on
                // the next try. Spaces are removed and the "---" placeholder becomes null.
                string effectiveRudesk = RudeskId == null || RudeskId == "---"
                    ? null
                    : RudeskId.Replace(" ", "").Trim();
                try
                {
                    var data = await _cloudLog.FindOrCreateByRnmAsync(rnm, _snap, Log, effectiveRudesk).ConfigureAwait(false);
                    if (data == null)
                    {
                        Log($"FindOrCreateByRnm: попытка {attempt + 1}/{backoffsMs.Length} вернула null.");
                        lastEx = null;
                        continue; // Sheets может быть временно недоступен → продолжаем retry
                    }
                    // The row number and the activation data are applied together on the UI
                    // thread, so bound properties and command states change on the dispatcher.
                    await UiInvokeAsync(() =>
                    {
                        _currentSheetRow = data.SheetRow;
                        ApplySheetRowData(data);
                        CloudLastError = "";
                        CloudState = CloudConnState.Online;
                    }).ConfigureAwait(false);
                    return; // success
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    Log($"FindOrCreateByRnm (attempt {attempt + 1}): {ex.Message}");
                }
            }

            await UiInvokeAsync(() =>
            {
                CloudState = CloudConnState.Offline;
                CloudLastError = lastEx != null ? $"API: {lastEx.Message}" : "API: облако ККТ не ответило";
            }).ConfigureAwait(false);
            if (lastEx != null) Log("FindAndApplyActivationAsync: все попытки исчерпаны. Last EX: " + lastEx.Message);
        }

        /// <summary>
        /// A cheaper path than the lookup: it reads the known row again and applies it. It does
        /// nothing until a row is known, and keeps the current state when the store returns null or
        /// throws.
        /// </summary>
        public async Task RereadActivationAsync()
        {
            if (_currentSheetRow <= 0) return;
            try
            {
                var data = await _cloudLog.RereadActivationAsync(_currentSheetRow, Log);
                if (data == null) return;
                ApplySheetRowData(data);
            }
            catch (Exception ex) { Log("RereadActivationAsync EX: " + ex.Message); }
        }

        /// <summary>
        /// Activation is true only for the value "Да" (case-insensitive); anything else, including
        /// empty, deactivates. The subscription is active when its flag is "Да", the end date has
        /// not passed and the clock is not marked as tampered. Example: flag "да" with a parsed end
        /// date already in the past gives subExpired true, so the subscription is inactive. An end
        /// date that cannot be parsed leaves _subscriptionEndDateTime null, which counts as not
        /// expired.
        /// </summary>
        private void ApplySheetRowData(SheetRowData data)
        {
            var newActivated = string.Equals(data.Activation, "Да", StringComparison.OrdinalIgnoreCase);
            if (newActivated != _isActivated)
                Log($"Активация изменена: {_isActivated} → {newActivated} (из облака, KKT_License='{data.Activation}')");
            _isActivated = newActivated;
            _clockTampered = data.ClockTampered;
            _subscriptionEndDateStr = data.SubscriptionEndDate;
            _subscriptionEndDateTime = null;
            if (!string.IsNullOrWhiteSpace(data.SubscriptionEndDate))
                _subscriptionEndDateTime = KktCloudStore.TryParseDate(data.SubscriptionEndDate);
            var subFlag = string.Equals(data.Subscription, "Да", StringComparison.OrdinalIgnoreCase);
            var subExpired = _subscriptionEndDateTime.HasValue && DateTime.Now > _subscriptionEndDateTime.Value;
            var newSub = subFlag && !subExpired && !_clockTampered;

            if (newSub != _isSubscriptionActive)
                Log($"Подписка изменена: {_isSubscriptionActive} → {newSub} (колонка I='{data.Subscription}', срок='{data.SubscriptionEndDate}', истёк={subExpired}, часы={_clockTampered})");
            _isSubscriptionActive = newSub;

            OnPropertyChanged(nameof(IsActivated));
            OnPropertyChanged(nameof(IsSubscriptionActive));
            OnPropertyChanged(nameof(SubscriptionHint));
            OnPropertyChanged(nameof(ActivationHint));
            OnPropertyChanged(nameof(HasActivationHint));
            OnPropertyChanged(nameof(ClockTampered));
            RaiseCommandStates();
            RebuildNotices();
        }

        /// <summary>
        /// Skipped until a cloud row is known and while disconnected. It passes _previousSnap so
        /// only differences need to be written, together with the block-reasons value computed from
        /// the same snapshot, then flushes the store's queues. Any failure is only logged; the
        /// callers move the baseline afterwards.
        /// </summary>
        public async Task SmartUpdateToCloudAsync()
        {
            if (_currentSheetRow <= 0 || !_snap.IsConnected) return;
            try
            {
                string effectiveRudesk = RudeskId == null || RudeskId == "---"
                    ? null
                    : RudeskId.Replace(" ", "").Trim();
                await _cloudLog.UpdateDeviceDataIfChangedAsync(_currentSheetRow, _snap, _previousSnap, _clockTampered,
                    Log, _tag2108Enabled, effectiveRudesk,
                    KktBlockReasons.ToSheetValue(_snap, GetBlockReasons()));
                await _cloudLog.FlushQueuesAsync(Log);
            }
            catch (Exception ex) { Log("SmartUpdateToCloudAsync EX: " + ex.Message); }
        }

        /// <summary>
        /// Writes the fields directly, without change notifications, because it runs inside the
        /// constructor before RaiseAll. A stored value replaces a default only when it is usable;
        /// for example, a stored port of 0 keeps "5555".
        /// </summary>
        private void LoadSavedIpSettings()
        {
            try
            {
                var store = new EvvoDex.Services.AppSettingsStore("EvvoDex");
                var s = store.Load();
                if (!string.IsNullOrWhiteSpace(s.LastIpAddress)) _kkmIpAddress = s.LastIpAddress;
                if (s.LastIpPort > 0) _kkmIpPort = s.LastIpPort.ToString();
                if (s.LastConnectionMode == "IP") _isIpMode = true;
                if (!string.IsNullOrWhiteSpace(s.ToiletCode)) _toiletCodeText = s.ToiletCode;
            }
            catch (Exception ex) { Log("LoadSavedIpSettings EX: " + ex.Message); }
        }

        /// <summary>
        /// Every message goes to the file, but only those that ClassifyForUi recognises reach the
        /// live panel. Both sinks are guarded, so Log never throws into its callers, including
        /// catch blocks.
        /// </summary>
        internal void Log(string s)
        {
            try { _logger.WriteLine(s); } catch { }
            try { PushLiveLog(s); } catch { }
        }

        /// <summary>
        /// Runs the action inline when already on the UI thread or when no Application exists, and
        /// returns a completed task. Otherwise it queues the action and returns the dispatcher
        /// operation's task, so awaiting it waits until the action has run.
        /// </summary>
        private static Task UiInvokeAsync(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            return dispatcher.InvokeAsync(action).Task;
        }

        /// <summary>
        /// Unlike Log, it always shows the trimmed text in the live panel at the given level. Blank
        /// text is dropped from both sinks.
        /// </summary>
        internal void UiLog(LogLevel level, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            AddLiveLog(new LogEvent(level, text.Trim(), DateTime.Now));
            try { _logger.WriteLine(text); } catch { }
        }

        /// <summary>
        /// Checks for success, then error, then warning markers, and the first match wins. Example:
        /// a line with both '✅' and "EX:" is Success; "Ошибка" in any case makes Error; a line
        /// without any marker returns null and is written only to the file.
        /// </summary>
        private static LogLevel? ClassifyForUi(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            if (raw.Contains('✅'))
                return LogLevel.Success;
            if (raw.Contains('❌') || raw.Contains("EX:", StringComparison.Ordinal) || raw.Contains("Ошибка", StringComparison.OrdinalIgnoreCase))
                return LogLevel.Error;
            if (raw.Contains('⚠') || raw.Contains("не удалось", StringComparison.OrdinalIgnoreCase) ||
                raw.Contains("заблокирован", StringComparison.OrdinalIgnoreCase) || raw.Contains("истекла", StringComparison.OrdinalIgnoreCase))
                return LogLevel.Warning;
            return null;
        }
        /// <summary>
        /// Strips surrounding whitespace and '=' banner characters. A message made of nothing else
        /// is dropped.
        /// </summary>
        private void PushLiveLog(string raw)
        {
            var level = ClassifyForUi(raw);
            if (level == null) return;

            var clean = raw.Trim().Trim('=').Trim();
            if (clean.Length == 0) return;

            AddLiveLog(new LogEvent(level.Value, clean, DateTime.Now));
        }

        /// <summary>
        /// Re-posts itself to the UI thread when called from elsewhere, because LiveLog is bound.
        /// It appends, removes the oldest entries above LiveLogCapacity, then raises
        /// LiveLogAppended and HasLiveLog. After Dispose, entries are discarded, including posts
        /// that were queued earlier.
        /// </summary>
        private void AddLiveLog(LogEvent entry)
        {
            if (_disposed) return;
            if (!_uiDispatcher.CheckAccess())
            {
                _uiDispatcher.BeginInvoke(() => AddLiveLog(entry));
                return;
            }

            LiveLog.Add(entry);
            while (LiveLog.Count > LiveLogCapacity) LiveLog.RemoveAt(0);

            LiveLogAppended?.Invoke(entry);
            OnPropertyChanged(nameof(HasLiveLog));
        }

        public bool HasLiveLog => LiveLog.Count > 0;

        public event Action<LogEvent> LiveLogAppended;

        private void ClearLiveLog()
        {
            LiveLog.Clear();
            OnPropertyChanged(nameof(HasLiveLog));
        }

        public bool IsDarkTheme => ThemeManager.Current == AppThemeMode.Dark;

        public string ThemeToggleHint => IsDarkTheme ? "Светлая тема" : "Тёмная тема";
        /// <summary>
        /// IsDarkTheme reads ThemeManager.Current, so both dependent names are raised after the
        /// toggle.
        /// </summary>
        private void ToggleTheme()
        {
            ThemeManager.Toggle(Log); OnPropertyChanged(nameof(IsDarkTheme));
            OnPropertyChanged(nameof(ThemeToggleHint));
        }

        /// <summary>
        /// The new value is saved at once through SaveUiSettings. MinimizeToTray and
        /// TrayNotifications follow the same pattern.
        /// </summary>
        public bool AutoConnectOnStartup
        {
            get => _autoConnectOnStartup;
            set
            {
                if (_autoConnectOnStartup == value) return;
                _autoConnectOnStartup = value;
                OnPropertyChanged(nameof(AutoConnectOnStartup));
                SaveUiSettings(s => s.AutoConnectOnStartup = value);
            }
        }

        public bool MinimizeToTray
        {
            get => _minimizeToTray;
            set
            {
                if (_minimizeToTray == value) return;
                _minimizeToTray = value;
                OnPropertyChanged(nameof(MinimizeToTray));
                SaveUiSettings(s => s.MinimizeToTray = value);
            }
        }

        public bool TrayNotifications
        {
            get => _trayNotifications;
            set
            {
                if (_trayNotifications == value) return;
                _trayNotifications = value;
                OnPropertyChanged(nameof(TrayNotifications));
                SaveUiSettings(s => s.TrayNotifications = value);
            }
        }

        /// <summary>
        /// Constructor-time load. It sets fields without notifications, and on failure the field
        /// defaults stay.
        /// </summary>
        private void LoadUiSettings()
        {
            try
            {
                var s = new AppSettingsStore("EvvoDex").Load();
                _autoConnectOnStartup = s.AutoConnectOnStartup;
                _minimizeToTray = s.MinimizeToTray;
                _trayNotifications = s.TrayNotifications;
            }
            catch (Exception ex) { Log("LoadUiSettings EX: " + ex.Message); }
        }

        /// <summary>
        /// Public reload for when the settings file changes. It returns without touching anything
        /// when the store reports a read failure, so defaults from a failed read cannot overwrite
        /// live values. Unlike the startup loader, it sets IP mode in both directions and raises
        /// every affected name; the toilet code is not reloaded.
        /// </summary>
        public void ReloadSettingsFromStore()
        {
            try
            {
                var s = new AppSettingsStore("EvvoDex").Load();
                if (s.IsReadFailure) return;
                _autoConnectOnStartup = s.AutoConnectOnStartup;
                _minimizeToTray = s.MinimizeToTray;
                _trayNotifications = s.TrayNotifications;
                _isIpMode = s.LastConnectionMode == "IP";
                if (!string.IsNullOrWhiteSpace(s.LastIpAddress)) _kkmIpAddress = s.LastIpAddress;
                if (s.LastIpPort > 0) _kkmIpPort = s.LastIpPort.ToString();
                OnPropertyChanged(nameof(AutoConnectOnStartup));
                OnPropertyChanged(nameof(MinimizeToTray));
                OnPropertyChanged(nameof(TrayNotifications));
                OnPropertyChanged(nameof(IsIpMode));
                OnPropertyChanged(nameof(IsUsbMode));
                OnPropertyChanged(nameof(KkmIpAddress));
                OnPropertyChanged(nameof(KkmIpPort));
            }
            catch (Exception ex) { Log("ReloadSettingsFromStore EX: " + ex.Message); }
        }

        /// <summary>
        /// Load, mutate, save, so fields this class does not know are kept. Each call reads the
        /// file again, so two quick toggles each write their own change on top of the previous one.
        /// </summary>
        private void SaveUiSettings(Action<AppSettings> mutate)
        {
            try
            {
                var store = new AppSettingsStore("EvvoDex");
                var s = store.Load();
                mutate(s);
                store.Save(s);
            }
            catch (Exception ex) { Log("SaveUiSettings EX: " + ex.Message); }
        }

        public RelayCommand PrintXReportCommand { get; private set; }
        public RelayCommand CheckOfdCommand { get; private set; }
        public RelayCommand ToggleThemeCommand { get; private set; }
        public RelayCommand ClearLiveLogCommand { get; private set; }

        /// <summary>
        /// The X-report command needs activation like the shift commands. Theme toggling and log
        /// clearing only need the view model not to be disposed.
        /// </summary>
        private void InitUiCommands()
        {
            PrintXReportCommand = new RelayCommand(() => _ = PrintXReportAsync(),
                () => IsConnected && IsActivated && !_busy && !_disposed);
            CheckOfdCommand = new RelayCommand(() => _ = CheckOfdAsync(),
                () => IsConnected && !_busy && !_disposed);
            ToggleThemeCommand = new RelayCommand(() => ToggleTheme(), () => !_disposed);
            ClearLiveLogCommand = new RelayCommand(() => ClearLiveLog(), () => !_disposed);
        }

        /// <summary>
        /// Activation is checked before RunBusy, so a blocked request shows its message without
        /// entering the busy state. After printing, successful or not, the shift data is read again
        /// so counters and notices match the device.
        /// </summary>
        private async Task PrintXReportAsync()
        {
            if (!IsActivated)
            {
                BusyText = "Нет активации. Обратитесь к администратору.";
                UiLog(LogLevel.Warning, "X-отчёт заблокирован: нет активации.");
                return;
            }
            await RunBusy(async () =>
            {
                BusyText = "Печатаю X-отчёт...";
                UiLog(LogLevel.Info, "X-отчёт: печать без гашения смены…");
                if (await _kkt.PrintXReportAsync(Log)) UiLog(LogLevel.Success, "X-отчёт напечатан.");
                else { BusyText = "Не удалось напечатать X-отчёт."; UiLog(LogLevel.Error, "Не удалось напечатать X-отчёт — проверьте бумагу и состояние ККМ."); }
                _snap = await _kkt.RefreshShiftAsync(Log);
                RaiseAll();
                RebuildNotices();
            });
        }

        /// <summary>
        /// Reads the device again, then reports the OfdLevel just computed: Ok becomes Success,
        /// Warning stays Warning, Critical becomes Error, and anything else becomes Info. The
        /// result goes to the live log, the busy text and a tray message.
        /// </summary>
        private async Task CheckOfdAsync()
        {
            await RunBusy(async () =>
            {
                BusyText = "Проверяю связь с ОФД...";
                UiLog(LogLevel.Info, "Проверка связи с ОФД…");
                _snap = await _kkt.RefreshShiftAsync(Log);
                RaiseAll();
                RebuildNotices();
                var level = OfdLevel;
                var text = OfdStatusText;
                var uiLevel = level switch { StatusLevel.Ok => LogLevel.Success, StatusLevel.Warning => LogLevel.Warning, StatusLevel.Critical => LogLevel.Error, _ => LogLevel.Info };
                UiLog(uiLevel, text);
                BusyText = text;
                NotifyRequested?.Invoke(new TrayMessage("Проверка ОФД", text, level));
            });
        }

        /// <summary>Periodic call from the status timer to keep the cloud in sync with the
        /// live ККТ state; also drives automatic reconnection after a lost connection.</summary>
        public async Task AutoRefreshKktInfoSilentlyAsync()
        {
            // Skipped while a user command runs, and when the snapshot is neither connected nor
            // marked lost, as after a manual disconnect. In that case the timer does not reconnect
            // on its own.
            if (_disposed || _busy) return;
            if (!_snap.IsConnected && !_snap.ConnectionLost) return;
            // Один проход за раз: вызовы таймера могут лечь вплотную.
            if (Interlocked.CompareExchange(ref _autoRefreshRunning, 1, 0) != 0)
                return;
            try
            {
                // A lost connection is handled only by the backoff reconnect path, and no refresh
                // is attempted on this pass.
                if (_snap.ConnectionLost) { await TryAutoReconnectAsync(); return; }
                var snap = await _kkt.RefreshShiftAsync(Log);
                // Пока ждали железо, подключение могло пропасть.
                // Не даём пустому/мёртвому снимку оттереть последний живой (с РНМ).
                if (_disposed || _busy || !_snap.IsConnected) return;
                _snap = snap;
                RaiseAll();
                RebuildNotices();
                // The new snapshot itself reports the loss. The backoff starts at the first delay
                // (5 seconds), the user is warned once, and the cloud is not touched on this pass.
                if (_snap.ConnectionLost)
                {
                    _reconnectAttempt = 0;
                    _nextReconnectUtc = DateTime.UtcNow + ReconnectDelays[0];
                    UiLog(LogLevel.Warning, "Связь с ККМ потеряна. Переподключаюсь автоматически…");
                    Notify("Связь с ККМ потеряна", "Проверьте кабель и питание кассы. Переподключение — автоматически.", StatusLevel.Critical);
                    return;
                }
                // Push the changes against the old baseline, then move the baseline, then re-read
                // activation from the cloud row.
                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);
                await RereadActivationAsync();
            }
            catch (Exception ex) { Log("AUTO REFRESH EX: " + ex.Message); }
            finally { Volatile.Write(ref _autoRefreshRunning, 0); }
        }

        /// <summary>Ждём пока кассу включат/подключат обратно.
        /// Интервал нарастает, чтобы мёртвый порт не долбить каждые 30 секунд.</summary>
        private static readonly TimeSpan[] ReconnectDelays =
        {
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30),
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5)
        };

        /// <summary>
        /// Returns until _nextReconnectUtc has passed, so frequent timer calls cost nothing between
        /// attempts. The delay index is the attempt count, clamped to the last entry. Example: a
        /// loss schedules 5 seconds; attempt 1 fails, so 15 seconds; attempt 2, 30 seconds; attempt
        /// 3, 1 minute; attempt 4, 2 minutes; attempt 5 and later, 5 minutes.
        /// </summary>
        private async Task TryAutoReconnectAsync()
        {
            if (DateTime.UtcNow < _nextReconnectUtc) return;
            _reconnectAttempt++;
            Log($"Автопереподключение к ККТ, попытка {_reconnectAttempt}…");
            var snap = await _kkt.ReconnectAsync(Log);
            // If a manual connect or disconnect changed _snap during the port search, that state
            // is kept and the reconnect result is dropped.
            if (_disposed || _busy || !_snap.ConnectionLost) return; // пока искали порт — что-то уже сделали руками

            // On success the counter resets, so a later loss starts again from 5 seconds.
            if (snap.IsConnected)
            {
                _snap = snap;
                _reconnectAttempt = 0;
                RaiseAll();
                RebuildNotices();
                UiLog(LogLevel.Success, $"Связь с ККМ восстановлена: {ModelName} (зав. № {SerialNumber}).");
                Notify("Связь с ККМ восстановлена", $"{ModelName}, зав. № {SerialNumber}.", StatusLevel.Ok);
                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);
                return;
            }

            var wait = ReconnectDelays[Math.Min(_reconnectAttempt, ReconnectDelays.Length - 1)];
            _nextReconnectUtc = DateTime.UtcNow + wait;
            Log($"Автопереподключение не удалось, следующая попытка через {wait.TotalSeconds:0} сек.");
        }

        /// <summary>
        /// Connected wins. Otherwise a running scan or any busy command counts as Connecting, which
        /// is why RunBusy and ScanNetworkAsync raise the derived state.
        /// </summary>
        public KkmConnState ConnState => IsConnected ? KkmConnState.Connected : (_isScanning || _busy) ? KkmConnState.Connecting : KkmConnState.Disconnected;
        /// <summary>
        /// A block outranks no-print, which outranks the model name. A model of "-" means the model
        /// was not read.
        /// </summary>
        public string ConnStateText => ConnState switch
        {
            KkmConnState.Connected => IsKkmBlocked ? "ККМ: ЗАБЛОКИРОВАНА" : IsKkmNoPrint ? "ККМ: НЕ ПЕЧАТАЕТ" : ModelName == "-" ? "ККМ: готова" : "ККМ: " + ModelName,
            KkmConnState.Connecting => _isScanning ? "Поиск устройства…" : "Подключение…",
            _ => "ККМ: не подключена"
        };
        public bool IsConnStatePulsing => ConnState != KkmConnState.Disconnected;

        /// <summary>
        /// NaN rather than 0 when disconnected or not read, so bound controls get a value distinct
        /// from a real zero.
        /// </summary>
        public double ShiftRevenueValue => IsConnected && _snap.ShiftRevenue.HasValue ? _snap.ShiftRevenue.Value : Double.NaN;
        public double ShiftReceiptCountValue => IsConnected && _snap.ShiftReceiptCount.HasValue ? _snap.ShiftReceiptCount.Value : Double.NaN;
        public double ShiftCashValue => IsConnected && _snap.ShiftCashSum.HasValue ? _snap.ShiftCashSum.Value : Double.NaN;
        public bool HasShiftCash => IsConnected && _snap.ShiftCashSum.HasValue;
        /// <summary>
        /// The 24-hour expiry outranks the open or closed text. Any other shift text gives "—".
        /// </summary>
        public string ShiftBadgeText => !IsConnected ? "—" : IsShiftExpired24h ? "Истекла" : string.Equals(_snap.ShiftText, "ОТКРЫТА", StringComparison.OrdinalIgnoreCase) ? "Открыта" : string.Equals(_snap.ShiftText, "ЗАКРЫТА", StringComparison.OrdinalIgnoreCase) ? "Закрыта" : "—";
        /// <summary>
        /// Opening times with a year before 2000 are treated as unset, and the shift number is used
        /// instead when it is known.
        /// </summary>
        public string ShiftBadgeSubText => !IsConnected ? "нет связи" : _snap.ShiftOpenedAt.HasValue && _snap.ShiftOpenedAt.Value.Year >= 2000 ? $"с {_snap.ShiftOpenedAt.Value:HH:mm} · {ShiftDurationText}" : ShiftNumber != "-" ? "смена №" + ShiftNumber : "смена не открыта";
        public StatusLevel ShiftLevel => !IsConnected ? StatusLevel.Unknown : IsShiftExpired24h ? StatusLevel.Critical : string.Equals(_snap.ShiftText, "ОТКРЫТА", StringComparison.OrdinalIgnoreCase) ? StatusLevel.Ok : StatusLevel.Warning;
        public int? FnDaysLeftValue => IsConnected ? _snap.FnDaysLeft : null;
        /// <summary>
        /// Under 10 days is Critical, 10–30 is Warning, above 30 is Ok. Example: 9 is Critical, 10
        /// and 30 are Warning, 31 is Ok; unknown days give Unknown.
        /// </summary>
        public StatusLevel FnLevel { get { var d = FnDaysLeftValue; if (!d.HasValue) return StatusLevel.Unknown; if (d.Value < 10) return StatusLevel.Critical; if (d.Value <= 30) return StatusLevel.Warning; return StatusLevel.Ok; } }
        /// <summary>
        /// 1 gets the singular form; every other value, including 0, uses the abbreviated plural.
        /// </summary>
        public string FnDaysBadgeText { get { var d = FnDaysLeftValue; return d.HasValue ? d.Value == 1 ? "1 день" : $"{d.Value} дн." : "—"; } }
        public string FnDaysHint => FnLevel switch { StatusLevel.Critical => "ФН заканчивается " + FnExpireDate + " — замена срочно!", StatusLevel.Warning => "ФН заканчивается " + FnExpireDate + " — пора планировать замену.", StatusLevel.Ok => "ФН действителен до " + FnExpireDate + ".", _ => "Срок ФН не прочитан." };
        public bool IsFnCritical => FnLevel == StatusLevel.Critical;
        /// <summary>
        /// No OFD connection gives Critical; counted unsent documents give Warning; OfdHasUnsent
        /// explicitly false gives Ok; anything else is Unknown. Example: OfdHasUnsent true with a
        /// count of 0 or null is neither Warning nor Ok, so it shows as Unknown.
        /// </summary>
        public StatusLevel OfdLevel { get { if (!IsConnected) return StatusLevel.Unknown; if (_snap.OfdHasConnection == false) return StatusLevel.Critical; if (HasOfdUnsent) return StatusLevel.Warning; if (_snap.OfdHasUnsent == false) return StatusLevel.Ok; return StatusLevel.Unknown; } }
        public string OfdStatusText { get { var l = OfdLevel; return l switch { StatusLevel.Ok => "ОФД: все чеки отправлены", StatusLevel.Warning => $"ОФД: не отправлено {_snap.OfdUnsentDocumentsCount ?? 0}", StatusLevel.Critical => "ОФД: нет связи", _ => "ОФД: состояние неизвестно" }; } }
        /// <summary>
        /// Each optional line appears only when the snapshot holds that value.
        /// </summary>
        public string OfdDetailsText { get { if (!IsConnected) return "Подключитесь к ККМ."; var sb = new StringBuilder(); sb.AppendLine(OfdStatusText); sb.AppendLine($"ОФД: {OfdName} (ИНН {OfdInn})"); if (_snap.OfdFirstUnsentDateTime.HasValue) sb.AppendLine($"Первый неотправленный: {_snap.OfdFirstUnsentDateTime.Value:dd.MM.yyyy HH:mm}"); if (_snap.OfdLastSuccessfulConnection.HasValue) sb.AppendLine($"Последняя успешная связь: {_snap.OfdLastSuccessfulConnection.Value:dd.MM.yyyy HH:mm}"); if (!string.IsNullOrWhiteSpace(_snap.OfdErrorText)) sb.AppendLine($"Ошибка ОФД: {_snap.OfdErrorText}"); if (!string.IsNullOrWhiteSpace(_snap.OfdNetworkErrorText)) sb.AppendLine($"Сеть: {_snap.OfdNetworkErrorText}"); return sb.ToString().TrimEnd(); } }

        public bool IsLogPanelExpanded
        {
            get => _isLogPanelExpanded;
            set { if (_isLogPanelExpanded == value) return; _isLogPanelExpanded = value; OnPropertyChanged(nameof(IsLogPanelExpanded)); }
        }

        public bool HasNotices => Notices.Count > 0;

        public bool IsKkmBlocked { get; private set; }
        public bool IsKkmNoPrint { get; private set; }

        private void WireNotices() => Notices.CollectionChanged += OnNoticesChanged;

        private void OnNoticesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            => OnPropertyChanged(nameof(HasNotices));

        /// <summary>
        /// Also raises ConnStateText, because the header text depends on this flag.
        /// </summary>
        private void SetNoPrint(bool value)
        {
            if (IsKkmNoPrint == value) return;
            IsKkmNoPrint = value;
            OnPropertyChanged(nameof(IsKkmNoPrint));
            OnPropertyChanged(nameof(ConnStateText));
        }

        /// <summary>
        /// Compares both the flag and the text, so a change in the reasons alone still refreshes
        /// the bound text and header.
        /// </summary>
        private void SetBlockState(bool blocked, string text)
        {
            if (IsKkmBlocked == blocked && KkmBlockReasonsText == text) return;
            IsKkmBlocked = blocked;
            KkmBlockReasonsText = text;
            OnPropertyChanged(nameof(IsKkmBlocked));
            OnPropertyChanged(nameof(KkmBlockReasonsText));
            OnPropertyChanged(nameof(ConnStateText));
        }

        /// <summary>
        /// Clears and refills Notices from the health service on every call. When disconnected, the
        /// list stays empty and the block and no-print flags are reset. Reasons are logged only
        /// when their text changed since the last log, and the emoji prefixes make ClassifyForUi
        /// show them in the live panel as Error or Warning.
        /// </summary>
        private void RebuildNotices()
        {
            // Вызывается и из фонового потока (после сеанса с ККТ) — коллекция привязана к UI.
            if (!_uiDispatcher.CheckAccess())
            {
                _uiDispatcher.BeginInvoke(() => RebuildNotices());
                return;
            }
            Notices.Clear();
            if (!IsConnected) { SetBlockState(false, string.Empty); SetNoPrint(false); return; }

            var health = _healthService.ReadHealth(_snap, BlockErrorCode, BlockErrorText);
            foreach (var notice in _noticeBuilder.Build(health))
                Notices.Add(notice);

            var reasonsText = KktBlockReasons.ToText(health.BlockReasons);
            SetBlockState(health.IsBlocked, reasonsText);
            SetNoPrint(health.IsNoPrint);

            if (reasonsText != _lastLoggedBlockReasons)
            {
                _lastLoggedBlockReasons = reasonsText;
                if (health.IsBlocked) Log($"❌ ККМ заблокирована. Причины:\n{reasonsText}");
                else if (health.IsNoPrint) Log($"⚠ ККМ не печатает:\n{reasonsText}");
                else if (reasonsText.Length > 0) Log($"⚠ Состояние ККМ:\n{reasonsText}");
            }
        }

        /// <summary>Код недавней ошибки драйвера или 0 — тогда текста ошибки нет.</summary>
        private int BlockErrorCode => _kkt.Service.RecentErrorCode;
        /// <summary>
        /// When the code is 0 the text is null, even if the driver still holds an older error text.
        /// </summary>
        private string BlockErrorText => BlockErrorCode == 0 ? null : _kkt.Service.LastErrorText;

        public DateTime? BlockStatusReadAt => IsConnected ? _snap.ReadAt : null;

        /// <summary>
        /// Empty when disconnected. The same snapshot and error inputs feed the health service in
        /// RebuildNotices and the sheet value in SmartUpdateToCloudAsync.
        /// </summary>
        public List<BlockReason> GetBlockReasons()
            => IsConnected
                ? KktBlockReasons.Analyze(_snap, BlockErrorCode, BlockErrorText)
                : new List<BlockReason>();
        public List<KeyValuePair<string, string>> GetBlockDiagnostics()
        {
            if (!IsConnected) return new List<KeyValuePair<string, string>>();
            return KktBlockReasons.BuildDiagnostics(_snap, BlockErrorCode, BlockErrorText);
        }

        /// <summary>
        /// Plain-text report: a status line from the same reasons list, then the device identity,
        /// the reasons if any, and every diagnostic key/value pair.
        /// </summary>
        public string BuildBlockReportText()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Состояние ККМ на {DateTime.Now:dd.MM.yyyy HH:mm}");
            if (!IsConnected) { sb.AppendLine("ККМ не подключена."); return sb.ToString(); }

            var reasons = GetBlockReasons();
            sb.AppendLine(KktBlockReasons.IsBlocked(_snap, reasons) ? "СТАТУС: ЗАБЛОКИРОВАНА"
                : KktBlockReasons.IsNoPrint(_snap, reasons) ? "СТАТУС: НЕ ПЕЧАТАЕТ"
                : reasons.Count > 0 ? "СТАТУС: есть предупреждения" : "СТАТУС: работает");

            sb.AppendLine($"ККМ: {ModelName}, зав. № {SerialNumber}, РНМ {KktRegNumber}");

            if (reasons.Count > 0)
            {
                sb.AppendLine(); sb.AppendLine("Причины:");
                sb.AppendLine(KktBlockReasons.ToText(reasons));
            }

            sb.AppendLine(); sb.AppendLine("Данные ККМ:");
            foreach (var kv in GetBlockDiagnostics()) sb.AppendLine($"{kv.Key}: {kv.Value}");
            return sb.ToString();
        }

        /// <summary>
        /// Returns a completed task when disconnected. Otherwise it does a busy re-read; unlike
        /// RefreshAsync, it does not push to the cloud.
        /// </summary>
        public Task RefreshBlockStatusAsync()
        {
            if (!IsConnected) return Task.CompletedTask;
            return RunBusy(async () =>
            {
                BusyText = "Читаю состояние ККМ...";
                _snap = await _kkt.RefreshShiftAsync(Log);
                RaiseAll();
                RebuildNotices();
            });
        }

        public RelayCommand ConnectCommand { get; }
        public RelayCommand DisconnectCommand { get; }
        public RelayCommand CheckShiftCommand { get; }
        public RelayCommand OpenShiftCommand { get; }
        public RelayCommand CloseShiftAllCommand { get; }
        public RelayCommand PrintLastDocCopyCommand { get; }
        public RelayCommand ExportFnChecksCommand { get; }
        public RelayCommand ExportKktSettingsCommand { get; }
        public RelayCommand ImportKktSettingsCommand { get; }
        public RelayCommand WriteToiletCodeCommand { get; }

        public RelayCommand RefreshKktLicensesCommand { get; private set; }
        public RelayCommand ExportKktLicensesCommand { get; private set; }
        public RelayCommand CopyKktLicensesCommand { get; private set; }

        /// <summary>
        /// Export and copy depend only on a report having been read, not on the connection, so a
        /// report read earlier can still be exported after a disconnect.
        /// </summary>
        private void InitKktLicensesCommands()
        {
            RefreshKktLicensesCommand = new RelayCommand(() => _ = ReadKktLicensesAsync(),
                () => IsConnected && !_busy && !_disposed);
            ExportKktLicensesCommand = new RelayCommand(() => _ = ExportKktLicensesAsync(),
                () => _kktLicensesReport != null && !_busy && !_disposed);
            CopyKktLicensesCommand = new RelayCommand(CopyKktLicenses, () => _kktLicensesReport != null && !_disposed);
        }

        internal void RaiseKktLicensesCommandStates()
        {
            RefreshKktLicensesCommand?.RaiseCanExecuteChanged();
            ExportKktLicensesCommand?.RaiseCanExecuteChanged();
            CopyKktLicensesCommand?.RaiseCanExecuteChanged();
        }

        public bool HasKktLicenses
        {
            get => _hasKktLicenses;
            private set { if (_hasKktLicenses == value) return; _hasKktLicenses = value; OnPropertyChanged(nameof(HasKktLicenses)); }
        }

        public string KktLicensesEmptyText
        {
            get => _kktLicensesEmptyText;
            private set { if (_kktLicensesEmptyText == value) return; _kktLicensesEmptyText = value; OnPropertyChanged(nameof(KktLicensesEmptyText)); }
        }

        public string KktVerModel { get => _kktVerModel; private set { if (_kktVerModel == value) return; _kktVerModel = value; OnPropertyChanged(nameof(KktVerModel)); } }
        public string KktVerSerial { get => _kktVerSerial; private set { if (_kktVerSerial == value) return; _kktVerSerial = value; OnPropertyChanged(nameof(KktVerSerial)); } }
        public string KktVerFirmware { get => _kktVerFirmware; private set { if (_kktVerFirmware == value) return; _kktVerFirmware = value; OnPropertyChanged(nameof(KktVerFirmware)); } }
        public string KktVerConfiguration { get => _kktVerConfiguration; private set { if (_kktVerConfiguration == value) return; _kktVerConfiguration = value; OnPropertyChanged(nameof(KktVerConfiguration)); } }
        public string KktVerTemplates { get => _kktVerTemplates; private set { if (_kktVerTemplates == value) return; _kktVerTemplates = value; OnPropertyChanged(nameof(KktVerTemplates)); } }
        public string KktVerBoot { get => _kktVerBoot; private set { if (_kktVerBoot == value) return; _kktVerBoot = value; OnPropertyChanged(nameof(KktVerBoot)); } }
        public string KktVerControlUnit { get => _kktVerControlUnit; private set { if (_kktVerControlUnit == value) return; _kktVerControlUnit = value; OnPropertyChanged(nameof(KktVerControlUnit)); } }
        public string KktVerDriver { get => _kktVerDriver; private set { if (_kktVerDriver == value) return; _kktVerDriver = value; OnPropertyChanged(nameof(KktVerDriver)); } }

        /// <summary>
        /// The driver read runs on the thread pool. The report, version fields and license list are
        /// then applied together on the UI thread, and the export and copy commands are
        /// re-evaluated because they depend on the report.
        /// </summary>
        private async Task ReadKktLicensesAsync()
        {
            if (!IsConnected)
            {
                KktLicensesEmptyText = "Сначала подключитесь к ККТ.";
                Log("Лицензии ККТ: нет подключения.");
                return;
            }

            await RunBusy(async () =>
            {
                BusyText = "Читаю лицензии и версии ККТ...";
                Log("=== READ KKT LICENSES CLICK ===");
                UiLog(LogLevel.Info, "Чтение лицензий и версий ККТ…");

                var report = await Task.Run(() => KktLicenseInfoService.Read(_kkt.Service, Log));
                await UiInvokeAsync(() =>
                {
                    _kktLicensesReport = report;
                    KktVerModel = LicDash(report.Versions.ModelName);
                    KktVerSerial = LicDash(report.Versions.Serial);
                    KktVerFirmware = LicDash(report.Versions.Firmware);
                    KktVerConfiguration = LicDash(report.Versions.Configuration);
                    KktVerTemplates = LicDash(report.Versions.Templates);
                    KktVerBoot = LicDash(report.Versions.Boot);
                    KktVerControlUnit = LicDash(report.Versions.ControlUnit);
                    KktVerDriver = LicDash(report.Versions.Driver);

                    KktLicenses.Clear();
                    foreach (var l in report.Licenses) KktLicenses.Add(l);
                    HasKktLicenses = KktLicenses.Count > 0;
                    KktLicensesEmptyText = HasKktLicenses
                        ? ""
                        : "Касса не вернула ни одной лицензии. На части прошивок список лицензий недоступен через драйвер.";
                    RaiseKktLicensesCommandStates();
                });

                UiLog(LogLevel.Info, $"Лицензии ККТ: получено {report.Licenses.Count}, прошивка {report.Versions.Firmware}, драйвер {report.Versions.Driver}.");
            });
        }

        /// <summary>
        /// Null or blank becomes "-"; any other value is trimmed.
        /// </summary>
        private static string LicDash(string s) => string.IsNullOrWhiteSpace(s) ? "-" : s.Trim();

        /// <summary>
        /// Works from the cached report without touching the device. The serial in the suggested
        /// file name falls back to "kkt". The format follows the chosen extension: ".txt" in any
        /// case writes text, and anything else writes JSON.
        /// </summary>
        private async Task ExportKktLicensesAsync()
        {
            var report = _kktLicensesReport;
            if (report == null) return;

            string serial = (report.Versions.Serial ?? "").Trim();
            if (serial == "-" || serial.Length == 0) serial = "kkt";

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Сохранить лицензии и версии ККТ",
                Filter = "JSON файл (*.json)|*.json|Текстовый файл (*.txt)|*.txt",
                FileName = $"licenses_{serial}_{DateTime.Now:yyyy-MM-dd_HH-mm}.json",
            };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;

            try
            {
                string data = dlg.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                    ? KktLicenseInfoService.ToText(report)
                    : KktLicenseInfoService.ToJson(report);
                await File.WriteAllTextAsync(dlg.FileName, data);

                Log($"Лицензии ККТ сохранены: {dlg.FileName} (лицензий: {report.Licenses.Count}).");
                MessageBox.Show(
                    $"Готово!\n\nККТ: {report.Versions.ModelName}\nЗаводской номер: {report.Versions.Serial}\n" +
                    $"Лицензий выгружено: {report.Licenses.Count}\n\nФайл: {dlg.FileName}",
                    "Лицензии и версии ККТ", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Log("Выгрузка лицензий EX: " + ex.Message);
                MessageBox.Show("Не удалось сохранить файл: " + ex.Message,
                    "Лицензии и версии ККТ", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Clipboard failures are only logged.
        /// </summary>
        private void CopyKktLicenses()
        {
            var report = _kktLicensesReport;
            if (report == null) return;
            try
            {
                Clipboard.SetText(KktLicenseInfoService.ToText(report));
                UiLog(LogLevel.Info, "Лицензии и версии ККТ скопированы в буфер обмена.");
            }
            catch (Exception ex) { Log("Копирование лицензий EX: " + ex.Message); }
        }

        public RelayCommand ExportChecksToDocumentsCommand { get; private set; }
        public RelayCommand StopChecksExportCommand { get; private set; }
        public RelayCommand OpenChecksDocumentsFolderCommand { get; private set; }
        public RelayCommand CopyKkmApiTokenCommand { get; private set; }
        public RelayCommand RefreshKkmApiTokenCommand { get; private set; }
        public RelayCommand ImportKkmApiTokenCommand { get; private set; }

        /// <summary>Галочка «Сервис ККМ: опрос задач» — включить/выключить фоновый опрос заданий.</summary>
        public bool KkmApiEnabled
        {
            get => _kkmApiEnabled;
            set
            {
                // Saves the flag first, then logs and reloads the view. The reload also recomputes
                // the status line, which shows the "off" text when the service is disabled.
                if (_kkmApiEnabled == value) return;
                _kkmApiEnabled = value;
                KkmServiceSettingsStore.Update(s => { s.KkmApiEnabled = value; return true; });
                Log($"Сервис ККМ: опрос задач {(value ? "включён" : "выключен")}.");
                OnPropertyChanged(nameof(KkmApiEnabled));
                LoadKkmServiceView();
            }
        }

        /// <summary>Галочка «тестовый сервер»: false — боевой сервер, true — тестовый.</summary>
        public bool KkmApiUseTestServer
        {
            get => KkmApiClient.IsTestEnvironment(_kkmApiEnvironment);
            set
            {
                // Only "test" or "prod" is ever written; the getter asks KkmApiClient whether the
                // stored value counts as test.
                string env = value ? "test" : "prod";
                if (_kkmApiEnvironment == env) return;
                _kkmApiEnvironment = env;
                KkmServiceSettingsStore.Update(s => { s.KkmApiEnvironment = env; return true; });
                Log($"Сервис ККМ: сервер → {KkmApiServerText}.");
                OnPropertyChanged(nameof(KkmApiUseTestServer));
                OnPropertyChanged(nameof(KkmApiServerText));
            }
        }

        /// <summary>Адрес сервера, на который сейчас ходит служба (только для показа в окне).</summary>
        public string KkmApiServerText => KkmApiClient.ResolveBaseUri(_kkmApiEnvironment, null).Host;

        /// <summary>Уровень индикаторной точки: off / ok / warn / error.</summary>
        public string KkmApiStatusLevel => !_kkmApiEnabled ? "off" : _kkmApiState switch
        {
            "online" => "ok",
            "notbound" or "notoken" => "warn",
            "error" => "error",
            _ => "off"
        };
        public string KkmApiStatusText => _kkmApiStatusText;

        /// <summary>РНМ ККМ, чей токен показан.</summary>
        public string KkmApiRnmText => _kkmApiRnm.Length > 0 ? "РНМ " + _kkmApiRnm : "касса ещё не запомнена";

        /// <summary>Полный токен — для кнопки «Копировать» (буфер обмена), в поле он не показывается.</summary>
        public string KkmApiToken => _kkmApiToken;

        /// <summary>Токен, замаскированный: точки и последние 4 символа. «токена нет», если его ещё не получали.</summary>
        public string KkmApiTokenMasked
        {
            get
            {
                // Always 12 dots plus at most four trailing characters. Example: a token
                // "abcd1234wxyz" shows as the dots followed by "wxyz"; a token of three characters
                // is shown whole after the dots.
                if (_kkmApiToken.Length == 0) return "токена нет";
                var dots = new string('•', 12);
                var tail = _kkmApiToken.Length > 4 ? _kkmApiToken[^4..] : _kkmApiToken;
                return dots + tail;
            }
        }

        /// <summary>Перечитать настройки и состояние (служба обновляет last_state сама; здесь — отрисовка).</summary>
        public void LoadKkmServiceView()
        {
            void Raise()
            {
                OnPropertyChanged(nameof(KkmApiEnabled));
                OnPropertyChanged(nameof(KkmApiUseTestServer));
                OnPropertyChanged(nameof(KkmApiServerText));
                OnPropertyChanged(nameof(KkmApiStatusLevel));
                OnPropertyChanged(nameof(KkmApiStatusText));
                OnPropertyChanged(nameof(KkmApiRnmText));
                OnPropertyChanged(nameof(KkmApiToken));
                OnPropertyChanged(nameof(KkmApiTokenMasked));
                CopyKkmApiTokenCommand?.RaiseCanExecuteChanged();
            }
            try
            {
                // Settings are read fresh on every call. The token shown belongs to the connected
                // device's identity when there is one, otherwise to the remembered identity; with
                // neither, the RNM and token are empty.
                var s = KkmServiceSettingsStore.Load();
                _kkmApiEnabled = s.KkmApiEnabled;
                _kkmApiEnvironment = string.IsNullOrWhiteSpace(s.KkmApiEnvironment) ? "prod" : s.KkmApiEnvironment.Trim();

                // Чей токен показываем: в первую очередь — подключённой ККМ (по одному токену на РНМ).
                // Кассы нет — последней запомненной.
                KktIdentity identity = IsConnected ? KkmService.IdentityFromSnapshot(_snap) : null;
                identity ??= KkmService.RememberedIdentity();
                _kkmApiRnm = identity?.Rnm ?? "";
                _kkmApiToken = "";
                if (identity != null &&
                    KkmTokenVault.TryRead(identity.Rnm, out string tok, out _) == KkmTokenVault.ReadResult.Found)
                    _kkmApiToken = tok ?? "";

                // A disabled service shows state "off" whatever LastState was saved. The check
                // time is appended only when LastStateAt parses.
                _kkmApiState = s.KkmApiEnabled ? (s.LastState ?? "") : "off";
                string when = DateTime.TryParse(s.LastStateAt, out var at) ? $" (проверено {at:dd.MM HH:mm})" : "";
                _kkmApiStatusText = s.KkmApiEnabled
                    ? (string.IsNullOrEmpty(s.LastState)
                        ? "Сервис ККМ: ещё не проверялся — нажмите «Обновить»."
                        : $"Сервис ККМ: {StateName(s.LastState)}{(string.IsNullOrWhiteSpace(s.LastStateNote) ? "" : " — " + s.LastStateNote)}{when}.")
                    : "Сервис ККМ: опрос задач выключен.";
            }
            catch (Exception ex) { Log("Сервис ККМ: чтение состояния EX: " + ex.Message); }

            // Callers may be on any thread, so property and command notifications are raised on
            // the UI dispatcher.
            if (_uiDispatcher.CheckAccess()) Raise();
            else _uiDispatcher.BeginInvoke((Action)Raise);
        }

        /// <summary>
        /// Unknown states are shown as they are; null gives an empty string.
        /// </summary>
        private static string StateName(string state) => state switch
        {
            "online" => "подключено",
            "notbound" => "ККМ не привязана в кабинете",
            "notoken" => "нет токена",
            "off" => "выключено",
            "error" => "ошибка",
            _ => state ?? ""
        };

        /// <summary>
        /// Does nothing without a token; the command's CanExecute uses the same length check.
        /// </summary>
        private void CopyKkmApiToken()
        {
            try
            {
                if (_kkmApiToken.Length > 0)
                {
                    System.Windows.Clipboard.SetText(_kkmApiToken);
                }
            }
            catch (Exception ex) { Log("Копирование токена EX: " + ex.Message); }
        }

        /// <summary>Кнопка «Обновить»: одна проверка связи/состояния в фоне (как один тик службы).</summary>
        private async Task RefreshKkmServiceAsync()
        {
            // Identity is taken only from a connected device. When the service is disabled, the
            // view is reloaded and nothing is sent. BuildCredentials can return null, and then no
            // request goes out. The view is reloaded at the end in every case, including after an
            // exception.
            try
            {
                var svc = new KkmService(Log);
                var identity = IsConnected ? KkmService.IdentityFromSnapshot(_snap) : null;
                if (!_kkmApiEnabled) { LoadKkmServiceView(); return; }
                var creds = svc.BuildCredentials(identity, identity != null);
                if (creds != null) await svc.PeekAsync(creds, CancellationToken.None);
            }
            catch (Exception ex) { Log("Сервис ККМ: проверка EX: " + ex.Message); }
            LoadKkmServiceView();
        }

        /// <summary>Ввод токена со старого компьютера.
        /// Токен кладём в специальную ячейку pending: до подключения кассы неизвестно, к ККМ какого РНМ он относится —
        /// при подключении программа показывает её номер и спрашивает, привязать ли токен к ней.</summary>
        private void ImportKkmApiToken()
        {
            // Null means the dialog was cancelled; invalid input is never returned.
            string token = AskToken();
            if (token == null) return; // отмена или пустой ввод

            // Stored under the fixed name "pending" rather than an RNM, because the device it
            // belongs to is not known until one is connected.
            if (!KkmTokenVault.Write("pending", token, out string err))
            {
                Log("Сервис ККМ: токен со старого компьютера не сохранён (" + err + ").");
                MessageBox.Show("Не удалось сохранить токен в хранилище Windows:\n" + err,
                    "Токен ККМ", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // введённый вручную токен снова «новый» — даже если раньше его уже спрашивали и мы его удалили
            KkmServiceSettingsStore.Update(s => { s.KkmApiPendingUsedHash = null; return true; });
            Log("Сервис ККМ: введён токен со старого компьютера (…" + Tail(token) + ") — ждёт подтверждения при подключении кассы.");
            // With a device already connected, the binding question is asked right away; otherwise
            // it waits for the next connect.
            if (IsConnected)
                CheckPendingKkmToken();
            else
                MessageBox.Show("Токен сохранён.\nПодключите кассу — программа покажет её РНМ и спросит, привязать ли к ней этот токен.",
                    "Токен ККМ", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Last four characters for logs and dialogs; shorter strings are shown whole.
        /// </summary>
        private static string Tail(string t) => t.Length > 4 ? t[^4..] : t;

        /// <summary>При каждом подключении ККМ: показать её РНМ и спросить, привязать ли токен,
        /// введённый вручную со старого компьютера. Связку не меняем, пока не спросим.</summary>
        private void CheckPendingKkmToken()
        {
            // Runs on the UI thread because it shows a MessageBox; the connect background task
            // calls it through UiInvokeAsync. It needs a usable RNM from the snapshot. A vault
            // read error is logged and the pending token stays where it is.
            if (_disposed || !IsConnected) return;
            string rnm = KkmService.CleanValue(_snap.KktRegNumber);
            if (rnm == null) return;
            var r = KkmTokenVault.TryRead("pending", out string pending, out string err);
            if (r == KkmTokenVault.ReadResult.Error) { Log("Сервис ККМ: введённый токен не прочитан из хранилища Windows (" + err + ")."); return; }
            if (r != KkmTokenVault.ReadResult.Found || pending == null) return;

            // A matching used-fingerprint means this token was already decided on but its deletion
            // failed. It is deleted now without asking again.
            var settings = KkmServiceSettingsStore.Load();
            // этот токен уже спрашивали и удалить его не вышло:
            // просто стираем и не спрашиваем снова по каждому подключению
            if (settings.KkmApiPendingUsedHash == KkmService.TokenFingerprint("pending", pending))
            {
                KkmTokenVault.Delete("pending");
                return;
            }

            // If this RNM already holds exactly this token there is nothing to decide, and the
            // pending copy is only consumed.
            string current = KkmTokenVault.TryRead(rnm, out string cur, out _) == KkmTokenVault.ReadResult.Found ? cur : null;
            if (current == pending) // этот токен уже на кассе — спрашивать нечего
            {
                ConsumePendingToken(pending);
                return;
            }
            if (Interlocked.CompareExchange(ref _pendingAsking, 1, 0) != 0) return; // диалог уже открыт (повторное подключение)
            // The flag is released in finally, so an exception anywhere in the dialog path cannot
            // leave it stuck at 1.
            try
            {
                // совпадает ли введённый токен с прежним токеном этой кассы
                settings.KkmApiTokenHashes.TryGetValue(rnm, out var knownHash);
                // Compares the RNM-specific fingerprint of the pending token with the one recorded
                // for this RNM. With no recorded fingerprint, no note is added.
                string knownNote = string.IsNullOrEmpty(knownHash) ? ""
                                 : knownHash == KkmService.TokenFingerprint(rnm, pending)
                                     ? "\n\nЭто прежний токен этой кассы."
                                     : "\n\nВнимание: этот токен НЕ совпадает с прежним токеном этой кассы на этом компьютере.";

                // Two wordings: binding to a device that has no token yet, or replacing an
                // existing one. Only Yes attaches the token.
                bool attach = MessageBox.Show(current == null
                        ? $"Привязать введённый токен (…{Tail(pending)}) к кассе РНМ {rnm}?{knownNote}\n\n" +
                          "Да — сервис узнает кассу как прежнюю.\n" +
                          "Нет — введённый токен будет удалён."
                        : $"У кассы РНМ {rnm} на этом компьютере уже есть токен (…{Tail(current)}).\n" +
                          $"Заменить его введённым (…{Tail(pending)})?{knownNote}\n\n" +
                          "Нет — введённый токен будет удалён, касса останется со своим.",
                        "Токен ККМ", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

                // за время диалога токен могли сменить — не привязываем то, чего не спрашивали
                if (KkmTokenVault.TryRead("pending", out string stillPending, out _) != KkmTokenVault.ReadResult.Found
                    || stillPending != pending) return;

                // On No, the pending token is consumed and the device keeps whatever token it had.
                if (!attach) { ConsumePendingToken(pending); Log($"Сервис ККМ: введённый токен (…{Tail(pending)}) не привязан к кассе РНМ {rnm} — удалён."); return; }
                // A failed write keeps the pending token, so the question comes up again on the
                // next connect.
                if (!KkmTokenVault.Write(rnm, pending, out string writeError))
                {
                    Log($"Сервис ККМ: введённый токен не привязан к РНМ {rnm} ({writeError}).");
                    MessageBox.Show("Не удалось сохранить токен в хранилище Windows:\n" + writeError, "Токен ККМ", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The fingerprint is recorded before the pending token is consumed, so later
                // imports can be compared against it in the note above.
                KkmServiceSettingsStore.Update(st => { st.KkmApiTokenHashes[rnm] = KkmService.TokenFingerprint(rnm, pending); return true; });
                ConsumePendingToken(pending);
                Log($"Сервис ККМ: токен со старого компьютера (…{Tail(pending)}) привязан к кассе РНМ {rnm}.");
            }
            finally { Interlocked.Exchange(ref _pendingAsking, 0); LoadKkmServiceView(); }
        }

        /// <summary>Разобранный токен удаляем. Если удалить не вышло, запоминаем его отпечаток,
        /// чтобы не спрашивать о нём снова при каждом подключении.</summary>
        private static void ConsumePendingToken(string pending)
        {
            // Example: the delete succeeds, so the used-fingerprint is cleared; the delete fails,
            // so this token's fingerprint is saved, and the next CheckPendingKkmToken deletes it
            // without a dialog.
            if (KkmTokenVault.Delete("pending"))
            {
                KkmServiceSettingsStore.Update(s => { s.KkmApiPendingUsedHash = null; return true; });
                return;
            }
            string fp = KkmService.TokenFingerprint("pending", pending);
            KkmServiceSettingsStore.Update(s => { s.KkmApiPendingUsedHash = fp; return true; });
        }

        /// <summary>Простое окно ввода токена.</summary>
        private static string AskToken()
        {
            // Builds a modal window in code, owned by the host window. MaxLength limits input to
            // 512 characters, and the hint line shows validation messages.
            var box = new System.Windows.Controls.TextBox { Margin = new Thickness(0, 4, 0, 6), MaxLength = 512, FontFamily = new System.Windows.Media.FontFamily("Consolas") };
            var hint = new System.Windows.Controls.TextBlock { Foreground = System.Windows.Media.Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, MinHeight = 18 };
            var ok = new System.Windows.Controls.Button { Content = "Сохранить", IsDefault = true, MinWidth = 100, Margin = new Thickness(0, 0, 8, 0) };
            var cancel = new System.Windows.Controls.Button { Content = "Отмена", IsCancel = true, MinWidth = 100 };
            var buttons = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0)
            };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);

            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "На старом компьютере: «Сервис ККМ» → «Показать» → «Копировать» (или MARS → токен кассы). " +
                                                                               "Вставьте токен сюда. При подключении кассы программа покажет её РНМ и спросит, привязать ли к ней токен.",
                                  TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Токен" });
            panel.Children.Add(box);
            panel.Children.Add(hint);
            panel.Children.Add(buttons);

            var win = new Window
            {
                Title = "Токен со старого компьютера",
                Content = panel,
                Width = 480,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = EvvoDex.Services.KktHost.Window,
                ShowInTaskbar = false
            };
            win.Loaded += (_, __) => box.Focus();

            string token = null;
            // Invalid input keeps the window open and shows the hint. Only a valid token sets
            // DialogResult, so Cancel or closing the window returns null.
            ok.Click += (_, __) =>
            {
                var txt = (box.Text ?? "").Trim();
                if (!KkmService.IsValidToken(txt)) { hint.Text = "Токен пустой, слишком длинный или с пробелами — скопируйте его целиком."; return; }
                token = txt;
                win.DialogResult = true;
            };

            return win.ShowDialog() != true ? null : token;
        }
        /// <summary>
        /// The open-folder command has no CanExecute. The token copy command follows the cached
        /// token length, which LoadKkmServiceView re-evaluates. The method ends by filling the
        /// service view once.
        /// </summary>
        private void InitLiteFeatures()
        {
            ExportChecksToDocumentsCommand = new RelayCommand(() => _ = ExportChecksToDocumentsAsync(),
                () => IsConnected && !_busy && !_disposed);
            StopChecksExportCommand = new RelayCommand(StopChecksExport,
                () => { var c = _checksExportCts; return c != null && !c.IsCancellationRequested; });
            OpenChecksDocumentsFolderCommand = new RelayCommand(OpenChecksDocumentsFolder, null);
            CopyKkmApiTokenCommand = new RelayCommand(CopyKkmApiToken, () => _kkmApiToken.Length > 0);
            RefreshKkmApiTokenCommand = new RelayCommand(() => _ = RefreshKkmServiceAsync(), () => !_disposed);
            ImportKkmApiTokenCommand = new RelayCommand(ImportKkmApiToken, () => !_disposed);
            LoadKkmServiceView();
        }

        private void RaiseLiteCommandStates()
        {
            ExportChecksToDocumentsCommand?.RaiseCanExecuteChanged();
            StopChecksExportCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>Окно спрятали в трей: порт ККМ освобождаем.
        /// Возвращает false, если идёт операция и связь нужна до её конца.</summary>
        public bool TryDisconnectForHiddenWindow()
        {
            // Returns true when nothing holds the port, or after starting a disconnect that it
            // does not await. Returns false while a command or the Documents export still needs
            // the device.
            if (_disposed || !_snap.IsConnected) return true;
            if (_busy || _checksExportCts != null) return false; // в середине операции — связь нужна до конца
            Log("Окно свёрнуто — отключаюсь от ККМ, порт освобождается.");
            _ = DisconnectAsync();
            return true;
        }

        public string CurrentToiletCode
        {
            get => _currentToiletCode;
            set
            {
                if (_currentToiletCode == value) return;
                _currentToiletCode = value ?? "";
                OnPropertyChanged(nameof(CurrentToiletCode));
                OnPropertyChanged(nameof(ToiletCodeHint));
            }
        }

        /// <summary>
        /// Trailing '#', CR, LF and spaces are trimmed for display. Example: "1234#" is shown as
        /// 1234.
        /// </summary>
        public string ToiletCodeHint => _currentToiletCode.Length > 0
            ? "Сейчас в ККМ: " + _currentToiletCode.TrimEnd('#', '\r', '\n', ' ')
            : "Код от туалета";

        /// <summary>
        /// Null or empty removes the saved code by storing null.
        /// </summary>
        private void SaveToiletCodeSetting(string value)
        {
            try
            {
                new EvvoDex.Services.AppSettingsStore("EvvoDex").Update(s => { s.ToiletCode = string.IsNullOrEmpty(value) ? null : value; return true; });
            }
            catch (Exception ex) { Log("Save ToiletCode EX: " + ex.Message); }
        }

        public bool IsChecksExportRunning => _checksExportCts != null;
        public string ChecksDocumentsFolderText => "Папка: " + EvvoDex.Services.KkmApi.DocumentsChecksExport.BaseDir;

        /// <summary>
        /// Invoke is synchronous, so the Stop command state is already current when the export
        /// starts or after it ends.
        /// </summary>
        private void SetChecksExportCts(CancellationTokenSource cts)
        {
            _checksExportCts = cts;
            // Может вызываться не из UI-потока — уведомляем через UI-диспетчер.
            _uiDispatcher.Invoke(() =>
            {
                OnPropertyChanged(nameof(IsChecksExportRunning));
                StopChecksExportCommand?.RaiseCanExecuteChanged();
            });
        }

        /// <summary>
        /// Cancellation is cooperative: the runner finishes the current document first.
        /// ObjectDisposedException is ignored because the using block disposes the source when the
        /// export ends, and a click can land at that moment.
        /// </summary>
        private void StopChecksExport()
        {
            var cts = _checksExportCts;
            if (cts == null || cts.IsCancellationRequested) return;
            Log("Выгрузка в Документы: нажата «Остановить».");
            BusyText = "Выгрузка в Документы: останавливаю (дочитываю текущий документ)…";
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            StopChecksExportCommand.RaiseCanExecuteChanged();
        }

        private static string FormatElapsed(TimeSpan t)
            => KktNightRun.FormatElapsed(t);

        /// <summary>
        /// Needs an identity (RNM and INN) from the snapshot; without one, nothing runs.
        /// </summary>
        private async Task ExportChecksToDocumentsAsync()
        {
            var identity = KkmService.IdentityFromSnapshot(_snap);
            if (!IsConnected || identity == null)
            {
                MessageBox.Show("Подключите ККМ: нужны её РНМ и ИНН.", "Выгрузка в Документы",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await RunBusy(async () =>
            {
                BusyText = "Выгрузка в Документы: чтение недостающих дней из ФН…";
                UiLog(LogLevel.Info, "Выгрузка чеков по дням в Документы…");

                var svc = _kkt.Service;
                var watch = Stopwatch.StartNew();
                using (var cts = new CancellationTokenSource())
                {
                    // Cleared in the finally below even when the runner throws, so the Stop button
                    // disables and hidden-window disconnect is allowed again.
                    SetChecksExportCts(cts);
                    DocumentsExportRunner.Result res;
                    try
                    {
                        // Progress updates are ignored once cancellation is requested, so the
                        // "stopping" text set by StopChecksExport stays visible.
                        res = await Task.Run(() => DocumentsExportRunner.Run(svc, identity, Log,
                            p => { if (!cts.IsCancellationRequested) BusyText = "Выгрузка в Документы: " + p + " · прошло " + FormatElapsed(watch.Elapsed); },
                            cts.Token));
                    }
                    finally { SetChecksExportCts(null); }
                    watch.Stop();
                    var elapsedText = FormatElapsed(watch.Elapsed);
                    var s = res.Sync;
                    var summary = res.Summary;
                    Log($"Выгрузка в Документы: {(res.Stopped ? "остановлена" : "завершена")}, заняла {elapsedText}.");
                    // Started without awaiting, so the summary dialog does not wait for the cloud.
                    _ = SyncUnreadDaysToCloudAsync(); // запись в облако — фоном

                    // A stopped export gets a short summary and an offer to open the folder; the
                    // full summary below is skipped.
                    if (res.Stopped)
                    {
                        UiLog(LogLevel.Warning, $"Выгрузка в Документы остановлена: сохранено дней {s.DaysSaved}, чеков {s.ChecksCount}, время {elapsedText}.");
                        if (MessageBox.Show(
                                $"Выгрузка остановлена.\nВремя: {elapsedText}\n\n" +
                                $"Сохранено дней: {s.DaysSaved}, чеков: {s.ChecksCount}.\n" +
                                "Прочитанное не пропало — следующая выгрузка продолжит с того же места.\n\nПапка: " + summary.Folder + "\n\nОткрыть папку?",
                                "Выгрузка в Документы", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                            OpenFolder(summary.Folder);
                        return;
                    }

                    // Three cases: days were saved, so their counts are shown; nothing was saved
                    // but some documents were unreadable, so this line stays empty and the
                    // unreadable line explains; nothing was saved and nothing was unreadable, so
                    // everything was already exported.
                    string repairLine = s.DaysSaved > 0
                        ? $"Дочитано из ФН дней: {s.DaysSaved}, чеков: {s.ChecksCount}.\n"
                        : (s.DocumentsUnreadable > 0 ? "" : "Новых завершённых дней в ФН нет — всё уже было выгружено.\n");
                    if (s.DocumentsUnreadable > 0)
                    {
                        // Часть документов ФН не прочиталась целиком: дни с ними
                        // перечисляем, при следующей выгрузке они будут дочитаны.
                        var bad = s.IncompleteDays;
                        // Lists at most eight days, with an ellipsis beyond. Example: 10
                        // incomplete days show the count 10 in parentheses, the first 8 dates,
                        // then "…".
                        string daysLine = bad.Count > 0
                            ? $"Дни с такими чеками ({bad.Count}): " +
                              string.Join(", ", bad.Take(8).Select(d => d.ToString("dd.MM.yyyy"))) + (bad.Count > 8 ? "…" : "") +
                              " — они записаны в файл дня в список «unread»; при следующей выгрузке дочитаю только их.\n"
                            : "Подробности — в журнале.\n";
                        repairLine += $"Есть в ФН, но целиком не прочиталось чеков: {s.DocumentsUnreadable}. {daysLine}";
                    }

                    var ts = res.Today;
                    // A null result means the FN read for today failed; unreadable documents mean
                    // no file for today; zero checks gives its own line; otherwise the count is
                    // shown and whether the file was written.
                    var todayLine = ts == null
                        ? "Сегодняшний день: не удалось прочитать ФН (подробности в журнале).\n"
                        : ts.DocumentsUnreadable > 0
                            ? $"Сегодняшний день: не прочиталось документов ФН: {ts.DocumentsUnreadable} — файл за сегодня не записан.\n"
                            : ts.ChecksCount == 0
                                ? "Сегодня чеков пока нет.\n"
                                : $"Сегодня ({DateTime.Today:dd.MM.yyyy}): чеков {ts.ChecksCount} на {DateTime.Now:HH:mm}" +
                                  (ts.Written ? "" : " — файл не записан (см. журнал)") +
                                  ". Ночью файл дополнится до полного дня.\n";

                    UiLog(LogLevel.Success,
                        $"Выгрузка в Документы: дней с чеками {summary.DaysWithChecks}, " +
                        $"новых файлов {summary.FilesWritten}" + (ts?.Written == true ? $", сегодня чеков {ts.ChecksCount}" : "") +
                        $", время {elapsedText}.");

                    if (MessageBox.Show(
                            $"Время выгрузки: {elapsedText}\n\n" + repairLine + todayLine +
                            $"\nЗавершённых дней с чеками в папке: {summary.DaysWithChecks} (новых/обновлённых файлов: {summary.FilesWritten}).\n\n" +
                            "Папка: " + summary.Folder + "\n\nОткрыть папку?",
                            "Выгрузка в Документы", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                        OpenFolder(summary.Folder);
                }
            });
        }

        /// <summary>
        /// Prefers the connected device's RNM, then the remembered one. It opens the RNM folder
        /// only if that folder exists, and the base folder otherwise.
        /// </summary>
        private void OpenChecksDocumentsFolder()
        {
            string rnm = KkmService.CleanValue(_snap.KktRegNumber) ?? KkmService.RememberedIdentity()?.Rnm;
            string dir = rnm != null && Directory.Exists(EvvoDex.Services.KkmApi.DocumentsChecksExport.DirFor(rnm))
                ? EvvoDex.Services.KkmApi.DocumentsChecksExport.DirFor(rnm)
                : EvvoDex.Services.KkmApi.DocumentsChecksExport.BaseDir;
            OpenFolder(dir);
        }

        /// <summary>
        /// Creates the folder first so Explorer gets a path that exists; the path is quoted in case
        /// it contains spaces.
        /// </summary>
        private void OpenFolder(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { Log("Открытие папки выгрузки EX: " + ex.Message); }
        }

        private async Task ConnectAsync()
        {
            await RunBusy(async () =>
            {
                BusyText = "Идёт поиск ККТ...";
                Log("=== CONNECT CLICK ===");
                UiLog(LogLevel.Info, _isIpMode
                    ? $"Подключение к ККМ по адресу {_kkmIpAddress}:{_kkmIpPort}…"
                    : "Поиск ККМ по USB…");

                if (_isIpMode)
                {
                    var ip = _kkmIpAddress?.Trim();
                    if (string.IsNullOrWhiteSpace(ip))
                    {
                        BusyText = "Укажите IP-адрес ККМ.";
                        Log("Попытка подключения без IP-адреса.");
                        return;
                    }
                    // The port falls back to the scanner default when it is not a number, ≤ 0, or
                    // above 65535. Example: "abc" or "70000" both use the default port.
                    if (!int.TryParse(_kkmIpPort, out int port) || port <= 0 || port > System.Net.IPEndPoint.MaxPort)
                        port = KktNetworkScanner.DefaultPort;
                    Log($"IP-режим: {ip}:{port}");
                    _snap = await _kkt.ConnectByIpAsync(message => Log(message), ip, port);
                }
                else
                {
                    _snap = await _kkt.ConnectAsync(message => Log(message));
                }

                // Cleared so the first cloud push after connecting has no baseline left over from
                // an earlier device.
                _previousSnap = null;
                RaiseAll();
                RebuildNotices();

                if (IsConnected)
                {
                    UiLog(LogLevel.Success, $"ККМ подключена: {ModelName} (зав. № {SerialNumber}).");
                }
                else
                {
                    UiLog(LogLevel.Error, "ККМ не найдена. Проверьте кабель/питание или задайте IP вручную.");
                }

                // Тяжёлую работу (облако, Z-флаг, код туалета) закидываем в фон, чтобы не
                // держать UI на «Идёт поиск ККТ…».
                _ = Task.Run(async () =>
                {
                    // The lookup sets _currentSheetRow, which SmartUpdateToCloudAsync needs, so it
                    // runs first. Each step has its own try, so one failure does not stop the
                    // rest. The task also starts when no device was found; the cloud steps then
                    // return early for lack of an RNM or row.
                    try { await FindAndApplyActivationAsync(); }
                    catch (Exception ex) { Log("Bg FindAndApplyActivation EX: " + ex.Message); }
                    try { await SmartUpdateToCloudAsync(); }
                    catch (Exception ex) { Log("Bg SmartUpdateToCloud EX: " + ex.Message); }

                    try { var zs = await Task.Run(() => KktChecks.TryDisableZeroSumsPrinting(_kkt.Service, Log)); ZeroSumsState = zs; Log("Нулевые суммы Z-отчёта: " + zs); }
                    catch (Exception ex) { Log("TryDisableZeroSumsPrinting (bg): " + ex.Message); ZeroSumsState = KktChecks.ZeroSumsDisableResult.Failed; }

                    // The code read from the receipt header is applied only when the read did not
                    // fail and the device is still connected; a "not found" result clears the
                    // shown code.
                    try { var info = await Task.Run(() => KktChecks.TryReadToiletCodeFromCliche(_kkt.Service, Log)); if (!info.Failed && _snap.IsConnected) await UiInvokeAsync(() => CurrentToiletCode = info.Found ? info.Code : ""); }
                    catch (Exception ex) { Log("Чтение кода от туалета (bg): " + ex.Message); }

                    try { await SyncButtonLogToCloudAsync(); }
                    catch (Exception ex) { Log("Bg KKT_Log EX: " + ex.Message); }

                    // Marshalled to the UI thread because it may show a dialog.
                    try { await UiInvokeAsync(CheckPendingKkmToken); }
                    catch (Exception ex) { Log("Токен со старого компьютера (bg): " + ex.Message); }

                    try
                    {
                        // The driver flag is stored first, then the cloud is updated again so it
                        // receives the new value.
                        _tag2108Enabled = await Task.Run(() => KktChecks.TryEnableAutoMeasurementUnitInDriver(_kkt.Service, Log));
                        await SmartUpdateToCloudAsync();
                    }
                    catch (Exception ex) { Log("AutoMeasurementUnit (bg): " + ex.Message); _tag2108Enabled = false; }
                });

                _previousSnap = CloneSnap(_snap);
            });
        }

        /// <summary>
        /// Resetting the row stops cloud updates and rereads until the next lookup after a connect.
        /// </summary>
        private async Task DisconnectAsync()
        {
            await RunBusy(async () =>
            {
                BusyText = "Отключение...";
                Log("=== DISCONNECT CLICK ===");
                UiLog(LogLevel.Info, "Отключение от ККМ.");
                _snap = await _kkt.DisconnectAsync(Log);
                _previousSnap = null;
                _currentSheetRow = -1;
                CurrentToiletCode = "";
                RaiseAll();
                RebuildNotices();
            });
        }

        private async Task RefreshAsync()
        {
            await RunBusy(async () =>
            {
                BusyText = "Обновляю данные...";
                Log("=== REFRESH CLICK ===");
                _snap = await _kkt.RefreshShiftAsync(Log);
                RaiseAll();
                RebuildNotices();
                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);
            });
        }

        private async Task OpenShiftAsync()
        {
            if (!IsActivated)
            {
                BusyText = "Нет активации. Обратитесь к администратору.";
                Log("Открытие смены заблокировано: нет активации.");
                return;
            }
            await RunBusy(async () =>
            {
                BusyText = "Открываю смену...";
                Log("=== OPEN SHIFT CLICK ===");
                _snap = await _kkt.OpenShiftIfClosedAsync(Log);
                RaiseAll();
                RebuildNotices();
                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);
            });
        }

        private async Task CloseShiftAllAsync()
        {
            await RunBusy(async () =>
            {
                BusyText = "Закрываю смену...";
                Log("=== CLOSE SHIFT ALL CLICK ===");
                UiLog(LogLevel.Info, "Закрытие смены (Z-отчёт)…");
                _snap = await _kkt.CloseShiftAndRefreshAsync(Log);
                // Counted per month whatever the outcome of the close.
                IncrementButtonCounter(s => s.CloseShiftCounts);
                RaiseAll();
                RebuildNotices();
                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);
                // A status text starting with the not-closed prefix is a device error; any shift
                // text other than closed is unconfirmed; only the closed text counts as success.
                if (_snap.StatusText?.StartsWith("Смена не закрыта:", StringComparison.Ordinal) ==
                    true)
                {
                    BusyText = _snap.StatusText;
                    UiLog(LogLevel.Error, _snap.StatusText);
                    Notify("Смена не закрыта", _snap.StatusText, StatusLevel.Critical);
                }
                else if (!string.Equals(_snap.ShiftText, "ЗАКРЫТА", StringComparison.OrdinalIgnoreCase))
                {
                    BusyText = "Не удалось закрыть смену. Проверьте ОФД/ФН.";
                    Log("Закрытие смены не подтверждено: ShiftText=" + _snap.ShiftText);
                    Notify("Смена не закрыта", "Проверьте состояние ОФД и ФН.", StatusLevel.Critical);
                }
                else
                {
                    UiLog(LogLevel.Success, "Смена закрыта, Z-отчёт сформирован.");
                    Notify("Смена закрыта", "Z-отчёт сформирован успешно.", StatusLevel.Ok);
                }
            });
        }

        private async Task PrintLastDocCopyAsync()
        {
            if (!IsActivated)
            {
                BusyText = "Нет активации. Обратитесь к администратору.";
                Log("Печать копии заблокирована: нет активации.");
                return;
            }
            await RunBusy(async () =>
            {
                BusyText = "Печатаю копию последнего документа...";
                Log("=== PRINT LAST DOC COPY CLICK ===");
                UiLog(LogLevel.Info, "Печать копии последнего документа…");
                // A failed print is logged, but the counter, refresh and cloud push still run.
                if (!await _kkt.PrintLastDocumentCopyAsync(Log))
                {
                    BusyText = "Не удалось распечатать копию документа.";
                    Log("PrintLastDocumentCopyAsync вернул false.");
                }
                IncrementButtonCounter(s => s.PrintLastDocCopyCounts);
                _snap = await _kkt.RefreshShiftAsync(Log);
                RaiseAll();
                RebuildNotices();
                await SmartUpdateToCloudAsync();
                _previousSnap = CloneSnap(_snap);
            });
        }

        private async Task WriteToiletCodeAsync()
        {
            var raw = ToiletCodeText ?? "";
            // Разделитель в конце поля («#» или перевод строки) записываем вместе с кодом.
            string terminator = "";
            // Only spaces are trimmed before looking for the terminator. Examples: "1234# " gives
            // code 1234 with terminator '#'; "1234\r\n" gives code 1234 with a newline terminator;
            // "1234#\n" gives a newline terminator and the code "1234#".
            var trimmed = raw.TrimEnd(' ');
            if (trimmed.EndsWith("#", StringComparison.Ordinal)) { terminator = "#"; trimmed = trimmed[..^1]; }
            else if (trimmed.EndsWith("\n", StringComparison.Ordinal) || trimmed.EndsWith("\r", StringComparison.Ordinal))
            {
                terminator = "\n";
                trimmed = trimmed.TrimEnd('\r', '\n');
            }
            var code = trimmed.Trim();

            // An empty code means removing it from the header, after confirmation.
            if (code.Length == 0)
            {
                if (MessageBox.Show(
                        "Поле пустое. Убрать код от туалета из клише чека?\n\n" +
                        "Строка с кодом и её разделители перестанут печататься в шапке чека.",
                        "Код от туалета", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                await RunBusy(async () =>
                {
                    BusyText = "Убираю код от туалета из клише...";
                    Log("=== TOILET CODE → REMOVE FROM CLICHE ===");

                    var rm = await Task.Run(() => KktChecks.TryRemoveToiletCodeFromCliche(_kkt.Service, Log));

                    Log($"Код от туалета: {rm.Result} — {rm.Message}");
                    // Removed and NotFound both leave the header without a code, so the saved
                    // setting and the shown code are cleared.
                    if (rm.Result == KktChecks.ToiletCodeWriteResult.Removed ||
                        rm.Result == KktChecks.ToiletCodeWriteResult.NotFound)
                    {
                        SaveToiletCodeSetting(null);
                        CurrentToiletCode = "";
                    }
                    MessageBox.Show(rm.Message, "Код от туалета", MessageBoxButton.OK,
                        rm.Result == KktChecks.ToiletCodeWriteResult.Removed ||
                        rm.Result == KktChecks.ToiletCodeWriteResult.NotFound
                            ? MessageBoxImage.Information : MessageBoxImage.Warning);
                });
                return;
            }

            await RunBusy(async () =>
            {
                BusyText = "Записываю код от туалета в клише...";
                Log($"=== TOILET CODE → CLICHE: '{code}', конец строки: '{(terminator == "\n" ? "<Enter>" : terminator.Length == 0 ? "<нет>" : terminator)}' ===");

                var res = await Task.Run(() => KktChecks.TryWriteToiletCodeToCliche(_kkt.Service, code, terminator, Log));

                Log($"Код от туалета: {res.Result} — {res.Message}");
                // Written and Updated are the success results. The raw field text, terminator
                // included, is saved, and the shown code becomes the code plus its terminator. Any
                // other result leaves both as they were.
                if (res.Result == KktChecks.ToiletCodeWriteResult.Written ||
                    res.Result == KktChecks.ToiletCodeWriteResult.Updated)
                {
                    // запоминаем в настройках
                    SaveToiletCodeSetting(ToiletCodeText);
                    CurrentToiletCode = code + terminator;
                    MessageBox.Show(
                        res.Message + "\n\nКод будет печататься в шапке каждого чека. Проверьте на копии последнего документа или тестовом чеке.",
                        "Код от туалета", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(res.Message, "Код от туалета", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            });
        }

        private async Task ExportFnChecksJsonAsync()
        {
            if (!IsConnected)
            {
                BusyText = "Сначала подключитесь к ККТ.";
                Log("Выгрузка чеков ФН: нет подключения.");
                return;
            }

            // "fn" replaces a missing FN number in the file name.
            string fnNumberForFile = (_snap.FnNumber ?? "").Trim();
            if (fnNumberForFile == "-" || fnNumberForFile.Length == 0) fnNumberForFile = "fn";

            // Диапазон выгрузки: по режиму выбирается или количество последних чеков, или период по датам.
            DateTime? dateFrom = null;
            DateTime? dateTo = null;
            int? lastChecks = null;
            // Mode 0 leaves all three limits null, meaning the whole FN. Period dates are cut to
            // whole days and swapped when reversed. One open end is allowed; both ends open is
            // rejected.
            if (IsExportModeLastN)
            {
                if (!int.TryParse((ExportLastNText ?? "").Trim(), out int n) || n <= 0)
                {
                    MessageBox.Show("Укажите корректное количество последних чеков (целое число больше 0).",
                        "Выгрузка чеков из ФН", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                lastChecks = n;
            }
            else if (IsExportModePeriod)
            {
                dateFrom = ExportDateFrom?.Date;
                dateTo = ExportDateTo?.Date;
                if (dateFrom.HasValue && dateTo.HasValue && dateFrom.Value > dateTo.Value) { var t = dateFrom; dateFrom = dateTo; dateTo = t; }
                if (!dateFrom.HasValue && !dateTo.HasValue)
                {
                    MessageBox.Show("Выберите хотя бы одну дату периода (или переключитесь на «Все чеки»).",
                        "Выгрузка чеков из ФН", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Example: last 10 gives "_last10". A period with only a start date gives "_<start>.."
            // with an empty end, because a null DateTime? formats as an empty string.
            string rangeSuffix = "";
            if (lastChecks.HasValue) rangeSuffix = $"_last{lastChecks.Value}";
            else if (dateFrom.HasValue || dateTo.HasValue) rangeSuffix = $"_{dateFrom:yyyy-MM-dd}..{dateTo:yyyy-MM-dd}";

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Сохранить чеки из ФН (JSON)",
                Filter = "JSON файл (*.json)|*.json",
                FileName = $"checks_{fnNumberForFile}{rangeSuffix}_{DateTime.Now:yyyy-MM-dd_HH-mm}.json"
            };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;

            await RunBusy(async () =>
            {
                BusyText = "Читаю чеки из ФН...";
                Log("=== EXPORT FN CHECKS JSON CLICK ===");
                UiLog(LogLevel.Info, "Выгрузка чеков из ФН…");
                if (lastChecks.HasValue) Log($"Режим выгрузки: последние {lastChecks.Value} чеков.");
                else if (dateFrom.HasValue || dateTo.HasValue) Log($"Период выгрузки: {(dateFrom?.ToString("yyyy-MM-dd") ?? "начало ФН")} — {(dateTo?.ToString("yyyy-MM-dd") ?? "конец ФН")}");

                // Progress counts checks in last-N mode and scanned documents in the other modes.
                string progressLabel = lastChecks.HasValue ? "чек" : "документ";
                // Runs on the thread pool, and the progress callback writes BusyText from there.
                var result = await Task.Run(() => EvvoDex.Services.FnCheckJsonExportService.ExportChecksJson(
                    _kkt.Service,
                    Log,
                    (cur, total) => BusyText = $"Чтение ФН: {progressLabel} {cur} из {total}...",
                    _snap.FnNumber,
                    _snap.KktRegNumber,
                    _snap.Inn,
                    _snap.RetailAddress,
                    dateFrom,
                    dateTo,
                    lastChecks));

                // The file is written only after the whole read has succeeded. An exception during
                // the read leaves no file, and RunBusy logs it.
                await File.WriteAllTextAsync(dlg.FileName, result.Json);
                Log($"Чеки из ФН сохранены: {dlg.FileName} (чеков: {result.ChecksCount}, документов просмотрено: {result.DocumentsScanned}).");
                string extra = "";
                if (lastChecks.HasValue) extra = $"\nРежим: последние {lastChecks.Value} чеков";
                else if (dateFrom.HasValue || dateTo.HasValue) extra = $"\nПериод: {(dateFrom?.ToString("dd.MM.yyyy") ?? "начало ФН")} — {(dateTo?.ToString("dd.MM.yyyy") ?? "конец ФН")}";
                MessageBox.Show(
                    $"Готово!{extra}\n\nЧеков выгружено: {result.ChecksCount}\nДокументов ФН просмотрено: {result.DocumentsScanned}\n\nФайл: {dlg.FileName}",
                    "Выгрузка чеков из ФН",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            });
        }

        private async Task ExportKktSettingsAsync()
        {
            if (!IsConnected)
            {
                BusyText = "Сначала подключитесь к ККТ.";
                Log("Экспорт настроек ККТ: нет подключения.");
                return;
            }

            // "kkt" replaces a missing serial in the file name.
            string serialForFile = (_snap.SerialNumber ?? "").Trim();
            if (serialForFile == "-" || serialForFile.Length == 0) serialForFile = "kkt";

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Сохранить настройки ККТ (JSON)",
                Filter = "JSON файл (*.json)|*.json",
                FileName = $"settings_{serialForFile}_{DateTime.Now:yyyy-MM-dd_HH-mm}.json"
            };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;

            await RunBusy(async () =>
            {
                BusyText = "Читаю настройки ККТ...";
                Log("=== EXPORT KKT SETTINGS CLICK ===");
                UiLog(LogLevel.Info, "Чтение настроек ККТ в JSON…");

                var result = await Task.Run(() => KktSettingsBackupService.ExportSettings(
                    _kkt.Service,
                    Log,
                    (cur, total) => BusyText = $"Чтение настроек: {cur} из {total}..."));

                await File.WriteAllTextAsync(dlg.FileName, result.Json);
                Log($"Настройки ККТ сохранены: {dlg.FileName} (настроек: {result.SettingsCount}).");
                MessageBox.Show(
                    $"Готово!\n\nККТ: {result.ModelName}\nЗаводской номер: {result.Serial}\n" +
                    $"Настроек сохранено: {result.SettingsCount}\n\nФайл: {dlg.FileName}",
                    "Экспорт настроек ККТ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            });
        }

        private async Task ImportKktSettingsAsync()
        {
            if (!IsConnected)
            {
                BusyText = "Сначала подключитесь к ККТ.";
                Log("Импорт настроек ККТ: нет подключения.");
                return;
            }

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Загрузить настройки ККТ из JSON",
                Filter = "JSON файл (*.json)|*.json|Все файлы (*.*)|*.*"
            };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;

            KktSettingsBackupService.BackupFileInfo info;
            string json;
            // Reading and parsing happen before any device call, so a bad file stops here with an
            // error box.
            try
            {
                json = await File.ReadAllTextAsync(dlg.FileName);
                info = KktSettingsBackupService.ParseBackupFile(json);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось прочитать файл настроек:\n" + ex.Message,
                    "Импорт настроек ККТ", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Перед записью сверяем платформу файла с подключённой кассой:
            // номера настроек на платформах 3.X и 5.X не совпадают.
            KktSettingsBackupService.DeviceInfo dev = null;
            // A failure here is only logged; the platform then counts as 0 and the platform check
            // below is skipped.
            try { dev = await Task.Run(() => KktSettingsBackupService.ReadDeviceInfo(_kkt.Service, Log)); }
            catch (Exception ex) { Log("ReadDeviceInfo перед импортом EX: " + ex.Message); }

            int filePlatform = info.PlatformMajor;
            int kktPlatform = dev?.PlatformMajor ?? 0;
            // Blocks the import only when both platform majors are known (> 0). Example: file 3
            // and device 5 is rejected; file 3 with the device platform unread is allowed.
            if (filePlatform > 0 && kktPlatform > 0 && filePlatform != kktPlatform)
            {
                Log($"Импорт отклонён: платформа файла {filePlatform}.X, платформа кассы {kktPlatform}.X.");
                MessageBox.Show(
                    $"Файл настроек несовместим с этой кассой!\n\n" +
                    $"Файл сохранён с кассы платформы {filePlatform}.X ({info.Name}, прошивка {info.Version}),\n" +
                    $"а подключена касса платформы {kktPlatform}.X ({dev.ModelName}, прошивка {dev.Firmware}).\n\n" +
                    $"Номера настроек на платформах 3.X и 5.X не совпадают — запись такого файла испортит настройки кассы.",
                    "Импорт настроек ККТ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            string kktSerial = (dev?.Serial ?? _snap.SerialNumber ?? "").Trim();
            string mismatch = "";
            // The serial warning needs both serials known and different (case-insensitive). The
            // model comparison runs only inside that case.
            if (info.Serial != "-" && kktSerial.Length > 0 && kktSerial != "-" &&
                !string.Equals(info.Serial, kktSerial, StringComparison.OrdinalIgnoreCase))
            {
                mismatch = $"\n\n⚠ ВНИМАНИЕ: файл сохранён с другой кассы!\nВ файле: {info.Serial}\nПодключена: {kktSerial}";
                string kktName = (dev?.ModelName ?? _snap.ModelName ?? "").Trim();
                if (info.Name != "-" && kktName.Length > 0 && kktName != "-" &&
                    !string.Equals(info.Name, kktName, StringComparison.OrdinalIgnoreCase))
                    mismatch += $"\n\n⚠ Модели тоже разные!\nВ файле: {info.Name}\nПодключена: {kktName}\n" +
                                $"Часть настроек может не записаться или иметь другие диапазоны.";
            }

            // Any mismatch switches the icon to a warning; only Yes continues.
            if (MessageBox.Show(
                    $"Записать настройки в ККТ?\n\nФайл: {Path.GetFileName(dlg.FileName)}\nМодель в файле: {info.Name}\n" +
                    $"Заводской номер в файле: {info.Serial}\nНастроек: {info.ParamsCount}{mismatch}",
                    "Импорт настроек ККТ", MessageBoxButton.YesNo,
                    mismatch.Length > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            await RunBusy(async () =>
            {
                BusyText = "Записываю настройки в ККТ...";
                Log("=== IMPORT KKT SETTINGS CLICK ===");
                UiLog(LogLevel.Warning, "Запись настроек в ККТ из файла…");
                Log($"Файл: {dlg.FileName} ({info.Name}, S/N {info.Serial}, настроек: {info.ParamsCount})");

                var result = await Task.Run(() => KktSettingsBackupService.ImportSettings(
                    _kkt.Service,
                    json,
                    Log,
                    (cur, total) => BusyText = $"Запись настроек: {cur} из {total}..."));

                // A non-null Error means the service stopped before writing, and the user sees the
                // error text.
                if (result.Error != null)
                {
                    MessageBox.Show("Импорт отменён, касса не тронута:\n\n" + result.Error,
                        "Импорт настроек ККТ", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string failLine = result.Failed > 0
                    ? $"\nНе записано: {result.Failed} — {result.FailedIdsText}"
                    : "";
                failLine += $"\nРезервная копия прежних настроек:\n{result.BackupPath}";
                // Committed decides between the restart advice and the warning that the commit was
                // not confirmed. The backup path is always shown.
                string tail = result.Committed
                    ? "\n\nНастройки зафиксированы в ККТ. Рекомендуется перезагрузить кассу."
                    : "\n\n⚠ commitSettings не подтвердил фиксацию — проверьте настройки и перезагрузите кассу.";

                MessageBox.Show(
                    $"Готово!\n\nЗаписано настроек: {result.Written} из {result.Total}{failLine}{tail}",
                    "Импорт настроек ККТ",
                    MessageBoxButton.OK,
                    result.Committed ? MessageBoxImage.Information : MessageBoxImage.Warning);
            });
        }

        /// <summary>
        /// Uses the field rather than the IsScanning setter and raises the names by hand, so
        /// ConnState (which reads _isScanning) and the command state update too. The finally resets
        /// all of this even when the scan throws.
        /// </summary>
        private async Task ScanNetworkAsync()
        {
            if (_isScanning) return;
            try
            {
                _isScanning = true;
                OnPropertyChanged(nameof(IsScanning));
                RaiseDerivedUiState();
                ScanNetworkCommand.RaiseCanExecuteChanged();
                FoundDevices.Clear();
                Log("=== SCAN NETWORK ===");
                UiLog(LogLevel.Info, "Сканирую локальную сеть на порт 5555…");
                var devices = await KktNetworkScanner.ScanAsync(message => Log(message), text => UiLog(LogLevel.Info, text));
                // Results are added only after the scan ends; the previous list was cleared at the
                // start.
                foreach (var d in devices) FoundDevices.Add(d);
                UiLog(FoundDevices.Count > 0 ? LogLevel.Success : LogLevel.Warning, $"Сканирование завершено: найдено ККМ — {FoundDevices.Count}.");
            }
            catch (Exception ex)
            {
                Log("ScanNetworkAsync EX: " + ex.Message);
            }
            finally
            {
                _isScanning = false;
                OnPropertyChanged(nameof(IsScanning));
                RaiseDerivedUiState();
                ScanNetworkCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Serialises user commands: while _busy is true, any new call returns without running its
        /// action. Exceptions are logged in full and written to BusyText; the finally then clears
        /// the busy flag and BusyText and re-evaluates every command.
        /// </summary>
        private async Task RunBusy(Func<Task> action)
        {
            if (_busy) return;
            try
            {
                _busy = true;
                OnPropertyChanged(nameof(IsBusy));
                RaiseDerivedUiState();
                RaiseCommandStates();
                await action();
            }
            catch (Exception ex)
            {
                Log("EX: " + ex);
                BusyText = "Ошибка: " + ex.Message;
            }
            finally
            {
                _busy = false;
                BusyText = "";
                OnPropertyChanged(nameof(IsBusy));
                RaiseDerivedUiState();
                RaiseCommandStates();
            }
        }

        /// <summary>
        /// Uses synchronous Invoke, so a background caller waits until the UI thread has
        /// re-evaluated every command. The ten main commands are called without null checks and
        /// must already exist.
        /// </summary>
        private void RaiseCommandStates()
        {
            _uiDispatcher.Invoke(() =>
            {
                ConnectCommand.RaiseCanExecuteChanged();
                DisconnectCommand.RaiseCanExecuteChanged();
                CheckShiftCommand.RaiseCanExecuteChanged();
                OpenShiftCommand.RaiseCanExecuteChanged();
                CloseShiftAllCommand.RaiseCanExecuteChanged();
                PrintLastDocCopyCommand.RaiseCanExecuteChanged();
                ExportFnChecksCommand.RaiseCanExecuteChanged();
                ExportKktSettingsCommand.RaiseCanExecuteChanged();
                ImportKktSettingsCommand.RaiseCanExecuteChanged();
                WriteToiletCodeCommand.RaiseCanExecuteChanged();
                PrintXReportCommand?.RaiseCanExecuteChanged();
                CheckOfdCommand?.RaiseCanExecuteChanged();
                RaiseKktLicensesCommandStates();
                RaiseLiteCommandStates();
            });
        }

        /// <summary>
        /// Counts per calendar month in the selected dictionary, keyed by year-month text. Example:
        /// the first use in a month finds no key, so cur is 0 and 1 is stored; the next use stores
        /// 2.
        /// </summary>
        private void IncrementButtonCounter(Func<AppSettings, Dictionary<string, int>> selector)
        {
            try
            {
                var store = new AppSettingsStore("EvvoDex");
                var settings = store.Load();
                var dict = selector(settings);
                var key = DateTime.Now.ToString("yyyy-MM");
                dict.TryGetValue(key, out int cur);
                dict[key] = cur + 1;
                store.Save(settings);
            }
            catch (Exception ex) { Log("IncrementButtonCounter EX: " + ex.Message); }
        }

        /// <summary>
        /// Copies the listed fields into a new snapshot; any field not listed keeps its default
        /// value in the copy.
        /// </summary>
        private static KktSnapshot CloneSnap(KktSnapshot s) => new KktSnapshot
        {
            IsConnected = s.IsConnected,
            StatusText = s.StatusText,
            ComPort = s.ComPort,
            Baud = s.Baud,
            ModelName = s.ModelName,
            SerialNumber = s.SerialNumber,
            FnNumber = s.FnNumber,
            Inn = s.Inn,
            OrgName = s.OrgName,
            KktRegNumber = s.KktRegNumber,
            ShiftText = s.ShiftText,
            Shift24hText = s.Shift24hText,
            ShiftNumber = s.ShiftNumber,
            IsShiftExpired24h = s.IsShiftExpired24h,
            FnDaysLeft = s.FnDaysLeft,
            FnValidTo = s.FnValidTo,
            TaxSystems = s.TaxSystems,
            FfdNumber = s.FfdNumber,
            FfdKkt = s.FfdKkt,
            FfdFn = s.FfdFn,
            OfdInn = s.OfdInn,
            OfdName = s.OfdName,
            RetailAddress = s.RetailAddress,
            PlaceOfSettlement = s.PlaceOfSettlement,
            MarkingEnabled = s.MarkingEnabled,
            ExciseEnabled = s.ExciseEnabled,
            OfdHasUnsent = s.OfdHasUnsent,
            OfdUnsentDocumentsCount = s.OfdUnsentDocumentsCount,
            CanOpenShift = s.CanOpenShift,
            OperatorInfoText = s.OperatorInfoText
        };

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public string OperatorInn
        {
            get => _operatorInn;
            set
            {
                // Normalised before comparing, so inputs that normalise to the current value do
                // not save again.
                var normalized = InnRuntimeStore.NormalizeInn(value);
                if (_operatorInn == normalized) return;
                _operatorInn = normalized;
                OnPropertyChanged(nameof(OperatorInn));
                InnRuntimeStore.SetAndSave(_operatorInn, Log);
            }
        }

        public bool IsBusy => _busy;
        public bool IsConnected => _snap.IsConnected;
        public string StatusText => _snap.StatusText ?? (IsConnected ? "Подключено" : "Не подключено");
        public string BusyText { get => _busyText; private set { if (_busyText == value) return; _busyText = value; OnPropertyChanged(nameof(BusyText)); } }
        public string OperatorInfoText => _snap.OperatorInfoText ?? "Оператор: системный администратор";
        public string ConnectedPort => _snap.ComPort ?? "-";
        public string ConnectedBaud => _snap.Baud ?? "-";
        public string ModelName => _snap.ModelName ?? "-";
        public string SerialNumber => _snap.SerialNumber ?? "-";
        public string FactoryNumber => SerialNumber;
        public string KktFactoryNumber => SerialNumber;
        public string KktVatin => _snap.Inn ?? "-";
        public string OrgName => _snap.OrgName ?? "-";
        public string OrgNameShort => OrgNameFormatter.Shorten(_snap.OrgName);
        public string KktRegNumber => _snap.KktRegNumber ?? "-";
        /// <summary>
        /// Expiry outranks the text. Otherwise the first letter is upper-cased and the rest
        /// lower-cased. Example: "ОТКРЫТА" becomes "Открыта".
        /// </summary>
        public string ShiftUiText { get { if (_snap.IsShiftExpired24h) return "Истекла (>24ч)"; var raw = _snap.ShiftText; if (string.IsNullOrWhiteSpace(raw) || raw == "-") return "-"; return char.ToUpper(raw[0]) + raw[1..].ToLower(); } }
        public string Shift24hUiText => _snap.Shift24hText ?? "-";
        public string ShiftNumber => _snap.ShiftNumber?.ToString() ?? "-";
        public string ShiftOpenedAtText
        {
            get
            {
                var t = _snap.ShiftOpenedAt;
                // A year of 2000 or earlier counts as unset.
                return t.HasValue && t.Value.Year > 2000 ? t.Value.ToString("dd.MM.yyyy HH:mm") : "-";
            }
        }
        public string ShiftDurationText
        {
            get
            {
                var t = _snap.ShiftOpenedAt;
                if (!t.HasValue || t.Value.Year < 2000) return "-";
                // Uses the absolute difference and flags a negative one. Example: opened 2 h 15
                // min ago gives "2ч 15м"; 40 min ago gives "40м"; 10 min in the future gives "10м"
                // plus the clock warning.
                var delta = DateTime.Now - t.Value;
                var abs = delta.Duration();
                var s = abs.TotalHours >= 1
                    ? $"{(int)abs.TotalHours}ч {abs.Minutes}м"
                    : $"{(int)abs.TotalMinutes}м";
                if (delta.TotalSeconds < 0)
                    s += " ⚠ часы расходятся"; // кассовые часы спешат — время «в смене» отрицательное
                return s;
            }
        }
        public bool IsShiftExpired24h => _snap.IsShiftExpired24h;
        public string ShiftExpired => IsShiftExpired24h ? "Да" : "Нет";
        public string FfdNumber => _snap.FfdNumber ?? "-";
        public string FfdKkt { get { if (!string.IsNullOrWhiteSpace(_snap.FfdKkt)) return _snap.FfdKkt; var k = string.IsNullOrWhiteSpace(_snap.FfdKkt) ? "-" : _snap.FfdKkt; var f = string.IsNullOrWhiteSpace(_snap.FfdFn) ? "-" : _snap.FfdFn; return "ККТ: " + k + " | ФН: " + f; } }
        public string PowerText => IsConnected ? _snap.PowerText : "-";
        public string FirmwareText => IsConnected
            ? "прошивка " + _snap.FirmwareVersion + " · драйвер " + _snap.DriverVersion
            : "-";

        /// <summary>Подсказка по обновлению прошивки и драйвера из каталога версий.
        /// Пусто — советовать нечего.</summary>
        public string FirmwareAdviceText => IsConnected
            ? EvvoDex.Services.KktFirmwareCatalog.Advise(_snap.ModelName, _snap.FirmwareVersion, _snap.DriverVersion).Text
            : "";

        /// <summary>
        /// Each read calls the catalog again through FirmwareAdviceText.
        /// </summary>
        public bool HasFirmwareAdvice => FirmwareAdviceText.Length > 0;

        public string FnNumber => _snap.FnNumber ?? "-";
        public string FnDaysLeft => _snap.FnDaysLeft.HasValue ? _snap.FnDaysLeft.Value.ToString() : "-";
        /// <summary>
        /// Prefers the FN's own end date; otherwise today plus the days left. Example: 45 days left
        /// and no end date gives today + 45 days.
        /// </summary>
        public string FnExpireDate => _snap.FnValidTo.HasValue ? _snap.FnValidTo.Value.ToString("dd.MM.yyyy") : _snap.FnDaysLeft.HasValue ? DateTime.Today.AddDays(_snap.FnDaysLeft.Value).ToString("dd.MM.yyyy") : "-";

        /// <summary>
        /// Three states: unknown "-", none, or present with the count when it is known.
        /// </summary>
        public string OfdUnsentDisplay
        {
            get
            {
                if (!_snap.OfdHasUnsent.HasValue) return "-";
                if (!_snap.OfdHasUnsent.Value) return "Нет";
                var docsCount = _snap.OfdUnsentDocumentsCount;
                return docsCount.HasValue ? $"Есть ({docsCount.Value} шт.)" : "Есть";
            }
        }

        /// <summary>
        /// True only when the flag is set and the count is above zero; a set flag with an unknown
        /// count gives false.
        /// </summary>
        public bool HasOfdUnsent => _snap.OfdHasUnsent == true && (_snap.OfdUnsentDocumentsCount ?? 0) > 0;

        public string TaxSystems => _snap.TaxSystems ?? "-";
        public string OfdInn => _snap.OfdInn ?? "-";
        public string OfdName => _snap.OfdName ?? "-";
        public string RetailAddress => _snap.RetailAddress ?? "-";
        public string PlaceOfSettlement => _snap.PlaceOfSettlement ?? "-";
        public string MarkingEnabled => _snap.MarkingEnabled ?? "-";
        public string ExciseEnabled => _snap.ExciseEnabled ?? "-";

        /// <summary>Version shown in the StatusBar. Centralised here so the UI does not need
        /// to hardcode it.</summary>
        public string AppVersionText => "v" + AppVersion.Current;

        public string RudeskId { get => _rudeskId; set { if (_rudeskId == value) return; _rudeskId = value; OnPropertyChanged(nameof(RudeskId)); } }

        public bool IsDeviceInfoExpanded
        {
            get => _isDeviceInfoExpanded;
            set { if (_isDeviceInfoExpanded == value) return; _isDeviceInfoExpanded = value; OnPropertyChanged(nameof(IsDeviceInfoExpanded)); }
        }

        // ---- IP-mode reactive bindings ----
        public bool IsUsbMode
        {
            // Radio pair: only true assignments act, and the mode is not saved here.
            get => !_isIpMode;
            set { if (!value) return; if (!_isIpMode) return; _isIpMode = false; OnPropertyChanged(nameof(IsUsbMode)); OnPropertyChanged(nameof(IsIpMode)); }
        }
        public bool IsIpMode
        {
            get => _isIpMode;
            set { if (!value) return; if (_isIpMode) return; _isIpMode = true; OnPropertyChanged(nameof(IsIpMode)); OnPropertyChanged(nameof(IsUsbMode)); }
        }
        public string KkmIpAddress { get => _kkmIpAddress; set { if (_kkmIpAddress == value) return; _kkmIpAddress = value; OnPropertyChanged(nameof(KkmIpAddress)); } }
        public string KkmIpPort { get => _kkmIpPort; set { if (_kkmIpPort == value) return; _kkmIpPort = value; OnPropertyChanged(nameof(KkmIpPort)); } }
        public bool IsScanning { get => _isScanning; private set { if (_isScanning == value) return; _isScanning = value; OnPropertyChanged(nameof(IsScanning)); } }
        /// <summary>
        /// Picking a found device copies its address and port into the connection fields; clearing
        /// the selection leaves the fields as they are.
        /// </summary>
        public FoundKkmDevice SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                if (ReferenceEquals(_selectedDevice, value)) return;
                _selectedDevice = value;
                OnPropertyChanged(nameof(SelectedDevice));
                if (value != null)
                {
                    KkmIpAddress = value.IpAddress;
                    KkmIpPort = value.Port.ToString();
                }
            }
        }

        /// <summary>
        /// Raises the hints and command states like ApplySheetRowData does, but writes nothing to
        /// the cloud.
        /// </summary>
        public bool IsActivated
        {
            get => _isActivated;
            set { if (_isActivated == value) return; _isActivated = value; OnPropertyChanged(nameof(IsActivated)); OnPropertyChanged(nameof(ActivationHint)); OnPropertyChanged(nameof(HasActivationHint)); RaiseCommandStates(); }
        }
        public bool IsSubscriptionActive
        {
            get => _isSubscriptionActive;
            set { if (_isSubscriptionActive == value) return; _isSubscriptionActive = value; OnPropertyChanged(nameof(IsSubscriptionActive)); OnPropertyChanged(nameof(SubscriptionHint)); RaiseCommandStates(); }
        }
        public bool ClockTampered => _clockTampered;

        /// <summary>
        /// Empty when disconnected or activated. Otherwise the text depends on CloudState: still
        /// checking, offline, or answered without activation.
        /// </summary>
        public string ActivationHint
        {
            get
            {
                if (!IsConnected || IsActivated) return string.Empty;
                return _cloudState switch
                {
                    CloudConnState.Checking => "Проверяю активацию ККМ в DORVILOR… «Закрыть смену» и «Копия» станут доступны после проверки.",
                    CloudConnState.Offline => "Не удалось проверить активацию ККМ: нет связи с сервером DORVILOR. «Закрыть смену» и «Копия» недоступны — проверьте интернет.",
                    _ => "Нет активации ККМ в DORVILOR: «Закрыть смену» и «Копия» недоступны. Обратитесь к системному администратору."
                };
            }
        }
        public bool HasActivationHint => ActivationHint.Length > 0;
        /// <summary>
        /// Priority: clock tampering, then expiry with a known date, then no subscription, then an
        /// open shift older than 24 hours, then the end date. It is empty when the subscription is
        /// active without a date.
        /// </summary>
        public string SubscriptionHint
        {
            get
            {
                if (_clockTampered) return "Часы ПК переведены назад!";
                if (!_isSubscriptionActive && _subscriptionEndDateTime.HasValue && DateTime.Now > _subscriptionEndDateTime.Value) return "Подписка истекла " + _subscriptionEndDateStr;
                if (!_isSubscriptionActive) return "Нет подписки";
                if (IsShiftExpired24h) return "Смена старше 24ч: сначала закройте смену";
                if (_subscriptionEndDateTime.HasValue) return "Подписка до: " + _subscriptionEndDateStr;
                return string.Empty;
            }
        }

        /// <summary>
        /// Also tells the KktAgent session whether a device is connected, before raising every
        /// snapshot-backed name and the derived state.
        /// </summary>
        private void RaiseAll()
        {
            Lanmerex.Kkt.Contracts.KktAgent.Session?.SetConnected(IsConnected);
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(PowerText));
            OnPropertyChanged(nameof(FirmwareText));
            OnPropertyChanged(nameof(FirmwareAdviceText));
            OnPropertyChanged(nameof(HasFirmwareAdvice));
            OnPropertyChanged(nameof(OperatorInfoText));
            OnPropertyChanged(nameof(ConnectedPort));
            OnPropertyChanged(nameof(ConnectedBaud));
            OnPropertyChanged(nameof(ModelName));
            OnPropertyChanged(nameof(SerialNumber));
            OnPropertyChanged(nameof(FactoryNumber));
            OnPropertyChanged(nameof(KktFactoryNumber));
            OnPropertyChanged(nameof(KktVatin));
            OnPropertyChanged(nameof(OrgName));
            OnPropertyChanged(nameof(OrgNameShort));
            OnPropertyChanged(nameof(KktRegNumber));
            OnPropertyChanged(nameof(ShiftUiText));
            OnPropertyChanged(nameof(Shift24hUiText));
            OnPropertyChanged(nameof(ShiftNumber));
            OnPropertyChanged(nameof(ShiftOpenedAtText));
            OnPropertyChanged(nameof(ShiftDurationText));
            OnPropertyChanged(nameof(IsShiftExpired24h));
            OnPropertyChanged(nameof(ShiftExpired));
            OnPropertyChanged(nameof(FfdNumber));
            OnPropertyChanged(nameof(FfdKkt));
            OnPropertyChanged(nameof(FnNumber));
            OnPropertyChanged(nameof(FnDaysLeft));
            OnPropertyChanged(nameof(FnExpireDate));
            OnPropertyChanged(nameof(OfdUnsentDisplay));
            OnPropertyChanged(nameof(TaxSystems));
            OnPropertyChanged(nameof(OfdInn));
            OnPropertyChanged(nameof(OfdName));
            OnPropertyChanged(nameof(RetailAddress));
            OnPropertyChanged(nameof(PlaceOfSettlement));
            OnPropertyChanged(nameof(MarkingEnabled));
            OnPropertyChanged(nameof(ExciseEnabled));
            OnPropertyChanged(nameof(HasNotices));
            OnPropertyChanged(nameof(HasOfdUnsent));
            OnPropertyChanged(nameof(IsDeviceInfoExpanded));
            OnPropertyChanged(nameof(SubscriptionHint));
            OnPropertyChanged(nameof(IsActivated));
            OnPropertyChanged(nameof(IsSubscriptionActive));
            OnPropertyChanged(nameof(ActivationHint));
            OnPropertyChanged(nameof(HasActivationHint));
            OnPropertyChanged(nameof(ClockTampered));
            OnPropertyChanged(nameof(RudeskId));
            RaiseDerivedUiState();
        }

        /// <summary>
        /// Property notifications go out on the calling thread; the two command re-evaluations are
        /// sent to the UI thread when needed.
        /// </summary>
        private void RaiseDerivedUiState()
        {
            OnPropertyChanged(nameof(ConnState));
            OnPropertyChanged(nameof(ConnStateText));
            OnPropertyChanged(nameof(IsConnStatePulsing));
            OnPropertyChanged(nameof(ShiftRevenueValue));
            OnPropertyChanged(nameof(ShiftReceiptCountValue));
            OnPropertyChanged(nameof(ShiftCashValue));
            OnPropertyChanged(nameof(HasShiftCash));
            OnPropertyChanged(nameof(ShiftBadgeText));
            OnPropertyChanged(nameof(ShiftBadgeSubText));
            OnPropertyChanged(nameof(ShiftLevel));
            OnPropertyChanged(nameof(FnDaysLeftValue));
            OnPropertyChanged(nameof(FnLevel));
            OnPropertyChanged(nameof(FnDaysBadgeText));
            OnPropertyChanged(nameof(FnDaysHint));
            OnPropertyChanged(nameof(IsFnCritical));
            OnPropertyChanged(nameof(OfdLevel));
            OnPropertyChanged(nameof(OfdStatusText));
            OnPropertyChanged(nameof(OfdDetailsText));
            if (_uiDispatcher.CheckAccess())
            {
                PrintXReportCommand?.RaiseCanExecuteChanged();
                CheckOfdCommand?.RaiseCanExecuteChanged();
                return;
            }
            _uiDispatcher.BeginInvoke(() =>
            {
                PrintXReportCommand?.RaiseCanExecuteChanged();
                CheckOfdCommand?.RaiseCanExecuteChanged();
            });
        }

        /// <summary>
        /// ActivationHint depends on this state, so the hint names are raised here too.
        /// </summary>
        public CloudConnState CloudState
        {
            get => _cloudState;
            set
            {
                if (_cloudState == value) return;
                _cloudState = value;
                OnPropertyChanged(nameof(CloudState));
                OnPropertyChanged(nameof(CloudStateIcon));
                OnPropertyChanged(nameof(CloudStateText));
                OnPropertyChanged(nameof(ActivationHint));
                OnPropertyChanged(nameof(HasActivationHint));
            }
        }
        public string CloudStateIcon => _cloudState switch { CloudConnState.Online => "☁", CloudConnState.Offline => "⚠", _ => "…" };
        /// <summary>
        /// Offline shows the last error text when there is one.
        /// </summary>
        public string CloudStateText => _cloudState switch
        {
            CloudConnState.Online => "Облако: подключено",
            CloudConnState.Offline => string.IsNullOrWhiteSpace(_cloudLastError)
                ? "Облако: недоступно — повторим автоматически"
                : "Облако: " + _cloudLastError,
            _ => "Облако: проверка…"
        };

        /// <summary>
        /// Null is stored as "".
        /// </summary>
        public string CloudLastError
        {
            get => _cloudLastError;
            set { if (_cloudLastError == value) return; _cloudLastError = value ?? ""; OnPropertyChanged(nameof(CloudLastError)); OnPropertyChanged(nameof(CloudStateText)); }
        }

        /// <summary>
        /// In this class it only drives the indicator icon and text.
        /// </summary>
        public bool IsLogEnabled
        {
            get => _isLogEnabled;
            set
            {
                if (_isLogEnabled == value) return;
                _isLogEnabled = value;
                OnPropertyChanged(nameof(IsLogEnabled));
                OnPropertyChanged(nameof(LogIcon));
                OnPropertyChanged(nameof(LogText));
            }
        }
        public string LogIcon => _isLogEnabled ? "🟢" : "⚫";
        public string LogText => _isLogEnabled ? "Лог: вкл" : "Лог: выкл";

        public KktChecks.ZeroSumsDisableResult ZeroSumsState
        {
            get => _zeroSumsState;
            set
            {
                if (_zeroSumsState == value) return;
                _zeroSumsState = value;
                OnPropertyChanged(nameof(ZeroSumsState));
                OnPropertyChanged(nameof(ZeroSumsStateIcon));
                OnPropertyChanged(nameof(ZeroSumsStateText));
            }
        }
        /// <summary>
        /// Disabled and AlreadyDisabled both count as done, and NotSupported as undetermined. Any
        /// other value, including Failed, shows as a warning.
        /// </summary>
        public string ZeroSumsStateIcon => _zeroSumsState switch
        {
            KktChecks.ZeroSumsDisableResult.Disabled => "✅",
            KktChecks.ZeroSumsDisableResult.AlreadyDisabled => "✅",
            KktChecks.ZeroSumsDisableResult.NotSupported => "❓",
            _ => "⚠"
        };
        public string ZeroSumsStateText => _zeroSumsState switch
        {
            KktChecks.ZeroSumsDisableResult.Disabled => "Нули в Z-отчёте: скрыты",
            KktChecks.ZeroSumsDisableResult.AlreadyDisabled => "Нули в Z-отчёте: уже скрыты",
            KktChecks.ZeroSumsDisableResult.NotSupported => "Нули в Z-отчёте: не определено (используется per-report флаг)",
            _ => "Нули в Z-отчёте: печатаются"
        };

        public RelayCommand ScanNetworkCommand { get; }

        /// <summary>
        /// Checking is the start value and is set again at the beginning of each lookup. Offline is
        /// the state the retry timer watches for.
        /// </summary>
        public enum CloudConnState { Checking, Online, Offline }

        /// <summary>Сообщение для системного трея (всплывающий пузырь Windows).</summary>
        public sealed record TrayMessage(string Title, string Text, StatusLevel Level);
    }
}
