/*
 * Fills a themed window with license text, first from an embedded resource, then from license.txt
 * in the application's base folder, and otherwise shows a not-found message. Any exception during
 * loading is shown in place of the text instead of propagating.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using EvvoDex.Services;

namespace EvvoDex.Views
{
    public partial class LicenseWindow : Window
    {
        public LicenseWindow()
        {
            InitializeComponent();
            ThemeManager.ApplyTo(Resources);
            LoadLicenseText();
        }

        private void LoadLicenseText()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // The resource name must exactly match the embedded manifest name; a null stream
                // means it is not embedded, and the file on disk is tried next.
                using (var stream = assembly.GetManifestResourceStream("EvvoDex.license.txt"))
                {
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            LicenseText.Text = reader.ReadToEnd();
                            return;
                        }
                    }
                }

                // AppContext.BaseDirectory is the application's base folder, not the current
                // working directory.
                string path = Path.Combine(AppContext.BaseDirectory, "license.txt");
                if (File.Exists(path))
                {
                    LicenseText.Text = File.ReadAllText(path);
                    return;
                }

                LicenseText.Text = "Файл лицензионного соглашения не найден.";
            }
            catch (Exception ex)
            {
                LicenseText.Text = $"Ошибка загрузки: {ex.Message}";
            }
        }

        /// <summary>
        /// Accepting only closes the window; no choice is recorded here.
        /// </summary>
        private void Accept_Click(object sender, RoutedEventArgs e) => Close();

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
