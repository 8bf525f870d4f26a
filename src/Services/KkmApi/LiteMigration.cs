/*
 * Copies settings, register tokens and file archives from the Lite application data folder into
 * the module's folder, filling only what the module still lacks. Migrate drives the run in a fixed
 * order: it parses Lite's settings.json, merges interface settings through AppSettingsStore and
 * service settings through KkmServiceSettingsStore, copies tokens between credential targets
 * through KkmTokenVault, and then copies file trees and the corrections journal. A failing step
 * marks the result partial and adds a note instead of stopping the run, so later steps still
 * execute.
 */
using System.IO;
using System.Text.Json;

namespace EvvoDex.Services.KkmApi
{
    /// <summary>
    /// Перенос настроек, токенов и архивов из папки Lite (%AppData%\EvvoDexLite)
    /// в папку модуля (%AppData%\EvvoDex). Ничего из уже имеющегося у модуля не затирается.
    /// </summary>
    public static class LiteMigration
    {
        /// <summary>
        /// When set, replaces the user's roaming AppData folder as the root of both LiteDir and
        /// ModuleDir.
        /// </summary>
        internal static string? AppDataOverride { get; set; }
        private static string AppData => AppDataOverride
            ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        public static string LiteDir => Path.Combine(AppData, "EvvoDexLite");
        public static string ModuleDir => Path.Combine(AppData, "EvvoDex");

        /// <summary>
        /// Deserialization target for Lite's settings.json. The initialisers supply defaults for
        /// properties missing from the file: a file without LastIpPort yields 5555, and one without
        /// LastConnectionMode yields "USB".
        /// </summary>
        public sealed class LiteSettings
        {
            public string? LastComPort { get; set; }
            public string? LastBaud { get; set; }
            public int LastIpPort { get; set; } = 5555;
            public string? LastIpAddress { get; set; }
            public string LastConnectionMode { get; set; } = "USB";
            public KkmApiLastKkt? KkmApiLastKkt { get; set; }
            public bool KkmApiEnabled { get; set; } = true;
            public string KkmApiEnvironment { get; set; } = "prod";
            /// <summary>Старый формат: открытый токен в JSON. Только для поиска и переноса.</summary>
            public Dictionary<string, string> KkmApiTokens { get; set; } = new();
            public Dictionary<string, string> KkmApiTokenHashes { get; set; } = new();
            public bool AutoConnectOnStartup { get; set; }
            public bool MinimizeToTray { get; set; }
            public bool NightRunEnabled { get; set; } = true;
            public bool NightShutdownEnabled { get; set; } = true;
            public bool TrayNotifications { get; set; } = true;
            public string? Theme { get; set; }
            public string? ToiletCode { get; set; }
            public List<string>? ComBlacklist { get; set; }
        }

        /// <summary>
        /// Outcome of Migrate. Code is "nolite" when the Lite folder is missing, "partial" when any
        /// step recorded a failure, and "ok" otherwise. Token is true when the last register's RNM
        /// ends up with a token in the module store. Days and Pending count newly copied files that
        /// pass the matching filters.
        /// </summary>
        public sealed class Result
        {
            public string Code { get; set; } = "ok"; // ok | nolite | partial
            public bool Token { get; set; }
            public int Days { get; set; }
            public int Pending { get; set; }
            public List<string> Notes { get; } = new();
            public List<string> SettingsMoved { get; } = new();
            /// <summary>Разобранные настройки Lite (если были читаемы).</summary>
            public LiteSettings? Settings { get; set; }
            public string? Rnm { get; set; }
        }

        /// <summary>
        /// Returns null, with the reason in error, when the file is absent, cannot be decrypted, or
        /// fails to read or parse. A JSON literal null gives a fresh LiteSettings with defaults
        /// instead.
        /// </summary>
        public static LiteSettings? LoadLiteSettings(out string? error)
        {
            error = null;
            var p = Path.Combine(LiteDir, "settings.json");
            try
            {
                if (!File.Exists(p)) { error = "settings.json Lite нет"; return null; }
                string raw = File.ReadAllText(p);
                string? json = DecryptSettingsText(raw);
                if (json == null) { error = "settings.json Lite не расшифровывается"; return null; }
                return JsonSerializer.Deserialize<LiteSettings>(json) ?? new LiteSettings();
            }
            catch (Exception ex)
            {
                error = "settings.json Lite не читается: " + ex.Message;
                return null;
            }
        }

