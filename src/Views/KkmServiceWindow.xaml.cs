/*
 * Themed window bound to the shared main view model, which is told to load its service data before
 * the window is shown.
 */
using System.Windows;
using System.Windows.Controls;
using EvvoDex.Services;
using EvvoDex.ViewModels;

namespace EvvoDex.Views
{
    public partial class KkmServiceWindow : Window
    {
        public KkmServiceWindow(MainViewModel vm)
        {
            InitializeComponent();
            ThemeManager.ApplyTo(Resources);
            DataContext = vm;
            vm.LoadKkmServiceView();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
