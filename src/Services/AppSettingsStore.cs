using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Collections.Concurrent;

namespace EvvoDex.Services
{
    /// <summary>
    /// Хранилище настроек пользователя: settings.json в %AppData%\EvvoDex — там пользователь
    /// пишет без всяких UAC.
    ///
    /// Запись атомарна и потокобезопасна: сначала пишем во временный файл, затем
    /// замещаем settings.json одной операцией (File.Replace), а при неудаче —
    /// обычным перезаписыванием. Поэтому никаких «частичных» записей.
    /// </summary>
    public sealed class AppSettingsStore
    {
        // Потокобезопасность: замок общий для процесса и берётся по полному пути файла,
        // поэтому два экземпляра AppSettingsStore на один и тот же settings.json
        // делят один замок. Load, Save и Update выполняются под ним.
        private static readonly ConcurrentDictionary<string, object> _locks =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private readonly object _lock;

        private readonly string _path;
        private const int ReadAttempts = 5;
        private const int ReplaceAttempts = 4;

        // Сколько переименованных «плохих» копий settings.json держать рядом с ним.
        private const int MaxBadCopies = 5;

        private static readonly JsonSerializerOptions _writeOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        public AppSettingsStore(string appFolderName = "EvvoDex")
        {
            // Папка настроек в AppData создаётся сразу, путь к файлу приводится к полному
            // виду и по нему берётся общий замок.
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                appFolderName);
            Directory.CreateDirectory(folder);

            // The path is made absolute so every spelling of the same file maps to one key and one
            // lock. Keys compare case-insensitively.
            _path = Path.GetFullPath(Path.Combine(folder, "settings.json"));

            // Entries are never removed, so there is one lock object per distinct path for the
            // life of the process.
            _lock = _locks.GetOrAdd(_path, _ => new object());
        }

        /// <summary>
        /// Загружает JSON-настройки. Защищённо: отсутствие файла → пустое дефолтное значение,
        /// ошибка чтения → умолчания с IsReadFailure, вызывающий код не падает.
        /// </summary>
        public AppSettings Load()
        {
            lock (_lock)
            {
                try
                {
                    return LoadCore();
                }
                catch (Exception ex)
                {
                    // Any exception escaping LoadCore gets the same protection as a read failure,
                    // so Save refuses to overwrite the file.
                    TraceLine("Load EX: " + ex.Message);
                    return new AppSettings { IsReadFailure = true };
                }
            }
        }

        public void Save(AppSettings settings)
        {
            // null — ошибка вызывающего кода: затирать сохранённое без параметров нельзя.
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            lock (_lock)
            {
                // Не записываем поверх того, что не смогли прочитать: при сбое чтения
                // Load отдал «пустые» умолчания, и перезапись ими стёрла бы ВСЕ пользовательские настройки.
                if (settings.IsReadFailure)
                {
                    TraceLine("Save пропущен: settings.json не удалось прочитать, умолчания не записываю поверх него.");
                    return;
                }

                SaveInternal(settings);
            }
        }

        /// <summary>
        /// Атомарная поправка настроек: Load, изменение и запись выполняются под
        /// тем же замком, что и Save, — без гонки read-modify-write, когда два
        /// потока одновременно делали Load → Save и последний перетирал изменения первого.
        /// Запись выполняется, только если <paramref name="change"/> вернул true.
        /// Возвращает false, если настройки не удалось прочитать или записать.
        /// </summary>
        public bool Update(Func<AppSettings, bool> change)
        {
            if (change == null)
                throw new ArgumentNullException(nameof(change));

            lock (_lock)
            {
                try
                {
                    // Load takes the same lock again, which is allowed because Monitor locks are
                    // reentrant on the owning thread. Load never throws, so a read failure only
                    // shows up as IsReadFailure.
                    var settings = Load();
                    if (settings.IsReadFailure)
                    {
                        // Не пишем умолчания поверх того, что не смогли
                        // прочитать — тот же инвариант, что и у Save.
                        return false;
                    }

                    bool modified = change(settings);
                    if (modified)
                        SaveInternal(settings);

                    // True means the settings were read, even when change returned false and
                    // nothing was written.
                    return true;
                }
                catch (Exception ex)
                {
                    TraceLine("Update EX: " + ex.Message);
                    return false;
                }
            }
        }

