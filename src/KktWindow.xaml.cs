/*
 * Main ККТ window. It builds a MainViewModel with a file logger and binds it as data context. It
 * also keeps a tray icon, visible from construction, that can stand in for the window. Hiding to
 * the tray sets IsHiddenInOwnTray and asks the view model to release the port, and a 30-second
 * timer repeats that request while the window is hidden and refreshes ККТ info silently. A close
 * request becomes a hide while MinimizeToTray is on, unless CloseForced ran first. A real close
 * stops the timer, disposes the tray and the view model and clears KktHost.Window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Threading;
using EvvoDex.Models;
using EvvoDex.Services;
using EvvoDex.Utils;
using EvvoDex.ViewModels;
using EvvoDex.Views;
using Forms = System.Windows.Forms;

namespace EvvoDex;

/// <summary>Главное окно ККТ: привязано к <see cref="MainViewModel"/>, со своим значком в трее.</summary>
public partial class KktWindow : Window
{
    private readonly FileLogger _logger = new("EvvoDex");
    private readonly MainViewModel _vm;
    private readonly DispatcherTimer _autoRefreshTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly Forms.NotifyIcon _tray = new() { Text = "EvvoDex", Icon = System.Drawing.SystemIcons.Application, Visible = true };
    /// <summary>
    /// Set only by CloseForced; it lets OnClosing skip the hide-to-tray path.
    /// </summary>
    private bool _forceClose;

    /// <summary>Окно спрятано в свой значок в трее.</summary>
    public bool IsHiddenInOwnTray { get; private set; }

    public KktWindow()
    {
        _vm = new MainViewModel(_logger);
        InitializeComponent();
        ThemeManager.ApplyTo(Resources);
        DataContext = _vm;
        if (KktCloudReport.ReadRudeskId() is { } rudeskId) _vm.RudeskId = rudeskId;
        // The Closed handler clears KktHost.Window only if it still points here, so a window
        // registered later is left in place.
        KktHost.Window = this;

        _autoRefreshTimer.Tick += (_, _) =>
        {
            // A window hidden during an operation releases the port once the operation has ended.
            if (IsHiddenInOwnTray) _vm.TryDisconnectForHiddenWindow();
            _ = _vm.AutoRefreshKktInfoSilentlyAsync();
        };
        _autoRefreshTimer.Start();

        _tray.ContextMenuStrip = new Forms.ContextMenuStrip();
        _tray.ContextMenuStrip.Items.Add("Открыть", null, (_, _) => ShowFromTray());
        // Exit goes through CloseForced so that the minimize-to-tray setting cannot turn it into
        // another hide.
        _tray.ContextMenuStrip.Items.Add("Выход", null, (_, _) => CloseForced());
        _tray.DoubleClick += (_, _) => ShowFromTray();

        // NotifyRequested may come from a background thread; LiveLogAppended is raised on the UI thread.
        _vm.NotifyRequested += m => Dispatcher.BeginInvoke(() => ShowBalloon(m));
        _vm.LiveLogAppended += e => LiveLogList.ScrollIntoView(e);

        Loaded += (_, _) =>
        {
            if (_vm.AutoConnectOnStartup && _vm.ConnectCommand.CanExecute(null))
                _vm.ConnectCommand.Execute(null);
        };
        StateChanged += (_, _) =>
        {
            // Minimizing hides to the tray only while MinimizeToTray is on; otherwise the window
            // stays an ordinary minimized window.
            if (WindowState == WindowState.Minimized && _vm.MinimizeToTray)
                HideToTray();
        };
        Closed += (_, _) =>
        {
            _autoRefreshTimer.Stop();
            _tray.ContextMenuStrip.Dispose();
            _tray.Dispose();
            if (KktHost.Window == this) KktHost.Window = null;
            _vm.Dispose();
        };
    }

    /// <summary>Закрыть окно по-настоящему, мимо трея.</summary>
    public void CloseForced()
    {
        _forceClose = true;
        Close();
    }

    /// <summary>Модальный диалог поверх окна-владельца (владельцем может быть только показанное окно).</summary>
    public static bool? ShowOwnedDialog(Window owner, Window dialog)
    {
        // A hidden owner, such as this window while it sits in the tray, is not set as owner, and
        // the dialog then shows unowned at its default position.
        if (owner.IsVisible)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        return dialog.ShowDialog();
    }

    public void ReloadKkmService() => _vm.LoadKkmServiceView();

    public void ReloadSettings()
    {
        _vm.ReloadSettingsFromStore();
        ThemeManager.ApplyTo(Resources);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The close is cancelled and turned into a hide unless CloseForced ran or MinimizeToTray
        // is off. base.OnClosing runs in both cases with the possibly cancelled args.
        if (!_forceClose && _vm.MinimizeToTray)
        {
            e.Cancel = true;
            HideToTray();
        }
        base.OnClosing(e);
    }

    private void HideToTray()
    {
        Hide();
        IsHiddenInOwnTray = true;
        // The port is released unless an operation still needs it (then the result is false and
        // the 30-second tick asks again).
        _vm.TryDisconnectForHiddenWindow();
    }

    private void ShowFromTray()
    {
        Show();
        // A window hidden after a minimize is still minimized after Show, so its state is set back
        // to Normal before activation.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        IsHiddenInOwnTray = false;
        Activate();
    }

    private void ShowBalloon(MainViewModel.TrayMessage m)
    {
        if (!_vm.TrayNotifications) return;
        // Status maps to a tray level and then to an icon. Ok becomes Success, which has no icon
        // of its own and shows Info, as does any unlisted status.
        var level = m.Level switch
        {
            StatusLevel.Ok => TrayLevel.Success,
            StatusLevel.Warning => TrayLevel.Warning,
            StatusLevel.Critical => TrayLevel.Error,
            _ => TrayLevel.Info
        };
        var icon = level switch
        {
            TrayLevel.Warning => Forms.ToolTipIcon.Warning,
            TrayLevel.Error => Forms.ToolTipIcon.Error,
            _ => Forms.ToolTipIcon.Info
        };
        _tray.ShowBalloonTip(5000, m.Title, m.Text, icon);
    }

    private void NoticeLink_Click(object sender, RoutedEventArgs e)
    {
        var url = ((sender as Hyperlink)?.DataContext as UiNotice)?.LinkUrl;
        // The URL comes from the UiNotice bound to the clicked hyperlink. The block-reasons link
        // opens a dialog. Only http and https links, matched case-insensitively, go to the shell,
        // and a failure to start them is logged rather than thrown.
        if (url == KktBlockReasons.WindowLink)
            ShowOwnedDialog(this, new KktBlockWindow(_vm));
        else if (url != null && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { _vm.Log("Открытие ссылки EX: " + ex.Message); }
        }
    }

    private void Log_Click(object sender, RoutedEventArgs e)
    {
        _logger.Toggle();
        // Both the log flag and the log panel follow the logger's new state, so turning logging on
        // also expands the panel.
        _vm.IsLogEnabled = _vm.IsLogPanelExpanded = _logger.IsEnabled;
    }

    private void FnExport_Click(object sender, RoutedEventArgs e) => ShowOwnedDialog(this, new FnExportWindow(_vm));
    private void ChecksExport_Click(object sender, RoutedEventArgs e) => ShowOwnedDialog(this, new ChecksExportWindow(_vm));
    private void KkmService_Click(object sender, RoutedEventArgs e) => ShowOwnedDialog(this, new KkmServiceWindow(_vm));
    private void Licenses_Click(object sender, RoutedEventArgs e) => ShowOwnedDialog(this, new KktLicensesWindow(_vm));
    private void Block_Click(object sender, RoutedEventArgs e) => ShowOwnedDialog(this, new KktBlockWindow(_vm));
    private void About_Click(object sender, RoutedEventArgs e) => ShowOwnedDialog(this, new AboutWindow());
}

/// <summary>Показатель смены: NaN (неизвестно) — «—», иначе число в формате из параметра.</summary>
public sealed class KpiTextConverter : IValueConverter
{
    /// <summary>
    /// 12.5 with parameter "F1" gives "12,5" under a culture with a decimal comma. NaN, or any
    /// value that is not a double, gives "—".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is double d && !double.IsNaN(d) ? d.ToString(parameter as string, culture) : "—";

    /// <summary>
    /// One-way only: converting back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
