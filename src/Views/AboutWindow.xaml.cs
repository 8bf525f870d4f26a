/*
 * Shows a themed About dialog with the current app version and opens the license text as a dialog
 * owned by this window.
 */
using System.Windows;
using System.Windows.Controls;
using EvvoDex.Services;

namespace EvvoDex.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            ThemeManager.ApplyTo(Resources);
            VersionText.Text = "v" + AppVersion.Current;
        }

        private void ShowLicense_Click(object sender, RoutedEventArgs e)
        {
            var win = new LicenseWindow { Owner = this };
            KktWindow.ShowOwnedDialog(this, win);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