        /// <summary>Текст settings.json Lite: расшифрованный или открытый JSON; null — если разобрать нельзя.</summary>
        internal static string? DecryptSettingsText(string raw)
        {
            if (AesGcmCipher.IsEncrypted(raw))
                return AesGcmCipher.Decrypt(raw, AesGcmCipher.FixedKey);
            // Открытый JSON — старый формат.
            if (!raw.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith('{')) return null;
            return raw;
        }

        /// <summary>
        /// Looks first in Lite's credential target, then in the plaintext KkmApiTokens map of
        /// Lite's settings.json. A Found token that fails IsValidToken falls through to the file
        /// too. A vault Error stays in error only when the fallback also finds nothing. Returns
        /// null when neither source gives a valid token.
        /// </summary>
        public static string? TryReadLiteToken(string rnm, out string? error)
        {
            error = null;
            var r = KkmTokenVault.TryRead(rnm, out var token, out var readErr, folder: "EvvoDexLite");
            if (r == KkmTokenVault.ReadResult.Found && KkmService.IsValidToken(token!)) return token;
            if (r == KkmTokenVault.ReadResult.Error) error = readErr;
            // Старый файловый формат Lite: settings.json с открытым токеном.
            var s = LoadLiteSettings(out _);
            if (s != null && s.KkmApiTokens.TryGetValue(rnm, out var t) && t != null && KkmService.IsValidToken(t.Trim()))
            {
                error = null;
                return t.Trim();
            }
            return null;
        }

        /// <summary>
        /// True when Lite's settings list the RNM in either the hash map or the plaintext map; an
        /// unreadable settings file gives false.
        /// </summary>
        public static bool LiteHadToken(string rnm)
        {
            var s = LoadLiteSettings(out _);
            return s != null && (s.KkmApiTokenHashes.ContainsKey(rnm) || s.KkmApiTokens.ContainsKey(rnm));
        }

