/*
 * Connects one cash register to the remote task service: it works out the register's identity and
 * token, polls the task queue, runs tasks one at a time and keeps results that could not be
 * delivered on disk to send later. ProcessTasksAsync first sends the saved results through
 * FlushPendingAsync, then reruns deferred non-correction tasks, then takes new tasks up to a cap.
 * Both phases take the same static one-slot gate, so within the process a task never overlaps
 * another task or a flush. Each undelivered result is a group of files sharing a base name in the
 * register's pending folder, plus marker files for wait timers, attempt counts and failure
 * reasons. Checks uploads are rebuilt from the folder at delivery time rather than resent from a
 * saved file. State and Note hold the last outcome and are persisted through
 * KkmServiceSettingsStore, together with the remembered register and the token fingerprints.
 */
using System.IO;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvvoDex.Models;

namespace EvvoDex.Services.KkmApi
{
    /// <summary>
    /// Бизнес-логика сервиса ККМ для «КТО ККТ API»: учётные данные кассы, состояние подключения,
    /// выполнение задач сервиса и досылка итогов.
    /// </summary>
    public sealed partial class KkmService
    {
        /// <summary>Типы входящих задач, которые по внутреннему протоколу означают коррекцию.</summary>
        public static readonly string[] CorrectionTaskTypes = ["correction-checks", "checks-correction", "corrections"];

        /// <summary>
        /// State codes that SetState writes to State and to the settings store. The NotBound and
        /// Disabled queue replies both map to StateNotBound, and StateError is also the value
        /// before the first SetState call.
        /// </summary>
        public const string StateOnline = "online";
        public const string StateNotBound = "notbound";
        public const string StateNoToken = "notoken";
        public const string StateOff = "off";
        public const string StateError = "error";

        public const string CorrectionDeferredText = "проведение коррекций в DORVILOR ID не поддерживается";
        /// <summary>
        /// Upper bound checked by IsValidToken. A token created by ResolveToken is 56 Base64
        /// characters, well inside this bound.
        /// </summary>
        private const int MaxTokenLength = 512;
        /// <summary>
        /// Caps how many queue polls one ProcessTasksAsync call makes, so a queue that keeps
        /// returning tasks still ends the run after 100 of them.
        /// </summary>
        private const int MaxTasksPerRun = 100;
        /// <summary>
        /// Together with PendingMaxAge this limits how long FlushPendingGatedAsync retries an entry
        /// that fails with a code other than network, 5xx, 401 or 403. Whichever limit is reached
        /// first hands the entry to GiveUpPendingAsync.
        /// </summary>
        private const int PendingMaxAttempts = 10;
        /// <summary>
        /// Suffixes of marker files that hold the time a wait began: WaitArchive for an incomplete
        /// archive for yesterday, WaitWorse for a rebuild poorer than the saved result, WaitBusy
        /// for a busy register. RebuildWaitLimit caps each wait.
        /// </summary>
        private const string WaitArchive = ".wait-archive";
        private const string WaitWorse = ".wait-worse";
        private const string WaitBusy = ".wait-busy";

        // Exclusive ККТ: сервис не запускает параллельные задачи.
        private static readonly SemaphoreSlim TaskGate = new(1, 1);
        /// <summary>
        /// TokenLock serialises ResolveToken, so two concurrent callers cannot both find the vault
        /// empty and each create a different token. ClientLock guards creating and replacing the
        /// shared _client.
        /// </summary>
        private static readonly object TokenLock = new();
        private static readonly object ClientLock = new();
        /// <summary>
        /// One client shared by every KkmService instance. GetClient replaces it whenever the
        /// configured environment resolves to a different base URI.
        /// </summary>
        private static KkmApiClient? _client;

        private static readonly HashSet<string> RejectedTasks = new(StringComparer.Ordinal);

        // Сериализация результатов: не прятать в \uXXXX кириллицу в сообщениях об ошибках.
        private static readonly JsonSerializerOptions OutputJsonOptions = new()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>
        /// PendingMaxAge is measured from the first failed delivery stored in the .attempts file.
        /// RebuildWaitLimit is measured from the time in a wait marker, so a waiting rebuild is
        /// settled at most three days after its marker was first written.
        /// </summary>
        private static readonly TimeSpan PendingMaxAge = TimeSpan.FromDays(2);
        private static readonly TimeSpan RebuildWaitLimit = TimeSpan.FromDays(3);
        /// <summary>
        /// Day states that RebuildWorseThanOriginal treats as incomplete. A rebuilt day in one of
        /// these states counts as a new problem only if the saved result did not already have that
        /// day in one of them.
        /// </summary>
        private static readonly string[] IncompleteDayStates = ["rereading", "not-closed", "not-in-folder"];
        /// <summary>
        /// Every companion extension must be listed here. DeletePendingEntry and the orphan cleanup
        /// remove only these, and a marker left out would outlive its entry.
        /// </summary>
        private static readonly string[] PendingExtraExts = [".rebuild.json", ".reason", ".attempts", ".wait", WaitArchive, WaitWorse, WaitBusy];

        /// <summary>
        /// Raw log sink. Log adds the service prefix, while SetArchiveIncomplete writes here
        /// directly with its own prefix.
        /// </summary>
        private readonly Action<string> _log;

        public KkmService(Action<string> log) => _log = log;

