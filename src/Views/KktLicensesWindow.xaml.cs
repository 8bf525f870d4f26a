/*
 * Themed window bound to the main view model; it requests a license refresh once loaded and keeps
 * its bottom edge inside the screen work area as its height grows.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Lanmerex.Controls;
using EvvoDex.Services;
using EvvoDex.ViewModels;

namespace EvvoDex.Views
{
    public partial class KktLicensesWindow : Window
    {
        private readonly MainViewModel _vm;

        public KktLicensesWindow(MainViewModel vm)
        {
            InitializeComponent();
            ThemeManager.ApplyTo(Resources);
            _vm = vm;
            DataContext = vm;

            Loaded += (_, _) =>
            {
                // When CanExecute returns false, no refresh is requested.
                if (_vm.RefreshKktLicensesCommand.CanExecute(null))
                    _vm.RefreshKktLicensesCommand.Execute(null);
            };

            SizeChanged += (_, e) =>
            {
                if (!e.HeightChanged || WindowState != WindowState.Normal)
                    return;
                var wa = ScreenArea.GetWorkArea(this);
                // For example, with a work area of 0–1040, Top 700 and a new height of 500, the
                // bottom reaches 1200, so Top becomes 540; Math.Max keeps Top from going above the
                // work area's top.
                if (Top + ActualHeight > wa.Bottom)
                    Top = Math.Max(wa.Top, wa.Bottom - ActualHeight);
            };
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