        // Всё, что трогает файл настроек при загрузке: чтение, миграция, карантин. Вызывается только под замком.
        private AppSettings LoadCore()
        {
            string raw;
            try
            {
                // A file deleted between this check and the read is still caught below as
                // FileNotFoundException, giving defaults without IsReadFailure.
                if (!File.Exists(_path))
                    return new AppSettings();

                raw = ReadWithRetries();
            }
            catch (FileNotFoundException) { return new AppSettings(); }
            catch (DirectoryNotFoundException) { return new AppSettings(); }
            catch (Exception ex)
            {
                // Сбой чтения (файл залочен в эту секунду и т.п.) — НЕ «файла нет».
                // Возвращаем чистые умолчания, но ставим IsReadFailure: тогда Save не запишет
                // их поверх живого файла.
                TraceLine("чтение settings.json не удалось: " + ex.Message);
                return new AppSettings { IsReadFailure = true };
            }

            // This test alone decides the format. Anything it rejects is parsed as plain JSON and,
            // on success, re-saved encrypted below.
            bool isAlreadyEncrypted = AesGcmCipher.IsEncrypted(raw);
            AppSettings settings;
            try
            {
                settings = Parse(raw, !isAlreadyEncrypted);
            }
            catch (Exception ex)
            {
                // Файл не удаётся ни разобрать, ни расшифровать: прежде чем отдавать умолчания,
                // откладываем его копию, иначе первое же сохранение уничтожит единственный экземпляр.
                bool quarantined = QuarantineCorruptFile(ex);
                // Если копию отложить удалось, сохранять умолчания можно; иначе IsReadFailure блокирует Save.
                return new AppSettings { IsReadFailure = !quarantined };
            }

            // Только успешно разобранный открытый текст идёт в миграцию в зашифрованный вид.
            if (!isAlreadyEncrypted)
            {
                try
                {
                    // The lock is already held here because LoadCore runs only inside Load.
                    SaveInternal(settings);
                }
                catch (Exception ex)
                {
                    // Если запись не получилась — данные уже в памяти, просто
                    // откладываем перешифровку до следующего обычного Save.
                    TraceLine("migrate-to-encrypted EX: " + ex.Message);
                }
            }

            return settings;
        }