        /// <summary>Задача относится к коррекциям.</summary>
        public static bool IsCorrectionTask(string type)
            => CorrectionTaskTypes.Any(t => string.Equals(t, type?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Состояние сервиса для записи в kkm-service.json/журнал.</summary>
        public string State { get; private set; } = StateError;
        /// <summary>
        /// Readable detail for State. Both change only through SetState, except the
        /// archive-incomplete prefix that ProcessTasksAsync adds to Note.
        /// </summary>
        public string Note { get; private set; } = "";

        private void Log(string s) => _log("Сервис ККМ: " + s);

        /// <summary>
        /// Logs only when the state or the note differs from the current pair, so identical
        /// outcomes on every poll do not flood the log. The pair and a fresh timestamp are still
        /// handed to the settings store on every call.
        /// </summary>
        private void SetState(string state, string note)
        {
            if (State != state || Note != note) Log(state + " — " + note);
            State = state;
            Note = note;
            KkmServiceSettingsStore.Update(s =>
            {
                s.LastState = state;
                s.LastStateNote = note;
                s.LastStateAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                return true;
            });
        }

        /// <summary>Включён ли сервис из настроек.</summary>
        public static bool IsEnabled => KkmServiceSettingsStore.Load().KkmApiEnabled;

        /// <summary>РНМ/ИНН подключённой кассы; null, если РНМ или ИНН ещё не известны.</summary>
        public static KktIdentity? IdentityFromSnapshot(KktSnapshot snap)
        {
            // CleanValue turns blank and "-" into null, so a snapshot whose RNM is "-" yields no
            // identity. FN, address and OFD are optional and fall back to empty strings.
            var rnm = CleanValue(snap.KktRegNumber);
            var inn = CleanValue(snap.Inn);
            return rnm == null || inn == null
                ? null
                : new KktIdentity(rnm, inn, CleanValue(snap.FnNumber) ?? "", CleanValue(snap.RetailAddress) ?? "", CleanValue(snap.OfdName) ?? "");
        }

        /// <summary>Касса, запомненная ночным прогоном; null — ночного прогона с подключённой ККМ ещё не было.</summary>
        public static KktIdentity? RememberedIdentity()
        {
            // Only RNM and INN decide whether a remembered register exists. Once both are present,
            // last is non-null, which is why the last! dereference holds.
            var last = KkmServiceSettingsStore.Load().KkmApiLastKkt;
            var rnm = CleanValue(last?.Rnm);
            var inn = CleanValue(last?.Inn);
            return rnm == null || inn == null ? null : new KktIdentity(rnm, inn, last!.Fn ?? "", last.Address ?? "", last.Ofd ?? "");
        }

        /// <summary>Запоминает кассу и фиксирует её в kkm-service.json только при изменении.</summary>
        public void Remember(KktIdentity kkt)
        {
            // changed is set inside the update lambda, so the log line below appears only when a
            // stored field actually differed.
            var changed = false;
            KkmServiceSettingsStore.Update(s =>
            {
                var last = s.KkmApiLastKkt;
                // An exact match of all five fields returns false. Any difference, such as a new
                // FN alone, stores a fresh record and returns true.
                if (last != null && last.Rnm == kkt.Rnm && last.Inn == kkt.Inn && last.Fn == kkt.Fn
                    && last.Address == kkt.Address && last.Ofd == kkt.Ofd)
                    return false;
                s.KkmApiLastKkt = new KkmApiLastKkt { Rnm = kkt.Rnm, Inn = kkt.Inn, Fn = kkt.Fn, Address = kkt.Address, Ofd = kkt.Ofd };
                return changed = true;
            });
            if (changed) Log($"касса РНМ {kkt.Rnm} запомнена — запросы сервиса принимаются и без подключения к ней.");
        }

        /// <summary>
        /// Учётные данные для работы с сервисом, без подключённой ККМ тоже: касса уже
        /// запомнена, а токен берётся из хранилища. allowCreate — создать токен, если его нет
        /// (только с подключённой ККМ); null — кассы или токена нет.
        /// </summary>
        public KkmApiCredentials? BuildCredentials(KktIdentity? live, bool allowCreate)
        {
            // A live register takes priority. Without one the remembered register is used, so
            // tasks can be handled while the register is disconnected.
            var kkt = live ?? RememberedIdentity();
            if (kkt == null)
            {
                SetState(StateNoToken, live == null
                    ? "касса ещё не запомнена — нужен ночной прогон с подключённой ККМ или lite-migrate"
                    : "нет РНМ/ИНН кассы");
                return null;
            }
            // Only a live register is written back, which keeps the remembered record in step with
            // the connected hardware.
            if (live != null) Remember(live);

            // Creating a token needs both the caller's permission and a live register. A storage
            // failure is reported as StateError; any other missing token is reported as
            // StateNoToken.
            var token = ResolveToken(kkt.Rnm, allowCreate && live != null, out var problem, out bool storageError);
            if (token == null)
            {
                SetState(storageError ? StateError : StateNoToken, problem);
                return null;
            }
            return new KkmApiCredentials(kkt.Rnm, kkt.Inn, token);
        }

        /// <summary>Есть ли токен кассы в хранилище Windows.</summary>
        public static bool HasToken(string rnm)
            => KkmTokenVault.TryRead(rnm, out _, out _, "EvvoDex") == KkmTokenVault.ReadResult.Found;

        /// <summary>
        /// Возвращает token: из хранилища Windows; если там его нет — забирает token из
        /// хранилища Lite, чтобы сервис сразу узнал кассу. Только если allowCreate и касса
        /// ещё не известна — создаёт новый. Иначе при повторных прогонах одну и ту же кассу
        /// зарегистрировала бы заново.
        /// </summary>
        public string? ResolveToken(string rnm, bool allowCreate, out string? problem, out bool storageError)
        {
            // Both outputs start as "no problem", so each early return sets only the outputs it
            // needs.
            problem = "";
            storageError = false;
            lock (TokenLock)
            {
                // Lookup order: the Windows vault, then the token LiteMigration can read for this
                // RNM, then creating a new one. Each step runs only when the previous one found
                // nothing, and all of them run under TokenLock.
                var read = KkmTokenVault.TryRead(rnm, out var token, out var readError, "EvvoDex");
                if (read == KkmTokenVault.ReadResult.Found)
                {
                    // A found token still refreshes the fingerprint, so a register with no hash
                    // entry becomes known after its first successful read.
                    SaveTokenHash(rnm, token);
                    return token;
                }
                // A read error is not the same as "not found": the old token may already be
                // registered with the service, and a new one could orphan it.
                if (read == KkmTokenVault.ReadResult.Error)
                {
                    // Хранилище Windows недоступно — старый token уже мог быть в сервисе, нового не создаем.
                    storageError = true;
                    problem = "хранилище токена Windows недоступно (" + readError + ") — задачи подождут";
                    return null;
                }

                // Хранилище пусто: token, выданный Lite той же кассе.
                if (LiteMigration.TryReadLiteToken(rnm, out var liteError) is { } liteToken)
                {
                    // The migrated token is copied into the vault before it is used, so later runs
                    // find it in the first step. If the write fails, nothing is returned and no
                    // token is created.
                    if (!KkmTokenVault.Write(rnm, liteToken, out var writeError))
                    {
                        storageError = true;
                        problem = $"токен Lite для РНМ {rnm} не записался в хранилище Windows ({writeError})";
                        return null;
                    }
                    SaveTokenHash(rnm, liteToken);
                    Log($"токен РНМ {rnm} взят у «КТО ККТ Lite» (…{Tail(liteToken)}) — сервис узнаёт кассу как прежнюю.");
                    return liteToken;
                }

                // A failed settings read would make the hash table look empty and the register
                // look new. Creation is therefore refused until the file reads correctly.
                var settings = KkmServiceSettingsStore.Load();
                if (settings.IsReadFailure)
                {
                    // Нельзя отличить первый запуск от сбоя файла настроек.
                    problem = "kkm-service.json не прочитан — токен не создаю, повторю позже";
                    return null;
                }
                // Any sign that the register had a token before blocks creation, because a new
                // token would register the same register again. The signs are a stored
                // fingerprint, LiteMigration reporting a token, or an error while reading it.
                if (settings.KkmApiTokenHashes.ContainsKey(rnm) || LiteMigration.LiteHadToken(rnm) || liteError != null)
                {
                    // Касса известна, token не нашелся. Не создаем его заново.
                    problem = $"токен кассы РНМ {rnm} не найден в хранилище Windows (другой пользователь Windows или запись удалена)"
                        + (liteError != null ? "; токен Lite не прочитан: " + liteError : "")
                        + " — новый не создаю: выполните lite-migrate под пользователем, у которого работала Lite";
                    return null;
                }
                if (!allowCreate)
                {
                    problem = "у кассы РНМ " + rnm + " ещё нет токена — он создаётся при ночном прогоне с подключённой ККМ";
                    return null;
                }

                // Первый запуск на чистой машине: новый token у незарегистрированной кассы.
                var newToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(40));
                if (!KkmTokenVault.Write(rnm, newToken, out var error))
                {
                    storageError = true;
                    problem = "новый токен не записался в хранилище Windows (" + error + ") — повторю позже";
                    return null;
                }
                SaveTokenHash(rnm, newToken);
                Log("создан токен для РНМ " + rnm + " (первое обращение кассы; хранится в Диспетчере учётных данных Windows).");
                return newToken;
            }
        }

        /// <summary>
        /// Stores only a SHA-256 fingerprint per RNM, never the token itself. The lambda returns
        /// false when the stored fingerprint is already equal.
        /// </summary>
        private static void SaveTokenHash(string rnm, string token)
        {
            var fingerprint = TokenFingerprint(rnm, token);
            KkmServiceSettingsStore.Update(s =>
            {
                if (s.KkmApiTokenHashes.TryGetValue(rnm, out var old) && old == fingerprint) return false;
                s.KkmApiTokenHashes[rnm] = fingerprint;
                return true;
            });
        }

        /// <summary>
        /// Hashing RNM and token together, joined by a newline, gives the same token different
        /// fingerprints under two RNMs. The result is always 44 Base64 characters.
        /// </summary>
        public static string TokenFingerprint(string rnm, string token)
            => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(rnm + "\n" + token)));

