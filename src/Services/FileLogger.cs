using System;
using System.IO;
using System.Linq;
using System.Text;

namespace EvvoDex.Services
{
    /// <summary>
    /// Пишет журнал в файл %APPDATA%\&lt;appFolderName&gt;\logs\YYYY-MM-DD.log.
    /// Файлы старше двух недель удаляются при создании.
    /// IsEnabled переключается кнопкой показа лога на экране.
    /// </summary>
    public sealed class FileLogger
    {
        /// <summary>
        /// With KeepDays = 14, a run on the 20th deletes files last written before midnight on the
        /// 6th.
        /// </summary>
        private const int KeepDays = 14;
        /// <summary>Предел размера дневного файла; после него запись до конца дня прекращается.</summary>
        private const long MaxDailyBytes = 50L * 1024 * 1024;
        /// <summary>
        /// Holds the path of the day already capped, so later calls return without touching the
        /// disk. A new date gives a new path, and writing resumes.
        /// </summary>
        private string _cappedPath;

        public string LogDirectory { get; }
        public string TodayLogPath =>
            Path.Combine(LogDirectory, $"{DateTime.Now:yyyy-MM-dd}.log");

        public bool IsEnabled { get; private set; }
        private readonly object _lock = new object();

        public FileLogger(string appFolderName = "EvvoDex")
        {
            var appData = Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData);
            LogDirectory = Path.Combine(appData, appFolderName, "logs");
            Directory.CreateDirectory(LogDirectory);
            // Old files are removed only here, so a long-running process keeps them until the next
            // start.
            DeleteOldFiles();
        }

        public void Toggle()
        {
            // WriteLine does not check IsEnabled, so both messages and all other entries are
            // written.
            IsEnabled = !IsEnabled;
            WriteLine(IsEnabled ? "=== ЛОГ НА ЭКРАНЕ ВКЛЮЧЁН ==="
                                : "=== ЛОГ НА ЭКРАНЕ ВЫКЛЮЧЕН ===");
        }

        public void WriteLine(string line)
        {
            var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}";
            try
            {
                lock (_lock)
                {
                    // Имя файла считаем под замком, чтобы на переходе через полночь
                    // записи не попадали во вчерашний файл.
                    var path = TodayLogPath;
                    if (path == _cappedPath) return;

                    var fi = new FileInfo(path);
                    // The size is checked before appending, so the file can exceed 50 MB by one
                    // entry plus the marker line.
                    if (fi.Exists && fi.Length > MaxDailyBytes)
                    {
                        // Превышение предела отмечаем отдельной записью.
                        _cappedPath = path;
                        File.AppendAllText(path,
                            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] === журнал за день превысил {MaxDailyBytes / 1024 / 1024} МБ, запись до завтра остановлена ==={Environment.NewLine}",
                            Encoding.UTF8);
                        return;
                    }
                    File.AppendAllText(path, entry, Encoding.UTF8);
                }
            }
            catch { /* диагностика не должна ронять основной код */ }
        }

        private void DeleteOldFiles()
        {
            try
            {
                var border = DateTime.Now.Date.AddDays(-KeepDays);
                var old = new DirectoryInfo(LogDirectory)
                    .EnumerateFiles("*.log")
                    .Where(f => f.LastWriteTime < border);
                foreach (var f in old)
                {
                    // A file that cannot be deleted is skipped, and the rest are still tried.
                    try { f.Delete(); } catch { }
                }
            }
            catch { }
        }
    }
}
