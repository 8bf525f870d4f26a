/*
 * Shows whether the KKM is blocked, unable to print, warning or working, together with its block
 * reasons and diagnostics from the main view model. Reload reads the reasons and flags, picks one
 * status banner by priority, and rebuilds both lists. It runs on construction, after a manual
 * refresh, and whenever the view model reports a change to the connection or block properties.
 * Those change events are marshalled to the window's dispatcher, and the subscription is removed
 * when the window closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvvoDex.ViewModels;
using EvvoDex.Services;

namespace EvvoDex.Views
{
    public partial class KktBlockWindow : Window
    {
        private readonly MainViewModel _vm;
        public KktBlockWindow(MainViewModel vm)
        {
            InitializeComponent();
            ThemeManager.ApplyTo(Resources);
            _vm = vm;
            Reload();
            _vm.PropertyChanged += OnVmChanged;
            // Unsubscribing on close stops the view model from holding this window and calling
            // Reload on it after it has closed.
            Closed += (_, _) => _vm.PropertyChanged -= OnVmChanged;
        }

        private void OnVmChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Properties are matched by name string, so renaming one of them in the view model
            // silently stops reloads here; BeginInvoke queues Reload on this window's UI thread
            // whichever thread raised the event.
            if (e.PropertyName is "KkmBlockReasonsText" or "IsKkmBlocked" or "IsKkmNoPrint" or "IsConnected")
                Dispatcher.BeginInvoke(new Action(Reload));
        }

        private void Reload()
        {
            var reasons = _vm.GetBlockReasons();
            bool connected = _vm.IsConnected;
            // The blocked flag is ignored while disconnected, so a leftover value cannot show the
            // blocked banner.
            bool blocked = connected && _vm.IsKkmBlocked;

            // The timestamp is formatted as hours, minutes and seconds, for example 14:05:09; when
            // there is none, a fixed text is used instead.
            string when = _vm.BlockStatusReadAt is { } t ? $"Проверено {t:HH:mm:ss}." : "Время проверки неизвестно.";

            // Branch order sets the priority: disconnected beats blocked, blocked beats no-print,
            // no-print beats warnings, and the OK banner appears only when there are no reasons at
            // all.
            if (!connected)
            {
                SetStatus("ККМ не подключена", "Подключитесь к ККМ, чтобы узнать её состояние.",
                    MaterialDesignThemes.Wpf.PackIconKind.LinkOff, "#90A4AE", "#F5F7FA", "#CFD8DC");
            }
            else if (blocked)
            {
                // Only Blocking reasons are counted, so two blocking reasons and one warning read
                // as 2 while the list below shows three rows.
                SetStatus("ККМ ЗАБЛОКИРОВАНА — чеки не пробиваются",
                    $"Найдено причин: {reasons.Count(r => r.Severity == Utils.BlockSeverity.Blocking)}. {when}",
                    MaterialDesignThemes.Wpf.PackIconKind.Lock, "#C62828", "#FFEBEE", "#EF9A9A");
            }
            else if (_vm.IsKkmNoPrint)
            {
                SetStatus("ККМ НЕ ПЕЧАТАЕТ — фискально не заблокирована",
                    "Устраните причину (бумага, крышка, принтер, питание) — касса заработает сразу. " + when,
                    MaterialDesignThemes.Wpf.PackIconKind.Printer, "#AD1457", "#FCE4EC", "#F48FB1");
            }
            else if (reasons.Count > 0)
            {
                SetStatus("ККМ работает, но есть предупреждения",
                    "Если их не устранить, ККМ может заблокироваться. " + when,
                    MaterialDesignThemes.Wpf.PackIconKind.AlertOutline, "#E65100", "#FFF8E1", "#FFE082");
            }
            else
            {
                SetStatus("ККМ работает", "Причин блокировки не найдено. " + when,
                    MaterialDesignThemes.Wpf.PackIconKind.CheckCircle, "#2E7D32", "#E8F5E9", "#A5D6A7");
            }

            // OrderBy on the enum sorts by its underlying numeric values, so row order follows the
            // order in which BlockSeverity declares its members.
            ReasonsList.ItemsSource = reasons.OrderBy(r => r.Severity)
                .Select(r => new ReasonRow(r)).ToList();

            // The empty-list hint is hidden while disconnected, even when the reason list is
            // empty.
            NoReasonsText.Visibility = connected && reasons.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            DiagList.ItemsSource = _vm.GetBlockDiagnostics();
        }

        private void SetStatus(string title, string sub, MaterialDesignThemes.Wpf.PackIconKind icon,
                               string fg, string bg, string border)
        {
            StatusTitle.Text = title;
            StatusSub.Text = sub;
            StatusIcon.Kind = icon;
            StatusIcon.Foreground = Brush(fg);
            StatusTitle.Foreground = Brush(fg);
            StatusBorder.Background = Brush(bg);
            StatusBorder.BorderBrush = Brush(border);
        }

        /// <summary>
        /// The button stays disabled during the await so a second refresh cannot be started;
        /// finally restores it and reloads even if the refresh throws, after which the exception
        /// still escapes this async void handler.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            BtnRefresh.IsEnabled = false;
            RefreshText.Text = "Читаю ККМ...";
            try
            {
                await _vm.RefreshBlockStatusAsync();
            }
            finally
            {
                RefreshText.Text = "Проверить ККМ";
                BtnRefresh.IsEnabled = true;
                // Reload is called directly instead of relying on change notifications, so the
                // view updates even when no watched property changed.
                Reload();
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard; a failure
                // is only logged, and the label is not changed.
                Clipboard.SetText(_vm.BuildBlockReportText());
                CopyText.Text = "Скопировано ✓";
            }
            catch (Exception ex) { _vm.Log("KktBlockWindow copy EX: " + ex.Message); }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Parses a "#RRGGBB" string through the WPF ColorConverter and creates a new brush on
        /// every call; an invalid string throws.
        /// </summary>
        private static SolidColorBrush Brush(string hex) =>
            new((Color)ColorConverter.ConvertFromString(hex));

        /// <summary>
        /// Row model for ReasonsList that turns a BlockReason into text plus a severity-based icon
        /// and colours.
        /// </summary>
        private sealed class ReasonRow
        {
            public ReasonRow(Utils.BlockReason r)
            {
                Text = r.Text;
                Action = r.Action ?? "";
                // Blocking maps to a lock in red, NoPrint to a printer in pink, and any other
                // severity to an alert icon in orange.
                bool block = r.Severity == Utils.BlockSeverity.Blocking;
                bool noprint = r.Severity == Utils.BlockSeverity.NoPrint;
                IconKind = block ? MaterialDesignThemes.Wpf.PackIconKind.Lock
                    : noprint ? MaterialDesignThemes.Wpf.PackIconKind.Printer
                    : MaterialDesignThemes.Wpf.PackIconKind.AlertOutline;
                Foreground = Brush(block ? "#C62828" : noprint ? "#AD1457" : "#E65100");
                Background = Brush(block ? "#FFF5F5" : noprint ? "#FDF2F7" : "#FFFBEF");
                BorderBrush = Brush(block ? "#EF9A9A" : noprint ? "#F48FB1" : "#FFE082");
            }
            public string Text { get; }
            public string Action { get; }
            /// <summary>
            /// Action is set to "" when the reason's Action is null, so this check never
            /// dereferences null and lets the template hide an empty action line.
            /// </summary>
            public bool HasAction => Action.Length > 0;
            public MaterialDesignThemes.Wpf.PackIconKind IconKind { get; }
            public System.Windows.Media.Brush Foreground { get; }
            public System.Windows.Media.Brush Background { get; }
            public System.Windows.Media.Brush BorderBrush { get; }
        }
    }
}