        /// <summary>
        /// Accepts 8 to MaxTokenLength characters with no whitespace anywhere. A 7-character token,
        /// or one with an inner space, fails.
        /// </summary>
        public static bool IsValidToken(string t)
            => t.Length >= 8 && t.Length <= MaxTokenLength && !t.Any(char.IsWhiteSpace);

        /// <summary>
        /// Returns the last four characters for log lines, or the whole string when it has four or
        /// fewer.
        /// </summary>
        private static string Tail(string t) => t.Length > 4 ? t[^4..] : t;

        /// <summary>
        /// Settings are read outside ClientLock. Inside the lock ResolveBaseUri runs on every call,
        /// and a changed URI disposes the old client and builds a new one, logging the address once
        /// per change.
        /// </summary>
        private KkmApiClient GetClient()
        {
            var configured = KkmServiceSettingsStore.Load().KkmApiEnvironment;
            lock (ClientLock)
            {
                var uri = KkmApiClient.ResolveBaseUri(configured, Log);
                if (_client == null || _client.BaseUri != uri)
                {
                    _client?.Dispose();
                    _client = new KkmApiClient(uri);
                    Log("адрес " + uri);
                }
                return _client;
            }
        }

        /// <summary>
        /// Ночной прогон без касс: одна проверка очереди для сверки адреса и привязки. Задачу
        /// не забирает — без подключённой ККМ её выполнить нельзя.
        /// </summary>
        public async Task PeekAsync(KkmApiCredentials creds, CancellationToken ct)
        {
            var res = await GetClient().GetNextTaskAsync(creds, ct).ConfigureAwait(false);
            ApplyNextStatus(res, creds, "есть задача, ждёт опроса");
        }

        /// <summary>
        /// hasTaskNote lets each caller describe a waiting task in its own words. Unauthorized
        /// appends the service's error text only when there is some.
        /// </summary>
        private void ApplyNextStatus(KkmNextTaskResult res, KkmApiCredentials creds, string hasTaskNote)
        {
            switch (res.Status)
            {
                case KkmNextTaskStatus.NoTask: SetState(StateOnline, "подключено, задач нет"); break;
                case KkmNextTaskStatus.HasTask: SetState(StateOnline, hasTaskNote); break;
                case KkmNextTaskStatus.NotBound:
                    SetState(StateNotBound, "ККМ (РНМ " + creds.Rnm + ") ещё не привязана к локации — привяжите её в личном кабинете"); break;
                case KkmNextTaskStatus.Disabled:
                    SetState(StateNotBound, "ККМ (РНМ " + creds.Rnm + ") отключена в сервисе — задачи не поступают"); break;
                case KkmNextTaskStatus.Unauthorized:
                    SetState(StateError, "сервис не принял токен (401)" + (string.IsNullOrEmpty(res.Error) ? "" : ": " + res.Error)); break;
                default:
                    SetState(StateError, "сервис недоступен: " + res.Error); break;
            }
        }

        /// <summary>
        /// Обрабатывает задачи сервиса: сначала досылает неотправленные итоги прошлых
        /// прогонов, затем забирает задачи по одной в цикле. Возвращает число выполненных
        /// задач (-1, если очередь опросить не удалось).
        /// </summary>
        public async Task<int> ProcessTasksAsync(KkmApiCredentials creds, KktIdentity? live, bool? shiftOpenNow, CancellationToken ct)
        {
            // With the service disabled nothing is flushed or polled, and -1 tells the caller the
            // queue was not consulted.
            if (!IsEnabled)
            {
                SetState(StateOff, "опрос задач сервиса ККМ выключен");
                return -1;
            }
            var client = GetClient();

            // Если архив за вчера неполный, выгрузку чеков сейчас делать нельзя.
            // Досылку старых итогов это не трогает.
            var archiveOk = !IsArchiveIncomplete(creds.Rnm);
            // Pending results are sent first, under the same gate as tasks. False means the
            // service was unreachable or refused authorisation, so no further work is attempted in
            // this run.
            if (!await FlushPendingAsync(client, creds, live, shiftOpenNow, archiveOk, ct).ConfigureAwait(false))
            {
                Log("не удалось дослать итоги прошлых задач — новые задачи позже.");
                return -1; // очередь недоступна / 401 — новые задачи сегодня не забираем
            }

            var done = 0;

            // Задачи, отложенные прошлым прогоном (кроме коррекций), выполняются до забора новых задач из очереди.
            if (archiveOk)
            {
                // Deferred tasks are passed as taken so RunTaskAsync works from their saved input.
                // Corrections stay deferred, and only a Done outcome counts toward the return
                // value.
                foreach (var def in LoadDeferredTasks(creds.Rnm, null).Where(t => !IsCorrectionTask(t.Type)))
                    if (await RunTaskAsync(client, creds, def.Id, live, shiftOpenNow, ct, taken: def).ConfigureAwait(false) == TaskOutcome.Done) done++;
            }

            // With an incomplete archive, one poll still runs so State reflects binding and
            // authorisation, but no task is taken.
            if (!archiveOk)
            {
                Log("архив за вчера неполный — новые задачи сервиса не беру, выгрузка чеков подождёт.");
                var check = await client.GetNextTaskAsync(creds, ct).ConfigureAwait(false);
                ApplyNextStatus(check, creds, "есть задача — ждёт дочитки архива");
                // The prefix changes only the in-memory Note. The stored state note keeps the text
                // SetState wrote.
                if (State == StateOnline) Note = "архив за вчера неполный — новые задачи не беру; " + Note;
                // Returns -1 only when the poll failed and nothing was done. For example, Error
                // after two deferred tasks completed returns 2.
                return check.Status is KkmNextTaskStatus.Unauthorized or KkmNextTaskStatus.Error && done == 0 ? -1 : done;
            }

            for (var i = 0; i < MaxTasksPerRun; i++)
            {
                var next = await client.GetNextTaskAsync(creds, ct).ConfigureAwait(false);
                // Any status other than HasTask ends the run. NoTask, NotBound and Disabled return
                // the count so far, even zero.
                if (next.Status != KkmNextTaskStatus.HasTask)
                {
                    ApplyNextStatus(next, creds, "");
                    return next.Status is KkmNextTaskStatus.Unauthorized or KkmNextTaskStatus.Error && done == 0 ? -1 : done;
                }

                // Задача уже отложена прошлым прогоном — повторно не берём.
                if (LoadDeferredTasks(creds.Rnm, null).Any(t => t.Id == next.TaskId))
                {
                    // The loop stops here instead of skipping the task, so tasks queued after it
                    // wait for a later run. The state note reports how many correction tasks are
                    // deferred.
                    Log($"задача #{next.TaskId} уже отложена — повторно не беру.");
                    SetState(StateOnline, $"подключено (РНМ {creds.Rnm}); отложенных задач коррекции: {CountDeferredCorrections(creds.Rnm)}");
                    break;
                }

                // RunTaskAsync acquires TaskGate for each task, so a task never overlaps a flush
                // or another task, even one started from another KkmService instance.
                var outcome = await RunTaskAsync(client, creds, next.TaskId, live, shiftOpenNow, ct).ConfigureAwait(false);
                // NotTaken stops the run. -1 is returned only when nothing was done earlier in the
                // same run.
                if (outcome == TaskOutcome.NotTaken) { Log($"задачу #{next.TaskId} не удалось взять в работу — остальные позже."); return done > 0 ? done : -1; }
                if (outcome == TaskOutcome.Done) done++;
            }
            // Reached after MaxTasksPerRun tasks, or after the break on an already deferred task.
            return done;
        }