        public static Result Migrate(Action<string> log)
        {
            var res = new Result();
            if (!Directory.Exists(LiteDir))
            {
                res.Code = "nolite";
                res.Notes.Add("папки EvvoDexLite у этого пользователя Windows нет");
                return res;
            }
            // The module folder is created first so that the settings writes and file copies below
            // have a destination.
            Directory.CreateDirectory(ModuleDir);

            bool partial = false;
            var lite = LoadLiteSettings(out var liteReadErr);
            res.Settings = lite;
            if (lite == null) { partial = true; res.Notes.Add(liteReadErr ?? "settings.json Lite не прочитан"); }

            // This RNM decides which token counts for res.Token. When it is null, no register is
            // treated as ours and the last register is not copied into the service settings.
            string? rnm = KkmService.CleanValue(lite?.KkmApiLastKkt?.Rnm);
            res.Rnm = rnm;

            if (lite != null)
            {
                if (!MigrateModuleSettings(lite, log, res.SettingsMoved, out var settingsNote)) partial = true;
                if (settingsNote != null) res.Notes.Add(settingsNote);

                // Настройки сервиса касс: включение и окружение — только при первом
                // переносе; последняя касса и отпечатки токенов — только в пустое место.
                if (!KkmServiceSettingsStore.Update(s =>
                {
                    // LiteMigratedAt marks an earlier run, so a repeat migration does not override
                    // the enabled flag or environment the module may have changed since. A blank
                    // Lite environment falls back to "prod".
                    if (s.LiteMigratedAt == null)
                    {
                        s.KkmApiEnabled = lite.KkmApiEnabled;
                        s.KkmApiEnvironment = string.IsNullOrWhiteSpace(lite.KkmApiEnvironment) ? "prod" : lite.KkmApiEnvironment.Trim();
                    }
                    if (s.KkmApiLastKkt == null && lite.KkmApiLastKkt != null && rnm != null) s.KkmApiLastKkt = lite.KkmApiLastKkt;
                    foreach (var (k, v) in lite.KkmApiTokenHashes)
                        if (!s.KkmApiTokenHashes.ContainsKey(k)) s.KkmApiTokenHashes[k] = v;
                    // The stamp is set on every successful run, and the lambda always returns
                    // true, so the file is rewritten each time.
                    s.LiteMigratedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    return true;
                }))
                { partial = true; res.Notes.Add("kkm-service.json модуля не прочитан или не записан"); }
            }

            // Токены: РНМ из kkmApiLastKkt первым, затем остальные РНМ из настроек Lite.
            var rnms = new List<string>();
            // The last register goes first. Pending placeholders and names already listed are
            // filtered out, and Distinct below drops any duplicates that remain.
            if (rnm != null) rnms.Add(rnm);
            if (lite != null)
                rnms.AddRange(lite.KkmApiTokenHashes.Keys.Concat(lite.KkmApiTokens.Keys)
                    .Where(k => k != KkmTokenVault.PendingRnm && !rnms.Contains(k)));
            // The module's own entry is checked first: Found leaves it untouched, Error skips it,
            // and only NotFound goes on to copy the token from Lite.
            foreach (var r in rnms.Distinct())
            {
                bool ours = r == rnm;
                var readResult = KkmTokenVault.TryRead(r, out _, out var ownErr);
                if (readResult == KkmTokenVault.ReadResult.Found) { if (ours) res.Token = true; continue; }
                if (readResult == KkmTokenVault.ReadResult.Error)
                {
                    // Error — не «токена нет»: иначе поверх действующего
                    // токена модуля записался бы старый из Lite.
                    partial = true;
                    res.Notes.Add("хранилище токенов модуля недоступно (" + ownErr + ")");
                    continue;
                }
                var token = TryReadLiteToken(r, out var tokenErr);
                if (token == null)
                {
                    // A missing Lite token is ignored for registers other than the last one unless
                    // Lite's hash map lists them, because only then was a token expected.
                    if (!ours && lite?.KkmApiTokenHashes.ContainsKey(r) != true) continue;
                    partial = true;
                    res.Notes.Add($"токен РНМ {r} у Lite не прочитался" + (tokenErr != null ? $" ({tokenErr})" : "") + " — вероятно, Lite работала под другим пользователем Windows: выполните lite-migrate под ним");
                    continue;
                }
                // Write reads the token back after writing, so false here also covers a write that
                // did not confirm.
                if (!KkmTokenVault.Write(r, token, out var writeErr))
                {
                    partial = true;
                    res.Notes.Add($"токен РНМ {r} не записался в хранилище модуля ({writeErr})");
                    continue;
                }
                // After a confirmed write, this RNM's fingerprint in the service settings is
                // overwritten; the result of this Update is not checked.
                KkmServiceSettingsStore.Update(s => { s.KkmApiTokenHashes[r] = KkmService.TokenFingerprint(r, token); return true; });
                // Only the last four characters of the token reach the log.
                log($"lite-migrate: токен РНМ {r} перенесён из Lite (…{(token.Length > 4 ? token[^4..] : token)}).");
                if (ours) res.Token = true;
            }

            // Архив: переносятся только файлы, которых у модуля ещё нет;
            // считаются дни (yyyy-MM-dd.json).
            try
            {
                // Days counts only new files whose name is as long as "yyyy-MM-dd.json" and ends
                // in .json. A 15-character name ending in .json counts, while "index.json" is
                // copied but not counted.
                res.Days = CopyTree(Path.Combine(LiteDir, "fn-checks"), Path.Combine(ModuleDir, "fn-checks"),
                    name => name.Length == "yyyy-MM-dd.json".Length && name.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) { partial = true; res.Notes.Add("архив fn-checks скопирован не весь: " + ex.Message); }

            // kkm-pending: считаются итоги (.output.json) и отложенные задачи (.deferred.json).
            try
            {
                // Every new file except .tmp is copied; Pending counts only the results and
                // deferred tasks among them.
                res.Pending = CopyTree(Path.Combine(LiteDir, "kkm-pending"), Path.Combine(ModuleDir, "kkm-pending"), name =>
                    name.EndsWith(".output.json", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".deferred.json", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) { partial = true; res.Notes.Add("kkm-pending скопирован не весь: " + ex.Message); }

            // Журнал отправленных коррекций копируется, только если у модуля его ещё нет.
            try
            {
                var rel = Path.Combine("logs", "archive", "kkm-corrections-sent.jsonl");
                var src = Path.Combine(LiteDir, rel);
                var dst = Path.Combine(ModuleDir, rel);
                // The journal is copied whole and only when the module has none; an existing
                // module journal is never merged with Lite's.
                if (File.Exists(src) && !File.Exists(dst))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    File.Copy(src, dst);
                }
            }
            catch (Exception ex) { partial = true; res.Notes.Add("журнал отправленных коррекций не скопирован: " + ex.Message); }

            res.Code = partial ? "partial" : "ok";
            log($"lite-migrate: {res.Code}; токен {(res.Token ? "есть" : "нет")}, новых дней архива {res.Days}, " +
                $"итогов/отложенных задач {res.Pending}"
                + (res.Notes.Count > 0 ? "; " + string.Join("; ", res.Notes) : ""));
            return res;
        }

        /// <summary>
        /// Merges Lite's interface settings into the module's AppSettingsStore, setting each value
        /// only where the module still holds an empty or unchosen state. Names of moved items
        /// collect in the caller's list, which is cleared on failure so the caller never reports
        /// settings that were not saved. Returns false, with a note, when store.Update reports
        /// failure or throws.
        /// </summary>
        private static bool MigrateModuleSettings(LiteSettings lite, Action<string> log, List<string> moved, out string? note)
        {
            note = null;
            // Настройки интерфейса переносятся только в пустое место: ничего не затирать.
            try
            {
                var store = new AppSettingsStore("EvvoDex");
                if (!store.Update(s =>
                {
                    // A port counts as set when a COM port is present, or in IP mode with an
                    // address. The whole connection group then moves together, so Lite's port is
                    // never mixed with leftover module values.
                    bool liteHasPort = !string.IsNullOrWhiteSpace(lite.LastComPort) ||
                        (lite.LastConnectionMode == "IP" && !string.IsNullOrWhiteSpace(lite.LastIpAddress));
                    bool modHasPort = !string.IsNullOrWhiteSpace(s.LastComPort) ||
                        (s.LastConnectionMode == "IP" && !string.IsNullOrWhiteSpace(s.LastIpAddress));
                    if (liteHasPort && !modHasPort)
                    {
                        s.LastComPort = lite.LastComPort;
                        s.LastBaud = lite.LastBaud;
                        s.LastIpAddress = lite.LastIpAddress;
                        s.LastIpPort = lite.LastIpPort;
                        s.LastConnectionMode = string.IsNullOrWhiteSpace(lite.LastConnectionMode) ? "USB" : lite.LastConnectionMode;
                        moved.Add("port");
                    }
                    if (!s.AutoConnectOnStartup && lite.AutoConnectOnStartup) { s.AutoConnectOnStartup = true; moved.Add("autoconnect"); }
                    if (!s.MinimizeToTray && lite.MinimizeToTray) { s.MinimizeToTray = true; moved.Add("tray"); }
                    // Each boolean is copied only in one direction: notifications only from on to
                    // off, autoconnect and tray only from off to on.
                    if (s.TrayNotifications && !lite.TrayNotifications) { s.TrayNotifications = false; moved.Add("traynotify"); }
                    // Any Lite theme other than Dark, compared case-insensitively, becomes Light;
                    // ThemeChosen then stops later runs from replacing it.
                    if (!s.ThemeChosen && !string.IsNullOrWhiteSpace(lite.Theme)) { s.Theme = string.Equals(lite.Theme, "Dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Light"; s.ThemeChosen = true; moved.Add("theme"); }
                    if (string.IsNullOrWhiteSpace(s.ToiletCode) && !string.IsNullOrWhiteSpace(lite.ToiletCode)) { s.ToiletCode = lite.ToiletCode; moved.Add("toilet"); }
                    // The blacklist goes into a new list, so the module settings do not share
                    // Lite's instance.
                    if (s.ComBlacklist.Count == 0 && lite.ComBlacklist is { Count: > 0 }) { s.ComBlacklist = new List<string>(lite.ComBlacklist); moved.Add("comblacklist"); }
                    return moved.Count > 0;
                }))
                {
                    moved.Clear();
                    note = "settings.json модуля не читается — порт и настройки окна из Lite не перенесены";
                    return false;
                }
                if (moved.Count > 0) log("lite-migrate: из настроек Lite перенесено — " + string.Join(", ", moved) + ".");
                return true;
            }
            catch (Exception ex) { moved.Clear(); note = "настройки окна из Lite не перенесены: " + ex.Message; return false; }
        }

        /// <summary>
        /// Recursively copies files from src to dst, skipping .tmp files and any name already
        /// present at the destination, and returns how many copied files pass counts across all
        /// levels. A missing source returns 0 without creating dst. Each subfolder is created as it
        /// is reached, so even an empty Lite subfolder appears in the module.
        /// </summary>
        private static int CopyTree(string src, string dst, Func<string, bool> counts)
        {
            int n = 0;
            if (!Directory.Exists(src)) return 0;
            Directory.CreateDirectory(dst);
            foreach (var f in Directory.GetFiles(src))
            {
                var name = Path.GetFileName(f);
                if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                var to = Path.Combine(dst, name);
                if (File.Exists(to)) continue; // модулю переносится только то, чего у него нет
                File.Copy(f, to);
                if (counts(name)) n++;
            }
            foreach (var d in Directory.GetDirectories(src))
                n += CopyTree(d, Path.Combine(dst, Path.GetFileName(d)), counts);
            return n;
        }
    }
}