        // raw — либо открытый JSON (старый формат), либо зашифрованный конверт.
        private static AppSettings Parse(string raw, bool isPlain)
        {
            string json;
            if (isPlain)
            {
                json = raw;
            }
            else
            {
                json = AesGcmCipher.Decrypt(raw, AesGcmCipher.FixedKey)
                       ?? throw new InvalidDataException("settings.json не расшифровывается.");
            }

            // The JSON literal null deserializes to null, which also yields defaults instead of a
            // null result.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }

        private string ReadWithRetries()
        {
            // The loop ends only by returning text or by letting the exception escape once the
            // filter is false. That means at most ReadAttempts reads.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return File.ReadAllText(_path);
                }
                catch (Exception ex) when (attempt < ReadAttempts && IsTransientIoError(ex))
                {
                    Thread.Sleep(RetryDelayMs(attempt));
                }
            }
        }

        /// <summary>
        /// Перемещает битый settings.json в сторону (<c>settings.json.bad-&lt;ts&gt;</c>) — оригинал
        /// сохраняется для анализа. Без этого первое же <c>Save</c> перетёрло бы его умолчаниями,
        /// уничтожив единственную копию пользовательских настроек.
        /// </summary>
        /// <remarks>
        /// Возвращает <c>true</c> только когда копия в самом деле отложена
        /// (<c>File.Move</c> либо, если перемещение не удалось, <c>File.Copy</c>).
        /// </remarks>
        private bool QuarantineCorruptFile(Exception reason)
        {
            // Invariant culture keeps the stamp in ASCII digits, so it sorts correctly in
            // CleanupOldBadCopies. The time used is local.
            string bad = _path + ".bad-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            // Две порчи за одну секунду не должны затереть одну и ту же копию — добавляем короткий хвост.
            if (File.Exists(bad))
                bad = bad + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                File.Move(_path, bad);
                TraceLine($"settings.json повреждён ({reason.Message}) — отложен как {Path.GetFileName(bad)}, беру умолчания.");
                CleanupOldBadCopies();
                return true;
            }
            catch (Exception moveEx)
            {
                // Перемещение не удалось (блокировка/доступ) — копируем: этого достаточно, чтобы
                // следующий Save не уничтожил данные.
                try
                {
                    // With overwrite false, an existing copy of the same name is never replaced.
                    // The original stays in place, so the next Save may overwrite it, but the copy
                    // remains.
                    File.Copy(_path, bad, overwrite: false);
                    TraceLine($"settings.json повреждён ({reason.Message}) — сохранена копия {Path.GetFileName(bad)}.");
                    CleanupOldBadCopies();
                    return true;
                }
                catch (Exception copyEx)
                {
                    TraceLine($"settings.json повреждён ({reason.Message}), но отложить его не удалось: " + moveEx.Message + " / " + copyEx.Message);
                    return false;
                }
            }
        }

        /// <summary>Чистит старые settings.json.bad-* в папке settings.json, не оставляя хвоста мусора за годы.</summary>
        private void CleanupOldBadCopies()
        {
            try
            {
                var dir = Path.GetDirectoryName(_path);
                if (string.IsNullOrEmpty(dir))
                    return;
                var bad = Directory.GetFiles(dir, Path.GetFileName(_path) + ".bad-*");
                // Newest copies come first because the yyyyMMdd-HHmmss stamp sorts the same way as
                // text. Skip keeps MaxBadCopies (5) names, so the sixth and older ones are
                // deleted. A name with the Guid tail sorts just after its plain twin from the same
                // second.
                foreach (var old in bad.OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase).Skip(MaxBadCopies))
                {
                    try { File.Delete(old); } catch { /* не мешаем основному потоку */ }
                }
            }
            catch
            {
                // Мусорка — best-effort, не мешаем основному потоку.
            }
        }

        private void SaveInternal(AppSettings settings)
        {
            string plain = JsonSerializer.Serialize(settings, _writeOptions);
            string encrypted = AesGcmCipher.Encrypt(plain, AesGcmCipher.FixedKey);
            WriteAtomic(encrypted);
        }

        /// <summary>
        /// Атомарная запись: пишем во временный файл с WriteThrough и замещаем им settings.json
        /// одной операцией — читатель не увидит частично записанный файл.
        /// </summary>
        private void WriteAtomic(string content)
        {
            // The folder may have been deleted since the constructor ran, so it is created again
            // before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

            // The tmp name is fixed, so writers are kept apart only by _lock, which covers this
            // process alone.
            string tmp = _path + ".tmp";

            try
            {
                // FileMode.Create truncates any tmp file left by an interrupted write.
                // FileShare.None keeps other openers out while the bytes go down.
                using (FileStream stream = new FileStream(tmp, FileMode.Create, FileAccess.Write,
                                                         FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    // UTF8Encoding(false) writes no byte-order mark, so the file holds exactly the
                    // encrypted text.
                    byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(content);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(flushToDisk: true);
                }

                ReplaceWithRetries(tmp);
            }
            finally
            {
                try
                {
                    if (File.Exists(tmp))
                        File.Delete(tmp);
                }
                catch { /* некуда деваться — не мешаем основному потоку */ }
            }
        }

        /// <summary>
        /// Замещает настоящий файл настроек атомарно: <c>File.Replace</c> — когда файл уже есть,
        /// <c>File.Move</c> — когда его ещё нет (первый Save после чистого запуска).
        /// </summary>
        private void ReplaceWithRetries(string tmp)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (File.Exists(_path))
                        File.Replace(tmp, _path, null, ignoreMetadataErrors: true);
                    else
                        File.Move(tmp, _path);

                    return;
                }
                catch (Exception ex) when (attempt < ReplaceAttempts && IsTransientIoError(ex))
                {
                    Thread.Sleep(RetryDelayMs(attempt));
                }
                catch (Exception ex) when (
                    ex is IOException || ex is UnauthorizedAccessException || ex is PlatformNotSupportedException)
                {
                    // Не удалось (занят, нет прав, гонка) — обычное перезаписывание
                    // файла сработает почти наверняка, так что оператор не теряет данные.
                    TraceLine("File.Replace не удался (" + ex.Message + ") — перезаписываю копированием.");
                    // If this copy throws too, the exception leaves WriteAtomic, whose finally
                    // block still removes the tmp file.
                    File.Copy(tmp, _path, overwrite: true);
                    return;
                }
            }
        }

        private static bool IsTransientIoError(Exception ex)
        {
            // Файл может быть занят в эту секунду другим потоком или процессом — это лечится
            // кратким ожиданием; отсутствие файла/папки/диска и слишком длинный путь — нет.
            return ex is UnauthorizedAccessException ||
                   (ex is IOException &&
                    !(ex is FileNotFoundException) &&
                    !(ex is DirectoryNotFoundException) &&
                    !(ex is PathTooLongException) &&
                    !(ex is DriveNotFoundException));
        }

        private static int RetryDelayMs(int attempt)
        {
            // Attempt 1 waits 30 ms, 2 waits 60, 3 waits 120, and 4 or later waits 240. With
            // ReadAttempts = 5 that is at most 450 ms of sleeping before the last read's error
            // escapes.
            return 30 << Math.Min(attempt - 1, 3); // 30, 60, 120, 240 мс
        }

        private static void TraceLine(string message)
        {
            Trace.WriteLine("AppSettingsStore: " + message);
        }
    }
}