        /// <summary>
        /// TaskGate is not reentrant. Code already running under it, such as RunTaskCoreAsync or
        /// FlushPendingGatedAsync, must not call RunTaskAsync or FlushPendingAsync, or it waits on
        /// itself until ct is cancelled.
        /// </summary>
        private async Task<TaskOutcome> RunTaskAsync(KkmApiClient client, KkmApiCredentials creds, string taskId,
            KktIdentity? live, bool? shiftOpenNow, CancellationToken ct, KkmTask? taken = null)
        {
            await TaskGate.WaitAsync(ct).ConfigureAwait(false);
            try { return await RunTaskCoreAsync(client, creds, taskId, live, shiftOpenNow, ct, taken).ConfigureAwait(false); }
            finally { TaskGate.Release(); }
        }

        /// <summary>
        /// Picks the fullest identity that matches the credentials' RNM: the live snapshot first,
        /// then the remembered register, then a bare identity built from the credentials with empty
        /// FN, address and OFD.
        /// </summary>
        private static KktIdentity IdentityFor(KkmApiCredentials creds, KktIdentity? live)
        {
            if (live is not null && live.Rnm == creds.Rnm) return live;
            var remembered = RememberedIdentity();
            return remembered is not null && remembered.Rnm == creds.Rnm
                ? remembered
                : new KktIdentity(creds.Rnm, creds.Inn, "", "", "");
        }

        /// <summary>Причина, с которой итог остаётся в досылке: network, throttle или auth.</summary>
        private static string PendingReasonFor(CompleteOutcome o)
            => o.NetworkFailureSeen || o.Error?.StatusCode is null or >= 500 ? "network"
               : o.Error?.StatusCode is 408 or 429 ? "throttle" : "auth";

        /// <summary>
        /// Treats status 409, or a message containing either phrase anywhere, as the service
        /// already holding a result. The phrases are matched case-insensitively.
        /// </summary>
        private static bool LooksAlreadyCompleted(KkmApiException ex)
            => ex.StatusCode.GetValueOrDefault() == 409
               || ex.Message.Contains("уже заверш", StringComparison.OrdinalIgnoreCase)
               || ex.Message.Contains("already", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Сервис отверг итог: если был файл и отказ 406/413 — сервису отправляется ошибка без
        /// файла; итог записывается в журнал «требует внимания».
        /// </summary>
        private async Task HandleRejectedResultAsync(KkmApiClient client, KkmApiCredentials creds, string taskId, string type,
            string outputJson, bool hadFile, KkmApiException ex, CancellationToken ct)
        {
            // A missing status code becomes 0. It takes the generic reason and is recorded as 0 in
            // the attention entry.
            var code = ex.StatusCode ?? 0;
            var reason = code switch { 406 => "сервис не принял файл (406) — разбейте период", 413 => "файл слишком большой — разбейте период", _ => $"сервис не принял итог ({code})" };
            Log($"задача #{taskId} — сервис отверг итог ({code}): {ex.Message}");
            var sentNote = "";
            // Only a rejected result that carried a file and was refused as unacceptable (406) or
            // too large (413) gets a second report without the file. Other rejections are only
            // recorded.
            if (hadFile && code is 406 or 413)
            {
                try
                {
                    // ErrorOutput supplies state, reason and type, and appVersion is added before
                    // sending. A failure of this second send requeues nothing; it only changes the
                    // note.
                    var errorOutput = JsonNode.Parse(ErrorOutput(type, reason))!.AsObject();
                    errorOutput["appVersion"] = AppVersion.Current;
                    var second = await SendCompleteWithRetriesAsync(client, creds, taskId, errorOutput.ToJsonString(OutputJsonOptions), null, null, ct).ConfigureAwait(false);
                    sentNote = second.Kind is CompleteKind.Sent or CompleteKind.ProbablyDelivered
                        ? " Сервису отправлена ошибка: " + reason + "."
                        : " Ошибку сервису отправить не удалось: " + second.Error?.Message;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception sendEx) { Log($"задача #{taskId} — ошибку в complete отправить не удалось: " + sendEx.Message); }
            }
            // The attention entry is written in every case, so the rejected output stays available
            // for manual handling.
            SaveAttentionResult(creds.Rnm, taskId, outputJson, code, reason + ": " + ex.Message);
            SetState(StateError, $"задача #{taskId}: сервис отверг итог ({code}) — {reason}.{sentNote}");
        }

        /// <summary>
        /// Writes &lt;SafeTaskId&gt;.attention.json next to the pending entries. The name matches
        /// neither *.output.json nor any PendingExtraExts suffix, so flushing and orphan cleanup
        /// leave it alone. A later entry for the same task id overwrites it.
        /// </summary>
        private void SaveAttentionResult(string rnm, string taskId, string outputJson, int code, string reason)
        {
            try
            {
                var dir = KkmPaths.PendingDir(rnm, "EvvoDex");
                Directory.CreateDirectory(dir);
                JsonNode? parsed;
                // Output that is not valid JSON is kept as a JSON string instead of being dropped.
                try { parsed = JsonNode.Parse(outputJson); } catch (JsonException) { parsed = (JsonNode)outputJson; }
                var entry = new JsonObject
                {
                    ["taskId"] = taskId,
                    ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    ["httpStatus"] = code,
                    ["reason"] = reason,
                    ["output"] = parsed,
                };
                File.WriteAllText(Path.Combine(dir, SafeTaskId(taskId) + ".attention.json"), entry.ToJsonString(
                    new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true }), new UTF8Encoding(false));
            }
            catch (Exception ex) { Log("не удалось записать задачу #" + taskId + " в журнал «требует внимания»: " + ex.Message); }
        }

