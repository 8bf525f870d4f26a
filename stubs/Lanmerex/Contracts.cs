// Stand-in for the Lanmerex host's contract assembly (the real one ships with the host and
// cannot be had here). It holds only the members that EvvoDex calls.
using System.IO;
using System.Windows;

namespace Lanmerex.Kkt.Contracts
{
    /// <summary>What the host calls on a register plug-in.</summary>
    public interface IKktModule
    {
        int ContractMajor { get; }
        int ContractMinor { get; }
        string Version { get; }
        Window? CurrentWindow { get; }
        Window CreateWindow();
        bool IsWindowHiddenInOwnTray { get; }
        void CloseWindowForced();
        bool HasSavedKkt { get; }
        TimeSpan? LongestStalledOperation { get; }
        bool IsRemoteConnected { get; }
        Task<string> ExecuteAsync(string sub, string value, IKktHostServices host);
    }

    /// <summary>What the host hands the plug-in with each remote command.</summary>
    public interface IKktHostServices
    {
        string Token { get; }
        void Progress(string message);
        void Info(string message);
        void Warn(string message);
        void SessionOpened();
        void SessionClosed();
        Task<bool> WriteSettingsPayload(string json);
        Task<string?> ReadSettingsPayload();
        Task<bool> WriteChecksPayload(string json);
        /// <summary>Keeps a settings backup and returns the file's path.</summary>
        string SaveSettingsBackup(string serial, string json);
    }

    /// <summary>The host's agent; Session is set while the host holds a remote session.</summary>
    public static class KktAgent
    {
        public static KktAgentSession? Session { get; set; }
    }

    public sealed class KktAgentSession
    {
        public bool IsConnected { get; private set; }
        public void SetConnected(bool connected) => IsConnected = connected;
    }
}

namespace Lanmerex.Controls
{
    public static class ScreenArea
    {
        /// <summary>The work area of the screen that holds the window.</summary>
        public static Rect GetWorkArea(Window window) => SystemParameters.WorkArea;
    }
}

namespace Lanmerex.Shared.Services
{
    /// <summary>The operator's INN shared with the host, kept in a small file.</summary>
    public static class InnRuntimeStore
    {
        private static readonly object Sync = new();

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanmerex", "inn.txt");

        public static string? GetCurrentInn()
        {
            lock (Sync)
            {
                try { return File.Exists(FilePath) ? NormalizeInn(File.ReadAllText(FilePath)) : null; }
                catch (IOException) { return null; }
            }
        }

        /// <summary>The INN's digits only.</summary>
        public static string NormalizeInn(string inn) => new string((inn ?? "").Where(char.IsDigit).ToArray());

        public static void SetAndSave(string inn, Action<string> log)
        {
            var value = NormalizeInn(inn);
            lock (Sync)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    File.WriteAllText(FilePath, value);
                    log($"ИНН оператора сохранён: {value}");
                }
                catch (IOException ex) { log("ИНН оператора не сохранён: " + ex.Message); }
            }
        }
    }
}
