using System.IO;

namespace EvvoDex.Services.KkmApi
{
    /// <summary>Папки модуля в AppData: рядом с settings.json (AppSettingsStore).</summary>
    public static class KkmPaths
    {
        /// <summary>%AppData%\&lt;folder&gt;.</summary>
        public static string AppDataDir(string folder) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folder);

        /// <summary>Неотправленные итоги и отложенные задачи кассы: %AppData%\&lt;folder&gt;\kkm-pending\&lt;РНМ&gt;.</summary>
        public static string PendingDir(string rnm, string folder) =>
            Path.Combine(AppDataDir(folder), "kkm-pending", rnm);
    }

    /// <summary>Касса для сервиса: РНМ, ИНН, ФН, адрес расчётов, ОФД.</summary>
    public sealed record KktIdentity(string Rnm, string Inn, string Fn, string Address, string Ofd);

    /// <summary>Задача сервиса не выполнена; Message уходит в ответ сервису.</summary>
    public sealed class KkmTaskException : Exception
    {
        public KkmTaskException(string message) : base(message) { }
    }
}
