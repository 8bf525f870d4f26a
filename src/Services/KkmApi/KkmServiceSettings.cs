using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvvoDex.Services.KkmApi
{
    /// <summary>
    /// Локальные настройки сервиса касс в отдельном файле модуля.
    /// </summary>
    public sealed class KkmServiceSettings
    {
        /// <summary>
        /// Defaults apply when the file is missing or fails to read, so callers cannot tell those
        /// cases apart from these values alone; check IsReadFailure.
        /// </summary>
        public bool KkmApiEnabled { get; set; } = true;
        public string KkmApiEnvironment { get; set; } = "prod";
        /// <summary>
        /// Keyed by register RNM. Migration writes values from KkmService.TokenFingerprint here,
        /// not the token itself.
        /// </summary>
        public Dictionary<string, string> KkmApiTokenHashes { get; set; } = new();
        public string? KkmApiPendingUsedHash { get; set; }
        public KkmApiLastKkt? KkmApiLastKkt { get; set; }
        /// <summary>
        /// Последняя фиксация состояния сервиса. Так
        /// «сервис ликвидирован из-за ППО» и «сервис с ошибкой» показываются
        /// по-разному, а не одним «сервис не работает».
        /// </summary>
        public string? LastState { get; set; }
        public string? LastStateNote { get; set; }
        public string? LastStateAt { get; set; }
        /// <summary>Когда ночной прогон проверил эту кассу (любой результат).</summary>
        public string? NightRunLastAt { get; set; }
        public string? NightRunLastResult { get; set; }
        /// <summary>Отметка, что настройки уже догнаны из Lite (см. LiteMigration).</summary>
        public string? LiteMigratedAt { get; set; }

        /// <summary>
        /// Файл был, но не прочитался: дальнейшая запись поверх
        /// отменена, чтобы не затереть данные. Только в памяти, в файл не пишется.
        /// </summary>
        [JsonIgnore]
        public bool IsReadFailure { get; set; }
    }

    public sealed class KkmApiLastKkt
    {
        public string Rnm { get; set; } = "";
        public string Inn { get; set; } = "";
        public string Fn { get; set; } = "";
        public string Address { get; set; } = "";
        public string Ofd { get; set; } = "";
    }

    public static class KkmServiceSettingsStore
    {
        /// <summary>Чтение и запись под одним замком (как FnChecksDailyStore): ночной прогон параллелен Update сервиса.</summary>
        private static readonly object Lock = new();
        private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

        /// <summary>
        /// When set, this replaces the app-data folder, so tests can point the store at a scratch
        /// directory.
        /// </summary>
        internal static string? DirectoryOverride { get; set; }

        private static string FilePath =>
            Path.Combine(DirectoryOverride ?? KkmPaths.AppDataDir("EvvoDex"), "kkm-service.json");

        public static KkmServiceSettings Load()
        {
            lock (Lock)
            {
                try
                {
                    var p = FilePath;
                    if (!File.Exists(p)) return new KkmServiceSettings();
                    string raw = File.ReadAllText(p);
                    // Text that IsEncrypted rejects is parsed as plain JSON. A decrypt returning
                    // null throws, so the catch below marks the snapshot as a read failure.
                    string json = AesGcmCipher.IsEncrypted(raw)
                        ? AesGcmCipher.Decrypt(raw, AesGcmCipher.FixedKey)
                            ?? throw new InvalidDataException("не расшифровывается")
                        : raw;
                    // A file holding the JSON literal null yields fresh defaults rather than a
                    // failure.
                    return JsonSerializer.Deserialize<KkmServiceSettings>(json) ?? new KkmServiceSettings();
                }
                // Файла нет — настроек ещё не было, это штатно.
                catch (FileNotFoundException) { return new KkmServiceSettings(); }
                catch
                {
                    // Файл есть, но не читается. Это НЕ «настроек нет»: запись
                    // по такому снимку затрёт настройки разово выстроенной кассы.
                    return new KkmServiceSettings { IsReadFailure = true };
                }
            }
        }

        /// <summary>Чтение → изменение → запись под одним замком: иначе Update сервиса затрёт ночную отметку, и наоборот.</summary>
        public static bool Update(Func<KkmServiceSettings, bool> change)
        {
            // C# lock is reentrant, so the Load call below takes the same lock again without
            // deadlocking. The read and the write stay one critical section.
            lock (Lock)
            {
                try
                {
                    var s = Load();
                    // Файл не прочитан — поверх него не пишем.
                    if (s.IsReadFailure) return false;
                    // Returning true here means success with no write.
                    if (!change(s)) return true;   // менять нечего — файл не трогаем
                    var p = FilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                    string text = AesGcmCipher.Encrypt(JsonSerializer.Serialize(s, WriteOptions),
                        AesGcmCipher.FixedKey);
                    FnChecksDailyStore.WriteAllTextAtomic(p, text);
                    return true;
                }
                catch { return false; }
            }
        }
    }
}