        /// <summary>Безопасное имя файла из TaskId (для имён файлов на диске).</summary>
        public static string SafeTaskId(string taskId) => new((taskId ?? "").Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_').ToArray());

        /// <summary>Сколько итогов ждут досылки сервису.</summary>
        public static int CountPending(string rnm)
        {
            // Counts *.output.json files, one per pending result. Any IO error reports 0.
            try
            {
                var dir = KkmPaths.PendingDir(rnm, "EvvoDex");
                return Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*.output.json").Count() : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Сохраняет итог для досылки вместе с причиной (.reason); при rebuild вместо файла
        /// сохраняются даты выгрузки для пересборки.
        /// </summary>
        private void SavePendingResultEx(string rnm, string taskId, string outputJson, byte[]? file, string? fileName,
            PendingRebuild? rebuild, string? reason)
        {
            // The reason is written first and stale wait and attempt markers are removed, so a
            // newly saved result starts its timers and retry count from zero.
            try
            {
                var dir = KkmPaths.PendingDir(rnm, "EvvoDex");
                Directory.CreateDirectory(dir);
                var b = Path.Combine(dir, SafeTaskId(taskId));
                File.WriteAllText(b + ".reason", reason ?? "", new UTF8Encoding(false));
                foreach (var ext in new[] { ".wait", ".attempts", WaitArchive, WaitWorse, WaitBusy })
                    try { if (File.Exists(b + ext)) File.Delete(b + ext); } catch { }
            }
            catch (Exception ex) { Log($"причину pending задачи #{taskId} записать не удалось: " + ex.Message); }

            // Without rebuild data the file itself is stored. With rebuild data only the dates and
            // raw input are kept, and the file is rebuilt from the folder at delivery.
            if (rebuild == null) { SavePendingResult(rnm, taskId, outputJson, file, fileName); return; }
            try
            {
                var dir = KkmPaths.PendingDir(rnm, "EvvoDex");
                Directory.CreateDirectory(dir);
                // ReadRebuildDates reads back from, to and fileName; type and the raw input are
                // stored alongside them.
                var meta = new JsonObject
                {
                    ["type"] = rebuild.Type,
                    ["from"] = rebuild.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["to"] = rebuild.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["fileName"] = rebuild.FileName,
                    ["input"] = rebuild.RawInput,
                };
                File.WriteAllText(Path.Combine(dir, SafeTaskId(taskId) + ".rebuild.json"), meta.ToJsonString(OutputJsonOptions), new UTF8Encoding(false));
                SavePendingResult(rnm, taskId, outputJson, null, null);
            }
            catch (Exception ex)
            {
                // Чтобы не потерять задачу: если не получилось сохранить даты — сохраняем файл целиком (обычный путь).
                Log($"не удалось сохранить даты выгрузки задачи #{taskId}: {ex.Message} — сохраняю файл целиком.");
                SavePendingResult(rnm, taskId, outputJson, file, fileName);
            }
        }

        /// <summary>
        /// .output.json is written last. It is the file FlushPendingGatedAsync and CountPending
        /// look for, so an entry becomes visible only after its other parts were written.
        /// </summary>
        private void SavePendingResult(string rnm, string taskId, string outputJson, byte[]? file, string? fileName)
        {
            try
            {
                var dir = KkmPaths.PendingDir(rnm, "EvvoDex");
                Directory.CreateDirectory(dir);
                var b = Path.Combine(dir, SafeTaskId(taskId));
                if (file != null)
                {
                    File.WriteAllBytes(b + ".upload", file);
                    // The name defaults to checks.json, the same default used when it is read
                    // back.
                    File.WriteAllText(b + ".name", fileName ?? "checks.json", new UTF8Encoding(false));
                }
                // .id keeps the original id, because SafeTaskId replaces every character that is
                // not a letter, digit, dash or underscore and can map different ids to the same
                // base name.
                File.WriteAllText(b + ".id", taskId, new UTF8Encoding(false));
                File.WriteAllText(b + ".output.json", outputJson, new UTF8Encoding(false));
                Log("результат задачи #" + taskId + " сохранён — отправлю повторно при следующем опросе.");
            }
            catch (Exception ex) { Log("не удалось сохранить результат задачи #" + taskId + " для повтора: " + ex.Message); }
        }

        /// <summary>Удаляет все файлы сохранённого итога.</summary>
        private static void DeletePendingEntry(string baseName)
        {
            // Removes the core files plus every PendingExtraExts suffix. Each delete is attempted
            // separately, so one locked file does not keep the others.
            foreach (var ext in new[] { ".output.json", ".upload", ".name", ".id" }.Concat(PendingExtraExts))
                try { if (File.Exists(baseName + ext)) File.Delete(baseName + ext); } catch { }
        }

        /// <summary>
        /// Даты выгрузки чеков сохранённого итога: из .rebuild.json, иначе из успешного
        /// итога checks-upload с сохранённым файлом; null — пересобирать нечего.
        /// </summary>
        private static (DateTime From, DateTime To, string FileName)? ReadRebuildDates(string baseName, string outputJson)
        {
            try
            {
                // .rebuild.json wins when both of its dates parse. A missing or empty fileName
                // becomes checks.json.
                var metaPath = baseName + ".rebuild.json";
                if (File.Exists(metaPath))
                {
                    var m = JsonNode.Parse(File.ReadAllText(metaPath, Encoding.UTF8));
                    if (DateTime.TryParseExact(m?["from"]?.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var f)
                        && DateTime.TryParseExact(m?["to"]?.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
                    {
                        var fileName = m?["fileName"]?.ToString();
                        return (f, t, fileName is { Length: > 0 } ? fileName : "checks.json");
                    }
                }
                // Fallback for entries saved with a file: only a successful checks-upload output
                // with both dates and an .upload file qualifies. Any other entry, or any read or
                // parse error, returns null, and the entry is resent as stored.
                var o = JsonNode.Parse(outputJson);
                if (o?["type"]?.ToString() == "checks-upload" && o?["state"]?.ToString() == "success"
                    && DateTime.TryParseExact(o?["from"]?.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fromDate)
                    && DateTime.TryParseExact(o?["to"]?.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var toDate)
                    && File.Exists(baseName + ".upload"))
                {
                    var fileName = File.Exists(baseName + ".name") ? File.ReadAllText(baseName + ".name", Encoding.UTF8) : "checks.json";
                    return (fromDate, toDate, fileName);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Пересборка из папки хуже исходной выгрузки: появились неполные дни, которых в
        /// исходной не было, или чеков стало меньше. Возвращает описание или null.
        /// </summary>
        internal static string? RebuildWorseThanOriginal(JsonObject orig, ChecksUploadTask.Result r)
        {
            // Original day states keyed by their yyyy-MM-dd date. Days without a date are ignored.
            var origStates = new Dictionary<string, string>(StringComparer.Ordinal);
            if (orig["days"] is JsonArray odays)
                foreach (var od in odays)
                {
                    var key = od?["date"]?.ToString();
                    if (key != null) origStates[key] = od?["state"]?.ToString() ?? "";
                }
            // A day is a new problem when it is incomplete now and was absent from the original or
            // complete there. Example: a day that was "ok" and is now "not-closed" is listed; a
            // day that was "rereading" in both is not.
            var newProblem = r.Days.Where(d => IncompleteDayStates.Contains(d.State))
                .Where(d => !origStates.TryGetValue(d.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), out var os) || !IncompleteDayStates.Contains(os))
                .Select(d => $"{d.Date:dd.MM.yyyy} {d.State}").ToList();
            // At most five days are named, with an ellipsis when there are more.
            if (newProblem.Count > 0)
                return "неполные дни: " + string.Join(", ", newProblem.Take(5)) + (newProblem.Count > 5 ? "…" : "");
            // Checked only when no new incomplete day was found. An original of 120 checks rebuilt
            // to 118 yields "чеков 118 вместо 120". A missing or non-numeric checksCount skips
            // this check.
            if (orig["checksCount"] is JsonNode chNode && int.TryParse(chNode.ToString(), out var origCount)
                && r.ChecksCount < origCount)
                return $"чеков {r.ChecksCount} вместо {origCount}";
            return null;
        }

        /// <summary>
        /// Reads the start time from a wait marker. A missing or unparseable marker gives null.
        /// </summary>
        private static DateTime? ReadWaitSince(string baseName, string kind)
        {
            try
            {
                var p = baseName + kind;
                if (File.Exists(p) && DateTime.TryParseExact(File.ReadAllText(p).Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
                    return t;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The first call for a kind writes the current time, and later calls return that time, so
        /// the elapsed wait survives restarts. A marker that fails to parse is overwritten with a
        /// new start.
        /// </summary>
        private static DateTime GetOrStartWait(string baseName, string kind)
        {
            if (ReadWaitSince(baseName, kind) is { } existing) return existing;
            var now = DateTime.Now;
            try { File.WriteAllText(baseName + kind, now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)); } catch { }
            return now;
        }

        /// <summary>
        /// Overwrites the summary fields of an output object from a rebuild result.
        /// fnFirstDocumentDate is removed when the result has none, so a stale value cannot remain.
        /// </summary>
        internal static void FillChecksUploadOutput(JsonObject output, ChecksUploadTask.Result r)
        {
            output["from"] = r.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            output["to"] = r.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            output["checksCount"] = r.ChecksCount;
            output["unreadCount"] = r.UnreadCount;
            output["daysFromArchive"] = r.DaysFromArchive;
            output["daysFromFn"] = r.DaysFromFn;
            output["documentsScanned"] = r.DocumentsScanned;
            output["documentsUnreadable"] = r.DocumentsUnreadable;
            if (r.FnFirstDocumentDate is { } firstFn)
                output["fnFirstDocumentDate"] = firstFn.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            else output.Remove("fnFirstDocumentDate");
            var days = new JsonArray();
            foreach (var d in r.Days)
                days.Add(new JsonObject
                {
                    ["date"] = d.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["checks"] = d.Checks,
                    ["state"] = d.State,
                    ["message"] = d.Message,
                });
            output["days"] = days;
            // Materialised once because it is counted, listed and searched below.
            var empty = r.NoDocumentsDays.ToList();
            output["noDocumentsDays"] = new JsonArray(empty.Select(d => (JsonNode)d.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).ToArray());
            // Message choice: with checks, the count plus up to 31 empty days; with no checks over
            // a range, the empty-period text; with no checks on a single day, the first empty
            // day's message or a generic one. Example: 0 checks, From equal to To and no empty
            // days gives the "нет документов за" text.
            output["message"] = r.ChecksCount != 0
                ? (empty.Count > 0
                    ? $"чеков {r.ChecksCount}; пусто за: {string.Join(", ", empty.Take(31).Select(d => d.Date.ToString("dd.MM.yyyy")))}" + (empty.Count > 31 ? "…" : "")
                    : $"чеков {r.ChecksCount}")
                : r.From != r.To ? $"пусто за период {r.From:dd.MM.yyyy}–{r.To:dd.MM.yyyy}"
                : empty.FirstOrDefault()?.Message ?? $"нет документов за {r.From:dd.MM.yyyy}";
        }

        /// <summary>
        /// Досылает сохраненные итоги. allowChecksUpload=false — архив за вчера неполный:
        /// пересборка выгрузки чеков из папки сейчас вернула бы неполные данные — ждём до
        /// 3 суток или дочитки архива.
        /// </summary>
        /// <returns>true — досылка прошла (или очереди нет); false — сервис недоступен/отверг — новые задачи брать НЕ нужно.</returns>
        private async Task<bool> FlushPendingAsync(KkmApiClient client, KkmApiCredentials creds, KktIdentity? live, bool? shiftOpenNow, bool allowChecksUpload, CancellationToken ct)
        {
            // Holds TaskGate for the whole pass, so no task runs while pending results are rebuilt
            // or sent.
            await TaskGate.WaitAsync(ct).ConfigureAwait(false);
            try { return await FlushPendingGatedAsync(client, creds, live, shiftOpenNow, allowChecksUpload, ct).ConfigureAwait(false); }
            finally { TaskGate.Release(); }
        }

        private async Task<bool> FlushPendingGatedAsync(KkmApiClient client, KkmApiCredentials creds, KktIdentity? live, bool? shiftOpenNow, bool allowChecksUpload, CancellationToken ct)
        {
            var dir = KkmPaths.PendingDir(creds.Rnm, "EvvoDex");
            // No folder means nothing was ever saved, which counts as success.
            if (!Directory.Exists(dir)) return true;
            // Orphans are removed before listing, so companion files of long-gone entries do not
            // pile up.
            DeleteOrphanPendingFiles(dir);

            // Entries are processed oldest first by last write time. ToList takes a snapshot
            // because entries are deleted during the loop.
            foreach (var path in Directory.EnumerateFiles(dir, "*.output.json").OrderBy(File.GetLastWriteTimeUtc).ToList())
            {
                var baseName = path[..^".output.json".Length];
                byte[]? file = null;
                string? fileName = null;
                string taskId;
                string output;
                try
                {
                    // Falls back to the base file name when .id is missing. An unreadable id or
                    // output deletes the whole entry.
                    taskId = File.Exists(baseName + ".id") ? File.ReadAllText(baseName + ".id", Encoding.UTF8).Trim() : Path.GetFileName(baseName);
                    output = File.ReadAllText(path, Encoding.UTF8);
                }
                catch (Exception e) { Log($"неотправленный результат {Path.GetFileName(path)} не читается: {e.Message} — удаляю."); DeletePendingEntry(baseName); continue; }
                var type = "";
                // type is carried into any error output. Unparseable output leaves it empty, and
                // ErrorOutput then omits it.
                try { type = JsonNode.Parse(output)?["type"]?.ToString() ?? ""; } catch (JsonException) { }

                // Выгрузка чеков досылается пересобранной из папки по сохранённым датам.
                var rebuild = ReadRebuildDates(baseName, output);
                if (rebuild is { } rb)
                {
                    var archiveWaitExpired = false;
                    if (!allowChecksUpload)
                    {
                        // While the archive is incomplete the rebuild waits. Once three days have
                        // passed since the marker was first written, the rebuild runs anyway.
                        var since = GetOrStartWait(baseName, WaitArchive);
                        if (DateTime.Now - since < RebuildWaitLimit) { Log($"задача #{taskId} (выгрузка чеков) — архив за вчера неполный, досылку откладываю."); continue; }
                        archiveWaitExpired = true; // ожидание истекло — пересборку уже можно делать
                    }
                    string? rebuildError = null;
                    try
                    {
                        var kkt = IdentityFor(creds, live);
                        // The rebuild runs on the thread pool with the saved dates and the best
                        // available identity for this RNM.
                        var result = await Task.Run(() => ChecksUploadTask.ExecuteFromFolder(kkt, rb.From, rb.To, _log, ct, shiftOpenNow), ct).ConfigureAwait(false);
                        // A saved output that is not a JSON object fails in the general catch
                        // below and becomes an error report.
                        var origNode = JsonNode.Parse(output);
                        // Пересборка хуже исходной: ждём, пока данные вернутся, потом отдаём ошибку.
                        var problem = RebuildWorseThanOriginal(origNode!.AsObject(), result);
                        if (problem != null)
                        {
                            // After an expired archive wait, DateTime.MinValue makes the elapsed
                            // time exceed the limit at once. A worse rebuild then becomes an error
                            // immediately instead of starting a second three-day wait.
                            var waitSince = archiveWaitExpired ? DateTime.MinValue : GetOrStartWait(baseName, WaitWorse);
                            if (DateTime.Now - waitSince < RebuildWaitLimit) { Log($"задача #{taskId} — пересобранная выгрузка хуже исходной ({problem}), досылку откладываю."); continue; }
                            // The service gets this error text instead of the poorer file.
                            rebuildError = "данные за период неполные (" + problem + ") — запросите период заново позже.";
                        }
                        else
                        {
                            var newOut = new JsonObject();
                            // Only state, type and appVersion are taken from the saved output;
                            // every summary field is recomputed.
                            foreach (var pr in new[] { "state", "type", "appVersion" })
                                if (origNode![pr] is { } pv) newOut[pr] = pv.DeepClone();
                            FillChecksUploadOutput(newOut, result);
                            output = newOut.ToJsonString(OutputJsonOptions);
                            // Пересборка прошла, значит плохие дни вернулись к норме — старые отметки не нужны.
                            foreach (var ext in new[] { WaitWorse, WaitBusy })
                                try { if (File.Exists(baseName + ext)) File.Delete(baseName + ext); } catch { }
                            // The rebuilt file replaces the saved one. If the rebuild gave no file
                            // name, the saved name is used.
                            file = result.File;
                            fileName = string.IsNullOrEmpty(result.FileName) ? rb.FileName : result.FileName;
                            Log($"задача #{taskId} — файл выгрузки {rb.From:dd.MM.yyyy}–{rb.To:dd.MM.yyyy} пересобран из папки для досылки: чеков {result.ChecksCount}.");
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (KkmTaskException ex) when (ex.Message.Contains("занят", StringComparison.Ordinal))
                    {
                        // Касса занята — досылку откладываем, пока не истечёт срок ожидания.
                        var busySince = GetOrStartWait(baseName, WaitBusy);
                        // Only a KkmTaskException whose message contains "занят" is waited on.
                        // Every other failure becomes an error report at once.
                        if (DateTime.Now - busySince < RebuildWaitLimit) { Log($"задача #{taskId} — {ex.Message} Досылку откладываю."); continue; }
                        rebuildError = "не удалось пересобрать файл выгрузки из папки: " + ex.Message;
                    }
                    catch (Exception ex) { rebuildError = "не удалось пересобрать файл выгрузки из папки: " + ex.Message; }
                    if (rebuildError != null)
                    {
                        // Пересборка не удалась — сервису уходит ошибка без файла.
                        Log("задача #" + taskId + " — " + rebuildError);
                        output = ErrorOutput(type, rebuildError);
                        // The file is dropped so the service receives the error alone.
                        file = null; fileName = null;
                    }
                }
                else if (File.Exists(baseName + ".upload"))
                {
                    // Entries without rebuild data send the stored file. An unreadable file
                    // deletes the entry.
                    try { file = File.ReadAllBytes(baseName + ".upload"); fileName = File.Exists(baseName + ".name") ? File.ReadAllText(baseName + ".name", Encoding.UTF8) : "checks.json"; }
                    catch (Exception e) { Log($"файл неотправленного результата #{taskId} не читается: {e.Message} — удаляю."); DeletePendingEntry(baseName); continue; }
                }

                var reasonNet = false;
                // Only a reason file that reads exactly "network" sets this flag. It is passed on
                // with networkAttempts and throttleAttempts of 1.
                try { reasonNet = File.Exists(baseName + ".reason") && File.ReadAllText(baseName + ".reason").Trim() == "network"; } catch { }
                var sent = await SendCompleteWithRetriesAsync(client, creds, taskId, output, file, fileName, ct, reasonNet, networkAttempts: 1, throttleAttempts: 1).ConfigureAwait(false);
                switch (sent.Kind)
                {
                    case CompleteKind.Sent:
                        // Both a delivered result and one the service already accepted remove
                        // every file of the entry.
                        DeletePendingEntry(baseName);
                        Log("результат задачи #" + taskId + " отправлен повторно.");
                        break;
                    case CompleteKind.ProbablyDelivered:
                        DeletePendingEntry(baseName);
                        Log($"результат задачи #{taskId} — сервис уже принял итог ({sent.Error!.StatusCode}).");
                        break;
                    case CompleteKind.Rejected:
                        // The entry is removed before the rejection is handled, so a rejected
                        // result is never resent; it survives only in the attention journal.
                        DeletePendingEntry(baseName);
                        await HandleRejectedResultAsync(client, creds, taskId, type, output, file != null, sent.Error!, ct).ConfigureAwait(false);
                        break;
                    default:
                        // The network reason is stored so the next pass sends this entry with
                        // reasonNet set.
                        if (PendingReasonFor(sent) == "network")
                            try { File.WriteAllText(baseName + ".reason", "network"); } catch { }
                        var err = sent.Error!;
                        Log("результат задачи #" + taskId + " пока не отправлен: " + err.Message);
                        // Network errors, 5xx, 401 and 403 stop the whole pass and keep the entry
                        // without counting an attempt. Later entries are not tried, and the caller
                        // takes no new tasks.
                        if (err.StatusCode is >= 500 or 401 or 403 or null)
                        {
                            // Сеть/ошибка сервиса/авторизация — итог остаётся в очереди досылки.
                            SetState(StateError, $"не отправлен результат задачи #{taskId}: {err.Message} — повторю");
                            return false; // сеть/401/5xx — очередь недоступна, новые задачи сегодня не забираем
                        }
                        // Прочие коды: после PendingMaxAttempts попыток или PendingMaxAge досылку прекращаем.
                        var (attempts, firstFail) = BumpPendingAttempts(baseName);
                        if (attempts >= PendingMaxAttempts || DateTime.Now - firstFail >= PendingMaxAge)
                            await GiveUpPendingAsync(client, creds, baseName, taskId, type, output, attempts, firstFail, err, ct).ConfigureAwait(false);
                        else
                            SetState(StateError, $"не отправлен результат задачи #{taskId} (попытка {attempts} из {PendingMaxAttempts}): {err.Message}");
                        break;
                }
                file = null; fileName = null; // не держим память на всех задачах подряд
            }
            return true; // очередь обработана, сервис доступен
        }

        /// <summary>
        /// The first failure stores "1|&lt;now&gt;". Later failures keep that first time and raise
        /// only the count, so PendingMaxAge is measured from the first failure.
        /// </summary>
        private (int, DateTime) BumpPendingAttempts(string baseName)
        {
            var (n, firstFail) = ReadPendingAttempts(baseName);
            n++;
            try { File.WriteAllText(baseName + ".attempts", n + "|" + firstFail.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)); }
            catch (Exception e) { Log("счётчик попыток досылки не записан: " + e.Message); }
            return (n, firstFail);
        }

        /// <summary>
        /// A missing or malformed file restarts the count at zero with the current time.
        /// </summary>
        private static (int, DateTime) ReadPendingAttempts(string baseName)
        {
            try
            {
                var p = baseName + ".attempts";
                if (File.Exists(p))
                {
                    var parts = File.ReadAllText(p).Trim().Split('|');
                    if (parts.Length == 2 && int.TryParse(parts[0], out var n) && DateTime.TryParseExact(parts[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var first))
                        return (n, first);
                }
                return (0, DateTime.Now);
            }
            catch { return (0, DateTime.Now); }
        }

        /// <summary>
        /// Попытки досылки исчерпаны: сервису отправляется ошибка без файла, итог пишется
        /// в журнал «требует внимания» и удаляется из очереди.
        /// </summary>
        private async Task GiveUpPendingAsync(KkmApiClient client, KkmApiCredentials creds, string baseName, string taskId, string type,
            string output, int attempts, DateTime firstFail, KkmApiException lastError, CancellationToken ct)
        {
            // The reason gives the attempt count and the first failure time in dd.MM HH:mm form.
            var reason = $"итог не удалось доставить ({attempts} попыток с {firstFail:dd.MM HH:mm})";
            Log($"задача #{taskId} — {reason}: {lastError.Message}. Отправляю ошибку без файла и убираю из очереди.");
            string note;
            try
            {
                var errorOutput = JsonNode.Parse(ErrorOutput(type, reason))!.AsObject();
                errorOutput["appVersion"] = AppVersion.Current;
                var sent = await SendCompleteWithRetriesAsync(client, creds, taskId, errorOutput.ToJsonString(OutputJsonOptions), null, null, ct, networkAttempts: 1, throttleAttempts: 1).ConfigureAwait(false);
                // A network or 5xx failure leaves the entry in place. The attempts file is kept
                // too, so its count stays at or above the limit.
                if (sent.Kind == CompleteKind.Failed && sent.Error?.StatusCode is null or >= 500)
                {
                    // Сеть или 5xx — запись остаётся до следующего прохода.
                    Log($"задача #{taskId} — ошибку отправить не удалось по сети ({sent.Error?.Message}), запись оставляю.");
                    return;
                }
                note = sent.Kind is CompleteKind.Sent or CompleteKind.ProbablyDelivered ? "сервису отправлена ошибка" : "ошибку сервису отправить тоже не удалось: " + sent.Error?.Message;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { note = "ошибку сервису отправить не удалось: " + ex.Message; }
            // Every other outcome, including a refused error report, records the entry for
            // attention and deletes it.
            SaveAttentionResult(creds.Rnm, taskId, output, lastError.StatusCode ?? 0, reason + "; " + note + "; последняя ошибка: " + lastError.Message);
            DeletePendingEntry(baseName);
        }

        /// <summary>
        /// Служебные файлы досылки без парного .output.json висят вечно; через час без
        /// парного .output.json удаляем — итог потерян.
        /// </summary>
        private void DeleteOrphanPendingFiles(string dir)
        {
            // A file is an orphan when its suffix is in PendingExtraExts and no matching
            // .output.json exists. The one-hour grace covers SavePendingResultEx, which writes
            // .reason before .output.json.
            try
            {
                foreach (var path in Directory.EnumerateFiles(dir).ToList())
                {
                    // Suffixes are matched case-insensitively. No suffix in the list ends another
                    // one, so the first match is the only match.
                    var ext = PendingExtraExts.FirstOrDefault(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase));
                    if (ext == null) continue;
                    // The owner is the path without its suffix plus .output.json; for example,
                    // abc.attempts belongs to abc.output.json.
                    var owner = path[..^ext.Length] + ".output.json";
                    if (File.Exists(owner) || DateTime.Now - File.GetLastWriteTime(path) < TimeSpan.FromHours(1)) continue;
                    try { File.Delete(path); } catch { }
                }
            }
            catch (Exception e) { Log("очистка сиротских файлов досылки EX: " + e.Message); }
        }

        /// <summary>Сохраняет задачу как отложенную.</summary>
        public void SaveDeferredTask(string rnm, KkmTask task)
        {
            // Deferred tasks share the pending folder but use .deferred.id and .deferred.json,
            // which neither the flush nor the orphan cleanup touches. The raw input is kept so the
            // task can be parsed again.
            try
            {
                var dir = KkmPaths.PendingDir(rnm, "EvvoDex");
                Directory.CreateDirectory(dir);
                var b = Path.Combine(dir, SafeTaskId(task.Id));
                File.WriteAllText(b + ".deferred.id", task.Id, new UTF8Encoding(false));
                File.WriteAllText(b + ".deferred.json", task.RawInput, new UTF8Encoding(false));
            }
            catch (Exception ex) { Log("не удалось отложить задачу #" + task.Id + ": " + ex.Message); }
        }

        /// <summary>Отложенные задачи кассы в порядке записи.</summary>
        public static List<KkmTask> LoadDeferredTasks(string rnm, Action<string>? log = null)
        {
            var list = new List<KkmTask>();
            try
            {
                var dir = KkmPaths.PendingDir(rnm, "EvvoDex");
                if (!Directory.Exists(dir)) return list;
                // Oldest first by write time. An exception on any file stops the listing and
                // returns the tasks read so far.
                foreach (var path in Directory.EnumerateFiles(dir, "*.deferred.json").OrderBy(File.GetLastWriteTimeUtc))
                {
                    var b = path[..^".deferred.json".Length];
                    var taskId = File.Exists(b + ".deferred.id") ? File.ReadAllText(b + ".deferred.id", Encoding.UTF8).Trim() : Path.GetFileName(b);
                    list.Add(KkmApiClient.ParseTask(taskId, File.ReadAllText(path, Encoding.UTF8)));
                }
            }
            catch (Exception ex) { log?.Invoke("Сервис ККМ: чтение отложенных задач EX: " + ex.Message); }
            return list;
        }

        /// <summary>Сколько отложенных задач коррекции.</summary>
        public static int CountDeferredCorrections(string rnm) => LoadDeferredTasks(rnm, null).Count(t => IsCorrectionTask(t.Type));

        /// <summary>
        /// Removes both files of a deferred task. Missing files are skipped and delete errors are
        /// ignored.
        /// </summary>
        private static void DeleteDeferredTask(string rnm, string taskId)
        {
            var b = Path.Combine(KkmPaths.PendingDir(rnm, "EvvoDex"), SafeTaskId(taskId));
            foreach (var ext in new[] { ".deferred.json", ".deferred.id" })
                try { if (File.Exists(b + ext)) File.Delete(b + ext); } catch { }
        }

        // Флаг «архив чеков неполный»: пока он есть, выгрузка чеков сервису ждёт дочитки архива.
        private static string ArchiveIncompleteFlagPath(string rnm) => Path.Combine(KkmPaths.PendingDir(rnm, "EvvoDex"), "archive-incomplete.flag");

        /// <summary>Архив чеков за вчера отмечен неполным.</summary>
        public static bool IsArchiveIncomplete(string rnm)
        {
            // An IO error reads as "complete", so an unreadable flag does not hold back uploads.
            try { return File.Exists(ArchiveIncompleteFlagPath(rnm)); } catch { return false; }
        }

        /// <summary>
        /// Ставит или снимает флаг «архив неполный»; why — причина, записывается в флаг и журнал.
        /// </summary>
        public void SetArchiveIncomplete(string rnm, bool incomplete, string why = "")
        {
            try
            {
                // The flag's content is the time and the reason; IsArchiveIncomplete checks only
                // whether the file exists.
                var p = ArchiveIncompleteFlagPath(rnm);
                if (incomplete)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                    File.WriteAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + why, new UTF8Encoding(false));
                    _log($"Архив чеков (РНМ {rnm}): за вчера неполный ({why}) — выгрузки чеков сервису ждут дочитки.");
                }
                else if (File.Exists(p))
                {
                    // Clearing logs only when a flag was actually removed.
                    File.Delete(p);
                    _log("Архив чеков (РНМ " + rnm + "): дописан — выгрузки чеков сервису снова разрешены.");
                }
            }
            catch (Exception ex) { _log("Флаг неполного архива EX: " + ex.Message); }
        }

        /// <summary>
        /// Архив полон: вчерашний день готов, а открытая смена (если есть) начата позже
        /// последнего дня синхронизации.
        /// </summary>
        public static bool IsArchiveSyncComplete(ChecksUploadTask.SyncResult sync, DateTime? openShiftSince)
        {
            // A default sync end date means yesterday is the last day. Example: with last day D,
            // YesterdayReady set and a shift open since D, the archive is incomplete; a shift
            // opened on D+1, or no open shift, makes it complete.
            var lastDay = sync.To == default ? DateTime.Today.AddDays(-1) : sync.To.Date;
            if (!sync.YesterdayReady) return false;
            return openShiftSince == null || openShiftSince.Value.Date > lastDay;
        }

        /// <summary>Последний день в архиве чеков.</summary>
        public static DateTime? LatestArchiveDay(string rnm) => new FnChecksDailyStore(rnm, "EvvoDex").LatestDay();

        /// <summary>
        /// Builds an object with state "error" and the reason, adding type only when it is known.
        /// </summary>
        private static string ErrorOutput(string type, string error)
        {
            var o = new JsonObject { ["state"] = "error", ["reason"] = error };
            if (!string.IsNullOrEmpty(type)) o["type"] = type;
            return o.ToJsonString(OutputJsonOptions);
        }

        /// <summary>«-»/пустая строка — отдельных данных нет.</summary>
        public static string? CleanValue(string? s)
        {
            // Trims, then treats an empty result or "-" as missing, so " - " also becomes null.
            var t = s?.Trim();
            return string.IsNullOrEmpty(t) || t == "-" ? null : t;
        }

        /// <summary>
        /// Keeps the first 200 characters and appends an ellipsis; shorter strings are returned
        /// unchanged.
        /// </summary>
        private static string Shorten(string s) => s.Length > 200 ? s[..200] + "…" : s;

        /// <summary>Дата yyyy-MM-dd из узла JSON; null, если не разобрана.</summary>
        internal static DateTime? ParseIsoDate(JsonNode? n)
            => DateTime.TryParseExact(n?.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

        /// <summary>
        /// Error carries the last exception. NetworkFailureSeen marks that a network failure
        /// occurred, which PendingReasonFor treats as "network" even when a status code is present.
        /// </summary>
        private sealed record CompleteOutcome(CompleteKind Kind, KkmApiException? Error, bool NetworkFailureSeen = false);

        /// <summary>Итог доставки результата сервису.</summary>
        private enum CompleteKind
        {
            /// <summary>
            /// In FlushPendingGatedAsync, Sent and ProbablyDelivered remove the pending entry,
            /// Rejected removes it and records it for attention, and Failed keeps it for retry or
            /// give-up.
            /// </summary>
            Sent,
            ProbablyDelivered,
            Rejected,
            Failed,
        }

        public enum TaskOutcome
        {
            /// <summary>
            /// Done counts toward the run total, NotTaken ends the run, and Deferred neither counts
            /// nor stops it.
            /// </summary>
            Done,
            Deferred,
            NotTaken,
        }

        /// <summary>
        /// Dates and raw input stored in .rebuild.json so a checks upload can be rebuilt at
        /// delivery instead of keeping its file.
        /// </summary>
        private sealed record PendingRebuild(string Type, DateTime From, DateTime To, string FileName, string RawInput);

    }
}
