/*
 * Themed window bound to the shared main view model passed in; all behaviour comes from bindings,
 * and the code only closes it.
 */
using System.Windows;
using System.Windows.Controls;
using EvvoDex.Services;
using EvvoDex.ViewModels;

namespace EvvoDex.Views
{
    public partial class ChecksExportWindow : Window
    {
        public ChecksExportWindow(MainViewModel vm)
        {
            InitializeComponent();
            ThemeManager.ApplyTo(Resources);
            DataContext = vm;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
